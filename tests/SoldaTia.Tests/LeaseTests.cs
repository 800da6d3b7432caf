/*
 * Pins the snapshot lease rules through SnapshotLease.Apply and Alive, using dictionaries shaped
 * like renew and release directives. It also covers the abort-then-verify termination step, the
 * marker file that DiskOperationLease keeps until cleanup is confirmed, and VolumeProbe's refusal
 * of short or inconsistent extent and NTFS buffers. Lease calls pass a sequence number and two
 * time values. Refusals surface as InvalidDataException messages, which Refusal returns for exact
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DalvaLio.Lab;
using Xunit;

namespace SoldaTia.Tests
{
    public class LeaseTests
    {
        /// <summary>
        /// This check id goes into every directive unless a test overrides it; a different id
        /// counts as a binding change.
        /// </summary>
        const string Id = "5b0f2f4e-8c1a-4d3e-9f6b-2a7c1e0d4b93";

        static Dictionary<string, object> Renew(int sequence, long until, string id = Id)
        {
            return new Dictionary<string, object> { { "check_id", id }, { "sequence", sequence }, { "directive", "renew" }, { "lease_until", until } };
        }

        static Dictionary<string, object> Release(int sequence, string reason)
        {
            return new Dictionary<string, object> { { "check_id", Id }, { "sequence", sequence }, { "directive", "release" }, { "reason", reason } };
        }

        static string Refusal(Action action) { return Assert.Throws<InvalidDataException>(action).Message; }

        [Fact]
        public void SnapshotLeaseRenewsOnlyInSequenceWithinItsLimits()
        {
            var lease = new SnapshotLease(Id, 1000, 100);
            // Renewing to 140 at times 110 and 10000 keeps the lease alive only while the first
            // value stays under 140 and the second under 40000: 139 and 39999 pass, while 140 or
            // 40000 fail.
            Assert.True(lease.Apply(Renew(0, 140), 0, 110, 10000));
            Assert.True(lease.Alive(139, 39999));
            Assert.False(lease.Alive(140, 0));
            Assert.False(lease.Alive(110, 40000));
            // Reapplying sequence 0 or sending another check id gets the same binding refusal,
            // even while the lease is still valid.
            Assert.Equal("Lease binding changed", Refusal(() => lease.Apply(Renew(0, 150), 0, 120, 20000)));
            Assert.Equal("Lease binding changed", Refusal(() => lease.Apply(Renew(1, 150, "8d1e6a52-7b3c-4f09-a2e4-6c9b0d3f1a75"), 1, 120, 20000)));
            // At time 120 a grant to 166, which is 46 ahead, is refused, while 160, which is 40
            // ahead, is accepted; once time reaches 160, the next renewal throws LEASE_EXPIRED
            // instead of granting again.
            Assert.Equal("Invalid lease duration", Refusal(() => lease.Apply(Renew(1, 166), 1, 120, 20000)));
            Assert.True(lease.Apply(Renew(1, 160), 1, 120, 20000));
            Assert.Equal("LEASE_EXPIRED", Refusal(() => lease.Apply(Renew(2, 170), 2, 160, 20000)));

            var shortLease = new SnapshotLease(Id, 150, 100);
            // With 150 as the second constructor argument, a renewal to 151 is refused and the
            // lease never becomes alive.
            Assert.Equal("Invalid lease duration", Refusal(() => shortLease.Apply(Renew(0, 151), 0, 110, 10000)));
            Assert.False(shortLease.Alive(100, 30000));
        }

        [Fact]
        public void SnapshotLeaseReleaseEndsItAndAnUnknownReasonIsExpiry()
        {
            // Both recognised release reasons end the lease quietly: Apply returns false without
            // throwing, and Alive is false at once.
            foreach (var reason in new[] { "OPERATOR_RELEASE", "SOURCE_SCAN_COMPLETE" }) {
                var lease = new SnapshotLease(Id, 1000, 100);
                Assert.False(lease.Apply(Release(0, reason), 0, 110, 10000));
                Assert.False(lease.Alive(110, 10000));
            }
            var unknown = new SnapshotLease(Id, 1000, 100);
            // Any other reason counts as expiry: Apply throws LEASE_EXPIRED and the lease is still
            // left dead.
            Assert.Equal("LEASE_EXPIRED", Refusal(() => unknown.Apply(Release(0, "DONE"), 0, 110, 10000)));
            Assert.False(unknown.Alive(110, 10000));
        }

        [Fact]
        public void AbortAndVerifyRunsBothStepsAndRecordsEachFailure()
        {
            var errors = new List<string>();
            bool checkedWriters = false;
            // A throwing abort is recorded, but the writer check still runs after it.
            Assert.False(SnapshotTermination.AbortAndVerify(() => { throw new Exception(); }, () => checkedWriters = true, errors));
            Assert.True(checkedWriters);
            Assert.Equal(new[] { "VSS_ABORT_FAILED" }, errors);
            errors.Clear();
            // errors is not cleared between these two calls, so the false check and the throwing
            // check append their codes in call order.
            Assert.False(SnapshotTermination.AbortAndVerify(() => { }, () => false, errors));
            Assert.False(SnapshotTermination.AbortAndVerify(() => { }, () => { throw new Exception(); }, errors));
            Assert.Equal(new[] { "VSS_WRITERS_NOT_STABLE_AFTER_ABORT", "VSS_WRITER_CLEANUP_CHECK_FAILED" }, errors);
            // The result depends only on this call's steps, not on codes already in the list.
            Assert.True(SnapshotTermination.AbortAndVerify(() => { }, () => true, errors));
        }

        [Fact]
        public void DiskOperationLeaseMarksTheDiskUntilCleanupIsConfirmed()
        {
            var root = Path.Combine(Path.GetTempPath(), "soldatia-lease-" + Guid.NewGuid().ToString("N"));
            // A GUID gate name keeps separate test runs from contending for the same gate.
            var gate = "soldatia-test-" + Guid.NewGuid().ToString("N");
            var marker = Path.Combine(root, "operation.pending");
            try {
                using (var lease = SoldaTia.DiskOperationLease.TryAcquireAt(root, gate, "test", false)) {
                    // The marker begins with a format line, followed by the owner name given at
                    // acquisition.
                    Assert.StartsWith("soldatia-disk-operation-v1\ntest\n", File.ReadAllText(marker));
                    SoldaTia.DiskOperationLease other = null;
                    // A second acquisition on another thread, made while the first lease is held,
                    // returns null; Join makes sure the result is set before the check.
                    var thread = new Thread(() => other = SoldaTia.DiskOperationLease.TryAcquireAt(root, gate, "other", false));
                    thread.Start(); thread.Join();
                    Assert.Null(other);
                    // Marking the lease for recovery makes disposal keep the marker, and every
                    // later acquisition then throws until the marker is removed.
                    lease.RequireRecovery();
                }
                Assert.True(File.Exists(marker));
                Assert.Equal("DISK_COORDINATION_RECOVERY_REQUIRED",
                    Assert.Throws<IOException>(() => SoldaTia.DiskOperationLease.TryAcquireAt(root, gate, "next", false)).Message);
                // Deleting the marker by hand is what clears the recovery state here.
                File.Delete(marker);
                using (var lease = SoldaTia.DiskOperationLease.TryAcquireAt(root, gate, "recovered", false)) {
                    lease.RequireRecovery();
                    // ConfirmCleanup after RequireRecovery lets disposal delete the marker.
                    lease.ConfirmCleanup();
                }
                Assert.False(File.Exists(marker));
            } finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void VolumeParsersRefuseTruncatedAndInvalidGeometry()
        {
            // Four bytes are too few for the extent header.
            Assert.Equal("Truncated volume extent header", Refusal(() => VolumeProbe.ParseExtents(new byte[4])));
            var extent = new byte[32];
            // A count of one in the first field, with all-zero extent data after it, is refused as
            // invalid geometry.
            BitConverter.GetBytes(1u).CopyTo(extent, 0);
            Assert.Equal("Invalid extent geometry", Refusal(() => VolumeProbe.ParseExtents(extent)));
            // 95 bytes is one short of the 96 bytes the NTFS parser needs.
            Assert.Equal("Truncated NTFS geometry", Refusal(() => VolumeProbe.ParseNtfs(new byte[95])));
            // Each pair is written into the two size fields at offsets 40 and 44, alongside 204799
            // at 8 and 25599 at 16; all three pairs must be refused.
            foreach (var sizes in new[] { new uint[] { 1024, 4096 }, new uint[] { 4096, 512 }, new uint[] { 512, 1000 } }) {
                var ntfs = new byte[96];
                BitConverter.GetBytes(204799L).CopyTo(ntfs, 8);
                BitConverter.GetBytes(25599L).CopyTo(ntfs, 16);
                BitConverter.GetBytes(sizes[0]).CopyTo(ntfs, 40);
                BitConverter.GetBytes(sizes[1]).CopyTo(ntfs, 44);
                Assert.Equal("Invalid NTFS geometry", Refusal(() => VolumeProbe.ParseNtfs(ntfs)));
            }
        }
    }
}
