// A plain stand-in for AlphaVSS (Alphaleonis.Win32.Vss), written for this project: Windows volume
// shadow copies are a Windows device service this machine does not have. It holds only the members
// that the agent's BackupVolume calls. It makes no snapshot: LoadImplementation reports that shadow
// copies are not available, which BackupVolume turns into its "Failed to create VSS snapshot" error,
// so the backup reads the live files.
using System;

namespace Alphaleonis.Win32.Vss
{
    [Flags]
    public enum VssVolumeSnapshotAttributes
    {
        Persistent = 0x00000001,
        NoAutoRelease = 0x00000002
    }

    public enum VssBackupType
    {
        Unknown = 0,
        Full = 1
    }

    public class VssSnapshotProperties
    {
        public string SnapshotDeviceObject { get; set; }
    }

    public interface IVssBackupComponents : IDisposable
    {
        void InitializeForBackup(string bcdXml);
        void GatherWriterMetadata();
        void SetContext(VssVolumeSnapshotAttributes context);
        void SetBackupState(bool selectComponents, bool backupBootableSystemState, VssBackupType backupType, bool partialFileSupport);
        Guid StartSnapshotSet();
        Guid AddToSnapshotSet(string volumeName, Guid providerId);
        void PrepareForBackup();
        void DoSnapshotSet();
        VssSnapshotProperties GetSnapshotProperties(Guid snapshotId);
        int DeleteSnapshotSet(Guid snapshotSetId, bool forceDelete);
    }

    public interface IVssImplementation
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public static class VssUtils
    {
        public static IVssImplementation LoadImplementation()
        {
            throw new NotSupportedException("Volume shadow copies are not available on this system");
        }
    }
}
