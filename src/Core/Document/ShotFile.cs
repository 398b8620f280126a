/*
 * Stores an editable drawing inside an ordinary PNG by adding private chunks, reads it back, and
 * writes files without leaving half-written results. PngChunks handles the container: it splits a
 * PNG into chunks with CRC checks, writes single chunks and builds a transparent blank image.
 * EmbedTo copies a rendered PNG and inserts the compressed scene, file list and untouched base
 * image just before IEND, and Extract reverses this, collecting problems instead of throwing.
 * ProbePng reads only chunk headers from disk, and WriteAtomic writes a hidden temporary file
 * beside the target and then moves it into place.
 */
using System.IO;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace EVRARO.Shot;

/// <summary>PNG 조각(chunk)을 읽고 씁니다.</summary>
public static class PngChunks
{
    /// <summary>
    /// Eight-byte PNG signature; Read starts its chunk walk at offset 8, just past it.
    /// </summary>
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    /// <summary>
    /// Lookup table for the reflected CRC-32 (polynomial 0xEDB88320) that PNG uses for chunk CRCs;
    /// entry n is byte n shifted through eight rounds.
    /// </summary>
    static readonly uint[] CrcTable = [.. Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    })];

    /// <summary>PNG 서명으로 시작하는지.</summary>
    public static bool IsPng(byte[]? bytes) => bytes is { Length: >= 8 } && bytes.AsSpan(0, 8).SequenceEqual(Signature);

    /// <summary>width × height 의 투명한 PNG.</summary>
    public static byte[] Blank(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("빈 그림의 크기가 없습니다");
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        // Bit depth 8 and colour type 6 (RGBA); bytes 10 to 12 stay zero, meaning deflate,
        // adaptive filtering and no interlace.
        ihdr[8] = 8;
        ihdr[9] = 6;
        using var data = new MemoryStream();
        // leaveOpen keeps data usable after the zlib stream closes, and closing it at the end of
        // this block flushes the last deflate block before data.ToArray().
        using (var z = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true))
        {
            // A scanline is one filter byte (0, None) plus four zero bytes per pixel, so every
            // pixel is transparent; width 3 gives a 13-byte row.
            var row = new byte[1 + width * 4];
            for (var y = 0; y < height; y++) z.Write(row);
        }
        using var png = new MemoryStream();
        png.Write(Signature);
        Write(png, "IHDR", ihdr);
        Write(png, "IDAT", data.ToArray());
        Write(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>조각 하나를 씁니다(길이 · 종류 · 내용 · CRC).</summary>
    public static void Write(Stream stream, string type, ReadOnlySpan<byte> data)
    {
        // Length goes first, then four ASCII type bytes; the CRC covers type and data but not
        // length, hence head[4..].
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
        Encoding.ASCII.GetBytes(type, head[4..]);
        stream.Write(head);
        stream.Write(data);
        Span<byte> crc = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(head[4..], data));
        stream.Write(crc);
    }

    /// <summary>PNG 의 조각을 차례로 (종류, 내용, CRC 가 맞는지). PNG 가 아니면 빈 목록.</summary>
    public static List<(string Type, byte[] Data, bool Intact)> Read(byte[] png)
    {
        List<(string, byte[], bool)> chunks = [];
        if (!IsPng(png)) return chunks;
        var at = 8;
        // Every chunk takes 12 bytes beyond its data (length, type, CRC), so fewer remaining bytes
        // ends the walk.
        while (at + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            // A negative length or one past the end stops reading quietly, so a truncated file
            // still yields the chunks before the damage; the long sum cannot overflow.
            if (length < 0 || at + 12L + length > png.Length) break;
            var type = png.AsSpan(at + 4, 4);
            var data = png.AsSpan(at + 8, length);
            // A CRC mismatch does not stop reading; the chunk is kept with Intact false and the
            // caller decides.
            var intact = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at + 8 + length)) == Crc(type, data);
            chunks.Add((Encoding.ASCII.GetString(type), data.ToArray(), intact));
            at += 12 + length;
            // Stopping at IEND ignores any bytes after it.
            if (chunks[^1].Item1 == "IEND") break;
        }
        return chunks;
    }

    /// <summary>IHDR 의 가로·세로. 읽지 못하면 (0, 0).</summary>
    public static (int Width, int Height) Size(ReadOnlySpan<byte> head) =>
        head.Length >= 24 && head[..8].SequenceEqual(Signature) && Encoding.ASCII.GetString(head[12..16]) == "IHDR"
            ? (BinaryPrimitives.ReadInt32BigEndian(head[16..]), BinaryPrimitives.ReadInt32BigEndian(head[20..]))
            : (0, 0);

    /// <summary>
    /// Starts from all ones, feeds type then data through the table and inverts the result, which
    /// matches a CRC over their concatenation.
    /// </summary>
    static uint Crc(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}

