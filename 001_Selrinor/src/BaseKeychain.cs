/*
 * Stores each secret as two files under the user's application-data folder. <label>/<account>.key
 * holds the password bytes encrypted with Windows DPAPI for the current user, and .entropy holds
 * the 256 random bytes passed as extra entropy to that encryption. GetPath builds the shared base
 * path and rejects null names; reading, writing and deleting each handle both files as a pair.
 * Failures are reported through the ref FError under this class's error domain, with -2 for a
 * missing item and -1 for bad arguments or crypto failures, and the methods return null or false.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using log4net;

namespace Selrinor {
	public class BaseKeychain : Keychain {
		private static readonly ILog log = LogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType );

		public string GetErrorDomain() {
			return "KeychainErrorDomain";
		}
		
		public KeychainItem GetExistingItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error) {
			string itemPath = GetPath(theLabel, theAccount, ref error);
			if (itemPath == null) {
				return null;
			}
			
			using (MemoryStream baos = new MemoryStream()) {
				// get encrypted data
				if (!FileManager.SharedFileManager.GetContentsOfFile(itemPath + ".key", baos, ref error)) {
					// A missing .key file becomes code -2 and names label:account, so callers can
					// tell "no such item" apart from other read errors. Those other errors are
					// logged and passed through unchanged.
					if (error.Code == FError.ERROR_NOT_FOUND) {
						error = new FError(GetErrorDomain(), -2, "keychain item not found for " + theLabel + ":" + theAccount);
					}
					else {
						log.Error("failed to read " + itemPath + ": " + error.Description);
					}
					return null;
				}
				byte[] encryptedData = baos.ToArray();
				// One stream serves both reads. Emptying it here keeps the entropy bytes from
				// being appended to the ciphertext.
				baos.SetLength(0);
				
				if (!FileManager.SharedFileManager.GetContentsOfFile(itemPath + ".entropy", baos, ref error)) {
					if (error.Code == FError.ERROR_NOT_FOUND) {
						error = new FError(GetErrorDomain(), -2, error.Description);
					}
					return null;
				}
				byte[] entropy = baos.ToArray();
				
				byte[] bytes = null;
				// Decryption only succeeds with the same entropy bytes and the same Windows user
				// that encrypted the data. A mismatched .entropy file or a different account ends
				// in the catch with code -1.
				try {
					// https://msdn.microsoft.com/en-us/library/system.security.cryptography.protecteddata%28v=vs.110%29.aspx
					bytes = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
				}
				catch (Exception e) {
					error = new FError(GetErrorDomain(), -1, "failed to decrypt keychain item: " + e.Message);
					return null;
				}
				
				return new KeychainItem(theLabel, theAccount, bytes);
			} // using (MemoryStream...
		}
		
		public KeychainItem CreateOrUpdateItem(string theLabel, string theAccount, byte[] thePasswordData, ref FError error) {
			string itemPath = GetPath(theLabel, theAccount, ref error);
			if (itemPath == null) {
				return null;
			}
			// New random entropy is made on every write, so after an update the old entropy no
			// longer matches the new .key.
			byte[] entropy = new byte[256];
			using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(entropy);
			}
			
			byte[] encryptedData = null;
			// https://msdn.microsoft.com/en-us/library/system.security.cryptography.protecteddata%28v=vs.110%29.aspx
			try {
				encryptedData = ProtectedData.Protect(thePasswordData, entropy, DataProtectionScope.CurrentUser);
			}
			catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, "failed to encrypt keychain item: " + e.Message);
				return null;
			}
			
			string tempDirPath = FileManager.SharedFileManager.GetTempDirectory();
			if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(itemPath, ref error)) {
				return null;
			}
			// The prior entropy is read with a separate error variable. On a first-time create,
			// where no .entropy exists yet, this keeps an error out of the caller's FError.
			byte[] oldEntropy = null;
			using (MemoryStream oldStream = new MemoryStream()) {
				FError readError = null;
				if (FileManager.SharedFileManager.GetContentsOfFile(itemPath + ".entropy", oldStream, ref readError)) {
					oldEntropy = oldStream.ToArray();
				}
			}
			// Entropy is written before the key. If the key write then fails, the old .key is
			// still on disk, so the old entropy is written back to keep that pair decryptable.
			if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(tempDirPath, entropy, "keychain item", itemPath + ".entropy", ref error)) {
				return null;
			}
			if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(tempDirPath, encryptedData, "keychain item", itemPath + ".key", ref error)) {
				if (oldEntropy != null) {
					FError restoreError = null;
					FileManager.SharedFileManager.WriteDataAtomicallyToFile(tempDirPath, oldEntropy, "keychain item", itemPath + ".entropy", ref restoreError);
				}
				return null;
			}
			return new KeychainItem(theLabel, theAccount, thePasswordData);
		}
		
		public bool DestroyItemWithLabelAndAccount(string theLabel, string theAccount, ref FError error) {
			string itemPath = GetPath(theLabel, theAccount, ref error);
			if (itemPath == null) {
				return false;
			}
			// Each file is removed only if it exists, so an absent or half-deleted item still
			// returns true. The first removal failure returns false at once with the error set.
			foreach (string suffix in new string[] { ".key", ".entropy" }) {
				string filePath = itemPath + suffix;
				if (FileManager.SharedFileManager.ItemExistsAtPath(filePath)) {
					if (!FileManager.SharedFileManager.RemoveItemAtPath(filePath, ref error)) {
						return false;
					}
				}
			}
			return true;
		}
		
		private string GetPath(string theLabel, string theAccount, ref FError error) {
			if (theLabel == null) {
				error = new FError(GetErrorDomain(), -1, "label may not be null");
				return null;
			}
			if (theAccount == null) {
				error = new FError(GetErrorDomain(), -1, "account may not be null");
				return null;
			}
			// Example: label L and account a give <converted app-data folder>/keychain/L/a, and
			// the item files are .../a.key and .../a.entropy. Label and account are joined exactly
			// as given.
			string winPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Arq7");
			string arqDir = Strings.GetUnixPathForWindowsPath(winPath, ref error);
			if (arqDir == null) {
				return null;
			}
			return arqDir + "/keychain/" + theLabel + "/" + theAccount;
		}
	}
}
