/*
 * Builds the main window's whole visual tree in code and wires it to the event handlers of Main.
 * InitializeComponent merges a resource dictionary, hooks the window's own events and lays out a
 * three-row, two-column grid. It then runs six builders that fill the internal fields with the
 * menu bar, the search box, the side panel of trees fed by LoadOnDemand handlers, a popup toolbar,
 * the tab area and the status bar. The builders must run in their set order, because later ones
 * put controls into containers that earlier ones create (pnlMenu, bdrToolbar). Setting
 * SelectedIndex on the two view combo boxes runs their handlers while most of the window is still
 * unbuilt. The helpers AddItems and Stack add children in argument order, so argument order is
 * display order.
 */
using SolvoZo.GUILibrary;
using NAudio.Wave;
using RestSharp;
using RestSharp.Authenticators;
using RestSharp.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace SolvoZo.Goldfish.Client
{
	public partial class Main : Window
	{
		/// <summary>
		/// Root layout grid. Row 0 holds the menu across both columns, row 1 holds the side panel
		/// in column 0 and the tab area in column 1, and row 2 holds the status bar across both
		/// columns.
		/// </summary>
		internal Grid gridMain;
		internal Border bdrMenu;
		internal DockPanel pnlMenu;
		internal Menu mnuMain;
		internal MenuItem mnuFile;
		internal MenuItem mnuOpen;
		internal MenuItem mnuSwitch;
		internal MenuItem mnuExit;
		internal MenuItem mnuEdit;
		internal MenuItem mnuView;
		internal MenuItem mnuCalibrations;
		internal MenuItem mnuOrganisation;
		internal MenuItem mnuSearch;
		internal MenuItem mnuAuditStore;
		internal MenuItem mnuReports;
		internal MenuItem mnuDeleted;
		internal MenuItem mnuLanguage;
		internal MenuItem mnuShow2DecimalPlaces;
		internal MenuItem mnuSmallScreen;
		internal MenuItem mnuTools;
		internal MenuItem mnuCloud;
		internal MenuItem mnuCalSpeakers;
		internal MenuItem mnuTemplateEditor;
		internal MenuItem mnuCombineReport;
		internal System.Windows.Controls.Separator mnuToolsSep1;
		internal MenuItem mnuTransfer;
		internal MenuItem mnuImport;
		internal MenuItem mnuImportMTP;
		internal MenuItem mnuImportInstrument;
		internal MenuItem mnuImportOther;
		internal MenuItem mnuImportPeople;
		internal MenuItem mnuImportPlaces;
		internal MenuItem mnuImportProjects;
		internal MenuItem mnuImportDefenders;
		internal MenuItem mnuDeafDefier;
		internal MenuItem mnudBLink;
		internal MenuItem mnuDoseBadgeDatabase;
		internal MenuItem mnuExport;
		internal MenuItem mnuExportMTP;
		internal MenuItem mnuExportInstrument;
		internal MenuItem mnuDatabases;
		internal MenuItem mnuStorage;
		internal MenuItem mnuCustomSummary;
		internal MenuItem mnuWindow;
		internal MenuItem mnuHelp;
		internal MenuItem mnuManual;
		internal MenuItem mnuSampleData;
		internal MenuItem mnuError;
		internal MenuItem menuLoupe;
		internal MenuItem mnuUpload;
		internal MenuItem mnuUpdates;
		internal MenuItem mnuAbout;
		internal Grid grdLogo;
		internal Viewbox viewLogo;
		internal Image imgLogo;
		internal Border bdrSearchBar;
		internal TextBox txtSearch;
		internal Canvas cvsClearSearch;
		/// <summary>
		/// Only child of cvsClearSearch, whose MouseLeftButtonUp handler clears the search.
		/// </summary>
		internal Rectangle rect2383;
		internal Button btnSearch;
		internal Button btnSearchAdvanced;
		internal Border bdrExpandBar;
		internal RadPanelBar expandBar;
		internal RadPanelBarItem expRecent;
		internal Image imgRecent;
		internal TextBlock tbRecently;
		internal ComboBox cmbRecentView;
		internal RadTreeView rTreeRecent;
		internal RadTreeView rTreeRecentUsed;
		internal RadTreeView rTreeRecentImported;
		internal RadPanelBarItem expFavourites;
		internal Image imgFavourite;
		internal TextBlock tbFavourite;
		internal RadTreeView rTreeFav;
		internal RadPanelBarItem expPlaces;
		internal Image imgPlace;
		internal TextBlock tbPlace;
		internal RadTreeView rTreePlaces;
		internal RadPanelBarItem expPeople;
		internal Image imgPeople;
		internal TextBlock tbPeople;
		internal RadTreeView rTreePeople;
		internal RadPanelBarItem expProjects;
		internal Image imgProject;
		internal TextBlock tbProject;
		internal RadTreeView rTreeProjects;
		internal RadPanelBarItem expInstruments;
		internal Image imgInstrument;
		internal TextBlock tbInstrument;
		internal RadTreeView rTreeInstruments;
		internal RadPanelBarItem expAll;
		internal Image imgAllMeasurements;
		internal TextBlock tbAllMeasurements;
		internal ComboBox cmbAllView;
		internal RadTreeView rTreeAllDate;
		internal RadTreeView rTreeAllGroup;
		internal RadPanelBarItem expCloud;
		internal Image imgCloud;
		internal TextBlock tbCloud;
		internal RadTreeView rTreeCloud;
		internal Border bdrToolbar;
		/// <summary>
		/// Carries the toolbar buttons. A Popup takes no layout space inside bdrToolbar and shows
		/// its child only while IsOpen is true; IsOpen stays at its default false here.
		/// </summary>
		internal System.Windows.Controls.Primitives.Popup popToolbar;
		internal Button btnOpenMeasurement;
		internal Image imgOpenMeasurement;
		internal Button btnOpenGroup;
		internal Image imgOpenGroup;
		internal Button btnOpenAsGroup;
		internal Image imgOpenAsGroup;
		internal Button btnMarkFavourite;
		internal Image imgMarkFavourite;
		internal Button btnCreateGroup;
		internal Image imgCreateGroup;
		internal Button btnCreatePlace;
		internal Image imgCreatePlace;
		internal Button btnCreatePerson;
		internal Image imgCreatePerson;
		internal Button btnCreateProject;
		internal Image imgCreateProject;
		internal Button btnDeleted;
		internal Image imgDeleted;
		internal Border bdrDeleted;
		internal TextBlock lblDeleted;
		internal Button btnOrgView;
		internal Image imgOrgView;
		internal Button btnCalView;
		internal Image imgCalView;
		internal TabControl tabMeasurements;
		internal TabItem tabStart;
		internal TextBlock txtTabStart;
		internal Grid gridStart;
		internal System.Windows.Controls.GroupBox grpInstruments;
		internal TextBlock lblInstruments;
		internal ListBox lstInstruments;
		/// <summary>
		/// Assigned as lstInstruments.Background, so changing this brush's Color recolours the list
		/// without replacing its Background.
		/// </summary>
		internal SolidColorBrush brushInstruments;
		internal Button btnRemote;
		internal Grid gridTasksNews;
		internal System.Windows.Controls.GroupBox grpTasks;
		internal TextBlock lblTasks;
		/// <summary>
		/// Assigned as grpTasks.Background, so changing this brush's Color recolours the tasks box
		/// in place.
		/// </summary>
		internal SolidColorBrush brushTasks;
		internal ItemsControl pnlTasks;
		internal System.Windows.Controls.GroupBox grpNews;
		internal TextBlock lblNews;
		internal ItemsControl lstNews;
		internal Button btnFeed;
		internal ClosableTabItem tabSearch;
		internal TextBlock txtTabSearch;
		internal Grid grdSearch;
		internal TextBlock lblSearch;
		internal System.Windows.Controls.Label lblSearchName;
		internal ComboBox cmbNameType;
		internal TextBox txtSearchName;
		internal System.Windows.Controls.Label lblSearchStart;
		internal ComboBox cmbStartType;
		internal RadDateTimePicker dtpStart;
		internal System.Windows.Controls.Label lblSearchEnd;
		internal ComboBox cmbEndType;
		internal RadDateTimePicker dtpEnd;
		internal System.Windows.Controls.Label lblSearchDuration;
		internal ComboBox cmbDurationType;
		internal ComboBox cmbDuration;
		internal RadGridView grdSearchValues;
		/// <summary>
		/// Column whose cells each hold a Remove button, built from a template in BuildSearchTab.
		/// </summary>
		internal GridViewDataColumn Remove;
		internal CheckBox chkSearchVoiceTag;
		internal CheckBox chkSearchAudio;
		internal Button btnStartSearch;
		internal RadExpander expAdvancedSearch;
		internal CheckBox chkSearch11Octaves;
		internal CheckBox chkSearchTimeHistory;
		internal ComboBox cmbSearchTHRate;
		internal Button btnClearSearch;
		internal RadGridView gridSearchMeasurements;
		internal GridViewDataColumn advSearchStartTime;
		internal GridViewDataColumn advSearchEndTime;
		internal GridViewDataColumn advSearchName;
		internal GridViewDataColumn advSearchInstrument;
		internal GridViewDataColumn advSearchPlace;
		internal GridViewDataColumn advSearchGroup;
		internal GridViewDataColumn advSearchPerson;
		internal MenuItem mnuOpenSearch;
		internal MenuItem mnuGridGroupSearch;
		internal MenuItem mnuGridExportSearch;
		internal MenuItem mnuGridDeleteSearch;
		internal System.Windows.Controls.Label lblSearchCount;
		internal System.Windows.Controls.Label lblSearchProgress;
		internal Button btnSearchCancel;
		internal ClosableTabItem tabOrg;
		internal TextBlock txtTabOrg;
		internal SolvoZo.Goldfish.Client.Organisation.OrganisationView organisationView;
		internal ClosableTabItem tabCalibration;
		internal TextBlock txtTabCalibration;
		internal Calibrations calibrations;
		internal Button btnPopOut;
		internal Button btnListTabs;
		internal Button btnCloseAllTabs;
		internal System.Windows.Controls.Primitives.StatusBar statusBar1;
		internal TextBlock status;
		/// <summary>
		/// Explicit container for lblCuda. The other status items are wrapped in StatusBarItem
		/// containers by the StatusBar itself.
		/// </summary>
		internal System.Windows.Controls.Primitives.StatusBarItem sbiCuda;
		internal TextBlock lblCuda;
		internal Image imgConnectWired;
		internal Image imgConnectWireless;
		internal Image imgSyncStatus;
		internal TextBlock lblVersion;

		/// <summary>
		/// Builds the window; calling it more than once would merge a second dictionary, attach
		/// each handler twice and replace every field with a new control. It leaves out the
		/// localised header texts and images that most controls show, apart from a few.
		/// </summary>
		public void InitializeComponent()
		{
			Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/AnalyzerPlus;component/004_SolvoZoGoldfishClient/src/MainResources.xaml", UriKind.Relative) });
			Loaded += Window_Loaded;
			Closing += Window_Closing;
			Deactivated += Window_Deactivated;
			MouseDown += Window_MouseDown;
			GiveFeedback += Window_GiveFeedback;
			AllowDrop = true;
			Drop += Window_Drop;
			Closed += Window_Closed;

			gridMain = new Grid();
			gridMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			gridMain.RowDefinitions.Add(new RowDefinition());
			gridMain.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			gridMain.ColumnDefinitions.Add(new ColumnDefinition());
			Content = gridMain;

			BuildMenu();
			BuildSearchBar();
			BuildExpandBar();
			BuildToolbar();
			BuildTabs();
			BuildStatusBar();
		}

		/// <summary>
		/// Creates the menu tree, then docks it with the logo into pnlMenu in grid row 0. The order
		/// of each AddItems call is the order of items on screen.
		/// </summary>
		private void BuildMenu()
		{
			bdrMenu = new Border();
			pnlMenu = new DockPanel();
			bdrMenu.Child = pnlMenu;
			mnuMain = new Menu();

			mnuFile = new MenuItem();
			mnuFile.SubmenuOpened += mnuFile_SubmenuOpened;
			mnuOpen = new MenuItem();
			mnuOpen.Click += mnuOpen_Click;
			mnuSwitch = new MenuItem();
			mnuExit = new MenuItem();
			mnuExit.Click += MenuItem_Click_1;
			AddItems(mnuFile, mnuOpen, mnuSwitch, mnuExit);

			mnuEdit = new MenuItem();

			mnuView = new MenuItem();
			mnuView.SubmenuOpened += mnuView_SubmenuOpened;
			mnuCalibrations = new MenuItem();
			mnuCalibrations.Click += MenuItem_Click_7;
			mnuOrganisation = new MenuItem();
			mnuOrganisation.Click += mnuOrganisation_Click;
			mnuSearch = new MenuItem();
			mnuSearch.Click += mnuSearch_Click;
			mnuAuditStore = new MenuItem();
			mnuAuditStore.Click += mnuAuditStore_Click;
			mnuReports = new MenuItem();
			mnuDeleted = new MenuItem();
			mnuDeleted.Click += MenuItem_Click_9;
			mnuLanguage = new MenuItem();
			mnuLanguage.Click += mnuLanguage_Click;
			// Checked and Unchecked also fire when IsChecked is changed from code, so setting this
			// item at startup runs its handler. mnuSmallScreen below listens to Click instead,
			// which a change to IsChecked from code does not raise.
			mnuShow2DecimalPlaces = new MenuItem { IsCheckable = true };
			mnuShow2DecimalPlaces.Checked += mnuShow2DecimalPlaces_CheckedUnchecked;
			mnuShow2DecimalPlaces.Unchecked += mnuShow2DecimalPlaces_CheckedUnchecked;
			mnuSmallScreen = new MenuItem { IsCheckable = true };
			mnuSmallScreen.Click += mnuSmallScreen_Click;
			AddItems(mnuView, mnuCalibrations, mnuOrganisation, mnuSearch, mnuAuditStore, mnuReports, mnuDeleted, mnuLanguage, mnuShow2DecimalPlaces, mnuSmallScreen);

			mnuTools = new MenuItem();
			mnuTools.SubmenuOpened += mnuTools_SubmenuOpened;
			mnuCloud = new MenuItem();
			mnuCloud.Click += mnuCloud_Click;
			mnuCalSpeakers = new MenuItem();
			mnuCalSpeakers.Click += mnuCalSpeakers_Click;
			mnuTemplateEditor = new MenuItem();
			mnuTemplateEditor.Click += mnuTemplateEditor_Click;
			mnuCombineReport = new MenuItem();
			mnuCombineReport.Click += mnuCombineReport_Click;
			mnuToolsSep1 = new System.Windows.Controls.Separator();
			mnuTransfer = new MenuItem();
			mnuTransfer.Click += mnuTransfer_Click;

			mnuImport = new MenuItem();
			mnuImportMTP = new MenuItem();
			mnuImportMTP.Click += mnuImportMTP_Click;
			mnuImportInstrument = new MenuItem();
			mnuImportInstrument.Click += mnuImportInst_Click;
			mnuImportOther = new MenuItem();
			mnuImportPeople = new MenuItem();
			mnuImportPeople.Click += mnuImportPeople_Click;
			mnuImportPlaces = new MenuItem();
			mnuImportPlaces.Click += mnuImportPlaces_Click;
			mnuImportProjects = new MenuItem();
			mnuImportProjects.Click += mnuImportProjects_Click;
			mnuImportDefenders = new MenuItem();
			mnuImportDefenders.Click += mnuImportDefenders_Click;
			mnuDeafDefier = new MenuItem();
			mnuDeafDefier.Click += mnuImportDD_Click;
			mnudBLink = new MenuItem();
			mnudBLink.Click += mnudBLinkImport_Click;
			mnuDoseBadgeDatabase = new MenuItem();
			mnuDoseBadgeDatabase.Click += mnuDoseBadgeDatabase_Click;
			// mnuImportOther is filled before it goes into mnuImport, so it shows as a nested
			// submenu, third under Import.
			AddItems(mnuImportOther, mnuImportPeople, mnuImportPlaces, mnuImportProjects, mnuImportDefenders, mnuDeafDefier, mnudBLink, mnuDoseBadgeDatabase);
			AddItems(mnuImport, mnuImportMTP, mnuImportInstrument, mnuImportOther);

			mnuExport = new MenuItem();
			mnuExportMTP = new MenuItem();
			mnuExportMTP.Click += mnuExport_Click;
			mnuExportInstrument = new MenuItem();
			mnuExportInstrument.Click += mnuExportInst_Click;
			AddItems(mnuExport, mnuExportMTP, mnuExportInstrument);

			mnuDatabases = new MenuItem();
			mnuDatabases.Click += mnuDatabases_Click;
			mnuStorage = new MenuItem();
			mnuStorage.Click += mnuTStorage_Click;
			mnuCustomSummary = new MenuItem();
			mnuCustomSummary.Click += mnuCustomSummary_Click;

			AddItems(mnuTools, mnuCloud, mnuCalSpeakers, mnuTemplateEditor, mnuCombineReport, mnuToolsSep1, mnuTransfer, mnuImport, mnuExport, mnuDatabases, mnuStorage, mnuCustomSummary);

			mnuWindow = new MenuItem();
			mnuWindow.SubmenuClosed += mnuWindow_SubmenuClosed;
			mnuWindow.SubmenuOpened += mnuWindow_SubmenuOpened;

			mnuHelp = new MenuItem();
			mnuHelp.SubmenuOpened += mnuHelp_SubmenuOpened;
			mnuManual = new MenuItem();
			mnuManual.Click += mnuManual_Click;
			mnuSampleData = new MenuItem();
			mnuSampleData.Click += mnuSampleData_Click;
			mnuError = new MenuItem();
			mnuError.Click += mnuError_Click;
			// Only these three items get a Header in this method.
			mnuError.Header = "Error Report…";
			menuLoupe = new MenuItem();
			menuLoupe.Click += menuLoupe_Click;
			menuLoupe.Header = "Log Files…";
			mnuUpload = new MenuItem();
			mnuUpload.Click += mnuUpload_Click;
			// The header is built once from Language.OptimusCloud, so a later change of that
			// string does not update the menu.
			mnuUpload.Header = SolvoZo.Goldfish.Languages.Language.OptimusCloud + "…";
			mnuUpdates = new MenuItem();
			mnuUpdates.Click += MenuCheckUpdates_Click;
			mnuAbout = new MenuItem();
			mnuAbout.Click += MenuItem_Click_8;
			AddItems(mnuHelp, mnuManual, mnuSampleData, mnuError, menuLoupe, mnuUpload, mnuUpdates, mnuAbout);

			// Top-level order: File, Edit, View, Tools, Window, Help.
			AddItems(mnuMain, mnuFile, mnuEdit, mnuView, mnuTools, mnuWindow, mnuHelp);

			grdLogo = new Grid();
			viewLogo = new Viewbox();
			imgLogo = new Image();
			viewLogo.Child = imgLogo;
			grdLogo.Children.Add(viewLogo);

			// The menu is docked left and the logo right. The search bar that BuildSearchBar adds
			// afterwards is the DockPanel's last child, and with LastChildFill at its default of
			// true it fills the space between them.
			DockPanel.SetDock(mnuMain, System.Windows.Controls.Dock.Left);
			DockPanel.SetDock(grdLogo, System.Windows.Controls.Dock.Right);
			pnlMenu.Children.Add(mnuMain);
			pnlMenu.Children.Add(grdLogo);

			Grid.SetColumnSpan(bdrMenu, 2);
			gridMain.Children.Add(bdrMenu);
		}

		/// <summary>
		/// Needs pnlMenu from BuildMenu. It must be the last child added to pnlMenu so that it
		/// takes the remaining width.
		/// </summary>
		private void BuildSearchBar()
		{
			bdrSearchBar = new Border();
			txtSearch = new TextBox();
			// KeyUp is raised after the key has changed the text, so the handler sees the updated
			// text.
			txtSearch.KeyUp += txtSearch_KeyUp;
			cvsClearSearch = new Canvas();
			cvsClearSearch.MouseLeftButtonUp += cvsClearSearch_MouseLeftButtonUp;
			rect2383 = new Rectangle();
			cvsClearSearch.Children.Add(rect2383);
			btnSearch = new Button();
			btnSearch.Click += btnSearch_Click;
			btnSearchAdvanced = new Button();
			btnSearchAdvanced.Click += btnSearchAdvanced_Click;
			bdrSearchBar.Child = Stack(true, txtSearch, cvsClearSearch, btnSearch, btnSearchAdvanced);
			pnlMenu.Children.Add(bdrSearchBar);
		}

		/// <summary>
		/// Fills the side panel with eight panel-bar items and places it in row 1, column 0 of
		/// gridMain. The view combo boxes' initial selection is set here, while the later builders
		/// have not yet run.
		/// </summary>
		private void BuildExpandBar()
		{
			bdrExpandBar = new Border();
			expandBar = new RadPanelBar();
			// Expander.CollapsedEvent bubbles, so this one handler hears the collapse of any WPF
			// Expander anywhere inside the bar.
			expandBar.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler(expandBar_Collapsed));
			bdrExpandBar.Child = expandBar;

			expRecent = new RadPanelBarItem();
			imgRecent = new Image();
			tbRecently = new TextBlock();
			cmbRecentView = new ComboBox();
			cmbRecentView.SelectionChanged += cmbRecentView_SelectionChanged;
			// Each tree shares the common focus, click, mouse and selection handlers from
			// CreateTree. Only rTreeRecentImported gets its own ItemPrepared and only rTreeFav its
			// own KeyUp.
			rTreeRecent = CreateTree(rTreeRecent_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			rTreeRecentUsed = CreateTree(rTreeRecentUsed_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			rTreeRecentImported = CreateTree(rTreeRecentImported_LoadOnDemand, rTreeRecentImported_ItemPrepared, RadTreeView_KeyUp);
			expRecent.Header = Stack(true, imgRecent, tbRecently, cmbRecentView);
			expRecent.Items.Add(Stack(false, rTreeRecent, rTreeRecentUsed, rTreeRecentImported));
			// The three views: recorded, used (both named by Load) and imported.
			AddItems(cmbRecentView, new TextBlock(), new TextBlock(), new TextBlock { Text = SolvoZo.Goldfish.Languages.Language.Imported });
			// Setting SelectedIndex raises cmbRecentView_SelectionChanged right away. The three
			// recent trees already exist, but expFavourites onward, the toolbar, the tabs and the
			// status bar fields are still null at that point.
			cmbRecentView.SelectedIndex = 0;

			expFavourites = new RadPanelBarItem();
			// expFavourites, expPlaces, expPeople, expProjects, expInstruments and expAll share
			// exp_DragEnter; expRecent and expCloud get no DragEnter handler.
			expFavourites.DragEnter += exp_DragEnter;
			imgFavourite = new Image();
			tbFavourite = new TextBlock();
			rTreeFav = CreateTree(rTreeFav_LoadOnDemand, RadTreeView_ItemPrepared, rTreeFav_KeyUp);
			expFavourites.Header = Stack(true, imgFavourite, tbFavourite);
			expFavourites.Items.Add(rTreeFav);

			expPlaces = new RadPanelBarItem();
			expPlaces.DragEnter += exp_DragEnter;
			imgPlace = new Image();
			tbPlace = new TextBlock();
			rTreePlaces = CreateTree(rTreePlaces_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			expPlaces.Header = Stack(true, imgPlace, tbPlace);
			expPlaces.Items.Add(rTreePlaces);

			expPeople = new RadPanelBarItem();
			expPeople.DragEnter += exp_DragEnter;
			imgPeople = new Image();
			tbPeople = new TextBlock();
			rTreePeople = CreateTree(rTreePeople_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			expPeople.Header = Stack(true, imgPeople, tbPeople);
			expPeople.Items.Add(rTreePeople);

			expProjects = new RadPanelBarItem();
			expProjects.DragEnter += exp_DragEnter;
			imgProject = new Image();
			tbProject = new TextBlock();
			rTreeProjects = CreateTree(rTreeProjects_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			expProjects.Header = Stack(true, imgProject, tbProject);
			expProjects.Items.Add(rTreeProjects);

			expInstruments = new RadPanelBarItem();
			expInstruments.DragEnter += exp_DragEnter;
			imgInstrument = new Image();
			tbInstrument = new TextBlock();
			rTreeInstruments = CreateTree(rTreeInstruments_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			expInstruments.Header = Stack(true, imgInstrument, tbInstrument);
			expInstruments.Items.Add(rTreeInstruments);

			expAll = new RadPanelBarItem();
			expAll.DragEnter += exp_DragEnter;
			imgAllMeasurements = new Image();
			tbAllMeasurements = new TextBlock();
			cmbAllView = new ComboBox();
			cmbAllView.SelectionChanged += cmbAllView_SelectionChanged;
			rTreeAllDate = CreateTree(rTreeAllDate_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			rTreeAllGroup = CreateTree(rTreeAllGroup_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			expAll.Header = Stack(true, imgAllMeasurements, tbAllMeasurements, cmbAllView);
			expAll.Items.Add(Stack(false, rTreeAllDate, rTreeAllGroup));
			// The two views, by date and by group, named by Load.
			AddItems(cmbAllView, new TextBlock(), new TextBlock());
			// Raises cmbAllView_SelectionChanged after both of its trees exist but before expCloud
			// and the other builders have run.
			cmbAllView.SelectedIndex = 0;

			expCloud = new RadPanelBarItem();
			imgCloud = new Image();
			tbCloud = new TextBlock();
			rTreeCloud = CreateTree(rTreeCloud_LoadOnDemand, RadTreeView_ItemPrepared, RadTreeView_KeyUp);
			expCloud.Header = Stack(true, imgCloud, tbCloud);
			expCloud.Items.Add(rTreeCloud);

			// Panel order from top to bottom; the recent items come first.
			AddItems(expandBar, expRecent, expFavourites, expPlaces, expPeople, expProjects, expInstruments, expAll, expCloud);

			// Only the row is set, so the side panel sits in column 0, the Auto-width column.
			Grid.SetRow(bdrExpandBar, 1);
			gridMain.Children.Add(bdrExpandBar);
		}

		/// <summary>
		/// Builds the button strip inside popToolbar. Each button shows only an image and runs its
		/// own Click handler.
		/// </summary>
		private void BuildToolbar()
		{
			bdrToolbar = new Border();
			bdrToolbar.MouseLeftButtonUp += bdrToolbar_MouseLeftButtonUp;
			// PlacementTarget makes the popup position itself relative to bdrToolbar when it
			// opens.
			popToolbar = new System.Windows.Controls.Primitives.Popup { PlacementTarget = bdrToolbar };
			bdrToolbar.Child = popToolbar;

			imgOpenMeasurement = new Image();
			btnOpenMeasurement = new Button { Content = imgOpenMeasurement };
			btnOpenMeasurement.Click += Button_Click;
			imgOpenGroup = new Image();
			btnOpenGroup = new Button { Content = imgOpenGroup };
			btnOpenGroup.Click += btnOpenGroup_Click;
			imgOpenAsGroup = new Image();
			btnOpenAsGroup = new Button { Content = imgOpenAsGroup };
			btnOpenAsGroup.Click += btnOpenAsGroup_Click;
			imgMarkFavourite = new Image();
			btnMarkFavourite = new Button { Content = imgMarkFavourite };
			btnMarkFavourite.Click += btnMarkFavourite_Click;
			imgCreateGroup = new Image();
			btnCreateGroup = new Button { Content = imgCreateGroup };
			btnCreateGroup.Click += btnCreateGroup_Click;
			imgCreatePlace = new Image();
			btnCreatePlace = new Button { Content = imgCreatePlace };
			btnCreatePlace.Click += btnCreatePlace_Click;
			imgCreatePerson = new Image();
			btnCreatePerson = new Button { Content = imgCreatePerson };
			btnCreatePerson.Click += btnCreatePerson_Click;
			imgCreateProject = new Image();
			btnCreateProject = new Button { Content = imgCreateProject };
			btnCreateProject.Click += btnCreateProject_Click;

			// imgDeleted and bdrDeleted share the Grid's single cell, and bdrDeleted is added
			// later, so the label in lblDeleted is drawn over the image.
			imgDeleted = new Image();
			lblDeleted = new TextBlock();
			bdrDeleted = new Border { Child = lblDeleted };
			Grid deletedContent = new Grid();
			deletedContent.Children.Add(imgDeleted);
			deletedContent.Children.Add(bdrDeleted);
			btnDeleted = new Button { Content = deletedContent };
			btnDeleted.Click += btnDeleted_Click;

			imgOrgView = new Image();
			btnOrgView = new Button { Content = imgOrgView };
			btnOrgView.Click += btnOrgView_Click;
			imgCalView = new Image();
			btnCalView = new Button { Content = imgCalView };
			btnCalView.Click += btnCalView_Click;

			// Left-to-right button order.
			popToolbar.Child = Stack(true, btnOpenMeasurement, btnOpenGroup, btnOpenAsGroup, btnMarkFavourite, btnCreateGroup, btnCreatePlace, btnCreatePerson, btnCreateProject, btnDeleted, btnOrgView, btnCalView);
		}

		/// <summary>
		/// Builds the tab control with its four fixed tabs, the overlay buttons and the docked
		/// toolbar, and puts them in row 1, column 1 of gridMain. It needs bdrToolbar, so
		/// BuildToolbar must run first.
		/// </summary>
		private void BuildTabs()
		{
			tabMeasurements = new TabControl();
			tabMeasurements.SelectionChanged += tabMeasurements_SelectionChanged;
			tabMeasurements.SizeChanged += tabMeasurements_SizeChanged;
			// These four handlers let the tab strip act as a drag source: button-down records a
			// start, mouse move can begin a drag, and GiveFeedback and QueryContinueDrag run while
			// it lasts.
			tabMeasurements.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
			tabMeasurements.PreviewMouseMove += DragSource_PreviewMouseMove;
			tabMeasurements.GiveFeedback += DragSource_GiveFeedback;
			tabMeasurements.QueryContinueDrag += DragSource_QueryContinueDrag;
			tabMeasurements.PreviewMouseWheel += tabMeasurements_PreviewMouseWheel;

			// These set tabStart and tabSearch, which must be non-null before they are added to
			// tabMeasurements below.
			BuildStartTab();
			BuildSearchTab();

			// The organisation, search and calibration tabs each have their own Closed handler.
			// They share TabItem_Selected, while tabStart has tabStart_Selected.
			tabOrg = new ClosableTabItem { RemoveOnClose = false };
			// A TabItem raises Selector.SelectedEvent when it becomes the selected tab. AddHandler
			// hooks that event on the tab itself.
			tabOrg.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(TabItem_Selected));
			tabOrg.Closed += tabOrg_Closed;
			txtTabOrg = new TextBlock();
			organisationView = new SolvoZo.Goldfish.Client.Organisation.OrganisationView();
			tabOrg.Header = txtTabOrg;
			tabOrg.Content = organisationView;

			tabCalibration = new ClosableTabItem { RemoveOnClose = false };
			tabCalibration.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(TabItem_Selected));
			tabCalibration.Closed += tabCalibrations_Closed;
			txtTabCalibration = new TextBlock();
			calibrations = new Calibrations();
			tabCalibration.Header = txtTabCalibration;
			tabCalibration.Content = calibrations;

			// Tab indices: 0 start, 1 search, 2 organisation, 3 calibration.
			AddItems(tabMeasurements, tabStart, tabSearch, tabOrg, tabCalibration);

			btnPopOut = new Button();
			btnPopOut.Click += btnPopOut_Click;
			btnListTabs = new Button();
			btnListTabs.Click += btnListTabs_Click;
			btnCloseAllTabs = new Button();
			btnCloseAllTabs.Click += btnCloseAllTabs_Click;
			StackPanel tabButtons = Stack(true, btnPopOut, btnListTabs, btnCloseAllTabs);
			// Top-right alignment keeps the three buttons small in the shared Grid cell, so they
			// overlay the tab strip's corner instead of stretching over the tabs.
			tabButtons.HorizontalAlignment = HorizontalAlignment.Right;
			tabButtons.VerticalAlignment = VerticalAlignment.Top;

			DockPanel mainArea = new DockPanel();
			// The toolbar is docked top, and tabMeasurements, added last, fills the rest of
			// mainArea.
			DockPanel.SetDock(bdrToolbar, System.Windows.Controls.Dock.Top);
			mainArea.Children.Add(bdrToolbar);
			mainArea.Children.Add(tabMeasurements);

			Grid tabArea = new Grid();
			tabArea.Children.Add(mainArea);
			// Added after mainArea in the same cell, so tabButtons is drawn on top of it.
			tabArea.Children.Add(tabButtons);
			Grid.SetRow(tabArea, 1);
			Grid.SetColumn(tabArea, 1);
			gridMain.Children.Add(tabArea);
		}

		/// <summary>
		/// Builds the start tab: instruments on the left, then a vertical splitter, then tasks over
		/// news on the right.
		/// </summary>
		private void BuildStartTab()
		{
			tabStart = new TabItem();
			tabStart.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(tabStart_Selected));
			txtTabStart = new TextBlock();
			tabStart.Header = txtTabStart;

			// Three columns, as the stored start widths read them: instruments, a splitter, tasks and
			// news.
			gridStart = new Grid();
			// The two star columns start at equal widths. The Auto middle column takes the width
			// of the 5-pixel splitter.
			gridStart.ColumnDefinitions.Add(new ColumnDefinition());
			gridStart.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			gridStart.ColumnDefinitions.Add(new ColumnDefinition());
			tabStart.Content = gridStart;

			grpInstruments = new System.Windows.Controls.GroupBox();
			lblInstruments = new TextBlock();
			lstInstruments = new ListBox();
			lstInstruments.SelectionChanged += lstInstruments_SelectionChanged;
			brushInstruments = new SolidColorBrush();
			lstInstruments.Background = brushInstruments;
			btnRemote = new Button();
			btnRemote.Click += btnRemote_Click;
			grpInstruments.Header = lblInstruments;
			grpInstruments.Content = Stack(false, lstInstruments, btnRemote);
			gridStart.Children.Add(grpInstruments);

			// ResizeDirection is left at Auto and both alignments are Stretch, so WPF picks the
			// direction by shape. A splitter 5 wide and taller than that resizes columns, trading
			// width between columns 0 and 2.
			GridSplitter startSplitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
			Grid.SetColumn(startSplitter, 1);
			gridStart.Children.Add(startSplitter);

			// Three rows: tasks, a splitter, news (Load closes the last two where there is no news).
			gridTasksNews = new Grid();
			gridTasksNews.RowDefinitions.Add(new RowDefinition());
			gridTasksNews.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			gridTasksNews.RowDefinitions.Add(new RowDefinition());
			Grid.SetColumn(gridTasksNews, 2);
			gridStart.Children.Add(gridTasksNews);

			grpTasks = new System.Windows.Controls.GroupBox();
			lblTasks = new TextBlock();
			brushTasks = new SolidColorBrush();
			pnlTasks = new ItemsControl();
			// Each common task is a link whose Tag is the task; a click runs it (blc_Click).
			FrameworkElementFactory taskLink = new FrameworkElementFactory(typeof(BulletLinkControl));
			// A Binding with no path binds to the DataContext, which for a generated item is the
			// task object itself.
			taskLink.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding());
			taskLink.AddHandler(BulletLinkControl.ClickEvent, new RoutedEventHandler(blc_Click));
			// TaskLink_Loaded runs for each generated link as it loads, and again for any link
			// that is generated anew.
			taskLink.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(TaskLink_Loaded));
			// Every item in pnlTasks is rendered by this template.
			pnlTasks.ItemTemplate = new DataTemplate { VisualTree = taskLink };
			grpTasks.Header = lblTasks;
			grpTasks.Background = brushTasks;
			grpTasks.Content = pnlTasks;
			gridTasksNews.Children.Add(grpTasks);

			grpNews = new System.Windows.Controls.GroupBox();
			lblNews = new TextBlock();
			lstNews = new ItemsControl();
			btnFeed = new Button();
			btnFeed.Click += btnFeed_Click;
			grpNews.Header = lblNews;
			grpNews.Content = Stack(false, lstNews, btnFeed);
			// With both alignments Stretch and a height of 5 on a wider splitter, the Auto
			// direction resolves to rows. It therefore trades height between tasks in row 0 and
			// news in row 2.
			GridSplitter newsSplitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
			Grid.SetRow(newsSplitter, 1);
			gridTasksNews.Children.Add(newsSplitter);
			// grpTasks gets no row, so it stays in row 0.
			Grid.SetRow(grpNews, 2);
			gridTasksNews.Children.Add(grpNews);
		}

		/// <summary>
		/// Builds the search tab: a criteria stack on top, a results grid in the middle and a
		/// count, progress and cancel footer at the bottom.
		/// </summary>
		private void BuildSearchTab()
		{
			tabSearch = new ClosableTabItem { RemoveOnClose = false };
			tabSearch.AddHandler(Selector.SelectedEvent, new RoutedEventHandler(TabItem_Selected));
			tabSearch.Closed += tabSearch_Closed;
			txtTabSearch = new TextBlock();
			grdSearch = new Grid();
			tabSearch.Header = txtTabSearch;
			tabSearch.Content = grdSearch;

			lblSearch = new TextBlock();
			lblSearchName = new System.Windows.Controls.Label();
			cmbNameType = new ComboBox();
			txtSearchName = new TextBox();
			lblSearchStart = new System.Windows.Controls.Label();
			cmbStartType = new ComboBox();
			dtpStart = new RadDateTimePicker();
			lblSearchEnd = new System.Windows.Controls.Label();
			cmbEndType = new ComboBox();
			dtpEnd = new RadDateTimePicker();
			lblSearchDuration = new System.Windows.Controls.Label();
			cmbDurationType = new ComboBox();
			// IsEditable lets the user type a duration that is not in the list.
			cmbDuration = new ComboBox { IsEditable = true };

			grdSearchValues = new RadGridView();
			// Runs when the grid is about to create a new criteria row for the user.
			grdSearchValues.AddingNewDataItem += grdSearchValues_AddingNewDataItem;
			// Only the Remove column is defined here. Any other columns of grdSearchValues come
			// from binding or auto-generation.
			// Each row's Remove button takes the row out (btnRem_Click).
			FrameworkElementFactory remButton = new FrameworkElementFactory(typeof(Button));
			// The button caption is copied from Language.Remove when the template is built, so
			// later changes to that string do not reach it.
			remButton.SetValue(ContentControl.ContentProperty, SolvoZo.Goldfish.Languages.Language.Remove);
			// The handler is attached in the template, so every generated button gets it. Inside a
			// cell, the button's DataContext is that row's item.
			remButton.AddHandler(Button.ClickEvent, new RoutedEventHandler(btnRem_Click));
			Remove = new GridViewDataColumn { CellTemplate = new DataTemplate { VisualTree = remButton } };
			grdSearchValues.Columns.Add(Remove);

			chkSearchVoiceTag = new CheckBox();
			chkSearchAudio = new CheckBox();
			btnStartSearch = new Button();
			btnStartSearch.Click += btnStartSearch_Click;

			expAdvancedSearch = new RadExpander();
			chkSearch11Octaves = new CheckBox();
			chkSearchTimeHistory = new CheckBox();
			cmbSearchTHRate = new ComboBox();
			// Advanced options show vertically: the octave and time-history checks, then the
			// time-history rate.
			expAdvancedSearch.Content = Stack(false, chkSearch11Octaves, chkSearchTimeHistory, cmbSearchTHRate);

			btnClearSearch = new Button();
			btnClearSearch.Click += btnClearSearch_Click;

			gridSearchMeasurements = new RadGridView();
			gridSearchMeasurements.KeyUp += gridSearchMeasurements_KeyUp;
			gridSearchMeasurements.MouseDoubleClick += gridSearchMeasurements_MouseDoubleClick;
			advSearchStartTime = new GridViewDataColumn();
			advSearchEndTime = new GridViewDataColumn();
			advSearchName = new GridViewDataColumn();
			advSearchInstrument = new GridViewDataColumn();
			advSearchPlace = new GridViewDataColumn();
			advSearchGroup = new GridViewDataColumn();
			advSearchPerson = new GridViewDataColumn();
			// Result columns left to right: start, end, name, instrument, place, group, person.
			gridSearchMeasurements.Columns.Add(advSearchStartTime);
			gridSearchMeasurements.Columns.Add(advSearchEndTime);
			gridSearchMeasurements.Columns.Add(advSearchName);
			gridSearchMeasurements.Columns.Add(advSearchInstrument);
			gridSearchMeasurements.Columns.Add(advSearchPlace);
			gridSearchMeasurements.Columns.Add(advSearchGroup);
			gridSearchMeasurements.Columns.Add(advSearchPerson);

			ContextMenu searchMenu = new ContextMenu();
			// Opened runs each time the menu is shown, before the user picks an item.
			searchMenu.Opened += ContextMenu_Opened_2;
			mnuOpenSearch = new MenuItem();
			mnuOpenSearch.Click += mnuOpenSearch_Click;
			mnuGridGroupSearch = new MenuItem();
			mnuGridGroupSearch.Click += mnuGridGroupSearch_Click;
			mnuGridExportSearch = new MenuItem();
			mnuGridExportSearch.Click += mnuGridExportSearch_Click;
			mnuGridDeleteSearch = new MenuItem();
			mnuGridDeleteSearch.Click += mnuGridDeleteSearch_Click;
			AddItems(searchMenu, mnuOpenSearch, mnuGridGroupSearch, mnuGridExportSearch, mnuGridDeleteSearch);
			gridSearchMeasurements.ContextMenu = searchMenu;

			lblSearchCount = new System.Windows.Controls.Label();
			lblSearchProgress = new System.Windows.Controls.Label();
			btnSearchCancel = new Button();
			btnSearchCancel.Click += btnSearchCancel_Click;

			StackPanel criteria = Stack(false,
				lblSearch,
				Stack(true, lblSearchName, cmbNameType, txtSearchName),
				Stack(true, lblSearchStart, cmbStartType, dtpStart),
				Stack(true, lblSearchEnd, cmbEndType, dtpEnd),
				Stack(true, lblSearchDuration, cmbDurationType, cmbDuration),
				grdSearchValues,
				Stack(true, chkSearchVoiceTag, chkSearchAudio, btnStartSearch),
				expAdvancedSearch,
				btnClearSearch);
			StackPanel footer = Stack(true, lblSearchCount, lblSearchProgress, btnSearchCancel);

			DockPanel searchPanel = new DockPanel();
			// Both docked panels are added before gridSearchMeasurements. As the last child, the
			// grid fills the space between them; added earlier, it would be docked left instead.
			DockPanel.SetDock(criteria, System.Windows.Controls.Dock.Top);
			DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
			searchPanel.Children.Add(criteria);
			searchPanel.Children.Add(footer);
			searchPanel.Children.Add(gridSearchMeasurements);
			grdSearch.Children.Add(searchPanel);
		}

		/// <summary>
		/// Builds the status bar in row 2 across both columns. Status text, CUDA label and version
		/// label each react to a left click.
		/// </summary>
		private void BuildStatusBar()
		{
			statusBar1 = new System.Windows.Controls.Primitives.StatusBar();
			status = new TextBlock();
			status.MouseLeftButtonUp += status_MouseLeftButtonUp;
			sbiCuda = new System.Windows.Controls.Primitives.StatusBarItem();
			lblCuda = new TextBlock();
			lblCuda.MouseLeftButtonUp += lblCuda_MouseLeftButtonUp;
			sbiCuda.Content = lblCuda;
			imgConnectWired = new Image();
			imgConnectWireless = new Image();
			imgSyncStatus = new Image();
			lblVersion = new TextBlock();
			lblVersion.MouseLeftButtonUp += lblVersion_MouseLeftButtonUp;
			// Items appear left to right in this order. Items that are not StatusBarItem or
			// Separator are wrapped in a StatusBarItem container by the StatusBar.
			AddItems(statusBar1, status, sbiCuda, imgConnectWired, imgConnectWireless, imgSyncStatus, lblVersion);

			// Spans both columns so the bar runs under the side panel and the tabs.
			Grid.SetRow(statusBar1, 2);
			Grid.SetColumnSpan(statusBar1, 2);
			gridMain.Children.Add(statusBar1);
		}

		/// <summary>
		/// Makes a tree with the handlers every tree shares (focus, double click, preview mouse
		/// down, selection) plus the three that differ per tree. The handlers are attached before
		/// the tree joins the visual tree, so none of its events are missed.
		/// </summary>
		private RadTreeView CreateTree(EventHandler<RadRoutedEventArgs> loadOnDemand, EventHandler<RadTreeViewItemPreparedEventArgs> itemPrepared, KeyEventHandler keyUp)
		{
			RadTreeView tree = new RadTreeView();
			tree.GotFocus += RadTreeView_GotFocus;
			tree.MouseDoubleClick += RadTreeView_MouseDoubleClick;
			tree.ItemPrepared += itemPrepared;
			tree.LoadOnDemand += loadOnDemand;
			tree.PreviewMouseDown += RadTreeView_PreviewMouseDown;
			tree.SelectionChanged += RadTreeView_SelectionChanged;
			tree.KeyUp += keyUp;
			return tree;
		}

		/// <summary>
		/// Adds items in argument order to any ItemsControl, such as a menu, combo box, tab
		/// control, panel bar, context menu or status bar. WPF throws if an element already has a
		/// logical parent, so each control may be passed only once.
		/// </summary>
		private static void AddItems(ItemsControl parent, params object[] items)
		{
			foreach (object item in items)
			{
				parent.Items.Add(item);
			}
		}

		/// <summary>
		/// Creates a StackPanel and adds children in argument order, left to right when horizontal
		/// is true, otherwise top to bottom. A child that already has a parent panel makes WPF
		/// throw.
		/// </summary>
		private static StackPanel Stack(bool horizontal, params UIElement[] children)
		{
			StackPanel panel = new StackPanel
			{
				Orientation = horizontal ? System.Windows.Controls.Orientation.Horizontal : System.Windows.Controls.Orientation.Vertical
			};
			foreach (UIElement child in children)
			{
				panel.Children.Add(child);
			}
			return panel;
		}
	}
}
