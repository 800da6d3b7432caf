/*
 * Feeds hand-built byte buffers to DiskProbe's parsers and to its alignment fallback, then checks
 * the dictionaries they return, so no real disk is needed. Layout builds a drive layout image that
 * the other tests reuse. Disk turns one into the record that Fallback expects, with a logical
 * sector size and an empty blocker list added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using DalvaLio.Lab;
using SoldaTia.Export;
using Xunit;

namespace SoldaTia.Tests
{
    public class DiskProbeTests
    {
        /// <summary>
        /// Each group of three values fills one 144-byte entry from byte 48, numbered from 1 in
        /// order. The count is the number of whole groups, so Layout(2) gives a bare 48-byte RAW
        /// header. The signature at 8 is fixed, and on an MBR layout it yields "mbr:0a1b2c3d".
        /// </summary>
        static byte[] Layout(uint style, params long[] entries)
        {
            // entries holds offset, length and type for each partition.
            var bytes = new byte[48 + 144 * (entries.Length / 3)];
            BitConverter.GetBytes(style).CopyTo(bytes, 0);
            BitConverter.GetBytes((uint)(entries.Length / 3)).CopyTo(bytes, 4);
            BitConverter.GetBytes(0x0a1b2c3du).CopyTo(bytes, 8);
            for (int i = 0; i < entries.Length / 3; i++) {
                int at = 48 + i * 144;
                BitConverter.GetBytes(entries[i * 3]).CopyTo(bytes, at + 8);
                BitConverter.GetBytes(entries[i * 3 + 1]).CopyTo(bytes, at + 16);
                BitConverter.GetBytes((uint)(i + 1)).CopyTo(bytes, at + 24);
                bytes[at + 32] = (byte)entries[i * 3 + 2];
            }
            return bytes;
        }

        [Fact]
        public void MbrLayoutListsUsedPartitionsAndTheSignature()
        {
            // The second and fourth groups have length 0, so ParseLayout skips them. The kept
            // partitions keep their own numbers, 1 and 3, which is why the second one found
            // reports 3. Offsets and lengths come back as decimal strings.
            var layout = DiskProbe.ParseLayout(Layout(0, 1048576, 104857600, 0x07, 0, 0, 0, 105906176, 4194304, 0x0B, 0, 0, 0));
            Assert.Equal("MBR", layout["partition_style"]);
            Assert.Equal("mbr:0a1b2c3d", layout["identity_candidate"]);
            var partitions = (List<Dictionary<string, object>>)layout["partitions"];
            Assert.Equal(2, partitions.Count);
            Assert.Equal("1048576", partitions[0]["offset_bytes"]);
            Assert.Equal("104857600", partitions[0]["length_bytes"]);
            Assert.Equal("07", partitions[0]["mbr_type"]);
            Assert.Equal("105906176", partitions[1]["offset_bytes"]);
            Assert.Equal("0B", partitions[1]["mbr_type"]);
            Assert.Equal(3u, partitions[1]["partition_number"]);

            // 32 bytes is the smallest buffer ParseGeometry takes, and 107374182400 bytes is 100
            // GiB at 512 bytes per sector.
            var geometry = new byte[32];
            BitConverter.GetBytes(512u).CopyTo(geometry, 20);
            BitConverter.GetBytes(107374182400L).CopyTo(geometry, 24);
            var disk = DiskProbe.ParseGeometry(geometry);
            Assert.Equal("107374182400", disk["size_bytes"]);
            Assert.Equal(512u, disk["logical_sector_bytes"]);
        }

        [Fact]
        public void GptAndRawLayoutsHaveNoMbrIdentityAndBadLayoutsAreRefused()
        {
            // The type byte is ignored here, because mbr_type is set only for style 0.
            var gpt = DiskProbe.ParseLayout(Layout(1, 1048576, 104857600, 0));
            Assert.Equal("GPT", gpt["partition_style"]);
            Assert.Null(gpt["identity_candidate"]);
            Assert.False(((List<Dictionary<string, object>>)gpt["partitions"])[0].ContainsKey("mbr_type"));
            Assert.Equal("RAW", DiskProbe.ParseLayout(Layout(2))["partition_style"]);

            // The buffer holds one entry but its count is raised to 2, so 48 + 144 × 2 = 336 bytes
            // are needed where only 192 exist. Style 3 lies past RAW (2) and is refused too.
            var truncated = Layout(0, 1048576, 104857600, 0x07);
            BitConverter.GetBytes(2u).CopyTo(truncated, 4);
            Assert.Throws<InvalidDataException>(() => DiskProbe.ParseLayout(truncated));
            Assert.Throws<InvalidDataException>(() => DiskProbe.ParseLayout(Layout(3)));
        }

        /// <summary>
        /// Fallback casts both partitions and blockers, so the record must carry both keys before
        /// it is called.
        /// </summary>
        static Dictionary<string, object> Disk()
        {
            var disk = DiskProbe.ParseLayout(Layout(0, 1048576, 104857600, 0x07, 105906176, 4194304, 0x07));
            disk["logical_sector_bytes"] = 512u;
            disk["blockers"] = new List<string>();
            return disk;
        }

        [Fact]
        public void AlignmentFallbackReadsNtfsOrBlocksTheDisk()
        {
            var alignment = new byte[28];
            BitConverter.GetBytes(4096u).CopyTo(alignment, 20);
            Assert.Equal(4096u, DiskProbe.ParseAlignment(alignment));

            // A ByteCount of 32 at offset 96 is at least 12, so the uint at 104 counts as filled.
            var extended = new byte[128];
            BitConverter.GetBytes(32u).CopyTo(extended, 96);
            BitConverter.GetBytes(4096u).CopyTo(extended, 104);
            var disk = Disk();
            // The read for partition 1 throws a Win32Exception, which Fallback swallows before it
            // moves on, so the value comes from partition 2.
            DiskProbe.Fallback(disk, 50, number => { if (number == 1) throw new Win32Exception(1); return extended; });
            Assert.Equal("disk-storage-access-alignment-win32-50", disk["alignment_fallback_reason"]);
            Assert.Equal(4096u, disk["physical_sector_bytes"]);
            Assert.False(disk.ContainsKey("alignment_error"));

            disk = Disk();
            // A 96-byte answer is shorter than the 108 bytes ParseNtfsPhysical needs. Fallback
            // catches the resulting InvalidDataException and records 0, the error text and one
            // blocker.
            DiskProbe.Fallback(disk, 1, number => new byte[96]);
            Assert.Equal("disk-storage-access-alignment-win32-1", disk["alignment_fallback_reason"]);
            Assert.Equal(0u, disk["physical_sector_bytes"]);
            Assert.Equal("InvalidDataException: NTFS physical sector field unavailable", disk["alignment_error"]);
            Assert.Equal(new[] { "Unknown physical sector size" }, disk["blockers"]);
            // The test expects a disk whose only blocker is the unknown sector size to stay
            // exportable to a file, and one more blocker to stop that.
            Assert.True(LocalVhdExport.FileExportLayoutSupported(disk));
            ((List<string>)disk["blockers"]).Add("Other");
            Assert.False(LocalVhdExport.FileExportLayoutSupported(disk));
        }
    }
}
