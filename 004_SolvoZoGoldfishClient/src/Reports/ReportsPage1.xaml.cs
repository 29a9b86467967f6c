using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.GUI.Report;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Report;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using SolvoZo.SMS;
using SolvoZo.SMS.Error;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Telerik.Windows.Controls;
using Telerik.Windows.Documents.Fixed;
using Telerik.Windows.Zip;
using WForms = System.Windows.Forms;
using Language = SolvoZo.Squid.Languages.Language;
using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;
using ReportGenerator = SolvoZo.Betta.Report.ReportGenerator;

namespace SolvoZo.Goldfish.Client.Reports
{
    /// <summary>
    /// Interaction logic for ReportsPage1.xaml
    /// </summary>
    internal partial class ReportsPage1 : PageFunction<bool>, IDisposable
    {
        #region Internal Data Definitions
        GoldfishCore core;
        ReportWizardData reportWD;
        DBConnection connection;
        ReportsPage2 wizardPage2 = null;
        // Report category
        private int category;

        // Delegates
        private Func<string, IList<string>, bool> FilterReports;
        private Func<string, IList<string>, bool> EnableReports;

        private Func<string, ReportGenerator> CreateGenerator;
        private Func<ReportWizardData, ReportWizardData> InitialiseGenerator;
        #endregion

        #region Constructors and Destructors
        /// <summary>
        /// Constructor for Report Creation
        /// </summary>
        /// <param name="core"></param>
        /// <param name="quickReport"></param>
        /// <param name="group"></param>
        /// <param name="filterReports"></param>
        /// <param name="enableReports"></param>
        /// <param name="createGenerator"></param>
        /// <param name="initialiseGenerator"></param>
        public ReportsPage1(GoldfishCore core, string quickReport, bool group,
            Func<string, IList<string>, bool> filterReports, Func<string, IList<string>, bool> enableReports,
            Func<string, ReportGenerator> createGenerator, Func<ReportWizardData, ReportWizardData> initialiseGenerator)
        {
            InitializeComponent();
            // Kept alive while the wizard runs, so that the journal takes back this instance (the
            // page has no parameterless constructor to be made again by); Dispose lets it go.
            KeepAlive = true;

            // Supply locales to controls
            Title = SolvoZo.Squid.Languages.Language.ChooseAReport;
            nextButton.Content = SolvoZo.Squid.Languages.Language.Next;
            btnAdd.ToolTip = SolvoZo.Squid.Languages.Language.AddReport;
            btnRemove.ToolTip = SolvoZo.Squid.Languages.Language.RemoveReport;
            lblAdd.Text = SolvoZo.Squid.Languages.Language.Add;
            lblRemove.Text = GoldfishLanguage.Remove;
            imgAdd.Source = new BitmapImage(new Uri(ImageManager.GetPath("add")));
            imgRemove.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));

            lblSelectReport.Text = GoldfishLanguage.SelectReportDescription;
            lblNoPreview.Text = GoldfishLanguage.NoPreviewAvailable;
            lblExample1.Text = GoldfishLanguage.ExampleOnly;
            lblExample2.Text = GoldfishLanguage.ExampleOnly;
            Resources.Add("ShowPreviewText", GoldfishLanguage.ShowPreview);
            btnClosePopup.Content = GoldfishLanguage.ClosePreview;

            // Remember resources for later
            this.core = core;

            // Remember report methods for later - methods to create the generator and initalises it
            this.CreateGenerator = createGenerator;
            this.InitialiseGenerator = initialiseGenerator;

            this.FilterReports = filterReports;
            this.EnableReports = enableReports;

            // Create the report wizard data container
            this.reportWD = new ReportWizardData();
            this.reportWD.QuickReport = quickReport;

            // Category 2 is the group list and 1 is the board list. The same value scopes the Add
            // import and is written into packages as "Category".
            if (group)
            {
                this.category = (int)ReportCategoryType.GroupReport;
            }
            else
            {
                this.category = (int)ReportCategoryType.RegularReport;
            }

            // Remember the connection
            this.connection = core.SettingsDatabase;

