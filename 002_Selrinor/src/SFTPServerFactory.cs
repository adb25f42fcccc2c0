/*
 * Keeps one process-wide pool of SFTP connectors, keyed by the full set of connection credentials.
 * GetSFTPServer first builds an SSH.NET ConnectionInfo, which checks that a password or key is
 * given and loads any key file. It then, under the pool lock, either reuses an idle entry with
 * identical host, port, user, password, key path and passphrase, or wraps a new SFTPServerImpl.
 * Callers hand an entry back by disposing it, which only marks it idle and records the release
 * time. A background thread checks every two seconds and closes and drops entries that have been
 * idle for more than ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Reflection;
using log4net;

namespace Selrinor
{
	public class SFTPServerFactory
	{
		/// <summary>
		/// The only instance; the constructor is private, and the instance is created when the type
		/// is initialized, which also starts the cleanup thread.
		/// </summary>
		public static SFTPServerFactory SharedFactory {
			get {
				return sharedFactory;
			}
		}

		/// <summary>
		/// Forwards every SFTPServer call to the wrapped connector and also carries the credentials
		/// that the pool matches on. Disposing it does not close the connection; it returns the
		/// entry to the pool.
		/// </summary>
		public class PooledSFTPServer : SFTPServer, IDisposable
		{
			/// <summary>
			/// Read and written by the factory under the pool lock; true while a caller holds this
			/// entry.
			/// </summary>
			private bool inUse;
			/// <summary>
			/// Keeps its default value (DateTime.MinValue) until the entry is first released; the
			/// cleanup thread measures idle time from it.
			/// </summary>
			private DateTime releasedDate;
			private string hostname;
			private int port;
			private string username;
			private string password;
			private string privateKeyPath;
			private string passphrase;
			private Renci.SshNet.ConnectionInfo connectionInfo;
			private SFTPServer sftpServer;

			public PooledSFTPServer(bool theInUse, string theHostname, int thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, Renci.SshNet.ConnectionInfo theCI, SFTPServer theSFTPServer){
				inUse = theInUse;
				hostname = theHostname;
				port = thePort;
				username = theUsername;
				password = thePassword;
				privateKeyPath = thePrivateKeyPath;
				passphrase = thePassphrase;
				connectionInfo = theCI;
				sftpServer = theSFTPServer;
			}

			public bool InUse {
				get {
					return inUse;
				}
				// Setting false stamps the current UTC time, which restarts the ten-second idle
				// window each time the entry is released.
				set {
					inUse = value;
					if(!inUse){
						releasedDate = DateTime.UtcNow;
					}
				}
			}
			public DateTime ReleasedDate {
				get {
					return releasedDate;
				}
			}
			public string Hostname {
				get {
					return hostname;
				}
			}
			public int Port {
				get {
					return port;
				}
			}
			public string Username {
				get {
					return username;
				}
			}
			public string Password {
				get {
					return password;
				}
			}
			public string PrivateKeyPath {
				get {
					return privateKeyPath;
				}
			}
			public string Passphrase {
				get {
					return passphrase;
				}
			}
			public SFTPServer SFTPServer {
				get {
					return sftpServer;
				}
			}

			public string GetErrorDomain() {
				return sftpServer.GetErrorDomain();
			}
			public string GetWorkingDirectory(ref FError error) {
				return sftpServer.GetWorkingDirectory(ref error);
			}
			public Dictionary<string, Item> GetItemsByName(Item theItem, string theDirectoryPath, ref FError error){
				return sftpServer.GetItemsByName(theItem, theDirectoryPath, ref error);
			}
			public bool CreateDirectory(string thePath, ref FError error){
				return sftpServer.CreateDirectory(thePath, ref error);
			}
			public bool FileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error){
				return sftpServer.FileExistsAtPath(ref exists, thePath, ref isDir, ref dataSize, ref lastModifiedUtc, ref error);
			}
			public bool GetContentsOfRangeOfFileItem(Item theItem, long theOffset, long theLength, string theFullPath, System.IO.MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error){
				return sftpServer.GetContentsOfRangeOfFileItem(theItem, theOffset, theLength, theFullPath, theOutBuffer, theDTD, ref error);
			}
			public bool CreateFile(System.IO.MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, ref FError error){
				return sftpServer.CreateFile(stream, offset, length, theFullPath, theDTD, ref error);
			}
			public byte[] ComputeSHA1OfFile(string theFullPath, ref FError error){
				return sftpServer.ComputeSHA1OfFile(theFullPath, ref error);
			}
			public bool RenameItem(string theFromPath, string theToPath, ref FError error){
				return sftpServer.RenameItem(theFromPath, theToPath, ref error);
			}
			public bool RemoveFileAtPath(string theFullPath, ref FError error){
				return sftpServer.RemoveFileAtPath(theFullPath, ref error);
			}
			public ulong? GetFreeBytesAtPath(string thePath, ref FError error){
				return sftpServer.GetFreeBytesAtPath(thePath, ref error);
			}

			/// <summary>
			/// Standard dispose pattern; there is no finalizer work, and the call only hands the
			/// entry back to the shared factory.
			/// </summary>
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}

			protected virtual void Dispose(bool disposing)
			{
				if(disposing){
					// Marks the entry idle rather than closing it, so the open connection can be
					// reused. A second Dispose only marks it idle again and refreshes the release
					// time.
					SFTPServerFactory.sharedFactory.ReleasePooledSFTPServer(this);
				}
			}
		}

		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static SFTPServerFactory sharedFactory = new SFTPServerFactory();

		/// <summary>
		/// Background thread running CleanUpMain for the life of the process.
		/// </summary>
		private Thread cleanupThread;
		/// <summary>
		/// All reads and changes of this list and of entries' InUse happen under lock(pool), both
		/// here and in the cleanup thread.
		/// </summary>
		private List<PooledSFTPServer> pool = new List<PooledSFTPServer>();

		/// <summary>
		/// The thread is a background thread, so its endless loop does not keep the process alive
		/// at exit.
		/// </summary>
		private SFTPServerFactory()
		{
			cleanupThread = new Thread(new ThreadStart(this.CleanUpMain));
			cleanupThread.IsBackground = true;
			cleanupThread.Start();
		}

		/// <summary>
		/// Returns null, with error set by MakeConnectionInfo, when no credentials are given or the
		/// key cannot be loaded. The ConnectionInfo is built on every call, even though it is only
		/// kept when a new entry is created.
		/// </summary>
		public SFTPServer GetSFTPServer(string theHostname, int thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, ref FError error)
		{
			ConnectionInfo ci = MakeConnectionInfo(theHostname, thePort, theUsername, thePassword, thePrivateKeyPath, thePassphrase, ref error);
			if(ci == null){
				return null;
			}

			PooledSFTPServer pooledSFTPServer = null;
			lock(pool){
				foreach(PooledSFTPServer p in pool){
					if(!p.InUse){
						// A match needs all six values equal; the entry is claimed inside the
						// lock, so two callers never receive the same idle entry.
						if(Objects.AreEqual(theHostname, p.Hostname) && thePort == p.Port && Objects.AreEqual(theUsername, p.Username) && Objects.AreEqual(thePassword, p.Password) && Objects.AreEqual(thePrivateKeyPath, p.PrivateKeyPath) && Objects.AreEqual(thePassphrase, p.Passphrase)){
							p.InUse = true;
							pooledSFTPServer = p;
							break;
						}
					}
				}
				if(pooledSFTPServer == null){
					// New entries start in use. SFTPServerImpl only stores the ConnectionInfo here
					// and connects on its first operation.
					pooledSFTPServer = new PooledSFTPServer(true, theHostname, thePort, theUsername, thePassword, thePrivateKeyPath, thePassphrase, ci, new SFTPServerImpl(ci));
					pool.Add(pooledSFTPServer);
					log.Debug("total pooled sftp connectors: " + pool.Count);
				}
			}
			return pooledSFTPServer;
		}
		public void ReleasePooledSFTPServer(PooledSFTPServer svr)
		{
			// Taking the lock keeps the release from interleaving with a cleanup pass that is
			// inspecting InUse and ReleasedDate.
			lock(pool){
				svr.InUse = false;
			}
		}

		/// <summary>
		/// Needs a password, a key path or both. The password adds password and
		/// keyboard-interactive methods, and the key adds a key method, in that order. On any
		/// failure it sets error and returns null.
		/// </summary>
		private ConnectionInfo MakeConnectionInfo(string theHostname, int thePort, string theUsername, string thePassword, string thePrivateKeyPath, string thePassphrase, ref FError error)
		{
			if(thePassword == null && thePrivateKeyPath == null){
				error = new FError(SFTPServerConstants.ErrorDomain, -1, "no password and no private key given for SFTP connection to " + theHostname);
				return null;
			}
			List<AuthenticationMethod> authMethods = new List<AuthenticationMethod>();
			if(thePassword != null){
				authMethods.Add(new PasswordAuthenticationMethod(theUsername, System.Text.Encoding.UTF8.GetBytes(thePassword)));
			
				KeyboardInteractiveAuthenticationMethod kiam = new KeyboardInteractiveAuthenticationMethod(theUsername);
				// Answers every keyboard-interactive prompt whose text contains "Password"
				// (case-insensitive) with the password; other prompts get no response.
				kiam.AuthenticationPrompt += (object sender, Renci.SshNet.Common.AuthenticationPromptEventArgs e) => {
					foreach (Renci.SshNet.Common.AuthenticationPrompt prompt in e.Prompts) {
						if (prompt.Request.IndexOf("Password", StringComparison.InvariantCultureIgnoreCase) != -1) {
							prompt.Response = thePassword;
						}
					}
				};

				authMethods.Add(kiam);
			}
			if(thePrivateKeyPath != null){
				// A null result means GetWindowsPath has already set error.
				string normalizedPrivateKeyPath = Strings.GetWindowsPath(thePrivateKeyPath, ref error);
				if(normalizedPrivateKeyPath == null){
					return null;
				}
				// Any exception while loading the key file, such as a missing file or a wrong
				// passphrase, is reported with the normalized path and the exception message.
				try{
					PrivateKeyFile pkf = null;
					if(thePassphrase != null){
						pkf = new PrivateKeyFile(normalizedPrivateKeyPath, thePassphrase);
					}else{
						pkf = new PrivateKeyFile(normalizedPrivateKeyPath);
					}
					authMethods.Add(new PrivateKeyAuthenticationMethod(theUsername, pkf));
				}catch(Exception e){
					log.Debug("SFTPServer.MakeConnectionInfo exception: " + e.ToString());
					error = new FError(SFTPServerConstants.ErrorDomain, -1, normalizedPrivateKeyPath + ": " + e.Message);
					return null;
				}
			}
			ConnectionInfo ci = new ConnectionInfo(theHostname, thePort, theUsername, authMethods.ToArray());
			return ci;
		}

		/// <summary>
		/// Runs forever. A released entry is disposed on the first pass more than ten seconds after
		/// its release; because passes are two seconds apart, that is about 10 to 12 seconds after
		/// release.
		/// </summary>
		private void CleanUpMain()
		{
			log.Debug("SFTPServerFactory cleanup thread started");
			while(true){
				try{
					lock(pool){
						// Removals are collected and applied after the loop, because removing from
						// a List inside its own foreach throws.
						List<PooledSFTPServer> killedList = new List<PooledSFTPServer>();
						foreach(PooledSFTPServer p in pool){
							if(!p.InUse){
								DateTime allowableReleaseDate = p.ReleasedDate;
								allowableReleaseDate = allowableReleaseDate.AddSeconds(10);
								if(allowableReleaseDate.CompareTo(DateTime.UtcNow) < 0){
									// Disposing inside the lock means no caller can claim the
									// entry while its connection is being closed.
									p.SFTPServer.Dispose();
									killedList.Add(p);
								}
							}
						}
						foreach(PooledSFTPServer p in killedList){
							pool.Remove(p);
						}
						if(killedList.Count > 0){
							log.Debug("total pooled sftp connectors now: " + pool.Count);
						}
					}
				}catch(Exception e){
					log.Error("unexpected exception in SFTPServerFactory cleanup thread: " + e.Message);
					log.Debug(e.ToString());
				}
				Thread.Sleep(2000);
			}
		}
	}
}
