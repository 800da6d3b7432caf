/*
 * Hashes a CanonicalDiskReader's whole disk in batches of at most 64 chunks, ending a batch early
 * once about five seconds have passed. Each batch returns per-chunk SHA-256 hex values. Across
 * batches, the raw bytes feed one running disk hash and the 32-byte chunk digests feed a second
 * running hash; both are finalized when the cursor reaches Length. Optionally the first 1024 chunk
 * hashes are kept so that the prefix can be re-read and compared after the scan completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace DalvaLio {
public sealed class CanonicalSourceScan : IDisposable {
    private readonly CanonicalDiskReader reader;
    private readonly SHA256 diskHash = SHA256.Create();
    private readonly SHA256 mapHash = SHA256.Create();
    private readonly List<string> prefixHashes;
    /// <summary>
    /// cursor advances by whole chunks, so it stays a multiple of ChunkSize as ReadChunk requires,
    /// until it reaches Length.
    /// </summary>
    private long cursor;
    private bool complete;

    public CanonicalSourceScan(CanonicalDiskReader reader, bool retainPrefix = false) {
        this.reader = reader;
        if (retainPrefix) prefixHashes = new List<string>();
    }

    public Dictionary<string, object> NextBatch() {
        if (complete) throw new InvalidOperationException("Source scan already complete");
        long start = cursor;
        var hashes = new List<string>();
        var watch = Stopwatch.StartNew();
        // The time limit is checked only after a chunk is hashed, so every batch on an incomplete
        // scan covers at least one chunk.
        while (cursor < reader.Length && hashes.Count < 64) {
            byte[] chunk = reader.ReadChunk(cursor);
            byte[] h;
            using (SHA256 chunkHash = SHA256.Create()) h = chunkHash.ComputeHash(chunk);
            diskHash.TransformBlock(chunk, 0, chunk.Length, null, 0);
            mapHash.TransformBlock(h, 0, h.Length, null, 0);
            string hex = CanonicalDiskReader.Hex(h);
            hashes.Add(hex);
            if (prefixHashes != null && prefixHashes.Count < 1024) prefixHashes.Add(hex);
            cursor += chunk.Length;
            if (watch.ElapsedMilliseconds >= 5000) break;
        }
        // Once complete, later NextBatch calls throw, because the running hashes have been
        // finalized.
        complete = cursor == reader.Length;
        var result = new Dictionary<string, object> {
            {"schema_version",1},
            {"offset_bytes",start.ToString(CultureInfo.InvariantCulture)},
            {"length_bytes",(cursor-start).ToString(CultureInfo.InvariantCulture)},
            {"chunk_size",CanonicalDiskReader.ChunkSize},
            {"chunk_hashes",hashes.ToArray()},
            {"complete",complete}
        };
        if (complete) {
            diskHash.TransformFinalBlock(new byte[0], 0, 0); mapHash.TransformFinalBlock(new byte[0], 0, 0);
            result["disk_sha256"] = CanonicalDiskReader.Hex(diskHash.Hash);
            // This is the hash of the raw chunk digests concatenated in order, not of their hex
            // text.
            result["chunk_map_sha256"] = CanonicalDiskReader.Hex(mapHash.Hash);
        }
        return result;
    }
    /// <summary>
    /// Re-reads up to 1024 retained chunks (the first GiB) and throws, naming the offset, at the
    /// first chunk whose hash differs. It returns the number of bytes compared.
    /// </summary>
    public long VerifyRetainedPrefix() {
        if (!complete || prefixHashes == null || prefixHashes.Count == 0) throw new InvalidOperationException("Completed retained scan required");
        long verified = 0;
        for (int i = 0; i < prefixHashes.Count; i++) {
            byte[] chunk = reader.ReadChunk(i * (long)CanonicalDiskReader.ChunkSize), h;
            using (SHA256 chunkHash = SHA256.Create()) h = chunkHash.ComputeHash(chunk);
            if (CanonicalDiskReader.Hex(h) != prefixHashes[i])
                throw new InvalidDataException("SNAPSHOT_PREFIX_CHANGED_AT_" + (i * (long)CanonicalDiskReader.ChunkSize).ToString(CultureInfo.InvariantCulture));
            verified += chunk.Length;
        }
        return verified;
    }
    public void Dispose() { diskHash.Dispose(); mapHash.Dispose(); }
}
}
