/*
 * Describes a backup destination: its endpoint, schedule, budget, pre- and post-run programs and
 * request signature version, plus the credentials kept for it in the keychain. A target can be
 * built from explicit values, from a plist dictionary, or through TargetIO from a binary stream,
 * and ToPlist writes the dictionary form back. The target type is derived from the endpoint URI by
 * GetTargetTypeForEndpoint, except in the full constructor, which takes it as given. Secrets,
 * passphrases and per-computer encryption passwords live in the keychain under fixed labels, with
 * the target UUID or a computer UUID as the account.
 */
using System;
using System.IO;
using System.Text;

namespace Selrinor
{
	/// <summary>
	/// A backup destination.
	/// </summary>
	public class Target 
	{
		/// <summary>
		/// Keychain labels; each pairs with the target UUID as the account, except the encryption
		/// label, which is extended per computer.
		/// </summary>
		public const string ARQ_TARGET_KEYCHAIN_LABEL = "Arq Target";
		public const string ARQ_PASSPHRASE_KEYCHAIN_LABEL = "Arq Passphrase";
		public const string ARQ_ENCRYPTION_PASSWORD_LABEL = "Arq Encryption";

		private string uuid;
		private Uri endpoint;
		private TargetSchedule targetSchedule;
		private bool budgetEnabled;
		private int budgetGB;
		private double budgetDollars;
		/// <summary>
		/// Drives the display names. It is not read back from the plist, so a plist-built target
		/// always re-derives it from the endpoint.
		/// </summary>
		private TargetType targetType;
		private bool runPreflightExe;
		private string preflightExe;
		private string preflightExeArgs;
		private bool runPostflightExe;
		private string postflightExe;
		private string postflightExeArgs;
		private bool useS3IA;
		/// <summary>
		/// Taken from the plist when present; otherwise the plist constructor defaults it from the
		/// endpoint.
		/// </summary>
		private int awsRequestSignatureVersion;