/// <summary>PNG 에서 꺼낸 작도 — 장면, 손대지 않은 바탕 그림, 읽으며 만난 문제.</summary>
public sealed record ShotEmbedded(ShotScene? Scene, byte[]? BasePng, IReadOnlyList<string> Problems);

/// <summary>PNG 를 살핀 결과 — 크기와 작도가 들었는지.</summary>
public readonly record struct ShotProbe(int Width, int Height, bool Edited);

/// <summary>작도를 담은 PNG 파일 — 조각에 넣고 꺼내기, 저장 자리, 안전한 쓰기.</summary>
public static class ShotFile
{
    /// <summary>
    /// Lowercase first and second letters mark these chunks as ancillary and private, so ordinary
    /// PNG readers skip them.
    /// </summary>
    const string SceneChunk = "axSc", BaseChunk = "axBs", FilesChunk = "axFl";
    static readonly string[] Ours = [SceneChunk, BaseChunk, FilesChunk];

    /// <summary>그린 PNG 에 장면 · 그림 파일 · 바탕 그림 조각을 넣어 stream 에 씁니다.</summary>
    public static void EmbedTo(Stream stream, byte[] renderedPng, ShotScene scene, byte[]? basePng)
    {
        var chunks = PngChunks.Read(renderedPng);
        // Rejects the input before anything reaches stream, so a bad render writes nothing.
        if (chunks.Count == 0 || chunks[^1].Type != "IEND") throw new InvalidDataException("그린 그림이 PNG 가 아닙니다");
        stream.Write(renderedPng.AsSpan(0, 8));
        foreach (var (type, data, _) in chunks)
        {
            if (type == "IEND")
            {
                // Our chunks go just before IEND; IEND itself is then written by the copy below.
                // The scene is always written, the file list only when non-empty, the base only
                // when given.
                PngChunks.Write(stream, SceneChunk, Pack(ShotJson.Scene(scene)));
                if (!scene.Files.IsEmpty) PngChunks.Write(stream, FilesChunk, Pack(ShotJson.Files(scene.Files.Values)));
                if (basePng is not null) PngChunks.Write(stream, BaseChunk, basePng);
            }
            // Drops chunks of ours left from an earlier save, so re-saving replaces them instead
            // of duplicating.
            if (!Ours.Contains(type)) PngChunks.Write(stream, type, data);
        }
    }

