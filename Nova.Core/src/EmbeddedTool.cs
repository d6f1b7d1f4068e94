/*
 * Writes a stream's bytes once into a LocalAppData folder named by their lowercase SHA-256 hex,
 * and returns the file's path.
 */
using System.Security.Cryptography;

namespace Nova.Core;

/// <summary>
/// Writes a tool that the assembly carries to LocalAppData once, and gives its path.
/// </summary>
public static class EmbeddedTool
{
	public static string Extract(Stream stream, string fileName)
	{
		using var memory = new MemoryStream(); stream.CopyTo(memory);
		var bytes = memory.ToArray(); var expected = SHA256.HashData(bytes);
		var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NovaLauncher", "tools", Convert.ToHexStringLower(expected));
		Directory.CreateDirectory(directory);
		var path = Path.Combine(directory, fileName);
		// A missing file, or one whose hash differs, is replaced through a unique temporary file,
		// and that temporary file is deleted afterwards in every case.
		if (!File.Exists(path) || !SHA256.HashData(File.ReadAllBytes(path)).AsSpan().SequenceEqual(expected))
		{
			var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
			try
			{
				File.WriteAllBytes(temp, bytes);
				// A failed move is ignored when the target already holds these bytes.
				try { File.Move(temp, path, true); }
				catch (IOException) when (File.Exists(path) && SHA256.HashData(File.ReadAllBytes(path)).AsSpan().SequenceEqual(expected)) { }
			}
			finally { File.Delete(temp); }
		}
		return path;
	}
}
