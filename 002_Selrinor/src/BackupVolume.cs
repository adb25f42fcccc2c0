/*
 * Opens files for reading on one volume and falls back to a Volume Shadow Copy snapshot when the
 * live file can't be opened. CreateFileInputStream tries a normal open first, and it calls
 * OpenVSSFile only if VSS use is enabled and the failure has code -30. OpenVSSFile creates the
 * snapshot lazily through Initialize and reuses it for later files. The snapshot state (backup
 * components, set and volume GUIDs, initialized flag and open count) is shared across calls and is
 * reset by Dispose, which also deletes the snapshot set. When a file has changed since the
 * snapshot, code -31 makes the caller discard the snapshot and try once more with a fresh one.
 */
using log4net;
using Alphaleonis.Win32.Vss;
using System;
using System.IO;
using System.Reflection;

namespace Selrinor
{
    // On Windows, this is implemented to optionally use VSS.
    public class BackupVolume
    {
        /// <summary>
        /// Used both as the volume added to the snapshot set and as the text replaced in Windows
        /// paths to form snapshot paths, so it must match how GetWindowsPath writes that prefix.
        /// </summary>
        private string volumeName;
        private bool useVSSIfNecessary;
        private Guid snapshotSetGuid = Guid.Empty;
        private Guid snapshotVolumeGuid = Guid.Empty;
        private IVssBackupComponents backupComponents;
        private bool initialized;
        /// <summary>
        /// Counts files opened from the current snapshot; the check for files newer than the
        /// snapshot is skipped while this is zero.
        /// </summary>
        private int filesOpened;

        public BackupVolume(string theVolumeName, bool theUseVSSIfNecessary)
        {
            this.volumeName = theVolumeName;
            this.useVSSIfNecessary = theUseVSSIfNecessary;
        }

        public string GetErrorDomain()
        {
            return "BackupVolumeErrorDomain";
        }

        public FileStream CreateFileInputStream(string thePath, ref FError error)
        {
            return CreateFileInputStream(thePath, false, ref error);
        }
        /// <summary>
        /// Returns null with error set on failure; with forceVSS the normal open is skipped and the
        /// file is read from the snapshot directly.
        /// </summary>
        public FileStream CreateFileInputStream(string thePath, bool forceVSS, ref FError error)
        {
            // A missing path fails with -2 before any open or snapshot is tried, and the message
            // uses the Windows form of the path when it can be converted.
            if (!FileManager.SharedFileManager.ItemExistsAtPath(thePath))
            {
                FError err = null;
                string s = Strings.GetWindowsPath(thePath, ref err);
                if (s == null)
                {
                    s = thePath;
                }
                error = new FError(GetErrorDomain(), -2, s + " does not exist");
                return null;
            }

            FileStream ret = null;
            // At most two passes: the second runs only after OpenVSSFile returns -31 and the stale
            // snapshot has been disposed.
            for (int i = 0; i < 2; i++)
            {
                FError err = null;
                if (!forceVSS)
                {
                    ret = FileManager.SharedFileManager.CreateFileInputStream(thePath, ref err);
                    if (ret != null)
                    {
                        break;
                    }

                    log.Debug("CreateFileInputStream failed: " + err.ToString());
                    // Any failure when VSS is disabled, or any failure other than -30, ends here
                    // with that error.
                    if (!(useVSSIfNecessary && err.Code == -30))
                    {
                        log.Error("CreateFileInputStream failed: " + err);
                        error = err;
                        break;
                    }
                    log.Info("file '" + thePath + "' in use; trying VSS");
                }
                else
                {
                    log.Info("opening VSS for " + thePath);
                }

                FError vssError = null;
                ret = OpenVSSFile(thePath, ref vssError);

                if (ret != null)
                {
                    log.Debug("opened '" + thePath + "' from VSS snapshot");
                    break;
                }

                // Every VSS failure except -31 is final.
                if (!vssError.IsErrorWithDomainAndCode(GetErrorDomain(), -31))
                {
                    log.Error("error reading '" + thePath + "' from VSS snapshot: " + vssError.Description);
                    error = vssError;
                    break;
                }
                else
                {
                    log.Info("file '" + thePath + "' has been written to since VSS snapshot; closing VSS snapshot and trying to read actual file again");
                    // Dispose drops the snapshot and resets the open count, so on the next pass
                    // OpenVSSFile builds a new snapshot.
                    Dispose();
                }
            }

            return ret;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~BackupVolume()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the disposing path touches the VSS objects; the finalizer path does nothing. If
        /// deleting the snapshot set fails, the failure is logged, the components are still
        /// disposed and all state is reset, so a later Initialize starts from scratch.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (backupComponents != null)
                {
                    if (snapshotSetGuid != Guid.Empty)
                    {
                        try
                        {
                            log.Info("deleting VSS snapshot set");
                            backupComponents.DeleteSnapshotSet(snapshotSetGuid, true);
                        }
                        catch (Exception e)
                        {
                            log.Debug("DeleteSnapshotSet exception: " + e.ToString());
                            log.Debug("failed to delete VSS snapshot set: " + e.ToString());
                            log.Error("failed to delete VSS snapshot set: " + e.Message);
                        }
                    }
                    else
                    {
                        log.Debug("no VSS snapshot set to delete");
                    }

                    backupComponents.Dispose();
                }

                backupComponents = null;
                snapshotSetGuid = Guid.Empty;
                snapshotVolumeGuid = Guid.Empty;
                initialized = false;
                filesOpened = 0;
            }
        }

