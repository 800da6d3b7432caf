/*
 * Captures an NTFS volume bitmap from a VSS shadow-copy device through repeated DeviceIoControl
 * calls and wraps it in an NtfsAllocationMap. NtfsAllocatedSnapshotStream then uses that map to
 * zero the bytes of unallocated clusters as the snapshot is read. Capture and the map constructor
 * both require the cluster count to equal (volume length - 512) / cluster size, so cluster counts
 * match the geometry. The map's Sha256 fingerprint and cluster figures can then be compared with
 * recipe fields. Bytes past the last whole cluster pass through unmasked.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace DalvaLio {
    public sealed class NtfsAllocationMap {
        private readonly byte[] bitmap;
        public readonly long Clusters, VolumeLength;
        public readonly int ClusterBytes;
        public readonly string Sha256;
        public NtfsAllocationMap(byte[] bits, long clusters, int clusterBytes, long volumeLength) {
            // For example, 1,073,742,336 bytes with 4096-byte clusters gives 262,144 clusters and
            // a 32,768-byte bitmap; at least 512 trailing bytes always fall outside the clusters.
            if (bits == null || clusters < 1 || volumeLength < 512 || volumeLength % 512 != 0 ||
                clusterBytes < 512 || clusterBytes > 65536 || (clusterBytes & (clusterBytes - 1)) != 0 ||
                clusters != (volumeLength - 512) / clusterBytes || bits.LongLength != (clusters + 7) / 8)
                throw new InvalidDataException("Snapshot bitmap geometry mismatch");
            // The bitmap is cloned so that later changes to the caller's array cannot alter the
            // map or its hash.
            bitmap = (byte[])bits.Clone(); Clusters = clusters; ClusterBytes = clusterBytes; VolumeLength = volumeLength;
            if (!Allocated(0)) throw new InvalidDataException("Snapshot boot cluster unallocated");
            // Unused high bits in the last byte are cleared before hashing, so Sha256 depends only
            // on real clusters. With 10 clusters, 10 % 8 = 2 and the mask is 0b11.
            if (clusters % 8 != 0) bitmap[bitmap.Length - 1] &= (byte)((1 << (int)(clusters % 8)) - 1);
            using (var sha = SHA256.Create()) Sha256 = BitConverter.ToString(sha.ComputeHash(bitmap)).Replace("-", "").ToLowerInvariant();
        }
        public bool Allocated(long cluster) {
            if (cluster < 0 || cluster >= Clusters) throw new InvalidDataException("Cluster outside snapshot map");
            // Bits are least-significant first within byte cluster / 8, so cluster 9 is bit 1 of
            // byte 1.
            return (bitmap[cluster / 8] & (1 << (int)(cluster % 8))) != 0;
        }
        /// <summary>
        /// Clears every part of bytes[offset..offset+count) that falls in an unallocated cluster,
        /// where volumeOffset is the volume position of bytes[offset].
        /// </summary>
        public void Mask(byte[] bytes, int offset, int count, long volumeOffset) {
            if (bytes == null || offset < 0 || count < 0 || offset > bytes.Length - count || volumeOffset < 0 || volumeOffset > VolumeLength - count)
                throw new InvalidDataException("Read outside snapshot volume");
            long end = volumeOffset + count; long mapped = Clusters * ClusterBytes;
            for (long at = volumeOffset; at < end && at < mapped; ) {
                long cluster = at / ClusterBytes, next = Math.Min(end, (cluster + 1) * ClusterBytes);
                if (!Allocated(cluster)) Array.Clear(bytes, offset + (int)(at - volumeOffset), (int)(next - at));
                at = next;
            }
        }
    }
    public sealed class NtfsAllocatedSnapshotStream : Stream {
        private readonly Stream inner; public readonly NtfsAllocationMap Map;
        public NtfsAllocatedSnapshotStream(Stream source, NtfsAllocationMap map) {
            if (source == null || !source.CanRead || !source.CanSeek || map == null) throw new InvalidDataException("Bound snapshot stream required");
            inner = source; Map = map;
        }
        public override bool CanRead { get { return inner.CanRead; } } public override bool CanSeek { get { return inner.CanSeek; } }
        public override bool CanWrite { get { return false; } } public override long Length { get { return Map.VolumeLength; } }
        public override long Position { get { return inner.Position; } set { Seek(value, SeekOrigin.Begin); } }
        public override long Seek(long offset, SeekOrigin origin) {
            // Every origin is turned into an absolute target. An unknown origin becomes -1 and is
            // rejected, and a target equal to Length is allowed.
            long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? checked(Position + offset) : origin == SeekOrigin.End ? checked(Length + offset) : -1;
            if (target < 0 || target > Length) throw new IOException("Seek outside snapshot volume");
            return inner.Seek(target, SeekOrigin.Begin);
        }
        public override int Read(byte[] buffer, int offset, int count) {
            long at = Position; if (at < 0 || at > Length || count < 0) throw new IOException("Read outside snapshot volume");
            // Reads are clamped to the volume end. Masking uses the position captured before the
            // read, so zeroing lines up with where the bytes came from.
            int n = inner.Read(buffer, offset, (int)Math.Min(count, Length - at)); Map.Mask(buffer, offset, n, at); return n;
        }
        public override void Flush() { } public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        /// <summary>
        /// Disposing the wrapper also disposes the source stream.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
internal static class NtfsSnapshotMap {
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, byte[] input, int inSize, byte[] output, int outSize, out int returned, IntPtr overlapped);
    public static DalvaLio.NtfsAllocationMap Capture(string snapshot, long volumeLength, int clusterBytes, long clusters, Action check) {
        if (snapshot == null || !snapshot.StartsWith(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy", StringComparison.Ordinal) || check == null)
            throw new InvalidDataException("Exact VSS snapshot required for bitmap");
        if (volumeLength < 512 || volumeLength > 2199023255552L || clusterBytes < 512 || clusterBytes > 65536 || (clusterBytes & (clusterBytes - 1)) != 0 || clusters != (volumeLength - 512) / clusterBytes)
            throw new InvalidDataException("Invalid snapshot bitmap geometry");
        // The bitmap is limited to 512 MiB, which is 2^32 clusters.
        long byteCount = (clusters + 7) / 8; if (byteCount < 1 || byteCount > 512L << 20) throw new InvalidDataException("Bitmap memory budget exceeded");
        var output = new byte[(int)byteCount]; long filled = 0;
        // Opens the device with GENERIC_READ access, read/write/delete sharing and OPEN_EXISTING.
        using (var handle = CreateFile(snapshot, 0x80000000, 7, IntPtr.Zero, 3, 0, IntPtr.Zero)) {
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            while (filled < byteCount) {
                // FSCTL_GET_VOLUME_BITMAP is asked for the bitmap starting at cluster filled * 8.
                // Each reply is a 16-byte header (starting cluster, then cluster count) followed
                // by up to 1 MiB of bitmap. ERROR_MORE_DATA (234) only means more pages remain.
                check(); var response = new byte[1048576 + 16]; int returned; bool ok = DeviceIoControl(handle, 0x9006F, BitConverter.GetBytes(filled * 8), 8, response, response.Length, out returned, IntPtr.Zero);
                int error = Marshal.GetLastWin32Error(); if (!ok && error != 234) throw new Win32Exception(error);
                if (returned < 17 || returned > response.Length) throw new InvalidDataException("Short snapshot bitmap page");
                long start = BitConverter.ToInt64(response, 0), reported = BitConverter.ToInt64(response, 8);
                // The reply must start on a byte boundary no later than requested and report the
                // remaining clusters consistently with the expected total; otherwise the geometry
                // has changed.
                if (start < 0 || start % 8 != 0 || start > filled * 8 || reported != clusters - start) throw new InvalidDataException("Snapshot bitmap coverage changed");
                // next is one past the last output byte this page supplies, capped at byteCount; a
                // page starting at 0 with 1,048,592 bytes returned yields bytes 0..1,048,576.
                long firstByte = start / 8, next = Math.Min(byteCount, firstByte + returned - 16);
                if (next <= filled) throw new InvalidDataException("Nonprogressing snapshot bitmap page");
                // Where a page starts before filled, the overlapping bytes must equal those
                // already copied, which detects a bitmap that changed between calls.
                for (long i = firstByte; i < filled; i++) if (output[i] != response[16 + i - firstByte]) throw new InvalidDataException("Snapshot bitmap changed between pages");
                Buffer.BlockCopy(response, (int)(16 + filled - firstByte), output, (int)filled, (int)(next - filled));
                filled = next;
            }
        }
        // The constructor re-checks the geometry and requires cluster 0 to be allocated.
        check(); return new DalvaLio.NtfsAllocationMap(output, clusters, clusterBytes, volumeLength);
    }
}
