using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace NovaLauncher.Services;

/// <summary>
/// A single downloadable engine artifact.
/// </summary>
public record RustEngineInfo(
    string Id,
    string Version,
    string Platform,
    string GameVersion,
    string Url,
    long Size,
    string Sha1,
    string Notes);

/// <summary>Metadata of an engine already installed locally.</summary>
public record InstalledEngine(
    string Id,
    string Version,
    string Platform,
    string GameVersion,
    string Exe,
    string InstalledAt);