        // Returns null with error if unable to open _thePath_ through VSS.
        private FileStream OpenVSSFile(string thePath, ref FError error)
        {
            // The snapshot is created on first use, and later calls reuse it until Dispose.
            if (!Initialize(ref error))
            {
                log.Error("failed to initialize VSS snapshot: " + error.Description);
                return null;
            }

            try
            {
                string windowsPath = Strings.GetWindowsPath(thePath, ref error);
                if (windowsPath == null)
                {
                    return null;
                }

                VssSnapshotProperties props = backupComponents.GetSnapshotProperties(snapshotVolumeGuid);
                // With volumeName C:\ and SnapshotDeviceObject D, the path C:\data\a.txt becomes
                // D\data\a.txt; Replace changes every occurrence of volumeName, not just the
                // prefix.
                string vssPath = windowsPath.Replace(volumeName, props.SnapshotDeviceObject + @"\");

                // The first file opened from a snapshot skips this check; only later files are
                // compared against the live copy.
                if (filesOpened > 0)
                {
                    // If vssPath has been updated since this snapshot was created, then
                    // set error return code to VSS_FILE_NEEDS_REOPEN,
                    // because we've been denied access to _thePath_.
                    Alphaleonis.Win32.Filesystem.FileInfo fi = new Alphaleonis.Win32.Filesystem.FileInfo(windowsPath);
                    Alphaleonis.Win32.Filesystem.FileInfo vssFi = new Alphaleonis.Win32.Filesystem.FileInfo(vssPath);
                    DateTime vssMTime = vssFi.LastWriteTimeUtc;
                    DateTime mtime = fi.LastWriteTimeUtc;
                    // A negative CompareTo means the snapshot copy was last written earlier than
                    // the live file; equal times pass.
                    if (vssMTime.CompareTo(mtime) < 0)
                    {
                        error = new FError(GetErrorDomain(), -31, windowsPath + " is newer than snapshot");
                        return null;
                    }
                }

                // The count goes up before OpenRead, so an open that throws still counts toward
                // enabling the time check.
                filesOpened += 1;
                return Alphaleonis.Win32.Filesystem.File.OpenRead(vssPath);
            }
            catch (Exception exc)
            {
                // Exceptions from snapshot properties, file info or the open itself become code
                // -1.
                error = new FError(GetErrorDomain(), -1, exc.Message);
                return null;
            }
        }

        private bool Initialize(ref FError error)
        {
            // The snapshot is built only once, until Dispose clears initialized.
            if (!initialized)
            {
                log.Info("creating VSS snapshot for " + volumeName);
                try
                {
                    // The steps follow the order VSS requires: initialize for backup, gather
                    // writer metadata, set context and backup state, start the set, add the
                    // volume, prepare, then take the snapshot.
                    IVssImplementation impl = VssUtils.LoadImplementation();

                    backupComponents = impl.CreateVssBackupComponents();
                    backupComponents.InitializeForBackup(null);

                    backupComponents.GatherWriterMetadata();

                    // With NoAutoRelease, releasing the components does not remove the snapshot,
                    // which is why Dispose deletes the set explicitly.
                    backupComponents.SetContext(VssVolumeSnapshotAttributes.Persistent
                                                    | VssVolumeSnapshotAttributes.NoAutoRelease);

                    // The arguments are: no component selection, bootable system state included,
                    // full backup type and no partial file support.
                    backupComponents.SetBackupState(false, true, VssBackupType.Full, false);
                    snapshotSetGuid = backupComponents.StartSnapshotSet();
                    // The returned GUID identifies this volume's snapshot, and OpenVSSFile uses it
                    // to look up the snapshot's device path.
                    snapshotVolumeGuid = backupComponents.AddToSnapshotSet(volumeName, Guid.Empty);
                    backupComponents.PrepareForBackup();
                    backupComponents.DoSnapshotSet();
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, "Failed to create VSS snapshot: " + e.Message);
                    // A partial setup is torn down, including any snapshot set already started, so
                    // the next call retries from the beginning.
                    Dispose();
                    return false;
                }

                initialized = true;
            }

            return true;
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