    /// <summary>PNG 에서 작도를 꺼냅니다. 우리 조각이 없으면 null.</summary>
    public static ShotEmbedded? Extract(byte[]? bytes)
    {
        if (bytes is null) return null;
        var ours = PngChunks.Read(bytes).Where(c => Ours.Contains(c.Type)).ToList();
        // Null means a plain PNG; a PNG whose chunks of ours are all damaged still returns a
        // result with problems.
        if (ours.Count == 0) return null;
        List<string> problems = [];
        // Takes the first chunk of a type; a default tuple has null Data, meaning absent. A
        // damaged chunk is recorded as a problem and treated as absent.
        byte[]? Part(string type, string name)
        {
            var found = ours.FirstOrDefault(c => c.Type == type);
            if (found.Data is null) return null;
            if (found.Intact) return found.Data;
            problems.Add(name + " 조각이 깨졌습니다");
            return null;
        }
        // The base is kept only if it is itself a PNG.
        var basePng = Part(BaseChunk, "바탕 그림") is { } b && PngChunks.IsPng(b) ? b : null;
        var sceneBytes = Part(SceneChunk, "도형");
        var filesBytes = Part(FilesChunk, "그림");
        ShotScene? scene = null;
        if (sceneBytes is not null)
        {
            // Without a usable file-list chunk the scene is read with an empty list; decompression
            // and JSON errors become one problem instead of an exception.
            try { scene = ShotJson.Read(Unpack(sceneBytes), filesBytes is null ? [] : Unpack(filesBytes), problems); }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or NotSupportedException)
            {
                problems.Add("도형을 읽지 못했습니다");
            }
        }
        // When the scene is lost but the base survives, an empty scene sized from the base's IHDR
        // lets the image still open; an unreadable IHDR gives size (0, 0).
        if (scene is null && basePng is not null)
        {
            var (w, h) = PngChunks.Size(basePng);
            scene = ShotScene.Empty(w, h);
        }
        return new(scene, basePng, problems);
    }

    /// <summary>우리 조각이 들었는지 — 읽을 수 있든 없든.</summary>
    public static bool HasOurChunks(byte[]? bytes) => bytes is not null && PngChunks.Read(bytes).Any(c => Ours.Contains(c.Type));

    /// <summary>PNG 의 크기와 작도 여부만 빠르게 봅니다. PNG 가 아니거나 읽지 못하면 (0, 0, false).</summary>
    public static ShotProbe ProbePng(string? path)
    {
        try
        {
            // A null path becomes an empty string, which File.OpenRead rejects with
            // ArgumentException, caught below.
            using var file = File.OpenRead(path ?? "");
            Span<byte> head = stackalloc byte[24];
            // 24 bytes cover the signature, IHDR length and type, width and height.
            if (file.ReadAtLeast(head, 24, throwOnEndOfStream: false) < 24) return default;
            var (w, h) = PngChunks.Size(head);
            // Size gives (0, 0) unless IHDR comes first, so any other file returns default here.
            if (w == 0) return default;
            file.Position = 8;
            Span<byte> chunk = stackalloc byte[8];
            while (file.ReadAtLeast(chunk, 8, throwOnEndOfStream: false) == 8)
            {
                var type = Encoding.ASCII.GetString(chunk[4..]);
                if (Ours.Contains(type)) return new(w, h, true);
                if (type == "IEND") break;
                // Skips data plus the 4-byte CRC without reading it; a bogus length moves past the
                // end, where the next read returns fewer than 8 bytes and the loop ends.
                file.Position += BinaryPrimitives.ReadUInt32BigEndian(chunk) + 4L;
            }
            return new(w, h, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>파일의 (길이, 고친 시각) — 밖에서 바뀌었는지 가릴 때 씁니다.</summary>
    public static (long, DateTime) Stamp(string path)
    {
        var info = new FileInfo(path);
        return (info.Length, info.LastWriteTimeUtc);
    }

    /// <summary>작도를 저장할 자리 — PNG 면 그 파일, 아니면 같은 이름의 PNG(남의 것이 있으면 새 이름).</summary>
    public static string SavePath(string opened)
    {
        // A PNG saves in place. Otherwise the same-name .png is used when it is absent or already
        // carries our chunks; an unrelated a.png beside a.jpg leads to FreeName("a.png", "")
        // instead of overwriting it.
        if (string.Equals(Path.GetExtension(opened), ".png", StringComparison.OrdinalIgnoreCase)) return opened;
        var png = Path.ChangeExtension(opened, ".png");
        return !File.Exists(png) || ProbePng(png).Edited ? png : FreeName(png, "");
    }

    /// <summary>잘라 낸 그림의 새 파일 이름(이름_crop.png) — 원본 옆, 원본은 그대로.</summary>
    public static string CropPath(string path) => FreeName(Path.ChangeExtension(path, ".png"), "_crop");

    /// <summary>path 옆에서 이름 뒤에 suffix 를 붙인, 아직 없는 파일 이름(있으면 (2), (3) …).</summary>
    public static string FreeName(string path, string suffix) =>
        LibraryFiles.FreePath(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + suffix + Path.GetExtension(path));

    /// <summary>임시 파일에 다 쓴 뒤 target 으로 바꿉니다. replace 가 아니면 target 이 있을 때 IOException.</summary>
    public static void WriteAtomic(string target, byte[] bytes, bool replace) => WriteAtomic(target, s => s.Write(bytes), replace);

    public static void WriteAtomic(string target, Action<Stream> write, bool replace)
    {
        var full = Path.GetFullPath(target);
        if (!replace && File.Exists(full)) throw new IOException("같은 이름의 파일이 이미 있습니다: " + Path.GetFileName(full));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);   // 저장 끄기로 찍은 날은 날짜 폴더가 아직 없다
        // A leading dot hides the temporary file and eight random hex digits avoid clashes; it
        // sits in the target's folder so the move is a rename on the same volume.
        var temp = Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            // CreateNew fails rather than reuse an existing file.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                write(stream);
                // Forces the bytes to disk before the move, so the renamed file is complete.
                stream.Flush(flushToDisk: true);
            }
            // With replace false, a file that appeared after the check above makes Move throw
            // IOException.
            File.Move(temp, full, overwrite: replace);
        }
        finally
        {
            // Removes the temporary file after any failure; after a successful move it no longer
            // exists.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    static byte[] Pack(byte[] data)
    {
        using var output = new MemoryStream();
        // Closing the zlib stream completes the compressed data; MemoryStream.ToArray still works
        // after the stream is closed.
        using (var z = new ZLibStream(output, CompressionLevel.Optimal)) z.Write(data);
        return output.ToArray();
    }

    static byte[] Unpack(byte[] data)
    {
        // Corrupt data throws InvalidDataException here, which Extract catches.
        using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        z.CopyTo(output);
        return output.ToArray();
    }
}
