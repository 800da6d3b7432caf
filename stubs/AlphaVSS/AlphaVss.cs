// Stand-in for the Alphaleonis.Win32.Vss namespace of AlphaVSS, which no registry here serves and
// whose Volume Shadow Copy Service needs Windows. It holds only the members the programs call. One
// snapshot set is kept in memory with its volumes, snapshot ids and shadow-copy device names; no real
// shadow copy is created, and as this machine has no VSS writers and no providers, those lists are
// empty.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Alphaleonis.Win32.Vss
{
    public enum VssSnapshotContext { Backup = 0 }
    public enum VssBackupType { Full = 1, Copy = 5 }
    /// <summary>The numbers of VSS_WRITER_STATE.</summary>
    public enum VssWriterState { Unknown, Stable, WaitingForFreeze, WaitingForThaw, WaitingForPostSnapshot, WaitingForBackupComplete, FailedAtIdentify, FailedAtPrepareBackup, FailedAtPrepareSnapshot, FailedAtFreeze, FailedAtThaw, FailedAtPostSnapshot, FailedAtBackupComplete, FailedAtPreRestore, FailedAtPostRestore, FailedAtBackupShutdown }
    public enum VssError { Success }
    [Flags] public enum VssBackupSchema { Undefined = 0 }
    [Flags] public enum VssVolumeSnapshotAttributes { None = 0 }

    public sealed class VssFactoryProvider
    {
        public static readonly VssFactoryProvider Default = new VssFactoryProvider();
        public VssFactory GetVssFactory() { return new VssFactory(); }
    }

    public sealed class VssFactory
    {
        public IVssBackupComponents CreateVssBackupComponents() { return new VssBackupComponents(); }
    }

    public interface IVssExamineWriterMetadata { string WriterName { get; } VssBackupSchema BackupSchema { get; } }
    public interface IVssWriterStatus { string Name { get; } VssWriterState State { get; } VssError Failure { get; } }
    public interface IVssProviderProperties { string ProviderName { get; } }

    public sealed class VssSnapshotProperties
    {
        public Guid SnapshotId { get; internal set; }
        public Guid SnapshotSetId { get; internal set; }
        public string OriginalVolumeName { get; internal set; }
        public string SnapshotDeviceObject { get; internal set; }
        public VssVolumeSnapshotAttributes SnapshotAttributes { get; internal set; }
    }

    public interface IVssBackupComponents : IDisposable
    {
        IList<IVssExamineWriterMetadata> WriterMetadata { get; }
        IList<IVssWriterStatus> WriterStatus { get; }
        void InitializeForBackup(string document);
        void SetContext(VssSnapshotContext context);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        void GatherWriterMetadata();
        void GatherWriterStatus();
        void FreeWriterStatus();
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        void BackupComplete();
        void AbortBackup();
        string SaveAsXml();
        IEnumerable<IVssProviderProperties> QueryProviders();
    }

    sealed class VssBackupComponents : IVssBackupComponents
    {
        static int devices;
        Guid set;
        readonly List<VssSnapshotProperties> snapshots = new List<VssSnapshotProperties>();

        public IList<IVssExamineWriterMetadata> WriterMetadata { get { return new List<IVssExamineWriterMetadata>(); } }
        public IList<IVssWriterStatus> WriterStatus { get { return new List<IVssWriterStatus>(); } }
        public void InitializeForBackup(string document) { }
        public void SetContext(VssSnapshotContext context) { }
        public void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport) { }
        public void GatherWriterMetadata() { }
        public void GatherWriterStatus() { }
        public void FreeWriterStatus() { }
        public void PrepareForBackup() { }
        public void DoSnapshotSet() { }
        public void BackupComplete() { }
        public IEnumerable<IVssProviderProperties> QueryProviders() { return new IVssProviderProperties[0]; }

        public Guid StartSnapshotSet()
        {
            if (set != Guid.Empty) throw new InvalidOperationException("Snapshot set already in progress");
            set = Guid.NewGuid();
            return set;
        }

        /// <summary>
        /// This stub accepts any string as a volume name, and it gives the new snapshot a device
        /// name at once. VSS itself refuses a volume that no provider supports, and it creates the
        /// device only in DoSnapshotSet.
        /// </summary>
        public Guid AddToSnapshotSet(string volumeName)
        {
            if (set == Guid.Empty) throw new InvalidOperationException("No snapshot set in progress");
            var snapshot = new VssSnapshotProperties { SnapshotId = Guid.NewGuid(), SnapshotSetId = set, OriginalVolumeName = volumeName,
                SnapshotDeviceObject = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy" + Interlocked.Increment(ref devices) };
            snapshots.Add(snapshot);
            return snapshot.SnapshotId;
        }

        public VssSnapshotProperties GetSnapshotProperties(Guid snapshotId)
        {
            foreach (var snapshot in snapshots) if (snapshot.SnapshotId == snapshotId) return snapshot;
            throw new ArgumentException("Unknown snapshot");
        }

        /// <summary>
        /// This stub writes its own small XML of the set id and each snapshot's id, volume and
        /// device. AlphaVSS instead returns the Backup Components Document kept by VSS.
        /// </summary>
        public string SaveAsXml()
        {
            return new XElement("BackupComponents", new XAttribute("snapshotSetId", set),
                snapshots.Select(s => new XElement("Snapshot", new XAttribute("id", s.SnapshotId),
                    new XAttribute("volume", s.OriginalVolumeName), new XAttribute("device", s.SnapshotDeviceObject)))).ToString();
        }

        public void AbortBackup() { snapshots.Clear(); set = Guid.Empty; }
        public void Dispose() { AbortBackup(); }
    }
}
