// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: the request server on http://localhost:<agentRequestPort>/ (the
// encrypted, HMAC-signed JSON that SelrinorAgentAPI sends and checks) and the WebSocket on
// ws://localhost:<webSocketPort> that AgentSocket listens to. The handlers are in Agent.*.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;

namespace Selrinor
{
	public class AgentError : Exception
	{
		public int Code { get; private set; }

		public AgentError(int theCode, string theMessage) : base(theMessage)
		{
			Code = theCode;
		}

		public static AgentError NotFound(string theWhat)
		{
			return new AgentError(FError.ERROR_NOT_FOUND, theWhat + " not found");
		}
	}

	// One connected app; the agent only sends to it.
	public class AppSession : WebSocketBehavior
	{
	}

	public partial class Agent
	{
		public class Request
		{
			public string Method;
			public string Path;
			public JObject Params;
			public string[] Args;         // what follows a handler registered as ".../*"
		}

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private const string ERROR_DOMAIN = "AgentStandInErrorDomain";

		private readonly object _lock = new object();
		private readonly string _dataDir;
		private StandInState _state;
		private APIAuthenticator _authenticator;
		private HttpListener _listener;
		private WebSocketServer _socketServer;
		private Timer _scheduler;
		private readonly Dictionary<string, Func<Request, object>> _handlers = new Dictionary<string, Func<Request, object>>();

		public Agent(string theDataDir)
		{
			_dataDir = theDataDir;
			Directory.CreateDirectory(Path.Combine(_dataDir, "logs"));
			_state = File.Exists(StatePath) ? JsonConvert.DeserializeObject<StandInState>(File.ReadAllText(StatePath, Encoding.UTF8)) : new StandInState();
			// Jobs do not outlive the process that ran them.
			foreach (StoredActivity a in _state.Activities.Where(a => !a.IsFinished)) {
				a.JSON["aborted"] = true;
				a.JSON["abortReason"] = "the agent stopped";
				a.JSON["message"] = "Stopped";
				a.JSON["finishedTime"] = Now();
			}
			Save();
			ApplyLogLevel();
			if (_state.DerivedAppPassword == null) {
				SetAppPassword("password");
			}
			FError error = null;
			_authenticator = APIAuthenticator.NewWithDerivedAppPassword(Convert.FromBase64String(_state.DerivedAppPassword), ref error);
			RegisterSettingsHandlers();
			RegisterStorageHandlers();
			RegisterBackupHandlers();
			RegisterArq5Handlers();
		}

		private string StatePath { get { return Path.Combine(_dataDir, "state.json"); } }

		public void Start(int theRequestPort, int theWebSocketPort)
		{
			_listener = new HttpListener();
			_listener.Prefixes.Add("http://localhost:" + theRequestPort + "/");
			_listener.Start();
			new Thread(ListenLoop) { IsBackground = true }.Start();

			_socketServer = new WebSocketServer(IPAddress.Loopback, theWebSocketPort);
			_socketServer.AuthenticationSchemes = WebSocketSharp.Net.AuthenticationSchemes.Basic;
			_socketServer.Realm = "AgentStandIn";
			// AgentSocket logs in as "administrator" with the base64 of the 64-byte derived key pair.
			_socketServer.UserCredentialsFinder = identity => identity.Name == "administrator" ? new WebSocketSharp.Net.NetworkCredential("administrator", DerivedAppPassword()) : null;
			_socketServer.AddWebSocketService<AppSession>("/");
			_socketServer.Start();

			_scheduler = new Timer(delegate { StartScheduledBackups(); }, null, 30000, 30000);
			log.Info("agent stand-in listening on http://localhost:" + theRequestPort + "/ and ws://localhost:" + theWebSocketPort + ", data in " + _dataDir);
		}

		public void Stop()
		{
			_scheduler?.Dispose();
			_socketServer?.Stop();
			_listener?.Close();
		}

