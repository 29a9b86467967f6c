/*
 * Builds the view for one group of measurements. The constructor fills every label, header and
 * menu with localised text and icons. It sets up the summary and comparison charts and the footer
 * of the measurement grid, and picks the starting summary view. It then checks which measurements
 * have time history, octave data or positions, and removes the tabs that have nothing to show.
 * BuildSummaryList keeps only the main window's summary views that match an instrument family in
 * the group. The CollectionChanged handler calls it again whenever the main window adds views, so
 * the list stays current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.GUILibrary.Resources;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.GridView;
using Color = System.Drawing.Color;

namespace SolvoZo.Goldfish.Client.Group
{
    /// <summary>
    /// Interaction logic for GroupControl.xaml
    /// </summary>
    public partial class GroupControl : UserControl
    {
        /// <summary>
        /// How long in seconds between measurements before automatically a new period starts
        /// </summary>
        private int exposurePeriod = 28800;

        /// <summary>
        /// Colours used in the table and graph
        /// </summary>
        private readonly Color[] PALETTE_ALL = {
            Color.DarkBlue, 
            Color.DarkGreen, 
            Color.DarkRed, 
            Color.DarkOrange, 
            Color.DarkCyan, 
            Color.DarkOliveGreen, 
            Color.DarkSlateBlue,
            Color.Red, 
            Color.Green, 
            Color.Blue,
            Color.Yellow, 
            Color.Brown
        };

        /// <summary>
        /// A second, two-colour set kept apart from PALETTE_ALL, so a view can draw from a short
        /// palette of strongly contrasting colours.
        /// </summary>
        private readonly Color[] PALETTE_TWO =
        {
            Color.CornflowerBlue, 
            Color.Firebrick
        };

        /// <summary>
        /// Needs the group, its measurements and the analysis modules up front. Tab visibility, the
        /// summary view choice and the module tabs are all decided once, here, from the
        /// measurements passed in. Later changes to the group are not re-checked by this
        /// constructor.
        /// </summary>
        public GroupControl(Main mainWindow, GoldfishCore core, GoldfishGroup group, IList<GoldfishMeasurement> measurements, IList<IAnalysisModuleMenu> analysisMenuModules, IList<IAnalysisModuleTab> analysisTabModules)
        {
            // Must come first, because every named control used below is created by the XAML load.
            InitializeComponent();
            this.group = group;
            this.core = core;
            this.mainWindow = mainWindow;
            // Copies the caller's list, so adding or removing measurements in this control leaves
            // the caller's collection as it was.
            this.measurements = new List<GoldfishMeasurement>(measurements);

            // A comparison needs at least two measurements. With zero or one, the comparison tab
            // is taken out of the tab control.
            if (measurements.Count() < 2)
            {
                tabGroup.Items.Remove(tabComparison);
            }

            // Starts empty and is keyed by name, holding extra time history series for
            // recalculation.
            extraRecalculationData = new Dictionary<string, TimeHistorySeries>();

            // Window state is stored under the key "GroupControl" beneath the application's main
            // path. Load must run before the summary lookup further down reads State for a saved
            // view name.
            formState = new Betta.Extra.FormStateStore("GroupControl", GoldfishCore.MAIN_PATH);
            formState.Load();

            // Setup user interface text to language strings
            bdrTHSelected.ToolTip = Goldfish.Languages.Language.ClickToSelectTimeHistory;
            // ResourceDictionary.Add throws on a key that already exists. Each key is added only
            // once, in this constructor, and XAML bindings can then look up the text by key.
            Resources.Add("ChangeSummaryView", Goldfish.Languages.Language.ChangeSummaryView);
            lblName.Content = Squid.Languages.Language.Name;
            lblNotes.Content = Squid.Languages.Language.Notes;

            btnSaveGroup.Content = Goldfish.Languages.Language.SaveGroup;
            lblTempGroup.Text = Goldfish.Languages.Language.TempGroupDescription;
            // A temporary group offers a save button and an explanation instead of the notes
            // field. A saved group shows its notes and hides the save controls.
            if (group.IsTemporary)
            {
                btnSaveGroup.Visibility = Visibility.Visible;
                lblTempGroup.Visibility = Visibility.Visible;
                lblNotes.Visibility = Visibility.Collapsed;
                txtNotes.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnSaveGroup.Visibility = Visibility.Collapsed;
                lblTempGroup.Visibility = Visibility.Collapsed;
                lblNotes.Visibility = Visibility.Visible;
                txtNotes.Visibility = Visibility.Visible;
            }

            // Shows the unit for graph values, built as the localised word for units, an equals
            // sign and the decibel symbol.
            txtGraphUnits.Text = Goldfish.Languages.Language.Units + " = " + Squid.Languages.Language.dB;
            txtSummaryTab.Text = Goldfish.Languages.Language.SummaryTab;
            lblChangeSummary.Text = Goldfish.Languages.Language.ChangeSummaryView;
            txtExposureTab.Text = Goldfish.Languages.Language.Exposure;
            txtTimeHistory.Text = Squid.Languages.Language.TimeHistory;
            txtDetail.Text = Goldfish.Languages.Language.Detail;
            txtReports.Text = Squid.Languages.Language.Reports;
            txtPeriodCalc1.Text = Goldfish.Languages.Language.PeriodicCalculation1;
            txtPeriodCalc2.Text = Goldfish.Languages.Language.PeriodicCalculation2;
            txtComparison.Text = Goldfish.Languages.Language.Comparison;
            txtMap.Text = Goldfish.Languages.Language.Map;
            txtHearingDefenders1.Text = Goldfish.Languages.Language.Hearing;
            txtHearingDefenders2.Text = Goldfish.Languages.Language.Defenders;

            ((StackPanel)tabSummary.Header).ToolTip = Goldfish.Languages.Language.SummaryTab;
            ((StackPanel)tabTimeHistory.Header).ToolTip = Squid.Languages.Language.TimeHistory;
            ((StackPanel)tabExposure.Header).ToolTip = Goldfish.Languages.Language.Exposure;
            ((StackPanel)tabDetail.Header).ToolTip = Goldfish.Languages.Language.Detail;
            ((StackPanel)tabReport.Header).ToolTip = Squid.Languages.Language.Reports;
            ((StackPanel)tabPeriodCalc.Header).ToolTip = Goldfish.Languages.Language.PeriodicCalculation;
            ((StackPanel)tabComparison.Header).ToolTip = Goldfish.Languages.Language.Comparison;
            ((StackPanel)tabMap.Header).ToolTip = Goldfish.Languages.Language.Map;
            ((StackPanel)tabHearingDefenders.Header).ToolTip = Goldfish.Languages.Language.Hearing + " " + Goldfish.Languages.Language.Defenders;

            imgSummaryTab.Source = new BitmapImage(new Uri(ImageManager.GetPath("summary")));
            imgTimeHistoryTab.Source = new BitmapImage(new Uri(ImageManager.GetPath("time_history")));
            imgExposureTab.Source = new BitmapImage(new Uri(ImageManager.GetPath("exposure")));
            imgDetailTab.Source = new BitmapImage(new Uri(ImageManager.GetPath("detail")));
            imgReportsTab.Source = new BitmapImage(new Uri(ImageManager.GetPath("report")));
            imgPeriodCalc.Source = new BitmapImage(new Uri(ImageManager.GetPath("periodcalc")));
            imgComparison.Source = new BitmapImage(new Uri(ImageManager.GetPath("comparison")));
            imgMap.Source = new BitmapImage(new Uri(ImageManager.GetPath("map")));
            imgHearingDefenders.Source = new BitmapImage(new Uri(ImageManager.GetPath("hearing_defenders")));

            lblLegend.Text = Goldfish.Languages.Language.Legend;
            lblTimeHistorySelect.Text = Squid.Languages.Language.TimeHistory;
            lblMeasurementSelect.Text = Squid.Languages.Language.Measurement;
            chkCombineMarkers.Content = Goldfish.Languages.Language.CombineSimilarMarkers;

            lblOverlapWarning.Text = Goldfish.Languages.Language.TimeHistoryOverlapWarning;

            mnuMain.Header = Goldfish.Languages.Language.Actions;
            mnuMain.ToolTip = Goldfish.Languages.Language.GroupActions;

            mnuClose.Header = Squid.Languages.Language.Close;

            // The menu offers the opposite of the group's current favourite status, asking the
            // core whether this group is already a favourite.
            if (!core.GetFavourite(group))
            {
                mnuFavourite.Header = Goldfish.Languages.Language.AddToFavourites;
            }
            else
            {
                mnuFavourite.Header = Goldfish.Languages.Language.RemoveFromFavourites;
            }
            mnuRemove.Header = Goldfish.Languages.Language.RemoveGroup;
            mnuShortcut.Header = Goldfish.Languages.Language.CreateDesktopShortcut;
            mnuSaveGroup.Header = Goldfish.Languages.Language.SaveGroup;
            mnuQuickReport.Header = Goldfish.Languages.Language.QuickReport;
            mnuExport.Header = Squid.Languages.Language.Export + "…";
            mnuHelp.Header = Squid.Languages.Language.Help;

            // Favourites, removal and desktop shortcuts act on a stored group. A temporary group
            // gets them disabled and gets the save entry shown instead.
            mnuFavourite.IsEnabled = !group.IsTemporary;
            mnuRemove.IsEnabled = !group.IsTemporary;
            mnuShortcut.IsEnabled = !group.IsTemporary;
            if (group.IsTemporary)
            {
                mnuSaveGroup.Visibility = Visibility.Visible;
            }
            else
            {
                mnuSaveGroup.Visibility = Visibility.Collapsed;
            }

            mnuOpenMeasurement.Header = Goldfish.Languages.Language.OpenMeasurement;
            mnuGridExportmtp.Header = Squid.Languages.Language.Export + "…";
            mnuRemoveFromGroup.Header = Goldfish.Languages.Language.RemoveFromGroup;
            mnuGridExport.Header = Goldfish.Languages.Language.ExportTable + "…";
            mnuGridDelete.Header = Goldfish.Languages.Language.DeleteMeasurementMenu;

            // Context menu icons are created at 16 pixels wide from paths given by ImageManager,
            // in the same way as the tab images above.
            mnuOpenMeasurement.Icon = new Image { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("open_measurement"))) };
            mnuRemoveFromGroup.Icon = new Image { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("remove"))) };
            mnuGridDelete.Icon = new Image { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("delete"))) };

            mnuExportGraph.Header = Goldfish.Languages.Language.ExportGraph + "…";
            mnuDetailExport.Header = Goldfish.Languages.Language.ExportTable + "…";
            mnuMapExport.Header = Goldfish.Languages.Language.ExportMap;

            btnQuickReport.Content = Goldfish.Languages.Language.QuickReport;

            lblLexUnit.Content = Squid.Languages.Language.dB;
            btnClear.Content = Goldfish.Languages.Language.Clear;
            chkUseAssumedLevel.Content = Goldfish.Languages.Language.UseDefenders;

            // Index 0 is daily and index 1 is weekly. Code reading SelectedIndex depends on this
            // order.
            cmbExpoType.Items.Add(Squid.Languages.Language.Daily);
            cmbExpoType.Items.Add(Goldfish.Languages.Language.Weekly);

            // The period choices, in index order, are 8, 10, 12 and 16 hours. Each is formatted
            // through the localised "X hours" pattern.
            cmbPeriod.Items.Add(String.Format(Goldfish.Languages.Language.XHours, 8));
            cmbPeriod.Items.Add(String.Format(Goldfish.Languages.Language.XHours, 10));
            cmbPeriod.Items.Add(String.Format(Goldfish.Languages.Language.XHours, 12));
            cmbPeriod.Items.Add(String.Format(Goldfish.Languages.Language.XHours, 16));

            // The exposure grid headers are set by column position. Column 1 gets no header text
            // here, and a reordering of columns in the XAML would put these captions on the wrong
            // columns.
            lstExposure.Columns[0].Header = Squid.Languages.Language.Name;
            txtDurationBar.Text = Goldfish.Languages.Language.DoubleClickToChange;
            lstExposure.Columns[2].Header = Squid.Languages.Language.Duration;
            lstExposure.Columns[3].Header = Goldfish.Languages.Language.Exposure;
            lstExposure.Columns[4].Header = Goldfish.Languages.Language.FractionalExposure;
            lstExposure.Columns[5].Header = Goldfish.Languages.Language.Defender;

            Resources.Add("DragToAdd", Goldfish.Languages.Language.DragMeasurementsHereToAdd);
            Resources.Add("MarkerExcluded", Goldfish.Languages.Language.MarkerExcluded);

            // The measurement grid headers are set by position from 0 to 7. Column 1 is Duration,
            // which the aggregate footer below also relies on.
            lstMeasurements.Columns[0].Header = Squid.Languages.Language.Time;
            lstMeasurements.Columns[1].Header = Squid.Languages.Language.Duration;
            lstMeasurements.Columns[2].Header = Squid.Languages.Language.Name;
            lstMeasurements.Columns[3].Header = Squid.Languages.Language.Instrument;
            lstMeasurements.Columns[4].Header = Goldfish.Languages.Language.Place;
            lstMeasurements.Columns[5].Header = Goldfish.Languages.Language.Person;
            lstMeasurements.Columns[6].Header = Squid.Languages.Language.Notes;
            lstMeasurements.Columns[7].Header = Goldfish.Languages.Language.Snippet;

            // In the comparison graph, marker tooltips leave out the time.
            graphCompare.RemoveTimeFromMarkerTooltip = true;

            lblCompareType.Content = Goldfish.Languages.Language.ComparisonType;
            radCompareAll.Content = Goldfish.Languages.Language.CompareAll;
            lblCompareAll.Text = Goldfish.Languages.Language.CompareAllDescription;
            radCompareTwo.Content = Goldfish.Languages.Language.CompareTwo;
            lblCompareTwo.Text = Goldfish.Languages.Language.CompareTwoDescription;
            lblCompareLegend.Content = Goldfish.Languages.Language.Legend;
            lblLeftMeas.Content = Goldfish.Languages.Language.LeftHand;
            lblRightMeas.Content = Goldfish.Languages.Language.RightHand;
            chkAllValues.Content = Goldfish.Languages.Language.ShowAllValues;
            radGraphTH.Content = Squid.Languages.Language.TimeHistory;
            lblTHType.Content = Goldfish.Languages.Language.DataType;
            lblSpectrumType.Content = Squid.Languages.Language.Type;
            radGraphSpectrum.Content = Goldfish.Languages.Language.Frequency;
            lblTHTypeDescription.Text = Goldfish.Languages.Language.CompareTHSelection;
            lblSpectrumTypeDescription.Text = Goldfish.Languages.Language.CompareSpectrumSelection;

            lblGraphType.Content = Squid.Languages.Language.Graph;
            graphSummary.VerticalAxis.Title = Squid.Languages.Language.Level_dB;
            txtSummaryGraphNoData.Text = Goldfish.Languages.Language.GraphNotEnoughData;

            mnuCompareExport.Header = Goldfish.Languages.Language.ExportTable + "…";

            chartSpectrumComp.XAxisTitle = Goldfish.Languages.Language.Frequency_Hz;
            chartSpectrumComp.YAxisTitle = Squid.Languages.Language.Level_dB;
            chartSpectrumComp.NoDataText = Goldfish.Languages.Language.GraphNotEnoughData;

            // The spectrum comparison chart gets its own context menu with a single export item,
            // handled by mnuExportChart_Click.
            chartSpectrumComp.ContextMenu = new ContextMenu();
            MenuItem mnuExportChart = new MenuItem { Header = Goldfish.Languages.Language.ExportGraph + "…" };
            mnuExportChart.Click += mnuExportChart_Click;

            chartSpectrumComp.ContextMenu.Items.Add(mnuExportChart);

            radCompareLegend.Items = new Telerik.Windows.Controls.Legend.LegendItemCollection();

            // These collection instances are bound to the summary series provider and the spectrum
            // chart exactly once. Later updates must change their contents in place; a new
            // collection assigned to the field would not reach the charts.
            summaryGraphData = new ObservableCollection<DateValueSeriesItem>();
            comparisonData = new ObservableCollection<NameValueTypeSeriesItem>();

            seriesProviderSummary.Source = summaryGraphData;
            chartSpectrumComp.Data = comparisonData;

            // Sums the Duration field of every row, or of every group when the grid is grouped,
            // and captions the result as the total duration.
            AggregateFunctionCollection aggregateFunctions = lstMeasurements.Columns[1].AggregateFunctions;
            aggregateFunctions.Add(new TimeSpanSumFunction()
            {
                SourceField = "Duration",
                Caption = Goldfish.Languages.Language.TotalDuration
            });

            // The footer is a results list whose items use the GridFooterItemTemplate resource. It
            // is centred vertically in the column footer.
            AggregateResultsList resultsList = new AggregateResultsList()
            {
                VerticalAlignment = VerticalAlignment.Center,
                ItemTemplate = (DataTemplate)Resources["GridFooterItemTemplate"]
            };

            // A Binding with no path makes the list's ItemsSource the footer's DataContext itself,
            // which the grid fills with the aggregate results.
            resultsList.SetBinding(ItemsControl.ItemsSourceProperty, new Binding());

            lstMeasurements.Columns[1].Footer = resultsList;
            lstMeasurements.Columns[1].GroupFooterTemplate = (DataTemplate)Resources["GridFooterTemplate"];

            // The time history view selector has two entries: index 0 is the graph and index 1 is
            // the markers list. Index 0 is chosen when nothing is selected yet.
            TextBox t2 = new TextBox() { Text = Squid.Languages.Language.Graph, ToolTip = Goldfish.Languages.Language.THTabTimeHistoryTooltip };
            lstTimeHistoryView.Items.Add(t2);
            t2 = new TextBox() { Text = Goldfish.Languages.Language.Markers, ToolTip = Goldfish.Languages.Language.THTabMarkerTooltip };
            lstTimeHistoryView.Items.Add(t2);
            if (lstTimeHistoryView.SelectedIndex == -1)
            {
                lstTimeHistoryView.SelectedIndex = 0;
            }
            lblTimeHistoryView.Text = Squid.Languages.Language.Graph;
            // Registered with handledEventsToo set to true, because the list marks its mouse-up
            // events as handled. The check requires Handled to be true and the left button to have
            // been released, so totals refresh only after a left click that the list itself
            // consumed.
            lstMarkers.AddHandler(MouseUpEvent, new MouseButtonEventHandler((sender,args)=> {
                if (args.ButtonState == MouseButtonState.Released && args.ChangedButton == MouseButton.Left && args.Handled==true)
                {
                    ShowMarkersListTotals();
                }
            }), true);
            // Fills summaryViews, which the default-view search below reads. The subscription
            // after it keeps the list in step with views the main window adds later.
            BuildSummaryList();
            mainWindow.GroupSummaryViews.CollectionChanged += GroupSummaryViews_CollectionChanged;

            // Walks the filtered and sorted views and keeps the last one with Order below 100. For
            // example, with orders 10, 50 and 120, the view with order 50 becomes the default.
            GroupSummaryViewInfo def = null;
            foreach (GroupSummaryViewInfo view in summaryViews)
            {
                if (view.Order < 100)
                {
                    def = view;
                }
            }

            CurrentSummary = def;
            // DefaultSummary must not be null when the next line reads its Name. This requires the
            // filtered list to contain at least one view with Order below 100.
            DefaultSummary = def;

            // The saved choice is stored under "Summary-" plus the default view's name. It
            // replaces CurrentSummary only if a view with that exact name is still in the list. If
            // none matches, the default stays; if several match, the last one wins.
            if (formState.State.ContainsKey("Summary-" + DefaultSummary.Name))
            {
                foreach (GroupSummaryViewInfo v in summaryViews)
                {
                    if (v.Name == formState.State["Summary-" + DefaultSummary.Name])
                    {
                        CurrentSummary = v;
                    }
                }
            }

            // The same notes tooltip text is also placed in the resources under NotesTooltip for
            // use by XAML.
            txtNotes.ToolTip = Goldfish.Languages.Language.AdditionalNotesHere;
            Resources.Add("NotesTooltip", Goldfish.Languages.Language.AdditionalNotesHere);

            // Load the group details from the database
            group.LoadDetails(core.MainDatabaseReadOnly, measurements);

            mnuQuickReport.Icon = new Image { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("quickreport"))) };
            mnuFavourite.Icon = new Image { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("favourites"))) };
            mnuRemove.Icon = new Image { Width = 16, Source = new BitmapImage(new Uri(ImageManager.GetPath("remove"))) };

            // These flags and dictionaries start empty. The scan below sets them, and they then
            // decide which tabs survive.
            hasTimeHistory = false;

            HasOctave = false;
            HasThirdOctave = false;
            availableTimeHistory = new Dictionary<GoldfishMeasurement, IList<string>>();
            availableOctaveTimeHistory = new Dictionary<GoldfishMeasurement, IList<string>>();
            // Above 100 measurements, a single group-wide query fetches the available time history
            // for all of them at once. Otherwise each measurement is queried on its own.
            if (measurements.Count() > 100)
            {
                // The result is keyed by measurement Id and holds name/value pairs. Only the names
                // are used, and the two out values are discarded.
                IDictionary<int, IList<Tuple<string, double>>> available = core.GetAvailbleTimeHistoryViaGroup(group.Id, out _, out _);
                foreach (GoldfishMeasurement meas in measurements)
                {
                    if (available.ContainsKey(meas.Id))
                    {
                        // Names containing "octave" go to the octave time history. All other names
                        // count as plain time history, so each name lands in exactly one of the
                        // two arrays.
                        string[] available_time_history = (from x in available[meas.Id] where !x.Item1.Contains("octave") select x.Item1).ToArray();
                        string[] available_octave_time_history = (from x in available[meas.Id] where x.Item1.Contains("octave") select x.Item1).ToArray();


                        // A measurement is added to a dictionary only when it has at least one
                        // name of that kind, so an entry is never an empty list.
                        if (available_time_history.Length > 0)
                        {
                            hasTimeHistory = true;
                            availableTimeHistory.Add(meas, available_time_history);
                        }

                        if (available_octave_time_history.Length > 0)
                        {
                            availableOctaveTimeHistory.Add(meas, available_octave_time_history);
                        }

                        // Only measurements flagged as SlmFrequency or Nrt are scanned for
                        // frequency-band keys in their Detail.
                        if (meas.Type.HasFlag(GoldfishMeasurementType.SlmFrequency) || meas.Type.HasFlag(GoldfishMeasurementType.Nrt))
                        {
                            // Once HasFilters reports true, the detail scan is skipped for the
                            // remaining measurements.
                            if (!HasFilters)
                            {
                                foreach (KeyValuePair<string, AcousticValue> item in meas.Detail)
                                {
                                    // A key containing "Hz3" marks third-octave data. Such a key
                                    // also contains "Hz", which is why the octave test excludes
                                    // "Hz3" keys.
                                    if (!HasThirdOctave && item.Key.Contains("Hz3"))
                                    {
                                        HasThirdOctave = true;
                                    }
                                    if (!HasOctave && item.Key.Contains("Hz") && !item.Key.Contains("Hz3"))
                                    {
                                        HasOctave = true;
                                    }
                                    // When both kinds have been found, the rest of this
                                    // measurement's keys cannot change anything, so the loop
                                    // stops.
                                    if (HasOctave && HasThirdOctave)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // This path asks the core separately for plain and octave time history for each
                // measurement, and either answer may be null.
                foreach (GoldfishMeasurement meas in measurements)
                {
                    // Both calls write the same out variable, and its value is not used
                    // afterwards.
                    double res;
                    IList<string> available_time_history = core.GetAvailableTimeHistory(meas, out res);
                    IList<string> available_octave_time_history = core.GetAvailableOctaveTimeHistory(meas, out res);
                    // A null or empty answer leaves the measurement out of the dictionary and does
                    // not set hasTimeHistory.
                    if (available_time_history != null && available_time_history.Count > 0)
                    {
                        hasTimeHistory = true;
                        availableTimeHistory.Add(meas, available_time_history);
                    }
                    if (available_octave_time_history != null && available_octave_time_history.Count > 0)
                    {
                        availableOctaveTimeHistory.Add(meas, available_octave_time_history);
                    }

                    // Same frequency-band detection as in the group-wide branch: "Hz3" keys mean
                    // third octave, other "Hz" keys mean octave, and the scan stops early once
                    // both are found.
                    if (meas.Type.HasFlag(GoldfishMeasurementType.SlmFrequency) || meas.Type.HasFlag(GoldfishMeasurementType.Nrt))
                    {
                        if (!HasFilters)
                        {
                            foreach (KeyValuePair<string, AcousticValue> item in meas.Detail)
                            {
                                if (!HasThirdOctave && item.Key.Contains("Hz3"))
                                {
                                    HasThirdOctave = true;
                                }
                                if (!HasOctave && item.Key.Contains("Hz") && !item.Key.Contains("Hz3"))
                                {
                                    HasOctave = true;
                                }
                                if (HasOctave && HasThirdOctave)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Without any time history in the group, both the periodic calculation tab and the
            // time history tab are removed.
            if(!hasTimeHistory)
            {
                tabGroup.Items.Remove(tabPeriodCalc);
                tabGroup.Items.Remove(tabTimeHistory);
            }

            // The hearing defenders tab stays only when some measurement has octave band data.
            if (!HasOctave)
            {
                tabGroup.Items.Remove(tabHearingDefenders);
            }

            // The analysis modules that ask for this group add their tab, as for a measurement.
            foreach (IAnalysisModuleTab module in analysisTabModules)
            {
                // A module decides from the measurements and the octave flags whether it applies.
                // Its tab is appended after the built-in tabs, with the header and content the
                // module supplies.
                if (module.AddTabToGroup(this.measurements, HasOctave, HasThirdOctave))
                {
                    tabGroup.Items.Add(new TabItem { Header = module.TabText, Content = module.GetTabContent(group, this.measurements) });
                }
            }

            // The map tab needs at least one measurement with a Position. The search stops at the
            // first one found.
            hasPositions = false;
            foreach(GoldfishMeasurement meas in measurements)
            {
                if(meas.Position != null)
                {
                    hasPositions = true;
                    break;
                }
            }

            if(!hasPositions)
            {
                tabGroup.Items.Remove(tabMap);
            }

            // The accuracy warning starts at zero height. The markers list gets a 25-pixel bottom
            // margin.
            LnAccuracy.Height = 0;
            lstMarkers.Margin = new Thickness(0, 0, 0, 25);
            LnAccuracy.Text = Goldfish.Languages.Language.LnAccuracyWarning;
            LnAccuracy.Text = Goldfish.Languages.Language.LnAccuracyWarningDescription;

            tabGroup.Items.Remove(tabHearingDefenders);
            tabGroup.Items.Remove(tabPeriodCalc);
            tabGroup.Items.Remove(tabComparison);
            tabGroup.Items.Remove(tabMap);

            mnuFavourite.Visibility = Visibility.Collapsed;
            mnuShortcut.Visibility = Visibility.Collapsed;
            mnuHelp.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the generic summary list used for both the main menu and the different view list
        /// </summary>
        private void BuildSummaryList()
        {
            // Rebuilds the list from scratch on each call. The result replaces ItemsSource, so the
            // view list always shows the latest filtering.
            summaryViews = new List<GroupSummaryViewInfo>();

            // Gathers each distinct instrument family in the group once. Lookups go through the
            // core's dictionary of all instruments.
            List<string> instrumentFamilies = new List<string>();
            foreach (GoldfishMeasurement measurement in measurements)
            {
                string family = measurement.GetInstrumentFamily(core.AllInstrumentsDict);
                if (!instrumentFamilies.Contains(family))
                {
                    instrumentFamilies.Add(family);
                }
            }

            // A view is kept when its InstrumentFamily contains any of the group's families. Views
            // for instrument families absent from the group are left out.
            foreach (GroupSummaryViewInfo item in mainWindow.GroupSummaryViews)
            {
                if (instrumentFamilies.Any(x => item.InstrumentFamily.Contains(x)))
                {
                    summaryViews.Add(item);
                }
            }

            // Sorts with the view type's own comparison. The default-view search in the
            // constructor depends on this order, since it keeps the last match.
            summaryViews.Sort();

            lstSummaryView.ItemsSource = summaryViews;
        }

        /// <summary>
        /// Handles the CollectionChanged event of the GroupSummaryViews collection, updating the summary list when the collection is modified.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data containing details about the collection change.</param>
        void GroupSummaryViews_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only additions rebuild the list. Removed, replaced or reset views stay in this
            // control's list until an addition triggers a rebuild.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                BuildSummaryList();
            }
        }
    }
}
