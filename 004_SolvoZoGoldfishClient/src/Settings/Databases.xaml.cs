using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace SolvoZo.Goldfish.Client.Settings
{
    /// <summary>
    /// The list of database files the program opens (settings.Databases): add an existing file,
    /// remove one, enable or disable each. Written for its callers (Splash, when no valid database
    /// is found, and the Databases menu of Main and the storage manager); its view is Databases.xaml.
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
        public Databases(GoldfishCore core, Window owner)
            : this(core.Settings.Databases)
        {
            this.core = core;
            Owner = owner;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            Title = SolvoZo.Goldfish.Languages.Language.Databases;
            gridDatabases.Columns[0].Header = SolvoZo.Goldfish.Languages.Language.Enabled;
            gridDatabases.Columns[1].Header = SolvoZo.Goldfish.Languages.Language.Path;
            btnAdd.Content = Squid.Languages.Language.Add + "…";
            btnRemove.Content = SolvoZo.Goldfish.Languages.Language.RemoveDatabase;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;

            gridDatabases.ItemsSource = editList;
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
                core.Settings.Databases = DatabaseList.ToArray();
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
    }
}
