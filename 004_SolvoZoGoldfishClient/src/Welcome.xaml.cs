/*
 * Shows the welcome window, with links to the current database folder and the audio folder. When a
 * database is selected and in range, its path is shown and its "AudioStorage" setting is read. If
 * that setting names a non-internal storage mode, the audio label switches to the stored location.
 * The shared-database help link stays visible only when no database is selected. Each link handler
 * opens its target through the shell and ignores failures.
 */
using SolvoZo.Betta.Audio;
using SolvoZo.Goldfish.Languages;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client
{
    public partial class Welcome : Window
    {
        private GoldfishCore core;

        public Welcome(GoldfishCore core)
        {
            InitializeComponent();
            this.core = core;

            // Localisation
            Title = Languages.Language.WelcomeToNoiseTools;
            Icon = BitmapFrame.Create(new System.Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
            btnClose.Content = Squid.Languages.Language.Close;
            lblWelcome.Text = Languages.Language.WelcomeToNoiseTools_Short;
            lblMessage.Text = Languages.Language.WelcomeMessage;
            lblLinkMessage.Text = Languages.Language.WelcomeLinks;
            lblDatabase.Text = Languages.Language.MeasurementDatabase;
            lblAudio.Text = Languages.Language.AudioFolder;
            lblAudioUpgrade.Text = Languages.Language.AudioUpgradeWelcome;
            lblAudioUpgrade.Visibility = Visibility.Hidden;

            // Database
            lblDatabaseFile.Text = "";
            lblAudioFile.Text = core.AudioPath;
            // A CurrentDatabase of -1, or any index at or past Databases.Length, skips the whole
            // block: the default audio path stays, and the help link stays visible.
            if(core.CurrentDatabase >= 0 && core.CurrentDatabase < core.Databases.Length)
            {
                lblDatabaseFile.Text = core.Databases[core.CurrentDatabase].Path;
                // The read-only database handle is disposed as soon as the audio setting has been
                // read.
                using (var db = core.MainDatabaseReadOnly)
                {
                    // The stored setting is parsed against the default audio path and this
                    // database's file, which the parser can use to resolve its location.
                    AudioManager.AMSettings settings = AudioManager.AMSettings.Parse(db.GetInfo("AudioStorage"), core.AudioPath, db.DatabaseFile);
                    if(settings.Mode != AudioManager.AudioStorageMode.Internal)
                    {
                        lblAudio.Text = Languages.Language.AudioLocation;
                        lblAudioFile.Text = settings.Path;
                    }
                }
                // With a database already open, the shared-database help text and link are hidden.
                lblLinkMessage.Visibility = Visibility.Hidden;
                lblLink.Visibility = Visibility.Hidden;
            }
        }
        private void TextBlock_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://www.acoustics-maker.example/support/knowledge-base/knowledge-centre/kb-noisetools/how-do-i-set-up-a-shared-database-in-noisetools/");
            }
            catch (System.Exception) { }
        }

        private void TextBlock_MouseLeftButtonUp_2(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the folder that holds the database file. An empty label makes the call
                // fail, and the catch swallows that.
                System.Diagnostics.Process.Start(Path.GetDirectoryName(lblDatabaseFile.Text));
            }
            catch (System.Exception) { }
        }

        private void TextBlock_MouseLeftButtonUp_3(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the folder above the shown audio path; any failure is ignored.
                System.Diagnostics.Process.Start(Path.GetDirectoryName(lblAudioFile.Text));
            }
            catch (System.Exception) { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
