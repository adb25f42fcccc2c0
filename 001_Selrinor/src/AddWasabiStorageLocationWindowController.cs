/*
 * Drives a two-step dialog flow for adding a Wasabi storage location: a credentials form first,
 * then a bucket-and-region chooser. Both forms are built with this controller and write the user's
 * edits into its properties, and the controller raises WasabiContinueEnabledChanged and
 * UseExistingBucketChanged so the forms can update. WasabiOK lists buckets with the entered keys;
 * on success it fills the bucket and region lists, proposes an unused bucket name and opens the
 * chooser, while a 403 falls back to asking for a bucket name directly. Success and cancel paths
 * end by calling the handler stored by ShowModalWindowWithCompletionHandler, so that method must
 * run before any form button is used.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
	public class AddWasabiStorageLocationWindowController
	{
		// Events

		public event EventHandler WasabiContinueEnabledChanged = delegate { };
		public event EventHandler UseExistingBucketChanged = delegate { };

		// Constructor

		public AddWasabiStorageLocationWindowController(Form theParentForm)
		{
			this._parentForm = theParentForm;

			string[] args = Environment.GetCommandLineArgs();
			// Exactly two arguments after the executable path prefill both keys and enable
			// Continue; the fields are set directly, so no change event fires before the form
			// exists.
			if (args.Length == 3) { // For testing only.
				this._wasabiAccessKeyId = args[1];
				this._wasabiSecretAccessKey = args[2];
				this._wasabiContinueEnabled = true;
			}
			// The form is built last, so anything it reads from this controller already includes
			// the prefilled keys.
			this._form = new AddWasabiStorageLocationForm(this);
		}

		// Public propereties

		public string WasabiAccessKeyId {
			get { return this._wasabiAccessKeyId; }
			set {
				// Calling Equals on the current value relies on the field starting as an empty
				// string; an unchanged value skips the re-check and its event.
				if (!this.WasabiAccessKeyId.Equals(value)) {
					this._wasabiAccessKeyId = value;
					this.ResetWasabiContinueEnabled();
				}
			}
		}
		private void ResetWasabiContinueEnabled() {
			// Continue is enabled only when both keys are non-empty, e.g. id "abc" with an empty
			// secret gives false.
			this.WasabiContinueEnabled = this._wasabiAccessKeyId.Length > 0 && this._wasabiSecretAccessKey.Length > 0;
		}
		public bool WasabiContinueEnabled {
			get { return this._wasabiContinueEnabled; }
			set {
				this._wasabiContinueEnabled = value;
				// Raises the event on every set, even when the value is unchanged; the empty
				// delegate initializer keeps the invocation list non-null.
				this.WasabiContinueEnabledChanged(this, new EventArgs());
			}
		}
		public string WasabiSecretAccessKey {
			get { return this._wasabiSecretAccessKey; }
			set {
				this._wasabiSecretAccessKey = value;
				this.ResetWasabiContinueEnabled();
			}
		}
		public bool EnableUseExistingBucket { get; set; }
		public bool UseExistingBucket {
			get { return this._useExistingBucket; }
			set {
				if (this._useExistingBucket != value) {
					this._useExistingBucket = value;
					// Firing only on an actual change keeps the form's handler, which sets both
					// radio buttons, from looping back through their CheckedChanged handlers.
					this.UseExistingBucketChanged(this, new EventArgs());
				}
			}
		}
		public List<String> ExistingWasabiBucketNames {
			get; set;
		}
		public int SelectedBucketNameIndex { get; set; }
		public List<string> RegionNames { get; set; }
		public List<string> RegionDisplayNames { get; set; }
		public int SelectedRegionNameIndex { get; set; }
		public string WasabiBucketName { get; set; }

		// Public methods

		public void ShowModalWindowWithCompletionHandler(Action<ModalResponse, StorageLocation> handler) {
			// The handler is stored before ShowDialog blocks, because the form's buttons call
			// WasabiOK or WasabiCancel, which invoke it.
			this._handler = handler;
			this._form.ShowDialog(this._parentForm);
		}
		public void WasabiOK() {
			FError error = null;
			// Listing buckets against the fixed endpoint and us-east-1 doubles as a credential
			// check; a null result means failure with error filled in.
			List<string> bucketNames = ArqAgentAPI.Shared.S3BucketNamesForURL("https://s3.wasabisys.com", this.WasabiAccessKeyId, this.WasabiSecretAccessKey, "us-east-1", ref error);
			if (bucketNames == null) {
				this.EnableUseExistingBucket = false;
				// A 403 can arrive either as the error code itself or as an HTTPStatusCode entry
				// in the user info.
				if (error.Code == 403 || (error.UserInfo.GetLong("HTTPStatusCode") == 403)) {
					// Perhaps the credentials aren't good for ListAllMyBuckets;
					// ask for a bucket name and try to create a StorageLocation with that.
					this._form.Visible = false;
					this._form.Close();
					EnterBucketNameWindowController controller = new EnterBucketNameWindowController(this._parentForm);
					controller.ShowModalWindowWithCompletionHandler(delegate (ModalResponse response, string theBucketName) {
						if (response == ModalResponse.OK) {
							// Create flag false and region "unused": the typed bucket is treated
							// as already existing.
							StorageLocation sl = ArqAgentAPI.Shared.AddWasabiStorageLocation(this.WasabiAccessKeyId, this.WasabiSecretAccessKey, theBucketName, false, "unused", ref error);
							if (sl == null) {
								AlertWindowController alert = new AlertWindowController("Error", error.Description);
								// On failure, dismissing the alert cancels the whole flow instead
								// of returning to a form.
								alert.ShowModalDialog(this._form, delegate (ModalResponse alertResponse) {
									this._form.Visible = false;
									this._form.Close();
									this._handler(ModalResponse.Cancel, null);
								});
							} else {
								this._handler(ModalResponse.OK, sl);
							}
						} else {
							this._form.Visible = false;
							this._form.Close();
							this._handler(ModalResponse.Cancel, null);
						}
					});
				} else {
					// Other errors leave the credentials form open so the keys can be corrected.
					AlertWindowController alert = new AlertWindowController("Error", error.Description);
					alert.ShowModalDialog(this._form, delegate (ModalResponse response) {
					});
				}
			} else {
				this._form.Visible = false;
				this._form.Close();
				// Defaults to creating a bucket; use-existing is offered only when the listing
				// returned at least one name.
				this.UseExistingBucket = false;
				this.EnableUseExistingBucket = bucketNames.Count > 0;
				this.ExistingWasabiBucketNames = bucketNames;
				List<string> displayNames = new List<string>();
				List<string> regionNames = new List<string>();
				List<WasabiRegion> regions = WasabiRegion.AllRegions;
				// Region names and display names are filled in parallel, so an index chosen from
				// the display list picks the matching region name.
				for (int i = 0; i < regions.Count; i++) {
					WasabiRegion region = regions[i];
					regionNames.Add(region.RegionName);
					displayNames.Add(region.ToString());
				}
				this.RegionNames = regionNames;
				this.RegionDisplayNames = displayNames;
				// Proposes a name from the lowercased access key id, adding -1, -2 and so on until
				// it is not an existing bucket; e.g. id ABC with abc-arq and abc-arq-1 taken
				// yields abc-arq-2.
				this.WasabiBucketName = this.WasabiAccessKeyId.ToLower() + "-arq";
				int suffix = 1;
				while (this.ExistingWasabiBucketNames.Contains(this.WasabiBucketName)) {
					this.WasabiBucketName = this.WasabiAccessKeyId.ToLower() + "-arq-" + suffix.ToString();
					suffix++;
				}
				this._chooseWasabiBucketForm = new ChooseWasabiBucketForm(this);
				// The chooser's buttons call ChooseWasabiBucketOK or ChooseWasabiBucketCancel.
				this._chooseWasabiBucketForm.ShowDialog(this._parentForm);
			}
		}
		public void WasabiCancel() {
			this._form.Visible = false;
			this._form.Close();
			this._handler(ModalResponse.Cancel, null);
		}
		public void ChooseWasabiBucketOK() {
			// When using an existing bucket, SelectedBucketNameIndex must be a valid index into
			// ExistingWasabiBucketNames.
			string bucketName = this.UseExistingBucket ? this.ExistingWasabiBucketNames[this.SelectedBucketNameIndex] : this.WasabiBucketName;
			// Only a typed name can be empty here; returning after the alert leaves the chooser
			// open.
			if (bucketName == null || bucketName.Length == 0) {
				AlertWindowController ac = new AlertWindowController("Missing bucket name", "Please enter or choose a bucket name");
				ac.ShowModalDialog(this._form, delegate (ModalResponse response) {
				});
				return;
			}

			string regionName = this.RegionNames[this.SelectedRegionNameIndex];
			FError error = null;
			// The create flag is the inverse of UseExistingBucket, so a new bucket is made in the
			// chosen region only on the create path.
			StorageLocation sl = ArqAgentAPI.Shared.AddWasabiStorageLocation(this.WasabiAccessKeyId, this.WasabiSecretAccessKey, bucketName, !this.UseExistingBucket, regionName, ref error);
			if (sl == null) {
				AlertWindowController alert = new AlertWindowController("Error", error.Description);
				alert.ShowModalDialog(this._form, delegate (ModalResponse response) {
				});
				// Returning keeps the chooser open so the bucket or region can be changed and
				// retried.
				return;
			}
			this._chooseWasabiBucketForm.Visible = false;
			this._chooseWasabiBucketForm.Close();
			// The chooser is closed before the handler runs.
			this._handler(ModalResponse.OK, sl);
		}
		public void ChooseWasabiBucketCancel() {
			this._chooseWasabiBucketForm.Visible = false;
			this._chooseWasabiBucketForm.Close();
			this._handler(ModalResponse.Cancel, null);
		}

		// Private data

		AddWasabiStorageLocationForm _form;
		Form _parentForm;
		Action<ModalResponse, StorageLocation> _handler;
		ChooseWasabiBucketForm _chooseWasabiBucketForm;
		bool _wasabiContinueEnabled;
		bool _useExistingBucket;
		string _wasabiAccessKeyId = "";
		string _wasabiSecretAccessKey = "";
	}
}