		// Keeps only the derived keys: what the request HMAC and the socket's Basic auth check.
		private void SetAppPassword(string thePassword)
		{
			DerivedKeyPairCache.KeyPair keys = DerivedKeyPairCache.Shared.GetPBKDF2SHA256DerivedKeys(thePassword, APIAuthenticator.Salt, APIAuthenticator.APP_PASSWORD_DERIVATION_ROUNDS);
			byte[] derived = keys.EncryptionKey.Concat(keys.HMACKey).ToArray();
			FError error = null;
			APIAuthenticator auth = APIAuthenticator.NewWithDerivedAppPassword(derived, ref error);
			lock (_lock) {
				_state.DerivedAppPassword = Bytes.EncodeBase64(derived);
				_authenticator = auth;
			}
		}

		private string DerivedAppPassword()
		{
			lock (_lock) {
				return _state.DerivedAppPassword;
			}
		}

		private void ApplyLogLevel()
		{
			// HSLogLevel: NONE, ERROR, WARN, INFO, DEBUG.
			log4net.Core.Level[] levels = { log4net.Core.Level.Off, log4net.Core.Level.Error, log4net.Core.Level.Warn, log4net.Core.Level.Info, log4net.Core.Level.Debug };
			LogManager.GetRepository().Threshold = levels[Math.Max(0, Math.Min(levels.Length - 1, _state.LogLevel))];
		}

		private void Register(string theMethod, string thePath, Func<Request, object> theHandler)
		{
			_handlers[theMethod + " " + thePath] = theHandler;
		}

		private void ListenLoop()
		{
			while (_listener.IsListening) {
				HttpListenerContext context;
				try {
					context = _listener.GetContext();
				} catch (Exception) {
					return;
				}
				ThreadPool.QueueUserWorkItem(delegate { Handle(context); });
			}
		}

