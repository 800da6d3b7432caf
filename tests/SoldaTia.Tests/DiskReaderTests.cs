/*
 * Runs CanonicalDiskReader, CanonicalSourceScan and NtfsAllocationMap against a TestDisk, which
 * supplies a recipe, a snapshot stream keyed by TestDisk.Volume and the disk bytes a faithful read
 * must yield. Each test builds a fresh TestDisk and changes it where needed. It then checks either
 * the bytes and hashes that come out or the exact message of a refusal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DalvaLio;
using Xunit;

namespace SoldaTia.Tests
{
    public class DiskReaderTests
    {
        /// <summary>
        /// Lets change break one thing in an otherwise valid disk and snapshot map, then asserts
        /// that the reader's constructor throws InvalidDataException with exactly the given
        /// message. The check callback passed does nothing.
        /// </summary>
        static void Refused(string message, Action<TestDisk, Dictionary<string, Stream>> change)
        {
            var disk = new TestDisk();
            var snapshots = new Dictionary<string, Stream> { { TestDisk.Volume, disk.Stream() } };
            change(disk, snapshots);
            var error = Assert.Throws<InvalidDataException>(() => new CanonicalDiskReader(disk.Recipe, snapshots, () => { }));
            Assert.Equal(message, error.Message);
        }

        /// <summary>
        /// The segments are an object array of dictionaries, so an edit made through this cast
        /// changes the recipe the reader is given.
        /// </summary>
        static Dictionary<string, object> Segment(TestDisk disk, int index) { return (Dictionary<string, object>)((object[])disk.Recipe["segments"])[index]; }

        [Fact]
        public void ReaderRefusesRecipesItCannotReproduce()
        {
            // A leading zero is refused even though the value is numerically the same, so byte
            // counts must be written in canonical decimal.
            Refused("Noncanonical byte count", (d, s) => d.Recipe["size_bytes"] = "03149824");
            Refused("Recipe gap, overlap or overflow", (d, s) => Segment(d, 1)["length_bytes"] = "1047552");
            Refused("MBR identity changed", (d, s) => d.Recipe["source_disk_identity"] = "mbr:00000000");
            Refused("Invalid MBR bytes", (d, s) => {
                // Byte 511 ends the MBR's two-byte boot signature. The segment's base64 and hash
                // are refreshed, so only the MBR check can fail.
                d.Mbr[511] = 0; Segment(d, 0)["base64"] = Convert.ToBase64String(d.Mbr); Segment(d, 0)["sha256"] = TestDisk.Sha(d.Mbr); });
            Refused("Unverified gap extent", (d, s) => {
                // The gap grows to 64 MiB plus 512, and every later offset and the total size move
                // with it. The layout therefore stays contiguous, and the refusal comes from the
                // gap itself.
                long gap = 64L * 1024 * 1024 + 512;
                Segment(d, 1)["length_bytes"] = gap.ToString();
                Segment(d, 2)["offset_bytes"] = (512 + gap).ToString();
                Segment(d, 3)["offset_bytes"] = (512 + gap + TestDisk.VolumeLength).ToString();
                d.Recipe["size_bytes"] = (TestDisk.Length - TestDisk.VolumeOffset + 512 + gap).ToString(); });
            // A snapshot stream that no recipe volume names makes the set incomplete.
            Refused("Incomplete recipe or snapshot set", (d, s) => s.Add("spare", new MemoryStream()));
            Refused("Allocated snapshot map binding missing", (d, s) => Segment(d, 2)["ntfs_cluster_count"] = "511");
            Refused("Legacy recipe cannot change byte semantics", (d, s) => d.Recipe["recipe"] = "bios-mbr512-ntfs-v1");
        }

        [Fact]
        public void DescribeChunkSplitsAllocatedZeroedAndTailBytes()
        {
            // Only one entry describes this chunk: its bytes split evenly into 524288 allocated
            // and 524288 zeroed, with no preserved tail.
            var reader = new TestDisk().Reader();
            var volume = reader.DescribeChunk(CanonicalDiskReader.ChunkSize).Single();
            Assert.Equal("snapshot_volume", volume["kind"]);
            Assert.Equal(524288L, volume["allocated_bytes"]);
            Assert.Equal(524288L, volume["zeroed_bytes"]);
            Assert.Equal(0L, volume["preserved_tail_bytes"]);

            // The last chunk ends the volume with 512 preserved tail bytes at relative offset
            // 2097152, followed by 3584 bytes of the zero segment.
            var last = reader.DescribeChunk(3 * CanonicalDiskReader.ChunkSize);
            Assert.Equal(new[] { "snapshot_volume", "zero" }, last.Select(e => (string)e["kind"]));
            Assert.Equal(512L, last[0]["preserved_tail_bytes"]);
            Assert.Equal("2097152", last[0]["relative_offset"]);
            Assert.Equal("3584", last[1]["length"]);
            // 512 is not a chunk boundary, so it is refused.
            Assert.Throws<InvalidDataException>(() => reader.DescribeChunk(512));
        }

        [Fact]
        public void ReadChunkCrossesSegmentsAndStopsWhenCheckThrows()
        {
            var disk = new TestDisk();
            var expected = disk.Expected();
            var reader = disk.Reader();
            // The first chunk must match the expected bytes across segment boundaries, and the
            // last must match everything after three chunks.
            Assert.Equal(expected.Take(CanonicalDiskReader.ChunkSize), reader.ReadChunk(0));
            Assert.Equal(expected.Skip(3 * CanonicalDiskReader.ChunkSize), reader.ReadChunk(3 * CanonicalDiskReader.ChunkSize));

            // The callback runs during ReadChunk. A count of exactly 3 shows that the throw on the
            // third call stopped the read with no further calls.
            int calls = 0;
            var stopping = disk.Reader(() => { if (++calls == 3) throw new OperationCanceledException(); });
            Assert.Throws<OperationCanceledException>(() => stopping.ReadChunk(0));
            Assert.Equal(3, calls);
        }

        [Fact]
        public void ScanCoversTheDiskAndFindsAChangedSnapshot()
        {
            var disk = new TestDisk();
            var expected = disk.Expected();
            using (var scan = new CanonicalSourceScan(disk.Reader(), true)) {
                // One batch covers this disk, so it is complete and holds all four chunk hashes.
                var batch = scan.NextBatch();
                Assert.True((bool)batch["complete"]);
                Assert.Equal(TestDisk.Length.ToString(), batch["length_bytes"]);
                var chunks = Enumerable.Range(0, 4).Select(i => expected.Skip(i * CanonicalDiskReader.ChunkSize).Take(CanonicalDiskReader.ChunkSize).ToArray()).ToArray();
                Assert.Equal(chunks.Select(TestDisk.Sha), (string[])batch["chunk_hashes"]);
                Assert.Equal(TestDisk.Sha(expected), batch["disk_sha256"]);
                using (var sha = SHA256.Create())
                    Assert.Equal(TestDisk.Sha(chunks.SelectMany(c => sha.ComputeHash(c)).ToArray()), batch["chunk_map_sha256"]);
                Assert.Equal(TestDisk.Length, scan.VerifyRetainedPrefix());
                // A finished scan refuses another batch.
                Assert.Throws<InvalidOperationException>(() => scan.NextBatch());
                // Flipping one bit after the scan must be caught by a second verification, whose
                // message names offset 3145728.
                disk.VolumeBytes[TestDisk.VolumeLength - 1] ^= 1;
                Assert.Equal("SNAPSHOT_PREFIX_CHANGED_AT_3145728", Assert.Throws<InvalidDataException>(() => scan.VerifyRetainedPrefix()).Message);
            }
        }

        [Fact]
        public void AllocationMapRulesAndMaskedStream()
        {
            // The length holds 13 whole clusters plus 512 bytes, so a count of 14 is refused. 0xFE
            // clears bit 0, cluster 0, which must be allocated.
            Assert.Equal("Snapshot bitmap geometry mismatch", Assert.Throws<InvalidDataException>(() => new NtfsAllocationMap(new byte[] { 0xFF, 0xFF }, 14, 4096, 13 * 4096 + 512)).Message);
            Assert.Equal("Snapshot boot cluster unallocated", Assert.Throws<InvalidDataException>(() => new NtfsAllocationMap(new byte[] { 0xFE, 0xFF }, 13, 4096, 13 * 4096 + 512)).Message);
            // With 13 clusters, only bits 0 to 4 of the second byte count, so 0x1F and 0xFF give
            // the same hash.
            Assert.Equal(new NtfsAllocationMap(new byte[] { 0xFF, 0x1F }, 13, 4096, 13 * 4096 + 512).Sha256,
                new NtfsAllocationMap(new byte[] { 0xFF, 0xFF }, 13, 4096, 13 * 4096 + 512).Sha256);

            // Cluster 0 is allocated and cluster 1 is not, so Mask zeroes bytes 512 to 1023. The
            // last 512 bytes lie past both clusters and are kept.
            var map = new NtfsAllocationMap(new byte[] { 0x01 }, 2, 512, 1536);
            var bytes = Enumerable.Repeat((byte)7, 1536).ToArray();
            map.Mask(bytes, 0, bytes.Length, 0);
            Assert.Equal(Enumerable.Repeat((byte)7, 512).Concat(new byte[512]).Concat(Enumerable.Repeat((byte)7, 512)), bytes);

            var stream = new TestDisk().Stream();
            // The test stream refuses with IOException a seek before its start or beyond its end.
            Assert.Throws<IOException>(() => stream.Seek(TestDisk.VolumeLength + 1, SeekOrigin.Begin));
            Assert.Throws<IOException>(() => stream.Seek(-1, SeekOrigin.Begin));
        }
    }
}
