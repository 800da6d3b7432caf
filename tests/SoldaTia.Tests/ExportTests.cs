/*
 * Checks the disk export path from end to end. A chunk reader feeds FixedVhdWriter.Stage, which
 * writes a partial file and returns its hash. ExportPublication.Publish then turns that file into
 * the final image beside a manifest. Other tests pin the footer's length limits, Stage's refusal
 * to overwrite or to continue after cancellation, the snapshot cleanup sequence with its recorded
 * error codes, and the writer and service checks. Each test works in its own temporary directory,
 * which the constructor creates and Dispose removes recursively.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SoldaTia.Export;
using Xunit;

namespace SoldaTia.Tests
{
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID suffix gives every test its own
        /// directory and published names such as disk-0.vhd cannot collide.
        /// </summary>
        readonly string directory = Path.Combine(Path.GetTempPath(), "soldatia-test-" + Guid.NewGuid().ToString("N"));

        public ExportTests() { Directory.CreateDirectory(directory); }
        public void Dispose() { Directory.Delete(directory, true); }

        /// <summary>
        /// Reads four bytes most significant first, the order VHD footer fields are stored in;
        /// bytes 0,0,1,2 give 258.
        /// </summary>
        static uint BigEndian(byte[] bytes, int at) { return (uint)(bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3]); }

        [Fact]
        public void StagedAndPublishedVhdIsTheMaskedDiskWithItsFooter()
        {
            var disk = new TestDisk();
            var partial = Path.Combine(directory, "disk-0.vhd.partial");
            var stages = new List<string>();
            // The progress callback records each stage name with its bytes done, so the assertions
            // below can check that both the copy and the final readback reached the full length.
            var sha = FixedVhdWriter.Stage(partial, TestDisk.Length, disk.Reader().ReadChunk, (stage, done, total) => stages.Add(stage + " " + done), CancellationToken.None);
            ExportPublication.Publish(directory, new List<string> { partial }, Encoding.UTF8.GetBytes("{}"), CancellationToken.None);

            Assert.False(File.Exists(partial));
            Assert.Equal("{}", File.ReadAllText(Path.Combine(directory, "manifest.json")));
            var file = File.ReadAllBytes(Path.Combine(directory, "disk-0.vhd"));
            // The published file is the raw disk followed directly by a 512-byte footer, so its
            // first Length bytes must equal what the test disk expects.
            var payload = file.Take((int)TestDisk.Length).ToArray();
            Assert.Equal(disk.Expected(), payload);
            Assert.Equal(TestDisk.Sha(payload), sha);
            Assert.Contains("copy " + TestDisk.Length, stages);
            Assert.Equal("readback " + TestDisk.Length, stages.Last());

            var footer = file.Skip((int)TestDisk.Length).ToArray();
            Assert.Equal(512, footer.Length);
            Assert.Equal("conectix", Encoding.ASCII.GetString(footer, 0, 8));
            // Offsets 40 and 48 hold the 8-byte original and current sizes; reading at 44 and 52
            // takes their low 32 bits, which is enough for this small disk.
            Assert.Equal(TestDisk.Length, (long)BigEndian(footer, 44));
            Assert.Equal(TestDisk.Length, (long)BigEndian(footer, 52));
            // 6152 sectors: 17 per track, 4 heads, 90 cylinders.
            Assert.Equal(90u << 16 | 4u << 8 | 17u, BigEndian(footer, 56));
            // Disk type 2 marks a fixed disk in the VHD format.
            Assert.Equal(2u, BigEndian(footer, 60));
            uint sum = 0;
            // The checksum is the one's complement of the sum of every footer byte except its own
            // four bytes at 64 to 67.
            for (int i = 0; i < 512; i++) if (i < 64 || i >= 68) sum += footer[i];
            Assert.Equal(~sum, BigEndian(footer, 64));
        }

        /// <summary>
        /// The three lengths are zero, a length that is not a whole number of 512-byte sectors, and
        /// one sector beyond 2040 GiB; each must be refused.
        /// </summary>
        [Theory]
        [InlineData(0L)]
        [InlineData(1000L)]
        [InlineData(2040L * 1024 * 1024 * 1024 + 512)]
        public void FooterRefusesLengthsAFixedVhdCannotHold(long length)
        {
            Assert.Throws<InvalidDataException>(() => FixedVhdWriter.Footer(length, Guid.NewGuid(), DateTime.UtcNow));
        }

        [Fact]
        public void StageNeverOverwritesAndStopsOnCancellation()
        {
            var partial = Path.Combine(directory, "disk-1.vhd.partial");
            File.WriteAllText(partial, "earlier");
            // When a partial file already exists, Stage throws instead of replacing it, and the
            // earlier content must survive.
            Assert.Throws<IOException>(() => FixedVhdWriter.Stage(partial, 1024, offset => new byte[512], (s, d, t) => { }, CancellationToken.None));
            Assert.Equal("earlier", File.ReadAllText(partial));

            var cancellation = new CancellationTokenSource();
            var reads = new List<long>();
            // The reader cancels the token during the first read, so Stage must stop before it
            // asks for a second chunk; only offset 0 is recorded.
            Assert.Throws<OperationCanceledException>(() => FixedVhdWriter.Stage(Path.Combine(directory, "disk-2.vhd.partial"), 2048,
                offset => { reads.Add(offset); cancellation.Cancel(); return new byte[512]; }, (s, d, t) => { }, cancellation.Token));
            Assert.Equal(new long[] { 0 }, reads);
            // A chunk longer than the declared 1024-byte disk is treated as invalid data.
            Assert.Throws<InvalidDataException>(() => FixedVhdWriter.Stage(Path.Combine(directory, "disk-3.vhd.partial"), 1024, offset => new byte[1536], (s, d, t) => { }, CancellationToken.None));
        }

        [Fact]
        public void CleanupRecordsEachFailureAndNeverThrows()
        {
            var errors = new List<string>();
            bool disposed = false;
            // With the first flag true, a throwing abort and a throwing writer check are each
            // recorded, dispose still runs, and a snapshot check that stays false through all 3
            // attempts adds OWNED_SNAPSHOTS_REMAIN; the error order follows the step order.
            Assert.False(ExportSnapshotCleanup.Finish(true, () => { throw new Exception(); }, () => disposed = true,
                () => { throw new Exception(); }, () => false, () => { }, 3, errors));
            Assert.True(disposed);
            Assert.Equal(new[] { "VSS_ABORT_FAILED", "OWNED_SNAPSHOTS_REMAIN", "VSS_WRITER_CLEANUP_CHECK_FAILED" }, errors);

            errors.Clear();
            // With the flag false, the throwing first delegate adds no abort error, while the
            // failing dispose, the throwing snapshot check and the false writer check each add
            // their own code.
            Assert.False(ExportSnapshotCleanup.Finish(false, () => { throw new Exception(); }, () => { throw new Exception(); },
                () => false, () => { throw new Exception(); }, () => { }, 1, errors));
            Assert.Equal(new[] { "VSS_DISPOSE_FAILED", "CLEANUP_CHECK_FAILED", "VSS_WRITERS_NOT_READY_AFTER_CLEANUP" }, errors);
        }

        [Fact]
        public void CleanupRetriesUntilSnapshotsAreGone()
        {
            var errors = new List<string>();
            int checks = 0, waits = 0;
            // The fifth delegate first returns true on its third call; two waits mean one wait
            // after each failed check and none after success, well under the limit of 20.
            Assert.True(ExportSnapshotCleanup.Finish(true, () => { }, () => { }, () => true, () => ++checks == 3, () => waits++, 20, errors));
            Assert.Equal(3, checks);
            Assert.Equal(2, waits);
            Assert.Empty(errors);
        }

        [Fact]
        public void WriterReadinessAndMissingService()
        {
            // Passing cases are count 1 with the second flag set, or count 5 with both flags set;
            // at count 5 the third flag is also needed, and a false second flag fails even at
            // count 1.
            Assert.True(ExportWriterHealth.Ready(1, true, false));
            Assert.True(ExportWriterHealth.Ready(5, true, true));
            Assert.False(ExportWriterHealth.Ready(5, true, false));
            Assert.False(ExportWriterHealth.Ready(1, false, true));
            // Only the code of the inner Win32Exception decides: 1060 counts as a missing service,
            // and 5 does not.
            Assert.True(ExportServiceGate.IsMissing(new InvalidOperationException("gone", new Win32Exception(1060))));
            Assert.False(ExportServiceGate.IsMissing(new InvalidOperationException("denied", new Win32Exception(5))));
        }
    }
}
