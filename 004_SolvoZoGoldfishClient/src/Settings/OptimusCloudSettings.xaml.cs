/*
 * A window that links a cloud account and chooses which kinds of data are synchronised, keeping
 * its state in the core's Settings table and in core.CloudAccount. On load it shows the cached
 * account, reads five Cloud* flag rows into the checkboxes, then verifies the account online and
 * redraws. Sign-in uses an OAuth authorisation-code flow with PKCE: btnLogin_Click creates a
 * random state and code verifier, opens the browser, and sets the static AuthoriseCallback. Code
 * elsewhere must invoke that callback with the redirect's query string so that FinishLogin can
 * check the state, exchange the code and store the encoded account. OK rewrites the five flags,
 * Unlink deletes the stored account, and ShowAccount sets the visible controls from whichever
 * account is current.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SolvoZo.Betta;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using SolvoZo.Localisation;
using System.Xml.Serialization;
using SolvoZo.GUILibrary;

namespace SolvoZo.Goldfish.Client.Settings
{
    /// <summary>
    /// Interaction logic for OptimusCloudSettings.xaml
    /// </summary>
    public partial class OptimusCloudSettings : Window
    {
        /// <summary>
        /// Supplies the settings database and the shared current account.
        /// </summary>
        private Core core;
        /// <summary>
        /// Account currently shown; login and unlink keep it in step with core.CloudAccount.
        /// </summary>
        private OptimusCloudAccount oca;

        #region Authorise Call Back

        /// <summary>
        /// Static, so the code that receives the browser redirect can reach the window that started
        /// sign-in; set in btnLogin_Click and cleared at the start of FinishLogin.
        /// </summary>
        internal static Action<string> AuthoriseCallback { get; set; } = null;
        /// <summary>
        /// Random value sent in the sign-in URL and compared with the redirect's state parameter.
        /// </summary>
        private string AuthoriseState { get; set; } = null;
        /// <summary>
        /// Stays local; only its SHA-256 hash goes into the URL, and the raw value is sent with the
        /// code in OAuth_Login.
        /// </summary>
        private string AuthoriseCodeVerifier { get; set; } = null;

        #endregion

        #region Constructor

        public OptimusCloudSettings(Core core)
        {
            InitializeComponent();
            this.core = core;

            #region Language

            this.Title = SolvoZo.Goldfish.Languages.Language.OptimusCloud;
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            bulletLinkControlConnectionCheck.Text = SolvoZo.Goldfish.Languages.Language.OptimusCloudConnectionTest;
            bulletLinkControl1.Text = Squid.Languages.Language.GoToOptimusCloudWebsite;
            grpAccount.Header = SolvoZo.Goldfish.Languages.Language.CloudAccount;
            btnLogin.Content = SolvoZo.Goldfish.Languages.Language.CloudLoginOrRegister;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            lblBrowsePrompt.Text = SolvoZo.Goldfish.Languages.Language.LoginBrowserPrompt;
            lblBrowsePrompt.Visibility = Visibility.Hidden;

            #endregion

            // Registers a common-task entry keyed by this window's class name.
            CommonTasks.AddUpdateTask(this.GetType().Name, "", SolvoZo.Goldfish.Languages.Language.TaskOptimusCloudSettings, "", "optimus_cloud");
        }

        #endregion

        #region Event Handlers

        private async void	Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.oca = core.CloudAccount;
            // The cached account is drawn at once, so the window has content before the online
            // check finishes.
            ShowAccount(this.oca);

            // The window stays disabled while the database is read and the account is checked; the
            // empty DBException catch lets execution reach the re-enable at the end.
            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;
            try
            {
                using (DBConnection connection = core.SettingsDatabase)
                {
                    connection.Open();
                    DBCommand query = new DBCommand("SELECT Name, Value FROM Settings");
                    using (DBReader reader = connection.ExecuteReader(query))
                    {
                        while (reader.Read())
                        {
                            // Rows with other names are ignored; Boolean.Parse reads the stored
                            // text, which must be "True" or "False" (case-insensitive).
                            switch (reader.GetString(0))
                            {
                                case "CloudSettings":
                                    chkInstrumentSettings.IsChecked = Boolean.Parse(reader.GetString(1));
                                    break;

                                case "CloudNTSettings":
                                    chkNoiseToolsSettings.IsChecked = Boolean.Parse(reader.GetString(1));
                                    break;

                                case "CloudAuditStore":
                                    chkAuditStore.IsChecked = Boolean.Parse(reader.GetString(1));
                                    break;

                                case "CloudFavourites":
                                    chkFavourites.IsChecked = Boolean.Parse(reader.GetString(1));
                                    break;

                                case "CloudFavAudio":
                                    chkFavouritesAudio.IsChecked = Boolean.Parse(reader.GetString(1));
                                    break;
                            }
                        }
                        reader.Close();
                    }
                    connection.Close();
                }

                // The audio option is editable only when favourites are on, the same rule the
                // Checked and Unchecked handlers keep.
                chkFavouritesAudio.IsEnabled = chkFavourites.IsChecked.Value;
            }
            catch (DBException)
            {
                //Failed to read from DB
            }

            // With no cached account, the network check is skipped. A failed check only shows the
            // unlinked state and leaves core.CloudAccount and the stored row untouched.
            bool bSuccess = (this.oca != null) ? await this.oca.Check() : false;
            if (bSuccess)
            {
                ShowAccount(this.oca);
            }
            else
            {
                ShowAccount(null);
            }
            Mouse.OverrideCursor = null;
            this.IsEnabled = true;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (DBConnection connection = core.SettingsDatabase)
                {
                    connection.Open();
                    // Deleting and then inserting replaces the five rows whether or not they
                    // already exist; Window_Loaded parses these values back with Boolean.Parse.
                    DBCommand remove = new DBCommand("DELETE FROM Settings WHERE Name = 'CloudSettings' OR Name = 'CloudNTSettings' OR Name = 'CloudAuditStore' OR Name = 'CloudFavourites' OR Name = 'CloudFavAudio'");
                    connection.Execute(remove);

                    DBCommand insert = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudSettings', @CloudSettings)");
                    insert.AddParameter("@CloudSettings", chkInstrumentSettings.IsChecked);
                    connection.Execute(insert);

                    insert = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudNTSettings', @CloudNTSettings)");
                    insert.AddParameter("@CloudNTSettings", chkNoiseToolsSettings.IsChecked);
                    connection.Execute(insert);

                    insert = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudAuditStore', @CloudAuditStore)");
                    insert.AddParameter("@CloudAuditStore", chkAuditStore.IsChecked);
                    connection.Execute(insert);

                    insert = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudFavourites', @CloudFavourites)");
                    insert.AddParameter("@CloudFavourites", chkFavourites.IsChecked);
                    connection.Execute(insert);

                    insert = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudFavAudio', @CloudFavAudio)");
                    insert.AddParameter("@CloudFavAudio", chkFavouritesAudio.IsChecked);
                    connection.Execute(insert);

                    connection.Close();
                }
            }
            catch (DBException exc)
            {
                //Failed to save settings
                Logger.Warning(exc, "Warning.OCSettings", "Failed to save settings", null);
            }
            // A failed save is logged, and the window closes anyway.
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnUnlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (DBConnection connection = core.SettingsDatabase)
                {
                    connection.Open();
                    // Only the account row is removed; the five sync flags stay stored.
                    DBCommand remove = new DBCommand("DELETE FROM Settings WHERE Name = 'CloudAccount'");
                    connection.Execute(remove);
                    connection.Close();
                }
            }
            catch (DBException)
            {
                //Failed to save settings
            }
            // The in-memory account is cleared even if the database delete failed.
            this.oca = null;
            this.core.CloudAccount = null;
            ShowAccount(null);
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Registered before the browser opens, so the redirect finds this window. Clicking
            // again replaces the state and verifier, so only the newest sign-in's redirect passes
            // the state check.
            AuthoriseCallback = FinishLogin;

            // Two separate 32-byte draws give an independent state and code verifier.
            RandomNumberGenerator random = RandomNumberGenerator.Create();
            byte[] bytes = new byte[32];
            random.GetBytes(bytes);
            AuthoriseState = Converter.ToBase64Url(bytes);
            random.GetBytes(bytes);
            AuthoriseCodeVerifier = Converter.ToBase64Url(bytes);
            // The challenge is base64url(SHA-256(ASCII verifier)), which is what
            // code_challenge_method=S256 in the URL declares.
            string challenge = Converter.ToBase64Url(Converter.SHA256(Encoding.ASCII.GetBytes(AuthoriseCodeVerifier)));

            // The scope is URL-encoded because it contains spaces; the state and challenge use the
            // URL-safe base64url alphabet and need no escaping.
            string url = "https://portal.example/oauth/authorise?response_type=code&client_id=YOUR_CLIENT_ID&scope=" + HttpUtility.UrlEncode("account connect storage") + "&state=" + AuthoriseState + "&code_challenge_method=S256&code_challenge=" + challenge;
            // The window stays enabled while the browser sign-in runs, so an abandoned sign-in can
            // be started again or the window closed; FinishLogin disables it while it completes.
            lblBrowsePrompt.Visibility = Visibility.Visible;
            try
            {
                // If the browser cannot be started, the link goes to the clipboard; the callback
                // stays registered, so a pasted link can still complete sign-in.
                Process.Start(url);
            }
            catch (Exception)
            {
                Clipboard.SetText(url);
                System.Windows.Forms.MessageBox.Show("Failed to open browser!\n\nThe link has been copied to the clipboard.\nPlease open your browser and paste in the link.", "Browser Error", System.Windows.Forms.MessageBoxButtons.OK);
            }
        }

        private async void FinishLogin(String query)
        {
            // Cleared first so a repeated redirect cannot run this handler again; after any
            // rejection below, the user must click login again.
            AuthoriseCallback = null;
            lblBrowsePrompt.Visibility = Visibility.Hidden;
            // Brings the window forward after the user has been in the browser.
            Activate();

            Mouse.OverrideCursor = Cursors.Wait;
            IsEnabled = false;
            
            var @params = System.Web.HttpUtility.ParseQueryString(query);
            // Rejects a redirect whose state differs from the one generated for this sign-in.
            if (@params["state"] != AuthoriseState)
            {
                Logger.Error("Error.OptimusCloud", "Authorisation State Invalid", null);
                Mouse.OverrideCursor = null;
                IsEnabled = true;
                return;
            }

            // The provider reported an error instead of a code; its message parameter is logged.
            if (@params["error"] != null)
            {
                Logger.Error("Error.OptimusCloud", "Authorisation Error", @params["message"]);
                Mouse.OverrideCursor = null;
                IsEnabled = true;
                return;
            }

            // Exchanges the code together with the verifier. A null result shows the unlinked view
            // but keeps the previous account in core and in this.oca.
            OptimusCloudAccount ocAccount = await OptimusCloudAccount.OAuth_Login(@params["code"], AuthoriseCodeVerifier);
            ShowAccount(ocAccount);
            if (ocAccount != null)
            {
                try
                {
                    using (DBConnection connection = core.SettingsDatabase)
                    {
                        connection.Open();

                        // Replaces any earlier stored account with the newly encoded one.
                        DBCommand remove = new DBCommand("DELETE FROM Settings WHERE Name = 'CloudAccount'");
                        connection.Execute(remove);

                        DBCommand command = new DBCommand("INSERT INTO Settings (Name, Value) VALUES ('CloudAccount', @CloudAccount)");
                        command.AddParameter("@CloudAccount", ocAccount.Encode());
                        connection.Execute(command);

                        connection.Close();
                    }
                }
                catch (DBException)
                {
                    //Failed to save settings
                }

                // The core is updated even if saving failed, so the account stays linked for this
                // session only.
                this.core.CloudAccount = ocAccount;
                this.oca = ocAccount;
            }

            Mouse.OverrideCursor = null;
            IsEnabled = true;
        }

        /// <summary>
        /// A null account shows the unlinked layout. A Tester account hides both the storage and
        /// backup groups. A StorageTotal of -1 hides only the storage group. A total of 0 draws two
        /// segments scaled to the space used. Otherwise three segments are drawn, scaled to the
        /// total; for example, a 10 GiB total with 2 GiB used gives 8 GiB available.
        /// </summary>
        private void ShowAccount(OptimusCloudAccount oca)
        {
            if (oca != null)
            {
                lblStatus.Text = SolvoZo.Goldfish.Languages.Language.NoiseToolsCloudLinked;
                btnLogin.Visibility = Visibility.Hidden;
                btnUnlink.Visibility = Visibility.Visible;
                lblName.Visibility = Visibility.Visible;
                lblAccount.Visibility = Visibility.Visible;
                lblType.Visibility = Visibility.Visible;

                lblName.Content = Squid.Languages.Language.Name + ": " + oca.Name;
                lblAccount.Content = Squid.Languages.Language.Email + ": " + oca.Email;
                lblType.Content = SolvoZo.Goldfish.Languages.Language.AccountType + ": " + oca.AccountType.ToString();

                if (oca.AccountType == OptimusCloudAccount.Type.Tester)
                {
                    grpStorage.Visibility = Visibility.Hidden;
                    grpBackup.Visibility = Visibility.Hidden;
                    return;
                }

                if (oca.StorageTotal == -1L)
                {
                    grpStorage.Visibility = Visibility.Hidden;
                }
                else
                {
                    grpStorage.Visibility = Visibility.Visible;
                }
                grpBackup.Visibility = Visibility.Visible;

                // With a total of 0 there is no "available" segment, and the chart maximum is the
                // space used.
                if (oca.StorageTotal == 0)
                {
                    proStorage.ItemsSource = new
                        Betta.Json.Item<long, String>[] {
                            new Betta.Json.Item<long, string>(oca.StorageUsedOther, SolvoZo.Squid.Languages.Language.Settings + "\n" + ShowSpace(oca.StorageUsedOther)),
                            new Betta.Json.Item<long, string>(oca.StorageUsedQuota, SolvoZo.Squid.Languages.Language.Measurements + "\n" + ShowSpace(oca.StorageUsedQuota))
                    };
                    proStorage.Maximum = oca.StorageUsed;
                    lblUsed.Content = String.Format(SolvoZo.Goldfish.Languages.Language.XSpaceUsed, ShowSpace(oca.StorageUsed));
                    return;
                }
                proStorage.ItemsSource = new
                    Betta.Json.Item<long, String>[] {
                        new Betta.Json.Item<long, string>(oca.StorageUsedOther, SolvoZo.Squid.Languages.Language.Settings + "\n" + ShowSpace(oca.StorageUsedOther)),
                        new Betta.Json.Item<long, string>(oca.StorageUsedQuota, SolvoZo.Squid.Languages.Language.Measurements + "\n" + ShowSpace(oca.StorageUsedQuota)),
                        new Betta.Json.Item<long, string>(oca.StorageTotal - oca.StorageUsed, SolvoZo.Goldfish.Languages.Language.AvailableSpace + "\n" + ShowSpace(oca.StorageTotal - oca.StorageUsed))
                    };
                proStorage.Maximum = oca.StorageTotal;
                lblUsed.Content = String.Format(SolvoZo.Goldfish.Languages.Language.XOfXSpaceUsed, ShowSpace(oca.StorageUsed), ShowSpace(oca.StorageTotal));
                return;
            }
            lblStatus.Text = SolvoZo.Goldfish.Languages.Language.NoiseToolsCloudNotLinked;
            btnLogin.Visibility = Visibility.Visible;
            btnUnlink.Visibility = Visibility.Hidden;
            lblName.Visibility = Visibility.Hidden;
            lblAccount.Visibility = Visibility.Hidden;
            lblType.Visibility = Visibility.Hidden;
            grpStorage.Visibility = Visibility.Hidden;
            grpBackup.Visibility = Visibility.Hidden;

            // Clears the chart and label so that details from a previous account don't remain.
            proStorage.ItemsSource = null;
            lblUsed.Content = "";
        }

        /// <summary>
        /// Bytes are converted to whole KB by integer division. Up to 800 KB the value is shown as
        /// KB; above that it is shown as MB rounded to one decimal (midpoints away from zero);
        /// above 800 MB it is shown as GB derived from the already rounded MB. For example, 921,600
        /// bytes is 900 KB, shown as 0.9 MB; 900 MB is shown as 0.9 GB.
        /// </summary>
        private string ShowSpace(long bytes)
        {
            long kb = bytes / 1024;
            if (kb <= 800)
            {
                return kb.ToString() + SolvoZo.Goldfish.Languages.Language.KiloByte;
            }
            double mb = Math.Round(kb / 1024f, 1, MidpointRounding.AwayFromZero);
            if (mb <= 800)
            {
                return mb.ToString() + SolvoZo.Goldfish.Languages.Language.MegaByte;
            }
            return Math.Round(mb / 1024, 1, MidpointRounding.AwayFromZero).ToString() + SolvoZo.Goldfish.Languages.Language.GigaByte;
        }

        #endregion

        private void bulletLinkControl1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CommonTasks.AddUpdateTask("TaskGoToOptimusCloudWebsite", "", SolvoZo.Squid.Languages.Language.GoToOptimusCloudWebsite, "", "optimus_cloud");
                // Any failure to start the browser is ignored.
                Process.Start("https://portal.example");
            }
            catch (Exception)
            {
            }
        }

        private void bulletLinkControlConnectionCheck_Click(object sender, RoutedEventArgs e)
        {
            // Opens modally with the current account, which is null when nothing is linked.
            OptimusCloudConnectionTest window = new OptimusCloudConnectionTest(oca);
            window.ShowDialog();
        }

        private void chkFavourites_Checked(object sender, RoutedEventArgs e)
        {
            // Keeps the audio option editable only while favourites are selected.
            chkFavouritesAudio.IsEnabled = true;
        }

        private void chkFavourites_Unchecked(object sender, RoutedEventArgs e)
        {
            chkFavouritesAudio.IsEnabled = false;
        }

    }
}
