/*
 * Runs a local HTTP listener on a background thread and answers keychain requests from the app.
 * Start must be called first: it opens the listener and starts Run, which accepts connections
 * until Stop closes the listener. Run passes each connection to a thread-pool thread running
 * Handle. Handle buffers the whole request body and lets Execute read the request and call the
 * matching Keychain method. It then sends Execute's reply, or a false flag and the error when
 * Execute fails.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// The agent's request port (http://127.0.0.1:49030/), which the app's AgentConnection POSTs
    /// to: each request is a StringIO name and its arguments; a reply starts with a BooleanIO
    /// success flag, followed by the result or by the error in FError.ToArray's layout.
    /// </summary>
    public class Server
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string AgentConnectionUri = "http://127.0.0.1:49030/";

        private readonly AgentAppController agentAppController;
        private readonly BackupWorker backupWorker;
        private readonly ValidationWorker validationWorker;
        private HttpListener listener;

        public Server(AgentAppController theAgentAppController, BackupWorker theBackupWorker, ValidationWorker theValidationWorker)
        {
            agentAppController = theAgentAppController;
            backupWorker = theBackupWorker;
            validationWorker = theValidationWorker;
        }

        public static string GetErrorDomain()
        {
            return "ServerErrorDomain";
        }

        public void Start()
        {
            listener = new HttpListener();
            // Only requests addressed to the loopback address match this prefix.
            listener.Prefixes.Add(AgentConnectionUri);
            listener.Start();
            log.Info("request server listening on " + AgentConnectionUri);
            Thread thread = new Thread(Run);
            // A background thread, so the accept loop does not keep the process alive on its own.
            thread.IsBackground = true;
            thread.Name = "request server thread";
            thread.Start();
        }

        /// <summary>
        /// Stop requires Start first, since listener is only created there. Closing the listener
        /// makes the blocked GetContext in Run throw, which ends the loop.
        /// </summary>
        public void Stop()
        {
            listener.Close();
        }

        private void Run()
        {
            while (listener.IsListening) {
                HttpListenerContext context;
                try {
                    // GetContext blocks until a request arrives. Its exception after Close is the
                    // normal way the loop ends, so it is logged only at debug level.
                    context = listener.GetContext();
                } catch (Exception e) {
                    log.Debug("request server stopped: " + e.Message);
                    return;
                }
                // Each request runs on a pool thread, so one slow keychain call does not hold up
                // accepting the next. context is declared inside the loop, so each lambda captures
                // its own request.
                ThreadPool.QueueUserWorkItem(state => Handle(context));
            }
        }

        private void Handle(HttpListenerContext theContext)
        {
            try {
                byte[] reply;
                using (MemoryStream request = new MemoryStream())
                using (MemoryStream response = new MemoryStream()) {
                    // The body is copied into memory so Execute reads a complete, seekable stream.
                    // Position is rewound because CopyTo leaves it at the end.
                    theContext.Request.InputStream.CopyTo(request);
                    request.Position = 0;
                    FError error = null;
                    if (!Execute(request, response, ref error)) {
                        log.Debug("request failed: " + error);
                        // Any partial output is discarded, so the failure reply holds only the
                        // false flag and the error bytes.
                        response.SetLength(0);
                        BooleanIO.Write(false, response);
                        byte[] errorBytes = error.ToArray();
                        response.Write(errorBytes, 0, errorBytes.Length);
                    }
                    reply = response.ToArray();
                }
                theContext.Response.ContentType = "binary/octet-stream";
                theContext.Response.ContentLength64 = reply.Length;
                theContext.Response.OutputStream.Write(reply, 0, reply.Length);
                theContext.Response.Close();
            } catch (Exception e) {
                log.Error("exception handling request: " + e.Message);
                // Abort drops the connection without a reply, so the app sees a failed transfer
                // rather than a truncated body.
                theContext.Response.Abort();
            }
        }

        // The only requests the app sends are RemoteKeychain's.
        private bool Execute(Stream theRequest, MemoryStream theResponse, ref FError error)
        {
            // Every request starts with name, label and account in that order, even a destroy;
            // only CreateOrUpdateItem then adds password bytes. A success reply is true followed
            // by the item's label, account and password data. A destroy replies with true alone.
            string name = null;
            string label = null;
            string account = null;
            if (!StringIO.Read(ref name, theRequest, ref error)
                || !StringIO.Read(ref label, theRequest, ref error)
                || !StringIO.Read(ref account, theRequest, ref error)) {
                return false;
            }
            Keychain keychain = KeychainFactory.GetKeychain();
            KeychainItem item = null;
            if (name == "Keychain.GetExistingItemWithLabelAndAccount") {
                item = keychain.GetExistingItemWithLabelAndAccount(label, account, ref error);
            } else if (name == "Keychain.CreateOrUpdateItem") {
                byte[] passwordData = null;
                if (!DataIO.Read(ref passwordData, theRequest, ref error)) {
                    return false;
                }
                item = keychain.CreateOrUpdateItem(label, account, passwordData, ref error);
            } else if (name == "Keychain.DestroyItemWithLabelAndAccount") {
                if (!keychain.DestroyItemWithLabelAndAccount(label, account, ref error)) {
                    return false;
                }
                BooleanIO.Write(true, theResponse);
                return true;
            } else {
                // An unknown name is reported only after its three strings have been read, since
                // the name is not known before that.
                error = new FError(GetErrorDomain(), -1, "unknown request " + name);
                return false;
            }
            // A null item counts as failure, with error as the keychain call set it.
            if (item == null) {
                return false;
            }
            BooleanIO.Write(true, theResponse);
            StringIO.Write(item.Label, theResponse);
            StringIO.Write(item.Account, theResponse);
            DataIO.Write(item.PasswordData, theResponse);
            return true;
        }
    }
}
