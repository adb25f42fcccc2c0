using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Selrinor
{
	public class EditBackupFolderPlanForm : ArqForm
	{
		bool _updatingChildCheckedStates = false;

		public EditBackupFolderPlanForm (EditBackupFolderPlanWindowController theWC)
		{
			InitializeComponent ();

			FError err = null;
			string windowsPath = Strings.GetWindowsPath (theWC.LocalPath, ref err);
			this.Text = windowsPath;

			ImageList imageList = new ImageList ();
			for (int i = 0; i < 3; i++) {
				Bitmap bm = new Bitmap(16, 16);
				Graphics g = Graphics.FromImage(bm);
				switch (i) {
					case 0:
						CheckBoxRenderer.DrawCheckBox (g, new Point (0,1), System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
						break;
					case 1:
						CheckBoxRenderer.DrawCheckBox (g, new Point (0,1), System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal);
						break;
					case 2:
						CheckBoxRenderer.DrawCheckBox (g, new Point (0,1), System.Windows.Forms.VisualStyles.CheckBoxState.MixedNormal);
						break;
				}
				imageList.Images.Add (bm);
			}
			treeView.StateImageList = imageList;

			int checkState = 1;
			foreach (string slashedRelativePath in theWC.SlashedIgnoredRelativePaths) {
				// If the root itself is ignored, the root node is unchecked;
				// if something below the root is ignored, the root node is mixed.
				if ("/".StartsWith (slashedRelativePath)) {
					checkState = 0;
					break;
				}
				if (slashedRelativePath.StartsWith ("/")) {
					checkState = -1;
				}
			}
			string label = null;
			if (theWC.UseDiskIdentifier) {
				if (theWC.VolumeJSON != null && JObjects.StringValue (theWC.VolumeJSON, "volumeName") != null) {
					label = JObjects.StringValue (theWC.VolumeJSON, "volumeName") + ":" + theWC.RelativePath.Replace ('/', '\\');
				} else {
					label = theWC.DiskIdentifier + ": " + theWC.RelativePath.Replace ('/', '\\');
				}
			} else {
				label = windowsPath;
			}

			FolderNode rootNode = new FolderNode ();
			rootNode.MountPoint = theWC.LocalMountPoint;
			rootNode.Title = label;
			rootNode.DiskIdentifier = theWC.DiskIdentifier;
			rootNode.RelativePath = "/";
			rootNode.Path = theWC.LocalPath;
			rootNode.CheckedState = checkState;
			LoadingNode lnode = new LoadingNode ();
			rootNode.TreeNode = new TreeNode (label);
			int imageIndex = checkState;
			if (checkState == -1) {
				imageIndex = 2;
			}
			rootNode.TreeNode.StateImageIndex = imageIndex;
			rootNode.TreeNode.Tag = rootNode;
			rootNode.TreeNode.Nodes.Add (lnode.GetTreeNode ());
			rootNode.isDirectory = true;
			treeView.Nodes.Add (rootNode.TreeNode);

			theWC.TreeNodeDidExpand (rootNode.TreeNode);

			treeView.AfterExpand += delegate(System.Object sender, TreeViewEventArgs e) {
				theWC.TreeNodeDidExpand (e.Node);
			};

			treeView.AfterCollapse += delegate(System.Object sender, TreeViewEventArgs e) {
				theWC.TreeNodeDidCollapse (e.Node);
			};

			treeView.NodeMouseClick += delegate(System.Object sender, TreeNodeMouseClickEventArgs e) {
				TreeViewHitTestInfo hitTestInfo = treeView.HitTest (e.X, e.Y);
				if (hitTestInfo == null || hitTestInfo.Location != TreeViewHitTestLocations.StateImage) {
					return;
				}
				TreeNode tn = e.Node;
				if (tn.StateImageIndex == 0 || tn.StateImageIndex == 2) {
					tn.StateImageIndex = 1;
					tn.Checked = true;
				} else {
					tn.StateImageIndex = 0;
					tn.Checked = false;
				}
			};

			treeView.AfterCheck += delegate(System.Object sender, TreeViewEventArgs e) {
				if (!_updatingChildCheckedStates) {
					TreeNodeCheckedChanged (theWC, e.Node);
				}
			};

			showHiddenFilesCheckBox.Checked = theWC.ShowHiddenFiles;
			showHiddenFilesCheckBox.CheckedChanged += delegate(object a, System.EventArgs b) {
				theWC.ShowHiddenFiles = showHiddenFilesCheckBox.Checked;
			};
			wildcardExcludesTextBox.Text = theWC.WildcardExcludes;
			regexExcludesTextBox.Text = theWC.RegexExcludes;
			alwaysSkipCheckBox.Checked = theWC.SkipDuringBackup;
			skipIfVolumeNotMountedCheckBox.Checked = theWC.SkipIfNotMounted;
			trackByDiskIdentifierCheckBox.Checked = theWC.UseDiskIdentifier;
			wildcardExcludesTextBox.Text = theWC.WildcardExcludes;
			wildcardExcludesTextBox.TextChanged += delegate(object a, System.EventArgs b) {
				theWC.WildcardExcludes = wildcardExcludesTextBox.Text;
			};
			theWC.WildcardExcludesChanged += delegate(object a, System.EventArgs b) {
				wildcardExcludesTextBox.Text = theWC.WildcardExcludes;
			};

			regexExcludesTextBox.Text = theWC.RegexExcludes;
			regexExcludesTextBox.TextChanged += delegate(object a, System.EventArgs b) {
				theWC.RegexExcludes = regexExcludesTextBox.Text;
			};
			theWC.RegexExcludesChanged += delegate(object a, System.EventArgs b) {
				regexExcludesTextBox.Text = theWC.RegexExcludes;
			};

			alwaysSkipCheckBox.CheckedChanged += delegate(object a, System.EventArgs b) {
				theWC.SkipDuringBackup = alwaysSkipCheckBox.Checked;
			};
			skipIfVolumeNotMountedCheckBox.CheckedChanged += delegate(object a, System.EventArgs b) {
				theWC.SkipIfNotMounted = skipIfVolumeNotMountedCheckBox.Checked;
			};
			trackByDiskIdentifierCheckBox.CheckedChanged += delegate(object a, System.EventArgs b) {
				theWC.UseDiskIdentifier = trackByDiskIdentifierCheckBox.Checked;
			};
			okButton.Click += delegate(object a, System.EventArgs b) {
				theWC.OK();
			};
			cancelButton.Click += delegate(object a, System.EventArgs b) {
				theWC.Cancel();
			};
		}

		void TreeNodeCheckedChanged (EditBackupFolderPlanWindowController theWC, TreeNode theTreeNode)
		{
			FolderNode fn = theTreeNode.Tag as FolderNode;
			int checkState = theTreeNode.Checked ? 1 : 0;
			fn.CheckedState = checkState;

			string slashedRelativePath = Strings.Slashed (fn.RelativePath);
			if (checkState == 1) {
				// This folder should be included.
				// Walk from its root to the folder and remove any ancestor from
				// ignoredRelativePaths and ignoring all same-level folders.

				HashSet<FolderNode> ancestorsToInclude = new HashSet<FolderNode> ();

				FolderNode rootFN = treeView.Nodes[0].Tag as FolderNode;
				FolderNode ignoredFN = fn;
				while (ignoredFN != rootFN) {
					if (ignoredFN.ParentNode.CheckedState != 0) {
						break;
					}

					ancestorsToInclude.Add (ignoredFN);
					ignoredFN = ignoredFN.ParentNode;
				}
				HashSet<string> pathsToIgnore = new HashSet<string> ();
				foreach (string irp in theWC.SlashedIgnoredRelativePaths) {
					if (!irp.StartsWith (slashedRelativePath)) {
						pathsToIgnore.Add (irp);
					}
				}
				theWC.SlashedIgnoredRelativePaths = pathsToIgnore;
				theWC.SlashedIgnoredRelativePaths.Remove (slashedRelativePath);
				foreach (FolderNode ancestorFN in ancestorsToInclude) {
					FolderNode parent = ancestorFN.ParentNode;
					if (parent != null) {
						if (parent.Children != null) {
							foreach (FolderNode sibling in parent.Children) {
								if (sibling != ancestorFN) {
									IgnoreSlashedRelativePath (theWC, Strings.Slashed (sibling.RelativePath));
									sibling.CheckedState = 0;
									sibling.TreeNode.StateImageIndex = 0;
								}
							}

							parent.CheckedState = -1;
							parent.TreeNode.StateImageIndex = 2;
						}
					}
				}

				// Remove any of its parent folders, too.
				ignoredFN = fn.ParentNode;
				while (ignoredFN != null) {
					string slashedParentRelativePath = Strings.Slashed (ignoredFN.RelativePath);
					theWC.SlashedIgnoredRelativePaths.Remove (slashedParentRelativePath);
					ignoredFN = ignoredFN.ParentNode;
				}
			} else {
				IgnoreSlashedRelativePath (theWC, slashedRelativePath);

				// If all of its siblings are also unselected, then
				// ignore the parents, too.
				FolderNode fn2 = fn;
				while (fn2.ParentNode != null) {
					bool allChildrenUnselected = true;
					if (fn2.ParentNode.Children != null) {
						foreach (FolderNode child in fn2.ParentNode.Children) {
							if (child.CheckedState != 0) {
								allChildrenUnselected = false;
								break;
							}
						}
					}

					if (allChildrenUnselected) {
						IgnoreSlashedRelativePath (theWC, Strings.Slashed (fn2.ParentNode.RelativePath));
						fn2.ParentNode.CheckedState = 0;
						fn2.ParentNode.TreeNode.StateImageIndex = 0;
					}

					fn2 = fn2.ParentNode;
				}
			}

			_updatingChildCheckedStates = true;
			if (fn.ParentNode != null) {
				RefreshStateFromChildren (fn.ParentNode);
			}
			ApplyStateToChildren (fn);
			_updatingChildCheckedStates = false;
		}

		void RefreshStateFromChildren (FolderNode theFN)
		{
			if (theFN.Children != null && theFN.Children.Count > 0) {
				int numChecked = 0;
				int numMixed = 0;
				foreach (FolderNode child in theFN.Children) {
					if (child.CheckedState == 1) {
						numChecked++;
					} else if (child.CheckedState == -1) {
						numMixed++;
					}
				}
				int newCheckedState = 0;
				if (numChecked == theFN.Children.Count) {
					newCheckedState = 1;
				} else if (numChecked > 0 || numMixed > 0) {
					newCheckedState = -1;
				}
				if (newCheckedState != theFN.CheckedState) {
					theFN.CheckedState = newCheckedState;
					int imageIndex = newCheckedState;
					if (newCheckedState == -1) {
						imageIndex = 2;
					}
					theFN.TreeNode.StateImageIndex = imageIndex;
				}
			}

			if (theFN.ParentNode != null) {
				RefreshStateFromChildren (theFN.ParentNode);
			}
		}

		void ApplyStateToChildren (FolderNode theFN)
		{
			theFN.TreeNode.Checked = (theFN.CheckedState == 1);
			theFN.TreeNode.StateImageIndex = (theFN.CheckedState == -1) ? 2 : theFN.CheckedState;

			if (theFN.Children != null) {
				foreach (FolderNode child in theFN.Children) {
					if (child != null) {
						FolderNode childFN = child as FolderNode;
						childFN.CheckedState = theFN.CheckedState;
						ApplyStateToChildren (childFN);
					}
				}
			}
		}

		void IgnoreSlashedRelativePath (EditBackupFolderPlanWindowController theWC, string theSlashedRelativePath)
		{
			// To ignore slashedRelativePath, first remove all equally-or-more specific paths,
			// then add slashedRelativePath.

			HashSet<string> moreSpecificPaths = new HashSet<string> ();
			foreach (string irPath in theWC.SlashedIgnoredRelativePaths) {
				if (!irPath.StartsWith (theSlashedRelativePath)) {
					moreSpecificPaths.Add (irPath);
				}
			}
			theWC.SlashedIgnoredRelativePaths = moreSpecificPaths;
			theWC.SlashedIgnoredRelativePaths.Add (theSlashedRelativePath);
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		private void InitializeComponent ()
		{
			this.mainSplitContainer = new System.Windows.Forms.SplitContainer ();
			this.showHiddenFilesCheckBox = new System.Windows.Forms.CheckBox ();
			this.treeView = new NoDoubleClickTreeView ();
			this.bottomSplitContainer = new System.Windows.Forms.SplitContainer ();
			this.wildcardExcludesTextBox = new System.Windows.Forms.TextBox ();
			this.label1 = new System.Windows.Forms.Label ();
			this.regexExcludesTextBox = new System.Windows.Forms.TextBox ();
			this.label2 = new System.Windows.Forms.Label ();
			this.cancelButton = new System.Windows.Forms.Button ();
			this.okButton = new System.Windows.Forms.Button ();
			this.alwaysSkipCheckBox = new System.Windows.Forms.CheckBox ();
			this.skipIfVolumeNotMountedCheckBox = new System.Windows.Forms.CheckBox ();
			this.trackByDiskIdentifierCheckBox = new System.Windows.Forms.CheckBox ();
			((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).BeginInit ();
			this.mainSplitContainer.Panel1.SuspendLayout ();
			this.mainSplitContainer.Panel2.SuspendLayout ();
			this.mainSplitContainer.SuspendLayout ();
			((System.ComponentModel.ISupportInitialize)(this.bottomSplitContainer)).BeginInit ();
			this.bottomSplitContainer.Panel1.SuspendLayout ();
			this.bottomSplitContainer.Panel2.SuspendLayout ();
			this.bottomSplitContainer.SuspendLayout ();
			this.SuspendLayout ();
			// 
			// mainSplitContainer
			// 
			this.mainSplitContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
			this.mainSplitContainer.Location = new System.Drawing.Point (12, 12);
			this.mainSplitContainer.Name = "mainSplitContainer";
			this.mainSplitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// mainSplitContainer.Panel1
			// 
			this.mainSplitContainer.Panel1.Controls.Add (this.showHiddenFilesCheckBox);
			this.mainSplitContainer.Panel1.Controls.Add (this.treeView);
			// 
			// mainSplitContainer.Panel2
			// 
			this.mainSplitContainer.Panel2.Controls.Add (this.bottomSplitContainer);
			this.mainSplitContainer.Size = new System.Drawing.Size (719, 321);
			this.mainSplitContainer.SplitterDistance = 157;
			this.mainSplitContainer.TabIndex = 5;
			// 
			// showHiddenFilesCheckBox
			// 
			this.showHiddenFilesCheckBox.AutoSize = true;
			this.showHiddenFilesCheckBox.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.showHiddenFilesCheckBox.Location = new System.Drawing.Point (0, 138);
			this.showHiddenFilesCheckBox.Name = "showHiddenFilesCheckBox";
			this.showHiddenFilesCheckBox.Size = new System.Drawing.Size (719, 19);
			this.showHiddenFilesCheckBox.TabIndex = 0;
			this.showHiddenFilesCheckBox.Text = "Show hidden files";
			this.showHiddenFilesCheckBox.UseVisualStyleBackColor = true;
			// 
			// treeView
			// 
			this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
			this.treeView.Location = new System.Drawing.Point (0, 0);
			this.treeView.Name = "treeView";
			this.treeView.Size = new System.Drawing.Size (719, 128);
			this.treeView.TabIndex = 1;
			// 
			// bottomSplitContainer
			// 
			this.bottomSplitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.bottomSplitContainer.Location = new System.Drawing.Point (0, 0);
			this.bottomSplitContainer.Name = "bottomSplitContainer";
			// 
			// bottomSplitContainer.Panel1
			// 
			this.bottomSplitContainer.Panel1.Controls.Add (this.wildcardExcludesTextBox);
			this.bottomSplitContainer.Panel1.Controls.Add (this.label1);
			// 
			// bottomSplitContainer.Panel2
			// 
			this.bottomSplitContainer.Panel2.Controls.Add (this.regexExcludesTextBox);
			this.bottomSplitContainer.Panel2.Controls.Add (this.label2);
			this.bottomSplitContainer.Size = new System.Drawing.Size (719, 160);
			this.bottomSplitContainer.SplitterDistance = 351;
			this.bottomSplitContainer.TabIndex = 0;
			// 
			// wildcardExcludesTextBox
			// 
			this.wildcardExcludesTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.wildcardExcludesTextBox.Location = new System.Drawing.Point (0, 15);
			this.wildcardExcludesTextBox.Multiline = true;
			this.wildcardExcludesTextBox.Name = "wildcardExcludesTextBox";
			this.wildcardExcludesTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.wildcardExcludesTextBox.Size = new System.Drawing.Size (351, 145);
			this.wildcardExcludesTextBox.TabIndex = 1;
			this.wildcardExcludesTextBox.WordWrap = false;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Dock = System.Windows.Forms.DockStyle.Top;
			this.label1.Location = new System.Drawing.Point (0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size (129, 15);
			this.label1.TabIndex = 0;
			this.label1.Text = "Wildcard exclude rules:";
			// 
			// regexExcludesTextBox
			// 
			this.regexExcludesTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.regexExcludesTextBox.Location = new System.Drawing.Point (0, 15);
			this.regexExcludesTextBox.Multiline = true;
			this.regexExcludesTextBox.Name = "regexExcludesTextBox";
			this.regexExcludesTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.regexExcludesTextBox.Size = new System.Drawing.Size (364, 145);
			this.regexExcludesTextBox.TabIndex = 2;
			this.regexExcludesTextBox.WordWrap = false;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Dock = System.Windows.Forms.DockStyle.Top;
			this.label2.Location = new System.Drawing.Point (0, 0);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size (183, 15);
			this.label2.TabIndex = 0;
			this.label2.Text = "Regular-expression exclude rules:";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point (656, 431);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size (75, 23);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.UseVisualStyleBackColor = true;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Location = new System.Drawing.Point (575, 431);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size (75, 23);
			this.okButton.TabIndex = 3;
			this.okButton.Text = "OK";
			this.okButton.UseVisualStyleBackColor = true;
			// 
			// alwaysSkipCheckBox
			// 
			this.alwaysSkipCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.alwaysSkipCheckBox.AutoSize = true;
			this.alwaysSkipCheckBox.Location = new System.Drawing.Point (12, 339);
			this.alwaysSkipCheckBox.Name = "alwaysSkipCheckBox";
			this.alwaysSkipCheckBox.Size = new System.Drawing.Size (167, 19);
			this.alwaysSkipCheckBox.TabIndex = 6;
			this.alwaysSkipCheckBox.Text = "Always skip during backup";
			this.alwaysSkipCheckBox.UseVisualStyleBackColor = true;
			// 
			// skipIfVolumeNotMountedCheckBox
			// 
			this.skipIfVolumeNotMountedCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.skipIfVolumeNotMountedCheckBox.AutoSize = true;
			this.skipIfVolumeNotMountedCheckBox.Location = new System.Drawing.Point (12, 363);
			this.skipIfVolumeNotMountedCheckBox.Name = "skipIfVolumeNotMountedCheckBox";
			this.skipIfVolumeNotMountedCheckBox.Size = new System.Drawing.Size (185, 19);
			this.skipIfVolumeNotMountedCheckBox.TabIndex = 7;
			this.skipIfVolumeNotMountedCheckBox.Text = "Skip if volume is not mounted";
			this.skipIfVolumeNotMountedCheckBox.UseVisualStyleBackColor = true;
			// 
			// trackByDiskIdentifierCheckBox
			// 
			this.trackByDiskIdentifierCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.trackByDiskIdentifierCheckBox.AutoSize = true;
			this.trackByDiskIdentifierCheckBox.Location = new System.Drawing.Point (12, 389);
			this.trackByDiskIdentifierCheckBox.Name = "trackByDiskIdentifierCheckBox";
			this.trackByDiskIdentifierCheckBox.Size = new System.Drawing.Size (143, 19);
			this.trackByDiskIdentifierCheckBox.TabIndex = 8;
			this.trackByDiskIdentifierCheckBox.Text = "Track by disk identifier";
			this.trackByDiskIdentifierCheckBox.UseVisualStyleBackColor = true;
			// 
			// EditBackupFolderPlanForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF (7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size (743, 465);
			this.ControlBox = false;
			this.Controls.Add (this.trackByDiskIdentifierCheckBox);
			this.Controls.Add (this.skipIfVolumeNotMountedCheckBox);
			this.Controls.Add (this.alwaysSkipCheckBox);
			this.Controls.Add (this.mainSplitContainer);
			this.Controls.Add (this.cancelButton);
			this.Controls.Add (this.okButton);
			this.MinimumSize = new System.Drawing.Size (759, 477);
			this.Name = "EditBackupFolderPlanForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "EditBackupFolderPlanForm";
			this.mainSplitContainer.Panel1.ResumeLayout (false);
			this.mainSplitContainer.Panel1.PerformLayout ();
			this.mainSplitContainer.Panel2.ResumeLayout (false);
			((System.ComponentModel.ISupportInitialize)(this.mainSplitContainer)).EndInit ();
			this.mainSplitContainer.ResumeLayout (false);
			this.bottomSplitContainer.Panel1.ResumeLayout (false);
			this.bottomSplitContainer.Panel1.PerformLayout ();
			this.bottomSplitContainer.Panel2.ResumeLayout (false);
			this.bottomSplitContainer.Panel2.PerformLayout ();
			((System.ComponentModel.ISupportInitialize)(this.bottomSplitContainer)).EndInit ();
			this.bottomSplitContainer.ResumeLayout (false);
			this.ResumeLayout (false);
			this.PerformLayout ();
		}

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.SplitContainer mainSplitContainer;
		private System.Windows.Forms.SplitContainer bottomSplitContainer;
		private System.Windows.Forms.TextBox wildcardExcludesTextBox;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox regexExcludesTextBox;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private CheckBox showHiddenFilesCheckBox;
		private CheckBox alwaysSkipCheckBox;
		private CheckBox skipIfVolumeNotMountedCheckBox;
		private CheckBox trackByDiskIdentifierCheckBox;
		private NoDoubleClickTreeView treeView;
	}
}
