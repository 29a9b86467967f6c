/*
 * Builds the view for one measurement and fills it with translated text, icons, loaded measurement
 * data and the set of tabs that the data supports. The constructor works in a fixed order. It sets
 * the translated text first. It then stores the main window, core and read-only connection, and
 * loads the measurement's details and preview. Next it decides from the measurement type, the
 * detail keys and the available time-history lists which tabs and features apply, and offers those
 * flags to the analysis modules. Finally it picks a summary view. BuildSummaryList filters the
 * main window's summary views by instrument family and runs again whenever that collection gets an
 * Add. A click on an analysis-module menu item runs that module; if it fails, the item is removed
 * from the Actions menu.
 */
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Client.Settings;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;
using NAudio.Wave;
using Newtonsoft.Json;
using Telerik.Windows.Data;
using Telerik.Windows.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.ChartView;
using System.Windows.Documents;
using Telerik.Windows.Controls;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Graphs;
using System.Windows.Media.TextFormatting;

namespace SolvoZo.Goldfish.Client.Measurement
{
    public partial class MeasurementControl : UserControl
    {
        /// <summary>
        /// The modules in both lists are shown to the measurement only once, here in the
        /// constructor, using flags worked out from the data. Each module that accepts the
        /// measurement adds either an Actions menu item or an extra tab.
        /// </summary>
        public MeasurementControl(Main mainWindow, GoldfishMeasurement measurement, GoldfishCore core,
            IList<IAnalysisModuleMenu> analysisMenuModules, IList<IAnalysisModuleTab> analysisTabModules)
        {
            #region Init
            // These defaults are set before InitializeComponent. The two highlighting flags start
            // true and may be replaced later by values stored in the form state.
            tip = new ToolTip();
            audioStop = true;
            showHighestHighlighting = true;
            showToneHighlighting = true;

            // Creates the XAML-named controls, so every assignment to a label, menu or column
            // below must come after this call.
            InitializeComponent();

            #region Translations
            // The graph unit caption joins two language strings, giving "<Units> = <dB>" in the
            // current language.
            txtGraphUnits.Text = Goldfish.Languages.Language.Units + " = " + SolvoZo.Squid.Languages.Language.dB;
            // These strings go into the control's resource dictionary so that XAML resource
            // lookups can find them by key. Adding a key that is already present would throw, so
            // each key is added only once.
            Resources.Add("ChangeSummaryView", Goldfish.Languages.Language.ChangeSummaryView);
            Resources.Add("TimeHistoryPopUpToolTip", Goldfish.Languages.Language.ChangeTimeHistoryView);


            // main
            label19.Content = SolvoZo.Squid.Languages.Language.Name;
            label2.Content = SolvoZo.Squid.Languages.Language.StartTime;
            label22.Content = SolvoZo.Squid.Languages.Language.EndTime;
            lblDuration.Content = SolvoZo.Squid.Languages.Language.Duration;
            label4.Content = SolvoZo.Squid.Languages.Language.Instrument;

            lblCalLabel.Content = SolvoZo.Squid.Languages.Language.Calibration;
            bdrCalDetails.ToolTip = Goldfish.Languages.Language.CalibrationDetails;

            // ImageManager.GetPath supplies the image location for a key, and the path is wrapped
            // in a Uri for BitmapImage. The same pattern is used for every tab and menu icon
            // below.
            imgQuickReport.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("quickreport")));
            txtQuickReport.Text = Goldfish.Languages.Language.QuickReport;

