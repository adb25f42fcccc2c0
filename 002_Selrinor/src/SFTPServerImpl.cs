/*
 * Carries out the SFTPServer operations over one SSH.NET SftpClient that is created lazily. Each
 * public method locks the instance and calls its Locked counterpart. Most of these call Connect
 * first, then run the operation in a loop: a connection exception triggers Reconnect and another
 * try, and other exceptions become an FError. Results come back as null or false with the ref
 * error set, although several "not found" cases are reported as success. Because lock(this) is
 * reentrant, LockedCreateDirectory can call the public FileExistsAtPath and, recursively,
 * CreateDirectory on the same thread.
 */
using System;
using System.Collections.Generic;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Reflection;
using log4net;
namespace Selrinor
{
	public class SFTPServerImpl : SFTPServer, IDisposable
	{
		/// <summary>
		/// Fixed for the instance's lifetime; Connect builds every new client from it.
		/// </summary>
		private Renci.SshNet.ConnectionInfo connectionInfo;
		/// <summary>
		/// Null until Connect succeeds; Reconnect, a failed Connect and Dispose all set it back to
		/// null.
		/// </summary>
		private SftpClient sftpClient;

		public SFTPServerImpl(ConnectionInfo theCI)
		{
			connectionInfo = theCI;
		}

