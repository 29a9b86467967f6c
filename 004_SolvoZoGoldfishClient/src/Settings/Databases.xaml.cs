using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Xml.Serialization;

namespace SolvoZo.Goldfish.Client.Settings
{
    /// <summary>
    /// The list of database files the program opens (settings.Databases): create a new one, add an
    /// existing file, delete or remove one, set the main one, enable or disable each; each file's
    /// state is shown. Written for its callers (Splash, when no valid database is found, the
    /// Databases menu and the Manage database task of Main and the storage manager); its view is
    /// Databases.xaml.
    /// </summary>
    public partial class Databases : Window
    {
        private GoldfishCore core;
        private ObservableCollection<DatabaseInfo> editList;

        /// <summary>
        /// The list as it stands after the window closes: the edited list after OK, the list it
        /// was given otherwise.
        /// </summary>
        public List<DatabaseInfo> DatabaseList { get; private set; }

        /// <summary>
        /// At start-up, before a core exists: the caller shows the window as a dialog and reads
        /// DatabaseList.
        /// </summary>
        public Databases(DatabaseInfo[] databases)
        {
            InitializeComponent();
            DatabaseList = new List<DatabaseInfo>(databases);
            editList = new ObservableCollection<DatabaseInfo>(databases.Select(x => new DatabaseInfo(x.Path) { Enabled = x.Enabled }));
        }

        /// <summary>
        /// From the running program: OK stores the list in the core's settings and in settings.xml,
        /// which the next start loads.
        /// </summary>
        public Databases(GoldfishCore core, Main mainWindow)
            : this(core.Settings.Databases)
        {
            this.core = core;
            Owner = mainWindow;
        }

        /// <summary>
        /// A new database file, made as Splash.CreateDatabase makes data.piapd: the
        /// schema beside the program copied to the file, with its compressed audio store beside it.
        /// </summary>
        internal static DatabaseInfo CreateDatabase(string dbFile)
        {
            File.Copy(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar + GoldfishCore.DATA_FILE_NAME, dbFile, true);
            using (DBConnection dbConn = new DBConnection(dbFile))
            {
                var amSettings = new AudioManager.AMSettings()
                {
                    Mode = AudioManager.AudioStorageMode.NtaFile,
                    IsCompressed = true,
                    Path = Path.Combine(Path.GetDirectoryName(dbFile), Path.GetFileNameWithoutExtension(dbFile) + ".crnta")
                };
                AudioManager.Create(amSettings, dbConn);
            }
            return new DatabaseInfo(dbFile);
        }

        /// <summary>
        /// Makes a database the main one: the first of the list and enabled, the one the core opens
        /// at start (it takes the first enabled database that checks as valid).
        /// </summary>
        internal static void SetMain(IList<DatabaseInfo> databases, DatabaseInfo database)
        {
            databases.Remove(database);
            databases.Insert(0, database);
            database.Enabled = true;
        }

        /// <summary>
        /// Opens a database in the core (the file, or when file is null the database of that index
        /// in the settings) once it checks as the start checks it: null then, else the language's
        /// message for its state, the core staying on its database. Main's File, Open and Switch
        /// Database call it.
        /// </summary>
        internal static string Reload(GoldfishCore core, string file, int database)
        {
            DatabaseStatus status = file != null ? GoldfishCore.CheckDatabase(file) : core.CheckDatabase(database);
            string message = GetStatusText(status);
            if (message == null && file != null)
            {
                core.Reload(file, null);
            }
            else if (message == null)
            {
                core.Reload(database, null);
            }
            return message;
        }

        /// <summary>
        /// The language's message for a database's state (GoldfishCore.CheckDatabase), null for one
        /// that can be opened. A file another program holds gives Unknown.
        /// </summary>
        internal static string GetStatusText(DatabaseStatus status)
        {
            switch (status)
            {
                case DatabaseStatus.OK:
                case DatabaseStatus.Usable:
                    return null;
                case DatabaseStatus.DoesNotExist:
                    return SolvoZo.Goldfish.Languages.Language.DatabaseNotFound;
                case DatabaseStatus.NoAccess:
                    return SolvoZo.Goldfish.Languages.Language.DatabaseIncorrectPermissions;
                case DatabaseStatus.Unknown:
                    return SolvoZo.Goldfish.Languages.Language.DatabaseInUse;
                default:
                    return SolvoZo.Goldfish.Languages.Language.DatabaseInvalidOrCorrupt;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            Title = SolvoZo.Goldfish.Languages.Language.Databases;
            gridDatabases.Columns[0].Header = SolvoZo.Goldfish.Languages.Language.Enabled;
            gridDatabases.Columns[1].Header = SolvoZo.Goldfish.Languages.Language.Path;
            gridDatabases.Columns[2].Header = Squid.Languages.Language.Status;
            btnCreate.Content = SolvoZo.Goldfish.Languages.Language.CreateNew + "…";
            btnAdd.Content = Squid.Languages.Language.Add + "…";
            btnMain.Content = SolvoZo.Goldfish.Languages.Language.MainDatabase;
            btnDelete.Content = SolvoZo.Goldfish.Languages.Language.DeleteDatabase;
            btnRemove.Content = SolvoZo.Goldfish.Languages.Language.RemoveDatabase;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;

            gridDatabases.ItemsSource = editList;
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = SolvoZo.Goldfish.Languages.Language.FileDescription_Open + " (*.piapd)|*.piapd";
            if (dialog.ShowDialog(this) == true && !editList.Any(x => string.Equals(x.Path, dialog.FileName, StringComparison.OrdinalIgnoreCase)))
            {
                editList.Add(CreateDatabase(dialog.FileName));
            }
        }

        private void btnMain_Click(object sender, RoutedEventArgs e)
        {
            if (gridDatabases.SelectedItem is DatabaseInfo database)
            {
                SetMain(editList, database);
            }
        }

        /// <summary>
        /// Deletes the selected database's file and its entry; the one the core has open is in use.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (gridDatabases.SelectedItem is DatabaseInfo database)
            {
                if (core != null && string.Equals(database.Path, core.MainDatabase.DatabaseFile, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, SolvoZo.Goldfish.Languages.Language.DatabaseInUse, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (MessageBox.Show(this, SolvoZo.Goldfish.Languages.Language.DeleteDatabase + "?\n" + database.Path, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    File.Delete(database.Path);
                    editList.Remove(database);
                }
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = SolvoZo.Goldfish.Languages.Language.FileDescription_Open + " (*.piapd)|*.piapd";
            if (dialog.ShowDialog(this) == true && !editList.Any(x => string.Equals(x.Path, dialog.FileName, StringComparison.OrdinalIgnoreCase)))
            {
                editList.Add(new DatabaseInfo(dialog.FileName));
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (gridDatabases.SelectedItem is DatabaseInfo database)
            {
                editList.Remove(database);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DatabaseList = editList.ToList();
            if (core != null)
            {
                core.Databases = DatabaseList.ToArray();
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Goldfish.Settings));
                    using (var writer = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml"))
                    {
                        serializer.Serialize(writer, core.Settings);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                MessageBox.Show(this, SolvoZo.Goldfish.Languages.Language.DatabaseSettingsChangedRestart, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Close();
        }

        /// <summary>
        /// Closes the window, also when shown with Show() (IsCancel closes only a dialog); the
        /// list is left as it was given.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// The state column of the Databases window: a file's state (GoldfishCore.CheckDatabase) as the
    /// language's message, empty for one that can be opened.
    /// </summary>
    public class DatabaseStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Databases.GetStatusText(GoldfishCore.CheckDatabase((string)value)) ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
