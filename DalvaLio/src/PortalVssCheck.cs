/*
 * Takes one JSON command from standard input and uses the VSS API to create a shadow-copy set of
 * one to four volumes on a single source disk. It checks each snapshot's boot sectors and, for the
 * allocated recipe, its NTFS allocation map against the command, and compares disk and volume
 * topology before and after. In hold mode, Hold keeps the set alive under a lease that the
 * controller drives over stdin with heartbeats, and can stream a canonical disk scan and serve raw
 * reads. MainRun then completes or aborts the backup, polls WMI until every owned snapshot is
 * gone, and writes one JSON result.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Alphaleonis.Win32.Vss;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// All state is static, and the shared PayloadOutput stream is only set inside MainRun, so Hold and
/// the diagnostics work only after MainRun has started.
/// </summary>
internal static class PortalVssCheck
{
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr input, int inSize, IntPtr output, int outSize, out int returned, IntPtr overlapped);

    /// <summary>
    /// Returns a read-only stream over a snapshot device path such as the SnapshotDeviceObject
    /// reported by VSS.
    /// </summary>
    private static System.IO.Stream OpenSnapshot(string device)
    {
        // The handle is created outside the try block, so the catch below disposes it whether
        // CreateFile failed (invalid handle) or the DeviceIoControl call failed.
        SafeFileHandle handle = CreateFile(device, 0x80000000, 0x7,
            IntPtr.Zero, 3, 0, IntPtr.Zero);
        try
        {
            if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            int ignored;
            // No input or output buffers are passed; only success matters, and a failure becomes a
            // Win32Exception carrying the last error.
            if (!DeviceIoControl(handle, 0x00090083, IntPtr.Zero, 0,
                    IntPtr.Zero, 0, out ignored, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The stream is given a buffer size of 1 and takes ownership of the handle, so
            // disposing the stream closes the device.
            return new System.IO.FileStream(handle, System.IO.FileAccess.Read, 1, false);
        }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// The 1 &lt;&lt; 21 limit (2,097,152 characters) caps both serialized output and parsed input,
    /// including the round-trips that Observe and the writer checks use to turn objects into plain
    /// dictionaries and arrays.
    /// </summary>
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json =
        new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = (1 << 21) };
    /// <summary>
    /// Obj and Arr turn a wrong JSON shape, including null, into InvalidDataException, so malformed
    /// commands fail the same way as other validation errors.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> Obj(object o)
    {
        var d = o as System.Collections.Generic.Dictionary<string, object>;
        if (d == null) throw new System.IO.InvalidDataException("Object required");
        return d;
    }
    private static object[] Arr(object o)
    {
        var a = o as object[];
        if (a == null) throw new System.IO.InvalidDataException("Array required");
        return a;
    }
    /// <summary>
    /// Uses invariant culture so numbers compare as the same text whatever the machine locale; null
    /// gives an empty string.
    /// </summary>
    private static string Text(object o)
    {
        return Convert.ToString(o, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Gives lowercase hex with no separators, the form compared against the command's sha256
    /// fields.
    /// </summary>
    private static string Hash(byte[] b)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Raw standard output, also wrapped by Console.Out in MainRun; binary read payloads go here
    /// directly after their JSON header line is flushed.
    /// </summary>
    private static System.IO.Stream PayloadOutput;

    /// <summary>
    /// Returns the lease window in seconds: retain_after_scan true (which requires source_scan
    /// true) gives 7200, source_scan alone gives 1800, otherwise 900. A retain_after_scan key that
    /// is present but false or not a bool is rejected outright.
    /// </summary>
    private static int Window(System.Collections.Generic.Dictionary<string, object> c)
    {
        bool source = c.ContainsKey("source_scan") && c["source_scan"] is bool && (bool)c["source_scan"];
        bool retain = c.ContainsKey("retain_after_scan") && c["retain_after_scan"] is bool && (bool)c["retain_after_scan"];
        if (c.ContainsKey("retain_after_scan") && (!source || !retain)) throw new System.IO.InvalidDataException("Invalid retained scan command");
        return retain ? 7200 : (source ? 1800 : 900);
    }

    /// <summary>
    /// Current Unix time in whole seconds. expires_at must be strictly in the future and no further
    /// ahead than Window allows, e.g. with now = 1000 and a 900-second window, 1900 passes while
    /// 1000 and 1901 are rejected.
    /// </summary>
    private static void Deadline(System.Collections.Generic.Dictionary<string, object> c)
    {
        long now = (DateTime.UtcNow.Ticks - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).Ticks) / TimeSpan.TicksPerSecond;
        long expires = Convert.ToInt64(c["expires_at"]);
        if (expires <= now || expires > now + Window(c))
            throw new System.IO.InvalidDataException("Expired command");
    }

    /// <summary>
    /// Recursively keeps only the parts of actual that expected names. A dictionary keeps
    /// expected's keys in expected's order and needs each one present; an array must have the same
    /// length and is projected item by item; any other expected value takes the actual value
    /// unchanged.
    /// </summary>
    private static object Project(object actual, object expected)
    {
        var e = expected as System.Collections.Generic.Dictionary<string, object>;
        if (e != null) {
            var a = Obj(actual);
            var d = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var kv in e) {
                if (!a.ContainsKey(kv.Key)) throw new System.IO.InvalidDataException("Missing topology field");
                d[kv.Key] = Project(a[kv.Key], kv.Value);
            }
            return d;
        }
        var ea = expected as object[];
        if (ea != null) {
            var aa = Arr(actual);
            if (aa.Length != ea.Length) throw new System.IO.InvalidDataException("Topology cardinality changed");
            var r = new object[ea.Length];
            for (int i=0;i<ea.Length;i++) r[i]=Project(aa[i],ea[i]);
            return r;
        }
        return actual;
    }

    private static System.Collections.Generic.Dictionary<string, object> Observe(
        System.Collections.Generic.Dictionary<string, object> expected)
    {
        // Serializing and then deserializing the capture object turns it into plain dictionaries
        // and arrays that Obj, Arr and Project can walk.
        var raw = Obj(Json.DeserializeObject(Json.Serialize(LabDiskCapture.Observe())));
        // Exactly one probed disk must carry the expected identity_candidate text; zero or several
        // matches both fail.
        var disks = Arr(Obj(raw["disk_probe"])["disks"]).Select(Obj).Where(d => d.ContainsKey("identity_candidate") && Text(d["identity_candidate"]) == Text(Obj(expected["disk"])["identity_candidate"])).ToArray();
        if (disks.Length != 1) throw new System.IO.InvalidDataException("Source disk identity ambiguous");
        if (disks[0].ContainsKey("error") || disks[0].ContainsKey("alignment_error") || Arr(disks[0]["blockers"]).Length != 0)
            throw new System.IO.InvalidDataException("Native disk probe is blocked");
        var volumes=new System.Collections.Generic.List<object>();
        foreach (var raw_volume in Arr(Obj(raw["volume_probe"])["volumes"])) {
            var v = Obj(raw_volume);
            if (v.ContainsKey("error")) throw new System.IO.InvalidDataException("Volume probe failed");
            var extents = Arr(v["extents"]);
            // A volume belongs to the source disk if any of its extents has a disk_number equal to
            // the disk's discovery_index, compared as text.
            if (extents.Any(e => Text(Obj(e)["disk_number"]) == Text(disks[0]["discovery_index"]))) volumes.Add(v);
        }
        // Ordinal sorting by volume name gives a stable order so the projected volumes array lines
        // up element by element with the expected array.
        volumes.Sort((a,b)=>string.CompareOrdinal(Text(Obj(a)["volume"]),Text(Obj(b)["volume"])));
        var observed = Obj(Project(new System.Collections.Generic.Dictionary<string, object>{{"disk",disks[0]},{"volumes",volumes.ToArray()}},expected));
        // Because Project rebuilds dictionaries in expected's key order, equal serialized text
        // means every projected leaf value matches the command's expected topology.
        if (Json.Serialize(observed) != Json.Serialize(expected)) throw new System.IO.InvalidDataException("Source topology changed");
        return observed;
    }

    /// <summary>
    /// Returns the IDs of all shadow copies WMI currently reports, normalized through Guid into
    /// lowercase hyphenated form and stored case-insensitively, so they can be matched against
    /// Guid.ToString of owned IDs.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> Shadows()
    {
        var present=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var s=new System.Management.ManagementObjectSearcher("SELECT ID FROM Win32_ShadowCopy")) {
            s.Options.Timeout=TimeSpan.FromSeconds(15);
            using (var a=s.Get()) foreach (System.Management.ManagementObject o in a) using(o) present.Add(new Guid(Text(o["ID"])).ToString());
        }
        return present;
    }

    private static long Now()
    {
        return (DateTime.UtcNow.Ticks-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).Ticks)/TimeSpan.TicksPerSecond;
    }
    /// <summary>
    /// Reads one character at a time up to a newline, which is not returned; a carriage return
    /// would stay in the text. A line of exactly limit characters is accepted and one more throws.
    /// End of input before a newline throws EndOfStreamException.
    /// </summary>
    private static string Line(int limit)
    {
        var s=new StringBuilder();
        int c;
        while((c=Console.In.Read())!=-1){
            if(c=='\n')return s.ToString();
            if(s.Length>=limit)throw new System.IO.InvalidDataException("Input line too large");
            s.Append((char)c);
        }
        throw new System.IO.EndOfStreamException("Generation controller disconnected");
    }

    /// <summary>
    /// Recaptures each allocation map from the snapshot device path stored under the same volume
    /// key and requires the same SHA-256. A key missing from paths throws. The check callback lets
    /// long captures stop on lease expiry or deadline.
    /// </summary>
    private static void VerifyMaps(
        System.Collections.Generic.Dictionary<string, DalvaLio.NtfsAllocationMap> maps,
        System.Collections.Generic.Dictionary<string, string> paths, Action check)
    {
        foreach (var item in maps) {
            var expected = item.Value;
            if (NtfsSnapshotMap.Capture(paths[item.Key], expected.VolumeLength, expected.ClusterBytes, expected.Clusters, check).Sha256 != expected.Sha256)
                throw new System.IO.InvalidDataException("SNAPSHOT_ALLOCATION_CHANGED");
        }
    }

    private static void Hold(System.Collections.Generic.Dictionary<string, object> command,
        System.Collections.Generic.Dictionary<string, object> result, IVssBackupComponents backup,
        System.Collections.Generic.List<Guid> owned,
        System.Collections.Generic.Dictionary<string, DalvaLio.NtfsAllocationMap> maps,
        System.Collections.Generic.Dictionary<string, string> paths)
    {
        // Repeats Window's flag rules so an invalid retain command fails before any snapshot is
        // opened.
        bool source = command.ContainsKey("source_scan") && command["source_scan"] is bool && (bool)command["source_scan"];
        bool retain = command.ContainsKey("retain_after_scan") && command["retain_after_scan"] is bool && (bool)command["retain_after_scan"];
        if (command.ContainsKey("retain_after_scan") && (!source || !retain)) throw new System.IO.InvalidDataException("Invalid retained scan command");
        bool scanDone = false;
        string checkId = Text(command["check_id"]);
        // Holds the check_id, expiry, start time and window; Alive and Apply are called with
        // wall-clock seconds and elapsed milliseconds on every poll.
        var lease = new SnapshotLease(checkId, Convert.ToInt64(command["expires_at"]), Now(), Window(command));
        var elapsed = System.Diagnostics.Stopwatch.StartNew();
        System.Collections.Generic.Dictionary<string, System.IO.Stream> snapshots =
            new System.Collections.Generic.Dictionary<string, System.IO.Stream>(StringComparer.Ordinal);
        DalvaLio.CanonicalDiskReader reader = null;
        var sourceDiagnostic = new SourceResponseDiagnostic();
        try
        {
            // Each owned snapshot must still belong to the reported set. Volumes that have an
            // allocation map are wrapped in NtfsAllocatedSnapshotStream, and every stream is keyed
            // by original volume name for the reader.
            if (source)
            {
                foreach (Guid id in owned)
                {
                    VssSnapshotProperties p = backup.GetSnapshotProperties(id);
                    if (p.SnapshotSetId.ToString() != Text(result["snapshot_set_id"]))
                        throw new System.IO.InvalidDataException("Snapshot generation lost");
                    System.IO.Stream raw=OpenSnapshot(p.SnapshotDeviceObject);
                    if (maps.ContainsKey(p.OriginalVolumeName))
                        raw=new DalvaLio.NtfsAllocatedSnapshotStream(raw, maps[p.OriginalVolumeName]);
                    snapshots.Add(p.OriginalVolumeName,raw);
                }
            }
            // The reader's callback throws LEASE_EXPIRED once the lease is no longer alive, so
            // long reads stop at expiry.
            reader = source ? new DalvaLio.CanonicalDiskReader(Obj(command["recipe"]), snapshots, () => { if (!lease.Alive(Now(),elapsed.ElapsedMilliseconds)) throw new System.IO.InvalidDataException("LEASE_EXPIRED"); }) : null;
            var scan=source?new DalvaLio.CanonicalSourceScan(reader,retain):null;
            using(scan){
            result["writers_snapshot"]=VssProbe.Writers(backup,false);
            // The ready message with sequence 0 is the first line the controller sees and carries
            // all facts gathered so far.
            Console.WriteLine(Json.Serialize(new{kind="ready",sequence=0,facts=result}));
            Console.Out.Flush();
            int sequence=0;
            while(true){
                // Reading runs on a worker task so the wait can poll the lease every 100 ms
                // instead of blocking on stdin.
                Task<string> read=Task.Factory.StartNew(()=>Line(4096));
                while(!read.Wait(100)) if(!lease.Alive(Now(),elapsed.ElapsedMilliseconds)) throw new System.IO.InvalidDataException("LEASE_EXPIRED");
                var response=Obj(Json.DeserializeObject(read.Result));
                // A false return from Apply means a release. SOURCE_SCAN_COMPLETE is accepted only
                // for a source hold whose result already holds the finished source_scan summary.
                if(!lease.Apply(response,sequence,Now(),elapsed.ElapsedMilliseconds)){
                    if(Text(response["reason"])=="SOURCE_SCAN_COMPLETE"){if(!source||!result.ContainsKey("source_scan"))throw new System.IO.InvalidDataException("Unfinished source scan release");}
                    result["release_reason"]=response["reason"];
                    break;
                }
                // Once a non-retained scan has finished, the only valid next message is a release.
                if(scanDone&&!retain)throw new System.IO.InvalidDataException("Completed scan must be released");
                if(scanDone){
                    if(retain){
                        // In retained mode the holder serves read requests and sends its own
                        // heartbeat every 10 seconds, then expects exactly one lease reply before
                        // sending the next.
                        long nextHeartbeat=elapsed.ElapsedMilliseconds+10000;
                        Task<string> next=null; bool waiting=false;
                        while(true){
                            if(!lease.Alive(Now(),elapsed.ElapsedMilliseconds))throw new System.IO.InvalidDataException("LEASE_EXPIRED");
                            if(next==null)next=Task.Factory.StartNew(()=>Line(4096));
                            if(next.Wait(100)){
                                var request=Obj(Json.DeserializeObject(next.Result));next=null;
                                if(request.ContainsKey("kind")){
                                    // A read request must have exactly seven keys and be bound to
                                    // this check, snapshot set and source disk identity from the
                                    // recipe.
                                    if(request.Count!=7||Text(request["kind"])!="source-read"||Text(request["generation_id"])!=checkId||Text(request["snapshot_set_id"])!=Text(result["snapshot_set_id"])||Text(request["disk_id"])!=Text(Obj(command["recipe"])["source_disk_identity"]))throw new System.IO.InvalidDataException("Snapshot payload binding mismatch");
                                    // request_id must parse in hyphenated D format; it is echoed
                                    // in the binary header so the controller can match replies.
                                    Guid request_id;if(!Guid.TryParseExact(Text(request["request_id"]),"D",out request_id))throw new System.IO.InvalidDataException("Read request identity required");
                                    if(!(request["offset"] is int) && !(request["offset"] is long))throw new System.IO.InvalidDataException("Read offset required");
                                    long offset=Convert.ToInt64(request["offset"]);byte[] payload=reader.ReadChunk(offset);
                                    // The requested length must be a JSON int equal to the chunk
                                    // the reader returned for that offset, so each reply is one
                                    // whole chunk.
                                    if(!(request["length"] is int) || (int)request["length"]!=payload.Length)throw new System.IO.InvalidDataException("Read extent changed");
                                    sourceDiagnostic.Send(Console.Out,PayloadOutput,request_id,offset,payload);
                                } else {
                                    // A reply without a kind is valid only while a heartbeat is
                                    // waiting for an answer; otherwise it fails.
                                    if(!waiting)throw new System.IO.InvalidDataException("Unexpected lease reply");
                                    if(!lease.Apply(request,sequence,Now(),elapsed.ElapsedMilliseconds)){result["release_reason"]=request["reason"];break;}
                                    waiting=false;
                                }
                            }
                            if(!waiting && elapsed.ElapsedMilliseconds>=nextHeartbeat){
                                sequence++;Console.WriteLine(Json.Serialize(new{kind="alive",sequence=sequence,snapshot_set_id=result["snapshot_set_id"]}));Console.Out.Flush();nextHeartbeat=elapsed.ElapsedMilliseconds+10000;waiting=true;
                            }
                        }
                        // Reached only after a release ends the inner loop, so the outer loop also
                        // ends.
                        break;
                    }
                }
                // Waits about ten seconds in total (100 × 100 ms), checking the lease on every
                // tick before the next heartbeat.
                if(!source||scanDone){
                    for(int sleep=0;sleep<100;sleep++){Thread.Sleep(100);if(!lease.Alive(Now(),elapsed.ElapsedMilliseconds))throw new System.IO.InvalidDataException("LEASE_EXPIRED");}
                }
                // Before each heartbeat, every owned snapshot must still be in the set and return
                // a full 512-byte read at offset 0.
                foreach (Guid id in owned) {
                    VssSnapshotProperties p=backup.GetSnapshotProperties(id);
                    if(p.SnapshotSetId.ToString()!=Text(result["snapshot_set_id"]))throw new System.IO.InvalidDataException("Snapshot generation lost");
                    if(VssProbe.ReadNative(p.SnapshotDeviceObject,512,0L,true).Length!=512)throw new System.IO.EndOfStreamException("Snapshot unavailable");
                }
                sequence++;
                var heartbeat=new System.Collections.Generic.Dictionary<string, object>{{"kind","alive"},{"sequence",sequence},{"snapshot_set_id",result["snapshot_set_id"]}};
                if(source&&!scanDone){
                    // Each heartbeat during a scan carries the next batch. The batch marked
                    // complete triggers a final allocation-map check before the scan counts as
                    // done.
                    var batch=scan.NextBatch();heartbeat["source_scan"]=batch;
                    if((bool)batch["complete"]){
                        VerifyMaps(maps,paths,()=>{if(!lease.Alive(Now(),elapsed.ElapsedMilliseconds))throw new System.IO.InvalidDataException("LEASE_EXPIRED");});
                        // For retained scans, reports how many bytes VerifyRetainedPrefix
                        // rechecked, scoped to the source only.
                        if(retain)result["source_stability_probe"]=new{checked_bytes=scan.VerifyRetainedPrefix(),scope="first-gib-source-only",full_readback_verified=false,target_verified=false};
                        scanDone=true;
                        long sizeBytes=long.Parse(Text(Obj(command["recipe"])["size_bytes"]));
                        // chunk_count is ceiling division, so a partial last chunk counts as a
                        // full chunk.
                        result["source_scan"]=new{
                            complete=true,
                            size_bytes=sizeBytes.ToString(CultureInfo.InvariantCulture),
                            chunk_count=(sizeBytes+DalvaLio.CanonicalDiskReader.ChunkSize-1)/DalvaLio.CanonicalDiskReader.ChunkSize,
                            disk_sha256=batch["disk_sha256"],chunk_map_sha256=batch["chunk_map_sha256"]};
                    }
                }
                Console.WriteLine(Json.Serialize(heartbeat));Console.Out.Flush();
            }
            }
        }
        catch
        {
            // Before the error propagates, records the last served read if one exists; if that
            // fails, it only sets a flag so the original exception is kept.
            if(reader!=null) { try {sourceDiagnostic.RecordFailure(result,Text(Obj(command["recipe"])["source_disk_identity"]),reader);} catch {result["source_read_diagnostic_unavailable"]=true;} }
            throw;
        }
        finally
        {
            // Disposing each snapshot stream also closes the device handle it took from
            // OpenSnapshot.
            foreach(System.IO.Stream stream in snapshots.Values)stream.Dispose();
        }
    }

    public static int MainRun(bool hold=false)
    {
        // Console.Out and PayloadOutput share one stdout stream. Text is written with AutoFlush
        // and flushed before binary payloads, so header lines and raw bytes do not interleave.
        PayloadOutput=Console.OpenStandardOutput();
        // Strict UTF-8 decoding makes invalid input bytes throw instead of being replaced.
        Console.SetIn(new System.IO.StreamReader(Console.OpenStandardInput(),new UTF8Encoding(false,true),true));
        Console.SetOut(new System.IO.StreamWriter(PayloadOutput,new UTF8Encoding(false,true)){AutoFlush=true});
        // Every success flag starts false and is set true only when its step finishes, so the
        // final output shows how far the run got.
        var result = new System.Collections.Generic.Dictionary<string, object> {
            {"schema_version",1},{"backup_complete",false},{"cleanup_verified",false},
            {"writer_cleanup_verified",false},{"topology_matches",false}};
        var errors = new System.Collections.Generic.List<string>();
        var owned = new System.Collections.Generic.List<Guid>();
        try {
            // Runs only on one named lab host and only as LocalSystem.
            if (Environment.MachineName != "WIN-IFT3HRGR4CI" || !System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem)
                throw new System.InvalidOperationException("Identified LocalSystem lab source required");
            var raw=new System.Text.StringBuilder();
            // A hold command is one line, because later lines on stdin are lease replies; a plain
            // check reads to end of input. Both are limited to 512 KiB characters.
            if(hold){
                raw.Append(Line(512*1024));
            }else{
                int c;
                while((c=Console.In.Read())!=-1){if(raw.Length>=512*1024)throw new System.IO.InvalidDataException("Command too large");raw.Append((char)c);}
            }
            var command=Obj(Json.DeserializeObject(raw.ToString()));
            if(Text(command["kind"])!=(hold?"vss-generation-v1":"vss-check-v1"))throw new System.IO.InvalidDataException("Unsupported command");
            foreach(string key in new[]{"check_id","job_id","device_id","installation_id"}) {
                Guid parsed;
                // Re-serializing the parsed Guid must give back the same text, so only lowercase
                // hyphenated IDs pass.
                if(!Guid.TryParseExact(Text(command[key]),"D",out parsed)||parsed.ToString()!=Text(command[key]))throw new System.IO.InvalidDataException("Invalid binding ID");
            }
            Deadline(command);
            string recipe=Text(Obj(command["recipe"])["recipe"]);
            bool allocated=recipe=="bios-mbr512-ntfs-allocated-v2";
            if(!allocated && recipe!="bios-mbr512-ntfs-v1")throw new System.IO.InvalidDataException("Unsupported snapshot recipe");
            var volumes = Arr(Obj(command["recipe"])["segments"]).Select(Obj).Where(s => Text(s["kind"]) == "snapshot_volume").ToArray();
            // Only segments of kind snapshot_volume are snapshotted, and there must be one to four
            // of them.
            if (volumes.Length < 1 || volumes.Length > 4) throw new System.IO.InvalidDataException("Unsupported snapshot set");
            foreach(var v in volumes) {
                string volume=Text(v["volume"]);
                // 49 characters is the 11-character \\?\Volume{ prefix, a 36-character GUID and
                // the closing }\ pair; the GUID slice is parsed only to validate it.
                if(volume.Length!=49 || !volume.StartsWith("\\\\?\\Volume{") || !volume.EndsWith("}\\"))
                    throw new System.IO.InvalidDataException("Invalid snapshot volume");
                Guid.Parse(volume.Substring(11,36));
                long length=long.Parse(Text(v["length_bytes"]));
                // A length of at least 65536 bytes and a multiple of 512 makes the 64 KiB prefix
                // read and the final 512-byte backup boot read valid.
                if(length<65536 || length%512!=0)
                    throw new System.IO.InvalidDataException("Invalid volume length");
            }
            VssProbe.InitializeComSecurity();
            bool holdScan=hold&&command.ContainsKey("source_scan")&&command["source_scan"] is bool && (bool)command["source_scan"];
            // Timer lengths in milliseconds are Window × 1000 + 30000 for a scanning hold (e.g.
            // 1800 s gives 1,830,000), 930000 for other holds and 240000 for plain checks. On
            // expiry the process exits with code 124 even while blocked.
            using(var watchdog=new System.Threading.Timer(_ => Environment.Exit(124),null,holdScan?Window(command)*1000+30000:(hold?930000:240000),System.Threading.Timeout.Infinite)){
            var expected = Obj(command["expected_topology"]);
            result["topology_before"] = Observe(expected);
            // Recovery requires a valid previous generation ID and no shadow copies present on the
            // machine.
            bool recover=hold&&command.ContainsKey("recover_previous_generation_id");
            if(recover){System.Guid.ParseExact(Text(command["recover_previous_generation_id"]),"D");if(Shadows().Count!=0)throw new System.IO.InvalidDataException("Recovery requires no existing snapshots");}
            else Shadows();
            bool transactionComplete=false;
            using(IVssBackupComponents backup=VssFactoryProvider.Default.GetVssFactory().CreateVssBackupComponents()){
                try{
                // Sets up a copy-type VSS backup session and gathers writer metadata before any
                // snapshot exists; every required writer name must appear.
                backup.InitializeForBackup(null);
                backup.SetContext(VssSnapshotContext.Backup);
                backup.SetBackupState(false, true, VssBackupType.Copy, false);
                backup.GatherWriterMetadata();
                foreach (object required in Arr(command["required_writers"])) {
                    if (!backup.WriterMetadata.Any(w => w.WriterName == Text(required))) throw new System.InvalidOperationException("Required VSS writer missing");
                }
                result["writers_before"]=VssProbe.Writers(backup,!recover);
                result["recover_previous_generation_id"]=recover?command["recover_previous_generation_id"]:null;
                if(recover){
                    // For recovery, every writer must be in a Stable or WaitingForBackupComplete
                    // state before a new set is started.
                    foreach(object w in Arr(Json.DeserializeObject(Json.Serialize(result["writers_before"])))){
                        if(Text(Obj(w)["state"])!="Stable" && Text(Obj(w)["state"])!="WaitingForBackupComplete")throw new System.IO.InvalidDataException("Unsupported writer recovery state");
                    }
                }
                // The deadline is checked again right before the set is started and again before
                // DoSnapshotSet, so an expired command creates no snapshot.
                Deadline(command);
                Guid setId=backup.StartSnapshotSet();result["snapshot_set_id"]=setId.ToString();
                foreach(var v in volumes)
                    owned.Add(backup.AddToSnapshotSet(Text(v["volume"])));
                    backup.PrepareForBackup();
                    VssProbe.Writers(backup,false);
                    Deadline(command);
                    backup.DoSnapshotSet();
                    VssProbe.Writers(backup,false);
                    var snapshots=new System.Collections.Generic.List<object>();
                    var maps=new System.Collections.Generic.Dictionary<string,DalvaLio.NtfsAllocationMap>();
                    var maps_paths=new System.Collections.Generic.Dictionary<string,string>();
                    for(int i=0;i<owned.Count;i++){
                        VssSnapshotProperties p=backup.GetSnapshotProperties(owned[i]);
                        var segment=volumes[i];
                        long expectedLength=long.Parse(Text(segment["length_bytes"]));
                        if(p.SnapshotSetId!=setId || p.OriginalVolumeName!=Text(segment["volume"]))
                            throw new System.IO.InvalidDataException("Snapshot binding mismatch");
                        // Reads the first 64 KiB and the final 512 bytes of the expected volume
                        // length from the snapshot device.
                        byte[] prefix=VssProbe.ReadNative(p.SnapshotDeviceObject,65536,0L,true);
                        byte[] suffix=VssProbe.ReadNative(p.SnapshotDeviceObject,512,expectedLength-512,true);
                        if(prefix.Length!=65536 || suffix.Length!=512) throw new System.IO.EndOfStreamException("Short snapshot read");
                        var boot=new byte[512];Array.Copy(prefix,boot,512);
                        // Both the first sector and the last 512 bytes must hash to the same
                        // expected boot_sector_sha256 value.
                        if(Hash(boot)!=Text(segment["boot_sector_sha256"]) || Hash(suffix)!=Text(segment["boot_sector_sha256"]))
                            throw new System.IO.InvalidDataException("Snapshot boot geometry changed");
                        var snapshot=new System.Collections.Generic.Dictionary<string, object>{
                            {"id",owned[i].ToString()},{"set_id",setId.ToString()},
                            {"volume",Text(segment["volume"])},{"length_bytes",Text(segment["length_bytes"])},
                            {"boot_sector_sha256",Hash(boot)},{"backup_boot_sha256",Hash(suffix)},
                            {"prefix_bytes",prefix.Length},{"prefix_sha256",Hash(prefix)}};
                        if(allocated){
                            int bytesPerCluster=Convert.ToInt32(segment["ntfs_cluster_bytes"]);
                            long totalClusters=long.Parse(Text(segment["ntfs_cluster_count"]));
                            // Cluster size is the 16-bit bytes-per-sector value at boot offset 11
                            // times the sectors-per-cluster byte at offset 13 (e.g. 512 × 8 =
                            // 4096). The cluster count excludes the final 512 bytes, e.g.
                            // (1,073,741,824 − 512) / 4096 = 262,143 after integer division.
                            if(bytesPerCluster!=BitConverter.ToUInt16(boot,11)*boot[13] ||
                               totalClusters!=(expectedLength-512)/bytesPerCluster)
                                throw new System.IO.InvalidDataException("Snapshot allocation geometry mismatch");
                            var map=NtfsSnapshotMap.Capture(p.SnapshotDeviceObject,expectedLength,
                                bytesPerCluster,totalClusters,() => Deadline(command));
                            maps.Add(p.OriginalVolumeName,map);
                            maps_paths.Add(p.OriginalVolumeName,p.SnapshotDeviceObject);
                            snapshot["allocation"]=new{
                                recipe="ntfs-bitmap-zero-free-v1",
                                sha256=map.Sha256,cluster_count=Text(map.Clusters),cluster_bytes=map.ClusterBytes};
                        }
                        snapshots.Add(snapshot);
                    }
                    result["snapshots"]=snapshots;
                    // Observe throws on any topology difference, so reaching the next line means
                    // the before and after topology both matched.
                    result["topology_after"] = Observe(expected);
                    result["topology_matches"] = true;
                    // After a hold ends, topology is observed again so the result reflects the
                    // state at release.
                    if(hold){result["errors"]=errors;Hold(command,result,backup,owned,maps,maps_paths);result["topology_after"]=Observe(expected);}
                    // Allocation maps are recaptured and compared once more, with the command
                    // deadline as the stop check, before BackupComplete; maps is empty for the
                    // non-allocated recipe.
                    VerifyMaps(maps,maps_paths,()=>{Deadline(command);});
                    if(allocated)result["allocation_revalidated"]=true;
                    backup.BackupComplete();transactionComplete=true;
                    result["backup_complete"]=true;
                    result["writers_completed"] = VssProbe.Writers(backup,true);
                    result["writer_cleanup_verified"] = true;
                    } finally {
                        // On any failure before BackupComplete, the backup is aborted. Writer
                        // cleanup counts as verified only if writers are reported, no name
                        // repeats, each is Stable with failure Success, and every required writer
                        // appears.
                        if(!transactionComplete){
                            result["writer_cleanup_verified"]=SnapshotTermination.AbortAndVerify(
                                () => backup.AbortBackup(), () => {
                                    object r=VssProbe.Writers(backup,false);result["writers_aborted"]=r;
                                    object[] ws=Arr(Json.DeserializeObject(Json.Serialize(r)));
                                    if(ws.Length==0)return false;
                                    var seen=new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                                    foreach(object x in ws){var w=Obj(x);
                                        if(!seen.Add(Text(w["name"]))||Text(w["state"])!="Stable"||Text(w["failure"])!="Success")return false;}
                                    foreach(object x in Arr(command["required_writers"]))
                                        if(!seen.Contains(Text(x)))return false;
                                    return true;
                                },errors);
                        }
                    }
                }
            } // watchdog
        }
        catch (Exception ex) { errors.Add(ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            try
            {
                // Polls WMI up to ten times, 500 ms apart, until none of the owned snapshot IDs
                // remain; with no owned IDs it succeeds on the first pass.
                for (int attempt=0; attempt<10;attempt++) {
                    var remaining=Shadows();
                    if(!owned.Any(id => remaining.Contains(id.ToString()))) {result["cleanup_verified"]=true;break;}
                    Thread.Sleep(500);
                }
                if(!(bool)result["cleanup_verified"])errors.Add("OWNED_SNAPSHOTS_REMAIN");
            }
            catch (Exception) { errors.Add("CLEANUP_CHECK_FAILED"); }
        }
        result["errors"] = errors;
        // Hold mode wraps the facts in a closed message to end the line protocol; a plain check
        // prints the bare result. The exit code is 0 only when no errors were recorded.
        Console.WriteLine(Json.Serialize(hold?(object)new{kind="closed",facts=result}:result));
        return errors.Count == 0 ? 0 : 1;
    }
    /// <summary>
    /// Keeps the last chunk sent so a failure report can say which read completed last.
    /// </summary>
    internal sealed class SourceResponseDiagnostic
    {
        private byte[] lastPayload;
        private long lastOffset;
        private string lastRequest;
        internal void Send(System.IO.TextWriter header,System.IO.Stream payload,Guid request,long offset,byte[] bytes)
        {
            // The JSON header line is flushed before the raw bytes, so the reader knows how many
            // bytes follow on the same stdout stream.
            header.WriteLine(PortalVssCheck.Json.Serialize(new{kind="source-data-binary",request_id=request.ToString(),offset=offset,length=bytes.Length}));
            header.Flush();payload.Write(bytes,0,bytes.Length);payload.Flush();
            lastPayload=bytes;lastOffset=offset;lastRequest=request.ToString();
        }
        internal void RecordFailure(System.Collections.Generic.Dictionary<string,object> result,string diskId,
            DalvaLio.CanonicalDiskReader reader)
        {
            // Does nothing if no read was ever sent. Any error while describing the chunk becomes
            // the diagnostic-unavailable flag instead of a new exception.
            if(lastPayload==null||reader==null)return;
            try{result["last_completed_source_read"]=new{schema=1,request_id=lastRequest,
                disk_id=diskId,offset_bytes=lastOffset.ToString(CultureInfo.InvariantCulture),
                length=lastPayload.Length,sha256=Hash(lastPayload),
                segments=reader.DescribeChunk(lastOffset),
                scope="last-completed-private-pipe-read",allocation_revalidated=false,
                target_verified=false};}catch{result["source_read_diagnostic_unavailable"]=true;}
        }
    }
}
