/*
 * Builds and wires together the backup worker, backup scheduler, validation worker and request
 * server, then serves status to local WebSocket clients. Logging is set up first from the user
 * library path and the configured log level. The workers and the scheduler call back into the
 * StatusDidChange methods, which rebuild the summary and upload messages and push fresh snapshots
 * to every registered WSServer session. Target and pause listeners reset the scheduler timer or
 * the messages. The constructor starts the worker threads, but StartUp must be called afterwards
 * to register for target changes, notify the scheduler and start the server.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Dynamic;

using WebSocketSharp.Server;

namespace Selrinor
{
    /// <summary>
    /// Receives target-list, pause-config and repo head events and turns them into scheduler,
    /// worker or client-notification actions.
    /// </summary>
    public class AgentAppController : TargetFactoryChangeListener, PauseConfigChangeListener, RepoDelegate
    {
        /// <summary>
        /// Reads the file version stamped in the entry assembly's file on disk, not the assembly
        /// version.
        /// </summary>
        public static string GetAppVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
        }

        private BackupWorker backupWorker;
        private BackupScheduler backupScheduler;
        private ValidationWorker validationWorker;
        private Server server;
        private WebSocketServer webSocketServer;
        private List<WSServer> wsServers;
        private AutoUpdater autoUpdater;
        private string summaryStatusMessage;
        private string uploadedStatusMessage;
        private UploadSpeedMonitor uploadSpeedMonitor = new UploadSpeedMonitor();

        public AgentAppController()
        {
            // A logging init failure is not fatal; it is written to the console because HSLog
            // could not be set up.
            FError logError = null;
            if (!HSLog.Init(UserLibrary.GetArqUserLibraryPath(), ref logError))
            {
                Console.WriteLine("failed to initialize logging" + logError.ToString());
            }
            // The level is applied only when the config read succeeds; on failure the log level is
            // left unchanged.
            int logLevel = 0;
            if (!AppConfig.Shared.GetLogLevel(ref logLevel, ref logError))
            {
                log.Warn("failed to load app config: " + logError.Description);
            }
            else
            {
                if (!HSLog.SetLogLevel((HSLogLevel)logLevel, ref logError))
                {
                    log.Error("error setting log level: " + logError.Description);
                }
            }

            string arqAgentPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            HSLog.Log("Arq Agent version " + AgentAppController.GetAppVersion() + " started from " + arqAgentPath);
            HSLog.Log("Windows version " + System.Environment.OSVersion.ToString());

            // The worker, scheduler and validation worker hold references to each other, so every
            // setter runs before any worker thread starts at the end of the constructor.
            this.autoUpdater = new AutoUpdater();
            wsServers = new List<WSServer>();
            backupWorker = new BackupWorker(this);
            backupScheduler = new BackupScheduler(this);
            backupWorker.BackupScheduler = backupScheduler;
            validationWorker = new ValidationWorker(this, backupScheduler);
            backupWorker.ValidationWorker = validationWorker;
            backupScheduler.BackupWorker = backupWorker;
            backupScheduler.ValidationWorker = validationWorker;
            server = new Server(this, backupWorker, validationWorker);

            // As a background thread it does not keep the process alive, and a bind failure cannot
            // block construction because the retry loop runs here.
            Thread wsThread = new Thread(WebSocketServerMain);
            wsThread.IsBackground = true;
            wsThread.Name = "web socket server thread";
            wsThread.Start();

            PauseConfig.SharedPauseConfig.AddChangeListener(this);

            // Worker threads start last, after all cross-references and the pause listener are in
            // place.
            this.backupWorker.StartWorkerThread();
            this.validationWorker.StartWorkerThread();
        }

        /// <summary>
        /// Binds to localhost port 49031 and serves path /ArqAgent, creating one WSServer per
        /// connection with this controller. The loop ends after the first successful Start, and the
        /// thread then exits while the server keeps running.
        /// </summary>
        public void WebSocketServerMain()
        {
            while (true)
            {
                try
                {
                    webSocketServer = new WebSocketServer("ws://localhost:49031");
                    webSocketServer.AddWebSocketService<WSServer>("/ArqAgent", () => new WSServer(this));
                    webSocketServer.Start();
                    log.Info("web socket server started");
                }
                catch (Exception e)
                {
                    log.Error("exception starting web socket server (retrying): " + e.Message);
                    // Retry forever:
                    Thread.Sleep(5 * 1000);
                    continue;
                }
                break;
            }
        }

        public void RunCompleted(object sender, RunWorkerCompletedEventArgs eventArgs)
        {
        }

        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Builds a new snapshot on each read from the worker's live counters, the scheduler's
        /// dates and the two cached messages; the error list count is cast to uint.
        /// </summary>
        public BackupJobStatus BackupJobStatus
        {
            get
            {
                return new BackupJobStatus(this.backupWorker.ActivityType, this.backupWorker.Scanned, this.backupWorker.ScanIsComplete,
                    this.backupWorker.Uploaded, this.backupWorker.TotalToUpload,
                    this.backupWorker.Paused, this.summaryStatusMessage, this.backupWorker.CurrentDirectory,
                    this.uploadedStatusMessage, this.backupScheduler.LastBackupDateUtc, this.backupScheduler.NextBackupDateUtc, (uint)this.backupWorker.BackupErrors.Count);
            }
        }

        /// <summary>
        /// Builds a new snapshot from the validation worker's current values on each read.
        /// </summary>
        public ValidationJobStatus ValidationJobStatus
        {
            get
            {
                return new ValidationJobStatus(validationWorker.Validating, validationWorker.StatusMessage, validationWorker.Paused, validationWorker.ErrorCount);
            }
        }

        /// <summary>
        /// The lock guards the list against NotifyListeners copying it at the same time.
        /// </summary>
        public void AddWSServer(WSServer theServer)
        {
            lock (wsServers)
            {
                wsServers.Add(theServer);
            }
        }

        public void RemoveWSServer(WSServer theServer)
        {
            lock (wsServers)
            {
                wsServers.Remove(theServer);
            }
        }

        /// <summary>
        /// Kept separate from the constructor, so target events reach this controller only after
        /// StartUp has run.
        /// </summary>
        public void StartUp()
        {
            TargetFactory.SharedTargetFactory.AddListener(this);

            backupScheduler.ApplicationDidFinishLaunching();

            server.Start();
        }

        public void BackUpNow(string theTargetUUID, bool enforceBudget)
        {
            backupScheduler.BackUpNow(theTargetUUID, enforceBudget);
        }

        public bool ValidateNow(string theTargetUUID, ref FError error)
        {
            return backupScheduler.ValidateNow(theTargetUUID, ref error);
        }

        public void RemoveUnreferencedObjectsNow(string theTargetUUID)
        {
            backupScheduler.RemoveUnreferencedObjectsNow(theTargetUUID);
        }

        public void StopBackup()
        {
            backupWorker.RequestStop();
        }

        public void StopValidation()
        {
            validationWorker.RequestStop();
        }

        public void PauseConfigDidChange(PauseConfig thePauseConfig)
        {
            ResetAgentStatusMessage();
        }

        public void TargetFactoryTargetListWasRefreshed(List<Target> theSortedTargets)
        {
            backupScheduler.ResetTimer();
        }

        public void TargetFactoryTargetWasAdded(Target theTarget)
        {
            backupScheduler.ResetTimer();
        }

        /// <summary>
        /// An updated or deleted target stops the running backup and resets the timer so that
        /// scheduling follows the new target list.
        /// </summary>
        public void TargetFactoryWasUpdatedFromTo(Target theExisting, Target theUpdated)
        {
            backupWorker.RequestStop();
            backupScheduler.ResetTimer();
        }

        public void TargetFactoryTargetWasDeleted(Target theTarget)
        {
            backupWorker.RequestStop();
            backupScheduler.ResetTimer();
        }

        public void BackupSchedulerStatusDidChange()
        {
            ResetAgentStatusMessage();
        }

        public void BackupWorkerStatusDidChange()
        {
            ResetAgentStatusMessage();
        }

        public void ValidationWorkerStatusDidChange()
        {
            NotifyListeners((server) =>
            {
                server.ValidationJobStatusDidChange(ValidationJobStatus);
            });
        }

        /// <summary>
        /// Message priority is the global pause first, then an active worker, then the scheduler's
        /// own status. The upload message is cleared first, so paused and idle states send an empty
        /// one.
        /// </summary>
        private void ResetAgentStatusMessage()
        {
            uploadedStatusMessage = "";
            if (PauseConfig.SharedPauseConfig.IsPaused)
            {
                // The "g" format gives short date plus short time in the current culture.
                summaryStatusMessage = "Paused until " + PauseConfig.SharedPauseConfig.ResumeDate.ToString("g");
            }
            else if (backupWorker.ActivityType != BackupWorkerActivityType.kBackupWorkerActivityIdle)
            {
                ulong scanned = backupWorker.Scanned;
                ulong uploaded = backupWorker.Uploaded;
                ulong toUpload = backupWorker.TotalToUpload;
                int numErrors = backupWorker.BackupErrors.Count;
                if (backupWorker.Paused)
                {
                    summaryStatusMessage = backupWorker.PauseReason;
                }
                else
                {
                    summaryStatusMessage = backupWorker.StatusMessage;
                }
                // For example, 5 MB uploaded of 20 MB gives "Uploaded 5 MB of 20 MB". If uploaded
                // exceeds the total, only the uploaded amount is shown. With a total of zero the
                // message stays empty.
                if (toUpload > 0)
                {
                    if (uploaded > toUpload)
                    {
                        uploadedStatusMessage = "Uploaded " + ByteSize.GetDescriptionForSize(uploaded);
                    }
                    else
                    {
                        uploadedStatusMessage = "Uploaded " + ByteSize.GetDescriptionForSize(uploaded) + " of " + ByteSize.GetDescriptionForSize(toUpload);
                    }
                }

                // A sample of the cumulative uploaded count is fed in on every status change while
                // the worker is active, and the speed is read from those samples.
                this.uploadSpeedMonitor.AddSample(uploaded);
                ulong uploadSpeed = this.uploadSpeedMonitor.BytesPerSecond;
                // Speed is appended only when both speed and total are nonzero, so it never
                // follows an empty upload message.
                if (uploadSpeed > 0 && toUpload > 0)
                {
                    uploadedStatusMessage += " (" + ByteSize.GetDescriptionForSize(uploadSpeed) + "/second)";
                }
            }
            else
            {
                summaryStatusMessage = backupScheduler.StatusMessage;
                // A null or empty scheduler message falls back to "Idle".
                if (summaryStatusMessage == null || summaryStatusMessage.Length == 0)
                {
                    summaryStatusMessage = "Idle";
                }
            }

            // Every reset pushes a new backup snapshot to all sessions, whichever branch set the
            // messages.
            NotifyListeners((server) => 
            {
                server.BackupJobStatusDidChange(BackupJobStatus);
            });
        }

        /// <summary>
        /// The repo's bucket identifies the change for clients, and the rewrite flag is passed
        /// along unchanged.
        /// </summary>
        public void RepoHeadBlobKeyDidChange(Repo repo, BlobKey oldHeadBlobKey, BlobKey headBlobKey, bool isRewrite)
        {
            NotifyListeners((server) =>
            {
                server.HeadBlobKeyDidChange(repo.Bucket, oldHeadBlobKey, headBlobKey, isRewrite);
            });
        }

        public void RepoHeadBlobKeyWasDeleted(Repo repo)
        {
            NotifyListeners((server) =>
            {
                server.HeadBlobKeyWasDeletedForBucket(repo.Bucket);
            });
        }

        /// <summary>
        /// The list is copied under the lock and the actions run outside it. A session added or
        /// removed during a callback then does not alter the enumeration, and no action runs while
        /// the lock is held.
        /// </summary>
        private void NotifyListeners(Action<WSServer> action)
        {
            List<WSServer> wsServersCopy = null;
            lock (wsServers)
            {
                wsServersCopy = new List<WSServer>(wsServers);
            }
            foreach (WSServer server in wsServersCopy)
            {
                action(server);
            }
        }
    }
}
