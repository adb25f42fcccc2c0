/*
 * Opens a WebSocket to a server on localhost and turns each JSON command it sends into a call on a
 * listener. ConnectWithPassword reads the port from config and builds an API authenticator. It
 * then derives a 64-byte key from the password with PBKDF2-SHA256, base64-encodes it as the socket
 * password, wires the event handlers and connects. Incoming messages arrive on the socket's
 * thread, and ProcessMessage hands them to the UI control's thread, where DoProcessMessage
 * dispatches on the "command" field. The handlers and dispatch call Listener without a null check,
 * so it must be set before connecting.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using Newtonsoft.Json.Linq;
using log4net.Core;

namespace Selrinor
{
	public class AgentSocket
	{
		/// <summary>
		/// The control's thread is where message callbacks to the listener run, through Invoke in
		/// ProcessMessage.
		/// </summary>
		public AgentSocket(System.Windows.Forms.Control theControl)
		{
			_control = theControl;
		}
		
		/// <summary>
		/// Receives connect, failure, disconnect and data callbacks.
		/// </summary>
		public AgentSocketListener Listener { get; set; }

		/// <summary>
		/// Every FError built in this class uses this domain.
		/// </summary>
		public string GetErrorDomain()
		{
			return "AgentSocketErrorDomain";
		}

		/// <summary>
		/// The port is re-read before the existing-socket check, so it is refreshed even when the
		/// call then returns early. Each later failure is reported through
		/// AgentSocketConnectDidFail and returns without creating a socket.
		/// </summary>
		public void ConnectWithPassword(string thePassword)
		{
			// webSocketPort will come from Config file
			_webSocketPort = ArqConfig.DefaultWebSocketPort;
			FError err = null;
			ArqConfig config = ArqConfig.NewFromFile(ref err);
			// An unreadable config only logs and keeps the default port.
			if (config == null) {
				log.Error("error reading arq config: " + (err != null ? err.ToString() : null));
			} else {
				_webSocketPort = config.WebSocketPort;
			}
			
			// A second call while a socket exists does nothing and sends no callback.
			if (_socket != null) {
	        	log.Debug("socket already created");
				return;
			}

			err = null;
			_apiAuthenticator = APIAuthenticator.NewWithAppPassword(thePassword, ref err);
			if (_apiAuthenticator == null) {
				log.Error("failed to configure API authentication: " + err.Description);
				this.Listener.AgentSocketConnectDidFail(this, err);
				return;
			}

			string base64EncodedDerivedAppPassword = null;
			try {
                // Bytes 0–31 of the 64-byte buffer come from EncryptionKey and bytes 32–63 from
                // HMACKey. Base64 of 64 bytes is 88 characters. If either key is shorter than 32
                // bytes, BlockCopy throws and the catch below reports it.
                DerivedKeyPairCache.KeyPair keysKeyPair = DerivedKeyPairCache.Shared.GetPBKDF2SHA256DerivedKeys(thePassword, APIAuthenticator.Salt, APIAuthenticator.APP_PASSWORD_DERIVATION_ROUNDS);
                byte[] derivedAppPasswordData = new byte[64];
                System.Buffer.BlockCopy(keysKeyPair.EncryptionKey, 0, derivedAppPasswordData, 0, 32);
                System.Buffer.BlockCopy(keysKeyPair.HMACKey, 0, derivedAppPasswordData, 32, 32);
				base64EncodedDerivedAppPassword = Bytes.EncodeBase64(derivedAppPasswordData);
			} catch (Exception e) {
	        	log.Error("error making UTF-8 string from derived app password: " + e.Message);
				this.Listener.AgentSocketConnectDidFail(this, new FError(this.GetErrorDomain(), -1, e.Message));
			}
	        // After the catch, the encoded password is still null, so this stops the connect after
	        // the failure was reported.
	        if (base64EncodedDerivedAppPassword == null) {
	        	return;
	        }
	        
	        // Plain ws on the loopback host; the port comes from config or the default.
	        string myURLString = "ws://localhost:" + _webSocketPort.ToString();
	        _socket = new WebSocket(myURLString);
	        // The true argument asks websocket-sharp to send the credentials with the first
	        // handshake request, without waiting for an authentication challenge.
	        _socket.SetCredentials("administrator", base64EncodedDerivedAppPassword, true);
	        // A message that fails to process is only logged; the connection stays open and the
	        // listener gets no failure callback.
	        _socket.OnMessage += delegate(System.Object sender, MessageEventArgs e) {
	        	FError error = null;
	        	if (!this.ProcessMessage(e.RawData, ref error)) {
		        	log.Error("error processing web socket message: " + error.ToString());
	        	}
	        };
	        // Listener exceptions are caught here, so they don't escape into the socket library's
	        // event code.
	        _socket.OnOpen += delegate(System.Object sender, EventArgs e) {
	        	try {
		        	log.Debug("opened web socket");
		            this.Listener.AgentSocketDidConnect(this);
	        	} catch (Exception ex) {
		        	log.Error("exception in OnOpen: " + ex.ToString());
	        	}
	        };
	        // Errors after a successful open are reported through the same connect-failure
	        // callback.
	        _socket.OnError += delegate(System.Object sender, WebSocketSharp.ErrorEventArgs e) {
	        	log.Error("websocket error: " + e.Message);
	        	log.Debug("websocket error exception: " + (e.Exception != null ? e.Exception.ToString() : null));
	        	log.Debug("websocket error stack trace: " + (e.Exception != null ? e.Exception.StackTrace : null));
		        this.Listener.AgentSocketConnectDidFail(this, new FError(this.GetErrorDomain(), -1, e.Message));
	        };
	        // Clearing the field lets a later ConnectWithPassword create a new socket.
	        _socket.OnClose += delegate(System.Object sender, CloseEventArgs e) {
	        	_socket = null;
	        	this.Listener.AgentSocketDidDisconnect(this, e.Code);
	        };

	        _socket.Connect();
		}

		public void Disconnect()
		{
			// This does nothing if the socket was never created or has already closed, because
			// OnClose sets _socket to null. The field is read once, since OnClose runs on another thread.
			WebSocketSharp.WebSocket socket = _socket;
			if (socket != null) {
				socket.Close();
			}
		}

		/// <summary>
		/// Runs on the socket thread and blocks until the UI thread finishes DoProcessMessage. The
		/// lambda writes to the locals ret and myError because C# lambdas cannot capture ref
		/// parameters. The caller's error is set only on failure.
		/// </summary>
		private bool ProcessMessage(byte[] data, ref FError error)
		{
			bool ret = false;
			FError myError = null;
			_control.Invoke(new Action(() =>
				ret = this.DoProcessMessage(data, ref myError)
			));
			if (!ret) {
				error = myError;
			}
			return ret;
		}
		
		/// <summary>
		/// Returns true only when the command is known and its listener call returns without
		/// throwing. For example, {"command":"arqServerLogLevelDidChange","logLevel":3} calls
		/// AgentSocketLogLevelDidChange(3) and returns true. An unknown command returns false with
		/// its name in the error.
		/// </summary>
		private bool DoProcessMessage(byte[] data, ref FError error)
		{
			try {
		        JToken obj = JSONSerialization.JTokenWithData(data, ref error);
		        if (obj == null) {
		        	return false;
		        }
		        
		        // A message with no "command" key makes obj["command"] null, and the call throws;
		        // the catch below turns that into an error.
		        string command = obj["command"].Value<string>();
	        	log.Debug("incoming web socket message: " + command);
		        if (command.Equals("arqServerActivityDidUpdate")) {
		            Selrinor.Activity theActivity = new Selrinor.Activity(obj["activity"] as JObject);
		            this.Listener.AgentSocketActivityDidUpdate(this, theActivity);
		        } else if (command.Equals("arqServerBackupPlanWasAdded")) {
		            Selrinor.BackupPlan theBackupPlan = new Selrinor.BackupPlan(obj["backupPlan"] as JObject);
		            this.Listener.AgentSocketBackupPlanWasAdded(this, theBackupPlan);
		        } else if (command.Equals("arqServerBackupPlanWasModified")) {
		            Selrinor.BackupPlan theBackupPlan = new Selrinor.BackupPlan(obj["backupPlan"] as JObject);
		            this.Listener.AgentSocketBackupPlanWasModified(this, theBackupPlan);
		        } else if (command.Equals("arqServerStorageLocationWasAdded")) {
		            Selrinor.StorageLocation storageLocation = new Selrinor.StorageLocation(obj["storageLocation"] as JObject);
		            this.Listener.AgentSocketStorageLocationWasAdded(this, storageLocation);
		        } else if (command.Equals("arqServerStorageLocationWasModified")) {
		            Selrinor.StorageLocation storageLocation = new Selrinor.StorageLocation(obj["storageLocation"] as JObject);
		            this.Listener.AgentSocketStorageLocationWasModified(this, storageLocation);
		        } else if (command.Equals("arqLicenseDidChange")) {
		            JObject arqLicense = obj["arqLicense"] as JObject;
		            this.Listener.AgentSocketArqLicenseDidChange(this, arqLicense);
		        } else if (command.Equals("arqServerBackupPlanNoBackupsForDays")) {
		        	log.Debug("received command: arqServerBackupPlanNoBackupsForDays");
		            Selrinor.BackupPlan theBackupPlan = new Selrinor.BackupPlan(obj["backupPlan"] as JObject);
		            log.Debug("backup plan: " + theBackupPlan.PlanUUID);
		            // A negative or non-integer "days" value fails the unsigned conversion and is
		            // reported through the catch.
		            uint days = obj["days"].Value<uint>();
		            log.Debug("days: " + days.ToString());
		            this.Listener.AgentSocketBackupPlanNoBackups(this, theBackupPlan, days);
		        } else if (command.Equals("arqAgentConfigDidChange")) {
		            JToken arqAgentConfig = obj["arqAgentConfig"];
		            this.Listener.AgentSocketArqAgentConfigDidChange(this, arqAgentConfig as JObject);
		        } else if (command.Equals("arqServerLogLevelDidChange")) {
		            int logLevel = obj["logLevel"].Value<int>();
		            this.Listener.AgentSocketLogLevelDidChange(logLevel);
		        } else if (command.Equals("arqServerBackupRecordWasDeleted")) {
		            // JObjects helpers take a JObject, so the token is cast first.
		            JObject jsonObject = obj as JObject;
		            long databaseRowId = obj["storageLocationDbId"].Value<long>();
		            string backupSetUUID = obj["backupSetUUID"].Value<string>();
		            string backupFolderUUID = obj["backupFolderUUID"].Value<string>();
		            DateTime creationDate = JObjects.DateValue(jsonObject, "creationDate").Value;
		            this.Listener.AgentSocketBackupRecordWasDeleted(this, databaseRowId, backupSetUUID, backupFolderUUID, creationDate);
		        } else if (command.Equals("arqServerBackupRecordWasCreated")) {
		            long databaseRowId = obj["storageLocationDbId"].Value<long>();
		            JObject jsonObject = obj["json"] as JObject;
		            this.Listener.AgentSocketBackupRecordWasCreated(this, databaseRowId, jsonObject);
		        } else if (command.Equals("arqServerArq7UpdateAvailable")) {
		            JObject updateJSON = obj["updateJSON"] as JObject;
		            bool showImmediate = JObjects.BoolValue(obj as JObject, "showImmediate");
		            this.Listener.AgentSocketArq7UpdateAvailable(this, updateJSON, showImmediate);
		        } else if (command.Equals("arqServerSuppressAllUserNotificationsDidChange")) {
		            JToken updateJSON = obj["updateJSON"];
		            bool suppressAllUserNotifications = JObjects.BoolValue(obj as JObject, "suppressAllUserNotifications");
		            this.Listener.AgentSocketSuppressAllUserNotificationsDidChange(suppressAllUserNotifications);
		        } else if (command.Equals("arqServerBackupFolderWasDeleted")) {
		            long databaseRowId = obj["storageLocationDbId"].Value<long>();
		            string backupSetUUID = obj["backupSetUUID"].Value<string>();
		            string backupFolderUUID = obj["backupFolderUUID"].Value<string>();
		            this.Listener.AgentSocketBackupFolderWasDeleted(this, databaseRowId, backupSetUUID, backupFolderUUID);
		        } else if (command.Equals("arqServerComputerRemovedFromSubscription")) {
		            // Unlike the other commands, a missing storageLocationDbId here is allowed and
		            // becomes 0.
		            long databaseRowId = obj["storageLocationDbId"] != null ? obj["storageLocationDbId"].Value<long>() : 0;
		            string storageLocationName = JObjects.StringValue(obj as JObject, "storageLocationName");
		            this.Listener.AgentSocketComputerRemovedFromSubscription(this, databaseRowId, storageLocationName);
		        } else if (command.Equals("arqServerCacheUsageReportSendDidFail")) {
		            this.Listener.AgentSocketCacheUsageReportSendDidFail(this, JObjects.StringValue(obj as JObject, "errorMessage"));
		        } else {
		        	error = new FError(this.GetErrorDomain(), -1, "unknown web socket command: " + command);
		        	return false;
		        }
				return true;
			} catch (Exception e) {
				error = new FError(this.GetErrorDomain(), -1, e.Message);
				return false;
			}
		}
		
		/// <summary>
		/// The logger is named after the declaring class.
		/// </summary>
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Reset on each ConnectWithPassword call, from config or the default.
		/// </summary>
		int _webSocketPort;
		/// <summary>
		/// Non-null from creation until OnClose. Socket threads and callers both touch it, which is
		/// why Disconnect reads it once.
		/// </summary>
		WebSocketSharp.WebSocket _socket;
		System.Windows.Forms.Control _control;
		/// <summary>
		/// Assigned on each successful connect attempt; the shown code does not read it again.
		/// </summary>
		APIAuthenticator _apiAuthenticator;
	}
}
