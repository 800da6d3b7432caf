/*
 * Builds a disk image from a recipe dictionary: a literal 512-byte MBR sector, zero-filled gaps
 * and snapshot volume streams, laid end to end. The constructor checks each segment's offset,
 * length and binding and stores the segments in disk order. DescribeChunk and ReadChunk then walk
 * that same ordered list to report on, or assemble, one chunk-aligned slice at a time. ReadChunk
 * calls the check delegate before and during reads, so the caller can stop a read by throwing from
 * it. Zero segments are never copied because a new output buffer already holds zeros.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace DalvaLio {
public sealed class CanonicalDiskReader {
    /// <summary>
    /// Both DescribeChunk and ReadChunk require offsets that are multiples of this size, and only
    /// the final chunk may be shorter.
    /// </summary>
    public const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// Because the constructor makes each segment begin where the previous one ended, the list
    /// covers 0..Length with no gaps.
    /// </summary>
    private readonly List<Segment> segments = new List<Segment>();
    private readonly Action check;
    public readonly long Length;

    /// <summary>
    /// Literal is set only for literal_mbr segments and Snapshot only for snapshot_volume segments;
    /// zero segments carry neither.
    /// </summary>
    private sealed class Segment { public long Offset, Length; public string Kind; public byte[] Literal; public Stream Snapshot; }

    private static string Text(object value) { return value as string; }
    /// <summary>
    /// Accepts only a string of plain decimal digits that formats back to the identical text; "512"
    /// gives 512, but "0512" parses to 512, formats as "512" and is rejected. A non-string value, a
    /// sign, whitespace or a value too large for a long also throws.
    /// </summary>
    private static long Decimal(object value) {
        string text = Text(value); long number;
        if (text == null || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) ||
            number < 0 || number.ToString(CultureInfo.InvariantCulture) != text) throw new InvalidDataException("Noncanonical byte count");
        return number;
    }

    /// <summary>
    /// Produces lowercase hex with no separators; for example the bytes 0xAB, 0x01 become "ab01".
    /// </summary>
    public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    private static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes)); }

    /// <summary>
    /// Recipe and segment keys are read with the dictionary indexer, so a missing key throws
    /// KeyNotFoundException instead of InvalidDataException.
    /// </summary>
    public CanonicalDiskReader(Dictionary<string, object> recipe, IDictionary<string, Stream> snapshots, Action check) {
        if (check == null || snapshots == null) throw new ArgumentNullException();
        this.check = check;
        // With the allocated recipe, every snapshot stream must be an NtfsAllocatedSnapshotStream
        // whose map matches its segment; with the other recipe, such streams are rejected.
        var allocated = Text(recipe["recipe"]) == "bios-mbr512-ntfs-allocated-v2";
        if (!allocated && Text(recipe["recipe"]) != "bios-mbr512-ntfs-v1") throw new InvalidDataException("Unsupported canonical recipe");
        Length = Decimal(recipe["size_bytes"]);
        // The length must be whole 512-byte sectors and at most 2^41 bytes, which is 2^32 sectors
        // of 512 bytes (the 32-bit MBR sector limit).
        if (Length < 512 || Length % 512 != 0 || Length > 2199023255552L) throw new InvalidDataException("Invalid MBR disk length");
        var rows = recipe["segments"] as object[];
        if (rows == null || rows.Length < 2 || rows.Length > 10) throw new InvalidDataException("Invalid recipe coverage");
        // expected is the offset where the next segment must start, zeroBytes is the running total
        // of zero segments, and volumes holds names already bound so that none is used twice.
        long expected = 0, zeroBytes = 0; var volumes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in rows) {
            var d = item as Dictionary<string, object>;
            if (d == null) throw new InvalidDataException("Invalid segment");
            var s = new Segment { Offset = Decimal(d["offset_bytes"]), Length = Decimal(d["length_bytes"]), Kind = Text(d["kind"]) };
            // The overflow test compares against Length - expected so that Offset + Length is
            // never computed. For example, with Length 1,048,576 and expected 512, a
            // 1,048,064-byte segment fits, but a 1,048,576-byte one throws.
            if (s.Offset != expected || s.Length == 0 || s.Offset % 512 != 0 || s.Length % 512 != 0 || s.Length > Length - expected)
                throw new InvalidDataException("Recipe gap, overlap or overflow");
            if (s.Kind == "literal_mbr") {
                if (expected != 0 || s.Length != 512) throw new InvalidDataException("Invalid MBR placement");
                // The base64 text must round-trip to exactly the same string, bytes 510–511 must
                // hold the 0x55 0xAA boot signature, and the SHA-256 hex must match the recipe's
                // sha256 value.
                s.Literal = Convert.FromBase64String(Text(d["base64"]));
                if (s.Literal.Length != 512 || Convert.ToBase64String(s.Literal) != Text(d["base64"]) ||
                    s.Literal[510] != 0x55 || s.Literal[511] != 0xAA || Hash(s.Literal) != Text(d["sha256"]))
                    throw new InvalidDataException("Invalid MBR bytes");
                // The 32-bit value at byte 440 (the MBR disk signature field) must equal
                // source_disk_identity, written as "mbr:" followed by 8 lowercase hex digits.
                if (Text(recipe["source_disk_identity"]) != "mbr:" +
                    BitConverter.ToUInt32(s.Literal, 440).ToString("x8", CultureInfo.InvariantCulture))
                    throw new InvalidDataException("MBR identity changed");
            } else if (s.Kind == "zero") {
                // The checked addition throws OverflowException instead of wrapping. A zero
                // segment can never come first, and all zero segments together may total at most
                // 64 MiB.
                zeroBytes = checked(zeroBytes + s.Length);
                if (expected == 0 || zeroBytes > 64L * 1024 * 1024) throw new InvalidDataException("Unverified gap extent");
            } else if (s.Kind == "snapshot_volume") {
                var volume = Text(d["volume"]);
                Stream stream;
                if (expected == 0 || volume == null || !volumes.Add(volume) || !snapshots.TryGetValue(volume, out stream) ||
                    stream == null || !stream.CanRead || !stream.CanSeek)
                    throw new InvalidDataException("Snapshot binding missing or duplicated");
                s.Snapshot = stream;
                var allocatedStream = stream as NtfsAllocatedSnapshotStream;
                if (allocated) {
                    // The map must describe exactly this segment: its volume length equals the
                    // segment length, and its cluster count and cluster size equal the recipe
                    // fields. ntfs_cluster_bytes must be a boxed int.
                    if (allocatedStream == null || allocatedStream.Map.VolumeLength != s.Length ||
                        allocatedStream.Map.Clusters != Decimal(d["ntfs_cluster_count"]) ||
                        !(d["ntfs_cluster_bytes"] is int) || allocatedStream.Map.ClusterBytes != (int)d["ntfs_cluster_bytes"])
                        throw new InvalidDataException("Allocated snapshot map binding missing");
                } else if (allocatedStream != null) throw new InvalidDataException("Legacy recipe cannot change byte semantics");
            } else throw new InvalidDataException("Unsupported recipe segment");
            segments.Add(s); expected += s.Length;
        }
        // Since each volume name was found in snapshots and was distinct, equal counts mean every
        // supplied stream is bound exactly once. There must be one to four volumes.
        if (expected != Length || segments[0].Kind != "literal_mbr" || volumes.Count == 0 || volumes.Count > 4 || volumes.Count != snapshots.Count)
            throw new InvalidDataException("Incomplete recipe or snapshot set");
    }

    /// <summary>
    /// Reports, without reading any data, each segment part that overlaps the chunk, with disk and
    /// segment-relative offsets written as decimal strings.
    /// </summary>
    public Dictionary<string, object>[] DescribeChunk(long offset) {
        if (offset < 0 || offset >= Length || offset % ChunkSize != 0) throw new InvalidDataException("Chunk offset outside recipe");
        long end = offset + Math.Min(ChunkSize, Length - offset);
        var result = new List<Dictionary<string, object>>();
        foreach (var s in segments) {
            // This is the intersection of the chunk [offset, end) with the segment [Offset, Offset
            // + Length); it is empty when to <= from.
            long from = Math.Max(offset, s.Offset), to = Math.Min(end, s.Offset + s.Length);
            if (to <= from) continue;
            var extent = new Dictionary<string, object> {
                {"kind", s.Kind},
                {"disk_offset", from.ToString(CultureInfo.InvariantCulture)},
                {"segment_offset", s.Offset.ToString(CultureInfo.InvariantCulture)},
                {"relative_offset", (from - s.Offset).ToString(CultureInfo.InvariantCulture)},
                {"length", (to - from).ToString(CultureInfo.InvariantCulture)}
            };
            var allocated = s.Snapshot as NtfsAllocatedSnapshotStream;
            if (allocated != null) {
                var map = allocated.Map;
                long relativeFrom = from - s.Offset, relativeTo = to - s.Offset;
                // Bytes at or beyond mapped lie past the last whole cluster, and Mask never clears
                // them, so they are counted as preserved. For example, a 41,472-byte volume with
                // 4096-byte clusters has 10 clusters, mapped is 40,960, and 512 bytes are
                // preserved.
                long mapped = map.Clusters * map.ClusterBytes;
                long allocatedBytes = 0, zeroes = 0, preserved = 0;
                // The range is split at cluster boundaries. With 4096-byte clusters and
                // relativeFrom 1000, the first step covers 1000..4096 of cluster 0.
                for (long at = relativeFrom; at < relativeTo; ) {
                    if (at >= mapped) { preserved += relativeTo - at; break; }
                    long cluster = at / map.ClusterBytes;
                    long next = Math.Min(relativeTo, (cluster + 1) * map.ClusterBytes);
                    if (map.Allocated(cluster)) allocatedBytes += next - at; else zeroes += next - at;
                    at = next;
                }
                extent["allocation_map_sha256"] = map.Sha256;
                extent["cluster_bytes"] = map.ClusterBytes;
                // Unlike the offset fields above, these counts are stored as numbers, not strings.
                extent["allocated_bytes"] = allocatedBytes;
                extent["zeroed_bytes"] = zeroes;
                extent["preserved_tail_bytes"] = preserved;
                extent["allocation_scope"] = "frozen-map-only";
            }
            result.Add(extent);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Copies MBR bytes and reads snapshot streams at their segment-relative positions. Zero
    /// segments keep the buffer's initial zeros.
    /// </summary>
    public byte[] ReadChunk(long offset) {
        check(); if (offset < 0 || offset >= Length || offset % ChunkSize != 0) throw new InvalidDataException("Chunk offset outside recipe");
        // The cast fits in int because a chunk is never larger than ChunkSize.
        byte[] output = new byte[(int)Math.Min(ChunkSize, Length - offset)]; long end = offset + output.Length;
        foreach (var s in segments) {
            long from = Math.Max(offset, s.Offset), to = Math.Min(end, s.Offset + s.Length); if (to <= from) continue;
            check(); int count = (int)(to - from); int destination = (int)(from - offset); long relative = from - s.Offset;
            if (s.Kind == "literal_mbr") Buffer.BlockCopy(s.Literal, (int)relative, output, destination, count);
            else if (s.Kind == "snapshot_volume") {
                // The seek must land exactly on the requested position. Read may return fewer
                // bytes than asked, so the loop repeats until count bytes arrive and treats 0 as a
                // premature end.
                if (s.Snapshot.Seek(relative, SeekOrigin.Begin) != relative) throw new IOException("Snapshot seek mismatch");
                for (int at = 0; at < count; ) { check(); int n = s.Snapshot.Read(output, destination + at, count - at); if (n <= 0) throw new EndOfStreamException("Snapshot ended before canonical extent"); at += n; }
            }
        }
        check(); return output;
    }
}
}
