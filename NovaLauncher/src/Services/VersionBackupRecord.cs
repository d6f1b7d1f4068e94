/*
 * Holds one version backup's metadata: creation time, byte size, owning instance id, zip path and
 * note.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using NovaLauncher.Models;

namespace NovaLauncher.Services;

public class VersionBackupRecord
{
    public DateTime CreatedAt;
    public long SizeBytes;
    public string InstanceId = "";
    public string ZipPath = "";
    public string Note = "";
}
