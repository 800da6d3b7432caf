using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DalvaLio;

namespace SoldaTia.Export
{
    /// <summary>
    /// A fixed VHD is the disk's bytes followed by a 512-byte footer whose fields are big-endian.
    /// </summary>
    public static class FixedVhdWriter
    {
        static void Put(byte[] footer, int at, ulong value, int size)
        {
            for (int i = size - 1; i >= 0; i--, value >>= 8) footer[at + i] = (byte)value;
        }

        /// <summary>
        /// The format's own CHS algorithm: cylinders in 2 bytes, then heads and sectors per track in
        /// one byte each. Sizes past 65535 × 16 × 255 sectors keep that maximum geometry.
        /// </summary>
        static ulong Geometry(long length)
        {
            long sectors = Math.Min(length / 512, 65535L * 16 * 255), perTrack, heads, cylinderTimesHeads;
            if (sectors >= 65535L * 16 * 63) { perTrack = 255; heads = 16; cylinderTimesHeads = sectors / perTrack; }
            else {
                perTrack = 17; cylinderTimesHeads = sectors / perTrack;
                heads = Math.Max(4, (cylinderTimesHeads + 1023) / 1024);
                if (cylinderTimesHeads >= heads * 1024 || heads > 16) { perTrack = 31; heads = 16; cylinderTimesHeads = sectors / perTrack; }
                if (cylinderTimesHeads >= heads * 1024) { perTrack = 63; heads = 16; cylinderTimesHeads = sectors / perTrack; }
            }
            return (ulong)(cylinderTimesHeads / heads) << 16 | (ulong)heads << 8 | (ulong)perTrack;
        }

        /// <summary>
        /// The length must be a positive multiple of 512 and at most 2040 GiB, the largest disk the
        /// format holds. The checksum is the ones' complement of the byte sum with its own field zero.
        /// </summary>
        public static byte[] Footer(long length, Guid id, DateTime utc)
        {
            if (length <= 0 || length % 512 != 0 || length > 2040L * 1024 * 1024 * 1024) throw new InvalidDataException("VHD_SIZE_UNSUPPORTED");
            var footer = new byte[512];
            Encoding.ASCII.GetBytes("conectix").CopyTo(footer, 0);
            Put(footer, 8, 2, 4);
            Put(footer, 12, 0x00010000, 4);
            Put(footer, 16, ulong.MaxValue, 8);
            Put(footer, 24, (ulong)(utc - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, 4);
            Encoding.ASCII.GetBytes("sldt").CopyTo(footer, 28);
            Put(footer, 32, 0x00010000, 4);
            Encoding.ASCII.GetBytes("Wi2k").CopyTo(footer, 36);
            Put(footer, 40, (ulong)length, 8);
            Put(footer, 48, (ulong)length, 8);
            Put(footer, 56, Geometry(length), 4);
            Put(footer, 60, 2, 4);
            id.ToByteArray().CopyTo(footer, 68);
            uint sum = 0;
            foreach (var b in footer) sum += b;
            Put(footer, 64, ~sum, 4);
            return footer;
        }

        /// <summary>
        /// Writes the payload and footer to a new partial file, flushes it to disk, then reads the
        /// whole file back. Returns the payload's SHA-256 in lowercase hex.
        /// </summary>
        public static string Stage(string partial, long length, Func<long, byte[]> readChunk,
            Action<string, long, long> progress, CancellationToken token)
        {
            var footer = Footer(length, Guid.NewGuid(), DateTime.UtcNow);
            string payload;
            // CreateNew refuses an existing file, so a leftover partial is never overwritten.
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var sha = SHA256.Create()) {
                for (long done = 0; done < length; ) {
                    token.ThrowIfCancellationRequested();
                    var chunk = readChunk(done);
                    if (chunk == null || chunk.Length == 0 || chunk.Length > length - done) throw new InvalidDataException("VHD_SOURCE_CHUNK_INVALID");
                    sha.TransformBlock(chunk, 0, chunk.Length, null, 0);
                    output.Write(chunk, 0, chunk.Length);
                    done += chunk.Length;
                    progress("copy", done, length);
                }
                output.Write(footer, 0, footer.Length);
                output.Flush(true);
                sha.TransformFinalBlock(new byte[0], 0, 0);
                payload = CanonicalDiskReader.Hex(sha.Hash);
            }
            using (var input = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) {
                if (input.Length != length + footer.Length) throw new InvalidDataException("VHD_READBACK_MISMATCH");
                var buffer = new byte[CanonicalDiskReader.ChunkSize];
                for (long done = 0; done < length; ) {
                    token.ThrowIfCancellationRequested();
                    int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length - done));
                    if (n <= 0) throw new EndOfStreamException("VHD_READBACK_MISMATCH");
                    sha.TransformBlock(buffer, 0, n, null, 0);
                    done += n;
                    progress("readback", done, length);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                var tail = new byte[footer.Length];
                for (int at = 0, n; at < tail.Length; at += n)
                    if ((n = input.Read(tail, at, tail.Length - at)) <= 0) throw new EndOfStreamException("VHD_READBACK_MISMATCH");
                for (int i = 0; i < tail.Length; i++)
                    if (tail[i] != footer[i]) throw new InvalidDataException("VHD_READBACK_MISMATCH");
                if (CanonicalDiskReader.Hex(sha.Hash) != payload) throw new InvalidDataException("VHD_READBACK_MISMATCH");
            }
            return payload;
        }
    }
}
