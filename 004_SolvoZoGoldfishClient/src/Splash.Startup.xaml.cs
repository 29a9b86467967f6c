/*
 * Runs the startup splash window: it loads settings, prepares the databases and opens the main
 * window. The constructor loads settings.xml through LoadSettings, which also decides whether this
 * is a first run, then applies the configured culture application-wide and centres the window.
 * Window_Loaded picks a random splash image, shows the version, waits a second, then runs DoWork.
 * DoWork fills five progress segments in turn. Along the way it creates the database on a first
 * run, builds and initialises the core, handles database errors by packing old files or exiting,
 * loads modules and shows the main window. Database update progress and pack events arrive on
 * other threads and are marshalled back through the Dispatcher.
 */
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using forms = System.Windows.Forms;

namespace SolvoZo.Goldfish.Client {
    public partial class Splash : Window {
        /// <summary>
        /// Logger category used by LoadSettings when reading settings.xml fails.
        /// </summary>
        const string LOGGER_CATEGORY_ERROR = "Error.Splash";
        /// <summary>
        /// Stays -1 when no alternative splash images are found.
        /// </summary>
        int splashIndex = -1;

        GoldfishCore core;
        Goldfish.Settings settings;
        Main mainWindow;
        FormStateStore formState;
        CommonTasks commonTasks;
        /// <summary>
        /// True only when LoadSettings hit an IOException reading settings.xml. DoWork then calls
        /// CreateDatabase.
        /// </summary>
        bool firstRun;

        /// <summary>
        /// Shared by the database update callback and by Pack. Pack waits until a pack event
        /// handler sets this to null, and DoWork closes any popup left over from updates.
        /// </summary>
        ProgressPopup progPopup;

        SolidColorBrush defaultProgressBrush = new SolidColorBrush(Color.FromRgb(0, 150, 180));
        SolidColorBrush[] progressBrush = new SolidColorBrush[] {new SolidColorBrush(Color.FromRgb(151, 0, 0)),
                                                                 new SolidColorBrush(Color.FromRgb(0, 128, 0)),
                                                                 new SolidColorBrush(Color.FromRgb(0, 64, 128))};
        /// <summary>
        /// MinValue means no update timing has started. DatabaseUpdateProgress sets it on its first
        /// call, and DoWork resets it after closing the popup.
        /// </summary>
        DateTime updateStart = DateTime.MinValue;

        public Splash() {
            InitializeComponent();
            // Must run before the culture code below, which reads settings.Language.
            firstRun = LoadSettings();

            // Cultures from GetCultureInfo, and the current culture, may be read-only, so a clone
            // is taken before NaNSymbol is changed.
            var culture = (CultureInfo) LocalisationHelper.GetCurrentCulture().Clone();
            if (settings.Language != null && settings.Language.Length > 0) {
                try {
                    culture = CultureInfo.GetCultureInfo(settings.Language);
                    culture = (CultureInfo) culture.Clone();
                } catch (ArgumentException) { }
            }
            culture.NumberFormat.NaNSymbol = "---"; // Do not display NaN
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            // Makes WPF elements format bound values with this culture rather than the framework
            // default. OverrideMetadata may only be applied once per type, so this belongs in
            // one-time startup code.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(culture.IetfLanguageTag)));

            // Centres the window on the primary screen using the size set in XAML.
            this.Top = (SystemParameters.PrimaryScreenHeight - this.Height) / 2;
            this.Left = (SystemParameters.PrimaryScreenWidth - this.Width) / 2;

            // All five segments start invisible; ReportProgress fills them in order as startup
            // advances.
            pathProgress1.Fill = Brushes.Transparent;
            pathProgress2.Fill = Brushes.Transparent;
            pathProgress3.Fill = Brushes.Transparent;
            pathProgress4.Fill = Brushes.Transparent;
            pathProgress5.Fill = Brushes.Transparent;
        }

