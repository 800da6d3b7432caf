/*
 * Collects a read-only description of each local fixed volume and prints it as JSON. InspectAll
 * enumerates volumes through WMI and passes each row to Inspect. Inspect parses the volume's
 * extent and NTFS buffers with ParseExtents and ParseNtfs, reads sector bytes from the physical
 * drive through ReadHeader, and checks that unpartitioned gaps are zero. A failure inside one
 * volume is stored in that volume's record. Main chooses between an inspection run and SelfTest.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
namespace DalvaLio.Lab{public static class VolumeProbe{
 /// <summary>
 /// Returns a SafeFileHandle, and after a failed open the Win32 error code can still be read
 /// through Marshal.GetLastWin32Error.
 /// </summary>
 [DllImport("kernel32.dll",EntryPoint="CreateFile",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 /// <summary>
 /// The invariant culture keeps record strings the same on every locale, and Inspect parses them
 /// back with the same culture.
 /// </summary>
 internal static string Number(long value){return value.ToString(CultureInfo.InvariantCulture);}
 /// <summary>
 /// The buffer holds the count in its first four bytes, then 24-byte records with the disk number
 /// at +0, the offset at +8 and the length at +16. The count must be 1 to 4096 and must fit the
 /// buffer: a count of 2 needs 8+48=56 bytes. Each extent needs a non-negative offset, a positive
 /// length and an end that stays within long range.
 /// </summary>
 public static List<Dictionary<string,object>> ParseExtents(byte[] bytes){ if(bytes==null||bytes.Length<8)throw new InvalidDataException("Truncated volume extent header"); uint count=BitConverter.ToUInt32(bytes,0); if(count==0||count>4096||8UL+24UL*count>(ulong)bytes.Length)throw new InvalidDataException("Invalid extent count/length"); var result=new List<Dictionary<string,object>>(); for(int i=0;i<count;i++){int at=8+i*24;long offset=BitConverter.ToInt64(bytes,at+8),size=BitConverter.ToInt64(bytes,at+16);if(offset<0||size<=0||offset>long.MaxValue-size)throw new InvalidDataException("Invalid extent geometry");result.Add(new Dictionary<string,object>{{"disk_number",BitConverter.ToUInt32(bytes,at)},{"offset_bytes",Number(offset)},{"length_bytes",Number(size)}});}return result;}
 /// <summary>
 /// Sector size must be 512 or 4096, and cluster size must be a whole multiple of it. The sector
 /// count is bounded so the byte total cannot overflow: 204799 sectors of 512 bytes give 104857088.
 /// </summary>
 public static Dictionary<string,object> ParseNtfs(byte[] bytes){if(bytes==null||bytes.Length<96)throw new InvalidDataException("Truncated NTFS geometry"); long sectors=BitConverter.ToInt64(bytes,8),clusters=BitConverter.ToInt64(bytes,16); uint bps=BitConverter.ToUInt32(bytes,40),bpc=BitConverter.ToUInt32(bytes,44); if(sectors<=0||clusters<=0||(bps!=512&&bps!=4096)||bpc<bps||bpc%bps!=0||sectors>long.MaxValue/bps)throw new InvalidDataException("Invalid NTFS geometry"); return new Dictionary<string,object>{{"serial",BitConverter.ToUInt64(bytes,0).ToString("x16")},{"sector_count",Number(sectors)},{"total_clusters",Number(clusters)},{"bytes_per_sector",bps},{"bytes_per_cluster",bpc},{"sector_bytes",Number(sectors*bps)}};}
 /// <summary>
 /// Opens the path again on each call and loops until exactly count bytes arrive, since one Read
 /// may return fewer. Reaching the end of the stream first throws EndOfStreamException.
 /// </summary>
 static byte[] ReadHeader(string path,long offset,int count){using(var handle=CreateFile(path,0x80000000,3,IntPtr.Zero,3,0,IntPtr.Zero)){if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());using(var stream=new FileStream(handle,FileAccess.Read)){stream.Seek(offset,SeekOrigin.Begin);var result=new byte[count];int total=0;while(total<count){int n=stream.Read(result,total,count-total);if(n==0)throw new EndOfStreamException();total+=n;}return result;}}}
 /// <summary>
 /// Keys are added step by step, so a record that fails partway keeps what was gathered before the
 /// failure plus an error entry.
 /// </summary>
 static Dictionary<string,object> Inspect(ManagementObject row){ string id=Convert.ToString(row["DeviceID"],CultureInfo.InvariantCulture);var record=new Dictionary<string,object>{{"volume",id},{"filesystem",row["FileSystem"]},{"drive_letter",row["DriveLetter"]},{"boot_volume",row["BootVolume"]},{"system_volume",row["SystemVolume"]},{"migration_ready",false}};
  // The volume must map to one extent on an MBR disk with 512-byte sectors. Gaps come from walking
  // the partitions sorted by offset, starting at byte 512: a first partition at 1048576 leaves a
  // 1048064-byte gap, and space after the last partition forms a final gap. Overlapping partitions
  // throw. Gaps are read in chunks of up to 1 MiB under a 64 MiB total budget, and OR-ing the
  // bytes yields zero only if all of them are zero.
  try{ if(!id.StartsWith(@"\\?\Volume{")||!id.EndsWith(@"}\"))throw new InvalidDataException("Invalid volume locator"); using(var volume=CreateFile(id.TrimEnd('\\'),0x80000000,3,IntPtr.Zero,3,0,IntPtr.Zero)){ if(volume.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error()); var extents=ParseExtents(DiskProbe.Query(volume,0x00560000,null)); record["extents"]=extents; record["ntfs"]=ParseNtfs(DiskProbe.Query(volume,0x00090064,null)); if(extents.Count!=1)throw new InvalidDataException("Spanned/striped volume is outside the BIOS recipe"); string disk=@"\\.\PhysicalDrive"+extents[0]["disk_number"]; var boot=ReadHeader(disk,long.Parse((string)extents[0]["offset_bytes"],CultureInfo.InvariantCulture),4096); record["physical_boot_sector_base64"]=Convert.ToBase64String(boot,0,512); record["physical_boot_oem"]=System.Text.Encoding.ASCII.GetString(boot,3,8); record["physical_boot_signature"]=boot[510]==0x55&&boot[511]==0xAA; record["physical_boot_sector_bytes"]=BitConverter.ToUInt16(boot,11); record["physical_boot_hidden_sectors"]=BitConverter.ToUInt32(boot,28).ToString(CultureInfo.InvariantCulture); record["physical_boot_total_sectors"]=BitConverter.ToUInt64(boot,40).ToString(CultureInfo.InvariantCulture); record["physical_boot_serial"]=BitConverter.ToUInt64(boot,72).ToString("x16"); record["physical_mbr_base64"]=Convert.ToBase64String(ReadHeader(disk,0,4096),0,512); var disk0=DiskProbe.Inspect((uint)extents[0]["disk_number"]); if((string)disk0["partition_style"]!="MBR"||(uint)disk0["logical_sector_bytes"]!=512)throw new InvalidDataException("Gap scan supports only the initial MBR/512 recipe"); var partitions=(List<Dictionary<string,object>>)disk0["partitions"]; partitions.Sort((a,b)=>long.Parse((string)a["offset_bytes"]).CompareTo(long.Parse((string)b["offset_bytes"]))); long cursor=512,diskSize=long.Parse((string)disk0["size_bytes"],CultureInfo.InvariantCulture),scan=0; var gaps=new List<Dictionary<string,object>>(); foreach(var p in partitions){long o=long.Parse((string)p["offset_bytes"],CultureInfo.InvariantCulture),l=long.Parse((string)p["length_bytes"],CultureInfo.InvariantCulture); if(o<cursor)throw new InvalidDataException("Overlapping MBR extents"); if(o>cursor)gaps.Add(new Dictionary<string,object>{{"offset_bytes",Number(cursor)},{"length_bytes",Number(o-cursor)}}); cursor=checked(o+l);} if(cursor<diskSize)gaps.Add(new Dictionary<string,object>{{"offset_bytes",Number(cursor)},{"length_bytes",Number(diskSize-cursor)}}); foreach(var gap in gaps){long off=long.Parse((string)gap["offset_bytes"],CultureInfo.InvariantCulture),len=long.Parse((string)gap["length_bytes"],CultureInfo.InvariantCulture);scan=checked(scan+len);if(scan>64L*1024*1024)throw new InvalidDataException("Lab gap scan exceeds 64 MiB budget");bool zero=true;for(long done=0;done<len;){int size=(int)Math.Min(1048576L,len-done),difference=0;byte[] chunk=ReadHeader(disk,off+done,size);for(int i=0;i<size;i++)difference|=chunk[i];if(difference!=0)zero=false;done+=size;}gap["all_zero"]=zero;} record["physical_gap_checks"]=gaps; } }catch(Exception ex){record["error"]=ex.GetType().Name+": "+ex.Message;} return record;}
 /// <summary>
 /// Counts of 0, 2 (which needs 56 bytes of a 32-byte buffer) and uint.MaxValue must be rejected,
 /// as must a length of long.MaxValue after a 1048576 offset. Any mismatch throws, which Main turns
 /// into exit code 1.
 /// </summary>
 static void SelfTest(){var one=new byte[32];BitConverter.GetBytes((uint)1).CopyTo(one,0);BitConverter.GetBytes((uint)7).CopyTo(one,8);BitConverter.GetBytes(1048576L).CopyTo(one,16);BitConverter.GetBytes(2097152L).CopyTo(one,24);var p=ParseExtents(one);if((uint)p[0]["disk_number"]!=7||(string)p[0]["length_bytes"]!="2097152")throw new Exception("Extent parser mismatch");foreach(uint bad in new uint[]{0,2,uint.MaxValue}){BitConverter.GetBytes(bad).CopyTo(one,0);bool rejected=false;try{ParseExtents(one);}catch(InvalidDataException){rejected=true;}if(!rejected)throw new Exception("Invalid extent count accepted");}BitConverter.GetBytes((uint)1).CopyTo(one,0);BitConverter.GetBytes(long.MaxValue).CopyTo(one,24);{bool rejected=false;try{ParseExtents(one);}catch(InvalidDataException){rejected=true;}if(!rejected)throw new Exception("Overflow accepted");var ntfs=new byte[96];BitConverter.GetBytes(204799L).CopyTo(ntfs,8);BitConverter.GetBytes(25599L).CopyTo(ntfs,16);BitConverter.GetBytes((uint)512).CopyTo(ntfs,40);BitConverter.GetBytes((uint)4096).CopyTo(ntfs,44);var n=ParseNtfs(ntfs);if((string)n["sector_bytes"]!="104857088")throw new Exception("NTFS length mismatch");Console.WriteLine("PASS: volume extent ABI, count/truncation/overflow rejection and NTFS sector geometry");}}
 /// <summary>
 /// More than 256 volumes aborts the whole run rather than a single record. Sorting by volume path
 /// with ordinal comparison keeps the output order stable between runs.
 /// </summary>
 public static List<Dictionary<string,object>> InspectAll(){var result=new List<Dictionary<string,object>>();using(var searcher=new ManagementObjectSearcher("SELECT DeviceID,FileSystem,DriveLetter,BootVolume,SystemVolume FROM Win32_Volume WHERE DriveType=3")){searcher.Options.Timeout=TimeSpan.FromSeconds(20);using(var rows=searcher.Get())foreach(ManagementObject row in rows){using(row){if(result.Count>=256)throw new InvalidDataException("Too many volumes for image preflight");result.Add(Inspect(row));}}}result.Sort((a,b)=>string.CompareOrdinal((string)a["volume"],(string)b["volume"]));return result;}
 /// <summary>
 /// --self-test skips the host check, while --inspect runs only on one fixed machine name, and any
 /// other arguments throw. Any exception that reaches Main goes to standard error with exit code 1.
 /// </summary>
 public static int Main(string[] args){try{if(args.Length==1&&args[0]=="--self-test"){SelfTest();return 0;}if(args.Length!=1||args[0]!="--inspect"||Environment.MachineName!="WIN-EXAMPLE01")throw new ArgumentException("Only --inspect on the disposable Windows guest");var volumes=InspectAll();Console.WriteLine(new JavaScriptSerializer().Serialize(new{schema_version=1,prototype="read-only-volume-preflight",observed_at=DateTime.UtcNow.ToString("o"),hostname=Environment.MachineName,volumes=volumes,migration_ready=false}));return 0;}catch(Exception ex){Console.Error.WriteLine(ex.ToString());return 1;}}
}}
