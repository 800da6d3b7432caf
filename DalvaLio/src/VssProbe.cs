/*
 * Runs a Volume Shadow Copy requester on one lab machine and prints a single JSON result object to
 * standard output. Main sends a runtime check to CheckRuntime and everything else to RunProbe.
 * RunProbe validates the argument, sets process-wide COM security, arms a watchdog timer, and then
 * either lists providers or calls Snapshot. Snapshot drives the AlphaVSS backup sequence, using
 * Writers to gate each phase on writer health and ReadNative to read raw snapshot devices; it can
 * also stream the first snapshot to a pipe receiver through CopyBootSnapshot. Every step records
 * into one shared dictionary, and any exception turns into passed=false plus the error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Alphaleonis.Win32.Vss;
using Microsoft.Win32.SafeHandles;

/// <summary>Disposable lab-only VSS probe: reports providers or one backup-capable snapshot requester.</summary>
internal static class VssProbe
{
    [DllImport("ole32.dll")]
    private static extern int CoInitializeSecurity(IntPtr descriptor, int services, IntPtr authServices,
        IntPtr reserved1, uint authentication, uint impersonation, IntPtr authList, uint capabilities, IntPtr reserved3);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision,
        out IntPtr descriptor, out uint size);

    /// <summary>
    /// Called twice in InitializeComSecurity: first with null buffers and zero sizes to learn the
    /// five sizes, then with buffers of exactly those sizes.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool MakeAbsoluteSD(IntPtr relative, IntPtr absolute, ref uint absoluteSize,
        IntPtr dacl, ref uint daclSize, IntPtr sacl, ref uint saclSize, IntPtr owner, ref uint ownerSize,
        IntPtr group, ref uint groupSize);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, int inputLength,
        byte[] output, int outputLength, out int returned, IntPtr overlapped);

    /// <summary>
    /// Must run before any AlphaVSS object is created, because COM security can be set only once
    /// per process; RunProbe calls it right after the machine-name check.
    /// </summary>
    internal static void InitializeComSecurity()
    {
        // Native PowerShell can call AlphaVSS before Windows has created a default
        // process security descriptor. VSS servers impersonate the caller during
        // CreateSnapshotSet, so the requester must own an explicit CoInitializeSecurity.
        IntPtr raw;
        uint rawSize;
        // Produces a self-relative descriptor in memory that LocalFree releases in the finally
        // block; if conversion fails, the method throws before any buffer is allocated.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
            "O:BAG:BAD:(A;;0x3;;;SY)(A;;0x3;;;LS)(A;;0x3;;;NS)(A;;0x3;;;BA)(A;;0x3;;;BO)",
            1, out raw, out rawSize))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        var pointers = new List<IntPtr>();
        try
        {
            // Starting with every size at zero makes the first call fail on purpose and write back
            // the sizes it needs.
            uint absoluteSize = 0, daclSize = 0, saclSize = 0, ownerSize = 0, groupSize = 0;
            MakeAbsoluteSD(raw, IntPtr.Zero, ref absoluteSize, IntPtr.Zero, ref daclSize,
                IntPtr.Zero, ref saclSize, IntPtr.Zero, ref ownerSize, IntPtr.Zero, ref groupSize);
            // Error 122 is the expected insufficient-buffer result of that size query; any other
            // error throws, and so does an unexpected success.
            if (Marshal.GetLastWin32Error() != 122) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The five buffers are added in parameter order (absolute descriptor, DACL, SACL,
            // owner, group), so pointers[0] through pointers[4] line up with the second call; a
            // part with size zero stays IntPtr.Zero.
            foreach (uint size in new[] { absoluteSize, daclSize, saclSize, ownerSize, groupSize })
                pointers.Add(size == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(checked((int)size)));
            if (!MakeAbsoluteSD(raw, pointers[0], ref absoluteSize, pointers[1], ref daclSize,
                pointers[2], ref saclSize, pointers[3], ref ownerSize, pointers[4], ref groupSize))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // CoInitializeSecurity is given the absolute descriptor in pointers[0], which points
            // into the other four buffers, so all five must still be allocated when this call
            // runs. A failing HRESULT is rethrown as an exception.
            Marshal.ThrowExceptionForHR(CoInitializeSecurity(pointers[0], -1, IntPtr.Zero,
                IntPtr.Zero, 6, 2, IntPtr.Zero, 0, IntPtr.Zero));
        }
        finally
        {
            // Runs on success and on failure; zero entries are skipped because they were never
            // allocated.
            foreach (var pointer in pointers)
                if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            LocalFree(raw);
        }
    }

    /// <summary>
    /// Returns up to count bytes starting at offset; if the source ends first, the array is shrunk,
    /// so a 65536-byte request that finds only 40000 bytes returns 40000 bytes. Callers compare the
    /// length to detect truncation.
    /// </summary>
    internal static byte[] ReadNative(string path, int count, long offset = 0, bool extendedVolume = false)
    {
        // Opens for read only, shares read, write and delete with other handles, and requires the
        // path to exist already.
        using (var handle = CreateFile(path, 0x80000000, 7, IntPtr.Zero, 3, 0, IntPtr.Zero))
        {
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            int returned;
            // The control code is sent with no buffers, before the stream is built. It is used
            // only when extendedVolume is set, which is the case for CopyBootSnapshot and for the
            // tail-sector read.
            if (extendedVolume && !DeviceIoControl(handle, 0x90083, IntPtr.Zero, 0, null, 0,
                out returned, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // A buffer size of 1 keeps FileStream from adding its own buffering on top of the raw
            // device reads.
            using (var stream = new FileStream(handle, FileAccess.Read, 1, false))
            {
                if (offset != 0) stream.Seek(offset, SeekOrigin.Begin);
                var data = new byte[count];
                int total = 0, read;
                while (total < count && (read = stream.Read(data, total, count - total)) != 0) total += read;
                Array.Resize(ref data, total);
                return data;
            }
        }
    }

    /// <summary>
    /// Gathers writer status and returns a name/state/failure entry per writer. It throws on the
    /// first writer whose failure is not Success, whose state name starts with Failed, or, when
    /// stable is set, whose state is not Stable.
    /// </summary>
    internal static object Writers(IVssBackupComponents backup, bool stable)
    {
        backup.GatherWriterStatus();
        try
        {
            var result = new List<object>();
            foreach (var writer in backup.WriterStatus)
            {
                result.Add(new { name = writer.Name, state = writer.State.ToString(), failure = writer.Failure.ToString() });
                // The list entry is added before the check, but after a throw only the exception
                // survives, not the partial list.
                if (writer.Failure.ToString() != "Success" || writer.State.ToString().StartsWith("Failed") ||
                    (stable && writer.State != VssWriterState.Stable))
                    throw new InvalidOperationException("Writer not healthy: " + writer.Name + " " + writer.State);
            }
            return result;
        }
        finally { backup.FreeWriterStatus(); }
    }

    /// <summary>
    /// Streams the whole snapshot device to a pipe receiver: a 4-byte manifest length, the JSON
    /// manifest, length raw bytes, then the 32-byte SHA-256 of those bytes. It then waits for one
    /// acknowledgement byte.
    /// </summary>
    private static object CopyBootSnapshot(VssSnapshotProperties snapshot, long length)
    {
        var pipeSecurity = new PipeSecurity();
        // Inherited rules are dropped, so only the two rules added next, for Administrators and
        // LocalSystem, apply to the pipe.
        pipeSecurity.SetAccessRuleProtection(true, false);
        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
            WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(
            WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        using (var pipe = new NamedPipeServerStream("DalvaLio-Lab-Boot-Capture", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16384, 16384, pipeSecurity))
        {
            // The wait is asynchronous so that it can be bounded: if no receiver connects within
            // 30000 ms, a TimeoutException ends the capture.
            var connected = pipe.BeginWaitForConnection(null, null);
            if (!connected.AsyncWaitHandle.WaitOne(30000))
                throw new TimeoutException("No boot-volume lab receiver");
            pipe.EndWaitForConnection(connected);
            connected.AsyncWaitHandle.Close();
            byte[] manifest = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new {
                schema_version = 1, kind = "lab-boot-volume", volume = snapshot.OriginalVolumeName,
                snapshot_id = snapshot.SnapshotId, snapshot_set_id = snapshot.SnapshotSetId,
                length_bytes = length.ToString(CultureInfo.InvariantCulture) }));
            // The length prefix uses BitConverter and is therefore in the machine's byte order.
            pipe.Write(BitConverter.GetBytes(manifest.Length), 0, 4);
            pipe.Write(manifest, 0, manifest.Length);
            using (var hash = SHA256.Create())
            {
                long done = 0;
                while (done < length)
                {
                    // Reads at most 1048576 bytes at a time; for a 104857600-byte volume that
                    // means exactly 100 chunks, each written to the pipe as 64 pieces of 16384
                    // bytes.
                    int count = (int)Math.Min(1048576L, length - done);
                    byte[] data = ReadNative(snapshot.SnapshotDeviceObject, count, done, true);
                    // A short read means the device is smaller than length, which would make the
                    // hash and byte count disagree with the manifest.
                    if (data.Length != count) throw new EndOfStreamException("Snapshot volume ended early");
                    hash.TransformBlock(data, 0, data.Length, null, 0);
                    for (int offset = 0; offset < count; offset += 16384)
                        pipe.Write(data, offset, Math.Min(16384, count - offset));
                    // Blocks until the receiver has read the chunk, so at most one chunk is
                    // buffered in the pipe.
                    pipe.WaitForPipeDrain();
                    done += count;
                }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                pipe.Write(hash.Hash, 0, hash.Hash.Length);
                pipe.WaitForPipeDrain();
                // Only a byte value of 1 counts as confirmation; any other value, or -1 when the
                // receiver closes, throws.
                if (pipe.ReadByte() != 1)
                    throw new IOException("Receiver did not confirm durable complete readback");
                return new { bytes = length, sha256 = BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant(),
                             receiver_verified = true, snapshot_id = snapshot.SnapshotId, snapshot_set_id = snapshot.SnapshotSetId };
            }
        }
    }

    /// <summary>
    /// Runs one copy-type backup over two fixed volumes and verifies each snapshot. The key rule is
    /// that AbortBackup is called in the finally block unless BackupComplete succeeded.
    /// </summary>
    private static void Snapshot(Dictionary<string, object> result, bool injectAbort, bool recoverKnownAbort, bool copyBoot, bool copyDisk, SqlSnapshotLab sql)
    {
        // The name has one-second resolution, so a second run within the same second fails the
        // existence check below.
        var run = @"C:\DalvaLio-Lab\vss-native\run-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        if (Directory.Exists(run)) throw new InvalidOperationException("Run already exists");
        Directory.CreateDirectory(run);
        var marker = Path.Combine(run, "fixture.txt");
        // The marker says before-snapshot until after DoSnapshotSet; the isolation check later
        // expects the snapshot copy to keep this text.
        File.WriteAllText(marker, "before-snapshot", Encoding.ASCII);
        result["run_directory"] = run;
        bool completed = false;
        // Observed before the snapshot, so LabDiskCapture.Capture can compare against it later.
        var preCapture = copyDisk ? LabDiskCapture.Observe() : null;
        IVssBackupComponents backup = VssFactoryProvider.Default.GetVssFactory().CreateVssBackupComponents();
        try
        {
            backup.InitializeForBackup(null);
            backup.SetContext(VssSnapshotContext.Backup);
            backup.SetBackupState(false, true, VssBackupType.Copy, false);
            Console.Error.WriteLine("GatherWriterMetadata");
            backup.GatherWriterMetadata();
            var metadata = new List<object>();
            foreach (var m in backup.WriterMetadata)
                metadata.Add(new { name = m.WriterName, schema = m.BackupSchema.ToString() });
            result["writer_metadata"] = metadata;
            // Each of the four writer names must appear in the gathered metadata, or the run stops
            // before any snapshot set is started.
            foreach (var required in new[] { "System Writer", "SqlServerWriter", "Registry Writer", "WMI Writer" })
            {
                bool found = false;
                foreach (var m in backup.WriterMetadata)
                    if (m.WriterName == required) found = true;
                if (!found) throw new InvalidOperationException("Required lab writer missing: " + required);
            }
            // Stability is required except in recover mode, so a run after an earlier abort
            // tolerates writers that are not yet Stable but still rejects failed ones.
            result["writers_before"] = Writers(backup, !recoverKnownAbort);
            result["recover_known_lab_abort"] = recoverKnownAbort;
            // Order matters: index 0 gets the boot-stream option and index 1 holds the marker
            // check, and originalLengths and added are indexed the same way.
            var volumes = new[] { @"\\?\Volume{44ec24dd-fe98-11e1-b35b-806e6f6e6963}\",
                                  @"\\?\Volume{44ec24de-fe98-11e1-b35b-806e6f6e6963}\" };
            Guid id = backup.StartSnapshotSet();
            var added = new List<Guid>();
            foreach (var v in volumes) added.Add(backup.AddToSnapshotSet(v));
            Console.Error.WriteLine("PrepareForBackup");
            backup.PrepareForBackup();
            result["writers_prepared"] = Writers(backup, false);
            Console.Error.WriteLine("DoSnapshotSet");
            // The SQL hooks bracket DoSnapshotSet directly, with no other step in between.
            if (sql != null) sql.BeforeSnapshot();
            backup.DoSnapshotSet();
            if (sql != null) sql.AfterSnapshot();
            result["writers_snapshot"] = Writers(backup, false);
            // Throwing here, while snapshots exist and completed is false, exercises the
            // AbortBackup path in finally; the marker is left as before-snapshot.
            if (injectAbort)
            {
                result["injected_failure"] = "after_snapshot";
                throw new IOException("Intentional lab failure after snapshot; AbortBackup required");
            }
            File.WriteAllText(marker, "after-snapshot", Encoding.ASCII);

            var snapshots = new List<object>();
            var properties = new List<VssSnapshotProperties>();
            // Expected byte length of each volume, in volume order; the tail read uses length
            // minus 512, for example 104857600 - 512 = 104857088.
            var originalLengths = new[] { 104857600L, 107265130496L };
            for (int i = 0; i < added.Count; i++)
            {
                var p = backup.GetSnapshotProperties(added[i]);
                properties.Add(p);
                // Guards against the property lookup returning a snapshot from another set or for
                // the other volume.
                if (p.SnapshotSetId != id || p.OriginalVolumeName != volumes[i]) throw new InvalidOperationException("Snapshot mapping mismatch");
                byte[] firstSector = ReadNative(p.SnapshotDeviceObject, 65536, 0, false);
                // Bytes 3 to 10 of an NTFS boot sector hold the OEM ID "NTFS" followed by four
                // spaces.
                if (firstSector.Length != 65536 || Encoding.ASCII.GetString(firstSector, 3, 8) != "NTFS    ")
                    throw new InvalidOperationException("Snapshot raw reader did not read NTFS header");
                string firstPrefixSha;
                using (var first = SHA256.Create()) firstPrefixSha = BitConverter.ToString(first.ComputeHash(firstSector)).Replace("-", "").ToLowerInvariant();
                // Reads the last sector of the expected length; this read needs the extendedVolume
                // control code.
                byte[] backupBootSector = ReadNative(p.SnapshotDeviceObject, 512, originalLengths[i] - 512, true);
                if (backupBootSector.Length != 512 || Encoding.ASCII.GetString(backupBootSector, 3, 8) != "NTFS    " ||
                    backupBootSector[510] != 0x55 || backupBootSector[511] != 0xaa)
                    throw new InvalidOperationException("Snapshot last partition sector is not an NTFS backup boot sector");
                // Only the first 512 bytes of the 65536-byte prefix are compared, since that is
                // the primary boot sector.
                for (int offset = 0; offset < 512; offset++)
                    if (backupBootSector[offset] != firstSector[offset])
                        throw new InvalidOperationException("NTFS primary/backup boot sector mismatch");
                snapshots.Add(new { id = added[i], set_id = id, volume = volumes[i],
                    device = p.SnapshotDeviceObject,
                    attributes = p.SnapshotAttributes.ToString(), prefix_bytes = firstSector.Length,
                    prefix_sha256 = firstPrefixSha, tail_offset_bytes = originalLengths[i] - 512,
                    tail_bytes = backupBootSector.Length, backup_boot_matches = true });
                // The boot stream runs inside the verification loop, after volume 0 passes its
                // sector checks and before volume 1 is examined.
                if (i == 0 && copyBoot)
                    result["boot_volume_capture"] = CopyBootSnapshot(p, originalLengths[i]);
                if (i == 1)
                {
                    // Substring(2) drops the two-character drive prefix, so C:\DalvaLio-Lab\...
                    // becomes \DalvaLio-Lab\..., which is appended to the snapshot device path.
                    string snapshotFile = p.SnapshotDeviceObject + marker.Substring(2);
                    // Asking for 128 bytes returns only the marker's actual length, so the whole
                    // file text is compared.
                    string snapshotContent = Encoding.ASCII.GetString(ReadNative(snapshotFile, 128, 0, false));
                    string currentContent = File.ReadAllText(marker);
                    if (snapshotContent != "before-snapshot" || currentContent != "after-snapshot")
                        throw new InvalidOperationException("Snapshot fixture isolation failed");
                    result["fixture_isolated"] = true;
                    if (sql != null) sql.CopySnapshot(p.SnapshotDeviceObject, id);
                }
            }
            result["snapshots"] = snapshots;
            // Disk capture runs after every snapshot has been verified and before BackupComplete.
            if (copyDisk) result["disk_capture"] = LabDiskCapture.Capture(preCapture, properties);
            Console.Error.WriteLine("BackupComplete");
            // completed is set only after BackupComplete returns, so any earlier exception leads
            // to AbortBackup.
            backup.BackupComplete();
            completed = true;
            // This check needs stable writers; if it throws, completed is already true, so no
            // abort is sent and the exception propagates.
            result["writers_completed"] = Writers(backup, true);
            result["backup_complete"] = true;
            if (sql != null)
            {
                var document = Path.Combine(run, "backup-components.xml");
                File.WriteAllText(document, backup.SaveAsXml(), Encoding.UTF8);
                result["backup_document"] = document;
            }
        }
        finally
        {
            // Abort errors are recorded rather than thrown, so Dispose still runs and the original
            // exception is not replaced.
            try
            {
                if (!completed)
                {
                    Console.Error.WriteLine("AbortBackup");
                    backup.AbortBackup();
                    result["abort_backup"] = true;
                }
            }
            catch (Exception abortError) { result["abort_error"] = abortError.ToString(); }
            backup.Dispose();
        }
        // Reached only when nothing threw; otherwise RunProbe's catch sets passed to false.
        result["requester_disposed"] = true;
        result["passed"] = completed;
    }

    // The snapshot path references AlphaVSS types. A small preflight branch must not
    // force the portable helper runtime probes to load those lab-only assemblies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LoadSnapshotRuntime()
    {
        if (VssFactoryProvider.Default.GetVssFactory() == null)
            throw new InvalidOperationException("Snapshot factory unavailable");
    }

    /// <summary>
    /// Returns 0 after printing SNAPSHOT_RUNTIME_READY, or 1 with guidance on standard error if
    /// loading the factory fails for any reason.
    /// </summary>
    private static int CheckRuntime()
    {
        try
        {
            LoadSnapshotRuntime();
            Console.WriteLine("SNAPSHOT_RUNTIME_READY");
            return 0;
        }
        catch (Exception)
        {
            Console.Error.WriteLine(
                "SNAPSHOT_RUNTIME_UNAVAILABLE: verify package DLLs and Microsoft Visual C++ 2019 x64 runtime; " +
                "Windows 2008 R2 SP1 also requires Universal CRT KB2999226. No snapshots were created.");
            return 1;
        }
    }

    /// <summary>
    /// Kept minimal so the --check-runtime path calls CheckRuntime without compiling RunProbe,
    /// whose body references the snapshot and portal types.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--check-runtime") return CheckRuntime();
        return RunProbe(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunProbe(string[] args)
    {
        // Portal modes return right away, skipping the JSON result, the machine check and COM
        // security setup.
        if (args.Length == 1 && args[0] == "--portal-generation")
            return PortalVssCheck.MainRun(true);
        if (args.Length == 1 && args[0] == "--portal-check")
            return PortalVssCheck.MainRun(false);
        var result = new Dictionary<string, object>();
        result["migration_ready"] = false;
        try
        {
            // Anything other than exactly one recognized option throws, which ends up as
            // passed=false in the JSON output.
            if (args.Length != 1 || (args[0] != "--providers" && args[0] != "--snapshot" && args[0] != "--abort-after-snapshot" && args[0] != "--recover-after-abort" && args[0] != "--stream-boot" && args[0] != "--stream-disk" && args[0] != "--sql-snapshot")) throw new ArgumentException("Use --providers, --snapshot, --abort-after-snapshot, --recover-after-abort or --stream-boot (disposable lab only)");
            if (Environment.MachineName != "WIN-IFT3HRGR4CI") throw new InvalidOperationException("Not the disposable lab guest");
            // Comes after the machine check and before any VSS object is created.
            InitializeComSecurity();
            bool fullDiskTrial = args[0] == "--stream-disk";
            // Full-disk streaming is refused after a fixed UTC cutoff.
            if (fullDiskTrial && DateTime.UtcNow > new DateTime(2026, 10, 2, 2, 30, 0, DateTimeKind.Utc))
                throw new InvalidOperationException("Too late for overnight full-disk trial");
            // The timer's using statement covers the whole if/else that follows. It fires after
            // 3600000 ms (one hour) for full-disk runs and 240000 ms (four minutes) otherwise,
            // then exits with code 124 without printing the JSON result.
            using (var timeout = new Timer(delegate { Console.Error.WriteLine("VSS lab exceeded bounded time limit"); Environment.Exit(124); }, null, fullDiskTrial ? 3600000 : 240000, Timeout.Infinite))
            if (args[0] == "--providers")
            {
                using (IVssBackupComponents backup = VssFactoryProvider.Default.GetVssFactory().CreateVssBackupComponents())
                {
                    backup.InitializeForBackup(null);
                    var names = new List<string>();
                    foreach (var p in backup.QueryProviders()) names.Add(p.ProviderName);
                    result["providers"] = names;
                    // Passes when at least one provider is reported.
                    result["passed"] = names.Count > 0;
                }
            }
            else
            {
                SqlSnapshotLab sql = null;
                try
                {
                    if (args[0] == "--sql-snapshot")
                    {
                        // SQL runs have their own fixed UTC cutoff, checked before any SQL object
                        // is created.
                        if (DateTime.UtcNow > new DateTime(2026, 10, 2, 2, 50, 0, DateTimeKind.Utc))
                            throw new InvalidOperationException("Too late for SQL lab");
                        sql = new SqlSnapshotLab();
                        result["sql_lab"] = sql.Evidence;
                        sql.Start();
                    }
                    Snapshot(result, args[0] == "--abort-after-snapshot", args[0] == "--recover-after-abort", args[0] == "--stream-boot", fullDiskTrial, sql);
                    // Runs only if Snapshot returned without throwing.
                    if (sql != null) sql.ValidateCopy();
                }
                finally
                {
                    if (sql != null)
                    {
                        sql.Dispose();
                        // SQL evidence can only lower the verdict, never raise it; this runs even
                        // when Snapshot threw.
                        if (!(bool)sql.Evidence["passed"]) result["passed"] = false;
                    }
                }
            }
        }
        catch (Exception error)
        {
            // Any failure, including argument and machine-check errors, becomes passed=false with
            // the full exception text.
            result["passed"] = false;
            result["error"] = error.ToString();
        }
        Console.WriteLine(new JavaScriptSerializer().Serialize(result));
        // The exit code mirrors passed: 0 on success, 1 otherwise.
        return (bool)result["passed"] ? 0 : 1;
    }
}