		private void Handle(HttpListenerContext theContext)
		{
			HttpListenerRequest req = theContext.Request;
			HttpListenerResponse resp = theContext.Response;
			byte[] body;
			using (MemoryStream ms = new MemoryStream()) {
				req.InputStream.CopyTo(ms);
				body = ms.ToArray();
			}
			APIAuthenticator auth;
			lock (_lock) {
				auth = _authenticator;
			}
			byte[] output;
			try {
				if (req.Url.AbsolutePath == "/" && req.HttpMethod == "GET") {
					output = Encoding.UTF8.GetBytes(ReceiveOAuthRedirect(req.QueryString["code"]));
					resp.ContentType = "text/plain; charset=utf-8";
				} else {
					output = Encrypted(auth, Dispatch(auth, req, body), resp);
				}
				resp.StatusCode = 200;
			} catch (Exception e) {
				AgentError ae = e as AgentError ?? new AgentError(-1, e.Message);
				if (!(e is AgentError)) {
					log.Error("error handling " + req.HttpMethod + " " + req.Url.AbsolutePath, e);
				}
				log.Debug(req.HttpMethod + " " + req.Url.AbsolutePath + " -> " + ae.Code + " " + ae.Message);
				resp.StatusCode = ae.Code == FError.ERROR_NOT_FOUND ? 404 : ae.Code == FError.ERROR_INVALID_PASSWORD ? 401 : 400;
				resp.ContentType = "application/json";
				output = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new FError(ERROR_DOMAIN, ae.Code, ae.Message).ToJSON()));
			}
			try {
				resp.ContentLength64 = output.Length;
				resp.OutputStream.Write(output, 0, output.Length);
				resp.Close();
			} catch (Exception e) {
				log.Debug("error writing response: " + e.Message);
			}
		}

		private byte[] Dispatch(APIAuthenticator theAuth, HttpListenerRequest theReq, byte[] theBody)
		{
			// The same check the client's key makes: the HMAC over the date and the body as sent
			// (no body for GET). Another app password gives another key, so it fails here.
			string date = theReq.Headers["X-Selrinor-Date"];
			string hmac = theReq.Headers["X-Selrinor-HMAC"];
			bool isGet = theReq.HttpMethod == "GET";
			if (date == null || hmac == null || !theAuth.Base64HMACForDateString(date, isGet ? new byte[0] : theBody).Equals(hmac)) {
				throw new AgentError(FError.ERROR_INVALID_PASSWORD, "invalid app password");
			}
			Request r = new Request { Method = theReq.HttpMethod, Path = theReq.Url.AbsolutePath, Params = new JObject() };
			if (isGet) {
				foreach (string key in theReq.QueryString.AllKeys.Where(k => k != null)) {
					string value = theReq.QueryString[key];
					long n;
					r.Params[key] = long.TryParse(value, out n) ? (JToken)n : value;
				}
			} else if (theBody.Length > 0) {
				FError error = null;
				byte[] plain = theAuth.Decrypt(theBody, ref error);
				JObject p = plain == null ? null : JSONSerialization.JObjectWithData(plain, ref error);
				if (p == null) {
					throw new AgentError(-1, error.Description);
				}
				r.Params = p;
			}
			Func<Request, object> handler;
			if (!_handlers.TryGetValue(r.Method + " " + r.Path, out handler)) {
				string key = _handlers.Keys.Where(k => k.EndsWith("/*") && (r.Method + " " + r.Path).StartsWith(k.Substring(0, k.Length - 1))).OrderByDescending(k => k.Length).FirstOrDefault();
				if (key == null) {
					throw new AgentError(-1, "unknown request: " + r.Method + " " + r.Path);
				}
				handler = _handlers[key];
				r.Args = r.Path.Substring(key.Length - 2 - r.Method.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
			}
			log.Debug(r.Method + " " + r.Path);
			object result = handler(r);
			if (result is string) {
				return Encoding.UTF8.GetBytes((string)result);
			}
			return Encoding.UTF8.GetBytes((result as JToken ?? new JObject()).ToString(Formatting.None));
		}

		// The response the client decrypts, signed over its date and the encrypted bytes.
		private static byte[] Encrypted(APIAuthenticator theAuth, byte[] thePlain, HttpListenerResponse theResp)
		{
			FError error = null;
			byte[] data = theAuth.Encrypt(thePlain, ref error);
			if (data == null) {
				throw new AgentError(-1, error.Description);
			}
			string date = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
			theResp.ContentType = "binary/octet-stream";
			theResp.Headers["X-Selrinor-Date"] = date;
			theResp.Headers["X-Selrinor-HMAC"] = theAuth.Base64HMACForDateString(date, data);
			return data;
		}

		// Sends one AgentSocket message, {command, ...}, to every connected app.
		private void Push(string theCommand, JObject theFields)
		{
			JObject message = new JObject { ["command"] = theCommand };
			message.Merge(theFields);
			try {
				_socketServer?.WebSocketServices["/"].Sessions.Broadcast(message.ToString(Formatting.None));
			} catch (Exception e) {
				log.Debug("push failed: " + e.Message);
			}
		}

		// What a response or message carries: a copy, as jobs go on changing the state.
		private JObject Copy(JObject theJSON)
		{
			lock (_lock) {
				return (JObject)theJSON.DeepClone();
			}
		}

		private void Save()
		{
			lock (_lock) {
				BackupStore.WriteJSON(StatePath, JToken.FromObject(_state));
			}
		}

		private long NewId()
		{
			lock (_lock) {
				return _state.NextId++;
			}
		}

		private static long Now()
		{
			return (long)DateTime.UtcNow.TimeIntervalSince1970();
		}

		private static string Required(Request theReq, string theKey)
		{
			string value = JObjects.StringValue(theReq.Params, theKey);
			if (string.IsNullOrEmpty(value)) {
				throw new AgentError(-1, "missing parameter " + theKey);
			}
			return value;
		}

		// A Unix-style path (as the app sends) in this platform's form.
		private static string NativePath(string thePath)
		{
			FError error = null;
			string path = Strings.GetWindowsPath(thePath, ref error);
			if (path == null) {
				throw new AgentError(-1, error.Description);
			}
			return path;
		}

		// Strings.GetStringByAppendingPathComponent makes "//x" of "/" and "x".
		private static string JoinPath(string thePath, string theComponent)
		{
			if (string.IsNullOrEmpty(theComponent) || theComponent == "/") {
				return thePath;
			}
			return thePath == null ? null : thePath.TrimEnd('/') + "/" + theComponent.TrimStart('/');
		}

		private static string UnixPath(string theNativePath)
		{
			FError error = null;
			string path = Strings.GetUnixPathForWindowsPath(theNativePath, ref error);
			if (path == null) {
				throw new AgentError(-1, error.Description);
			}
			return path;
		}
	}
}
