/*
 * Plain data shapes for raw disk export. A request names a destination and the selected disks, and
 * LocalDisk holds what is gathered for one local disk, including its MBR bytes, a recipe and
 * per-volume dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace SoldaTia.Export {
	public sealed class DiskSelection {public uint index;public string identity;public string size;}
	public sealed class ExportRequest {public string destination;public DiskSelection[] disks;}
	internal sealed class LocalDisk {
		public uint Index;public string Identity;public string Topology;public long Length;public long PhysicalSector;
		public byte[] Mbr;
		public Dictionary<string,object> Recipe;
		public List<Dictionary<string,object>> Volumes=new List<Dictionary<string,object>>();
	}
}