        private async Task DoWork() {
            try {
                await ReportProgress(1);
                if (firstRun) {
                    CreateDatabase();
                }

                // The main window is created and registered as the application's main window
                // before the core exists; it is only loaded and shown later.
                mainWindow = new Main();
                Application.Current.MainWindow = mainWindow;

                // initialise the core (will connect to the DB and create a config from it)
                await ReportProgress(2);
                int resultCode = 0; // 0 = ok, 1 = database exception
                object ex = default;
                try {
                    this.core = new GoldfishCore(settings);
                    // Runs on a thread-pool thread so the splash stays responsive. This is why
                    // DatabaseUpdateProgress must use Dispatcher.Invoke.
                    await Task.Run(() => { this.core.UpdateDatabases(DatabaseUpdateProgress); });
                    this.core.Initialise();
                }
                catch (Betta.Database.DBException e) {
                    resultCode = 1;
                    ex = e;
                }
                catch (Betta.CoreException e) {
                    if (e.Message.Contains("database")) {
                        if (forms.MessageBox.Show(Goldfish.Languages.Language.UnableToFindValidDatabase, Goldfish.Languages.Language.NoiseTools, forms.MessageBoxButtons.YesNo, forms.MessageBoxIcon.Warning) == forms.DialogResult.Yes) {
                            var dialog = new Settings.Databases(settings.Databases);
                            dialog.ShowDialog();
                            // The edited list replaces the database list that will be saved.
                            this.settings.Databases = dialog.DatabaseList.ToArray();

                            // save the setting
                            try {
                                XmlSerializer serializer = new XmlSerializer(typeof(Goldfish.Settings));
                                var writer = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");
                                serializer.Serialize(writer, settings);
                                writer.Close();
                                writer.Dispose();
                            } catch (IOException) {
                            } catch (UnauthorizedAccessException) { }

                            forms.MessageBox.Show(Goldfish.Languages.Language.DatabaseSettingsChangedRestart, Goldfish.Languages.Language.NoiseTools, forms.MessageBoxButtons.OK, forms.MessageBoxIcon.Information);
                        }
                        // Exits even after the settings are saved, because the new database list
                        // only takes effect on a restart.
                        Environment.Exit(0);
                    }
                    else {
                        throw;
                    }
                }

                // A DBException was recorded instead of rethrown, so its message selects the
                // recovery.
                if (resultCode == 1) {
                    var e = (Betta.Database.DBException) ex; 
                    if (e.Message == "PACK")   // needs packing
                    {
                        // Packs only the first enabled database whose status is OldPackable or
                        // OldPackableAlt, then stops looking.
                        for (int i = 0; i < this.settings.Databases.Length; i++) {
                            if (this.settings.Databases[i].Enabled) {
                                DatabaseStatus status = GoldfishCore.CheckDatabase(this.settings.Databases[i].Path);
                                if (status == DatabaseStatus.OldPackable || status == DatabaseStatus.OldPackableAlt) {
                                    await Pack(this.settings.Databases[i].Path, null);
                                    break;
                                }
                            }
                        }
                        // The settings and audit-store files are packed in every PACK case. The
                        // core is then rebuilt and initialised again. A DBException from this
                        // retry is no longer caught by the inner handler, so it ends in the outer
                        // catch with exit code 1.
                        await Pack(GoldfishCore.MAIN_PATH + "settings.goldfish", null);
                        await Pack(GoldfishCore.MAIN_PATH + "auditstore.goldfish", "<audit-store-password>");
                        this.core = new GoldfishCore(settings);
                        await Task.Run(() => { this.core.UpdateDatabases(DatabaseUpdateProgress); });
                        this.core.Initialise();
                    } else if (e.Message == "NEWER") { // This is a newer database than this version of the software supports
                        forms.MessageBox.Show(Goldfish.Languages.Language.UpdateRequiredForDatabase, Goldfish.Languages.Language.SoftwareUpdateRequired_Simple, forms.MessageBoxButtons.OK, forms.MessageBoxIcon.Warning);
                        Environment.Exit(0);

                    } else {
                        // Any other DBException message exits with code 0 without a message.
                        Environment.Exit(0);
                    }
                }

                if (progPopup != null) {
                    progPopup.Close();
                    progPopup = null;
                    updateStart = DateTime.MinValue;
                }

                await ReportProgress(3);
                ModuleController newModController = new ModuleController();
                newModController.Load();
                this.formState = new FormStateStore("NoiseTools_Main", GoldfishCore.MAIN_PATH);
                this.commonTasks = new CommonTasks(GoldfishCore.MAIN_PATH);

                // Casting core.Plugins to GoldfishPluginLoader throws if the loader is another
                // type, and that lands in the outer catch.
                await this.mainWindow.Load(this.core, this.formState, this.commonTasks, this.settings, (GoldfishPluginLoader)this.core.Plugins, newModController, firstRun);

                await ReportProgress(4);
                this.mainWindow.Show();
                await ReportProgress(5);
            }
            catch (Exception e) {
                // Any failure not handled above is logged and shown, and the process exits with
                // code 1.
                SolvoZo.SMS.Error.Logger.Error(e, "Splash", "failed to start");
                SolvoZo.SMS.Error.ErrorDisplay.Show(e);
                Environment.Exit(1);
            }

            // Reached only after the main window is shown, because every failure path above ends
            // in Environment.Exit.
            Close();
        }

