/*
 * Lets the user link or unlink a cloud account and choose which cloud options are stored, keeping
 * everything as name/value rows in the core's settings database. Loading reads the account and
 * three option flags, decodes the account and accepts it only if its Check passes. ShowAccount
 * then switches the window between linked and unlinked layouts. OK rewrites the three option rows,
 * login stores the encoded account row and unlink deletes it; login and unlink also update
 * core.CloudAccount so the rest of the program sees the change. Each database action opens and
 * disposes its own connection and swallows DBException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Xml.Serialization;
using SolvoZo.Goldfish.Client;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.GUILibrary.Helper;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GUI;

namespace SolvoZo.Goldfish.Client { 
	public partial class OptimusCloudSettings : Window {
        /// <summary>
        /// Supplies the settings database connection and holds the current cloud account.
        /// </summary>
        private Betta.Core core;

        public OptimusCloudSettings(Betta.Core core) {
			this.InitializeComponent();
            this.core = core;
            this.Title = SolvoZo.Goldfish.Languages.Language.OptimusCloud;
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.bulletLinkControl1.Text = SolvoZo.Squid.Languages.Language.GoToOptimusCloudWebsite;
            this.grpAccount.Header = SolvoZo.Goldfish.Languages.Language.CloudAccount;
            this.btnLogin.Content = SolvoZo.Goldfish.Languages.Language.CloudLoginOrRegister;
            this.btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            this.btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
            // Passes the window's type name and a localized task title to
            // CommonTasks.AddUpdateTask each time the window is built.
            CommonTasks.AddUpdateTask(this.GetType().Name, "", SolvoZo.Goldfish.Languages.Language.TaskOptimusCloudSettings, "",
                "optimus_cloud");
        }

        #region Events
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Starts empty so a missing CloudAccount row leads to the unlinked layout.
            string accountString = "";

            // Each handler takes a connection from the core, opens it, and closes and disposes it
            // in finally, so no connection outlives the handler.
            DBConnection connection = this.core.SettingsDatabase;
            try {
                connection.Open();
                DBCommand command = new DBCommand("SELECT Name, Value FROM Settings");
                DBReader reader = connection.ExecuteReader(command);

                while (reader.Read()) {
                    // Unknown names are ignored, and if a name appears more than once the last row
                    // read wins. Flag values go through Boolean.Parse, so they must read "True" or
                    // "False" (any casing).
                    switch (reader.GetString(0)) {
                        case "CloudAccount":
                            accountString = reader.GetString(1);
                            break;
                        case "CloudSettings":
                            this.chkInstrumentSettings.IsChecked = Boolean.Parse(reader.GetString(1));
                            break;
                        case "CloudAuditStore":
                            this.chkAuditStore.IsChecked = Boolean.Parse(reader.GetString(1));
                            break;
                        case "CloudFavourites":
                            this.chkFavourites.IsChecked = Boolean.Parse(reader.GetString(1));
                            break;
                    };
                }

                reader.Close();
                reader.Dispose();
            } catch (DBException) { } finally {
                connection.Close();
                connection.Dispose();
            }

            bool success = false;
            if (accountString != null && accountString.Length > 0) {
                // Decode may return null; the account counts as linked only when it decodes and
                // its Check succeeds. Otherwise the unlinked layout is shown, although the row
                // stays in the database.
                OptimusCloudAccount oca = OptimusCloudAccount.Decode(accountString);
                success = oca != null && oca.Check();
                if (success) this.ShowAccount(oca);
            }

            if (!success) this.ShowAccount(null);

            // These two checkboxes are hidden on every load, yet btnOK_Click still writes back the
            // states read for them.
            this.chkAuditStore.Visibility = this.chkFavourites.Visibility = Visibility.Collapsed;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e) {
            DBConnection connection = this.core.SettingsDatabase;
            try {
                connection.Open();
                // Deleting all three rows and reinserting them keeps at most one row per name
                // whatever was there before; the CloudAccount row is left untouched.
                DBCommand command = new DBCommand("DELETE FROM Settings WHERE Name = 'CloudSettings' OR Name = 'CloudAuditStore' OR Name = 'CloudFavourites'");
                connection.Execute(command);

                command = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudSettings', @CloudSettings)");
                command.AddParameter("@CloudSettings", this.chkInstrumentSettings.IsChecked);
                connection.Execute(command);

                command = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudAuditStore', @CloudAuditStore)");
                command.AddParameter("@CloudAuditStore", this.chkAuditStore.IsChecked);
                connection.Execute(command);

                command = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudFavourites', @CloudFavourites)");
                command.AddParameter("@CloudFavourites", this.chkFavourites.IsChecked);
                connection.Execute(command);
            } catch (DBException) { } finally {
                connection.Close();
                connection.Dispose();
            }

            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void btnUnlink_Click(object sender, RoutedEventArgs e) {
            DBConnection connection = this.core.SettingsDatabase;
            try {
                connection.Open();
                // Only the database row and core.CloudAccount are cleared; the window then shows
                // the unlinked layout.
                DBCommand command = new DBCommand("DELETE FROM Settings WHERE Name = 'CloudAccount'");
                connection.Execute(command);
            } catch (DBException) { } finally {
                connection.Close();
                connection.Dispose();
            }

            this.core.CloudAccount = null;
            this.ShowAccount(null);
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e) {
            OptimusCloudLogin login = new OptimusCloudLogin();
            // Nothing changes unless the dialog returns true. A true result with a null account
            // redraws the window as unlinked but leaves the database and core untouched.
            if (login.ShowDialog() == true) {
                this.ShowAccount(login.Account);
                if (login.Account != null) {
                    DBConnection connection = this.core.SettingsDatabase;
                    try {
                        connection.Open();
                        // Delete then insert so the table holds a single CloudAccount row, in the
                        // form OptimusCloudAccount.Encode produces and Window_Loaded decodes
                        // again.
                        DBCommand command = new DBCommand("DELETE FROM Settings WHERE Name = 'CloudAccount'");
                        connection.Execute(command);

                        command = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudAccount', @CloudAccount)");
                        command.AddParameter("@CloudAccount", login.Account.Encode());
                        connection.Execute(command);
                    } catch (DBException) { } finally {
                        connection.Close();
                        connection.Dispose();
                    }
                    // The core is updated even if the database write failed, so the link holds for
                    // this session but may not be found on the next load.
                    this.core.CloudAccount = login.Account;
                }
            }
        }

        /// <summary>
        /// Switches between the linked layout, which shows name, email and type, and the unlinked
        /// one, which hides all account details and clears the storage chart. For linked non-free
        /// accounts, StorageTotal picks the chart: -1 hides the storage group and 0 charts only
        /// used space, with the maximum set to the used total. Any other value adds an
        /// available-space slice, with the maximum set to the total.
        /// </summary>
        private void ShowAccount(OptimusCloudAccount oca) {
            if (oca != null) {
                this.lblStatus.Text = SolvoZo.Goldfish.Languages.Language.NoiseToolsCloudLinked;
                this.btnLogin.Visibility = Visibility.Collapsed;
                this.btnUnlink.Visibility = Visibility.Visible;
                this.lblName.Visibility = Visibility.Visible;
                this.lblAccount.Visibility = Visibility.Visible;
                this.lblType.Visibility = Visibility.Visible;
                this.lblName.Content = Squid.Languages.Language.Name + ": " + oca.Name;
                this.lblAccount.Content = Squid.Languages.Language.Email + ": " + oca.Email;
                this.lblType.Content = SolvoZo.Goldfish.Languages.Language.AccountType + ": " + oca.AccountType.ToString();
                // Free accounts show neither the storage nor the backup group, whatever their
                // storage figures.
                if (oca.AccountType == OptimusCloudAccount.Type.Free) {
                    this.grpStorage.Visibility = Visibility.Collapsed;
                    this.grpBackup.Visibility = Visibility.Collapsed;
                } else {
                    if (oca.StorageTotal == -1) {
                        this.grpStorage.Visibility = Visibility.Collapsed;
                    } else {
                        this.grpStorage.Visibility = Visibility.Visible;
                    }
                    this.grpBackup.Visibility = Visibility.Visible;
                    // When StorageTotal is -1 the hidden chart is still filled, through the
                    // three-slice branch.
                    if (oca.StorageTotal == 0) {
                        this.proStorage.ItemsSource = new[] {
                            new { Val = oca.StorageUsedOther, Title = Squid.Languages.Language.Settings + "\n" + this.ShowSpace(oca.StorageUsedOther) },
					        new { Val = oca.StorageUsedQuota, Title = Squid.Languages.Language.Measurements + "\n" + this.ShowSpace(oca.StorageUsedQuota) },
					    };
                        this.proStorage.Maximum = oca.StorageUsed;
                        this.lblUsed.Content = String.Format(SolvoZo.Goldfish.Languages.Language.XSpaceUsed, this.ShowSpace(oca.StorageUsed));
                    } else {
                        // E.g. a total of 10240 and 3000 used give an available slice of 7240, and
                        // the label shows 2.9 of 10 in gigabytes via ShowSpace.
                        this.proStorage.ItemsSource = new[] {
                            new { Val = oca.StorageUsedOther, Title = Squid.Languages.Language.Settings + "\n" + this.ShowSpace(oca.StorageUsedOther) },
					        new { Val = oca.StorageUsedQuota, Title = Squid.Languages.Language.Measurements + "\n" + this.ShowSpace(oca.StorageUsedQuota) },
					        new { Val = oca.StorageTotal - oca.StorageUsed, Title = SolvoZo.Goldfish.Languages.Language.AvailableSpace + "\n" + this.ShowSpace(oca.StorageTotal - oca.StorageUsed) },
					    };
                        this.proStorage.Maximum = oca.StorageTotal;
                        this.lblUsed.Content = String.Format(SolvoZo.Goldfish.Languages.Language.XOfXSpaceUsed, this.ShowSpace(oca.StorageUsed), this.ShowSpace(oca.StorageTotal));
                    }
                }
            } else {
                this.lblStatus.Text = SolvoZo.Goldfish.Languages.Language.NoiseToolsCloudNotLinked;
                this.btnLogin.Visibility = Visibility.Visible;
                this.btnUnlink.Visibility = Visibility.Collapsed;
                this.lblName.Visibility = Visibility.Collapsed;
                this.lblAccount.Visibility = Visibility.Collapsed;
                this.lblType.Visibility = Visibility.Collapsed;
                this.grpStorage.Visibility = Visibility.Collapsed;
                this.grpBackup.Visibility = Visibility.Collapsed;
                this.proStorage.ItemsSource = null;
                this.lblUsed.Content = "";
            }
        }

        /// <summary>
        /// Values above 800 are shown in gigabytes to one decimal, rounding halves away from zero;
        /// e.g. 1536 gives 1.5 and 801 gives 0.8, while 800 stays 800 in megabytes. The number is
        /// formatted with the current culture.
        /// </summary>
        private string ShowSpace(int mb) {
            if (mb > 800) {
                return (((float)Math.Round((mb / 1024f), 1, MidpointRounding.AwayFromZero)).ToString() + SolvoZo.Goldfish.Languages.Language.GigaByte);
            } else {
                return (mb.ToString() + SolvoZo.Goldfish.Languages.Language.MegaByte);
            }
        }
        #endregion

        private void bulletLinkControl1_Click(object sender, RoutedEventArgs e) {
            // Records the website task and opens the portal address with the system's default
            // handler; any failure to start it is ignored.
            try {
                CommonTasks.AddUpdateTask("TaskGoToOptimusCloudWebsite", "", Squid.Languages.Language.GoToOptimusCloudWebsite, "",
                "optimus_cloud");
                System.Diagnostics.Process.Start("http://storage-portal.example");
            } catch (System.Exception) {

            }
        }
    }
}
