/*
 * Wraps a native StormLib build, loaded from an embedded resource, to open or create MPQ archives,
 * list their entries, and extract, add or verify files by path and locale. Paths are '/'-separated
 * on the managed side and become null-terminated UTF-8 with '\' before each native call. The
 * native locale is one process-wide setting, so every locale-specific open, extract and add swaps
 * it under a static lock and restores it afterwards. Native failures become an IOException
 * wrapping a Win32Exception built from the last P/Invoke error or the returned code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Nova.Core;

/// <summary>
/// Raised when a listed entry has only a generated name, or carries the flag bits tested in List,
/// so it cannot be addressed by path.
/// </summary>
public sealed class UnnamedMpqEntryException(string name) : IOException("Запись MPQ нужно индексировать по таблице: " + name);

public sealed class MpqArchive : IDisposable
{
	private const string Library = "NovaStormLib";
	/// <summary>
	/// Static, so it serializes the set-locale/restore pairs across all archive instances, since
	/// SFileSetLocale changes one shared native value.
	/// </summary>
	private static readonly object LocaleLock = new();
	/// <summary>
	/// Set to zero by Dispose, which makes a second Dispose a no-op.
	/// </summary>
	private nint handle;

	[DllImport(Library, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileOpenArchive(string path, uint priority, uint flags, out nint archive);
	[DllImport(Library, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileCreateArchive(string path, uint flags, uint capacity, out nint archive);
	[DllImport(Library, SetLastError = true)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileCloseArchive(nint archive);
	[DllImport(Library, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
	private static extern nint SFileFindFirstFile(nint archive, string mask, out FindData data, nint listfile);
	[DllImport(Library, SetLastError = true)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileFindNextFile(nint search, out FindData data);
	[DllImport(Library)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileFindClose(nint search);
	[DllImport(Library)]
	private static extern uint SFileEnumLocales(nint archive, byte[] name, [Out] uint[]? locales, ref uint count, uint scope);
	[DllImport(Library)]
	private static extern uint SFileSetLocale(uint locale);
	[DllImport(Library, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileExtractFile(nint archive, byte[] name, string destination, uint scope);
	[DllImport(Library, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileAddFileEx(nint archive, string source, byte[] name, uint flags, uint compression, uint nextCompression);
	[DllImport(Library, SetLastError = true)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileOpenFileEx(nint archive, byte[] name, uint scope, out nint file);
	[DllImport(Library)]
	private static extern uint SFileGetFileSize(nint file, out uint high);
	[DllImport(Library)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileReadFile(nint file, [Out] byte[] buffer, uint count, out uint read, nint overlap);
	[DllImport(Library)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileCloseFile(nint file);
	[DllImport(Library)]
	private static extern uint SFileGetMaxFileCount(nint archive);
	[DllImport(Library, SetLastError = true)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool SFileSetMaxFileCount(nint archive, uint count);
	[DllImport(Library, EntryPoint = "SFileGetFileInfo", SetLastError = true)][return: MarshalAs(UnmanagedType.I1)]
	private static extern bool GetFileInfo(nint archive, uint kind, out uint value, uint size, nint required);

	static MpqArchive()
	{
		// Answers only for the StormLib name; returning zero for any other name leaves its
		// resolution to the runtime's default.
		NativeLibrary.SetDllImportResolver(typeof(MpqArchive).Assembly, static (name, _, _) =>
		{
			if (name != Library) return nint.Zero;
			// Picks the embedded DLL matching the process bitness, and throws for any other
			// architecture.
			var resource = RuntimeInformation.ProcessArchitecture switch
			{
				Architecture.X86 => "Nova.StormLib.x86.dll",
				Architecture.X64 => "Nova.StormLib.x64.dll",
				_ => throw new PlatformNotSupportedException("Для MPQ требуется Windows x86 или x64."),
			};
			using var stream = typeof(MpqArchive).Assembly.GetManifestResourceStream(resource) ?? throw new IOException("В сборке отсутствует StormLib.");
			// Loads the file path returned by EmbeddedTool.Extract for the copied DLL.
			return NativeLibrary.Load(EmbeddedTool.Extract(stream, "StormLib.dll"));
		});
	}

	private MpqArchive(nint handle) => this.handle = handle;
	public static MpqArchive Open(string path, bool writable = false)
	{ Check(SFileOpenArchive(path, 0, writable ? 0u : 256u, out var h), path); return new(h); }
	public static MpqArchive Create(string path, uint capacity, bool large = false, bool withListfile = true)
	{ Check(SFileCreateArchive(path, (withListfile ? 0x00100000u : 0) | (large ? 0x01000000u : 0), capacity, out var h), path); return new(h); }
	/// <summary>
	/// Returns each named entry with its locale and size; the native search is always closed in the
	/// finally block, even when a bad entry throws.
	/// </summary>
	public IReadOnlyList<(string Path, uint Locale, uint Size)> List()
	{
		var entries = new List<(string, uint, uint)>();
		var search = SFileFindFirstFile(handle, "*", out var data, nint.Zero);
		if (search is 0 or -1)
		{
			var first = Marshal.GetLastPInvokeError();
			// Codes 2, 18 and 1001 on the first call are taken as no entries, so the empty list is
			// returned instead of an error.
			if (first is 2 or 18 or 1001) return entries;
			throw Error("список файлов MPQ", first);
		}
		try
		{
			do
			{
				var length = Array.IndexOf(data.Name, (byte)0);
				// The native name field holds 260 bytes; a name without a terminating zero in it
				// is rejected.
				if (length < 0) throw new InvalidDataException("Имя файла MPQ слишком длинное.");
				// Throws on byte sequences that are not valid UTF-8.
				var name = new UTF8Encoding(false, true).GetString(data.Name, 0, length);
				// In a do-while, continue jumps to the SFileFindNextFile condition, so the search
				// still advances past skipped internal files.
				if (IsInternal(name)) continue;
				if (IsUnnamed(name)) throw new UnnamedMpqEntryException(name);
				if ((data.Flags & 0x02080000) != 0) throw new UnnamedMpqEntryException(name);
				entries.Add((name.Replace('\\', '/'), data.Locale, data.Size));
			} while (SFileFindNextFile(search, out data));
			var last = Marshal.GetLastPInvokeError();
			// The loop ends when the next-file call fails; only codes 18 or 1001 count as a normal
			// end of the list.
			if (last is not (18 or 1001)) throw Error("список файлов MPQ", last);
		}
		finally { SFileFindClose(search); }
		return entries;
	}
	/// <summary>
	/// Matches "File" plus exactly eight digits, then a dot or the end, ignoring case:
	/// "file00000012.blp" matches, "File0000012.blp" (seven digits) does not.
	/// </summary>
	public static bool IsUnnamed(string path) => Regex.IsMatch(path, @"^File[0-9]{8}(\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	public static bool IsInternal(string path)
		=> path.Equals("(listfile)", StringComparison.OrdinalIgnoreCase)
		|| path.Equals("(attributes)", StringComparison.OrdinalIgnoreCase)
		|| path.Equals("(signature)", StringComparison.OrdinalIgnoreCase);
	public bool Contains(string path, uint locale)
	{
		// First call passes no buffer only to learn the locale count; code 2 means the file is
		// absent and 122 is accepted alongside success here.
		uint count = 0; var native = NativeName(path); var result = SFileEnumLocales(handle, native, null, ref count, 0);
		if (result == 2) return false;
		if (result is not 0 and not 122) throw Error(path, (int)result);
		if (count == 0) return false;
		var locales = new uint[count]; result = SFileEnumLocales(handle, native, locales, ref count, 0);
		if (result != 0) throw Error(path, (int)result);
		// The search covers just the count reported by the second call.
		return Array.IndexOf(locales, locale, 0, checked((int)count)) >= 0;
	}
	/// <summary>
	/// Returns the members that are absent in their locale or whose content differs, in input
	/// order. One 1 MiB buffer serves every member, and cancellation and the pause gate are checked
	/// before each one.
	/// </summary>
	public async Task<List<MpqMember>> FindChanges(
		IReadOnlyList<MpqMember> expected,
		CancellationToken ct,
		PauseGate? pause = null)
	{
		var changed = new List<MpqMember>();
		var buffer = new byte[1 << 20];
		foreach (var member in expected)
		{
			ct.ThrowIfCancellationRequested();
			if (pause is not null) await pause.Wait(ct);
			if (!Contains(member.Path, member.Locale) || !Matches(member, buffer, ct))
				changed.Add(member);
		}
		return changed;
	}
	private bool Matches(MpqMember member, byte[] buffer, CancellationToken ct)
	{
		nint file;
		// The open happens under the chosen locale; the locale is restored as soon as the handle
		// exists, before any reading.
		lock (LocaleLock)
		{
			var old = SFileSetLocale(member.Locale);
			try { Check(SFileOpenFileEx(handle, NativeName(member.Path), 0, out file), member.Path); }
			finally { SFileSetLocale(old); }
		}
		try
		{
			var size = SFileGetFileSize(file, out var high);
			// A nonzero high word means 4 GiB or more, which never equals a member size here, so
			// it counts as changed.
			if (high != 0 || size != member.Content.Size) return false;
			using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			var left = size;
			while (left > 0)
			{
				ct.ThrowIfCancellationRequested();
				// Reads in buffer-sized chunks: a 2.5 MiB file takes reads of 1048576, 1048576 and
				// 524288 bytes.
				var chunk = Math.Min(left, (uint)buffer.Length);
				// A failed or short read makes the member count as changed instead of throwing.
				if (!SFileReadFile(file, buffer, chunk, out var read, nint.Zero) || read != chunk) return false;
				hash.AppendData(buffer, 0, checked((int)read));
				left -= read;
			}
			// Compared against the stored lowercase hex SHA-256.
			return Convert.ToHexStringLower(hash.GetHashAndReset()) == member.Content.Sha256;
		}
		finally { SFileCloseFile(file); }
	}
	public void Extract(string path, uint locale, string destination)
	{
		lock (LocaleLock)
		{
			var old = SFileSetLocale(locale);
			try { Check(SFileExtractFile(handle, NativeName(path), destination, 0), path); }
			finally { SFileSetLocale(old); }
		}
	}
	public void Add(string path, uint locale, string source, bool replace = false)
	{
		lock (LocaleLock)
		{
			var old = SFileSetLocale(locale);
			// With replace set, the add flags include the high bit; the file is added under the
			// locale swapped in above.
			try { Check(SFileAddFileEx(handle, source, NativeName(path), 0x200u | (replace ? 0x80000000u : 0), 2u, 2u), path); }
			finally { SFileSetLocale(old); }
		}
	}
	public void Reserve(uint additional)
	{
		var current = SFileGetMaxFileCount(handle);
		// Example: 100 files, 10 additional gives 112; the table limit is raised only when that
		// exceeds the current maximum.
		var needed = checked(SFileGetFileCount(handle) + additional + 2);
		if (needed > current) Check(SFileSetMaxFileCount(handle, needed), "таблица файлов MPQ");
	}
	public void Dispose()
	{
		if (handle == nint.Zero) return;
		// The field is cleared before the close call, so a failing close still leaves the object
		// disposed.
		var value = handle; handle = nint.Zero; Check(SFileCloseArchive(value), "закрытие MPQ");
	}
	/// <summary>
	/// Inverse of the '\' to '/' conversion done in List.
	/// </summary>
	private static byte[] NativeName(string path) => Encoding.UTF8.GetBytes(path.Replace('/', '\\') + '\0');
	private static void Check(bool ok, string operation) { if (!ok) throw Error(operation, Marshal.GetLastPInvokeError()); }
	private static IOException Error(string operation, int error) => new("Ошибка MPQ: " + operation, new Win32Exception(error));
	private static uint SFileGetFileCount(nint archive) { Check(GetFileInfo(archive, 36, out var count, 4, nint.Zero), "число файлов MPQ"); return count; }
	/// <summary>
	/// Laid out to match the native find record; field order and the 260-byte name size must not
	/// change.
	/// </summary>
	private struct FindData
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)] public byte[] Name;
		public nint PlainName;
		public uint HashIndex, BlockIndex, Size, Flags, CompressedSize, TimeLow, TimeHigh, Locale;
	}
}
public sealed record MpqPackedPart(long Offset, Blob Content);
public readonly record struct MpqPackedRange(long Offset, int Size);
