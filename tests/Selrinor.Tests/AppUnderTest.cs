using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrightIdeasSoftware;
using Selrinor;

// Runs the app as `mono Selrinor.exe` does (Program.Main: the main window, logged in to the agent
// stand-in, with its socket), in an application domain of its own: there Selrinor.exe is the entry
// assembly, so the app's main-thread check finds Main on its UI thread. Its support folder (where
// arqconfig.json with the stand-in's ports sits, and its log) is the stand-in's folder. The licence
// stays refused: the app is taken past its licence window in restore-only mode, as a user without a
// licence would. The test drives the app through UI, which runs in the app's domain.
public sealed class AppUnderTest : IDisposable
{
    public AppDriver UI { get; }
    private readonly AppDomain _domain;
    private readonly Thread _thread;

    // theAppPasswords: typed in turn where the app asks for its app password.
    public AppUnderTest(string theSupportDir, params string[] theAppPasswords)
    {
        _domain = AppDomain.CreateDomain("Selrinor", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        UI = (AppDriver)_domain.CreateInstanceAndUnwrap(typeof(AppDriver).Assembly.FullName, typeof(AppDriver).FullName);
        UI.SetSupportDir(theSupportDir);
        _thread = new Thread(() => {
            try {
                _domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Selrinor.exe"));
            } catch (AppDomainUnloadedException) {
            } catch (ThreadAbortException) {
            }
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        try {
            foreach (string password in theAppPasswords) {
                UI.Type("Arq App Password", "", password);
                UI.Click("Arq App Password", "OK");
            }
            UI.Check("Arq License", "Only restore files from existing backups");
            UI.Click("Arq License", "Continue");
        } catch {
            Dispose();
            throw;
        }
    }

    // The app closes (a dialog a failed test left open ends with its UI thread), then its domain
    // goes with the threads still in it.
    public void Dispose()
    {
        UI.Quit();
        if (!_thread.Join(3000)) {
            _thread.Abort();
            _thread.Join(3000);
        }
        Thread unload = new Thread(() => AppDomain.Unload(_domain)) { IsBackground = true };
        unload.Start();
        unload.Join(5000);
    }
}

// Acts in the app's domain on its UI thread, as a user would: waits for a window (by title or form
// class) and a control in it (by field name, in the window or its user controls, or by text), then
// clicks, checks or types.
public sealed class AppDriver : MarshalByRefObject
{
    public override object InitializeLifetimeService()
    {
        return null;
    }

    public void SetSupportDir(string theDir)
    {
        typeof(ArqConstants).GetProperty("ApplicationSupportDir").SetValue(ArqConstants.Shared, theDir);
        // Its per-user settings (the window's position) too, where Mono keeps them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", theDir);
    }

    public void Click(string theWindow, string theControl)
    {
        IButtonControl button = (IButtonControl)WaitForControl(theWindow, theControl);
        Post(() => button.PerformClick());
    }

    // A main-window menu item, by its field name.
    public void ClickMenuItem(string theItem)
    {
        ToolStripItem item = Wait(() => Field(MainForm.Shared, theItem) as ToolStripItem);
        Post(() => item.PerformClick());
    }

    public void Check(string theWindow, string theControl)
    {
        Control control = WaitForControl(theWindow, theControl);
        Post(() => {
            if (control is RadioButton) {
                ((RadioButton)control).Checked = true;
            } else {
                ((CheckBox)control).Checked = true;
            }
        });
    }

    public void Type(string theWindow, string theControl, string theText)
    {
        Control control = WaitForControl(theWindow, theControl);
        Post(() => control.Text = theText);
    }

    // A MainWindowController job the menus leave off in restore-only mode.
    public void Call(string theMethod, params object[] theArgs)
    {
        object mwc = Field(MainForm.Shared, "_mainWindowController");
        Post(() => mwc.GetType().GetMethod(theMethod, theArgs.Select(a => a.GetType()).ToArray()).Invoke(mwc, theArgs));
    }

    // Waits until the control's text holds theText and returns the whole text.
    public string Text(string theWindow, string theControl, string theText)
    {
        return Wait(() => {
            Control control = Find(Window(theWindow), theControl);
            return control != null && control.Text.Contains(theText) ? control.Text : null;
        });
    }

    public string[] Texts(string theWindow)
    {
        return Wait(() => {
            Form window = Window(theWindow);
            return window == null ? null : Descendants(window).Select(c => c.Text).Where(t => t.Length > 0).ToArray();
        });
    }

    // The text the app put on the clipboard (a user pastes it elsewhere).
    public string ClipboardText()
    {
        return Wait(() => Clipboard.ContainsText() ? Clipboard.GetText() : null);
    }

    // Opens the folder picker's tree down to thePath and chooses it.
    public void ChooseFolder(string thePath)
    {
        TreeView tree = Wait(() => {
            Form window = Window("Select Folder");
            return window == null ? null : Descendants(window).OfType<TreeView>().FirstOrDefault();
        });
        Post(() => {
            TreeNode node = tree.Nodes[0];
            foreach (string name in thePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().First(n => n.Text == name);
            }
            tree.SelectedNode = node;
        });
        Click("Select Folder", "okButton");
    }

    // Opens the sidebar along the nodes whose texts end (or start) with theTexts and selects the last one.
    public void Select(params string[] theTexts)
    {
        TreeNode node = null;
        foreach (string text in theTexts) {
            TreeNode parent = node;
            node = Wait(() => (parent == null ? MainForm.Shared.SourceTreeView.Nodes : parent.Nodes).Cast<TreeNode>().FirstOrDefault(n => !(n.Tag is LoadingNode) && (n.Text.EndsWith(text) || n.Text.StartsWith(text))));
            TreeNode found = node;
            Post(() => found.Expand());
        }
        Post(() => node.TreeView.SelectedNode = node);
    }

    // Waits until the sidebar group theGroup lists no node whose text ends with theText.
    public void WaitUntilGone(string theGroup, string theText)
    {
        Wait(() => MainForm.Shared.SourceTreeView.Nodes.Cast<TreeNode>().First(n => n.Text == theGroup).Nodes.Cast<TreeNode>().Any(n => n.Text.EndsWith(theText)) ? null : "gone");
    }

    // Opens the shown backup record's tree along the items whose names end with theNames and
    // selects the last one.
    public void SelectRecordItem(params string[] theNames)
    {
        SelectTreeListItem("backupRecordTreeListView", theNames);
    }

    // The same in the main window's tree list theList.
    public void SelectTreeListItem(string theList, params string[] theNames)
    {
        TreeListView list = (TreeListView)Wait(() => Find(MainForm.Shared, theList));
        for (int i = 0; i < theNames.Length; i++) {
            OLVListItem item = Wait(() => list.Items.Cast<OLVListItem>().FirstOrDefault(it => it.Text.EndsWith(theNames[i])));
            if (i < theNames.Length - 1) {
                Post(() => list.Expand(item.RowObject));
            } else {
                Post(() => item.Selected = true);
            }
        }
    }

    // Selects the row of a list that starts with theText.
    public void SelectListItem(string theWindow, string theControl, string theText)
    {
        ListView list = (ListView)WaitForControl(theWindow, theControl);
        ListViewItem item = Wait(() => list.Items.Cast<ListViewItem>().FirstOrDefault(it => it.Text == theText));
        Post(() => { list.SelectedItems.Clear(); item.Selected = true; });
    }

    // Picks what a user picks rather than types: a tab, a number, an item of a list or combo box.
    public void Pick(string theWindow, string theControl, string theText)
    {
        Control control = WaitForControl(theWindow, theControl);
        Post(() => {
            if (control is TabControl) {
                ((TabControl)control).SelectedTab = ((TabControl)control).TabPages.Cast<TabPage>().First(p => p.Text == theText);
            } else if (control is NumericUpDown) {
                ((NumericUpDown)control).Value = decimal.Parse(theText);
            } else if (control is ListBox) {
                ((ListBox)control).SelectedItem = theText;
            } else {
                ((ComboBox)control).SelectedItem = theText;
            }
        });
    }

    public bool IsChecked(string theWindow, string theControl)
    {
        return Wait(() => Find(Window(theWindow), theControl) as CheckBox).Checked;
    }

    // The main window's position and size; theBounds moves and sizes it first, as a user would.
    public Rectangle Bounds(Rectangle? theBounds)
    {
        if (theBounds != null) {
            Post(() => MainForm.Shared.Bounds = theBounds.Value);
        }
        return (Rectangle)Wait(() => (object)MainForm.Shared.Bounds);
    }

    // Closes the app without its FormClosed handler, which would end the whole process; with
    // theSave its FormClosing handler saves the window's position, as a user's close does.
    public void Quit(bool theSave = false)
    {
        MainForm form = MainForm.Shared;
        if (form == null || !form.IsHandleCreated) {
            return;
        }
        form.BeginInvoke((Action)(() => {
            if (!theSave) {
                form.FormClosing -= (FormClosingEventHandler)Delegate.CreateDelegate(typeof(FormClosingEventHandler), form, "MainForm_FormClosing");
            }
            form.FormClosed -= (FormClosedEventHandler)Delegate.CreateDelegate(typeof(FormClosedEventHandler), form, "MainForm_FormClosed");
            Application.Exit();
        }));
    }

    private Control WaitForControl(string theWindow, string theControl)
    {
        return Wait(() => {
            Control control = Find(Window(theWindow), theControl);
            return control != null && control.Visible && control.Enabled ? control : null;
        });
    }

    private static Form Window(string theWindow)
    {
        return Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && (f.Text == theWindow || f.GetType().Name == theWindow));
    }

    private static Control Find(Form theWindow, string theControl)
    {
        if (theWindow == null) {
            return null;
        }
        return Field(theWindow, theControl) as Control
            ?? Descendants(theWindow).OfType<UserControl>().Select(c => Field(c, theControl) as Control).FirstOrDefault(c => c != null)
            ?? Descendants(theWindow).LastOrDefault(c => c.Text == theControl);
    }

    private static object Field(object theObject, string theName)
    {
        for (System.Type type = theObject.GetType(); type != null; type = type.BaseType) {
            FieldInfo field = type.GetField(theName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) {
                return field.GetValue(theObject);
            }
        }
        return null;
    }

    private static IEnumerable<Control> Descendants(Control theControl)
    {
        foreach (Control child in theControl.Controls) {
            yield return child;
            foreach (Control descendant in Descendants(child)) {
                yield return descendant;
            }
        }
    }

    private static void Post(Action theAction)
    {
        MainForm.Shared.BeginInvoke(theAction);
    }

    // Polls theQuery on the UI thread until it answers (20 s at most).
    private static T Wait<T>(Func<T> theQuery) where T : class
    {
        for (int i = 0; i < 400; i++) {
            MainForm form = MainForm.Shared;
            if (form != null && form.IsHandleCreated) {
                T answer = (T)form.Invoke(theQuery);
                if (answer != null) {
                    return answer;
                }
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("the app did not get there");
    }
}