            // Add reports
            try
            {
                // Open the connection
                this.connection.Open();

                // Create the DBCommand to run the SQL
                DBCommand command = new DBCommand("SELECT ID, Name, Description, Details, Filename FROM Report WHERE Category = @Category");
                command.AddParameter("@Category", this.category);

                // Run the query and give the DB Reader its results
                DBReader reader = this.connection.ExecuteReader(command);
                // If the query fails, the DBException is swallowed below, and the page keeps
                // whatever rows were added before the failure.
                while (reader.Read())
                {
                    // for each row found, create a new report list item and add it to the view
                    try
                    {
                        // An IO, access or version failure on this report's files skips only this
                        // row, and the remaining rows still load.
                        ReportListItem reportListItem = new ReportListItem();
                        reportListItem.Name = reader.GetString(1);
                        reportListItem.Description = reader.GetString(2);
                        reportListItem.Details = reader.GetString(3);
                        string filename = reader.GetString(4);
                        // Convert relative filenames to absolute - older versions of the database stored the absolute path
                        if (!Path.IsPathRooted(filename))
                            filename = Path.Combine(SolvoZo.Betta.Report.ReportGenerator.REPORTS_DIR, filename);
                        reportListItem.FileName = filename;

                        // Load Thumbnail
                        string tnfilename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".thumbnail.png");
                        if (File.Exists(tnfilename))
                            reportListItem.Thumbnail = BitmapFromUri(new Uri(tnfilename)); 
                        else
                            reportListItem.Thumbnail = BitmapFromUri(new Uri(ImageManager.GetPath("none")));

                        /* add report into the list */
                        if(FilterReports(Path.GetFileNameWithoutExtension(reportListItem.FileName),
                            SolvoZo.Betta.Report.ReportGenerator.GetDataSources(reportListItem.FileName)))
                            this.lstReports.Items.Add(reportListItem);
                    }
                    catch (IOException _)
                    {
                        continue;
                    }
                    catch (UnauthorizedAccessException _)
                    {
                        continue;
                    }
                    catch (UnsupportedVersionException _)
                    {
                        continue;
                    }
                }
                // Close the reader
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
                // Do nothing
            }
            finally
            {
                // Close the connection so someone else can use it.
                this.connection.Close();
            }

            // The extra actions panel stays hidden until Ctrl+Shift+A is pressed on this page.
            pnlExtraActions.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Properties
        //
        // Change the report we are quick creating (can be null)
        // This is used by reports pages that look for a specific report
        // only occurs once at the creation stage, so only need a setter
        //
        public string QuickReport
        {
            // Write-only. The value is read back through reportWD when the page loads and when
            // Next is pressed; set while the page shows (its Loaded does not fire again), the
            // quick report runs at once.
            set
            {
                this.reportWD.QuickReport = value;
                if (IsLoaded)
                    PageFunction_Loaded(this, null);
            }
        }

        #endregion

        #region Button Event Handlers
        //
        // Event handler for when the Next button is pressed
        //
        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // Create a new wizard page
            // Use boards or all

            if (this.lstReports.SelectedItem is ReportListItem item)
            {
                // Check the report is still enabled (otherwise ignore)
                if (!item.IsEnabled)
                    return;

                // Update the reportWD
                try
                {
                    // If creating the generator throws, Name and Description are left as they were
                    // and the page does not move on.
                    this.reportWD.Generator = CreateGenerator(item.FileName);
                    this.reportWD.Name = item.Name;
                    this.reportWD.Description = item.Description;
                }
                // Add safety code to prevent blowing up
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error.Report");
                    WForms.MessageBox.Show(SolvoZo.Squid.Languages.Language.InvalidReportFile, GoldfishLanguage.NoiseTools, WForms.MessageBoxButtons.OK, WForms.MessageBoxIcon.Asterisk);
                    return;
                }

                // InitialiseGenerator may hand back a different object, so reportWD is replaced
                // with its result before page 2 is built from it.
                this.reportWD = InitialiseGenerator(this.reportWD);
                // If we have a page 2 on the stack, go back to that, instead of redoing the whole thing
                if (this.NavigationService.CanGoForward)
                {
                    this.NavigationService.GoForward();
                }
                else
                {
                    this.wizardPage2 = new ReportsPage2(this.reportWD);
                    // Page 2's result (Finish) brings the wizard back to this page.
                    this.wizardPage2.Return += new ReturnEventHandler<bool>(wizardPage_Return);
                    this.NavigationService.Navigate(this.wizardPage2);
                }
            }
        }

        // Finish on the last page ends here: the wizard shows this page again, as Reset leaves it,
        // and runs no quick report when it loads.
        public void wizardPage_Return(object sender, ReturnEventArgs<bool> e)
        {
            this.reportWD.QuickReport = null;
        }
        #endregion
        #region List Event Handlers
        void lstReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Next is enabled only for a selected item that is also enabled, matching the checks
            // in the click handlers.
            var selected = lstReports.SelectedItem as ReportListItem;
            nextButton.IsEnabled = selected != null && selected.IsEnabled;
            e.Handled = true;
        }
        #endregion

        #region Misc Event Handlers
        private void PageFunction_Loaded(object sender, RoutedEventArgs e)
        {
            // Enable / disable reports based on delegate (e.g. enough data points to actually generate something)
            foreach (ReportListItem item in lstReports.Items)
            {
                // Enablement is decided each time the page loads, not at construction, so it
                // reflects the data available when the page is shown. Disabled items stay listed
                // but are drawn at half opacity.
                item.IsEnabled = EnableReports(Path.GetFileNameWithoutExtension(item.FileName),
                    SolvoZo.Betta.Report.ReportGenerator.GetDataSources(item.FileName));
            }

            // Quick Report Action
            if (this.reportWD.QuickReport != null)
            {
                // The selection is cleared first, so that if no report matches, Next stays
                // disabled and the page does not move on by itself.
                lstReports.SelectedItem = null;

                foreach (var item in lstReports.Items)
                {
                    ReportListItem rli = item as ReportListItem;
                    // The match is on the file name without extension and is case-sensitive. The
                    // first match wins.
                    if (Path.GetFileNameWithoutExtension(rli.FileName) == reportWD.QuickReport)
                    {
                        lstReports.SelectedItem = rli;
                        break;
                    }
                }

                // This relies on SelectionChanged having already set IsEnabled, so a quick report
                // that is disabled, or not found, is never opened automatically.
                if (nextButton.IsEnabled)
                    nextButton_Click(this, null);
            }
        }

        /// <summary>
        /// Event handler for when the Add button is pressed
        /// Allows the user to browse for files - we should only be allowing .ntrep and .trdx files
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Ask the user to select a file
            var openDialog = new WForms.OpenFileDialog();

            // Set the current directory to something sensible
            openDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // Set the filter to only show Telerik Report files
            openDialog.Filter = "NoiseTools Report Package files|*.ntrep|NoiseTools Report files|*.trdx";

            // Show the dialog and run the commands
            if (openDialog.ShowDialog() == WForms.DialogResult.OK)
            {
                var filename = openDialog.FileName;

                ReportListItem rli = null;

                // The extension is lower-cased, so ".NTREP" and ".TRDX" are handled the same way
                // as lower case.
                if (Path.GetExtension(filename).ToLowerInvariant() == ".ntrep")
                {
                    // A package is unpacked into USER_REPORTS_PATH. The new item points at the
                    // extracted file there, not at the package the user picked.
                    if (AddReport.ImportPackage(connection, category, filename, NoiseSystem.BettaCRM, GoldfishCore.USER_REPORTS_PATH, 
                        out string reportName, out string description, out string details, out string file))
                    {
                        rli = new ReportListItem();
                        rli.Name = reportName;
                        rli.Description = description;
                        rli.Details = details;
                        rli.FileName = file;
                        rli.IsEnabled = true;
                    }
                }
                else if (Path.GetExtension(filename).ToLowerInvariant() == ".trdx")
                {

                    var editReport = new AddReport(connection, this.category, filename, NoiseSystem.BettaCRM);
                    var res = editReport.ShowDialog();

                    if (res.HasValue && res.Value == true)
                    {
                        // Create the new Report List Item
                        rli = new ReportListItem();
                        rli.Name = editReport.ReportName;
                        rli.Description = editReport.Description;
                        rli.Details = editReport.Details;
                        // A .trdx is used in place: the item keeps the path the user selected.
                        rli.FileName = filename;
                        rli.IsEnabled = true;
                    }
                }
                // A cancelled dialog or a failed import leaves rli null, and nothing is added to
                // the list.
                if (rli != null)
                {
                    // Load Thumbnail
                    string tnfilename = Path.Combine(Path.GetDirectoryName(rli.FileName), Path.GetFileNameWithoutExtension(rli.FileName) + ".thumbnail.png");
                    if (File.Exists(tnfilename))
                        rli.Thumbnail = BitmapFromUri(new Uri(tnfilename));
                    else
                        rli.Thumbnail = BitmapFromUri(new Uri(ImageManager.GetPath("none")));

                    /* add report into the list */
                    this.lstReports.Items.Add(rli);
                }
            }         
        }

        /// <summary>
        /// Event handler for when the Remove button is pressed
        /// Removes the selected report from the Database
        /// and from the list if successful
        /// NB. this does not remove the file itself
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            ReportListItem reportListItem = this.lstReports.SelectedItem as ReportListItem;
            
            if (reportListItem != null)
            {
                try
                {
                    // Open the connection
                    this.connection.Open();

                    // Create the DBCommand to run the SQL
                    DBCommand command = new DBCommand();
                    // Both name and file name must match, so another row with the same name but a
                    // different file is kept.
                    command.CommandText = "DELETE FROM Report WHERE Name=@Name AND (Filename=@Filename OR Filename=@RelativeFilename)";
                    command.AddParameter("@Name", reportListItem.Name);
                    command.AddParameter("@Filename", reportListItem.FileName);
                    // Rows may store the file name relative to REPORTS_DIR, as read back when the list loads
                    string relativeFilename = reportListItem.FileName;
                    string reportsDir = SolvoZo.Betta.Report.ReportGenerator.REPORTS_DIR;
                    if (relativeFilename.StartsWith(reportsDir, StringComparison.OrdinalIgnoreCase))
                        relativeFilename = relativeFilename.Substring(reportsDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    command.AddParameter("@RelativeFilename", relativeFilename);
                    this.connection.Execute(command);
                }
                catch (DBException)
                {
                    // Do nothing
                }
                finally
                {
                    // Close the connection so someone else can use it.
                    this.connection.Close();
                }

                // The item leaves the list even if the delete threw a DBException.
                lstReports.Items.Remove(reportListItem);
            }
        }
        #endregion

        #region Destructors
        /// <summary>
        /// Cleans up the report pages objects
        /// </summary>
        public void Dispose()
        {
            // Make sure we don't call back for the initial set up
            // And then set ourselves to not be needed
            this.KeepAlive = false;
            // dispose of any downstream objects
            if (this.wizardPage2 != null)
            {
                // The handler is detached before page 2 is disposed, so page 2 holds no reference
                // back to this page.
                this.wizardPage2.Return -= new ReturnEventHandler<bool>(this.wizardPage_Return);
                if (this.wizardPage2 != null)
                    this.wizardPage2.Dispose();
            }
            this.FilterReports = null;
            this.CreateGenerator = null;
            this.InitialiseGenerator = null;
            this.core = null;
            this.reportWD = null;
            // The connection came from core.SettingsDatabase and is disposed here along with the
            // page.
            if (this.connection != null)
                this.connection.Dispose();
            this.connection = null;
        }
        #endregion

        #region Preview Code
        /// <summary>
        /// FitToPage is queued on the dispatcher so that it runs after the viewer has taken in the
        /// new document rather than during the change event.
        /// </summary>
        private void pdfPreview_DocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            // Run this on the UI thread in order to get it ready to scroll
            this.Dispatcher.BeginInvoke(new Action(() => { Thread.Sleep(50); pdfPreview.FitToPage(); }));
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            bdrPopupPreview.Visibility = Visibility.Collapsed;
        }
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var selected = lstReports.SelectedItem as ReportListItem;
            // The preview opens only when the clicked thumbnail belongs to the currently selected
            // item.
            if (selected != null && selected == (e.Source as FrameworkElement).DataContext)
            {
                lblName.Text = selected.Name;
                lblDescription.Text = selected.Details;

                // The preview is always looked up in REPORTS_DIR by base name, e.g. Noise.trdx
                // becomes Noise.preview.pdf, after localisation of that path. User reports stored
                // elsewhere use the same folder.
                var filename = LocalisationHelper.GetLocalisedFile(Path.Combine(SolvoZo.Betta.Report.ReportGenerator.REPORTS_DIR, Path.GetFileNameWithoutExtension(selected.FileName) + ".preview.pdf"));
                if (File.Exists(filename))
                {
                    pdfPreview.DocumentSource = new PdfDocumentSource(new Uri(filename));
                    pdfPreview.IsEnabled = true;
                    tbPreview.IsEnabled = true;
                    lblExample1.Visibility = Visibility.Visible;
                    lblExample2.Visibility = Visibility.Visible;
                    lblNoPreview.Visibility = Visibility.Hidden;
                }
                else
                {
                    pdfPreview.DocumentSource = null;
                    pdfPreview.IsEnabled = false;
                    tbPreview.IsEnabled = false;
                    lblExample1.Visibility = Visibility.Hidden;
                    lblExample2.Visibility = Visibility.Hidden;
                    lblNoPreview.Visibility = Visibility.Visible;
                }

                bdrPopupPreview.Visibility = Visibility.Visible;
            }
        }
        #endregion

        #region Hidden Helper Functions
        private void btnPreviews_Click(object sender, RoutedEventArgs e)
        {
            // Every listed report is passed on, disabled ones included, as (name, file) pairs.
            var list = new List<Tuple<string, string>>();
            foreach (ReportListItem item in lstReports.Items)
            {
                var row = new Tuple<string, string>(item.Name, item.FileName);
                list.Add(row);
            }

            // Any exception while creating or showing the tool is discarded, and nothing is shown.
            try
            {
                var tool = new SelectReportsPreviewTool(list, CreateGenerator, InitialiseGenerator);
                tool.Show();
            }
            catch (Exception ex)
            {
            }
        }

        private void btnPackage_Click(object sender, RoutedEventArgs e)
        {
            if (lstReports.SelectedItem is ReportListItem item)
            {
                var saveDlg = new WForms.SaveFileDialog();
                saveDlg.DefaultExt = "ntrep";
                saveDlg.Filter = "NoiseTools Report Package files|*.ntrep";
                if (saveDlg.ShowDialog() == WForms.DialogResult.OK)
                {
                    // Create temp folder
                    var tempPath = System.IO.Path.GetTempPath() + System.IO.Path.DirectorySeparatorChar + "Report Package" + System.IO.Path.DirectorySeparatorChar;
                    Directory.CreateDirectory(tempPath);

                    // Copy report into temp path, along with its details
                    var info = new JObject();
                    // info.json carries the list details and the category, so an import can
                    // restore the row.
                    info.Add("Name", item.Name);
                    info.Add("Description", item.Description);
                    info.Add("Details", item.Details);
                    info.Add("Category", category);
                    // Only the bare file name is stored, so the package does not depend on where
                    // the report lived.
                    info.Add("FileName", Path.GetFileName(item.FileName));
                    File.WriteAllText(tempPath + "info.json", info.ToString());

                    // An existing copy in the working folder is overwritten.
                    File.Copy(item.FileName, (tempPath + Path.GetFileName(item.FileName)), true);

                    // Generate Preview
                    var tempPreviewPath = tempPath;
                    // The preview is written into the same working folder so it ends up in the
                    // zip. ShowDialog blocks until generation has finished.
                    var reportPage1Generator = new ReportPreviewCreatorTool(new string[] { (string)item.Name },
                new string[] { (string)item.FileName },
                CreateGenerator, InitialiseGenerator,
                tempPreviewPath, true);
                    reportPage1Generator.ShowDialog();

                    // zip it all up
                    using (var zipFile = File.Open(saveDlg.FileName, FileMode.Create))
                    {
                        using (var zip = new ZipArchive(zipFile, ZipArchiveMode.Create, false, null))
                        {
                            // Only files at the top of the working folder are zipped, each under
                            // its bare name, so the archive is flat.
                            foreach (var sFile in Directory.GetFiles(tempPath))
                            {
                                using (var entry = zip.CreateEntry(Path.GetFileName(sFile)))
                                {
                                    byte[] data = File.ReadAllBytes(sFile);
                                    entry.Open().Write(data, 0, data.Length);
                                }
                            }
                        }
                    }
                    // The working folder is removed once the zip is written, so the next package
                    // starts from an empty folder.
                    Directory.Delete(tempPath, true);
                }
            }
        }

        private void PageFunction_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the left Ctrl and left Shift keys count. Once shown, the panel stays visible
            // for the life of the page.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && e.Key == Key.A)
                pnlExtraActions.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// OnLoad reads the pixels during EndInit, so the image file is not held open afterwards.
        /// Thumbnails can then be replaced or deleted while the list is still showing them.
        /// </summary>
        public static BitmapImage BitmapFromUri(Uri source)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = source;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }

        private void lstReports_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstReports.SelectedItem is ReportListItem item)
            {
                // Check the report is still enabled (otherwise ignore)
                if (!item.IsEnabled)
                    return;

                // The chosen report becomes the quick report, keyed by its file name without
                // extension, the same form the Loaded match uses.
                reportWD.QuickReport = Path.GetFileNameWithoutExtension(item.FileName);
                nextButton_Click(sender, e);
            }
        }
        #endregion
    }
}
