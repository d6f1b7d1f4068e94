/*
 * Checks manifest-relative paths against Windows naming rules and turns them into full paths kept
 * inside a root folder. Resolve validates (unless the path is internal), rejects results outside
 * the root, then walks from the root down to the target refusing any reparse point along the way.
 */
namespace Nova.Core;

public static class SafePath
{
	public static void Validate(string relative)
	{
		if (string.IsNullOrEmpty(relative) || relative.Contains('\\') || relative.StartsWith('/') || relative.Length > 220)
			throw new InvalidDataException("Недопустимый путь: " + relative);
		foreach (var f in relative.Split('/'))
		{
			// Reserved device names are tested on the text before the first dot, so "con.txt" and
			// "Com1.log" are rejected while "COM10" (five letters) passes.
			var d = f.Split('.')[0].ToUpperInvariant();
			bool bad = f is "" or "." or ".." || f.EndsWith(' ') || f.EndsWith('.') || f.Any(c => c < ' ' || "<>:\"|?*".Contains(c)) || d is "CON" or "PRN" or "AUX" or "NUL" || d.Length == 4 && (d.StartsWith("COM") || d.StartsWith("LPT")) && char.IsDigit(d[3]);
			if (bad) throw new InvalidDataException("Недопустимый путь: " + relative);
		}
		// Paths whose first folder is ".nova", in any case, are refused.
		if (relative.Split('/')[0].Equals(".nova", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Служебная папка запрещена в манифесте.");
	}
	public static string Resolve(string root, string relative, bool internalPath = false)
	{
		if (!internalPath) Validate(relative);
		var rootFull = Path.GetFullPath(root);
		var full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
		// Appending the separator keeps a root "C:\game" from accepting "C:\game2\x".
		if (!full.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Путь вне папки клиента.");
		RejectLinks(rootFull);
		var current = rootFull;
		foreach (var part in Path.GetRelativePath(rootFull, full).Split(Path.DirectorySeparatorChar))
		{
			current = Path.Combine(current, part);
			RejectLinks(current);
		}
		return full;
	}
	public static void RejectLinks(string path)
	{
		// Checks the path and every parent up to the drive root; parts that do not exist yet are
		// skipped.
		for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
		{
			try
			{
				if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException($"Ссылки/junction запрещены: {current}");
			}
			catch (FileNotFoundException) { }
			catch (DirectoryNotFoundException) { }
		}
	}
}