            imgVoiceTag.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("audio")));
            txtVoiceTag.Text = Goldfish.Languages.Language.PlayVoiceTag;
            mnuRemoveVoiceTag.Header = Goldfish.Languages.Language.RemoveVoiceTag;

            btnPicture.ToolTip = Goldfish.Languages.Language.AddEditPicture;
            imgPicture.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("addpicture")));
            txtPicture.Text = Goldfish.Languages.Language.AddPicture;

            txtViewMap.Text = Goldfish.Languages.Language.ViewMap;

            mnuRemoveAttach.Header = Goldfish.Languages.Language.RemoveAttachment;
            mnuRemovePicture.Header = Goldfish.Languages.Language.RemovePicture;

            txtSummary.Text = Goldfish.Languages.Language.SummaryTab;
            lblChangeSummary.Text = Goldfish.Languages.Language.ChangeSummaryView;
            
            txtTimeHistory.Text = SolvoZo.Squid.Languages.Language.TimeHistory;
            lblChangeTimeHistory.Text = Goldfish.Languages.Language.ChangeTimeHistoryView;

            txtOctave1.Text = Goldfish.Languages.Language.FrequencyBands1;
            txtOctave2.Text = Goldfish.Languages.Language.FrequencyBands2;

            txtDetail.Text = Goldfish.Languages.Language.Detail;

            txtReports.Text = SolvoZo.Squid.Languages.Language.Reports;

            txt3D1.Text = Goldfish.Languages.Language.FrequencyAnalysis1;
            txt3D2.Text = Goldfish.Languages.Language.FrequencyAnalysis2;

            txtPeriodCalc1.Text = Goldfish.Languages.Language.PeriodicCalculation1;
            txtPeriodCalc2.Text = Goldfish.Languages.Language.PeriodicCalculation2;

            txtHearingDefenders1.Text = Goldfish.Languages.Language.Hearing;
            txtHearingDefenders2.Text = Goldfish.Languages.Language.Defenders;

            txtPlaceAdd.Text = Goldfish.Languages.Language.SetPlace;
            txtPersonAdd.Text = Goldfish.Languages.Language.SetPerson;
            txtProjectAdd.Text = Goldfish.Languages.Language.SetProject;

            ((StackPanel)this.tabSummary.Header).ToolTip = Goldfish.Languages.Language.SummaryTab;
            ((StackPanel)this.tabTimeHistory.Header).ToolTip = SolvoZo.Squid.Languages.Language.TimeHistory;
            ((StackPanel)this.tabOctave.Header).ToolTip = Goldfish.Languages.Language.FrequencyBands1 + " " + Goldfish.Languages.Language.FrequencyBands2;
            ((StackPanel)this.tabDetail.Header).ToolTip = Goldfish.Languages.Language.Detail;
            ((StackPanel)this.tabReports.Header).ToolTip = SolvoZo.Squid.Languages.Language.Reports;
            ((StackPanel)this.tabHearingDefenders.Header).ToolTip = Goldfish.Languages.Language.Hearing + " " + Goldfish.Languages.Language.Defenders;
            ((StackPanel)this.tab3D.Header).ToolTip = Goldfish.Languages.Language.FrequencyAnalysis1 + " " + Goldfish.Languages.Language.FrequencyAnalysis2;
            ((StackPanel)this.tabPeriodCalc.Header).ToolTip = Goldfish.Languages.Language.PeriodicCalculation;
            //octave tab


            radOctaveOverall.Content = Goldfish.Languages.Language.Overall;
            radOctaveTimeHistory.Content = SolvoZo.Squid.Languages.Language.TimeHistory;

            radOctave11.Content = Goldfish.Languages.Language._11Octave;
            radOctave13.Content = Goldfish.Languages.Language._13Octave;

            chkOctaveA.Content = "A"; chkOctaveC.Content = "C";

            btnOctavePlay.ToolTip = Goldfish.Languages.Language.PlayPause;

            lblOverloadOctave.Text = SolvoZo.Squid.Languages.Language.Overload;
            lblOverloadSummary.Text = SolvoZo.Squid.Languages.Language.Overload;

            lblLegend.Text = Goldfish.Languages.Language.Legend;

            bdrTHSelected.ToolTip = Goldfish.Languages.Language.ClickToSelectTimeHistory;

            lblTimeHistorySelect.Text = SolvoZo.Squid.Languages.Language.TimeHistory;

            lblMeasurementSelect.Text = SolvoZo.Squid.Languages.Language.Measurement;

            // Columns are reached by position. Indexes 0, 1 and 4 of the octave list get
            // translated headers, and the other columns keep the headers set in XAML.
            lstOctaves.Columns[0].Header = Goldfish.Languages.Language.Band;
            lstOctaves.Columns[1].Header = Goldfish.Languages.Language.Unweighted;
            lstOctaves.Columns[4].Header = Goldfish.Languages.Language.Units;

            lblOctFreqWeighting.Text = Goldfish.Languages.Language.FrequencyWeighting + ":";
            chkOctaveZ.Content = Goldfish.Languages.Language.Unweighted;

            txtHighest.Text = Goldfish.Languages.Language.Highest;
            txtTone.Text = Goldfish.Languages.Language.Tone;

            lblMeasurementValues.Content = Goldfish.Languages.Language.MeasurementValues;
            lblMeasurementInfo.Content = Goldfish.Languages.Language.MeasurementInfo;

            lblTimeHistory.Content = SolvoZo.Squid.Languages.Language.TimeHistory;
            lblLoadTimeHistory.Text = Goldfish.Languages.Language.ClickToLoad_;
            btnLoadTHDetail.Content = Goldfish.Languages.Language.Broadband;
            btnLoadOTHDetail.Content = Goldfish.Languages.Language._11Octave;
            btnLoadTOTHDetail.Content = Goldfish.Languages.Language._13Octave;
            chkCombineMarkers.Content = Goldfish.Languages.Language.CombineSimilarMarkers;

            lstDetail.Columns[0].Header = SolvoZo.Squid.Languages.Language.Type;
            lstDetail.Columns[1].Header = SolvoZo.Squid.Languages.Language.Value;
            lstDetail.Columns[2].Header = Goldfish.Languages.Language.Units;
            // Grouping on the Category member gathers the detail rows under category headings. The
            // info list below is grouped the same way.
            lstDetail.GroupDescriptors.Add(new GroupDescriptor() { Member = "Category" });

            lstInfo.Columns[0].Header = SolvoZo.Squid.Languages.Language.Type;
            lstInfo.Columns[1].Header = SolvoZo.Squid.Languages.Language.Value;
            lstInfo.GroupDescriptors.Add(new GroupDescriptor() { Member = "Category" });

            mnuMain.Header = Goldfish.Languages.Language.Actions;
            mnuMain.ToolTip = Goldfish.Languages.Language.MeasurementActions;

            // The favourite menu text follows the measurement's current state: "add" when it is
            // not a favourite and "remove" when it is.
            if (!core.GetFavourite(measurement))
            {
                mnuFavourite.Header = Goldfish.Languages.Language.AddToFavourites;
            }
            else
            {
                mnuFavourite.Header = Goldfish.Languages.Language.RemoveFromFavourites;
            }
            mnuQuickReport.Header = Goldfish.Languages.Language.QuickReport;
            mnuCreateShortcut.Header = Goldfish.Languages.Language.CreateDesktopShortcut;

            txtOrgPerson.Text = Goldfish.Languages.Language.Person;
            txtOrgPlace.Text = Goldfish.Languages.Language.Place;
            txtOrgProject.Text = Goldfish.Languages.Language.Project;

            mnuDelete.Header = Goldfish.Languages.Language.DeleteMeasurementMenu;

            mnuClose.Header = SolvoZo.Squid.Languages.Language.Close;
            mnuExport.Header = SolvoZo.Squid.Languages.Language.Export + "…";
            mnuHelp.Header = SolvoZo.Squid.Languages.Language.Help;

            mnuExportTHSum.Header = Goldfish.Languages.Language.ExportGraph + "…";
            mnuGoToAudio.Header = Goldfish.Languages.Language.GoToTimeHistoryView;
            mnuGoToAudio2.Header = Goldfish.Languages.Language.GoToFrequencyBandsView;
            mnuGoToTimeHistory.Header = Goldfish.Languages.Language.GoToTimeHistoryView;
            mnuOctaveExport.Header = Goldfish.Languages.Language.ExportTable + "…";
            mnuDetailExport.Header = Goldfish.Languages.Language.ExportTable + "…";
            mnuDetailTHExport.Header = Goldfish.Languages.Language.ExportTable + "…";
            mnuMarkerExport.Header = Goldfish.Languages.Language.ExportTable + "…";
            mnuExportAudio.Header = Goldfish.Languages.Language.ExportAudio + "…";
            mnuInfoExport.Header = Goldfish.Languages.Language.ExportTable + "…";

            mnuChangePlace.Header = Goldfish.Languages.Language.ChangePlace;
            mnuEditPlace.Header = Goldfish.Languages.Language.EditPlace + "…";
            mnuViewMorePlace.Header = SolvoZo.Squid.Languages.Language.ViewMeasurements;

            mnuChangePerson.Header = Goldfish.Languages.Language.ChangePerson;
            mnuEditPerson.Header = Goldfish.Languages.Language.EditPerson + "…";
            mnuViewMorePerson.Header = SolvoZo.Squid.Languages.Language.ViewMeasurements;

            mnuChangeProject.Header = Goldfish.Languages.Language.ChangeProject;
            mnuEditProject.Header = Goldfish.Languages.Language.EditProject + "…";
            mnuViewMoreProject.Header = SolvoZo.Squid.Languages.Language.ViewMeasurements;

            mnuViewMeasInstrument.Header = SolvoZo.Squid.Languages.Language.ViewMeasurements;
            mnuFindPlace.Header = Goldfish.Languages.Language.FindPlaceFromLocation;
            mnuFindPlace2.Header = Goldfish.Languages.Language.FindPlaceFromLocation;

            chartOctaveSum.XAxisTitle = Goldfish.Languages.Language.Frequency_Hz;
            chartOctaveSum.YAxisTitle = SolvoZo.Squid.Languages.Language.Level_dB;
            chartOctaveSum.NoDataText = Goldfish.Languages.Language.GraphNotEnoughData;
            mnuExportOctaveSum.Header = Goldfish.Languages.Language.ExportGraph + "…";
            mnuOctaveSumGoToOctave.Header = Goldfish.Languages.Language.GoToFrequencyBandsView + "…";


            chartOctave.XAxisTitle = Goldfish.Languages.Language.Frequency_Hz;
            chartOctave.YAxisTitle = SolvoZo.Squid.Languages.Language.Level_dB;

            chartOctave.NoDataText = Goldfish.Languages.Language.GraphNotEnoughData;
            mnuExportOctaveChart.Header = Goldfish.Languages.Language.ExportGraph + "…";

            mnuOctaveViewSettings.Header = SolvoZo.Squid.Languages.Language.ViewSettings + "…";

            // The octave chart is bound to this collection, so later changes to the series
            // collection reach the chart without rebinding.
            octaveGraphSeries = new ObservableCollection<NameValueTypeSeriesItem>();
            chartOctave.Data = octaveGraphSeries;

            octaveGraphData = new OctaveGraphData();

            // Single selection mode means one data point at a time is selected on the octave
            // chart. Each change is passed to graphOctave_SelectionChanged.
            chartOctaveClickBehavior = new ChartSelectionBehavior() { DataPointSelectionMode = ChartSelectionMode.Single };
            chartOctaveClickBehavior.SelectionChanged += new EventHandler<ChartSelectionChangedEventArgs>(graphOctave_SelectionChanged);
            chartOctave.Chart.Behaviors.Add(chartOctaveClickBehavior);
            #endregion

            #endregion

            // These references are stored only after the UI text is set. Everything below that
            // reads the database, the core or the main window's summary views depends on these
            // assignments.
            this.mainWindow = mainWindow;
            this.core = core;
            this.measurement = measurement;
            // The measurement is loaded through the core's read-only database connection, and the
            // same connection is given to the audio manager.
            this.connection = core.MainDatabaseReadOnly;

            imgSummary.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("summary")));
            imgTimeHistoryTab.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("time_history")));
            imgOctave.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("octaves")));
            imgHearingDefenders.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("hearing_defenders")));
            imgDetail.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("detail")));
            imgReports.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("report")));
            img3DTab.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("3d")));
            imgPeriodCalc.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("periodcalc")));

            mnuQuickReport.Icon = new Image()
            {
                Width = 16,
                Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("quickreport")))
            };

            mnuFavourite.Icon = new Image()
            {
                Width = 16,
                Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("favourites")))
            };
            mnuDelete.Icon = new Image()
            {
                Width = 16,
                Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("delete")))
            };

            txtNotes.ToolTip = Goldfish.Languages.Language.AdditionalNotesHere;

            mnuSpeechRecognition.Header = Goldfish.Languages.Language.AutoFillUsingVoiceTag;
            btnSpeechRecognition.Content = Goldfish.Languages.Language.AutoFillUsingVoiceTag;

            this.Resources.Add("NotesTooltip", Goldfish.Languages.Language.AdditionalNotesHere);
            this.Resources.Add("MarkerExcluded", Goldfish.Languages.Language.MarkerExcluded);
            this.Resources.Add("MarkerIncluded", Goldfish.Languages.Language.MarkerIncluded);
            this.Resources.Add("MarkerPartial", Goldfish.Languages.Language.MarkerPartial);

            // Details must be loaded before the scans below, which read measurement.Detail to
            // detect octave and third-octave data.
            this.measurement.LoadDetails(connection);
            this.measurement.LoadPreview(connection);

            audioManager = new SolvoZo.Betta.Audio.AudioManager(core.AudioPath, connection);

            txtName.Text = measurement.Name;
            txtNotes.Text = measurement.Notes;

            extraRecalculationData = new Dictionary<string, SolvoZo.Betta.Drawing.TimeHistorySeries>();

            // An attended logfile is the only type that sets HasAudio in this constructor.
            if (measurement.Type.HasFlag(GoldfishMeasurementType.AttendedLogfile))
            {
                HasAudio = true;
            }

            // Only broadband or calculable measurements are scanned for frequency-band values. For
            // other types HasOctave and HasThirdOctave keep whatever values they already had.
            if (((GoldfishMeasurementType)measurement.Type).HasFlag(GoldfishMeasurementType.Broadband) || ((GoldfishMeasurementType)measurement.Type).HasFlag(GoldfishMeasurementType.Calculable))
            {


                // Any detail key containing "Hz3" marks third-octave data. The scan stops at the
                // first match.
                foreach (KeyValuePair<string, SolvoZo.Betta.Data.AcousticValue> v in measurement.Detail)
                {
                    if (v.Key.Contains("Hz3"))
                    {
                        HasThirdOctave = true;
                        break;
                    }
                }

                // This is a separate pass because a third-octave key also contains "Hz". Only a
                // key with "Hz" but without "Hz3" marks 1/1 octave data. For example, a detail set
                // holding only "...Hz3" keys sets HasThirdOctave but leaves HasOctave unset.
                foreach (KeyValuePair<string, SolvoZo.Betta.Data.AcousticValue> v in measurement.Detail)
                {
                    if (v.Key.Contains("Hz") && !v.Key.Contains("Hz3"))
                    {
                        HasOctave = true;
                        break;
                    }
                }
            }

            // When HasFilters is false, the frequency-bands tab is removed and the octave chart on
            // the summary is collapsed.
            if (!HasFilters)
            {
                this.tabMain.Items.Remove(this.tabOctave);
                chartOctaveSum.Visibility = Visibility.Collapsed;
            }

            // The hearing-defenders tab needs 1/1 octave values, so it is removed when none were
            // found.
            if (!HasOctave)
            {
                this.tabMain.Items.Remove(this.tabHearingDefenders);
            }

            // The voice-tag button is visible only when the measurement has a voice tag. The
            // speech-recognition button and the notes context menu are hidden in both branches.
            if (!measurement.HasVoiceTag)
            {
                btnVoiceTag.Visibility = System.Windows.Visibility.Hidden;
                btnSpeechRecognition.Visibility = Visibility.Hidden;
                txtNotes.ContextMenu.Visibility = Visibility.Hidden;
            }
            else
            {
                btnSpeechRecognition.Visibility = Visibility.Hidden;
                txtNotes.ContextMenu.Visibility = Visibility.Hidden;
            }

            // Archive measurements get their octave band list from a band specification string,
            // and all other types get the helper's default band list.
            if (HasOctave)
            {
                if (Measurement.Type.HasFlag(GoldfishMeasurementType.Archive))
                {
                    octaveBands = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetOctaveBands("octave;Band:63+8");
                }
                else
                {
                    octaveBands = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetOctaveBands();
                }
            }

            if (HasThirdOctave)
            {
                thirdOctaveBands = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetThirdOctaveBands();
            }

            ShowAttachedFile();
            // Both calls also return the sample rate of the matching time history through out
            // parameters, and these are kept in thSampleRate and octaveSampleRate.
            availableTimeHistory = core.GetAvailableTimeHistory(measurement, out thSampleRate);
            availableOctaveTimeHistory = core.GetAvailableOctaveTimeHistory(measurement, out octaveSampleRate);

            timeHistorySelected = new List<TimeHistoryGraphDataType>(); //dataset selected

            // HasTimeHistory stays true if either list has entries, and the time-history tab is
            // removed only when both are empty. For example, a broadband-only history keeps the
            // tab but sets HasOctaveTimeHistory to false below.
            HasTimeHistory = true;
            HasOctaveTimeHistory = true;
            if (availableTimeHistory.Count == 0 && availableOctaveTimeHistory.Count == 0)
            {
                this.tabMain.Items.Remove(this.tabTimeHistory);
                HasTimeHistory = false;
            }

            if (availableOctaveTimeHistory.Count == 0)
            {
                HasOctaveTimeHistory = false;
            }
            else
            {
                // The graph's go-to-frequency event is handled only when octave time history
                // exists to jump to.
                graphMainTimeHistory.GotoFrequencyClicked += new SolvoZo.Betta.GUI.Drawing.GraphUI.GotoFrequencyClickedHandler(graphMainTimeHistory_GotoFrequencyClicked);
            }
            // At this point the 3D tab stays only when octave time history exists, or when there
            // is audio together with broadband time history.
            if (availableOctaveTimeHistory.Count == 0)
            {
                if (!HasAudio || availableTimeHistory.Count <= 0)
                {
                    this.tabMain.Items.Remove(this.tab3D);
                }
            }

            // The analysis modules that ask for this measurement add their item to the Actions
            // menu and their tab.
            HasThirdOctaveTimeHistory = availableOctaveTimeHistory.Any(x => x.Contains("thirdoctave"));
            // The module is kept in the menu item's Tag so that AnalysisModuleMenu_Click can get
            // it back from the sender.
            foreach (IAnalysisModuleMenu module in analysisMenuModules)
            {
                if (module.AddMenuToMeasurement(measurement, HasOctave, HasThirdOctave, HasTimeHistory, HasOctaveTimeHistory, HasThirdOctaveTimeHistory, HasAudio))
                {
                    MenuItem item = new MenuItem { Header = module.MenuText, Tag = module };
                    item.Click += AnalysisModuleMenu_Click;
                    mnuMain.Items.Add(item);
                }
            }
            foreach (IAnalysisModuleTab module in analysisTabModules)
            {
                if (module.AddTabToMeasurement(measurement, HasOctave, HasThirdOctave, HasTimeHistory, HasOctaveTimeHistory, HasThirdOctaveTimeHistory, HasAudio))
                {
                    // Module tabs are appended after the built-in tabs that are still present, and
                    // their content is built once, here.
                    tabMain.Items.Add(new TabItem { Header = module.TabText, Content = module.GetTabContent(measurement) });
                }
            }

            // UpdateLastUsed runs on a thread-pool thread with a null state, so the constructor
            // does not wait for it.
            ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateLastUsed));

            // AutoReset is false, so this 5000 ms timer fires once for each Start. It is only
            // configured here and is not started.
            this.previewCreationTimer = new System.Timers.Timer();
            previewCreationTimer.AutoReset = false;
            previewCreationTimer.Interval = 5000;
            previewCreationTimer.Elapsed += new System.Timers.ElapsedEventHandler(previewCreationTimer_Elapsed);

            // Both 100 ms timers repeat and are not started here. With no SynchronizingObject set,
            // Elapsed is raised on a thread-pool thread.
            this.audioPlayTimer = new System.Timers.Timer(100);
            this.audioPlayTimer.Elapsed += new ElapsedEventHandler(audioPlayTimer_Elapsed);

            this.audioUiPlayTimer = new System.Timers.Timer(100);
            this.audioUiPlayTimer.Elapsed += new ElapsedEventHandler(UiUpdateTimer_Elapsed);

            #region Populate Time History Detail list
            // The time-history view list holds two text entries, Graph and Markers, in that order.
            // Index 0 therefore selects the graph view.
            TextBox txt = new TextBox();
            txt.Text = SolvoZo.Squid.Languages.Language.Graph;
            txt.ToolTip = Goldfish.Languages.Language.THTabTimeHistoryTooltip;
            lstTimeHistoryView.Items.Add(txt);

            txt = new TextBox();
            txt.Text = Goldfish.Languages.Language.Markers;
            txt.ToolTip = Goldfish.Languages.Language.THTabMarkerTooltip;
            lstTimeHistoryView.Items.Add(txt);

            if (lstTimeHistoryView.SelectedIndex == -1)
            {
                lstTimeHistoryView.SelectedIndex = 0;
            }

            lblTimeHistoryView.Text = SolvoZo.Squid.Languages.Language.Graph;
            #endregion

            #region Summary view
            // The instrument family is used for two things: it filters the summary views and it
            // forms the form-state key that remembers the chosen view.
            string instFamily = measurement.GetInstrumentFamily(core.AllInstrumentsDict);

            // This must run after mainWindow is assigned above, because it reads
            // mainWindow.SummaryViews.
            BuildSummaryList(instFamily);

            mainWindow.SummaryViews.CollectionChanged +=
                new NotifyCollectionChangedEventHandler(SummaryViews_CollectionChanged);


            //load form state
            formState = new FormStateStore("MeasurementControl", GoldfishCore.MAIN_PATH);
            // Form state is loaded before any key is read. A missing key leaves the matching field
            // at its default.
            formState.Load();

            if (formState.State.ContainsKey("ShowHighestHighlighting"))
            {
                // bool.TryParse writes false to the field when the stored text does not parse, so
                // an unreadable entry turns the highlighting off instead of leaving it on.
                bool.TryParse(formState.State["ShowHighestHighlighting"], out showHighestHighlighting);
            }

            if (formState.State.ContainsKey("ShowToneHighlighting"))
            {
                bool.TryParse(formState.State["ShowToneHighlighting"], out showToneHighlighting);
            }

            bool foundSummary = false;
            // The remembered view is looked up by name among this family's views. The loop does
            // not break, so if names repeat, the last match wins.
            if (formState.State.ContainsKey("SummaryView-" + instFamily))
            {
                string nm = formState.State["SummaryView-" + instFamily];

                foreach (var summ in summaryViews)
                {
                    if (summ.Name == nm)
                    {
                        CurrentSummary = summ;
                        foundSummary = true;
                    }
                }
            }

            // If there is no stored name, or it matches no view, the view marked as default is
            // used. As above, the last default found wins.
            if (!foundSummary)
            {
                foreach (var summ in summaryViews)
                {
                    if (summ.IsDefault)
                    {
                        CurrentSummary = summ;
                        foundSummary = true;
                    }
                }
            }

            if (!foundSummary)
            {
                // An empty view, showing no panels, stands in if no summary view exists for the
                // family, because the list would be empty.
                CurrentSummary = summaryViews.Count > 0 ? summaryViews[0] : new SolvoZo.Betta.Data.SummaryViewInfo { TimeHistoryTypes = new List<SolvoZo.Betta.Data.SummaryViewInfo.TimeHistoryDisplay>() };
            }

            #endregion
            // Selects whichever tab is now first, after all the removals above.
            this.tabMain.SelectedIndex = 0;

            // Passing true for handledEventsToo makes the handler run even for releases that the
            // list has already marked handled. Only a handled left-button release refreshes the
            // marker totals.
            lstMarkers.AddHandler(Mouse.MouseUpEvent,
    new MouseButtonEventHandler((sender, args) =>
    {
        if (args.ButtonState == MouseButtonState.Released && args.ChangedButton == MouseButton.Left)
        {
            if (args.Handled)
            {
                ShowMarkersListTotals();
            }
        }
    }), true);


            // A finalised download hides the time-history download button.
            if (measurement.DownloadFinalised)
            {
                this.btnDownloadTimeHist.Visibility = Visibility.Hidden;
            }

            // Period calculation needs time history and at least 10 seconds of data. For example,
            // an 8-second measurement loses the tab.
            if (measurement.Duration.TotalSeconds < 10 || !HasTimeHistory)
            {
                this.tabMain.Items.Remove(this.tabPeriodCalc);
            }

            // The accuracy warning starts at zero height and ends holding the description text.
            // The markers list keeps a 25-unit bottom margin.
            LnAccuracy.Height = 0;
            lstMarkers.Margin = new Thickness(0, 0, 0, 25);
            LnAccuracy.Text = SolvoZo.Goldfish.Languages.Language.LnAccuracyWarning;
            LnAccuracy.Text = SolvoZo.Goldfish.Languages.Language.LnAccuracyWarningDescription;

            // These controls are hidden, and the 3D and period-calculation tabs are removed, for
            // every measurement, regardless of the checks above.
            btnAttachFile.Visibility = Visibility.Collapsed;
            btnPicture.Visibility = Visibility.Collapsed;
            btnMap.Visibility = Visibility.Collapsed;
            tabMain.Items.Remove(tab3D);
            tabMain.Items.Remove(tabPeriodCalc);
            mnuFavourite.Visibility = Visibility.Collapsed;
            mnuCreateShortcut.Visibility = Visibility.Collapsed;
            mnuSepShortcut.Visibility = Visibility.Collapsed;
            mnuHelp.Visibility = Visibility.Collapsed;
            mnuTHBinaryExport.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Kept for the life of the control, and shared by the partial class's other members.
        /// </summary>
        private ToolTip tip;
        private bool audioStop;

        /// <summary>
        /// When true, the highest value is highlighted. The constructor restores it from the form
        /// state key ShowHighestHighlighting.
        /// </summary>
        private bool showHighestHighlighting;
        /// <summary>
        /// When true, tones are highlighted. The constructor restores it from the form state key
        /// ShowToneHighlighting.
        /// </summary>
        private bool showToneHighlighting;

        /// <summary>
        /// Each call builds a new list, keeping only the main window's views whose family matches
        /// this measurement's family, ignoring case. It sorts them by SummaryViewInfo's own
        /// ordering and rebinds the list box. CurrentSummary is not chosen again here.
        /// </summary>
        private void BuildSummaryList(string instFamily)
        {
            this.summaryViews = new List<SolvoZo.Betta.Data.SummaryViewInfo>();

            //get the ones from the main window that are for our family
            foreach (var vw in mainWindow.SummaryViews)
            {
                if (vw.InstrumentFamily.ToUpper() == instFamily.ToUpper())
                {
                    summaryViews.Add(vw);
                }
            }

            //sort them
            summaryViews.Sort();
            lstSummaryView.ItemsSource = summaryViews;
        }


        /// <summary>
        /// Only added views trigger a rebuild. Removals, replacements and resets of the main
        /// window's collection leave the list as it is.
        /// </summary>
        private void SummaryViews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                string instFamily = measurement.GetInstrumentFamily(core.AllInstrumentsDict);
                BuildSummaryList(instFamily);
            }
        }

        #region Analysis Modules
        /// <summary>
        /// Runs the module stored in the clicked item's Tag against this measurement. Any exception
        /// is logged under "MODULE." plus the module name. The item is then removed from this
        /// control's Actions menu, so the module cannot be run again from here, and a warning box
        /// is shown.
        /// </summary>
        private void AnalysisModuleMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem me = sender as MenuItem;
            // The sender must be a MenuItem whose Tag holds an IAnalysisModuleMenu. Any other
            // click is ignored.
            if (me != null && me.Tag != null && me.Tag is IAnalysisModuleMenu)
            {
                try
                {
                    ((IAnalysisModuleMenu)me.Tag).DoMenuAction(measurement);
                }
                catch (Exception ex)
                {
                    string name = ((IAnalysisModuleMenu)me.Tag).Name;
                    Logger.Exception(ex, "MODULE." + name);
                    mnuMain.Items.Remove(me);

                    System.Windows.Forms.MessageBox.Show("The " + name + " module caused an error and has been disabled.\n" + "If this problem persists contact the author.", Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
        }
        #endregion
    }
}