		public string GetErrorDomain()
		{
			return SFTPServerConstants.ErrorDomain;
		}
		public string GetWorkingDirectory(ref FError error)
		{
			// The instance lock means only one operation uses the single client at a time.
			lock(this){
				return LockedGetWorkingDirectory(ref error);
			}
		}
		private string LockedGetWorkingDirectory(ref FError error)
		{
			if(!Connect(ref error)){
				return null;
			}
			string retval = null;
			// tries goes 0, 1, 2: there are at most three attempts with two reconnects before the
			// connection error is returned.
			int tries = 0;
			while(true){
				try{
					retval = sftpClient.WorkingDirectory;
					break;
				}catch(SshConnectionException e){
					log.Debug("WorkingDirectory: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "GetWorkingDirectory: " + e.Message);
						retval = null;
						break;
					}
					if(!Reconnect(ref error)){
						retval = null;
						break;
					}
				}catch(Exception e){
					log.Debug("GetWorkingDirectory: " + e.ToString());
					error = new FError(GetErrorDomain(), -1, "GetWorkingDirectory: " + e.Message);
					retval = null;
					break;
				}
				tries++;
			}
			return retval;
		}
		public Dictionary<string, Item> GetItemsByName(Item theItem, string theDirectoryPath, ref FError error)
		{
			lock(this){
				return LockedGetItemsByName(theItem, theDirectoryPath, ref error);
			}
		}
		/// <summary>
		/// Maps each entry name to an Item, skipping "." and ".."; directories get no size or date.
		/// A missing or unreadable directory yields an empty map with no error, just like an empty
		/// directory.
		/// </summary>
		private Dictionary<string, Item> LockedGetItemsByName(Item theItem, string theDirectoryPath, ref FError error)
		{
			if(!Connect(ref error)){
				return null;
			}
			Dictionary<string, Item> retval = null;
			int tries = 0;
			while(true){
				try{
					// A fresh map on each attempt means a retry after a partial listing starts
					// clean; Dictionary.Add would otherwise throw on names already added.
					Dictionary<string, Item> itemMap = new Dictionary<string, Item>();
					foreach(SftpFile file in sftpClient.ListDirectory(theDirectoryPath, null)){
						if(!file.Name.Equals(".") && !file.Name.Equals("..")){
							Item e = new Item();
							e.Name = file.Name;
							e.IsDirectory = file.IsDirectory;
							if(!e.IsDirectory){
								e.FileSize = (ulong)file.Length;
								e.UtcFileLastModified = file.LastWriteTimeUtc;
							}
							itemMap.Add(e.Name, e);
						}
					}
					retval = itemMap;
					break;
				}catch(SshConnectionException e){
					log.Debug("ListDirectory: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "GetItemsByName(" + theDirectoryPath + "): " + e.Message);
						retval = null;
						break;
					}
					if(!Reconnect(ref error)){
						retval = null;
						break;
					}
				}catch(SftpPermissionDeniedException){
					retval = new Dictionary<string, Item>();
					break;
				}catch(SftpPathNotFoundException){
					retval = new Dictionary<string, Item>();
					break;
				}catch(Exception e){
					log.Debug("GetItemsByName(" + theDirectoryPath + "): " + e.ToString());
					error = new FError(GetErrorDomain(), -1, "GetItemsByName(" + theDirectoryPath + "): " + e.Message);
					retval = null;
					break;
				}
				tries++;
			}
			return retval;
		}
		public bool CreateDirectory(string thePath, ref FError error)
		{
			lock(this){
				return LockedCreateDirectory(thePath, ref error);
			}
		}
		/// <summary>
		/// Creates the directory and any missing ancestors. For /a/b/c when only /a exists: /a/b/c
		/// is missing, and so is its parent /a/b, so CreateDirectory(/a/b) runs first. That call
		/// finds /a present and makes /a/b, and then /a/b/c is made. An existing directory returns
		/// true, and an existing non-directory is an error.
		/// </summary>
		private bool LockedCreateDirectory(string thePath, ref FError error)
		{
			thePath = Strings.GetStringByDeletingTrailingSlash(thePath);
			// Only absolute paths are accepted, which guarantees the parent walk ends at a path
			// beginning with "/".
			if(!thePath.StartsWith("/")){
				error = new FError(GetErrorDomain(), -1, "can't create directory (doesn't begin with a slash): " + thePath);
				return false;
			}

			FError subError = null;
			bool exists = false;
			bool isDir = false;
			ulong dataSize = 0;
			DateTime lastModifiedUtc = DateTime.UtcNow;
			if(!FileExistsAtPath(ref exists, thePath, ref isDir, ref dataSize, ref lastModifiedUtc, ref error)){
				return false;
			}
			if(exists){
				if(!isDir){
					error = new FError(GetErrorDomain(), -1, thePath + " already exists and is not a directory");
					return false;
				}
				return true;
			}

			string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
			bool parentExists = false;
			if(!FileExistsAtPath(ref parentExists, parentPath, ref isDir, ref dataSize, ref lastModifiedUtc, ref subError)){
				return false;
			}
			// isDir was written by the parent lookup only if the parent was found, so it is
			// checked only together with parentExists.
			if(parentExists && !isDir){
				error = new FError(GetErrorDomain(), -1, "parent " + parentPath + " is not a directory");
				return false;
			}
			if(!parentExists && !CreateDirectory(parentPath, ref error)){
				return false;
			}
			log.Debug("sftp mkdir(" + thePath + ")");
			int tries = 0;
			bool retval;
			// Unlike the other loops, a connection exception here is retried for as long as
			// Reconnect succeeds, with no cap on attempts.
			while(true){
				try{
					if(!Connect(ref error)){
						retval = false;
						break;
					}
					try{
						sftpClient.CreateDirectory(thePath);
					}catch(Exception e){
						try{
							// Check for existence. A race condition allows for mkdir to fail.
							sftpClient.ListDirectory(thePath);
							retval = true;
							break;
						}catch(Exception){
							log.Debug("CreateDirectory(" + thePath + "): " + e.ToString());
							error = new FError(GetErrorDomain(), -1, "CreateDirectory(" + thePath + "): " + e.Message);
							retval = false;
							break;
						}
					}
				}catch(SshConnectionException e){
					log.Debug("CreateDirectory: " + e.ToString());
					if(!Reconnect(ref error)){
						retval = false;
						break;
					}
				}catch(Exception e){
					log.Debug("CreateDirectory(" + thePath + "): " + e.ToString());
					error = new FError(GetErrorDomain(), -1, "CreateDirectory(" + thePath + "): " + e.Message);
					retval = false;
					break;
				}
				tries++;
			}
			return retval;
		}
		public bool FileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error)
		{
			lock(this){
				return LockedFileExistsAtPath(ref exists, thePath, ref isDir, ref dataSize, ref lastModifiedUtc, ref error);
			}
		}
		/// <summary>
		/// Returns true whenever existence was decided, with exists false for a missing path, a
		/// generic "failure" SshException or permission denied. isDir, dataSize and lastModifiedUtc
		/// are written only when the path is found, and false is returned only on an error.
		/// </summary>
		private bool LockedFileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error)
		{
			if(!Connect(ref error)){
				return false;
			}
			int tries = 0;
			bool retval;
			while(true){
				try{
					SftpFileAttributes attrs = sftpClient.GetAttributes(thePath);
					isDir = attrs.IsDirectory;
					dataSize = (ulong)attrs.Size;
					// LastWriteTime is converted to UTC so callers get a UTC timestamp regardless
					// of how the library reports it.
					lastModifiedUtc = attrs.LastWriteTime.ToUniversalTime();
					exists = true;
					retval = true;
				}catch(SshConnectionException e){
					log.Debug("GetAttributes: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "FileExistsAtPath(" + thePath + "): " + e.Message);
						retval = false;
						break;
					}
					if(!Reconnect(ref error)){
						retval = false;
						break;
					}
					tries++;
					continue;
				}catch(SftpPathNotFoundException){
					log.Debug(thePath + " does not exist");
					exists = false;
					retval = true;
				}catch(Exception e){
					if(e is SshException && e.Message.Equals("failure", StringComparison.InvariantCultureIgnoreCase)){
						// Hardly any other way to get the exists==false error, with Renci.
						log.Debug("FileExistsAtPath(" + thePath + ") exception (returning exists == false): " + e.ToString());
						exists = false;
						retval = true;
						break;
					}
					if(e is SftpPermissionDeniedException){
						log.Debug("FileExistsAtPath(" + thePath + ") exception (returning exists == false): " + e.ToString());
						exists = false;
						retval = true;
						break;
					}
					log.Debug("FileExistsAtPath(" + thePath + "): " + e.ToString());
					error = new FError(GetErrorDomain(), -1, "FileExistsAtPath(" + thePath + "): " + e.Message);
					retval = false;
				}
				// Every outcome except a retried connection exception reaches this break, so each
				// path is tried once per connection.
				break;
			}
			return retval;
		}
		/// <summary>
		/// Read chunk size: 32 KiB.
		/// </summary>
		private static int BUFSIZE = 32768;
		public bool GetContentsOfRangeOfFileItem(Item theItem, long theOffset, long theLength, string theFullPath, System.IO.MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error)
		{
			lock(this){
				return LockedGetContentsOfRangeOfFileItem(theItem, theOffset, theLength, theFullPath, theOutBuffer, theDTD, ref error);
			}
		}
		/// <summary>
		/// Fills theOutBuffer with theLength bytes starting at theOffset. A negative length means
		/// reading to the end: for a 100-byte file at offset 30 that is 70 bytes. Reading stops
		/// early at end of file, so fewer bytes can come back with success. Error code -2 marks a
		/// missing file and -1 any other failure.
		/// </summary>
		private bool LockedGetContentsOfRangeOfFileItem(Item theItem, long theOffset, long theLength, string theFullPath, System.IO.MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error)
		{
			if(!Connect(ref error)){
				return false;
			}
			int tries = 0;
			bool retval;
			while(true){
				// Clearing the buffer on each attempt stops a retry from appending to a partial
				// earlier read.
				theOutBuffer.SetLength(0);

				try{
					using(SftpFileStream stream = sftpClient.OpenRead(theFullPath)){
						if(theLength < 0){
							log.Debug(theFullPath + " length=" + stream.Length);
							// theLength is overwritten, so a retry reuses the length computed on
							// the first attempt.
							theLength = stream.Length - theOffset;
						}
						if(theOffset > 0){
							stream.Seek(theOffset, System.IO.SeekOrigin.Begin);
						}
						byte[] buf = new byte[BUFSIZE];
						long nRead = 0;
						while(nRead < theLength){
							long readLen = theLength - nRead;
							if(readLen > BUFSIZE){
								readLen = BUFSIZE;
							}
							// readLen is at most BUFSIZE, so the int cast cannot overflow.
							int n = stream.Read(buf, 0, (int)readLen);
							if(n <= 0){
								break;
							}
							theOutBuffer.Write(buf, 0, n);
							nRead += n;
						}
						log.Debug("received " + nRead + " bytes from " + theFullPath + " at offset " + theOffset);
						retval = true;
						break;
					}
				}catch(SshConnectionException e){
					log.Debug("read: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "GetContentsOfFileItem(" + theFullPath + "): " + e.Message);
						retval = false;
						break;
					}
					if(!Reconnect(ref error)){
						retval = false;
						break;
					}
				}catch(Exception e){
					if(e.Message.Equals("No such file")){
						error = new FError(GetErrorDomain(), -2, theFullPath + " not found");
					}else{
						log.Debug("GetContentsOfFileItem(" + theFullPath + "): " + e.ToString());
						error = new FError(GetErrorDomain(), -1, "GetContentsOfFileItem(" + theFullPath + "): " + e.Message);
					}
					retval = false;
					break;
				}
				tries++;
			}
			return retval;
		}
		public bool CreateFile(System.IO.MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, ref FError error)
		{
			lock(this){
				return LockedCreateFile(stream, offset, length, theFullPath, theDTD, ref error);
			}
		}
		/// <summary>
		/// Creates or truncates the remote file, copies length bytes from offset in the memory
		/// stream, then reports the memory stream's whole length to the transfer delegate. If the
		/// delegate refuses, the call fails even though the file is already written.
		/// </summary>
		private bool LockedCreateFile(System.IO.MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, ref FError error)
		{
			if(!Connect(ref error)){
				return false;
			}
			int tries = 0;
			bool retval;
			while(true){
				try{
					SftpFileStream sfStream = sftpClient.Open(theFullPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
					using(sfStream){
						// Breaking out of the using block still disposes the remote stream before
						// the loop exits.
						if(!Streams.CopyFromStreamToStream(stream, offset, length, sfStream, ref error)){
							retval = false;
							break;
						}
					}
					HTTPThrottle throttle = null;
					if(theDTD != null && !theDTD.DataTransferDidUploadBytes((ulong)stream.Length, ref throttle, ref error)){
						retval = false;
						break;
					}
					retval = true;
				}catch(SshConnectionException e){
					log.Debug("OpenWrite: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "CreateFile(" + theFullPath + ") connection exception: " + e.Message);
						retval = false;
						break;
					}
					if(!Reconnect(ref error)){
						retval = false;
						break;
					}
					tries++;
					continue;
				}catch(Exception e){
					log.Debug("CreateFile(" + theFullPath + "): " + e.ToString());
					error = new FError(GetErrorDomain(), -1, "CreateFile(" + theFullPath + "): " + e.Message);
					retval = false;
				}
				break;
			}
			return retval;
		}
		public byte[] ComputeSHA1OfFile(string theFullPath, ref FError error)
		{
			lock(this){
				return LockedComputeSHA1OfFile(theFullPath, ref error);
			}
		}
		/// <summary>
		/// Takes the size from the file attributes before opening the file, then hashes that many
		/// bytes from the start of the stream.
		/// </summary>
		private byte[] LockedComputeSHA1OfFile(string theFullPath, ref FError error)
		{
			if(!Connect(ref error)){
				return null;
			}
			int tries = 0;
			byte[] retval;
			while(true){
				try{

					SftpFileAttributes fileAttrs = null;
					SftpFileStream fileStream = null;

					fileAttrs = sftpClient.GetAttributes(theFullPath);
					fileStream = sftpClient.OpenRead(theFullPath);

					using(fileStream){
						retval = SHA1Hash.ComputeHash(fileStream, 0, fileAttrs.Size);
						break;
					}
				}catch(SshConnectionException e){
					log.Debug("GetAttributes: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "ComputeHashOfFile(" + theFullPath + "): " + e.Message);
						retval = null;
						break;
					}
					if(!Reconnect(ref error)){
						retval = null;
						break;
					}
				}catch(Exception e){
					log.Debug("ComputeHashOfFile(" + theFullPath + "): " + e.ToString());
					error = new FError(GetErrorDomain(), -1, "ComputeHashOfFile(" + theFullPath + "): " + e.Message);
					retval = null;
					break;
				}
				tries++;
			}
			return retval;
		}
		public bool RenameItem(string theFromPath, string theToPath, ref FError error)
		{
			lock(this){
				return LockedRenameItem(theFromPath, theToPath, ref error);
			}
		}
		/// <summary>
		/// When the rename fails with a non-connection SshException and both paths exist, the
		/// target is deleted and the rename retried. So renaming a to b over an existing b fails
		/// once, deletes b and then succeeds. If either path is missing, the original message is
		/// reported. These retries share tries with the connection-retry limit.
		/// </summary>
		private bool LockedRenameItem(string theFromPath, string theToPath, ref FError error)
		{
			if(!Connect(ref error)){
				return false;
			}
			int tries = 0;
			while(true){
				try{
					sftpClient.RenameFile(theFromPath, theToPath);
				}catch(SshConnectionException e){
					log.Debug("RenameFile: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "RenameFile(" + theFromPath + "," + theToPath + "): " + e.Message);
						return false;
					}
					if(!Reconnect(ref error)){
						return false;
					}
					tries++;
					continue;
				}catch(SshException e){
					log.Debug("RenameFile: " + e.ToString());
					try{
						if(!sftpClient.Exists(theFromPath) || !sftpClient.Exists(theToPath)){
							error = new FError(GetErrorDomain(), -1, "RenameFile(" + theFromPath + "," + theToPath + "): " + e.Message);
							return false;
						}
						sftpClient.DeleteFile(theToPath);
					}catch(SshException e2){
						log.Debug("failed to delete existing file " + theToPath + ": " + e2.Message);
						error = new FError(GetErrorDomain(), -1, "RenameFile(" + theFromPath + "," + theToPath + "): " + e.Message);
						return false;
					}
					tries++;
					continue;
				}catch(Exception e){
					log.Debug("RenameFile(" + theFromPath + "," + theToPath + "): " + e.ToString());
					error = new FError(GetErrorDomain(), -1, "RenameFile(" + theFromPath + "," + theToPath + "): " + e.Message);
					return false;
				}
				break;
			}
			return true;
		}
		public bool RemoveFileAtPath(string theFullPath, ref FError error)
		{
			lock(this){
				return LockedRemoveFileAtPath(theFullPath, ref error);
			}
		}
		/// <summary>
		/// Deleting a path that does not exist counts as success. This covers the not-found
		/// exception and messages containing "does not exist", equal to "No such file", or ending
		/// in "is not a valid file path".
		/// </summary>
		private bool LockedRemoveFileAtPath(string theFullPath, ref FError error)
		{
			if(!Connect(ref error)){
				return false;
			}
			int tries = 0;
			bool retval;
			while(true){
				try{
					sftpClient.Delete(theFullPath);
					retval = true;
				}catch(SshConnectionException e){
					log.Debug("Delete: " + e.ToString());
					if(tries > 1){
						error = new FError(GetErrorDomain(), -1, "RemoveItem(" + theFullPath + "): " + e.Message);
						retval = false;
						break;
					}
					if(!Reconnect(ref error)){
						retval = false;
						break;
					}
					tries++;
					continue;
				}catch(SftpPathNotFoundException){
					retval = true;
				}catch(Exception e){
					log.Debug("SFTP delete exception: " + e.ToString());
					if(e.Message.ToLower().Contains("does not exist")){
						retval = true;
						break;
					}
					if(e.Message.Equals("No such file")){
						retval = true;
						break;
					}
					if(e.Message.EndsWith("is not a valid file path")){
						log.Debug("remove " + theFullPath + " returning true (error was " + e.Message + ")");
						retval = true;
						break;
					}
					error = new FError(GetErrorDomain(), -1, "RemoveItem(" + theFullPath + "): " + e.Message);
					retval = false;
				}
				break;
			}
			return retval;
		}
		/// <summary>
		/// Always returns ulong.MaxValue without contacting the server, so callers see no space
		/// limit.
		/// </summary>
		public ulong? GetFreeBytesAtPath(string thePath, ref FError error)
		{
			return new ulong?(ulong.MaxValue);
		}

		/// <summary>
		/// Does nothing if a client already exists, without checking that it is still connected.
		/// Otherwise it connects a new client with a one-minute operation timeout. On failure the
		/// client is disposed and cleared, so the next call starts over, and error code -38 is
		/// returned.
		/// </summary>
		private bool Connect(ref FError error)
		{
			if(sftpClient == null){
				sftpClient = new SftpClient(connectionInfo);
				sftpClient.OperationTimeout = new TimeSpan(0,1,0);
				try{
					log.Debug("connecting to " + connectionInfo.Host);
					sftpClient.Connect();
					log.Debug("connected to " + connectionInfo.Host);
				}catch(Exception e){
					log.Debug("SFTP connect exception: " + e.ToString());
					sftpClient.Dispose();
					sftpClient = null;
					error = new FError(SFTPServerConstants.ErrorDomain, -38, "failed to connect to " + connectionInfo.Host + ": " + e.Message);
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Drops the current client (disconnecting it first if it is connected) and connects a
		/// fresh one from connectionInfo.
		/// </summary>
		private bool Reconnect(ref FError error)
		{
			if(sftpClient != null){
				if(sftpClient.IsConnected){
					log.Debug("disconnecting from " + connectionInfo.Host);
					sftpClient.Disconnect();
				}
				sftpClient.Dispose();
				sftpClient = null;
			}
			return Connect(ref error);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Closes and clears the client; a later operation would reconnect through Connect because
		/// sftpClient is null again.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(disposing) {
				if(sftpClient != null){
					if(sftpClient.IsConnected){
						log.Debug("disconnecting from " + connectionInfo.Host);
						sftpClient.Disconnect();
					}
					sftpClient.Dispose();
					sftpClient = null;
				}
			}
		}

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
