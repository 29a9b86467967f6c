/*
 * Second step of a report wizard: a WPF page function where the user sets display options, notes,
 * a custom logo and cover page settings, which it writes into the shared ReportWizardData
 * generator before moving on to ReportsPage3. On Loaded it lists the visible report parameters and
 * restores checkbox values, the logo path and the cover page from a FormStateStore. On Unloaded it
 * writes the same values back and saves them. A Return from page 3 is passed on through OnReturn,
 * and Dispose unhooks and disposes page 3. ReportListItem raises change notification for IsEnabled
 * only.
 */
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Report;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Reporting;
using SolvoZo.Goldfish.Languages;
using System.Runtime.Remoting.Lifetime;
using SolvoZo.Goldfish.Report;

namespace SolvoZo.Goldfish.Client.Reports
{
    /// <summary>
    /// Interaction logic for ReportsPage2.xaml
    /// </summary>
    internal partial class ReportsPage2 : PageFunction<bool>, IDisposable
    {
        /// <summary>
        /// One instance is handed from page to page, so options written here are seen by later
        /// pages; Dispose sets it to null.
        /// </summary>
        private ReportWizardData reportWD;
        FormStateStore formState;
        /// <summary>
        /// Path to the chosen logo file; "" means none chosen, and it becomes null when the
        /// restored file fails to load. It reaches the generator only while chkCustomLogo is
        /// checked.
        /// </summary>
        string customLogo;
        /// <summary>
        /// Built on the first Next click only; later clicks go forward through the journal to this
        /// same instance.
        /// </summary>
        ReportsPage3 wizardPage3;

        public ReportsPage2(ReportWizardData reportwd)
        {
            // The named controls exist only after InitializeComponent, so every label assignment
            // below must come after it.
            InitializeComponent();

            //multi-language
            Title = SolvoZo.Goldfish.Languages.Language.CustomiseReport;
            nextButton.Content = SolvoZo.Squid.Languages.Language.Next;
            grpNotes.Header = SolvoZo.Squid.Languages.Language.Notes;
            grpVariables.Header = SolvoZo.Squid.Languages.Language.AdditionalOptions;
            grpLogo.Header = SolvoZo.Goldfish.Languages.Language.Logo;
            grpOrg.Header = SolvoZo.Goldfish.Languages.Language.OrganisationOptions;
            grpDisplay.Header = SolvoZo.Goldfish.Languages.Language.DisplayOptions;
            lblNoVariables.Text = SolvoZo.Squid.Languages.Language.NoAdditionalOptions;
            txtChangePicture.Text = SolvoZo.Goldfish.Languages.Language.ChangePicture;
            chkCustomLogo.Content = SolvoZo.Goldfish.Languages.Language.ShowCustomLogo;
            chkShowPerson.Content = SolvoZo.Goldfish.Languages.Language.ShowPerson;
            chkShowPlace.Content = SolvoZo.Goldfish.Languages.Language.ShowPlace;
            chkShowProject.Content = SolvoZo.Goldfish.Languages.Language.ShowProject;
            chkHideFooter.Content = SolvoZo.Goldfish.Languages.Language.HidePageFooter;
            chkQRCode.Content = SolvoZo.Goldfish.Languages.Language.ShowReportID;
            chkShowLocation.Content = SolvoZo.Goldfish.Languages.Language.ShowLocation;
            lblSizeHint.Text = SolvoZo.Goldfish.Languages.Language.CustomLogoSizeHint;
            btnCoverPage.Content = SolvoZo.Goldfish.Languages.Language.ConfigureCoverPage;
            
            customLogo = "";
            reportWD = reportwd;
            // Kept alive while the wizard runs, so that the journal takes back this instance (the
            // page has no parameterless constructor to be made again by); Dispose lets it go.
            KeepAlive = true;
            // Loaded once per page instance under the "ReportsWizard" key; Loaded reads from it
            // and Unloaded writes back to it.
            formState = new FormStateStore("ReportsWizard", GoldfishCore.MAIN_PATH);
            formState.Load();

            // Starts with default settings; Loaded replaces them when a saved cover page exists.
            reportWD.CoverPage = new CoverPageSettings();
        }

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {

            // IsChecked is a nullable bool, and .Value throws InvalidOperationException if it is
            // null, so each checkbox here has to stay two-state.
            reportWD.Generator.ShowPerson = chkShowPerson.IsChecked.Value;
            reportWD.Generator.ShowPlace = chkShowPlace.IsChecked.Value;
            reportWD.Generator.ShowProject = chkShowProject.IsChecked.Value;
            reportWD.Generator.ShowQRCode = chkQRCode.IsChecked.Value;
            reportWD.Generator.ShowLocation = chkShowLocation.IsChecked.Value;
            reportWD.Generator.HideHeaderFooter = chkHideFooter.IsChecked.Value;
            reportWD.Generator.Notes = txtNotes.Text;

            // When the box is unchecked the generator gets null, but customLogo is kept so the
            // path is still saved on Unloaded.
            if (chkCustomLogo.IsChecked.Value)
            {
                reportWD.Generator.CustomLogo = customLogo;
            }
            else
            {
                reportWD.Generator.CustomLogo = null;
            }


            // After the user comes back from page 3, the journal still holds that page, so going
            // forward reuses it rather than building a second page and attaching a second Return
            // handler.
            if (NavigationService.CanGoForward)
            {
                NavigationService.GoForward();
            }
            else
            {
                wizardPage3 = new ReportsPage3(reportWD);
                wizardPage3.Return += wizardPage_Return;
                NavigationService.Navigate(wizardPage3);
            }
        }


