/*
 * Pushes agent events to one connected WebSocket client as binary messages. Each instance
 * subscribes to target, network volume, configuration and restore job notifications in its
 * constructor and unsubscribes in OnClose; OnOpen registers it with the controller. Every
 * notification is serialized into a memory buffer as a name string followed by its payload and
 * sent as a single message. Incoming messages are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Selrinor
{
    public class WSServer : WebSocketBehavior, TargetFactoryChangeListener, NetworkVolumeFactoryChangeListener, AppConfigListener, RestoreJobFactoryListener
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        AgentAppController agentAppController;
        public WSServer(AgentAppController theAgentAppController)
        {
            agentAppController = theAgentAppController;
            // Subscribes to four sources at construction; OnClose removes each of them.
            TargetFactory.SharedTargetFactory.AddListener(this);
            NetworkVolumeFactory.SharedNetworkVolumeFactory.AddListener(this);
            AppConfig.Shared.AddListener(this);
            RestoreJobFactory.SharedFactory.AddListener(this);
        }

        #region AppConfigListener
        public void AppConfigSelectedThrottleTypeChanged(HTTPThrottleType theThrottleType)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Wire layout: the name string first, then the enum value written as a 32-bit
                // unsigned integer.
                StringIO.Write("AppConfig.SelectedThrottleTypeChanged", ms);
                IntegerIO.WriteUInt32((uint)theThrottleType, ms);
                // Every send in the class locks on this instance, so two notifications never send
                // on the session at the same time.
                lock (this)
                {
                    // ToArray takes all bytes written so far, so the message holds exactly the
                    // name and payload.
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigThrottleKBPSChanged(int theThrottleKBPS)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.ThrottleKBPSChanged", ms);
                // The cast keeps the bits: 0 stays 0, while -1 would arrive as 4294967295.
                IntegerIO.WriteUInt32((uint)theThrottleKBPS, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigCpuUsageChanged(int theCpuUsage)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.CpuUsageChanged", ms);
                IntegerIO.WriteUInt32((uint)theCpuUsage, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigEmailConfigChanged(EmailConfig theEmailConfig)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.EmailConfigChanged", ms);
                // The email configuration writes its own fields after the name.
                theEmailConfig.Write(ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigThinBackupsChanged(bool theThinBackups)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.ThinBackupsChanged", ms);
                // Boolean settings use BooleanIO after the name, unlike the integer ones.
                BooleanIO.Write(theThinBackups, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigSaveUploadFileListsChanged(bool theValue)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.SaveUploadFileListsChanged", ms);
                BooleanIO.Write(theValue, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigLogLevelChanged(int theLogLevel)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.LogLevelChanged", ms);
                IntegerIO.WriteUInt32((uint)theLogLevel, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigAutoUpdateChanged(bool theAutoUpdate)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.AutoUpdateChanged", ms);
                BooleanIO.Write(theAutoUpdate, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        public void AppConfigLicenseInfoChanged()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Carries no payload; the name alone signals the change.
                StringIO.Write("AppConfig.LicenseInfoChanged", ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void AppConfigUseSpecificNetworkInterfacesChanged(bool useSpecificNetworkInterfaces)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.UseSpecificNetworkInterfacesChanged", ms);
                BooleanIO.Write(useSpecificNetworkInterfaces, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void AppConfigUseSpecificWirelessNetworksChanged(bool useSpecificWifiNetworks)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("AppConfig.UseSpecificWirelessNetworksChanged", ms);
                BooleanIO.Write(useSpecificWifiNetworks, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        #endregion

        #region BackupWorkerDelegate
        public void BackupJobStatusDidChange(BackupJobStatus theStatus)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("BackupJobStatusDidChange", ms);
                theStatus.Write(ms);
                // The status is logged at debug level before sending, unlike the configuration
                // messages.
                log.Debug("sending BackupJobStatusDidChange: " + theStatus);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void ValidationJobStatusDidChange(ValidationJobStatus theStatus)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("ValidationJobStatusDidChange", ms);
                theStatus.Write(ms);
                log.Debug("sending ValidationJobStatusDidChange: " + theStatus);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        #endregion

        #region TargetChangeListener
        public void TargetFactoryTargetListWasRefreshed(List<Target> theSortedTargets)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("TargetFactoryTargetListWasRefreshed", ms);
                // The count comes first, then each target in list order, so the reader knows how
                // many records follow.
                IntegerIO.WriteUInt32((uint)theSortedTargets.Count, ms);
                foreach (Target target in theSortedTargets)
                {
                    TargetIO.Write(target, ms);
                }
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void TargetFactoryTargetWasAdded(Target theTarget)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("TargetFactoryTargetWasAdded", ms);
                TargetIO.Write(theTarget, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void TargetFactoryWasUpdatedFromTo(Target theExisting, Target theUpdated)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The wire name ends in WasUpdated rather than the method's name; the old target
                // is written before the new one.
                StringIO.Write("TargetFactoryTargetWasUpdated", ms);
                TargetIO.Write(theExisting, ms);
                TargetIO.Write(theUpdated, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void TargetFactoryTargetWasDeleted(Target theTarget)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("TargetFactoryTargetWasDeleted", ms);
                TargetIO.Write(theTarget, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        #endregion 

        #region NetworkVolumeChangeListener
        public void NetworkVolumeFactoryNetworkVolumeListWasRefreshed(List<NetworkVolume> theSortedNetworkVolumes)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("NetworkVolumeFactoryNetworkVolumeListWasRefreshed", ms);
                // Same layout as the target list: count, then each volume in order.
                IntegerIO.WriteUInt32((uint)theSortedNetworkVolumes.Count, ms);
                foreach (NetworkVolume nv in theSortedNetworkVolumes)
                {
                    NetworkVolumeIO.Write(nv, ms);
                }
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void NetworkVolumeFactoryNetworkVolumeWasAdded(NetworkVolume theNetworkVolume)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("NetworkVolumeFactoryNetworkVolumeWasAdded", ms);
                NetworkVolumeIO.Write(theNetworkVolume, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void NetworkVolumeFactoryNetworkVolumeWasUpdatedFromTo(NetworkVolume theExisting, NetworkVolume theUpdated)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Old volume first, then the updated one, mirroring the target update message.
                StringIO.Write("NetworkVolumeFactoryNetworkVolumeWasUpdated", ms);
                NetworkVolumeIO.Write(theExisting, ms);
                NetworkVolumeIO.Write(theUpdated, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void NetworkVolumeFactoryNetworkVolumeWasDeleted(NetworkVolume theNetworkVolume)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("NetworkVolumeFactoryNetworkVolumeWasDeleted", ms);
                NetworkVolumeIO.Write(theNetworkVolume, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        #endregion

        #region TargetConnectionDelegate
        public void HeadBlobKeyDidChange(Bucket theBucket, BlobKey oldHeadBlobKey, BlobKey headBlobKey, bool isRewrite)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("HeadBlobKeyDidChange", ms);
                BucketIO.Write(theBucket, ms);
                // A presence flag precedes the optional old key so the reader knows whether to
                // read it; the new key and the rewrite flag always follow.
                BooleanIO.Write(oldHeadBlobKey != null, ms);
                if (oldHeadBlobKey != null)
                {
                    BlobKeyIO.Write(oldHeadBlobKey, ms);
                }
                BlobKeyIO.Write(headBlobKey, ms);
                BooleanIO.Write(isRewrite, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void HeadBlobKeyWasDeletedForBucket(Bucket theBucket)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Only the bucket is sent, with no key.
                StringIO.Write("HeadBlobKeyWasDeletedForBucket", ms);
                BucketIO.Write(theBucket, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        #endregion

        #region RestoreJobFactoryListener
        public void RestoreJobFactoryRestoreJobStatusDidChange(RestoreJobStatus theStatus)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("RestoreJobFactory.RestoreJobStatusDidChange", ms);
                theStatus.Write(ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }

        public void RestoreJobFactoryRestoreJobWasRemoved(string theJobUUID)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                StringIO.Write("RestoreJobFactory.RestoreJobWasRemoved", ms);
                // The job UUID follows as a second string.
                StringIO.Write(theJobUUID, ms);
                lock (this)
                {
                    Send(ms.ToArray());
                }
            }
        }
        #endregion

        #region WebSocketBehavior overrides
        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            base.OnError(e);
            if (e.Exception != null)
            {
                // Matched by exact message text; any other wording is logged as an error with the
                // full exception.
                if (e.Exception.Message.Equals("The header part of a frame cannot be read from the data source."))
                {
                    // This happens when the client disconnects. Can be ignored.
                    log.Debug("client disconnected");
                }
                else
                {
                    log.Error("web socket error: " + e.Exception.ToString());
                }
            }
            else
            {
                // Without an exception object only the event's message is available.
                log.Error("web socket error: " + e.Message);
            }
        }

        protected override void OnOpen()
        {
            // Once open, the controller holds this instance so it can route job status and head
            // blob events to it.
            agentAppController.AddWSServer(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Client messages are logged and otherwise ignored.
            log.Debug("got message");
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
            // Removes this instance from the same four sources the constructor registered with,
            // then from the controller.
            AppConfig.Shared.RemoveListener(this);
            RestoreJobFactory.SharedFactory.RemoveListener(this);
            TargetFactory.SharedTargetFactory.RemoveListener(this);
            NetworkVolumeFactory.SharedNetworkVolumeFactory.RemoveListener(this);
            agentAppController.RemoveWSServer(this);
        }
        #endregion
    }
}
