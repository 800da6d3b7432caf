/*
 * Builds one fixed synthetic disk for tests: a seeded random MBR and NTFS volume image, a recipe
 * dictionary that describes them as ordered segments, and the bytes a reader of that recipe should
 * produce. Stream wraps the volume bytes with an allocation map built from Bits. Reader hands that
 * stream to CanonicalDiskReader keyed by the Volume path. Expected rebuilds the same layout
 * directly, so tests can compare it with what the reader returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using DalvaLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldaTia.Tests
{
    /// <summary>
    /// A disk in the shape LocalVhdExport.Observe reads: a literal MBR, a zero gap to 1 MiB, one
    /// allocated NTFS snapshot volume of 512 clusters of 4096 bytes plus a 512-byte unmapped tail, and
    /// a trailing zero run. Clusters 4 to 7 of every 8 are free.
    /// </summary>
    sealed class TestDisk
    {
        /// <summary>
        /// VolumeLength is 512 clusters of 4096 bytes (2097152) plus the 512-byte tail. The volume
        /// ends at 3146240, so Length leaves a trailing zero run of 3584 bytes.
        /// </summary>
        public const long Length = 3149824, VolumeOffset = 1048576, VolumeLength = 2097664;
        public const string Volume = @"\\?\Volume{0c2a4f36-1d0e-4b1a-9d55-5a7f3c2e9b10}\";
        public readonly byte[] Mbr = new byte[512], VolumeBytes = new byte[VolumeLength], Bits = new byte[64];
        public readonly Dictionary<string, object> Recipe;

        public static Dictionary<string, object> Segment(string kind, long offset, long length)
        {
            return new Dictionary<string, object> { { "kind", kind }, { "offset_bytes", offset.ToString(CultureInfo.InvariantCulture) }, { "length_bytes", length.ToString(CultureInfo.InvariantCulture) } };
        }

        public static string Sha(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return CanonicalDiskReader.Hex(sha.ComputeHash(bytes));
        }

        public TestDisk()
        {
            // The fixed seed gives every instance and every run identical bytes and hashes.
            var random = new Random(7);
            random.NextBytes(Mbr); random.NextBytes(VolumeBytes);
            // 0x55 0xAA at offsets 510 and 511 is the standard MBR boot signature.
            Mbr[510] = 0x55; Mbr[511] = 0xAA;
            // Each byte 0x0F sets only its low four bits, matching the clusters whose index mod 8
            // is 0 to 3, which Expected keeps.
            for (int i = 0; i < Bits.Length; i++) Bits[i] = 0x0F;
            var mbr = Segment("literal_mbr", 0, 512);
            mbr["base64"] = Convert.ToBase64String(Mbr); mbr["sha256"] = Sha(Mbr);
            var volume = Segment("snapshot_volume", VolumeOffset, VolumeLength);
            volume["volume"] = Volume; volume["ntfs_cluster_count"] = "512"; volume["ntfs_cluster_bytes"] = 4096;
            // The identity is the four bytes at offset 440, the MBR disk signature field, written
            // as eight hex digits.
            Recipe = new Dictionary<string, object> {
                { "recipe", "bios-mbr512-ntfs-allocated-v2" },
                { "source_disk_identity", "mbr:" + BitConverter.ToUInt32(Mbr, 440).ToString("x8") },
                { "size_bytes", Length.ToString(CultureInfo.InvariantCulture) },
                { "segments", new object[] { mbr, Segment("zero", 512, VolumeOffset - 512), volume,
                    Segment("zero", VolumeOffset + VolumeLength, Length - VolumeOffset - VolumeLength) } } };
        }

        public NtfsAllocatedSnapshotStream Stream()
        {
            // Each call wraps VolumeBytes in a new MemoryStream, so streams never share a
            // position.
            return new NtfsAllocatedSnapshotStream(new MemoryStream(VolumeBytes), new NtfsAllocationMap(Bits, 512, 4096, VolumeLength));
        }

        public CanonicalDiskReader Reader(Action check = null)
        {
            // A null check becomes a no-op action.
            return new CanonicalDiskReader(Recipe, new Dictionary<string, Stream> { { Volume, Stream() } }, check ?? (() => { }));
        }

        /// <summary>The disk's bytes, with the free clusters zeroed and the tail kept.</summary>
        public byte[] Expected()
        {
            var disk = new byte[Length];
            Mbr.CopyTo(disk, 0);
            VolumeBytes.CopyTo(disk, VolumeOffset);
            for (long cluster = 0; cluster < 512; cluster++)
                if (cluster % 8 >= 4) Array.Clear(disk, (int)(VolumeOffset + cluster * 4096), 4096);
            return disk;
        }
    }
}