        /// <summary>
        /// Passes page 3's result to whatever navigated to this page, so the wizard's final result
        /// travels back through each page in turn.
        /// </summary>
        public void wizardPage_Return(object sender, ReturnEventArgs<bool> e)
        {
            OnReturn(e);
        }

        private void PageFunction_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only visible parameters are listed; for example, three parameters with one
                // hidden show two rows.
                List<Telerik.Reporting.ReportParameter> accessVariables = new List<Telerik.Reporting.ReportParameter>();
                foreach (Telerik.Reporting.ReportParameter rp in reportWD.Generator.Parameters)
                {
                    if (rp.Visible)
                    {
                        accessVariables.Add(rp);
                    }
                }
                lstVariables.ItemsSource = accessVariables;
                if (accessVariables.Count > 0)
                {
                    lblNoVariables.Visibility = Visibility.Hidden;
                }
                else
                {
                    lblNoVariables.Visibility = Visibility.Visible;
                }
                // Filled only while the box is empty, so notes typed before going forward and back
                // again are not overwritten by reportWD.Notes.
                if (txtNotes.Text.Length == 0)
                {
                    txtNotes.Text = reportWD.Notes;
                }
                // Each saved value is parsed on its own. A missing value (ArgumentNullException is
                // an ArgumentException) or text such as "yes" leaves that checkbox as it is.
                if (formState.State.ContainsKey("ShowPerson"))
                {
                    try
                    {
                        chkShowPerson.IsChecked = bool.Parse(formState.State["ShowPerson"]);
                    }
                    catch (ArgumentException) { }
                    catch (FormatException) { }
                }
                if (formState.State.ContainsKey("ShowPlace"))
                {
                    try
                    {
                        chkShowPlace.IsChecked = bool.Parse(formState.State["ShowPlace"]);
                    }
                    catch (ArgumentException) { }
                    catch (FormatException) { }
                }
                if (formState.State.ContainsKey("ShowProject"))
                {
                    try
                    {
                        chkShowProject.IsChecked = bool.Parse(formState.State["ShowProject"]);
                    }
                    catch (ArgumentException) { }
                    catch (FormatException) { }
                }
                if (formState.State.ContainsKey("ShowLogo"))
                {
                    try
                    {
                        chkCustomLogo.IsChecked = bool.Parse(formState.State["ShowLogo"]);
                    }
                    catch (ArgumentException) { }
                    catch (FormatException) { }
                }
                // Taken as stored, so it may be "" or name a file that no longer exists; the check
                // below deals with both.
                if (formState.State.ContainsKey("CustomLogo"))
                {
                    customLogo = formState.State["CustomLogo"];
                }
                if (formState.State.ContainsKey("QRCode"))
                {
                    try
                    {
                        chkQRCode.IsChecked = bool.Parse(formState.State["QRCode"]);
                    }
                    catch (ArgumentException) { }
                    catch (FormatException) { }
                }
                if (formState.State.ContainsKey("ShowLocation"))
                {
                    try
                    {
                        chkShowLocation.IsChecked = bool.Parse(formState.State["ShowLocation"]);
                    }
                    catch (ArgumentException) { }
                    catch (FormatException) { }
                }
                try
                {
                    // A picture is loaded only if the file exists. If loading throws, the path is
                    // cleared and the box unchecked, so the next save records no logo.
                    if (customLogo != null && customLogo.Length > 0 && File.Exists(customLogo))
                    {
                        image1.Source = new BitmapImage(new Uri(customLogo));
                    }
                }
                catch (Exception)
                {
                    customLogo = null;
                    chkCustomLogo.IsChecked = false;
                }
                if(formState.State.ContainsKey("CoverPage"))
                {
                    // Replaces the default settings made in the constructor with the ones saved on
                    // the last Unloaded.
                    CoverPageSettings settings = JsonConvert.DeserializeObject<CoverPageSettings>(formState.State["CoverPage"]);
                    reportWD.CoverPage = settings;
                }
            }
            catch (NullReferenceException)
            {
            }
            //Disabled until further notice:
            chkQRCode.IsChecked = false;
            // Runs after the restore above, so a saved QR setting never takes effect, and Unloaded
            // then stores "False".
            chkQRCode.Visibility = Visibility.Collapsed;


