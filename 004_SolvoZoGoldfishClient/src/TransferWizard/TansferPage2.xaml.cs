/*
 * Second wizard page, where the user picks the destination: the main database, another database
 * whose version matches, or an MTP file to write. The constructor builds the list of candidate
 * databases from core.Databases, compares versions against the current database (or the main one
 * when none is current), and lists only entries whose file exists. The wizard calls
 * FilterSelectedType with the source chosen on the first page to hide destination types that match
 * it. RefreshScreen and the selection handlers store the choice, recompute Next and raise changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using System.ServiceModel;
using System.Windows.Threading;
using SolvoZo.GUILibrary.Resources;
using System.ServiceModel.Discovery;

namespace SolvoZo.Goldfish.Client.TransferWizard
{
    /// <summary>
    /// Interaction logic for TansferPage2.xaml
    /// </summary>
    public partial class TansferPage2 : Page
    {
        public DatabaseType destination;
        public string filename;
        /// <summary>
        /// Holds the full path of the selected row, not its display name.
        /// </summary>
        public string database;
        public bool Next { get; set; }
        GoldfishCore core;

        int iconHieght = 25;
        int iconWidth = 25;
        /// <summary>
        /// Set when at least one candidate database was skipped for a version mismatch. It makes
        /// the warning text appear when the "another database" option is chosen.
        /// </summary>
        bool showMissingDb;
        /// <summary>
        /// Rows bound to the combo box, built only from version-matching databases whose file
        /// exists.
        /// </summary>
        List<TWDatabase> databazes = new List<TWDatabase>();
        List<Betta.Data.DatabaseInfo> databases = new List<Betta.Data.DatabaseInfo>();

        public TansferPage2(GoldfishCore core)
        {
            InitializeComponent();

            this.core = core;
            txtNotAllDatabaseValid.Visibility = Visibility.Hidden;
            txtNotAllDatabaseValid.Text = SolvoZo.Goldfish.Languages.Language.InvalidDatabases;
            txtDestination.Text = SolvoZo.Squid.Languages.Language.Destination;
            txtDestinationExplanation.Text = SolvoZo.Goldfish.Languages.Language.DestinationDescription;
            DestinationMtpImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("mtp")));
            DestinationMtpImg.Width = iconWidth;
            DestinationMtpImg.Height = iconHieght;
           
            DestinationMainDatabaseImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("crntd")));
            DestinationMainDatabaseImg.Width = iconWidth;
            DestinationMainDatabaseImg.Height = iconHieght;
           
            DestinationAnotherDatabaseImg.Source = new BitmapImage(new Uri(ImageManager.GetPath("crntd")));
            DestinationAnotherDatabaseImg.Width = iconWidth;
            DestinationAnotherDatabaseImg.Height = iconHieght;

            rbDestinationMainText.Text = SolvoZo.Goldfish.Languages.Language.MainNoisetoolsDatabase;
            rbDestinationAnotherDbText.Text = SolvoZo.Goldfish.Languages.Language.AnotherNoisetoolsDatabase;
            rbDestinationMTPText.Text = SolvoZo.Goldfish.Languages.Language.MTPFile;

            DatabaseHeader.Header = SolvoZo.Squid.Languages.Language.Database;
            SizeHeader.Header = SolvoZo.Goldfish.Languages.Language.Size;
            PathHeader.Header = SolvoZo.Goldfish.Languages.Language.Path;

            lblMtpDestination.Content = SolvoZo.Squid.Languages.Language.File;
            btnMtpDestination.ToolTip = SolvoZo.Squid.Languages.Language.ExportFile;
            
            // CurrentDatabase of -1 means no current database is selected. In that case versions
            // are compared with the main database instead, and the current entry does not need to
            // be skipped.
            foreach (Betta.Data.DatabaseInfo d in core.Databases)
            {
                if (core.CurrentDatabase != -1)
                {
                    // Skips the entry that equals the current database, so a database cannot be
                    // chosen as its own destination.
                    if (core.Databases[core.CurrentDatabase] != d)
                    {
                        if (d.Version == core.Databases[core.CurrentDatabase].Version)
                            databases.Add(new Betta.Data.DatabaseInfo(d.Path));
                        else
                            showMissingDb = true;
                    }
                }
                else
                {
                    if (d.Version == core.MainDatabase.GetVersion())
                        databases.Add(new Betta.Data.DatabaseInfo(d.Path));
                    else
                        showMissingDb = true;
                }
            }
            databazes = new List<TWDatabase>();
            foreach (Betta.Data.DatabaseInfo databaseInfo in databases)
            {
                // An entry whose file no longer exists is dropped without setting showMissingDb,
                // so it produces no warning.
                if (File.Exists(databaseInfo.Path))
                {
                    TWDatabase data = new TWDatabase();

                    data.size = databaseInfo.Size;
                    data.path = databaseInfo.Path.Trim();
                    // The display name is the file name without directory or extension.
                    data.database = System.IO.Path.GetFileNameWithoutExtension(databaseInfo.Path);
                    databazes.Add(data);
                }
            }
           
            comdatabaseSelectDest.ItemsSource = databazes;
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            RefreshScreen();
        }
      
        /// <summary>
        /// DefaultExt makes the dialog add "ampf" when the user types a name with no extension. If
        /// the dialog is cancelled, Next depends on the path already shown in the text box, and
        /// filename keeps its earlier value.
        /// </summary>
        private void btnMtpDestination_Click(object sender, RoutedEventArgs e)
        {
            Next = false;
            System.Windows.Forms.SaveFileDialog fileDialog = new System.Windows.Forms.SaveFileDialog();
            fileDialog.DefaultExt = "ampf";
            fileDialog.Filter = SolvoZo.Goldfish.Languages.Language.MtpFileFilter;
            fileDialog.ShowDialog();
            if (fileDialog.FileName != "")
            {
                filename = fileDialog.FileName;
                txtMtpDestination.Text = filename;
                if (destination == DatabaseType.MTP)
                {
                    if (filename != null)
                    {
                        if (filename.Trim().Length > 4)
                        {
                            Next = true;
                        }
                    }
                }
            }
            else
            {
                if (txtMtpDestination.Text.Trim().Length > 4)
                {
                    Next = true;
                }
            }
            UpdatedScreen();
        }
   
        /// <summary>
        /// Stores the selected row's path whenever the selection changes. Next becomes true only
        /// when the "another database" option is active and the path is longer than four characters
        /// after trimming.
        /// </summary>
        private void comdatabaseSelectDest_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            Next = false;
            if (comdatabaseSelectDest.SelectedItem != null)
            {
                database = (comdatabaseSelectDest.SelectedItem as TWDatabase).path;
            }
            else
                database = null;
            if (destination == DatabaseType.Other)
            {
                if (database != null)
                {
                    if (database.Trim().Length > 4)
                    {
                        Next = true;
                    }
                }
            }
            UpdatedScreen();
        }
        private void UpdatedScreen()
        {
            if (changed != null)
            {
                changed(this, null);
            }
        }
        /// <summary>
        /// Hides the destination type that matches the source. If the hidden button was checked,
        /// the check moves to another option so no hidden choice stays selected. Any source other
        /// than the three listed leaves visibility unchanged. RefreshScreen then re-evaluates Next.
        /// </summary>
        public void FilterSelectedType(DatabaseType source)
        {
            switch (source)
            {
                case DatabaseType.Main:
                    rbDestinationMain.Visibility = Visibility.Hidden;
                    rbDestinationMTP.Visibility = Visibility.Visible;
                    if(rbDestinationMain.IsChecked == true)
                        rbDestinationAnotherDb.IsChecked = true;
                    break;
                case DatabaseType.MTP:
                    rbDestinationMain.Visibility = Visibility.Visible;
                    rbDestinationMTP.Visibility = Visibility.Hidden;
                    if (rbDestinationMTP.IsChecked == true)
                        rbDestinationMain.IsChecked = true;
                    break;
                case DatabaseType.Wcf:
                    rbDestinationMain.Visibility = Visibility.Visible;
                    rbDestinationMTP.Visibility = Visibility.Visible;
                    break;
            }
            RefreshScreen();
        }

        public event EventHandler<EventArgs> changed;
   
        /// <summary>
        /// Resets the warning, Next and both grids, then enables only the part for the checked
        /// button. Main needs no further input. The other two options need a stored path longer
        /// than four characters.
        /// </summary>
        private void RefreshScreen()
        {
            try
            {
                txtNotAllDatabaseValid.Visibility = Visibility.Hidden;
                Next = false;
                gridMtp1.Visibility = Visibility.Hidden;
                gridDestAnotherDB1.Visibility = Visibility.Hidden;

                if (rbDestinationMain.IsChecked.Value)
                {
                    destination = DatabaseType.Main;
                    Next = true;
                }
                else if (rbDestinationAnotherDb.IsChecked.Value)
                {
                    if(showMissingDb)
                        txtNotAllDatabaseValid.Visibility = Visibility.Visible;
                    destination = DatabaseType.Other;
                    gridDestAnotherDB1.Visibility = Visibility.Visible;
                    if (database != null)
                    {
                        if (database.Trim().Length > 4)
                        {
                            Next = true;
                        }
                    }
                }
                else if (rbDestinationMTP.IsChecked.Value)
                {
                    destination = DatabaseType.MTP;
                    gridMtp1.Visibility = Visibility.Visible;
                    if (filename != null)
                    {
                        if (filename.Trim().Length > 4)
                        {
                            Next = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Runs even when a check above throws, such as an IsChecked with no value, so
            // listeners always hear about the refresh.
            UpdatedScreen();
        }


    }
}
