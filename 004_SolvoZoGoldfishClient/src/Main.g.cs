#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Controls;
using SolvoZo.Betta.Database;
using SolvoZo.SMS;
using Error = SolvoZo.SMS.Error;
using Newtonsoft.Json;

namespace SolvoZo.Goldfish.Client {

	public partial class Main : System.Windows.Window
	{
	internal async System.Threading.Tasks.Task Load(GoldfishCore core, SolvoZo.Betta.Extra.FormStateStore formState, SolvoZo.Betta.Extra.CommonTasks commonTasks, SolvoZo.Goldfish.Settings settings, GoldfishPluginLoader plugins, SolvoZo.Goldfish.Client.Analysis.ModuleController modules, bool firstRun)
		{
            this.core = core;
            this.formState = formState;
            this.commonTasks = commonTasks;
            this.plugins = plugins;
            this.firstRun = firstRun;

            string mtpName = new SolvoZo.Betta.Data.ImportExport.MtpImportExport().Name;

            //Localisation of main menu
            mnuFile.Header = SolvoZo.Squid.Languages.Language.File;
            mnuOpen.Header = SolvoZo.Squid.Languages.Language.Open + "…";
            mnuExit.Header = SolvoZo.Squid.Languages.Language.Exit;
            mnuSwitch.Header = SolvoZo.Goldfish.Languages.Language.SwitchDatabase;
            mnuEdit.Header = SolvoZo.Goldfish.Languages.Language.Edit;
            mnuView.Header = SolvoZo.Squid.Languages.Language.ViewMenu;
            mnuCalibrations.Header = SolvoZo.Squid.Languages.Language.Calibrations + "…";
            mnuOrganisation.Header = SolvoZo.Goldfish.Languages.Language.OrganisationView + "…";
            mnuSearch.Header = SolvoZo.Goldfish.Languages.Language.AdvancedSearch + "…";
            mnuReports.Header = SolvoZo.Squid.Languages.Language.Reports;
            mnuDeleted.Header = SolvoZo.Goldfish.Languages.Language.DeletedMeasurements + "…";
            mnuLanguage.Header = SolvoZo.Goldfish.Languages.Language.NoiseToolsLanguage + "…";
            mnuShow2DecimalPlaces.Header = SolvoZo.Goldfish.Languages.Language.Show2DecimalPlaces;
            mnuSmallScreen.Header = SolvoZo.Goldfish.Languages.Language.SmallScreenMode;
            mnuTools.Header = SolvoZo.Squid.Languages.Language.Tools;
            mnuTransfer.Header = SolvoZo.Goldfish.Languages.Language.TransferMeasurements + "…";
            mnuDatabases.Header = SolvoZo.Goldfish.Languages.Language.Databases + "…";
            mnuImport.Header = SolvoZo.Squid.Languages.Language.Import;
            mnuImportMTP.Header = mtpName + "…";
            mnuImportInstrument.Header = SolvoZo.Squid.Languages.Language.Instrument + "…";
            mnuImportOther.Header = SolvoZo.Squid.Languages.Language.Other + " (CSV)";
            mnuImportPeople.Header = SolvoZo.Goldfish.Languages.Language.People + "…";
            mnuImportPlaces.Header = SolvoZo.Goldfish.Languages.Language.Places + "…";
            mnuImportProjects.Header = SolvoZo.Goldfish.Languages.Language.Projects + "…";
            mnuImportDefenders.Header = SolvoZo.Goldfish.Languages.Language.Hearing + " " + SolvoZo.Goldfish.Languages.Language.Defenders + "…";
            mnudBLink.Header = "dBLink…";
            mnuDoseBadgeDatabase.Header = "doseBadge Database…";
            mnuDeafDefier.Header = "Deaf Defier…";
            mnuExport.Header = SolvoZo.Squid.Languages.Language.Export;
            mnuExportMTP.Header = mtpName + "…";
            mnuExportInstrument.Header = SolvoZo.Squid.Languages.Language.Instrument + "…";
            mnuStorage.Header = SolvoZo.Goldfish.Languages.Language.StorageManager + "…";
            mnuCalSpeakers.Header = SolvoZo.Goldfish.Languages.Language.SpeakerCalibration + "…";
            mnuTemplateEditor.Header = SolvoZo.Goldfish.Languages.Language.AcousticFingerprintLibrary + "…";
            mnuCloud.Header = SolvoZo.Goldfish.Languages.Language.OptimusCloud + "…";
            mnuAuditStore.Header = SolvoZo.Goldfish.Languages.Language.AuditStore + "…";
            mnuWindow.Header = SolvoZo.Squid.Languages.Language.Window;
            mnuHelp.Header = SolvoZo.Squid.Languages.Language.Help;
            mnuManual.Header = SolvoZo.Goldfish.Languages.Language.Knowledgebase + "…";
            mnuAbout.Header = SolvoZo.Squid.Languages.Language.About + "…";
            mnuUpdates.Header = SolvoZo.Squid.Languages.Language.CheckForUpdates;
            mnuSampleData.Header = SolvoZo.Goldfish.Languages.Language.DownloadSampleData + "…";
            mnuCombineReport.Header = SolvoZo.Goldfish.Languages.Language.CombinedReport + "…";
            mnuCustomSummary.Header = SolvoZo.Goldfish.Languages.Language.CustomiseSummaryViews + "…";

            mnuDeleted.Icon = new System.Windows.Controls.Image()
            {
                Width = 16,
                Source=new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("delete")))
            };
            mnuCloud.Icon = new System.Windows.Controls.Image()
            {
                Width = 16,
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("optimus_cloud")))
            };

            //Localisation of tabs
            tbRecently.Text = SolvoZo.Goldfish.Languages.Language.Recently;
            ((System.Windows.Controls.TextBlock)cmbRecentView.Items[0]).Text = SolvoZo.Goldfish.Languages.Language.Recorded;
            ((System.Windows.Controls.TextBlock)cmbRecentView.Items[1]).Text = SolvoZo.Goldfish.Languages.Language.Used;
            tbFavourite.Text = SolvoZo.Goldfish.Languages.Language.Favourites;
            tbPlace.Text = SolvoZo.Goldfish.Languages.Language.Places;
            tbPeople.Text = SolvoZo.Goldfish.Languages.Language.People;
            tbProject.Text = SolvoZo.Goldfish.Languages.Language.Projects;
            tbInstrument.Text = SolvoZo.Squid.Languages.Language.Instruments;
            tbCloud.Text = SolvoZo.Goldfish.Languages.Language.OptimusCloud;
            tbAllMeasurements.Text = SolvoZo.Goldfish.Languages.Language.AllMeasurementsHeader;
            ((System.Windows.Controls.TextBlock)cmbAllView.Items[0]).Text = SolvoZo.Squid.Languages.Language.Date;
            ((System.Windows.Controls.TextBlock)cmbAllView.Items[1]).Text = SolvoZo.Squid.Languages.Language.Group;
            this.Resources.Add("SearchTooltip", SolvoZo.Goldfish.Languages.Language.EnterSearchTermsHere);
            btnSearch.ToolTip = SolvoZo.Goldfish.Languages.Language.SearchFilter;
            btnSearchAdvanced.ToolTip = SolvoZo.Goldfish.Languages.Language.AdvancedSearch;
            lblSearch.Text = SolvoZo.Goldfish.Languages.Language.SearchParameters;
            lblSearchName.Content = SolvoZo.Goldfish.Languages.Language.Name_Notes;
            lblSearchStart.Content = SolvoZo.Squid.Languages.Language.StartTime;
            lblSearchEnd.Content = SolvoZo.Squid.Languages.Language.EndTime;
            lblSearchDuration.Content = SolvoZo.Squid.Languages.Language.Duration;
            cmbNameType.Items.Clear();
            cmbNameType.Items.Add(SolvoZo.Goldfish.Languages.Language.Contains);
            cmbNameType.Items.Add(SolvoZo.Goldfish.Languages.Language.Equal);
            cmbNameType.SelectedIndex = 0;
            cmbStartType.Items.Clear();
            cmbStartType.Items.Add(SolvoZo.Goldfish.Languages.Language.Before);
            cmbStartType.Items.Add(SolvoZo.Goldfish.Languages.Language.After);
            cmbStartType.Items.Add(SolvoZo.Goldfish.Languages.Language.Equal);
            cmbStartType.SelectedIndex = 1;
            cmbEndType.Items.Clear();
            cmbEndType.Items.Add(SolvoZo.Goldfish.Languages.Language.Before);
            cmbEndType.Items.Add(SolvoZo.Goldfish.Languages.Language.After);
            cmbEndType.Items.Add(SolvoZo.Goldfish.Languages.Language.Equal);
            cmbEndType.SelectedIndex = 0;
            cmbDurationType.Items.Clear();
            cmbDurationType.Items.Add(SolvoZo.Goldfish.Languages.Language.LessThan);
            cmbDurationType.Items.Add(SolvoZo.Goldfish.Languages.Language.GreaterThan);
            cmbDurationType.Items.Add(SolvoZo.Goldfish.Languages.Language.Equal);
            cmbDurationType.SelectedIndex = 2;
            btnStartSearch.Content = SolvoZo.Goldfish.Languages.Language.Search;
            btnClearSearch.Content = SolvoZo.Goldfish.Languages.Language.Clear;
            chkSearchVoiceTag.Content = SolvoZo.Goldfish.Languages.Language.HasVoiceTag;
            chkSearchAudio.Content = SolvoZo.Goldfish.Languages.Language.HasAudio;
            this.Resources.Add("AddValueFilter", SolvoZo.Goldfish.Languages.Language.AddValueFilter);
            lblSearchCount.Content = "";
            lblSearchProgress.Content = "";
            btnSearchCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
            btnSearchCancel.Visibility = System.Windows.Visibility.Hidden;
            gridSearchMeasurements.Columns[0].Header = SolvoZo.Squid.Languages.Language.StartTime;
            gridSearchMeasurements.Columns[1].Header = SolvoZo.Squid.Languages.Language.EndTime;
            gridSearchMeasurements.Columns[2].Header = SolvoZo.Squid.Languages.Language.Name;
            gridSearchMeasurements.Columns[3].Header = SolvoZo.Squid.Languages.Language.Instrument;
            gridSearchMeasurements.Columns[4].Header = SolvoZo.Goldfish.Languages.Language.Place;
            gridSearchMeasurements.Columns[5].Header = SolvoZo.Squid.Languages.Language.Group;
            gridSearchMeasurements.Columns[6].Header = SolvoZo.Goldfish.Languages.Language.Person;
            mnuOpenSearch.Header = SolvoZo.Goldfish.Languages.Language.OpenMeasurement;
            mnuGridGroupSearch.Header = SolvoZo.Goldfish.Languages.Language.OpenAsGroup;
            mnuGridExportSearch.Header = SolvoZo.Squid.Languages.Language.Export;
            mnuGridDeleteSearch.Header = SolvoZo.Squid.Languages.Language.Delete;
            txtTabStart.Text = SolvoZo.Squid.Languages.Language.Home;
            txtTabSearch.Text = SolvoZo.Goldfish.Languages.Language.AdvancedSearch;
            txtTabOrg.Text = SolvoZo.Goldfish.Languages.Language.OrganisationView;
            txtTabCalibration.Text = SolvoZo.Squid.Languages.Language.Calibrations;
            btnPopOut.ToolTip = SolvoZo.Goldfish.Languages.Language.PopOutCurrentTab;
            btnListTabs.ToolTip = SolvoZo.Goldfish.Languages.Language.ShowTabs;
            btnCloseAllTabs.ToolTip = SolvoZo.Goldfish.Languages.Language.CloseAllTabs;
            btnOpenMeasurement.ToolTip = SolvoZo.Goldfish.Languages.Language.OpenSelectedMeasurement;
            btnOpenGroup.ToolTip = SolvoZo.Goldfish.Languages.Language.OpenSelectedGroup;
            btnOpenAsGroup.ToolTip = SolvoZo.Goldfish.Languages.Language.OpenAsGroup;
            btnMarkFavourite.ToolTip = SolvoZo.Goldfish.Languages.Language.AddToFavourites;
            btnCreateGroup.ToolTip = SolvoZo.Goldfish.Languages.Language.CreateGroupFromSelected;
            btnCreatePerson.ToolTip = SolvoZo.Goldfish.Languages.Language.CreatePerson;
            btnCreatePlace.ToolTip = SolvoZo.Goldfish.Languages.Language.CreatePlace;
            btnCreateProject.ToolTip = SolvoZo.Goldfish.Languages.Language.CreateProject;
            btnDeleted.ToolTip = SolvoZo.Goldfish.Languages.Language.DeletedMeasurements;
            btnOrgView.ToolTip = SolvoZo.Goldfish.Languages.Language.ShowOrganisationView;
            btnCalView.ToolTip = SolvoZo.Goldfish.Languages.Language.ShowCalibrations;
            btnOpenMeasurement.Visibility = System.Windows.Visibility.Visible;
            btnOpenMeasurement.IsEnabled = false;
            btnOpenGroup.Visibility = System.Windows.Visibility.Collapsed;
            status.Text = SolvoZo.Goldfish.Languages.Language.WelcomeToNoiseTools;
            lblCuda.Text = SolvoZo.Goldfish.Languages.Language.NoSupportedGraphicsCard;
            imgConnectWired.ToolTip = SolvoZo.Goldfish.Languages.Language.SearchingForInstruments;
            imgConnectWired.ToolTip = SolvoZo.Goldfish.Languages.Language.SearchingForInstruments;
            lblInstruments.Text = SolvoZo.Squid.Languages.Language.Instruments;
            lblTasks.Text = SolvoZo.Goldfish.Languages.Language.CommonTasks;
            btnRemote.Content = new global::System.Windows.Controls.Image() { Source = new global::System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("optimus_cloud"))) };
            btnRemote.ToolTip = SolvoZo.Goldfish.Languages.Language.ConnectRemoteInstrument;
            btnFeed.Content = new global::System.Windows.Controls.Image() { Source = new global::System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("add"))) };
            System.IO.Directory.CreateDirectory(LINK_PATH);
            if (!System.IO.File.Exists(GoldfishCore.MAIN_PATH + "news.xml") && System.IO.File.Exists(GoldfishCore.INSTALL_PATH + "news.xml"))
            {
                System.IO.File.Copy(GoldfishCore.INSTALL_PATH + "news.xml", GoldfishCore.MAIN_PATH + "news.xml");
            }
            this.Resources.Add("FeedLinkText", SolvoZo.Goldfish.Languages.Language.Read_);
            currentTree = null;

            // Initialise Variables
            openMeasurements = new List<Data.GoldfishMeasurement>();
            openGroups = new List<Data.GoldfishGroup>();
            allMeasurements = new List<Data.GoldfishMeasurement>();
            tabHostWindows = new List<TabHostWindow>();

            // Load Images
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
            imgAllMeasurements.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("all_measurements")));
            imgFavourite.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("favourites")));
            imgInstrument.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("instruments")));
            imgPeople.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("people")));
            imgPlace.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("places")));
            imgProject.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("projects")));
            imgRecent.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("recent")));
            imgCloud.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("optimus_cloud")));

            imgCreateGroup.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_group")));
            imgCreatePerson.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_people")));
            imgCreatePlace.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_places")));
            imgCreateProject.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_project")));
            imgMarkFavourite.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("favourites")));
            imgOpenGroup.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("open_group")));
            imgOpenAsGroup.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("open_tempgroup")));
            imgOpenMeasurement.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("open_measurement")));
            imgDeleted.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("deleted")));
            imgOrgView.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("organisation")));
            imgCalView.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("calibration")));

            imgConnectWired.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("connect_wired")));
            imgConnectWireless.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("connect_wireless")));
            imgSyncStatus.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("cloudsync_off")));


            System.Windows.EventManager.RegisterClassHandler(typeof(global::Telerik.Windows.Controls.RadTreeViewItem), System.Windows.Input.Mouse.MouseMoveEvent, new global::System.Windows.Input.MouseEventHandler(OnTreeViewItemMouseMove), false);
            
            popupWait = new System.Timers.Timer(1500);
            popupWait.Elapsed += popupWait_Elapsed;

            mnuMeasurements = new System.Windows.Controls.MenuItem();
            mnuMeasurements.Header = SolvoZo.Squid.Languages.Language.Measurements;

            mnuGroups = new System.Windows.Controls.MenuItem();
            mnuGroups.Header = SolvoZo.Squid.Languages.Language.Groups;

            // Register for SMS
            SolvoZo.SMS.SMSManager.Register(ANALYZERPLUS_INFO);

            // Get Software Info
            softwareInfo = SolvoZo.SMS.SMSManager.GetSoftwareInfo(ANALYZERPLUS_INFO);
            if (softwareInfo == null)
                softwareInfo = ANALYZERPLUS_INFO;

            // Set the version number            
            lblVersion.Text = "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build;
            lblVersion.ToolTip = "AnalyzerPlus " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            lblVersion.ToolTip = lblVersion.ToolTip + " " + softwareInfo.ChannelString;

            // Force the treeview to hide them
            rTreeAllGroup.Visibility = System.Windows.Visibility.Collapsed;
            rTreeRecentUsed.Visibility = System.Windows.Visibility.Collapsed;

            // Start up: Load The Measurements
            LoadPreviousState();
            PopulateTrees();
            ShowDeletedCount();

            commonTasks.Load();
            PopulateDefaultCommonTasks();

            // Bind the Common Tasks
            pnlTasks.ItemsSource = commonTasks.TopList;

            rTreeRecent.ContextMenu = CreateTreeMenu();
            rTreeRecentUsed.ContextMenu = CreateTreeMenu();

            rTreePlaces.ContextMenu = CreateTreeMenu();
            rTreePlaces.ContextMenu.Opened += rTreePlaces_ContextMenu_Opened;
            rTreePlaces.ContextMenu.Items.Add(new System.Windows.Controls.Separator());
            menuEditPlace = new System.Windows.Controls.MenuItem();
            menuEditPlace.Tag = "EditPlace";
            menuEditPlace.Header = SolvoZo.Goldfish.Languages.Language.EditPlace + "…";
            menuEditPlace.Click += menuEditPlace_Click;
            global::System.Windows.Controls.Image img = new global::System.Windows.Controls.Image() { Width = 16, Height = 16 };
            img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("places")));
            menuEditPlace.Icon = img;
            rTreePlaces.ContextMenu.Items.Add(menuEditPlace);
            menuCreatePlace = new System.Windows.Controls.MenuItem();
            menuCreatePlace.Tag = "CreatePlace";
            menuCreatePlace.Header = SolvoZo.Goldfish.Languages.Language.CreatePlace + "…";
            menuCreatePlace.Click += menuCreatePlace_Click;
            img = new global::System.Windows.Controls.Image() { Width = 16, Height = 16 };
            img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_places")));
            menuCreatePlace.Icon = img;
            rTreePlaces.ContextMenu.Items.Add(menuCreatePlace);

            rTreePeople.ContextMenu = CreateTreeMenu();
            rTreePeople.ContextMenu.Opened += rTreePeople_ContextMenu_Opened;
            rTreePeople.ContextMenu.Items.Add(new System.Windows.Controls.Separator());
            menuEditPerson = new System.Windows.Controls.MenuItem();
            menuEditPerson.Tag = "EditPerson";
            menuEditPerson.Header = SolvoZo.Goldfish.Languages.Language.EditPerson + "…";
            menuEditPerson.Click += menuEditPerson_Click;
            img = new global::System.Windows.Controls.Image() { Width = 16, Height = 16 };
            img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("people")));
            menuEditPerson.Icon = img;
            rTreePeople.ContextMenu.Items.Add(menuEditPerson);
            menuCreatePerson = new System.Windows.Controls.MenuItem();
            menuCreatePerson.Tag = "CreatePerson";
            menuCreatePerson.Header = SolvoZo.Goldfish.Languages.Language.CreatePerson + "…";
            menuCreatePerson.Click += menuCreatePerson_Click;
            img = new global::System.Windows.Controls.Image() { Width = 16, Height = 16 };
            img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_people")));
            menuCreatePerson.Icon = img;
            rTreePeople.ContextMenu.Items.Add(menuCreatePerson);

            rTreeProjects.ContextMenu = CreateTreeMenu();
            rTreeProjects.ContextMenu.Opened += rTreeProjects_ContextMenu_Opened;
            rTreeProjects.ContextMenu.Items.Add(new System.Windows.Controls.Separator());
            menuEditProject = new System.Windows.Controls.MenuItem();
            menuEditProject.Tag = "EditProject";
            menuEditProject.Header = SolvoZo.Goldfish.Languages.Language.EditProject + "…";
            menuEditProject.Click += menuEditProject_Click;
            img = new global::System.Windows.Controls.Image() { Width = 16, Height = 16 };
            img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("projects")));
            menuEditProject.Icon = img;
            rTreeProjects.ContextMenu.Items.Add(menuEditProject);
            menuCreateProject = new System.Windows.Controls.MenuItem();
            menuCreateProject.Tag = "CreateProject";
            menuCreateProject.Header = SolvoZo.Goldfish.Languages.Language.CreateProject + "…";
            menuCreateProject.Click += menuCreateProject_Click;
            img = new global::System.Windows.Controls.Image() { Width = 16, Height = 16 };
            img.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("create_project")));
            menuCreateProject.Icon = img;
            rTreeProjects.ContextMenu.Items.Add(menuCreateProject);

            rTreeFav.ContextMenu = CreateTreeMenu();
            rTreeFav.ContextMenu.Opened += rTreeFav_ContextMenu_Opened;

            rTreeInstruments.ContextMenu = CreateTreeMenu();
            rTreeAllDate.ContextMenu = CreateTreeMenu();
            rTreeAllGroup.ContextMenu = CreateTreeMenu();

            // Misc Setup
            SetupTreeDragEvents();

            System.Windows.Input.Mouse.AddPreviewMouseUpHandler(this, new global::System.Windows.Input.MouseButtonEventHandler(MouseUpHandler));

            // Setup Search Values
            searchValues = new List<Data.AdvancedSearchValue>();
            grdSearchValues.ItemsSource = searchValues;

            List<string> searchDataTypes = new List<string>();
            searchDataTypes.Add("LAeq");
            searchDataTypes.Add("LCeq");
            searchDataTypes.Add("LZeq");
            searchDataTypes.Add("LAPeak");
            searchDataTypes.Add("LCPeak");
            searchDataTypes.Add("LZPeak");
            searchDataTypes.Add("LAFMax");
            searchDataTypes.Add("LCFMax");
            searchDataTypes.Add("LZFMax");
            searchDataTypes.Add("LASMax");
            searchDataTypes.Add("LCSMax");
            searchDataTypes.Add("LZSMax");
            searchDataTypes.Add("LAIMax");
            searchDataTypes.Add("LCIMax");
            searchDataTypes.Add("LZIMax");
            this.Resources["searchDataTypes"] = searchDataTypes;

            // Bind to Constraints Combo Box
            List<Data.SearchValueConstraint> constraints = new List<Data.SearchValueConstraint>();
            constraints.Add(Data.SearchValueConstraint.GreaterThan);
            constraints.Add(Data.SearchValueConstraint.LessThan);
            this.Resources["searchConstraints"] = constraints;

            tabSearch.Visibility = System.Windows.Visibility.Collapsed;
            tabOrg.Visibility = System.Windows.Visibility.Collapsed;
            tabCalibration.Visibility = System.Windows.Visibility.Collapsed;

            ContextMenu feedMenu = new ContextMenu();
            DBCommand feedQuery = new DBCommand("SELECT Name, Url FROM RSSFeed");
            DBConnection feedConnection = core.SettingsDatabase;
            try
            {
                feedConnection.Open();
                DBReader feedReader = feedConnection.ExecuteReader(feedQuery);
                while (feedReader.Read())
                {
                    System.Windows.Controls.MenuItem feedLink = new System.Windows.Controls.MenuItem();
                    feedLink.Header = feedReader.GetString(0);
                    feedLink.Tag = feedReader.GetString(1);
                    feedLink.Click += FeedMenu_Click;
                    feedMenu.Items.Add(feedLink);
                }
                feedReader.Close();
                feedReader.Dispose();
            }
            catch (DBException)
            { }
            finally
            {
                feedConnection.Close();
                feedConnection.Dispose();
            }

            feedMenu.Items.Add(new System.Windows.Controls.Separator());
            System.Windows.Controls.MenuItem addCustomFeed = new System.Windows.Controls.MenuItem();
            addCustomFeed.Header = SolvoZo.Goldfish.Languages.Language.AddCustomFeed + "…";
            addCustomFeed.Click += mnuAddFeed_Click;
            feedMenu.Items.Add(addCustomFeed);

            btnFeed.ContextMenu = feedMenu;

            wcNews = new System.Net.WebClient();
            wcNews.DownloadFileCompleted += wc_DownloadFileCompleted;

            // Now Download Latest News
            System.Threading.ThreadPool.QueueUserWorkItem((object state) =>
            {
                try
                {
                    if (wcNews != null)
                        wcNews.DownloadFileAsync(new Uri(currentNewsUrl), GoldfishCore.MAIN_PATH + "news.xml.tmp");
                }
                catch (Exception ex)
                {
                    Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    Console.WriteLine("Download news error.");
                }
            });

            #region Summary Views
            summaryViews = new System.Collections.ObjectModel.ObservableCollection<SolvoZo.Betta.Data.SummaryViewInfo>();
            try
            {
                JsonSerializer summarySerializer = new JsonSerializer();
                foreach (string summaryFile in Directory.GetFiles(GoldfishCore.INSTALL_PATH + "summary", "*.measurement.json"))
                {
                    SolvoZo.Betta.Data.SummaryViewInfo sv = summarySerializer.Deserialize<SolvoZo.Betta.Data.SummaryViewInfo>(new JsonTextReader(new StreamReader(summaryFile)));
                    summaryViews.Add(sv);
                }

                // This is the user specific ones
                Directory.CreateDirectory(GoldfishCore.MAIN_PATH + "summary");
                foreach (string summaryFile in Directory.GetFiles(GoldfishCore.MAIN_PATH + "summary", "*.measurement.json"))
                {
                    SolvoZo.Betta.Data.SummaryViewInfo sv = summarySerializer.Deserialize<SolvoZo.Betta.Data.SummaryViewInfo>(new JsonTextReader(new StreamReader(summaryFile)));

                    sv.Order = 100;
                    summaryViews.Add(sv);
                }
            }
            catch (ArgumentException ex)
            {
                Error.Logger.Exception(ex, "Main.Warning");
            }
            catch (System.IO.IOException ex)
            {
                Error.Logger.Exception(ex, "Main.Warning");
            }
            catch (UnauthorizedAccessException ex)
            {
                Error.Logger.Exception(ex, "Main.Warning");
            }
            catch (JsonException ex)
            {
                Error.Logger.Exception(ex, "Main.Warning");
            }
            #endregion

            #region Group Summary Views
            groupSummaryViews = new System.Collections.ObjectModel.ObservableCollection<SolvoZo.Betta.Data.GroupSummaryViewInfo>();
            try
            {
                JsonSerializer summarySerializer = new JsonSerializer();
                foreach (string summaryFile in Directory.GetFiles(GoldfishCore.INSTALL_PATH + "summary", "*.group.json"))
                {
                    SolvoZo.Betta.Data.GroupSummaryViewInfo sv = summarySerializer.Deserialize<SolvoZo.Betta.Data.GroupSummaryViewInfo>(new JsonTextReader(new StreamReader(summaryFile)));
                    groupSummaryViews.Add(sv);
                }

                // This is the user specific ones
                Directory.CreateDirectory(GoldfishCore.MAIN_PATH + "summary");
                foreach (string summaryFile in Directory.GetFiles(GoldfishCore.MAIN_PATH + "summary", "*.group.json"))
                {
                    SolvoZo.Betta.Data.GroupSummaryViewInfo sv = summarySerializer.Deserialize<SolvoZo.Betta.Data.GroupSummaryViewInfo>(new JsonTextReader(new StreamReader(summaryFile)));

                    sv.Order = 100;
                    groupSummaryViews.Add(sv);
                }
            }
            catch (ArgumentException ex)
            {
                Error.Logger.Exception(ex, "Main.Warning");
            }
            catch (System.IO.IOException ex)
            {
                Error.Logger.Exception(ex, "Main.Warning");
            }
            catch (UnauthorizedAccessException ex)
            {
                Error.Logger.Exception(ex, "Main.Warning");
            }

            #endregion

            // Intialise Named Pipe
            namedPipeRunning = true;
            namedPipeThread = new Thread(CheckNamedPipe);
            namedPipeThread.Name = "Named Pipe";
            namedPipeThread.Priority = ThreadPriority.Lowest;
            namedPipeThread.IsBackground = true;
            namedPipeThread.Start();

            lstInstruments.ItemsSource = instruments;

            if (core.CloudAccount != null && core.CloudAccount.IsValid)
            {
                Error.Logger.Information("Info.OptimusCloud", "OptimusCloud Account Connected", "ID:" + core.CloudAccount.Id);

                // Now we load any modules
                Analysis.DataManager analysisDataManager = new Analysis.DataManager(core);
                IList<string> licenses = core.CloudAccount.LicensedModules;
                Error.Logger.Information("Info.OptimusCloud", "Get Module Licenses", string.Join(";", licenses));

                foreach (Type moduleType in modules.Modules)
                {
                    if (licenses.Contains(moduleType.Name))
                    {
                        object moduleClass = modules.InitialiseModule(moduleType, analysisDataManager);

                        // Check if we can add to the menu
                        if (moduleClass is Analysis.IAnalysisModuleMenu analysisMenuModule)
                        {
                            if (analysisMenuModule.ShowOnToolsMenu)
                            {
                                System.Windows.Controls.MenuItem mnu = new System.Windows.Controls.MenuItem();
                                mnu.Icon = new System.Windows.Controls.Image() { Width = 16, Height = 16, Source = analysisMenuModule.MenuIcon };
                                mnu.Header = analysisMenuModule.MenuText;
                                mnu.Tag = analysisMenuModule;
                                mnu.Click += AnalysisModuleMenu_Click;
                                mnuTools.Items.Add(mnu);
                            }
                            else
                            {
                                analysisMenuModules.Add(analysisMenuModule);
                            }
                        }
                        else if (moduleClass is Analysis.IAnalysisModuleTab analysisTabModule)
                        {
                            analysisTabModules.Add(analysisTabModule);
                        }

                        Error.Logger.Information("Info.AnalysisModules", "Analysis Module Activated", moduleType.Name);
                    }
                }
            }

            Title = "AnalyzerPlus";
            viewLogo.Visibility = System.Windows.Visibility.Collapsed;

            imgLogo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("analyzerplus")));
            imgLogo.Visibility = System.Windows.Visibility.Visible;

            expFavourites.Visibility = System.Windows.Visibility.Collapsed;
            expCloud.Visibility = System.Windows.Visibility.Collapsed;
            btnSearchAdvanced.Visibility = System.Windows.Visibility.Collapsed;
            btnOrgView.Visibility = System.Windows.Visibility.Collapsed;
            btnMarkFavourite.Visibility = System.Windows.Visibility.Collapsed;
            mnuSearch.Visibility = System.Windows.Visibility.Collapsed;
            mnuOrganisation.Visibility = System.Windows.Visibility.Collapsed;
            mnuAuditStore.Visibility = System.Windows.Visibility.Collapsed;
            mnuSmallScreen.Visibility = System.Windows.Visibility.Collapsed;
            mnuCloud.Visibility = System.Windows.Visibility.Collapsed;
            mnuCalSpeakers.Visibility = System.Windows.Visibility.Collapsed;
            mnuCombineReport.Visibility = System.Windows.Visibility.Collapsed;
            mnuToolsSep1.Visibility = System.Windows.Visibility.Collapsed;
            mnuTemplateEditor.Visibility = System.Windows.Visibility.Collapsed;
            mnuTransfer.Visibility = System.Windows.Visibility.Collapsed;
            mnuImportInstrument.Visibility = System.Windows.Visibility.Collapsed;
            mnuExportInstrument.Visibility = System.Windows.Visibility.Collapsed;
            mnuDeafDefier.Visibility = System.Windows.Visibility.Collapsed;
            mnuDoseBadgeDatabase.Visibility = System.Windows.Visibility.Collapsed;
            mnuCustomSummary.Visibility = System.Windows.Visibility.Collapsed;
            mnuShow2DecimalPlaces.Visibility = System.Windows.Visibility.Collapsed;
            btnRemote.Visibility = System.Windows.Visibility.Collapsed;
            gridTasksNews.RowDefinitions[1].Height = new System.Windows.GridLength(0);
            gridTasksNews.RowDefinitions[2].Height = new System.Windows.GridLength(0);
            expAdvancedSearch.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}

#pragma warning restore 1591