        /// <summary>
        /// Called on the worker thread. The first call records the start time, and the popup is
        /// created only once updates have run for more than two seconds. For example, with calls at
        /// 0 s, 1.5 s and 2.5 s, the popup appears on the third call and receives that call's
        /// values.
        /// </summary>
        private void DatabaseUpdateProgress(bool isIndeterminate, double progressPercent, string status) {
            if (updateStart == DateTime.MinValue) {
                updateStart = DateTime.Now;
            }
            if (DateTime.Now.Subtract(updateStart).TotalSeconds > 2 && progPopup == null) {
                Dispatcher.Invoke(() => {
                    progPopup = new ProgressPopup(Squid.Languages.Language.UpdatingDatabases);
                });
            }
            if (progPopup != null) {
                Dispatcher.Invoke(() => {
                    progPopup.IsIndeterminate = isIndeterminate;
                    // The cast truncates the percentage, so 45.9 is shown as 45.
                    progPopup.Progress = (int)progressPercent;
                    progPopup.Status = status;
                });
            }
        }

        /// <summary>
        /// Opens the file, attaches the three pack event handlers, starts packing, then polls every
        /// 500 ms until the complete or error handler clears progPopup. The awaited delay leaves
        /// the UI thread free to run those handlers through Dispatcher.Invoke. A blocking wait
        /// would stop that.
        /// </summary>
        private async Task Pack(string databaseFile, string password) {
            DBConnection.ClearAllPools();   // Must clear the pools to allow file access
            var db = new DBConnection(databaseFile, password, false);
            progPopup = new ProgressPopup(Squid.Languages.Language.PackDatabase);
            progPopup.Status = Squid.Languages.Language.Backup;
            db.PackStatus += new DBConnection.PackStatusEventHandler(database_PackStatus);
            db.PackComplete += new EventHandler(database_PackComplete);
            db.PackError += new EventHandler<UnhandledExceptionEventArgs>(database_PackError);
            db.Pack();

            // wait for pack thread to end
            while (this.progPopup != null)
                await Task.Delay(500);
        }
        /// <summary>
        /// Shows the error and clears progPopup, which ends Pack's wait. DoWork then carries on
        /// with the remaining packs and the core retry.
        /// </summary>
        private void database_PackError(object sender, UnhandledExceptionEventArgs e) {
            if (!Dispatcher.CheckAccess()) {
                var callback = new PackErrorCallback(database_PackError);
                Dispatcher.Invoke(callback, new object[] { sender, e });
            } else {
                forms.MessageBox.Show(e.ExceptionObject.ToString(), Goldfish.Languages.Language.NoiseTools, forms.MessageBoxButtons.OK, forms.MessageBoxIcon.Error);
                progPopup.Close();
                progPopup = null;
            }
        }
        /// <summary>
        /// Re-enters itself on the UI thread when raised elsewhere, then closes the popup. Setting
        /// it to null releases the polling loop in Pack.
        /// </summary>
        private void database_PackComplete(object sender, EventArgs e) {
            if (!Dispatcher.CheckAccess()) {
                var callback = new PackCompleteCallback(database_PackComplete);
                Dispatcher.Invoke(callback, new object[] { sender, e });
            } else {
                progPopup.Close();
                progPopup = null;
            }
        }
        /// <summary>
        /// Same marshalling pattern as the other pack handlers. It assumes Pack has already created
        /// progPopup.
        /// </summary>
        private void database_PackStatus(string status, int progress) {
            if (!Dispatcher.CheckAccess()) {
                var callback = new PackStatusCallback(database_PackStatus);
                Dispatcher.Invoke(callback, new object[] { status, progress });
            } else {
                progPopup.Progress = progress;
                progPopup.Status = status;
            }
        }

