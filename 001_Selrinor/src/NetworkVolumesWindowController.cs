/*
 * Owns the list of network-volume dictionaries and the selected index behind the volumes window.
 * Add, Remove and Edit open sub-dialogs or call the agent, change the list, and then raise one of
 * three events carrying the affected index or dictionary. NetworkVolumesForm subscribes to those
 * events to mirror the change. The form is created last in the constructor because its constructor
 * reads NetworkVolumes and subscribes to these events.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Selrinor
{
    /// <summary>
    /// Carries the dictionary appended to the end of the list. The form adds it as the last row.
    /// </summary>
    public class NetworkVolumeAddedEventArgs : EventArgs
    {
        public Dictionary<string, object> NetworkVolumeJSON;

        public NetworkVolumeAddedEventArgs(Dictionary<string, object> theNetworkVolumejSON)
        {
            this.NetworkVolumeJSON = theNetworkVolumejSON;
        }
    }


    /// <summary>
    /// Index is the position in NetworkVolumes whose dictionary was updated in place.
    /// </summary>
    public class NetworkVolumeModifiedEventArgs : EventArgs
    {
        public Dictionary<string, object> NetworkVolumeJSON { get; set; }
        public int Index { get; set; }

        public NetworkVolumeModifiedEventArgs(Dictionary<string, object> theNetworkVolumejSON, int theIndex)
        {
            this.NetworkVolumeJSON = theNetworkVolumejSON;
            this.Index = theIndex;
        }
    }


    /// <summary>
    /// Index is the position the entry occupied before removal.
    /// </summary>
    public class NetworkVolumeRemovedEventArgs : EventArgs
    {
        public int Index { get; set; }

        public NetworkVolumeRemovedEventArgs(int theIndex)
        {
            this.Index = theIndex;
        }
    }


    public class NetworkVolumesWindowController
    {
        /// <summary>
        /// Empty delegates let each event be raised with no subscribers.
        /// </summary>
        public event EventHandler<NetworkVolumeAddedEventArgs> NetworkVolumeWasAdded = delegate { };
        public event EventHandler<NetworkVolumeModifiedEventArgs> NetworkVolumeWasModified = delegate { };
        public event EventHandler<NetworkVolumeRemovedEventArgs> NetworkVolumeWasRemoved = delegate { };
        public List<Dictionary<string, object>> NetworkVolumes { get; set; }
        public int SelectedIndex { get; set; }
        private Form _parentForm;
        private NetworkVolumesForm _form;

        public NetworkVolumesWindowController(Form theParentForm, List<Dictionary<string, object>> theNetworkVolumes)
        {
            this._parentForm = theParentForm;
            // Starts at -1, meaning no selection, until the form's selection handler updates it.
            this.SelectedIndex = -1;
            this.NetworkVolumes = theNetworkVolumes;
            this._form = new NetworkVolumesForm(this);
        }

        public void ShowModalDialog()
        {
            this._form.ShowDialog(this._parentForm);
        }

        public void Add()
        {
            // Only entries that carry "uncPath" are offered to the add dialog for its duplicate
            // check.
            List<string> uncPaths = new List<string>();
            foreach (Dictionary<string, object> networkVolumeJSON in this.NetworkVolumes)
            {
                if (networkVolumeJSON.ContainsKey("uncPath"))
                {
                    uncPaths.Add(networkVolumeJSON["uncPath"] as string);
                }
            }

            AddNetworkVolumeWindowController wc = new AddNetworkVolumeWindowController(this._form, uncPaths);
            // By the time this handler sees OK, the dialog has already saved the volume through
            // the agent. Only the in-memory list and the form are updated here.
            wc.ShowModalDialogWithCompletionHandler((response) =>
            {
                if (response == ModalResponse.OK)
                {
                    Dictionary<string, object> networkVolumeJSON = new Dictionary<string, object>();

                    string uncPath = wc.UNCPath;
                    uncPath = Strings.GetStringByDeletingTrailingSlash(uncPath);
                    networkVolumeJSON["uncPath"] = uncPath;

                    if (wc.Username != null)
                    {
                        if (wc.Domain != null && wc.Domain.Length > 0)
                        {
                            // The domain is folded into "username", for example "CORP\bob", and no
                            // "domain" key is written. The null checks let empty strings through,
                            // so they are stored as well.
                            networkVolumeJSON["username"] = wc.Domain + @"\" + wc.Username;
                        }
                        else
                        {
                            networkVolumeJSON["username"] = wc.Username;
                        }
                    }
                    if (wc.Password != null)
                    {
                        networkVolumeJSON["password"] = wc.Password;
                    }

                    this.NetworkVolumes.Add(networkVolumeJSON);
                    this.NetworkVolumeWasAdded(this, new NetworkVolumeAddedEventArgs(networkVolumeJSON));
                }
            });
        }

        public void Remove()
        {
            // Nothing happens with no selection or when the entry lacks "uncPath".
            if (this.SelectedIndex >= 0)
            {
                Dictionary<string, object> networkVolumeJSON = this.NetworkVolumes[this.SelectedIndex];
                if (networkVolumeJSON.ContainsKey("uncPath"))
                {
                    string uncPath = networkVolumeJSON["uncPath"] as string;
                    FError error = null;
                    // The agent is called first. If it fails, an alert is shown and the list and
                    // form are left unchanged.
                    if (!ArqAgentAPI.Shared.RemoveNetworkVolumeWithUNCPath(uncPath, ref error))
                    {
                        AlertWindowController awc = new AlertWindowController("Error", error.Description);
                        awc.ShowModalDialog(this._form, null);
                        return;
                    }

                    this.NetworkVolumes.RemoveAt(this.SelectedIndex);
                    // The same SelectedIndex is reported after RemoveAt, so the form removes the
                    // matching row.
                    this.NetworkVolumeWasRemoved(this, new NetworkVolumeRemovedEventArgs(this.SelectedIndex));
                }
            }
        }

        public void Edit()
        {
            // The dialog receives the selected dictionary itself. The completion handler below
            // edits that same dictionary.
            EditNetworkVolumeWindowController wc = new EditNetworkVolumeWindowController(this._form, this.NetworkVolumes[this.SelectedIndex]);
            wc.ShowModalDialogWithCompletionHandler((response) =>
            {
                if (response == ModalResponse.OK)
                {
                    Dictionary<string, object> networkVolumeJSON = this.NetworkVolumes[this.SelectedIndex];
                    // Each field is written when non-empty and its key removed when empty. For
                    // example, clearing the password deletes the "password" key.
                    if (wc.Domain.Length > 0)
                    {
                        networkVolumeJSON["domain"] = wc.Domain;
                    }
                    else
                    {
                        networkVolumeJSON.Remove("domain");
                    }
                    if (wc.Username.Length > 0)
                    {
                        networkVolumeJSON["username"] = wc.Username;
                    }
                    else
                    {
                        networkVolumeJSON.Remove("username");
                    }
                    if (wc.Password.Length > 0)
                    {
                        networkVolumeJSON["password"] = wc.Password;
                    }
                    else
                    {
                        networkVolumeJSON.Remove("password");
                    }

                    // Writes the already-modified dictionary back to its slot, then reports that
                    // slot's index.
                    this.NetworkVolumes[this.SelectedIndex] = networkVolumeJSON;
                    this.NetworkVolumeWasModified(this, new NetworkVolumeModifiedEventArgs(networkVolumeJSON, this.SelectedIndex));
                }
            });
        }

        public void Close()
        {
            this._form.Visible = false;
            this._form.Close();
        }
    }
}
