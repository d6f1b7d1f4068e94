/*
 * Thin wrappers that forward each call unchanged to the matching .NET file, process, math, path,
 * hex, HTTP decompression, zip and environment API. The classes share no state and need no call
 * order, so any wrapper can be called on its own.
 */
namespace NovaLauncher;

using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

/// <summary>
/// Small helpers that bridge .NET Core APIs to the .NET Framework 4.7.2 style
/// call sites so the launcher can upgrade with minimal source changes.
/// </summary>
internal static class FileCompat
{
    /// <summary>
    /// When overwrite is true an existing file at dest is replaced; when false the call throws if
    /// dest already exists.
    /// </summary>
    public static void Move(string source, string dest, bool overwrite)
        => File.Move(source, dest, overwrite);

    public static Task<string> ReadAllTextAsync(string path, CancellationToken ct = default) =>
        File.ReadAllTextAsync(path, ct);

    public static Task WriteAllTextAsync(string path, string contents, CancellationToken ct = default) =>
        File.WriteAllTextAsync(path, contents, ct);

    public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct = default) =>
        File.ReadAllBytesAsync(path, ct);
}

internal static class ProcessCompat
{
    /// <summary>
    /// entireProcessTree: true ends the process and every process descended from it, not just the
    /// top one.
    /// </summary>
    public static void KillTree(System.Diagnostics.Process process) => process.Kill(entireProcessTree: true);
}

internal static class MathCompat
{
    /// <summary>
    /// The lower bound is checked first, so with min above max a value below min returns min and
    /// any other value returns max. For example, Clamp(5, 10, 0) gives 10. A double NaN fails both
    /// comparisons and comes back as NaN.
    /// </summary>
    public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
    public static long Clamp(long value, long min, long max) => value < min ? min : (value > max ? max : value);
    public static double Clamp(double value, double min, double max) => value < min ? min : (value > max ? max : value);
}

internal static class PathCompat
{
    public static string GetRelativePath(string relativeTo, string path) => Path.GetRelativePath(relativeTo, path);
}

internal static class HexCompat
{
    public static string ToHexString(byte[] bytes) => Convert.ToHexString(bytes);
}

internal static class DecompressionCompat
{
    public static DecompressionMethods All => DecompressionMethods.All;
}

internal static class ZipCompat
{
    /// <summary>
    /// With overwrite true, files already in the destination are replaced by the archive's entries
    /// instead of causing an error.
    /// </summary>
    public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwrite)
        => ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName, overwrite);
}

internal static class EnvCompat
{
    public static string? ProcessPath => Environment.ProcessPath;
    /// <summary>
    /// A 64-bit millisecond count since system start, so it does not wrap the way the 32-bit
    /// TickCount does after about 24.9 days.
    /// </summary>
    public static long TickCount64 => Environment.TickCount64;
}
