using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SoldaTia.Export
{
    public static class ExportPublication
    {
        /// <summary>
        /// Each disk-N.vhd.partial becomes disk-N.vhd, never over an existing file, and the manifest
        /// is written last, so a folder with manifest.json is complete.
        /// </summary>
        public static void Publish(string directory, List<string> partials, byte[] manifest, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            foreach (var partial in partials) File.Move(partial, Path.ChangeExtension(partial, null));
            using (var stream = new FileStream(Path.Combine(directory, "manifest.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(manifest, 0, manifest.Length);
                stream.Flush(true);
            }
        }
    }

    internal static class ExportSnapshotCleanup
    {
        static string Check(Func<bool> check, string failed, string broken)
        {
            try { return check() ? null : failed; } catch (Exception) { return broken; }
        }

        /// <summary>
        /// Aborts when asked and always disposes, then tries up to attempts times, waiting between
        /// tries, until the owned snapshots are gone and the writers ready. It never throws, so the
        /// export's own exception keeps propagating. The last try's failures add their codes.
        /// </summary>
        internal static bool Finish(bool abort, Action abortBackup, Action dispose, Func<bool> writersReady,
            Func<bool> snapshotsGone, Action wait, int attempts, List<string> errors)
        {
            bool confirmed = true;
            if (abort) try { abortBackup(); } catch (Exception) { confirmed = false; errors.Add("VSS_ABORT_FAILED"); }
            try { dispose(); } catch (Exception) { confirmed = false; errors.Add("VSS_DISPOSE_FAILED"); }
            string gone = null, ready = null;
            for (int attempt = 0; attempt < attempts; attempt++) {
                if (attempt > 0) try { wait(); } catch (Exception) { }
                gone = Check(snapshotsGone, "OWNED_SNAPSHOTS_REMAIN", "CLEANUP_CHECK_FAILED");
                ready = Check(writersReady, "VSS_WRITERS_NOT_READY_AFTER_CLEANUP", "VSS_WRITER_CLEANUP_CHECK_FAILED");
                if (gone == null && ready == null) return confirmed;
            }
            if (gone != null) errors.Add(gone);
            if (ready != null) errors.Add(ready);
            return false;
        }
    }

    internal static class ExportWriterHealth
    {
        /// <summary>
        /// A successful writer is ready when Stable (VSS_WRITER_STATE 1), or WaitingForBackupComplete
        /// (5) where that is allowed.
        /// </summary>
        internal static bool Ready(int state, bool success, bool allowWaitingForCompletion)
        {
            return success && (state == 1 || (allowWaitingForCompletion && state == 5));
        }
    }

    internal static class ExportServiceGate
    {
        /// <summary>
        /// Only ERROR_SERVICE_DOES_NOT_EXIST (1060) means the service is missing.
        /// </summary>
        internal static bool IsMissing(InvalidOperationException ex)
        {
            var inner = ex.InnerException as Win32Exception;
            return inner != null && inner.NativeErrorCode == 1060;
        }
    }

    internal static class NetworkVhdDestination
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total, out ulong free);

        /// <summary>
        /// Accepts an existing \\server\share\folder, not a \\?\ or \\.\ device path, whose free
        /// space covers the required bytes. Returns the full path.
        /// </summary>
        internal static string Validate(string input, long required)
        {
            var parts = input.Substring(2).Split('\\');
            if (input.StartsWith(@"\\?\", StringComparison.Ordinal) || input.StartsWith(@"\\.\", StringComparison.Ordinal)
                || parts.Length < 3 || Array.IndexOf(parts, "") >= 0) throw new InvalidDataException("NETWORK_DESTINATION_REQUIRED");
            var full = Path.GetFullPath(input);
            if (!Directory.Exists(full)) throw new InvalidDataException("DESTINATION_FOLDER_MISSING");
            ulong available, total, free;
            if (!GetDiskFreeSpaceEx(full, out available, out total, out free)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (available < (ulong)required) throw new IOException("INSUFFICIENT_DESTINATION_SPACE");
            return full;
        }
    }
}
