/*
 * A named global mutex serializes disk work between processes, and a marker file in a directory
 * limited to Local System and Administrators records that an operation is under way. TryAcquire
 * takes the mutex without waiting, refuses to start while an earlier marker remains, and writes a
 * new marker. Dispose deletes the marker unless RequireRecovery was called and not undone by
 * ConfirmCleanup, and then releases the mutex. Separately, the agent announces itself with a
 * per-process named event, and AgentCooperates checks that the running service's current process
 * holds that event, owned by Local System and signaled.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Management;

namespace SoldaTia {
	/// <summary>
	/// Cross-technology ownership of physical disks.  Any Local System process
	/// claims the gate before touching the disk and recovery markers out of band.
	/// </summary>
	public sealed class DiskOperationLease : IDisposable {
		const string GateName=@"Global\SoldaTia.DiskOperation.v1";
		const string PresencePrefix=@"Global\SoldaTia.DiskCoordination.v1.";
		static SecurityIdentifier SystemSid{get{return new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);}}
		static SecurityIdentifier AdminSid{get{return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);}}

		/// <summary>
		/// Walks from the path up to its root and rejects any existing level that is a reparse
		/// point, so a junction or symlink cannot redirect the marker elsewhere.
		/// </summary>
		static void NoLink(string path){
			for(var current=new DirectoryInfo(path);current!=null;current=current.Parent)
				if(current.Exists&&(current.Attributes&FileAttributes.ReparsePoint)!=0)
					throw new IOException("DISK_COORDINATION_PATH_REDIRECTED");
		}
		static void SecureDirectory(string path){
			// The new ACL blocks inheritance and grants only Local System and Administrators; it
			// is applied only when the directory is created here.
			NoLink(path);var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);
			foreach(var sid in new[]{SystemSid,AdminSid})
				security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
			if(!Directory.Exists(path))Directory.CreateDirectory(path,security);
			// Checked again after creation, in case a link appeared between the first check and
			// the create.
			NoLink(path);
			// An existing directory keeps its own ACL, so its effective rules, inherited ones
			// included, are scanned, and any Allow entry for another account fails the call.
			foreach(FileSystemAccessRule rule in Directory.GetAccessControl(path).GetAccessRules(true,true,typeof(SecurityIdentifier)))
				if(rule.AccessControlType==AccessControlType.Allow&&!rule.IdentityReference.Equals(SystemSid)&&!rule.IdentityReference.Equals(AdminSid))
					throw new IOException("DISK_COORDINATION_PATH_NOT_PRIVATE");
		}

		static readonly string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SoldaTia","DiskCoordination");
		Mutex gate;
		string marker;
		bool owned;
		bool recoveryRequired;

		public static DiskOperationLease TryAcquire(string purpose){
			return TryAcquireAt(Root,GateName,purpose,true);
		}

		internal static DiskOperationLease TryAcquireAt(string root,string name,string purpose,bool secure){
			var lease=new DiskOperationLease();
			try{
				bool created;var acl=new MutexSecurity();
				foreach(var sid in new[]{SystemSid,AdminSid})
					acl.AddAccessRule(new MutexAccessRule(sid,MutexRights.FullControl,AccessControlType.Allow));
				lease.gate=secure?new Mutex(false,name,out created,acl):new Mutex(false,name);
				// WaitOne(0) never blocks. A mutex abandoned by a crashed holder still counts as
				// owned, and that holder's leftover marker then forces recovery.
				try{lease.owned=lease.gate.WaitOne(0);}
				catch(AbandonedMutexException){lease.owned=true;}
				// A null result means another process holds the gate; this is not an error.
				if(!lease.owned){lease.gate.Dispose();return null;}
				if(secure)SecureDirectory(root);else Directory.CreateDirectory(root);
				string path=Path.Combine(root,"operation.pending");
				// A marker left by an earlier pass that required recovery bars every new lease
				// until someone removes it.
				if(File.Exists(path)||Directory.Exists(path))throw new IOException("DISK_COORDINATION_RECOVERY_REQUIRED");
				// CreateNew fails if the file appears in the meantime. Once marker is set, the
				// catch releases without deleting, so a partly written marker stays and bars later
				// leases.
				using(var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read)){
					lease.marker=path;
					byte[] data=Encoding.UTF8.GetBytes("soldatia-disk-operation-v1\n"+purpose+"\n"+Process.GetCurrentProcess().Id+"\n"+DateTime.UtcNow.ToString("o")+"\n");
					// Flush(true) forces the marker to disk so it survives a crash.
					stream.Write(data,0,data.Length);stream.Flush(true);
				}
				return lease;
			}catch{lease.Release(false);throw;}
		}

		/// <summary>Clear only an intentionally presented marker; recovery keeps barriers.</summary>
		void Release(bool clean){
			try{
				// The marker is deleted before the mutex is released, so the next holder never
				// sees this pass's marker. The finally block releases the mutex even if the delete
				// throws.
				if(clean&&marker!=null)File.Delete(marker);
			}finally{
				if(gate!=null){
					try{if(owned)gate.ReleaseMutex();}
					finally{gate.Dispose();gate=null;owned=false;}
				}
			}
		}

		/// <summary>A fail-closed disk pass stays globally barred until recovery.</summary>
		public void RequireRecovery(){recoveryRequired=true;}
		/// <summary>Confirm cleanup and remove the lifetime barrier.</summary>
		public void ConfirmCleanup(){recoveryRequired=false;}
		/// <summary>Clean only if recovery was never required.</summary>
		public void Dispose(){Release(!recoveryRequired);}

		/// <summary>Presence is operating-system owned and cannot outlive agent exit.</summary>
		public static EventWaitHandle AnnounceAgent(){
			var access=new EventWaitHandleSecurity();
			access.SetOwner(SystemSid);
			foreach(var sid in new[]{SystemSid,AdminSid})access.AddAccessRule(new EventWaitHandleAccessRule(sid,EventWaitHandleRights.FullControl,AccessControlType.Allow));
			bool created;
			// The name carries the process ID. If an object with that name already exists, it is
			// refused rather than reused. The returned handle must stay open, because the event
			// ends when its last handle closes, which includes process exit.
			var presence=new EventWaitHandle(false,EventResetMode.ManualReset,PresencePrefix+Process.GetCurrentProcess().Id,out created,access);
			if(!created){presence.Dispose();throw new IOException("DISK_COORDINATION_PRESENCE_COLLISION");}
			presence.Set();
			return presence;
		}
		static uint AgentPid(){
			// Returns the process ID of the service only while it is Running; otherwise the result
			// is 0.
			using(var services=new ManagementObjectSearcher("SELECT State,ProcessId FROM Win32_Service WHERE Name='DalvaLioAgent'"))
			using(var found=services.Get())
				foreach(ManagementObject service in found)using(service)
					if((string)service["State"]=="Running")return Convert.ToUInt32(service["ProcessId"]);
			return 0;
		}
		/// <summary>A gate alone is not trusted; running exact local agent announcement is.</summary>
		public static bool AgentCooperates(){
			uint pid=AgentPid();if(pid==0)return false;
			try{using(var presence=EventWaitHandle.OpenExisting(PresencePrefix+pid,EventWaitHandleRights.ReadPermissions|EventWaitHandleRights.Synchronize)){
				var owner=presence.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
				// The process ID is queried again so that a service restart between the lookups
				// cannot match an event from an older process.
				return owner.Equals(SystemSid)&&presence.WaitOne(0)&&AgentPid()==pid;
			}}catch(WaitHandleCannotBeOpenedException){return false;}
		}
	}
}
