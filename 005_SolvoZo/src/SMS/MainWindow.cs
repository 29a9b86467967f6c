using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;
using AutoUpdateLanguage = SolvoZo.AutoUpdate.Languages.AutoUpdate;

namespace SolvoZo.SMS
{
    /// <summary>
    /// The window of QuanoVia started without arguments: the software registered for updates with
    /// its installed version, channel, last update and update state; checks for updates, installs
    /// them (QuanoVia Install &lt;id&gt;), finds a moved executable, runs a program's extra actions,
    /// removes a program and sets the update server.
    /// </summary>
    public class MainWindow : Form
    {
        private readonly ListView lstSoftware;
        private readonly TextBox txtUpdateServer;
        private readonly ContextMenuStrip mnuActions = new ContextMenuStrip();
        private readonly Button btnActions;

        public MainWindow()
        {
            // The window's title is also the caption of the warning shown when a start fails.
            Text = AutoUpdateLanguage.NewTitle;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(640, 360);
            MinimumSize = new Size(480, 260);

            Label lblSoftware = new Label { Text = AutoUpdateLanguage.InstalledSoftware, Location = new Point(12, 9), AutoSize = true };
            lstSoftware = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Location = new Point(12, 28),
                Size = new Size(520, 282),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            lstSoftware.Columns.Add(AutoUpdateLanguage.InstalledSoftware, 150);
            lstSoftware.Columns.Add("Version", 80);
            lstSoftware.Columns.Add("Channel", 70);
            lstSoftware.Columns.Add(AutoUpdateLanguage.Update, 110);
            lstSoftware.Columns.Add("Last updated", 110);

            Button btnCheck = MakeButton(AutoUpdateLanguage.CheckNow, 28, CheckNow);
            Button btnUpdate = MakeButton(AutoUpdateLanguage.UpdateNow, 60, UpdateNow);
            Button btnFind = MakeButton(AutoUpdateLanguage.Find, 92, FindExecutable);
            btnActions = MakeButton(AutoUpdateLanguage.Actions, 124, ShowActions);
            Button btnRemove = MakeButton(AutoUpdateLanguage.Remove, 156, Remove);
            // Anchored to the bottom, unlike the other buttons, so it stays by the server box when
            // the window is resized.
            Button btnClose = MakeButton(AutoUpdateLanguage.Close, 285, Close);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Label lblServer = new Label { Text = AutoUpdateLanguage.UpdateServer, Location = new Point(12, 325), AutoSize = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            txtUpdateServer = new TextBox
            {
                Location = new Point(120, 322),
                Size = new Size(412, 20),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Text = SMSManager.UpdateServer
            };
            // Validated only fires when focus leaves the box, so the closing handler below saves
            // it as well. Both trim the text so that surrounding spaces are never stored.
            txtUpdateServer.Validated += (x, y) => SMSManager.UpdateServer = txtUpdateServer.Text.Trim();

            Controls.AddRange(new Control[] { lblSoftware, lstSoftware, btnCheck, btnUpdate, btnFind, btnActions, btnRemove, btnClose, lblServer, txtUpdateServer });
            FormClosing += (x, y) => SMSManager.UpdateServer = txtUpdateServer.Text.Trim();
            LoadSoftware();
        }

        private Button MakeButton(string text, int top, Action click)
        {
            Button button = new Button { Text = text, Location = new Point(544, top), Size = new Size(84, 25), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            button.Click += (x, y) => click();
            return button;
        }

        private void LoadSoftware()
        {
            // Reloads the list each time so a changed executable or a removal shows. Clearing the
            // rows also drops any results shown by Check now.
            SMSManager.LoadSMSInfo();
            lstSoftware.Items.Clear();
            foreach (SoftwareInfo software in SMSManager.Software)
            {
                Version installed;
                using (UpdaterV2 updater = new UpdaterV2(software))
                {
                    installed = updater.InstalledVersion();
                }
                ListViewItem item = new ListViewItem(new string[]
                {
                    software.Name,
                    installed == null ? "" : installed.ToString(),
                    software.ChannelString,
                    "",
                    software.LastUpdated == DateTime.MinValue ? "" : software.LastUpdated.ToString("g")
                });
                // Selected reads the program back from here.
                item.Tag = software;
                lstSoftware.Items.Add(item);
            }
        }

        private SoftwareInfo Selected
        {
            // Null when nothing is selected. MultiSelect is off, so there is never more than one.
            get { return lstSoftware.SelectedItems.Count == 0 ? null : (SoftwareInfo)lstSoftware.SelectedItems[0].Tag; }
        }

        /// <summary>
        /// Asks the update server about every program, off the window's thread.
        /// </summary>
        private void CheckNow()
        {
            foreach (ListViewItem item in lstSoftware.Items)
            {
                // Set before the work is queued, so every row shows that a check is running until
                // its answer comes.
                item.SubItems[3].Text = AutoUpdateLanguage.CheckerText;
                SoftwareInfo software = (SoftwareInfo)item.Tag;
                ThreadPool.QueueUserWorkItem(x =>
                {
                    InstallerFile found;
                    using (UpdaterV2 updater = new UpdaterV2(software))
                    {
                        // Runs on a pool thread, so a slow server does not freeze the window.
                        found = updater.FindUpdate(updater.InstalledVersion());
                    }
                    // Controls may only be changed on the window's thread, so the result is handed
                    // back there. A null result means there is no installer to offer.
                    BeginInvoke(new Action(() => item.SubItems[3].Text = found == null ? AutoUpdateLanguage.NoUpdates : found.Version.ToString()));
                });
            }
        }

        private void UpdateNow()
        {
            SoftwareInfo software = Selected;
            if (software == null)
                return;
            try
            {
                // Starts a second copy of this program as "Install <id>" and does not wait for it.
                // Win32Exception means the file could not be started.
                Process.Start(new ProcessStartInfo(Assembly.GetEntryAssembly().Location, "Install " + software.Id) { UseShellExecute = false });
            }
            catch (Win32Exception ex)
            {
                Logger.Error(ex, Const.LOGGER_CATEGORY, "Unable to start the update", software.Name);
                MessageBox.Show(AutoUpdateLanguage.StartFailed, AutoUpdateLanguage.NewTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void FindExecutable()
        {
            SoftwareInfo software = Selected;
            if (software == null)
                return;
            // Opens on the executable as it is stored now.
            using (OpenFileDialog dialog = new OpenFileDialog { Title = AutoUpdateLanguage.FindExecutable, Filter = AutoUpdateLanguage.ExeFilter + " (*.exe)|*.exe", FileName = software.Executable })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SMSManager.SetExecutable(software, dialog.FileName);
                    // Reloaded so the row shows the version found at the new place.
                    LoadSoftware();
                }
            }
        }

        private void ShowActions()
        {
            SoftwareInfo software = Selected;
            // Cleared first so one program's entries never stay for another; with nothing to
            // offer, no menu is shown.
            mnuActions.Items.Clear();
            if (software == null || !software.HasExtraJobs || software.Actions == null)
                return;
            foreach (ExtraAction action in software.Actions)
            {
                ExtraAction run = action;
                mnuActions.Items.Add(action.Name, null, (x, y) =>
                {
                    try
                    {
                        // Runs in the install folder, so relative paths in the arguments resolve
                        // there.
                        Process.Start(new ProcessStartInfo(Path.Combine(software.InstallPath, software.Executable), run.Arguments) { WorkingDirectory = software.InstallPath });
                    }
                    catch (Win32Exception ex)
                    {
                        Logger.Error(ex, Const.LOGGER_CATEGORY, "Unable to start the action", run.Name);
                        MessageBox.Show(AutoUpdateLanguage.StartFailed, AutoUpdateLanguage.AdditionalActions, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                });
            }
            // Dropped down just below the Actions button.
            mnuActions.Show(btnActions, new Point(0, btnActions.Height));
        }

        private void Remove()
        {
            SoftwareInfo software = Selected;
            if (software == null)
                return;
            // Removed without asking for confirmation.
            SMSManager.Unregister(software);
            LoadSoftware();
        }
    }
}
