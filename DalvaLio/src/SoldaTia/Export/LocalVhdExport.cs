/*
 * Exports selected basic MBR disks that have 512-byte logical sectors and only NTFS partitions
 * into fixed VHD files, reading volume data from VSS snapshots instead of the live volumes. Main
 * either lists disks as JSON (--inventory) or reads one JSON request line from stdin. For that
 * request it turns each disk into a LocalDisk recipe via Observe, checks the target folder via
 * Destination, and snapshots every volume in one snapshot set. It then streams each disk through
 * CanonicalDiskReader into a staged partial VHD, rechecks topology, cleans up the snapshots and
 * publishes the files with a manifest. Every result goes to stdout as one JSON object per line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Vss;
using Microsoft.Win32.SafeHandles;
using DalvaLio;
using DalvaLio.Lab;

namespace SoldaTia.Export
{
    public static class LocalVhdExport
    {
        /// <summary>
        /// Shared by request parsing and every output line; the 1 MiB MaxJsonLength caps the JSON
        /// string size it will read or write.
        /// </summary>
        static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1048576 };

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, int inSize, IntPtr output, int outSize, out int returned, IntPtr overlapped);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumePathName(string path, StringBuilder volume, uint length);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeNameForVolumeMountPoint(string path, StringBuilder volume, uint length);

        /// <summary>
        /// Goes through invariant text so probe values stored as strings, ints or longs all parse
        /// the same way; a non-integer value throws FormatException.
        /// </summary>
        static long Number(object value) { return long.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); }
        static string Text(object value) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Flushes after each object so a reader of stdout sees progress and stage events as they
        /// happen, not when the buffer fills.
        /// </summary>
        static void Emit(object value) { Console.WriteLine(Json.Serialize(value)); Console.Out.Flush(); }

        /// <summary>
        /// Offsets and lengths are stored as invariant-culture strings, the same string form the
        /// recipe uses for size_bytes.
        /// </summary>
        static Dictionary<string, object> Segment(string kind, long offset, long length)
        {
            return new Dictionary<string, object>
            {
                {"kind", kind}, {"offset_bytes", offset.ToString(CultureInfo.InvariantCulture)},
                {"length_bytes", length.ToString(CultureInfo.InvariantCulture)}
            };
        }

        /// <summary>
        /// Accepts only probes with no error, partition style MBR and 512-byte logical sectors.
        /// Without an alignment error, any blocker rejects the disk. With one, the disk passes only
        /// when the physical sector size is 0, the single blocker is the unknown-sector-size
        /// message, the error text matches exactly, and the fallback reason is one of the two
        /// listed codes.
        /// </summary>
        public static bool FileExportLayoutSupported(Dictionary<string, object> disk)
        {
            if (disk.ContainsKey("error") || Text(disk["partition_style"]) != "MBR"
                || Number(disk["logical_sector_bytes"]) != 512L) return false;
            var blockers = (List<string>)disk["blockers"];
            if (!disk.ContainsKey("alignment_error"))
                return blockers.Count == 0;
            object reason;
            return Number(disk["physical_sector_bytes"]) == 0 && blockers.Count == 1
                && blockers[0] == "Unknown physical sector size"
                && Text(disk["alignment_error"]) == "InvalidDataException: NTFS physical sector field unavailable"
                && disk.TryGetValue("alignment_fallback_reason", out reason)
                && (Text(reason) == "disk-storage-access-alignment-win32-50" || Text(reason) == "disk-storage-access-alignment-win32-1");
        }

        /// <summary>
        /// Builds the export plan for one disk. It validates the layout, collects the volumes with
        /// extents on this disk, and matches each partition to exactly one volume. It then lays out
        /// the recipe as an MBR literal, snapshot-volume ranges and zero-filled gaps. Topology
        /// keeps the serialized probe and volume list so a later call can be compared for change.
        /// </summary>
        static LocalDisk Observe(uint index, List<Dictionary<string, object>> all)
        {
            var probe = DalvaLio.Lab.DiskProbe.Inspect(index);
            if (!FileExportLayoutSupported(probe)) throw new InvalidDataException("LOCAL_VHD_REQUIRES_BASIC_MBR_512_NTFS");
            var result = new LocalDisk { Index = index, Identity = Text(probe["identity_candidate"]),
                Length = Number(probe["size_bytes"]), PhysicalSector = Number(probe["physical_sector_bytes"]) };
            FixedVhdWriter.Footer(result.Length, Guid.NewGuid(), DateTime.UtcNow);
            // Any volume with an extent on this disk must be single-extent NTFS with no error, so
            // spanned volumes are rejected. The break keeps a volume from being added once per
            // extent.
            foreach (var volume in all) if (volume.ContainsKey("extents")) {
                var extents = (List<Dictionary<string, object>>)volume["extents"];
                foreach (var extent in extents) if (Number(extent["disk_number"]) == index) {
                    if (volume.ContainsKey("error") || extents.Count != 1 || Text(volume["filesystem"]) != "NTFS")
                        throw new InvalidDataException("UNSUPPORTED_SOURCE_VOLUME");
                    result.Volumes.Add(volume); break;
                }
            }
            var partitions = (List<Dictionary<string, object>>)probe["partitions"];
            // Sorting by offset lets the loop below detect overlaps and emit gaps in disk order.
            partitions.Sort((a, b) => Number(a["offset_bytes"]).CompareTo(Number(b["offset_bytes"])));
            // A count mismatch means a partition has no supported volume, or a volume on the disk
            // has no partition entry.
            if (result.Volumes.Count == 0 || result.Volumes.Count != partitions.Count)
                throw new InvalidDataException("ALL_PARTITIONS_MUST_HAVE_SUPPORTED_VOLUMES");
            result.Mbr = Convert.FromBase64String(Text(result.Volumes[0]["physical_mbr_base64"]));
            // The four bytes at offset 0x1b8, read as a 32-bit integer on this little-endian
            // platform and printed as 8 hex digits, must equal the probe identity. For example,
            // bytes 78 56 34 12 give "mbr:12345678".
            if (result.Mbr.Length != 512 || "mbr:" + BitConverter.ToUInt32(result.Mbr, 0x1b8).ToString("x8") != result.Identity)
                throw new InvalidDataException("MBR_IDENTITY_MISMATCH");
            var segments = new List<object>();
            // Sector 0 is embedded in the recipe with its SHA-256, so the image gets the MBR bytes
            // captured here rather than bytes read later.
            var inline = Segment("literal_mbr", 0, 512); inline["base64"] = Convert.ToBase64String(result.Mbr);
            using (var sha = SHA256.Create()) inline["sha256"] = CanonicalDiskReader.Hex(sha.ComputeHash(result.Mbr));
            segments.Add(inline);
            // The cursor is the first byte not yet covered by a segment; it starts right after the
            // 512-byte MBR.
            long cursor = 512;
            foreach (var part in partitions) {
                long offset = Number(part["offset_bytes"]), length = Number(part["length_bytes"]);
                // Only type 07 partitions are allowed. An offset below the cursor means the
                // partition overlaps the MBR or the previous partition.
                if (Text(part["mbr_type"]) != "07" || offset < cursor) throw new InvalidDataException("UNSUPPORTED_PARTITION");
                Dictionary<string, object> match = null;
                foreach (var volume in result.Volumes) {
                    var ext = ((List<Dictionary<string, object>>)volume["extents"])[0];
                    // Matching needs exact offset and length. Two volumes with the same extent are
                    // rejected instead of picking one.
                    if (Number(ext["offset_bytes"]) == offset && Number(ext["length_bytes"]) == length) {
                        if (match != null) throw new InvalidDataException("AMBIGUOUS_VOLUME");
                        match = volume;
                    }
                }
                if (match == null) throw new InvalidDataException("PARTITION_VOLUME_MISMATCH");
                // Example: with the cursor at 512 and a partition at 1048576, a zero segment of
                // 1048064 bytes starts at 512.
                if (offset > cursor) segments.Add(Segment("zero", cursor, offset - cursor));
                var segment = Segment("snapshot_volume", offset, length);
                segment["volume"] = match["volume"];
                var ntfs = (Dictionary<string, object>)match["ntfs"];
                segment["ntfs_cluster_count"] = ntfs["total_clusters"];
                segment["ntfs_cluster_bytes"] = Convert.ToInt32(ntfs["bytes_per_cluster"]);
                segments.Add(segment);
                cursor = offset + length;
            }
            // Space after the last partition is zero-filled up to the disk size, so the segments
            // cover 0 to Length with no holes.
            if (cursor < result.Length) segments.Add(Segment("zero", cursor, result.Length - cursor));
            foreach (var volume in result.Volumes) {
                // Each volume probe must have read identical MBR bytes; a difference means the MBR
                // changed between reads.
                if (Text(volume["physical_mbr_base64"]) != Convert.ToBase64String(result.Mbr))
                    throw new InvalidDataException("MBR_CHANGED");
                // The recipe writes zeros for gaps instead of copying them, so any nonzero gap
                // data would be lost and is refused.
                foreach (var gap in (List<Dictionary<string, object>>)volume["physical_gap_checks"])
                    if (!(bool)gap["all_zero"]) throw new InvalidDataException("NONZERO_GAP_UNSUPPORTED");
            }
            result.Recipe = new Dictionary<string, object>
            {
                {"recipe", "bios-mbr512-ntfs-allocated-v2"}, {"source_disk_identity", result.Identity},
                {"size_bytes", result.Length.ToString(CultureInfo.InvariantCulture)}, {"segments", segments.ToArray()}
            };
            // Observe runs again after copying, and the two strings are compared as text, so any
            // change in this disk's probe or volumes fails the export.
            result.Topology = Json.Serialize(new { disk = probe, volumes = result.Volumes });
            return result;
        }

        /// <summary>
        /// Opens the snapshot device for reading and issues a control code with no buffers. It then
        /// wraps the handle in a FileStream of buffer size 1 that takes ownership. If either call
        /// fails, the handle is disposed before the Win32Exception propagates.
        /// </summary>
        static System.IO.Stream OpenSnapshot(string device)
        {
            var handle = CreateFile(device, 0x80000000u, 3u | 4u, IntPtr.Zero, 3u, 0, IntPtr.Zero);
            try {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                int ignored;
                if (!DeviceIoControl(handle, 0x00090083u, IntPtr.Zero, 0, IntPtr.Zero, 0, out ignored, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return new FileStream(handle, FileAccess.Read, 1, false);
            } catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// Fails whenever the service is in any state other than Stopped, unless the lease reports
        /// that the agent cooperates. An InvalidOperationException from the controller is tolerated
        /// only when ExportServiceGate classifies it as a missing service; otherwise the status
        /// counts as unavailable.
        /// </summary>
        static void NoPortalAgent()
        {
            try {
                using (var controller = new ServiceController("DalvaLioAgent"))
                    if (controller.Status != ServiceControllerStatus.Stopped
                        && !DiskOperationLease.AgentCooperates())
                        throw new InvalidDataException("PORTAL_AGENT_MUST_BE_STOPPED_FOR_LOCAL_EXPORT");
            } catch (InvalidOperationException ex) {
                if (!ExportServiceGate.IsMissing(ex)) throw new InvalidDataException("PORTAL_AGENT_STATUS_UNAVAILABLE", ex);
            }
        }

        /// <summary>
        /// Returns false as soon as WMI still lists a shadow copy with an ID from this run; an
        /// empty list always yields true.
        /// </summary>
        static bool OwnedSnapshotsGone(List<Guid> ids)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT ID FROM Win32_ShadowCopy"))
            using (var results = searcher.Get()) foreach (ManagementObject snapshot in results)
                using (snapshot) if (ids.Contains(new Guid(Text(snapshot["ID"])))) return false;
            return true;
        }

        /// <summary>
        /// Refreshes status and requires every writer to appear once by name and pass the health
        /// check; a duplicate name fails. Status is freed in finally even on early return. With
        /// expected null, any nonempty writer set passes; otherwise all expected names must be
        /// present.
        /// </summary>
        static bool WritersReady(IVssBackupComponents observer, HashSet<string> expected,
            bool allowWaitingForCompletion)
        {
            observer.GatherWriterStatus();
            try {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var writer in observer.WriterStatus)
                    if (!seen.Add(writer.Name)
                        || !ExportWriterHealth.Ready((int)writer.State,
                            writer.Failure.ToString() == "Success", allowWaitingForCompletion)) return false;
                return seen.Count > 0 && (expected == null || expected.IsSubsetOf(seen));
            } finally { observer.FreeWriterStatus(); }
        }

        /// <summary>
        /// Uses a new backup components instance, separate from the export's, so writers can be
        /// checked after that one is disposed. An empty expected set fails.
        /// </summary>
        static bool FreshWritersReady(HashSet<string> expected, bool allowWaitingForCompletion)
        {
            using (var observer = VssFactoryProvider.Default.GetVssFactory().CreateVssBackupComponents()) {
                observer.InitializeForBackup(null);
                observer.GatherWriterMetadata();
                return expected.Count > 0 && WritersReady(observer, expected, allowWaitingForCompletion);
            }
        }

        static string Destination(string input, List<LocalDisk> disks, List<Dictionary<string, object>> volumes)
        {
            // Needs 1 GiB of headroom plus each disk's length plus 512 bytes per disk. For
            // example, two 100 GiB disks need 201 GiB plus 1024 bytes. Checked arithmetic throws
            // OverflowException on overflow.
            long required = 1024L * 1024 * 1024;
            foreach (var disk in disks) required = checked(required + disk.Length + 512);
            // UNC paths go to NetworkVhdDestination and skip all local checks below.
            if (input != null && input.StartsWith(@"\\", StringComparison.Ordinal))
                return NetworkVhdDestination.Validate(input, required);
            if (string.IsNullOrEmpty(input) || !Path.IsPathRooted(input) || input.StartsWith(@"\\", StringComparison.Ordinal))
                throw new InvalidDataException("LOCAL_DESTINATION_REQUIRED");
            var full = Path.GetFullPath(input);
            var folder = new DirectoryInfo(full);
            if (!folder.Exists) throw new InvalidDataException("DESTINATION_FOLDER_MISSING");
            // Walks from the folder up to the root; a reparse point, compressed or encrypted
            // folder anywhere on the path rejects it.
            for (; folder != null; folder = folder.Parent)
                if ((folder.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Compressed | FileAttributes.Encrypted)) != 0)
                    throw new InvalidDataException("DESTINATION_REDIRECTED_COMPRESSED_OR_ENCRYPTED");
            var pathBuffer = new StringBuilder(1024);
            var volumeName = new StringBuilder(1024);
            // Resolves the folder to its mount point and then to a volume name, which is matched
            // against each probed volume's name field.
            if (!GetVolumePathName(full, pathBuffer, 1024) || !GetVolumeNameForVolumeMountPoint(pathBuffer.ToString(), volumeName, 1024))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            Dictionary<string, object> destinationVolume = null;
            foreach (var volume in volumes) if (string.Equals(Text(volume["volume"]), volumeName.ToString(), StringComparison.OrdinalIgnoreCase))
                destinationVolume = volume;
            if (destinationVolume == null || !destinationVolume.ContainsKey("extents") || Text(destinationVolume["filesystem"]) != "NTFS")
                throw new InvalidDataException("DESTINATION_NTFS_REQUIRED");
            // An image written onto one of the disks being exported is refused.
            foreach (var extent in (List<Dictionary<string, object>>)destinationVolume["extents"])
                foreach (var source in disks) if (Number(extent["disk_number"]) == source.Index)
                    throw new InvalidDataException("DESTINATION_IS_ON_A_SOURCE_DISK");
            // If WMI lists no matching volume, enough stays false and the destination is rejected
            // for lack of space.
            using (var searcher = new ManagementObjectSearcher("SELECT DeviceID,FreeSpace FROM Win32_Volume"))
            using (var entries = searcher.Get()) {
                var enough = false;
                foreach (ManagementObject entry in entries) using (entry)
                    if (string.Equals(Text(entry["DeviceID"]), volumeName.ToString(), StringComparison.OrdinalIgnoreCase))
                        enough = Number(entry["FreeSpace"]) >= required;
                if (!enough) throw new IOException("INSUFFICIENT_DESTINATION_SPACE");
            }
            return full;
        }

        /// <summary>
        /// Returns 2 for bad arguments, 0 on success, and 1 after emitting an error event. The
        /// admin and 64-bit check runs before argument parsing, so that failure is reported as an
        /// error event.
        /// </summary>
        public static int Main(string[] args)
        {
            string publication = null;
            try {
                if (!Environment.Is64BitProcess || !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                    throw new InvalidOperationException("ADMIN_X64_REQUIRED");
                if (args.Length != 1 || (args[0] != "--inventory" && args[0] != "--export-stdin")) return 2;
                if (args[0] == "--inventory") {
                    var response = new List<object>();
                    using (var searcher = new ManagementObjectSearcher("SELECT Index,Model FROM Win32_DiskDrive"))
                    using (var disks = searcher.Get()) foreach (ManagementObject disk in disks) {
                        using (disk)
                        try {
                            // A failure is recorded per disk, so one unreadable disk does not stop
                            // the inventory of the others.
                            var layout = DalvaLio.Lab.DiskProbe.Inspect(Convert.ToUInt32(disk["Index"]));
                            response.Add(new { index = disk["Index"], model = disk["Model"], identity = layout["identity_candidate"],
                                size = layout["size_bytes"], sector = layout["logical_sector_bytes"],
                                style = layout["partition_style"] });
                        } catch (Exception) {
                            response.Add(new { index = disk["Index"], model = disk["Model"], error = "DISK_INSPECTION_FAILED" });
                        }
                    }
                    Emit(new { type = "inventory", disks = response });
                    return 0;
                }
                var builder = new StringBuilder();
                int item;
                // Reads only up to the first newline, one character at a time, and refuses more
                // than 1 MiB. The rest of stdin is left for the cancellation thread.
                while ((item = Console.In.Read()) != -1 && item != '\n') { if (builder.Length >= 1024 * 1024) throw new InvalidDataException("REQUEST_TOO_LARGE"); builder.Append((char)item); }
                var request = Json.Deserialize<ExportRequest>(builder.ToString());
                if (request == null || request.disks == null || request.disks.Length == 0) throw new InvalidDataException("SELECT_DISKS");
                var cancellation = new CancellationTokenSource();
                // ReadLine returns on the next line or at end of input, and either one cancels the
                // token. The thread is a background thread, so it does not keep the process alive.
                var stdin = new Thread(() => { try { Console.In.ReadLine(); } finally { cancellation.Cancel(); } });
                stdin.IsBackground = true; stdin.Start();
                // The Global mutex allows one export per machine across sessions; owner is false
                // when another instance holds it.
                bool owner; using (var single = new Mutex(true, @"Global\SoldaTia.LocalVhdExport", out owner)) {
                    if (!owner) throw new InvalidOperationException("EXPORT_ALREADY_RUNNING");
                    try {
                    // A null lease means another portal disk operation is active; the lease is
                    // later marked when cleanup needs recovery.
                    using (var operation = DiskOperationLease.TryAcquire("local-vhd-export")) {
                        if (operation == null) throw new InvalidDataException("PORTAL_OPERATION_IN_PROGRESS");
                        cancellation.Token.ThrowIfCancellationRequested();
                        VssProbe.InitializeComSecurity(); NoPortalAgent();
                    // One volume inventory is shared by every Observe call and by Destination, so
                    // all checks see the same state.
                    var volumes = DalvaLio.Lab.VolumeProbe.InspectAll();
                    var disks = new List<LocalDisk>(); var selected = new HashSet<uint>();
                    foreach (var requested in request.disks) {
                        if (requested == null || !selected.Add(requested.index)) throw new InvalidDataException("DUPLICATE_DISK");
                        var disk = Observe(requested.index, volumes);
                        // The identity and size the caller last saw must still match, with sizes
                        // compared as invariant strings.
                        if (disk.Identity != requested.identity || disk.Length.ToString(CultureInfo.InvariantCulture) != requested.size)
                            throw new InvalidDataException("SOURCE_DISK_CHANGED");
                        disks.Add(disk);
                    }
                    var destination = Destination(request.destination, disks, volumes);
                    // The folder name combines a UTC timestamp and a GUID; storing it in
                    // publication lets error events report it.
                    publication = Path.Combine(destination, "SoldaTia-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(publication); Emit(new { type = "stage", stage = "snapshot", directory = publication });
                    var disksOut = new List<object>(); var partials = new List<string>(); var ids = new List<Guid>();
                    Guid snapshotSet = Guid.Empty;
                    var complete = false;
                    var prepared = false;
                    var expectedWriters = new HashSet<string>(StringComparer.Ordinal);
                    var backup = VssFactoryProvider.Default.GetVssFactory().CreateVssBackupComponents();
                    try {
                        backup.InitializeForBackup(null);
                        backup.SetContext(VssSnapshotContext.Backup);
                        backup.SetBackupState(false, true, VssBackupType.Full, false);
                        backup.GatherWriterMetadata();
                        // Writers must be ready, with waiting-for-completion states allowed,
                        // before the snapshot set starts.
                        if (!WritersReady(backup, null, true)) throw new InvalidDataException("VSS_WRITERS_NOT_READY");
                        backup.GatherWriterStatus();
                        // These names are the writers that must still be healthy after cleanup.
                        try { foreach (var writer in backup.WriterStatus) expectedWriters.Add(writer.Name); }
                        finally { backup.FreeWriterStatus(); }
                        if (expectedWriters.Count == 0) throw new InvalidDataException("VSS_WRITERS_MISSING");
                        snapshotSet = backup.StartSnapshotSet();
                        var bindIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                        foreach (var disk in disks) foreach (var volume in disk.Volumes) {
                            var volumeName = Text(volume["volume"]);
                            // A volume listed under two disks would be added to the set twice, so
                            // it is rejected.
                            if (bindIds.ContainsKey(volumeName)) throw new InvalidDataException("DUPLICATE_VOLUME");
                            var snapshotId = backup.AddToSnapshotSet(volumeName);
                            bindIds.Add(volumeName, snapshotId);
                            ids.Add(snapshotId);
                        }
                        // Set before PrepareForBackup so that a failure inside it still leads
                        // cleanup to abort the backup.
                        prepared = true;
                        backup.PrepareForBackup();
                        VssProbe.Writers(backup, false);
                        backup.DoSnapshotSet();
                        VssProbe.Writers(backup, false);
                        // Disks are copied one at a time, and each disk's snapshot streams are
                        // disposed in finally before the next disk starts.
                        foreach (var disk in disks) {
                            cancellation.Token.ThrowIfCancellationRequested(); NoPortalAgent();
                            var streams = new Dictionary<string, System.IO.Stream>();
                            try {
                                foreach (var volume in disk.Volumes) {
                                    var volumeName = Text(volume["volume"]);
                                    var snapshot = backup.GetSnapshotProperties(bindIds[volumeName]);
                                    // Rejects a snapshot that belongs to another set or another
                                    // original volume.
                                    if (snapshot.SnapshotSetId != snapshotSet
                                        || !string.Equals(snapshot.OriginalVolumeName, volumeName, StringComparison.OrdinalIgnoreCase))
                                        throw new InvalidDataException("SNAPSHOT_BINDING_CHANGED");
                                    var extent = ((List<Dictionary<string, object>>)volume["extents"])[0];
                                    var ntfs = (Dictionary<string, object>)volume["ntfs"];
                                    // The allocation map is captured from the snapshot device, not
                                    // the live volume, using the probed extent length and NTFS
                                    // geometry.
                                    var allocation = NtfsSnapshotMap.Capture(snapshot.SnapshotDeviceObject,
                                        Number(extent["length_bytes"]), Convert.ToInt32(ntfs["bytes_per_cluster"]),
                                        Number(ntfs["total_clusters"]), cancellation.Token.ThrowIfCancellationRequested);
                                    streams.Add(volumeName, new NtfsAllocatedSnapshotStream(OpenSnapshot(snapshot.SnapshotDeviceObject), allocation));
                                }
                                var reader = new CanonicalDiskReader(disk.Recipe, streams, cancellation.Token.ThrowIfCancellationRequested);
                                var partial = Path.Combine(publication, "disk-" + disk.Index + ".vhd.partial");
                                partials.Add(partial);
                                long last = -1; string lastStage = null;
                                // Emits a progress event only when the integer percentage or the
                                // stage changes. For example, done 5 of total 200 gives 2.
                                var sha = FixedVhdWriter.Stage(partial, disk.Length, reader.ReadChunk,
                                    (stage, done, total) => { var percent = done * 100 / total;
                                        if (percent != last || stage != lastStage) { last = percent; lastStage = stage;
                                            Emit(new { type = "progress", disk = disk.Index, stage, done, total }); } }, cancellation.Token);
                                disksOut.Add(new { disk = disk.Index, identity = disk.Identity, file = "disk-" + disk.Index + ".vhd", size_bytes = disk.Length, payload_sha256 = sha, source_physical_sector_bytes = disk.PhysicalSector });
                            } finally { foreach (var opened in streams.Values) opened.Dispose(); }
                        }
                        // After all disks are written, volumes are probed again and each disk
                        // rebuilt; any topology difference from the start fails the export.
                        cancellation.Token.ThrowIfCancellationRequested(); NoPortalAgent();
                        var currentVolumes = DalvaLio.Lab.VolumeProbe.InspectAll();
                        foreach (var disk in disks) if (Observe(disk.Index, currentVolumes).Topology != disk.Topology)
                            throw new InvalidDataException("SOURCE_TOPOLOGY_CHANGED");
                        // BackupComplete runs only after the topology check passes, and complete
                        // then switches cleanup to its success path.
                        backup.BackupComplete();
                        VssProbe.Writers(backup, true);
                        complete = true;
                    } finally {
                        var cleanupErrors = new List<string>();
                        // Abort is requested only when preparation was reached and the run did not
                        // complete. The writer check is skipped if preparation was never reached
                        // and allows waiting-for-completion states after a failure. Finish also
                        // gets the snapshot-gone check, a 500 ms sleep action and a count of 20.
                        var cleaned = ExportSnapshotCleanup.Finish(prepared && !complete,
                            () => backup.AbortBackup(), () => backup.Dispose(),
                            () => !prepared || FreshWritersReady(expectedWriters, !complete),
                            () => OwnedSnapshotsGone(ids), () => Thread.Sleep(500), 20, cleanupErrors);
                        // Unconfirmed cleanup marks the lease for recovery. A finished export then
                        // fails too, while an earlier exception keeps propagating from this
                        // finally.
                        if (!cleaned) {
                            operation.RequireRecovery();
                            Emit(new { type = "cleanup", status = "RECOVERY_REQUIRED", errors = cleanupErrors });
                            if (complete) throw new InvalidDataException("SNAPSHOT_CLEANUP_UNCONFIRMED");
                        }
                    }
                    // The manifest records the snapshot set and each disk's payload hash and
                    // source sector size.
                    var manifest = new { schema = "soldatia-local-vhd-v1", status = "VERIFIED", snapshot_set_id = snapshotSet, files = disksOut, scope = "VSS copy, full VHD payload readback; boot and application acceptance remain separate" };
                    ExportPublication.Publish(publication, partials, Encoding.UTF8.GetBytes(Json.Serialize(manifest)), cancellation.Token);
                    Emit(new { type = "complete", directory = publication }); return 0;
                    }
                    } finally { single.ReleaseMutex(); }
                }
            } catch (Exception ex) {
                // Cancellation and access denial map to fixed codes; other errors use the
                // exception message. The directory is null when failure came before the folder was
                // named.
                Emit(new { type = "error", code = ex is OperationCanceledException ? "EXPORT_CANCELLED" : ex is UnauthorizedAccessException ? "WINDOWS_ACCESS_DENIED" : ex.Message, directory = publication });
                return 1;
            }
        }
    }
}