            //if it's a quick report, just skip through this page and go to the next.
            if(reportWD.QuickReport != null && !NavigationService.CanGoForward)
            {
                // Only advances when there is no forward page, so coming back from page 3 does not
                // bounce forward again. The null event args are never read by nextButton_Click.
                nextButton_Click(this, null);
            }
        }

        private void chkCustomLogo_Checked(object sender, RoutedEventArgs e)
        {
            // Enables the change-picture button to match the current state of the box.
            btnChange.IsEnabled = chkCustomLogo.IsChecked.Value;
        }

        /// <summary>
        /// Picks a logo file. Cancelling keeps the previous path. If the image cannot be read, the
        /// path is reset to "" while image1 keeps whatever picture it showed before.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = ".jpg";
            // Personal is the user's documents folder.
            ofd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            ofd.Filter = "Images|*.png;*.jpg;*.bmp";
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                customLogo = ofd.FileName;
                try
                {
                    BitmapImage img = new BitmapImage(new Uri(customLogo));
                    image1.Source = img;
                }
                catch (NotSupportedException)
                {
                    customLogo = "";
                }
                catch (IOException)
                {
                    customLogo = "";
                }
            }
        }

        private void lstVariables_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marks the event handled so the selection change in the parameter list is not treated
            // as handled by any containing control.
            e.Handled = true;
        }

        private void btnCoverPage_Click(object sender, RoutedEventArgs e)
        {
            // The return value of ShowDialog is ignored and Settings is not read back, so only
            // changes the dialog makes to the object it was given reach reportWD.
            ConfigureCoverPage ccp = new ConfigureCoverPage(false);
            ccp.Settings = reportWD.CoverPage;
            ccp.ShowDialog();
        }

        private void PageFunction_Unloaded(object sender, RoutedEventArgs e)
        {
            // formState is null after Dispose, in which case nothing is saved. Otherwise state is
            // saved every time the page unloads, including when navigating forward to page 3.
            if (formState != null)
            {
                // A nullable bool's ToString gives "True" or "False", which bool.Parse in Loaded
                // accepts; a null value gives "", which that parse skips.
                formState.State["ShowPerson"] = chkShowPerson.IsChecked.ToString();
                formState.State["ShowPlace"] = chkShowPlace.IsChecked.ToString();
                formState.State["ShowProject"] = chkShowProject.IsChecked.ToString();
                formState.State["ShowLogo"] = chkCustomLogo.IsChecked.ToString();
                formState.State["CustomLogo"] = customLogo;
                formState.State["QRCode"] = chkQRCode.IsChecked.ToString();
                formState.State["ShowLocation"] = chkShowLocation.IsChecked.ToString();
                // Stored as JSON so Loaded can rebuild a CoverPageSettings with JsonConvert.
                formState.State["CoverPage"] = Newtonsoft.Json.JsonConvert.SerializeObject(reportWD.CoverPage);
                formState.Save();
            }
        }

        public void Dispose()
        {
            // Lets the navigation journal release this page, which KeepAlive held during the
            // wizard.
            KeepAlive = false;
            if (wizardPage3 != null)
            {
                wizardPage3.Return -= wizardPage_Return;
                ((IDisposable)wizardPage3).Dispose();
            }
            reportWD = null;
            formState = null;
        }
    }

    /// <summary>
    /// Only IsEnabled raises PropertyChanged; changing the other properties after binding does not
    /// refresh bound views.
    /// </summary>
    class ReportListItem : INotifyPropertyChanged
    {
        private bool isEnabled;
        public string Name { get; set; }
        public string Description { get; set; }
        public string Details { get; set; }
        public string FileName { get; set; }
        public BitmapImage Thumbnail { get; set; }
        
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
        

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies nothing; the null check skips raising when no handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Data carried between wizard pages in one instance; a non-null QuickReport makes this page
    /// advance by itself on load.
    /// </summary>
    class ReportWizardData
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Notes { get; set; }
        public SolvoZo.Betta.Report.ReportGenerator Generator { get; set; }
        public string QuickReport { get; set; }
        public CoverPageSettings CoverPage { get; set; }
    }
}
