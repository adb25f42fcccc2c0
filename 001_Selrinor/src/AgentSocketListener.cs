/*
 * Declares the callbacks through which an AgentSocket reports its connection state and the agent's
 * events to one listener. There are nineteen callbacks, and seventeen of them pass the AgentSocket
 * itself. Plans, storage locations and activity arrive as parsed objects. Licence, config,
 * created-record and update data arrive as raw JObject.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Receives what AgentSocket hears from the agent; every call comes on the UI thread.
	/// </summary>
	public interface AgentSocketListener
	{
		void AgentSocketDidConnect(AgentSocket theAgentSocket);
		void AgentSocketDidDisconnect(AgentSocket theAgentSocket, int theCloseStatus);
		void AgentSocketConnectDidFail(AgentSocket theAgentSocket, FError theError);
		void AgentSocketActivityDidUpdate(AgentSocket theAgentSocket, Activity theActivity);
		void AgentSocketBackupPlanWasAdded(AgentSocket theAgentSocket, BackupPlan theBackupPlan);
		void AgentSocketBackupPlanWasModified(AgentSocket theAgentSocket, BackupPlan theBackupPlan);
		void AgentSocketStorageLocationWasAdded(AgentSocket theAgentSocket, StorageLocation theStorageLocation);
		void AgentSocketStorageLocationWasModified(AgentSocket theAgentSocket, StorageLocation theStorageLocation);
		void AgentSocketArqLicenseDidChange(AgentSocket theAgentSocket, JObject theArqLicenseJSON);
		void AgentSocketArqAgentConfigDidChange(AgentSocket theAgentSocket, JObject theArqAgentConfigJSON);
		void AgentSocketBackupPlanNoBackups(AgentSocket theAgentSocket, BackupPlan theBackupPlan, uint theDays);
		/// <summary>
		/// Like AgentSocketSuppressAllUserNotificationsDidChange, this carries only the new value
		/// and no AgentSocket.
		/// </summary>
		void AgentSocketLogLevelDidChange(int theLogLevel);
		/// <summary>
		/// A deleted record arrives as identifiers only (theSLDbId, the set and folder UUIDs and
		/// the UTC creation date), so finding the matching record is left to the implementer.
		/// </summary>
		void AgentSocketBackupRecordWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID, DateTime theCreationDateUtc);
		void AgentSocketBackupFolderWasDeleted(AgentSocket theAgentSocket, long theSLDbId, string theBackupSetUUID, string theBackupFolderUUID);
		/// <summary>
		/// The new record comes as the agent's JSON, not as a parsed object.
		/// </summary>
		void AgentSocketBackupRecordWasCreated(AgentSocket theAgentSocket, long theSLDbId, JObject theJSON);
		void AgentSocketArq7UpdateAvailable(AgentSocket theAgentSocket, JObject theUpdateJSON, bool theShowImmediate);
		void AgentSocketSuppressAllUserNotificationsDidChange(bool theSuppressAllUserNotifications);
		void AgentSocketCacheUsageReportSendDidFail(AgentSocket theAgentSocket, string theErrorMessage);
		void AgentSocketComputerRemovedFromSubscription(AgentSocket theAgentSocket, long theStorageLocationDbId, string theStorageLocationName);
	}
}
