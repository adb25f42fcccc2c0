using System;
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// A network volume with its Unix path, Windows path and username.
	/// </summary>
	public class NetworkVolume
	{
		/// <summary>
		/// Keychain label shared by all volumes. Each password is found by this label plus the
		/// volume's UUID as account, so changing the UUID loses access to the stored password.
		/// </summary>
		private const string NETWORK_VOLUME_KEYCHAIN_LABEL = "Arq Network Volume";

		private string uuid;
		private string unixPath;
		private string windowsPath;
		private string username;

		/// <summary>
		/// Constructor.
		/// </summary>
		public NetworkVolume(string theUUID,
			string theUnixPath,
			string theWindowsPath,
			string theUsername)
		{
			this.uuid = theUUID;
			this.unixPath = theUnixPath;
			this.windowsPath = theWindowsPath;
			this.username = theUsername;
		}

		/// <summary>
		/// UUID
		/// </summary>
		public string UUID {
			get {
				return this.uuid;
			}
		}

		/// <summary>
		/// Username
		/// </summary>
		public string Username {
			get {
				return this.username;
			}
		}

		/// <summary>
		/// Unix Path
		/// </summary>
		public string UnixPath {
			get {
				return this.unixPath;
			}
		}

		/// <summary>
		/// Windows Path
		/// </summary>
		public string WindowsPath {
			get {
				return this.windowsPath;
			}
		}

		/// <summary>
		/// The error domain that this network volume reports.
		/// </summary>
		/// <returns></returns>
		public string GetErrorDomain() {
			return "NetworkVolumeErrorDomain";
		}

		/// <summary>
		/// Fetches the stored password.
		/// </summary>
		/// <param name="error">On error, gets an error.</param>
		/// <returns></returns>
		public string GetPassword(ref FError error) {
			// Returns null when the keychain has no matching item, leaving the error as the
			// keychain set it.
			KeychainItem item = KeychainFactory.GetKeychain().GetExistingItemWithLabelAndAccount(NETWORK_VOLUME_KEYCHAIN_LABEL, this.UUID, ref error);
			if (item == null) {
				return null;
			}
			// Decoded as UTF-8, the same encoding SetPassword uses.
			return System.Text.Encoding.UTF8.GetString(item.PasswordData);
		}

		/// <summary>
		/// Stores the password in the keychain.
		/// </summary>
		/// <param name="thePassword">The password.</param>
		/// <param name="error">On error, gets an error.</param>
		/// <returns>True for success, false for error.</returns>
		public bool SetPassword(string thePassword, ref FError error) {
			byte[] passwordData = System.Text.Encoding.UTF8.GetBytes(thePassword);
			// True only when the keychain returned the stored item.
			return (KeychainFactory.GetKeychain().CreateOrUpdateItem(NETWORK_VOLUME_KEYCHAIN_LABEL, this.UUID, passwordData, ref error) != null);
		}

		/// <summary>
		/// Deletes the password from the keychain.
		/// </summary>
		/// <param name="error">On error, gets an error.</param>
		/// <returns>True for success, false for error.</returns>
		public bool DeletePassword(ref FError error) {
			return KeychainFactory.GetKeychain().DestroyItemWithLabelAndAccount(NETWORK_VOLUME_KEYCHAIN_LABEL, this.UUID, ref error);
		}

		/// <summary>
		/// Is this object the same as the other.
		/// </summary>
		/// <param name="obj">The other object.</param>
		/// <returns>True or false.</returns>
		public override bool Equals(object obj) {
			// Requires an exact type match, so a subclass instance never equals a base instance.
			if (obj == null || obj.GetType() != this.GetType()) {
				return false;
			}
			NetworkVolume other = (NetworkVolume)obj;
			// UUID is compared with its own Equals, so this instance needs a non-null UUID.
			return this.uuid.Equals(other.uuid) && Objects.AreEqual(this.unixPath, other.unixPath) && Objects.AreEqual(this.windowsPath, other.windowsPath) && Objects.AreEqual(this.username, other.username);
		}

		/// <summary>
		/// Hash code is the hash code of UUID.
		/// </summary>
		/// <returns>This object's hash code.</returns>
		public override int GetHashCode() {
			// Uses only the UUID. Equals also requires the UUIDs to match, so equal volumes hash
			// alike.
			return this.uuid.GetHashCode();
		}

		#region logging

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		#endregion
	}
}
