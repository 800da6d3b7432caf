using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
namespace DalvaLio.Lab{public static class DiskProbe{
 [DllImport("kernel32.dll",EntryPoint="CreateFile",CharSet=CharSet.Unicode,SetLastError=true)] static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
 [DllImport("kernel32.dll",SetLastError=true)] static extern bool DeviceIoControl(SafeFileHandle handle,uint code,byte[] input,int inputLength,byte[] output,int outputLength,out int returned,IntPtr overlapped);
 /// <summary>
 /// Starts at 64 KiB, which holds a 128-entry GPT layout, and doubles while Windows answers 122 or
 /// 234, up to 16 MiB. Only the bytes returned are kept.
 /// </summary>
 public static byte[] Query(SafeFileHandle handle,uint code,byte[] input){for(int size=65536;;size*=2){var output=new byte[size];int returned;if(DeviceIoControl(handle,code,input,input==null?0:input.Length,output,size,out returned,IntPtr.Zero)){Array.Resize(ref output,returned);return output;}int error=Marshal.GetLastWin32Error();if((error!=122&&error!=234)||size>=16<<20)throw new Win32Exception(error);}}
 /// <summary>
 /// DISK_GEOMETRY_EX: BytesPerSector is the uint at 20 and DiskSize the long at 24.
 /// </summary>
 public static Dictionary<string,object> ParseGeometry(byte[] bytes){if(bytes==null||bytes.Length<32)throw new InvalidDataException("Truncated disk geometry");long size=BitConverter.ToInt64(bytes,24);uint bps=BitConverter.ToUInt32(bytes,20);if(size<=0||bps==0)throw new InvalidDataException("Invalid disk geometry");return new Dictionary<string,object>{{"size_bytes",VolumeProbe.Number(size)},{"logical_sector_bytes",bps}};}
 /// <summary>
 /// DRIVE_LAYOUT_INFORMATION_EX: style and count, the MBR signature at 8, then 144-byte entries
 /// from 48. Entries of length 0 are unused. Only an MBR disk has an identity candidate, the
 /// signature as eight lowercase hex digits, e.g. "mbr:0a1b2c3d".
 /// </summary>
 public static Dictionary<string,object> ParseLayout(byte[] bytes){if(bytes==null||bytes.Length<48)throw new InvalidDataException("Truncated drive layout header");uint style=BitConverter.ToUInt32(bytes,0),count=BitConverter.ToUInt32(bytes,4);if(style>2)throw new InvalidDataException("Unknown partition style");if(count>4096||48UL+144UL*count>(ulong)bytes.Length)throw new InvalidDataException("Invalid partition count/length");var partitions=new List<Dictionary<string,object>>();for(int i=0;i<count;i++){int at=48+i*144;long offset=BitConverter.ToInt64(bytes,at+8),length=BitConverter.ToInt64(bytes,at+16);if(length==0)continue;if(offset<0||length<0||offset>long.MaxValue-length)throw new InvalidDataException("Invalid partition geometry");var partition=new Dictionary<string,object>{{"offset_bytes",VolumeProbe.Number(offset)},{"length_bytes",VolumeProbe.Number(length)},{"partition_number",BitConverter.ToUInt32(bytes,at+24)}};if(style==0)partition["mbr_type"]=bytes[at+32].ToString("X2");partitions.Add(partition);}
  return new Dictionary<string,object>{{"partition_style",new[]{"MBR","GPT","RAW"}[style]},{"partitions",partitions},{"identity_candidate",style==0?"mbr:"+BitConverter.ToUInt32(bytes,8).ToString("x8",CultureInfo.InvariantCulture):null}};}
 /// <summary>
 /// STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR: BytesPerPhysicalSector is the uint at 20.
 /// </summary>
 public static uint ParseAlignment(byte[] bytes){if(bytes==null||bytes.Length<24)throw new InvalidDataException("Truncated storage alignment");return BitConverter.ToUInt32(bytes,20);}
 /// <summary>
 /// NTFS_EXTENDED_VOLUME_DATA follows the 96-byte volume data. Its ByteCount at 96 must reach
 /// BytesPerPhysicalSector at 104, which Windows before 8 does not fill.
 /// </summary>
 public static uint ParseNtfsPhysical(byte[] bytes){if(bytes==null||bytes.Length<108||BitConverter.ToUInt32(bytes,96)<12)throw new InvalidDataException("NTFS physical sector field unavailable");return BitConverter.ToUInt32(bytes,104);}
 /// <summary>
 /// Older Windows, such as a 2008 R2 guest, answers the alignment query with error 50 or 1, so the
 /// size is read from the NTFS data of the first partition that read() answers for. Failing that,
 /// the size is 0 and the disk is blocked.
 /// </summary>
 public static void Fallback(Dictionary<string,object> record,int error,Func<uint,byte[]> read){record["alignment_fallback_reason"]="disk-storage-access-alignment-win32-"+error.ToString(CultureInfo.InvariantCulture);try{byte[] ntfs=null;foreach(var p in (List<Dictionary<string,object>>)record["partitions"]){try{ntfs=read((uint)p["partition_number"]);break;}catch(Win32Exception){}}record["physical_sector_bytes"]=ParseNtfsPhysical(ntfs);}catch(Exception ex){record["physical_sector_bytes"]=0u;record["alignment_error"]=ex.GetType().Name+": "+ex.Message;((List<string>)record["blockers"]).Add("Unknown physical sector size");}}
 static byte[] Read(string path,uint code,byte[] input){using(var handle=CreateFile(path,0x80000000,3,IntPtr.Zero,3,0,IntPtr.Zero)){if(handle.IsInvalid)throw new Win32Exception(Marshal.GetLastWin32Error());return Query(handle,code,input);}}
 /// <summary>
 /// A read-only look at one physical disk. A failure part-way is recorded under "error", and what
 /// was read before it stays.
 /// </summary>
 public static Dictionary<string,object> Inspect(uint index){var record=new Dictionary<string,object>{{"discovery_index",index},{"blockers",new List<string>()}};string disk=@"\\.\PhysicalDrive"+index;
  // The alignment query is STORAGE_PROPERTY_QUERY with StorageAccessAlignmentProperty (6) and
  // PropertyStandardQuery (0).
  try{foreach(var pair in ParseGeometry(Read(disk,0x000700A0,null)))record[pair.Key]=pair.Value; foreach(var pair in ParseLayout(Read(disk,0x00070050,null)))record[pair.Key]=pair.Value; var query=new byte[12];query[0]=6; try{record["physical_sector_bytes"]=ParseAlignment(Read(disk,0x002D1400,query));}catch(Win32Exception ex)when(ex.NativeErrorCode==50||ex.NativeErrorCode==1){Fallback(record,ex.NativeErrorCode,number=>Read(@"\\?\GLOBALROOT\Device\Harddisk"+index+@"\Partition"+number,0x00090064,null));} }catch(Exception ex){record["error"]=ex.GetType().Name+": "+ex.Message;} return record;}
}}