        /// <summary>
        /// These delegate types match the handler signatures so Dispatcher.Invoke can call the
        /// handlers again on the UI thread.
        /// </summary>
        private delegate void PackCompleteCallback(object sender, EventArgs e);
        private delegate void PackErrorCallback(object sender, UnhandledExceptionEventArgs e);
        private delegate void PackStatusCallback(string status, int progress);

        /// <summary>
        /// Values outside 1 to 5 fill no segment but still wait the 100 ms delay.
        /// </summary>
        private async Task ReportProgress(int progress) {
            System.Windows.Media.Brush brush = defaultProgressBrush;
            switch (progress) {
                case 1:
                    pathProgress1.Fill = brush;
                    break;
                case 2:
                    pathProgress2.Fill = brush;
                    break;
                case 3:
                    pathProgress3.Fill = brush;
                    break;
                case 4:
                    pathProgress4.Fill = brush;
                    break;
                case 5:
                    pathProgress5.Fill = brush;
                    break;
            }
            await Task.Delay(100);    // let the UI update before we go off and do something
        }

        /// <summary>
        /// Returns true only when reading settings.xml raised an IOException, such as a missing
        /// file or folder. In that case defaults are written and the database copy is left to
        /// CreateDatabase. Malformed XML raises InvalidOperationException and returns false, but
        /// still writes defaults and copies data.piapd if it is missing. A successful read returns
        /// false and rewrites nothing.
        /// </summary>
        private bool LoadSettings() {
            bool rv = false;
            try {
                XmlSerializer deserializer = new XmlSerializer(typeof(Goldfish.Settings));
                using (var fileStream = new StreamReader(GoldfishCore.MAIN_PATH + "settings.xml")) {
                    settings = (Goldfish.Settings) deserializer.Deserialize(fileStream);
                }
                // clean out any databases stored in the install path
                settings.Databases = settings.Databases.Where(x => !x.Path.Contains(GoldfishCore.INSTALL_PATH)).ToArray();
                if (settings.Databases.Length == 0) {
                    // If no databases are left, the default data.piapd under MAIN_PATH is used.
                    settings.Databases = new Betta.Data.DatabaseInfo[] { new Betta.Data.DatabaseInfo(GoldfishCore.MAIN_PATH + "data.piapd") };
                }
                if (settings.Databases.Length == 1 && !settings.Databases[0].Enabled) {   // if the last enabled DB is disabled, enable it
                    settings.Databases[0].Enabled = true;
                }
                return rv;
            } catch (InvalidOperationException e) {
                SolvoZo.SMS.Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
            } catch (IOException e) {
                SolvoZo.SMS.Error.Logger.Exception(e, LOGGER_CATEGORY_ERROR);
                rv = true;
            }
            
            // create the settings if any went wrong
            Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
            // Replaces whatever was read with default settings that point at data.piapd under
            // MAIN_PATH.
            this.settings = new Goldfish.Settings(new Betta.Data.DatabaseInfo(GoldfishCore.MAIN_PATH + "data.piapd"), null, GoldfishCore.DEFAULT_AUDIO_PATH, GoldfishCore.TRIGGER_TEMPLATE_PATH, false);
            try {
                XmlSerializer serializer = new XmlSerializer(typeof(Goldfish.Settings));
                using (var streamWriter = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml")) {
                    serializer.Serialize(streamWriter, settings);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) { }

            // create the database file in an empty setup
            if (!rv && !File.Exists(GoldfishCore.MAIN_PATH + "data.piapd")) {
                // The template data.piapd is expected next to the entry assembly.
                string goldfishPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                File.Copy(goldfishPath + Path.DirectorySeparatorChar + "data.piapd", GoldfishCore.MAIN_PATH + "data.piapd");
            }
            return rv;
        }

        /// <summary>
        /// Used on first run. It saves the current settings, ignoring I/O and access errors, then
        /// copies the template database only if none exists. For the new database it creates a
        /// compressed audio store with the same base name: MAIN_PATH data.piapd gets data.crnta
        /// beside it. An existing database is left untouched and gets no new audio store.
        /// </summary>
        private void CreateDatabase() {
            // create the settings db
            Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
            try {
                XmlSerializer serializer = new XmlSerializer(typeof(Goldfish.Settings));
                var writer = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");
                serializer.Serialize(writer, settings);
                writer.Close();
                writer.Dispose();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            if (!File.Exists(GoldfishCore.MAIN_PATH + "data.piapd")) {
                string dbFile = GoldfishCore.MAIN_PATH + "data.piapd";
                string goldfishPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                File.Copy(goldfishPath + Path.DirectorySeparatorChar + "data.piapd", dbFile);
                using (DBConnection dbConn = new DBConnection(dbFile)) {
                    var amSettings = new AudioManager.AMSettings() {
                        Mode = AudioManager.AudioStorageMode.NtaFile,
                        IsCompressed = true,
                        Path = Path.Combine(Path.GetDirectoryName(dbFile), Path.GetFileNameWithoutExtension(dbFile) + ".crnta")
                    };
                    AudioManager.Create(amSettings, dbConn);
                }
            }
        }

        /// <summary>
        /// Declared async void as an event handler. DoWork catches its own exceptions, so none
        /// escape here.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e) {
            var rand = new Random();
            string splashSource = ImageManager.GetPath("splash");
            this.imgBackground.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(splashSource));
            // Candidate foreground images are splash?.png files in the same folder as the
            // background, excluding the background's own path string.
            var files = new List<string>(Directory.GetFiles(Path.GetDirectoryName(splashSource), "splash?.png"));
            files.Remove(splashSource);
            if (files.Count > 0) {
                splashIndex = rand.Next(files.Count);
                string newSplashSource = files[splashIndex];
                this.imgSplash.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(newSplashSource));
            }

            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // Shows only major, minor and build; the revision number is omitted.
            Version.Text = "v" + version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();

            Brush progressBrush = this.defaultProgressBrush;
            this.pathProgress1.Stroke = progressBrush;
            this.pathProgress2.Stroke = progressBrush;
            this.pathProgress3.Stroke = progressBrush;
            this.pathProgress4.Stroke = progressBrush;
            this.pathProgress5.Stroke = progressBrush;
            await Task.Delay(1000);    // let the UI update before we go off and do something
            await DoWork();
        }
    }
}
