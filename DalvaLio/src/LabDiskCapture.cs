/*
 * Streams a byte-for-byte image of one disk to a local receiver over a named pipe. The image is
 * built from the first 512 bytes of PhysicalDrive0, zero padding, and two VSS snapshot devices,
 * and is hashed as it is sent. Observe records disk and volume metadata, and Same compares a fresh
 * observation with that baseline at the start and at the end of Capture. The receiver must
 * acknowledge the request header before any image data is sent, and confirm the image after the
 * trailing SHA-256 arrives. Any mismatch, timeout or rejection throws, and no result is returned.
 */
using System; using System.Collections.Generic; using System.ComponentModel; using System.IO; using System.IO.Pipes; using System.Management; using System.Runtime.InteropServices; using System.Security.AccessControl; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Web.Script.Serialization; using Alphaleonis.Win32.Vss; using DalvaLio.Lab; using Microsoft.Win32.SafeHandles;
static class LabDiskCapture {
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool DeviceIoControl(SafeFileHandle h,uint code,IntPtr input,int inSize,IntPtr output,int outSize,out int returned,IntPtr overlapped);
 /// <summary>
 /// Sorting by discovery_index keeps the disk list order stable, so two observations serialize to
 /// equal JSON when nothing changed. The sort requires each probe's discovery_index to be a boxed
 /// uint, or the cast throws.
 /// </summary>
 public static Dictionary<string,object> Observe(){List<Dictionary<string,object>> disks=new List<Dictionary<string,object>>();using(ManagementObjectSearcher s=new ManagementObjectSearcher("SELECT Index FROM Win32_DiskDrive"))using(ManagementObjectCollection all=s.Get())foreach(ManagementObject o in all)using(o)disks.Add(DiskProbe.Inspect(Convert.ToUInt32(o["Index"])));disks.Sort(delegate(Dictionary<string,object> x,Dictionary<string,object> y){return ((uint)x["discovery_index"]).CompareTo((uint)y["discovery_index"]);});return new Dictionary<string,object>(){{"disk_probe",new{schema_version=1,prototype="read-only-disk-preflight",hostname=Environment.MachineName,disks=disks}},{"volume_probe",new{schema_version=1,prototype="read-only-volume-preflight",hostname=Environment.MachineName,volumes=VolumeProbe.InspectAll()}}};}
 /// <summary>
 /// Compares JSON strings, so any change in field values or list order counts as a topology change.
 /// </summary>
 static void Same(Dictionary<string,object> before){if(Json.Serialize(before)!=Json.Serialize(Observe()))throw new IOException("Source topology/boot metadata changed during capture");}
 /// <summary>
 /// Hashes exactly the bytes it sends, then writes them in 16 KiB slices to match the pipe buffers.
 /// It then waits until the receiver has read them.
 /// </summary>
 static void Write(NamedPipeServerStream pipe,HashAlgorithm sha,byte[] data,int count){sha.TransformBlock(data,0,count,null,0);for(int o=0;o<count;o+=16384)pipe.Write(data,o,Math.Min(16384,count-o));pipe.WaitForPipeDrain();}
 /// <summary>
 /// Sends the padding in 1 MiB steps; a 1,048,064-byte run goes out as one write of that size.
 /// </summary>
 static void Zeros(NamedPipeServerStream p,HashAlgorithm s,long length){byte[] z=new byte[1048576];while(length>0){int n=(int)Math.Min(z.Length,length);Write(p,s,z,n);length-=n;}}
 /// <summary>
 /// Copies exactly length bytes from the device, looping on short reads and throwing if the device
 /// ends first. Progress is logged each time pos lands on a 1 GiB multiple, which the 1 MiB chunks
 /// reach exactly.
 /// </summary>
 static void Volume(NamedPipeServerStream p,HashAlgorithm s,string device,long length){using(SafeFileHandle h=CreateFile(device,0x80000000u,7,IntPtr.Zero,3,0,IntPtr.Zero)){if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());int n;if(!DeviceIoControl(h,0x00090083,IntPtr.Zero,0,IntPtr.Zero,0,out n,IntPtr.Zero))throw new Win32Exception(Marshal.GetLastWin32Error());using(FileStream input=new FileStream(h,FileAccess.Read,1,false)){byte[] b=new byte[1048576];long pos=0;while(pos<length){int count=(int)Math.Min(b.Length,length-pos),got=0;while(got<count){int r=input.Read(b,got,count-got);if(r==0)throw new EndOfStreamException("Snapshot ended early");got+=r;}Write(p,s,b,count);pos+=count;if(pos%1073741824L==0)Console.Error.WriteLine("VOLUME_BYTES "+pos+" / "+length);}}}}
 /// <summary>
 /// Call order matters: the topology check and snapshot check come first, then the handshake, then
 /// the MBR comparison, the payload, a final topology check, and the hash exchange.
 /// </summary>
 public static object Capture(Dictionary<string,object> before,List<VssSnapshotProperties> snapshots){
  // Requires two snapshots from the same set, for two specific volumes in a fixed order. The
  // payload below reads them in that order with fixed lengths.
  Same(before);if(snapshots.Count!=2||snapshots[0].SnapshotSetId!=snapshots[1].SnapshotSetId||snapshots[0].OriginalVolumeName!=@"\\?\Volume{44ec24dd-fe98-11e1-b35b-806e6f6e6963}\"||snapshots[1].OriginalVolumeName!=@"\\?\Volume{44ec24de-fe98-11e1-b35b-806e6f6e6963}\")throw new InvalidDataException("Unexpected lab snapshot set");
  // Protected ACL with inherited rules discarded, so only Administrators and LocalSystem get
  // access to the pipe.
  PipeSecurity security=new PipeSecurity();security.SetAccessRuleProtection(true,false);security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));
  // Framing is a 4-byte length in machine byte order followed by UTF-8 JSON. A reply byte other
  // than 1, including -1 at end of stream, aborts before any disk data is read.
  using(NamedPipeServerStream pipe=new NamedPipeServerStream("DalvaLio-Lab-Disk-Capture",PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,16384,16384,security)){IAsyncResult a=pipe.BeginWaitForConnection(null,null);if(!a.AsyncWaitHandle.WaitOne(30000))throw new TimeoutException("No full-disk lab receiver");pipe.EndWaitForConnection(a);a.AsyncWaitHandle.Close();byte[] request=Encoding.UTF8.GetBytes(Json.Serialize(new{schema_version=1,kind="lab-bios-disk",length_bytes="107374182400",observations=before,snapshots=new[]{new{volume=snapshots[0].OriginalVolumeName,id=snapshots[0].SnapshotId,set_id=snapshots[0].SnapshotSetId},new{volume=snapshots[1].OriginalVolumeName,id=snapshots[1].SnapshotId,set_id=snapshots[1].SnapshotSetId}}}));pipe.Write(BitConverter.GetBytes(request.Length),0,4);pipe.Write(request,0,request.Length);pipe.WaitForPipeDrain();if(pipe.ReadByte()!=1)throw new IOException("Receiver rejected fresh topology");byte[] physical;using(SafeFileHandle h=CreateFile(@"\\.\PhysicalDrive0",0x80000000u,3,IntPtr.Zero,3,0,IntPtr.Zero)){if(h.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());using(FileStream stream=new FileStream(h,FileAccess.Read,1,false)){physical=new byte[512];int done=0;while(done<512){int n=stream.Read(physical,done,512-done);if(n==0)throw new EndOfStreamException();done+=n;}}}
  // The layout adds up to the announced length: 512 + 1,048,064 = 1 MiB, plus 104,857,600, plus
  // 107,265,130,496, plus 3,145,728 gives 107,374,182,400 bytes. Same runs again before the hash
  // is sent, so a topology change during streaming fails the capture.
  List<Dictionary<string,object>> after=VolumeProbe.InspectAll();if(after.Count!=2||Convert.ToBase64String(physical)!=(string)after[0]["physical_mbr_base64"])throw new IOException("MBR changed before payload");using(SHA256 sha=SHA256.Create()){Write(pipe,sha,physical,512);Zeros(pipe,sha,1048064L);Volume(pipe,sha,snapshots[0].SnapshotDeviceObject,104857600L);Volume(pipe,sha,snapshots[1].SnapshotDeviceObject,107265130496L);Zeros(pipe,sha,3145728L);sha.TransformFinalBlock(new byte[0],0,0);Same(before);pipe.Write(sha.Hash,0,sha.Hash.Length);pipe.WaitForPipeDrain();if(pipe.ReadByte()!=1)throw new IOException("Receiver did not confirm full durable image readback");return new{bytes=107374182400L,sha256=BitConverter.ToString(sha.Hash).Replace("-","").ToLowerInvariant(),receiver_verified=true,topology_before_after_equal=true,snapshot_set_id=snapshots[0].SnapshotSetId};}}
 }
 /// <summary>
 /// Caps serialized JSON at 4 &lt;&lt; 20 = 4,194,304 characters; larger observations throw.
 /// </summary>
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=4<<20};
}
