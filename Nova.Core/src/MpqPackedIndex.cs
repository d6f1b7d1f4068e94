/*
 * Reads an MPQ archive's header and decrypts its block table to split the whole archive into byte
 * ranges. Each distinct packed entry becomes one range, and the gaps between entries become
 * metadata chunks of at most 1 MiB. Read loads a saved JSON index of such parts and checks that
 * they tile the archive from zero to its size. CopyRange streams one range to an optional output
 * while hashing it with SHA-256, stopping at a pause gate before each buffer.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Nova.Core;

public static class MpqPackedIndex
{
    public const int MaxIndexBytes = 128 << 20;
    const int MetadataChunk = 1 << 20;
    const uint Magic = 0x1A51504D;
    const uint BlockTableKey = 0xEC83B3A3;
    static readonly uint[] CryptTable = BuildCryptTable();

    public static List<MpqPackedRange> ReadRanges(Stream archive)
    {
        archive.Position = 0;
        Span<byte> header = stackalloc byte[32];
        archive.ReadExactly(header);
        var archiveSize = Read(header, 0x8);
        var blockOffset = Read(header, 0x14);
        var blockCount = Read(header, 0x1C);
        // The header must report a 32-byte header and format version 0, and its size must equal
        // the stream length. The block table must start after the header and fit in the archive:
        // for example, 3 blocks at offset 100 need a size of at least 148.
        if (Read(header, 0) != Magic || Read(header, 4) != 32 ||
            BinaryPrimitives.ReadUInt16LittleEndian(header[12..]) != 0 ||
            archiveSize != archive.Length || blockCount > 2_000_000 ||
            blockOffset < 32 || blockOffset + 16UL * blockCount > archiveSize)
            throw new InvalidDataException("Формат таблицы записей MPQ не поддерживается.");
        var table = new byte[checked((int)blockCount * 16)];
        archive.Position = blockOffset;
        archive.ReadExactly(table);
        uint seed = BlockTableKey, secondary = 0xEEEEEEEE;
        // Each word is XORed with seed plus secondary. Secondary then advances using the decrypted
        // value, so words must be decrypted strictly in order and in place.
        for (var i = 0; i < table.Length; i += 4)
        {
            secondary += CryptTable[0x400 + (seed & 0xFF)];
            var value = Read(table, i) ^ (seed + secondary);
            seed = (~seed << 21) + 0x11111111 | (seed >> 11);
            secondary = value + secondary + (secondary << 5) + 3;
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(i), value);
        }
        var raw = new List<MpqPackedRange>();
        for (var i = 0; i < table.Length; i += 16)
        {
            var offset = Read(table, i);
            var packed = Read(table, i + 4);
            var flags = Read(table, i + 12);
            // Only entries with the top flag bit set and a nonzero packed size count, and each
            // must lie wholly inside the archive.
            if ((flags & 0x80000000) != 0 && packed is not 0)
            {
                if (offset < 32 || (ulong)offset + packed > archiveSize || packed > int.MaxValue)
                    throw new InvalidDataException("Таблица MPQ указывает за пределы архива.");
                raw.Add(new(offset, (int)packed));
            }
        }
        var parts = new List<MpqPackedRange>();
        long next = 0;
        // Emits parts from next up to end in chunks of at most MetadataChunk bytes, so a 2.5 MiB
        // gap becomes 1 MiB, 1 MiB and 0.5 MiB.
        void AddMetadata(long end)
        {
            while (next < end)
            {
                var size = (int)Math.Min(end - next, MetadataChunk);
                parts.Add(new(next, size));
                next += size;
            }
        }
        // Sorting lets gaps be filled in one pass. With a size of 300 and ranges (100,50) and
        // (200,10), the parts are [0,100), (100,50), [150,200), (200,10) and [210,300).
        foreach (var range in raw.Distinct().OrderBy(range => range.Offset))
        {
            if (range.Offset < next) throw new InvalidDataException("Записи MPQ перекрываются.");
            AddMetadata(range.Offset);
            parts.Add(range);
            next += range.Size;
        }
        AddMetadata(archiveSize);
        return parts;
    }

    public static async Task<List<MpqPackedPart>> Read(
        string filename,
        long archiveSize,
        CancellationToken ct
    )
    {
        await using var file = File.OpenRead(filename);
        var parts =
            await JsonSerializer.DeserializeAsync<List<MpqPackedPart>>(file, Format.Json, ct)
            ?? throw new InvalidDataException("Пустой индекс записей MPQ.");
        long next = 0;
        // Each part must start where the previous one ended and have a positive size that stays
        // within the archive, so the parts tile it with no gap or overlap.
        foreach (var part in parts)
        {
            Format.CheckBlob(part.Content);
            if (part.Offset != next || part.Content.Size <= 0 ||
                part.Content.Size > archiveSize - next)
                throw new InvalidDataException("Неверный диапазон записи MPQ.");
            next += part.Content.Size;
        }
        if (next != archiveSize)
            throw new InvalidDataException("Индекс MPQ не покрывает архив целиком.");
        return parts;
    }

    public static async Task<string> CopyRange(
        Stream source,
        MpqPackedRange range,
        Stream? output,
        byte[] buffer,
        CancellationToken ct,
        PauseGate? pause = null
    )
    {
        source.Position = range.Offset;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var remaining = range.Size;
        while (remaining > 0)
        {
            if (pause is not null) await pause.Wait(ct);
            var count = Math.Min(remaining, buffer.Length);
            // Throws if the stream ends before the range does. The hash and output always see the
            // same bytes.
            await source.ReadExactlyAsync(buffer.AsMemory(0, count), ct);
            hash.AppendData(buffer, 0, count);
            if (output is not null)
                await output.WriteAsync(buffer.AsMemory(0, count), ct);
            remaining -= count;
        }
        // Returns the lowercase hex SHA-256 of the range, even when output is null.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    static uint Read(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]);

    static uint[] BuildCryptTable()
    {
        // Five segments of 256 entries, indexed as i + j * 0x100. Each entry takes its high and
        // low 16 bits from two successive steps of the seed recurrence.
        var table = new uint[0x500];
        uint seed = 0x00100001;
        for (var i = 0; i < 0x100; i++)
            for (var j = 0; j < 5; j++)
            {
                seed = (seed * 125 + 3) % 0x2AAAAB;
                var high = (seed & 0xFFFF) << 16;
                seed = (seed * 125 + 3) % 0x2AAAAB;
                table[i + j * 0x100] = high | seed & 0xFFFF;
            }
        return table;
    }
}