		/// <summary>
		/// Contructor.
		/// </summary>
		/// <param name="theUUID">UUID</param>
		/// <param name="theEndpoint">Target endpoint (S3 endpoint)</param>
		/// <param name="theSchedule">Target backup schedule</param>
		public Target(string theUUID, Uri theEndpoint, TargetSchedule theSchedule, int theAWSRequestSignatureVersion) {
			this.uuid = theUUID;
			this.endpoint = theEndpoint;
			this.targetSchedule = theSchedule;
			// Budget, pre/postflight and S3 IA fields stay at their defaults (false, 0, null) in
			// this constructor; only the type is derived.
			this.targetType = GetTargetTypeForEndpoint(theEndpoint);
			this.awsRequestSignatureVersion = theAWSRequestSignatureVersion;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="theUUID">UUID</param>
		/// <param name="theEndpoint">Target endpoint (S3 endpoint)</param>
		/// <param name="theSchedule">Target backup schedule</param>
		/// <param name="theBudgetEnabled">Whether to enforce the budget.</param>
		/// <param name="theBudgetGB">Maximum data that can be stored on this target.</param>
		/// <param name="theTargetType">The type of this target: AWS, SFTP, WebDAV, etc.</param>
		public Target(string theUUID, Uri theEndpoint, TargetSchedule theSchedule, bool theBudgetEnabled, int theBudgetGB, double theBudgetDollars, TargetType theTargetType, bool theRunPreflightExe, string thePreflightExe, string thePreflightExeArgs, bool theRunPostflightExe, string thePostflightExe, string thePostflightExeArgs, bool theUseS3IA, int theAWSRequestSignatureVersion) {
			this.uuid = theUUID;
			this.endpoint = theEndpoint;
			this.targetSchedule = theSchedule;
			this.budgetEnabled = theBudgetEnabled;
			this.budgetGB = theBudgetGB;
			this.budgetDollars = theBudgetDollars;
			// The type is taken as passed, not derived from the endpoint, so a stored type is kept
			// even if the endpoint would map differently.
			this.targetType = theTargetType;
			this.runPreflightExe = theRunPreflightExe;
			this.preflightExe = thePreflightExe;
			this.preflightExeArgs = thePreflightExeArgs;
			this.runPostflightExe = theRunPostflightExe;
			this.postflightExe = thePostflightExe;
			this.postflightExeArgs = thePostflightExeArgs;
			this.useS3IA = theUseS3IA;
			this.awsRequestSignatureVersion = theAWSRequestSignatureVersion;
		}
		
		/// <summary>
		/// Constructor for reading from plist dict.
		/// </summary>
		/// <param name="thePlist">The plist dict.</param>
		public Target(DictNode thePlist)
		{
			// uuid, endpointDescription, targetSchedule, budgetEnabled and budgetGB are read
			// without a presence check. The keys below are optional and keep their defaults when
			// absent.
			this.uuid = thePlist.StringNodeForKey("uuid").StringValue();
			// The Uri constructor throws UriFormatException if the stored description is not a
			// valid URI.
			this.endpoint = new Uri(thePlist.StringNodeForKey("endpointDescription").StringValue());
			this.targetSchedule = new TargetSchedule(thePlist.DictNodeForKey("targetSchedule"));
			this.budgetEnabled = thePlist.BooleanNodeForKey("budgetEnabled").BoolValue();
			this.budgetGB = thePlist.IntegerNodeForKey("budgetGB").IntValue();
			if (thePlist.ContainsKey("budgetDollars")) {
				this.budgetDollars = thePlist.RealNodeForKey("budgetDollars").DoubleValue();
			}
			// The type is derived from the endpoint, never from the stored targetType key.
			this.targetType = GetTargetTypeForEndpoint(this.endpoint);
			if (thePlist.ContainsKey("runPreflightExe")) {
				this.runPreflightExe = thePlist.BooleanNodeForKey("runPreflightExe").BoolValue();
			}
			if (thePlist.ContainsKey("preflightExe")) {
				this.preflightExe = thePlist.StringNodeForKey("preflightExe").StringValue();
			}
			if (thePlist.ContainsKey("preflightExeArgs")) {
				this.preflightExeArgs = thePlist.StringNodeForKey("preflightExeArgs").StringValue();
			}
			if (thePlist.ContainsKey("runPostflightExe")) {
				this.runPostflightExe = thePlist.BooleanNodeForKey("runPostflightExe").BoolValue();
			}
			if (thePlist.ContainsKey("postflightExe")) {
				this.postflightExe = thePlist.StringNodeForKey("postflightExe").StringValue();
			}
			if (thePlist.ContainsKey("postflightExeArgs")) {
				this.postflightExeArgs = thePlist.StringNodeForKey("postflightExeArgs").StringValue();
			}
			if (thePlist.ContainsKey("useS3IA")) {
				this.useS3IA = thePlist.BooleanNodeForKey("useS3IA").BoolValue();
			}
			// Without a stored version, an endpoint that matches a known AWS S3 region gets 4 and
			// any other endpoint gets 2.
			if (thePlist.ContainsKey("awsRequestSignatureVersion")) {
				this.awsRequestSignatureVersion = thePlist.IntegerNodeForKey("awsRequestSignatureVersion").IntValue();
			} else if (AWSRegion.GetAWSRegionWithS3Endpoint(this.endpoint) != null) {
				this.awsRequestSignatureVersion = 4;
			} else {
				this.awsRequestSignatureVersion = 2;
			}
		}

		/// <summary>
		/// Used as the domain for the errors this class creates itself, such as the null-secret and
		/// missing-secret errors.
		/// </summary>
		public string ErrorDomain {
			get {
				return "TargetErrorDomain";
			}
		}

		public string UUID {
			get {
				return this.uuid;
			}
		}
		public TargetType TargetType {
			get {
				return this.targetType;
			}
		}
		
		/// <summary>
		/// Do we enforce the budged?
		/// </summary>
		public bool BudgetEnabled {
			get {
				return this.budgetEnabled;
			}
		}
		/// <summary>
		/// Maximum data in GB that can be stored on this target.
		/// </summary>
		public int BudgetGB {
			get {
				return this.budgetGB;
			}
		}
		public double BudgetDollars {
			get {
				return this.budgetDollars;
			}
		}
		public Uri Endpoint {
			get {
				return this.endpoint;
			}
		}
		public TargetSchedule TargetSchedule {
			get {
				return this.targetSchedule;
			}
		}
		/// <summary>
		/// The pre/postflight and S3 IA properties are the only settable ones; the rest are fixed
		/// after construction.
		/// </summary>
		public bool RunPreflightExe {
			get {
				return this.runPreflightExe;
			}
			set {
				this.runPreflightExe = value;
			}
		}
		public string PreflightExe {
			get {
				return this.preflightExe;
			}
			set {
				this.preflightExe = value;
			}
		}
		public string PreflightExeArgs {
			get {
				return this.preflightExeArgs;
			}
			set {
				this.preflightExeArgs = value;
			}
		}
		public bool RunPostflightExe {
			get {
				return this.runPostflightExe;
			}
			set {
				this.runPostflightExe = value;
			}
		}
		public string PostflightExe {
			get {
				return this.postflightExe;
			}
			set {
				this.postflightExe = value;
			}
		}
		public string PostflightExeArgs {
			get {
				return this.postflightExeArgs;
			}
			set {
				this.postflightExeArgs = value;
			}
		}
		public bool UseS3IA {
			get {
				return this.useS3IA;
			}
			set {
				this.useS3IA = value;
			}
		}
		public int AWSRequestSignatureVersion {
			get {
				return this.awsRequestSignatureVersion;
			}
		}

		/// <summary>
		/// Gets a type description that's easier to display to users.
		/// </summary>
		/// <returns>The display name.</returns>
		public string EndpointDisplayName {
			get {
				// Differs from TargetTypeDescription only for Local, which shows the last
				// component of the endpoint path instead of "Folder". Types without a case, such
				// as SFTP and S3Compatible, fall back to the endpoint host.
				switch (this.targetType) {
				case TargetType.OneDrive:
					return "OneDrive";
				case TargetType.SharePoint:
					return "SharePoint";
				case TargetType.AWS:
					return "Amazon Web Services";
				case TargetType.GoogleCloudStorage:
					return "Google Cloud Storage";
				case TargetType.GoogleDrive:
					return "Google Drive";
				case TargetType.Dropbox:
					return "Dropbox";
				case TargetType.AmazonDrive:
					return "Amazon Cloud Drive";
				case TargetType.B2:
					return "B2";
				case TargetType.Wasabi:
					return "Wasabi";
				case TargetType.Local:
					return Strings.GetLastPathComponent(Uris.GetPath(this.endpoint));
				default:
					return this.Endpoint.Host;
				}
			}
		}
		public string TargetTypeDescription {
			get {
				switch (this.targetType) {
				case TargetType.OneDrive:
					return "OneDrive";
				case TargetType.SharePoint:
					return "SharePoint";
				case TargetType.AWS:
					return "Amazon Web Services";
				case TargetType.GoogleCloudStorage:
					return "Google Cloud Storage";
				case TargetType.GoogleDrive:
					return "Google Drive";
				case TargetType.Dropbox:
					return "Dropbox";
				case TargetType.AmazonDrive:
					return "Amazon Cloud Drive";
				case TargetType.B2:
					return "B2";
				case TargetType.Local:
					return "Folder";
				case TargetType.Wasabi:
					return "Wasabi";
				default:
					return this.Endpoint.Host;
				}
			}
		}

		/// <summary>
		/// Retrieves the Secret Key that authenticates this target, e.g. S3 Secret Access Key, Dropbox section secret, OneDrive refresh token.
		/// </summary>
		/// <param name="error">Out error.</param>
		/// <returns>The secret key, or null.</returns>
		public string GetSecret(ref FError error)
		{
			KeychainItem item = KeychainFactory.GetKeychain().GetExistingItemWithLabelAndAccount(ARQ_TARGET_KEYCHAIN_LABEL, this.uuid, ref error);
			if (item == null) {
				// A -2 code from the keychain lookup is replaced by a TargetErrorDomain error with
				// code -25 that names the target UUID and endpoint; other errors pass through
				// unchanged.
				if (error.Code == -2) {
					error = new FError(this.ErrorDomain, -25, "Secret key not found for target " + this.UUID + " (" + this.Endpoint + ")");
				}
				return null;
			}
			// Stored bytes are decoded as UTF-8, the encoding SetSecret uses to store them.
			return System.Text.Encoding.UTF8.GetString(item.PasswordData);
		}

		/// <summary>
		/// Stores the secret that authenticates this target.
		/// </summary>
		/// <param name="theSecret">The secret.</param>
		/// <param name="error">On error, gets an error.</param>
		/// <returns>True for success, false for error.</returns>
		public bool SetSecret(string theSecret, ref FError error) {
			if (theSecret == null) {
				// A null secret is rejected with code -1 before the keychain is touched, so the
				// existing item is kept.
				error = new FError(this.ErrorDomain, -1, "'secret' is null");
				return false;
			}

			// Any existing item is removed first and the result ignored, so the create below runs
			// whatever the delete reports; the same error reference is passed to both calls.
			KeychainFactory.GetKeychain().DestroyItemWithLabelAndAccount(ARQ_TARGET_KEYCHAIN_LABEL, this.uuid, ref error);

			byte[] passwordData = System.Text.Encoding.UTF8.GetBytes(theSecret);
			return (KeychainFactory.GetKeychain().CreateOrUpdateItem(ARQ_TARGET_KEYCHAIN_LABEL, this.uuid, passwordData, ref error) != null);
		}

		/// <summary>
		/// Deletes the stored value of the target secret.
		/// </summary>
		/// <param name="error">Out error.</param>
		/// <returns>true on success; false on error</returns>
		public bool DeleteSecret(ref FError error) {
			// Removes only the secret; the passphrase and encryption passwords are kept under
			// their own labels.
			return KeychainFactory.GetKeychain().DestroyItemWithLabelAndAccount(ARQ_TARGET_KEYCHAIN_LABEL, this.uuid, ref error);
		}

		public string GetPassphrase(ref FError error) {
			KeychainItem item = KeychainFactory.GetKeychain().GetExistingItemWithLabelAndAccount(ARQ_PASSPHRASE_KEYCHAIN_LABEL, this.uuid, ref error);
			if (item == null) {
				return null;
			}
			return Encoding.UTF8.GetString(item.PasswordData);
		}

		public bool SetPassphrase(string thePassphrase, ref FError error) {
			if (thePassphrase == null) {
				error = new FError(ErrorDomain, -1, "passphrase is null");
				return false;
			}

			// Same delete-then-create sequence as SetSecret, under the passphrase label.
			KeychainFactory.GetKeychain().DestroyItemWithLabelAndAccount(ARQ_PASSPHRASE_KEYCHAIN_LABEL, this.uuid, ref error);

			byte[] passwordData = System.Text.Encoding.UTF8.GetBytes(thePassphrase);
			return (KeychainFactory.GetKeychain().CreateOrUpdateItem(ARQ_PASSPHRASE_KEYCHAIN_LABEL, this.uuid, passwordData, ref error) != null);
		}

		/// <summary>
		/// Deletes the stored value of the target passphrase.
		/// </summary>
		/// <param name="error">Out error.</param>
		/// <returns>true on success; false on error</returns>
		public bool DeletePassphrase(ref FError error) {
			return KeychainFactory.GetKeychain().DestroyItemWithLabelAndAccount(ARQ_PASSPHRASE_KEYCHAIN_LABEL, this.uuid, ref error);
		}

		public string GetEncryptionPasswordForComputerUUID(string theComputerUUID, ref FError error) {
			// The label is built from the last component of the endpoint path and the computer
			// UUID. For example, a path ending in "backups" and computer "ABC" give "Arq
			// Encryption_backups_ABC". SetEncryptionPasswordForComputerUUID builds the identical
			// label, so the two must change together.
			string label = ARQ_ENCRYPTION_PASSWORD_LABEL + "_" + Strings.GetLastPathComponent(Uris.GetPath(this.endpoint)) + "_" + theComputerUUID;
			KeychainItem item = KeychainFactory.GetKeychain().GetExistingItemWithLabelAndAccount(label, theComputerUUID, ref error);
			if (item == null) {
				return null;
			}
			return System.Text.Encoding.UTF8.GetString(item.PasswordData);
		}

		public bool SetEncryptionPasswordForComputerUUID(string thePassword, string theComputerUUID, ref FError error) {
			string label = ARQ_ENCRYPTION_PASSWORD_LABEL + "_" + Strings.GetLastPathComponent(Uris.GetPath(this.endpoint)) + "_" + theComputerUUID;
			// Deletes and then recreates the item, using the computer UUID as the account rather
			// than the target UUID.
			KeychainFactory.GetKeychain().DestroyItemWithLabelAndAccount(label, theComputerUUID, ref error);
			return KeychainFactory.GetKeychain().CreateOrUpdateItem(label, theComputerUUID, System.Text.Encoding.UTF8.GetBytes(thePassword), ref error) != null;
		}

		/// <summary>
		/// Store as a dictionary in a plist.
		/// </summary>
		/// <returns>A plist dict filled with key/value pairs.</returns>
		public DictNode ToPlist()
		{
			DictNode plist = new DictNode();
			// targetType is always written as "s3" whatever this.targetType holds; the plist
			// constructor ignores that key and derives the type from the endpoint.
			plist.PutString("targetType", "s3");
			plist.PutString("uuid", this.uuid);
			plist.PutString("endpointDescription", this.endpoint.ToString());
			// The schedule is nested as its own dictionary, which the TargetSchedule plist
			// constructor reads back.
			plist.Put("targetSchedule", this.targetSchedule.ToPlist());
			plist.PutBoolean("budgetEnabled", this.budgetEnabled);
			plist.PutInt("budgetGB", this.budgetGB);
			// Every optional key the plist constructor checks for is written here, so a round trip
			// restores them rather than falling back to defaults.
			plist.PutDouble("budgetDollars", this.budgetDollars);
			plist.PutBoolean("runPreflightExe", this.runPreflightExe);
			plist.PutString("preflightExe", this.preflightExe);
			plist.PutString("preflightExeArgs", this.preflightExeArgs);
			plist.PutBoolean("runPostflightExe", this.runPostflightExe);
			plist.PutString("postflightExe", this.postflightExe);
			plist.PutString("postflightExeArgs", this.postflightExeArgs);
			plist.PutBoolean("useS3IA", this.useS3IA);
			plist.PutInt("awsRequestSignatureVersion", this.awsRequestSignatureVersion);
			
			return plist;
		}
		
		/// <summary>
		/// Returns "Endpoint.Host:Endpoint.Path" if Endpoint.Host is defined, otherwise returns Endpoint.Path.
		/// </summary>
		public override string ToString()
		{
			if (this.endpoint.Host != null && !this.endpoint.Host.Equals("")) {
				return this.endpoint.Host + ":" + Uris.GetPath(this.endpoint);
			} else {
				return Uris.GetPath(this.endpoint);
			}
		}

		#region private

		/// <summary>
		/// Order matters: the named schemes are checked first, then a Wasabi S3 endpoint, then
		/// file, then an AWS S3 endpoint, and anything else is S3Compatible. Because the Wasabi
		/// check comes before the AWS one, an endpoint recognized by both lookups is Wasabi. Scheme
		/// comparison is exact, but System.Uri lower-cases the scheme.
		/// </summary>
		private TargetType GetTargetTypeForEndpoint(Uri theEndpoint) {
			if (theEndpoint.Scheme.Equals("onedrive")) {
				return TargetType.OneDrive;
			} else if (theEndpoint.Scheme.Equals("sharepoint")) {
				return TargetType.SharePoint;
			} else if (theEndpoint.Scheme.Equals("sftp")) {
				return TargetType.SFTP;
			} else if (theEndpoint.Scheme.Equals("googledrive")) {
				return TargetType.GoogleDrive;
			} else if (theEndpoint.Scheme.Equals("dropbox")) {
				return TargetType.Dropbox;
			} else if (theEndpoint.Scheme.Equals("googlecloudstorage")) {
				return TargetType.GoogleCloudStorage;
			} else if (theEndpoint.Scheme.Equals("amazondrive")) {
				return TargetType.AmazonDrive;
			} else if (theEndpoint.Scheme.Equals("b2")) {
				return TargetType.B2;
			} else if (WasabiRegion.GetWasabiRegionWithS3Endpoint(theEndpoint) != null) {
				return TargetType.Wasabi;
			} else if (theEndpoint.Scheme.Equals("file")) {
				return TargetType.Local;
			} else if (AWSRegion.GetAWSRegionWithS3Endpoint(theEndpoint) != null) {
				return TargetType.AWS;
			} else {
				return TargetType.S3Compatible;
			}
		}

		#endregion

		#region object

		/// <summary>
		/// Equality compares the two ToPlist dictionaries through DictNode.Equals. It therefore
		/// covers the persisted fields but not targetType, which ToPlist writes as the constant
		/// "s3".
		/// </summary>
		public override bool Equals(object obj) {
			if (obj == null || obj.GetType() != this.GetType()) {
				return false;
			}
			Target other = (Target)obj;
			DictNode thisPlist = this.ToPlist();
			DictNode otherPlist = other.ToPlist();
			return thisPlist.Equals(otherPlist);
		}

		/// <summary>
		/// Hashes only the endpoint, which is one part of what Equals compares.
		/// </summary>
		public override int GetHashCode() {
			return this.endpoint.GetHashCode();
		}

		#endregion
	}
}
