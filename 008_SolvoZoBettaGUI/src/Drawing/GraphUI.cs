/*
 * Hosts a `Graph` inside a WPF control: renders the graph's bitmap into an image and turns mouse
 * input and context-menu commands into zooming, panning, range selection, marker edits and hover
 * tooltips. Most public properties pass straight through to `graph`, and the `Pan` and `Zoom`
 * setters redraw at once. `Draw` copies the control's size into the graph, renders, and raises
 * `ZoomPanChanged` only when the visible range differs from the previous draw. The mouse handlers
 * share `lastMousePosition`, `selectionAnchor`, `movingMarker` and `mousePan`. A one-shot timer,
 * rearmed by each mouse move, builds the tooltip once the cursor rests. Marker additions and
 * removals reach the owner through `MarkerCreated` and `MarkerRemoved`, and menu items are shown
 * according to the modes and to which of those events have subscribers when the control loads.
 */
#region Using directives

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;

using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Dialogs;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;

using SolvoZo.Goldfish.Report;

using SolvoZo.Squid.Languages;
using Lang = SolvoZo.Squid.Languages.Language;

using FormsPoint = System.Drawing.Point;
using FormsMessageBox = System.Windows.Forms.MessageBox;
using SolvoZo.GUILibrary.Resources;

#endregion

namespace SolvoZo.Betta.GUI.Drawing {
/// <summary>
/// Interaction logic for GraphUI.xaml
/// </summary>
public partial class GraphUI : UserControl, IDisposable {

	public delegate void MarkerCreatedEventHandler(Marker marker);

	public delegate void MarkerRemovedEventHandler(IList<Marker> selectedMarkers);

	public delegate void TickDelegate(object state);

	public delegate void PanEventHandler(bool panning);

	/// <summary>
	/// Seconds either side of the time under the cursor within which a marker's start counts as
	/// hit; it is always applied through `AddSeconds`.
	/// </summary>
	public const int MARKER_DETECT_TOLERANCE = 3;
	internal Graph graph;
	/// <summary>
	/// Set only at the end of `UserControl_Loaded`; until then the `PlayMarker` setter stores the
	/// value without moving the view or the play line.
	/// </summary>
	bool loaded;
	/// <summary>
	/// Updated on every mouse move and mouse up; the middle-button pan measures its delta from
	/// here, and `contextMenu_Opened` copies it.
	/// </summary>
	Point lastMousePosition;
	/// <summary>
	/// Snapshot taken when the context menu opens, so menu commands act where the menu was opened
	/// rather than where the mouse sits when an item is clicked.
	/// </summary>
	Point contextMenuMousePosition;
	bool mousePan;
	ToolTip tip;
	/// <summary>
	/// One-shot timer that produces the hover tooltip; it is created stopped and armed for 500 ms
	/// by mouse movement.
	/// </summary>
	Timer tmrMessage;
	DateTime playMarker;
	/// <summary>
	/// Marker being dragged in the marker strip; it is edited in place while the left button is
	/// held.
	/// </summary>
	Marker movingMarker;
	/// <summary>
	/// Copy of the dragged marker as it was at mouse down, reported as removed when the drag ends.
	/// </summary>
	Marker movingMarkerOriginal;
	/// <summary>
	/// Control-space x where the current left-drag selection began, clamped to the graph area; the
	/// selection grows left or right from it.
	/// </summary>
	double selectionAnchor;

	#region Public Properties

	public bool RemoveTimeFromMarkerTooltip {
		get;
		set;
	}

	public bool AdvancedMode { get; set; }
	public bool SimpleMode { get; set; }
	public bool NoiseToolsMode { get; set; }
	public bool NoiseHubMode { get; set; }
	public Dictionary<string,TimeHistorySeries> ExtraRecalculationData {	get; set; }
	public bool AllowDataExport { get; set; }
	public string Title { get; set; }

	public List<Marker> Markers { get { return graph.Markers; } set { graph.Markers = value; } }

	public ObservableCollection<SeriesBase> Series { get { return graph.Series; } }

	public List<Annotation> Annotations { get { return graph.Annotations; } set { graph.Annotations = value; } }

	public DateTime DataStartTime { get { return graph.DataStartTime; } }

	public DateTime DataEndTime { get { return graph.DataEndTime; } }

	/// <summary>
	/// Setting this redraws at once; `SetupScrollBar` uses it directly as the scroll bar value.
	/// </summary>
	public double Pan {
		get { return graph.Pan; }
		set {
			graph.Pan = value;
			Draw();
		}
	}

	public double Zoom {
		get { return graph.Zoom; }
		set {
			graph.Zoom = value;
			Draw();
		}
	}

	public double MaxZoom { get { return graph.MaxZoom; } }

	public DateTime ViewStartTime { get { return graph.ViewStartTime; } }

	public DateTime ViewEndTime { get { return graph.ViewEndTime; } }

	public AudioSnippet SelectedSnippet { get; set; }

	/// <summary>
	/// Outside a middle-button pan, a play marker that `CheckPlayMarkerOutsideView` reports as out
	/// of view recentres the graph. `Draw` is run through the dispatcher so it executes on the
	/// control's own thread, and the play line is then repositioned for the current view.
	/// </summary>
	public DateTime PlayMarker {
		get { return playMarker; }
		set {
			playMarker = value;
			if(loaded) {
				if(!mousePan && SnippetGraphUI.CheckPlayMarkerOutsideView(playMarker, graph, SelectedSnippet)) {
					graph.Centre(playMarker);
					Dispatcher.Invoke(new Action(Draw));
				}
				SnippetGraphUI.RefreshPlayMarker(playMarker, play, graph);
			}
		}
	}

	public bool ShowEventMarkers { get { return graph.ShowEventMarkers; } set { graph.ShowEventMarkers = value; } }

	public bool ShowUserMarkers { get { return graph.ShowUserMarkers; } set { graph.ShowUserMarkers = value; } }

	public bool ShowFlightMarkers { get { return graph.ShowFlightMarkers; } set { graph.ShowFlightMarkers = value; } }

	public bool ShowTriggerMarkers { get { return graph.ShowTriggerMarkers; } set { graph.ShowTriggerMarkers = value; } }

	public bool ShowAudioMarkers { get { return graph.ShowAudioMarkers; } set { graph.ShowAudioMarkers = value; } }

	public bool ShowLegend { get { return graph.ShowLegend; } set { graph.ShowLegend = value; } }

	public bool ShowElapsedTime { get { return graph.ShowElapsedTime; } set { graph.ShowElapsedTime = value; } }

	public IComparer<string> SeriesComparer { get { return graph.SeriesComparer; } set { graph.SeriesComparer = value; } }

	public IEnumerable<SeriesBase> SortedSeries { get { return graph.SortedSeries; } }

	public int GraphAreaLeft { get { return graph.GraphAreaLeft; } }

	public bool LinkCloseBlocks { set { graph.LinkCloseBlocks = value; } }

	public bool IsApproximating { get { return graph.IsApproximating; } }

	#endregion

	#region Events

	public event EventHandler ZoomPanChanged;

	/// <summary>
	/// View range at the last completed `Draw`. Both start as the default `DateTime`, so the first
	/// draw of real data raises `ZoomPanChanged`.
	/// </summary>
	DateTime prevStart;
	DateTime prevEnd;

	/// <summary>
	/// Fires only when the start or end differs from the last draw, so a redraw after a resize with
	/// an unchanged range stays silent.
	/// </summary>
	void InvokeZoomPanChanged() {
		if(prevStart != graph.ViewStartTime || prevEnd != graph.ViewEndTime) {
			if(ZoomPanChanged != null) {
				ZoomPanChanged(this, EventArgs.Empty);
			}
		}
	}

	public event MarkerCreatedEventHandler MarkerCreated;
	void InvokeMarkerCreated(Marker marker) {
		if(MarkerCreated != null) {
			MarkerCreated(marker);
		}
	}

	public event MarkerRemovedEventHandler MarkerRemoved;
	void InvokeMarkerRemoved(IList<Marker> selectedMarkers) {
		if(MarkerRemoved != null) {
			MarkerRemoved(selectedMarkers);
		}
	}

	public event EventHandler GotoClicked;
	void InvokeGotoClicked() {
		if(GotoClicked != null) {
			GotoClicked(this, EventArgs.Empty);
		}
	}

	public event GenerateReportEventHandler GenerateReport;
	public delegate void GenerateReportEventHandler(DateTime start, DateTime end);
	void InvokeGenerateReport(DateTime start, DateTime end) {
		if(GenerateReport != null) {
			GenerateReport(start, end);
		}
	}

	public event CreateEventEventHandler CreateEvent;
	public delegate void CreateEventEventHandler(DateTime start, DateTime end);
	void InvokeCreateEvent(DateTime start, DateTime end) {
		if(CreateEvent != null) {
			CreateEvent(start, end);
		}
	}


	public event GotoFrequencyClickedHandler GotoFrequencyClicked;
	public delegate void GotoFrequencyClickedHandler();
	void InvokeGotoFreqencyClicked() {
		if(GotoFrequencyClicked != null) {
			GotoFrequencyClicked();
		}
	}

	public event PanEventHandler PanEvent;

	public event EventHandler ExportClicked;

	#endregion

	#region Methods

	/// <summary>
	/// `graph` is created before anything else, since almost every member reads it.
	/// </summary>
	public GraphUI() {
		InitializeComponent();
		graph = new Graph();
		playMarker = new DateTime();

		ExtraRecalculationData = new Dictionary<string, TimeHistorySeries>();
		graph.ShowMarkerTops = true;
		RemoveTimeFromMarkerTooltip = false;

		tip = new ToolTip();
		tip.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

		// Both due time and period are `Infinite`, so the timer does not run until `Change` arms
		// it.
		tmrMessage = new Timer(new TimerCallback(this.tmrMessage_Tick), null, Timeout.Infinite, Timeout.Infinite);

		AllowDataExport = true;
		// If an icon directory is missing, the exception is swallowed, and the headers and icons
		// after the failing item keep their XAML values.
		try {
			menuZoom.Header = Lang.Zoom;
			menuZoom.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("zoom"))),
			};
			this.menuMark.Header = Lang.Mark;
			this.menuMark.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("mark"))),
			};
			this.menuCreateEvent.Header = Lang.CreateEvent;
			this.menuZoomPrevious.Header = Lang.ZoomPrevious;
			menuZoomAll.Header = Lang.ZoomAll;
			menuZoomAll.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("zoomall")))
			};
			this.menuCentre.Header = Lang.Centre;
			this.menuGoto.Header = Lang.GotoTime;
			this.submenuZoom.Header = Lang.Zoom;
			this.menuZoom1Minute.Header = Lang.Minute;
			this.menuZoomMinute.Header = Lang._10Minutes;
			this.menuZoomHour.Header = Lang.Hour;
			this.menuZoomDay.Header = Lang.Day;
			this.menuZoomWeek.Header = Lang.Week;
			this.menuZoomFull.Header = Lang.All;
			this.menuMarkPeriod.Header = Lang.Mark;
			this.menuMarkPeriod.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("mark")))
			};
			this.menuRemove.Header = Lang.RemoveMarker;
			this.menuRemove.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("remove_mark")))
			};
			this.menuMarkList.Header = Lang.MarkersList;
			this.mnuViewSettings.Header = Lang.ViewSettings + "…";
			this.menuAnnotations.Header = Lang.Annotations + "…";
			this.menuGotoOctave.Header = Lang.GotoFreqView;
			this.menuSave.Header = Lang.SaveImage;
			this.menuSave.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("saveimagetofile")))
			};
			this.menuExport.Header = Lang.ExportToCSV;
			this.menuExport.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("savetocsv")))
			};
			this.menuReport.Header = Lang.GenerateReport;
			this.menuReport.Icon = new Image(){
				Width = 16,
				Source = new BitmapImage(new Uri(ImageManager.GetPath("report")))
			};
		} catch (DirectoryNotFoundException) {
		}
	}

	/// <summary>
	/// Resets the data, the mouse position and the play marker but does not redraw; call `Draw` to
	/// show the empty graph.
	/// </summary>
	public void Clear() {
		graph.Clear();
		lastMousePosition = new Point(0,0);
		playMarker = new DateTime();
	}


	/// <summary>
	/// The selection rectangle is hidden on every redraw because its pixel position no longer
	/// matches the same times once the view changes.
	/// </summary>
	public void Draw() {
		selection.Visibility = Visibility.Hidden;
		// Before layout the control has no size; rendering is skipped, and so are the event and
		// the update of `prevStart`/`prevEnd`.
		if(ActualWidth == 0 || ActualHeight == 0) {
			return;
		}
		graph.Width = (int)ActualWidth;
		graph.Height = (int)ActualHeight;
		imgGraph.Source = graph.DrawBitmapSource();
		InvokeZoomPanChanged();
		prevStart = graph.ViewStartTime;
		prevEnd = graph.ViewEndTime;
	}

	/// <summary>
	/// Each view-changing wrapper redraws first and then repositions the play line, whose pixel
	/// position depends on the new view.
	/// </summary>
	public void Centre(DateTime time) {
		graph.Centre(time);
		Draw();
		SnippetGraphUI.RefreshPlayMarker(playMarker, play, graph);
	}

	public void ZoomAndCentre(double zoom, DateTime time) {
		graph.ZoomAndCentre(zoom, time);
		Draw();
		SnippetGraphUI.RefreshPlayMarker(playMarker, play, graph);
	}

	public void ZoomPoint(double zoom, DateTime time) {
		graph.ZoomPoint(zoom, time);
		Draw();
		SnippetGraphUI.RefreshPlayMarker(playMarker, play, graph);
	}

	public void Shift(DateTime start, DateTime end, bool space) {
		graph.Shift(start, end, space);
		Draw();
		SnippetGraphUI.RefreshPlayMarker(playMarker, play, graph);
	}

	/// <summary>
	/// Switches the level axis to fixed limits; nothing is redrawn, so the change shows on the next
	/// `Draw`.
	/// </summary>
	public void OverrideAxis(float min, float max) {
		graph.AxisScaling = Graph.AxisScalingMode.Override;
		graph.MinimumLevel = min;
		graph.MaximumLevel = max;
	}

	public System.Drawing.Color GetNextPalletteColour() {
		return graph.GetNextPalletteColour();
	}

	public void AddSeries(string label, DateTime start, IList<float> data, double storageRate) {
		graph.AddSeries(label, start, data, storageRate);
	}

	public void InvokePan() {
		if (PanEvent != null) {
			PanEvent(mousePan);
		}
	}

	/// <summary>
	/// Maps the view onto a scroll bar in `graph`'s `ViewWidth`/`Pan` units. For example, data
	/// spanning 3600 with `ViewWidth` 600 gives `Maximum` 3000, `ViewportSize` and `LargeChange`
	/// 600, and a thumb covering a sixth of the track.
	/// </summary>
	public static void SetupScrollBar(System.Windows.Controls.Primitives.ScrollBar scrollBar, Graph graph) {
		scrollBar.Maximum = graph.DataEndTime.Subtract(graph.DataStartTime).TotalSeconds - graph.ViewWidth;
		scrollBar.LargeChange = graph.ViewWidth;
		scrollBar.SmallChange = graph.XAxisInterval;
		scrollBar.ViewportSize = graph.ViewWidth;
		scrollBar.Value = graph.Pan;
	}

	public void SetupScrollBar(System.Windows.Controls.Primitives.ScrollBar scrollbar) {
		SetupScrollBar(scrollbar, graph);
	}

	#endregion

	#region Event Handlers

	/// <summary>
	/// Every optional item is hidden first and then shown according to the modes. Items whose event
	/// has no subscriber are hidden again, so handlers must be attached before the control loads.
	/// </summary>
	void UserControl_Loaded(object sender, RoutedEventArgs e) {
		//disable menu options according to defaults
		menuMark.Visibility = Visibility.Hidden;
		menuCreateEvent.Visibility = Visibility.Hidden;
		menuZoomDay.Visibility = Visibility.Hidden;
		menuZoomWeek.Visibility = Visibility.Hidden;
		separatorMark.Visibility = Visibility.Hidden;
		menuMarkPeriod.Visibility = Visibility.Hidden;
		menuRemove.Visibility = Visibility.Hidden;
		menuMarkList.Visibility = Visibility.Hidden;
		menuAnnotations.Visibility = Visibility.Hidden;
		menuGotoOctave.Visibility = Visibility.Hidden;
		menuExport.Visibility = Visibility.Hidden;
		menuReport.Visibility = Visibility.Hidden;
		mnuViewSettings.Visibility = Visibility.Hidden;

		// `SimpleMode` keeps marker, export, report and view-settings items hidden, whatever the
		// other flags say.
		if (!SimpleMode) {
			menuMark.Visibility = Visibility.Visible;
			separatorMark.Visibility = Visibility.Visible;
			menuMarkPeriod.Visibility = Visibility.Visible;
			menuRemove.Visibility = Visibility.Visible;
			menuMarkList.Visibility = Visibility.Visible;
			
			if (NoiseToolsMode) {
				menuGotoOctave.Visibility = Visibility.Visible;
				menuAnnotations.Visibility = Visibility.Visible;
			}
			if(AllowDataExport) {
				menuExport.Visibility = Visibility.Visible;
			}
			menuReport.Visibility = Visibility.Visible;
			mnuViewSettings.Visibility = Visibility.Visible;
		}
		if (NoiseHubMode) {
			menuZoomDay.Visibility = Visibility.Visible;
			menuZoomWeek.Visibility = Visibility.Visible;
		}
		if(CreateEvent == null) {
			menuCreateEvent.Visibility = Visibility.Hidden;
		}
		if(GenerateReport == null) {
			menuReport.Visibility = Visibility.Hidden;
		}
		if(GotoClicked == null) {
			menuGoto.Visibility = Visibility.Hidden;
		}
		// Both the drag-range mark and the point mark raise `MarkerCreated`, so both depend on a
		// subscriber.
		if(MarkerCreated == null) {
			menuMark.Visibility = Visibility.Hidden;
		}
		if(MarkerCreated == null) {
			menuMarkPeriod.Visibility = Visibility.Hidden;
		}
		if(MarkerRemoved == null) {
			menuRemove.Visibility = Visibility.Hidden;
		}
		if(GotoFrequencyClicked == null) {
			menuGotoOctave.Visibility = Visibility.Hidden;
		}

		menuExport.IsEnabled = true;
		menuSave.IsEnabled = true;


		// Marker items stay disabled outside `AdvancedMode`. `contextMenu_Opened` later recomputes
		// `menuRemove` and `menuMarkList` each time the menu opens.
		menuMark.IsEnabled = AdvancedMode;
		menuMarkPeriod.IsEnabled = AdvancedMode;
		menuRemove.IsEnabled = AdvancedMode;
		menuMarkList.IsEnabled = AdvancedMode;

		loaded = true;
	}

	/// <summary>
	/// Closes the tooltip as well, because it could otherwise stay on screen after the control goes
	/// away.
	/// </summary>
	public void Dispose() {
		graph.Dispose();
		tmrMessage.Dispose();
		tip.IsOpen = false;
	}

	/// <summary>
	/// Redraws at the new size. `DataModifiedException` is swallowed, so a resize that hits
	/// changing data skips that frame.
	/// </summary>
	void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
		try {
			Draw();
		} catch (DataModifiedException) {
		}

	}

	/// <summary>
	/// Hides the tooltip and stops the hover timer. `ObjectDisposedException` covers focus loss
	/// after `Dispose` has released the timer.
	/// </summary>
	void UserControl_LostFocus(object sender, RoutedEventArgs e) {
		try {
			tip.IsOpen = false;
			tmrMessage.Change(Timeout.Infinite, Timeout.Infinite);
		} catch (ObjectDisposedException) {

		}
	}


	private void menuGotoOctave_Click(object sender, RoutedEventArgs e) {
		InvokeGotoFreqencyClicked();
	}

	#region Context Menu

	/// <summary>
	/// The marker list is rebuilt on every open. User markers are sorted by start and numbered from
	/// 1, giving titles such as "2 - Label - 14:03:22", with the short date prefixed when the data
	/// spans more than one calendar day.
	/// </summary>
	private void contextMenu_Opened(object sender, RoutedEventArgs e) {
		this.contextMenuMousePosition = lastMousePosition;
		menuMarkList.Items.Clear();
		// The count includes every marker type. A graph holding only non-user markers therefore
		// enables the items with an empty list.
		if(AdvancedMode && this.Markers.Count > 0) {
			this.menuRemove.IsEnabled = true;
			this.menuMarkList.IsEnabled = true;
			List<Marker> markers = new List<Marker>();
			foreach(Marker m in this.Markers) {
				if(m.MarkerType == Marker.Type.UserMarker) {
					markers.Add(m);
				}
			}
			markers.Sort((m1, m2) => m1.Start.CompareTo(m2.Start));
			bool fullDate = this.DataStartTime.Date != this.DataEndTime.Date;
			int i = 0;
			foreach(Marker m in markers) {
				i++;
				Border b = new Border(){ Width = 16, Height = 16, Background = System.Windows.Media.Brushes.White };
				Color col = (Color)m.Colour;
				Border bs = new Border(){ BorderThickness = new Thickness(1) };
				bs.Background = new SolidColorBrush(col);
				bs.BorderBrush = new SolidColorBrush(col + col); //highlights the colour
				b.Child = bs;
				System.Text.StringBuilder title = new System.Text.StringBuilder();
				title.Append(i.ToString());
				title.Append(" - ");
				title.Append(m.Name);
				title.Append(" - ");
				if(fullDate) {
					title.Append(m.Start.ToShortDateString());
					title.Append(" ");
				}
				title.Append(m.Start.ToLongTimeString());
				MenuItem mi = new MenuItem();
				mi.Tag = m;
				mi.Header = title.ToString();
				mi.Click += new RoutedEventHandler(mi_Click);
				mi.Icon = b;
				menuMarkList.Items.Add(mi);
			}
		} else {
			this.menuRemove.IsEnabled = false;
			this.menuMarkList.IsEnabled = false;
		}

		// Export is enabled only when at least one series is a `TimeHistorySeries`.
		bool enableTrendsExport = false;
		foreach (SeriesBase s in Series) {
			if (s is TimeHistorySeries) {
				enableTrendsExport = true;
				break;
			}
		}
		menuExport.IsEnabled = enableTrendsExport;
	}

	/// <summary>
	/// Each list entry carries its marker in `Tag`; clicking it shifts the view to span the marker,
	/// with `space` set to true.
	/// </summary>
	void mi_Click(object sender, RoutedEventArgs e) {
		DateTime start = ((Marker)((MenuItem)sender).Tag).Start;
		DateTime end = ((Marker)((MenuItem)sender).Tag).End;
		graph.Shift(start, end, true);
		Draw();
	}

	/// <summary>
	/// Uses the whole visible range, not the selection.
	/// </summary>
	private void menuCreateEvent_Click(object sender, RoutedEventArgs e) {
		DateTime start = ViewStartTime;
		DateTime end = ViewEndTime;
		CreateEvent(start, end);
	}

	/// <summary>
	/// Like event creation, the report covers the entire visible range.
	/// </summary>
	private void menuReport_Click(object sender, RoutedEventArgs e) {
		DateTime start = ViewStartTime;
		DateTime end = ViewEndTime;
		InvokeGenerateReport(start, end);
	}
	#endregion

	/// <summary>
	/// A subscriber to `ExportClicked` replaces the built-in CSV export. Running out of memory is
	/// reported to the user instead of propagating.
	/// </summary>
	private void menuExport_Click(object sender, RoutedEventArgs e) {
		try {
			if(ExportClicked != null) {
				ExportClicked(this, EventArgs.Empty);
			} else {
				ExportHelper.ExportTimeHistory(graph);
			}
		}catch(OutOfMemoryException) {
			FormsMessageBox.Show(Goldfish.Languages.Language.ExportFailedMeasurementTooLong, Lang.Export, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
		}
	}

	#region Mouse Handling

	/// <summary>
	/// Zooms about the time under the cursor, so that point keeps its place on screen. The new
	/// level comes from `GetNewZoomLevel`, bounded by `MaxZoom` and the data length.
	/// </summary>
	void UserControl_MouseWheel(object sender, MouseWheelEventArgs e) {
		selection.Visibility = Visibility.Hidden;
		tip.IsOpen = false;
		if (e.Delta == 0) {
			return;
		}
		double newZoom = Graph.GetNewZoomLevel(Zoom, MaxZoom, graph.DataLength, e.Delta);
		int posX = (int)e.GetPosition(this).X - graph.GraphAreaLeft;
		DateTime pointTime = graph.PositionToTime(graph.ViewStartTime, posX);
		ZoomPoint(newZoom, pointTime);
	}

	/// <summary>
	/// Three mutually exclusive behaviours apply: dragging a marker, stretching a selection, or
	/// middle-button panning. The marker and selection branches return early, so the hover timer is
	/// not rearmed while they are active.
	/// </summary>
	void UserControl_MouseMove(object sender, MouseEventArgs e) {
		if(e.LeftButton == MouseButtonState.Pressed) {
			if(movingMarker != null) {
				int currentPos = (int)e.GetPosition(this).X - graph.GraphAreaLeft;
				DateTime newStart = graph.PositionToTime(graph.ViewStartTime, currentPos);
				// The duration is read before `Start` changes, so the marker keeps its length
				// while moving.
				double durationSeconds = movingMarker.Duration.TotalSeconds;

				movingMarker.Start = newStart;
				movingMarker.End = newStart.AddSeconds(durationSeconds);
				Draw();
				return;
			} else if(e.GetPosition(this).Y >= graph.GraphAreaTop && selection.Visibility == Visibility.Visible) {
				tmrMessage.Change(Timeout.Infinite, Timeout.Infinite); //stop the timer of the mouse being still
				double adjustedMouseX = e.GetPosition(this).X;
				if(adjustedMouseX < graph.GraphAreaLeft) {
					adjustedMouseX = graph.GraphAreaLeft;
				}
				if(adjustedMouseX > graph.GraphAreaRight) {
					adjustedMouseX = graph.GraphAreaRight;
				}
				// When the mouse is left of the point where the selection started, the width
				// becomes the distance and the left edge moves back from that point by that amount.
				double relativePos = adjustedMouseX - selectionAnchor;
				if(relativePos < 0) {
					selection.Width = Math.Abs(relativePos);
					selection.Margin = new Thickness(selectionAnchor - selection.Width, selection.Margin.Top, 0, 0);
				} else {
					selection.Width = relativePos;
					selection.Margin = new Thickness(selectionAnchor, selection.Margin.Top, 0, 0);
				}
				return;
			}
		} else if(e.MiddleButton == MouseButtonState.Pressed && mousePan) {
			double origXPos = lastMousePosition.X - graph.GraphAreaLeft;
			double newXPos = e.GetPosition(this).X - graph.GraphAreaLeft;
			double origP = origXPos * graph.SamplesPerPixel;
			double newP = newXPos * graph.SamplesPerPixel;
			double p = origP - newP;
			Pan += p;
		}
		// Any movement restarts the 500 ms countdown, so the tooltip appears only once the cursor
		// rests.
		if(lastMousePosition != e.GetPosition(this)) {
			tmrMessage.Change(500, Timeout.Infinite);
		}
		lastMousePosition = e.GetPosition(this);
	}

	/// <summary>
	/// A left press above `GraphAreaTop` can start a marker drag; a press below it starts a new
	/// selection. A middle press starts panning.
	/// </summary>
	void UserControl_MouseDown(object sender, MouseButtonEventArgs e) {
		tip.IsOpen = false;
		switch (e.ChangedButton) {
			case MouseButton.Left:
				selection.Visibility = Visibility.Hidden;
				if (e.GetPosition(this).Y < graph.GraphAreaTop) { //marker area
					// Dragging a marker is reported as a remove followed by a create, so both
					// events need subscribers.
					if(MarkerCreated == null || MarkerRemoved == null) {
						return;
					}
					Point mousePos = e.GetPosition(this);
					int posX = (int)mousePos.X - graph.GraphAreaLeft;
					DateTime markerHit = graph.PositionToTime(graph.ViewStartTime, posX);
					DateTime pressMarkerTimeMin = markerHit.AddSeconds(-MARKER_DETECT_TOLERANCE);
					DateTime pressMarkerTimeMax = graph.PositionToTime(graph.ViewStartTime, posX).AddSeconds(MARKER_DETECT_TOLERANCE);
					// Only user markers whose start lies within ±3 s of the pressed time qualify.
					// A drag begins only when exactly one qualifies; overlapping candidates make
					// the press do nothing.
					int count = 0;
					foreach(Marker m in Markers) {
						if(m.Start >= pressMarkerTimeMin && 
							m.Start <= pressMarkerTimeMax &&
							m.MarkerType == Marker.Type.UserMarker) {
							movingMarker = m;
							count++;
						}
					}
					if(count != 1) {
						movingMarker = null;
					} else {
						movingMarkerOriginal = new Marker(movingMarker.Start, movingMarker.End, movingMarker.Name, movingMarker.Colour, movingMarker.MarkerType);
					}
				} else { //not marker area
					// The press is clamped to the graph area so a selection never starts in the
					// axis margins. It begins with zero width and spans the plot's height.
					double adjustedMouseX = e.GetPosition(this).X;
					if(adjustedMouseX < graph.GraphAreaLeft) { //deal with trying to select off to the left
						adjustedMouseX = graph.GraphAreaLeft;
					}
					if(adjustedMouseX > graph.GraphAreaRight) {  //or the right
						adjustedMouseX = graph.GraphAreaRight;
					}
					selection.Margin = new Thickness(adjustedMouseX, graph.GraphAreaTop + 1, 0, 0);
					selectionAnchor = adjustedMouseX;
					selection.Width = 0;
					selection.Height = graph.GraphAreaHeight - 1;
					selection.Visibility = Visibility.Visible;
				}
				break;
			// Subscribers to `PanEvent` learn that panning began; `PlayMarker` also stops
			// recentring while `mousePan` is set.
			case MouseButton.Middle:
				selection.Visibility = Visibility.Hidden;
				mousePan = true;
				InvokePan();
				Cursor = Cursors.ScrollWE;
				break;
		}
	}

	/// <summary>
	/// For a marker drag, the original is reported removed, the edited instance is taken out of
	/// `Markers`, and a copy is reported created. Re-adding it is left to the `MarkerCreated`
	/// subscriber.
	/// </summary>
	void UserControl_MouseUp(object sender, MouseButtonEventArgs e) {
		lastMousePosition = e.GetPosition(this);
		tip.IsOpen = false;
		switch(e.ChangedButton) {
			case MouseButton.Left:
				if(movingMarker != null) {
					InvokeMarkerRemoved(new Marker[] {movingMarkerOriginal});
					Markers.Remove(movingMarker);
					InvokeMarkerCreated(new Marker(movingMarker));
					movingMarker = null;
					Draw();
				} else if(e.GetPosition(this).Y >= graph.GraphAreaTop) { // GRAPH AREA
					if(e.GetPosition(this).X <= graph.GraphAreaRight) {
						if(e.GetPosition(this).X >= graph.GraphAreaLeft && selection.Visibility == Visibility.Visible) {
							double width = e.GetPosition(this).X - selectionAnchor;
							// A release at exactly the anchor counts as a click and discards the
							// selection.
							if(width == 0) {	//just a click
								selection.Visibility = Visibility.Hidden;
								break;
							} else if(width < 0) { //select in reverse
								selection.Width = Math.Abs(width);
								selection.Margin = new Thickness(selectionAnchor - selection.Width, selection.Margin.Top, 0, 0);
							} else {
								selection.Width = width;
								selection.Margin = new Thickness(selectionAnchor, selection.Margin.Top, 0, 0);
							}
							// The end time uses one pixel more than the width, so the right edge
							// pixel is included.
							DateTime selectionStart = graph.PositionToTime(graph.ViewStartTime, (int)selection.Margin.Left - graph.GraphAreaLeft);
							DateTime selectionEnd = graph.PositionToTime(graph.ViewStartTime, (int)selection.Margin.Left + (int)(selection.Width + 1) - graph.GraphAreaLeft);
							// The summary appears only when both ends fall strictly inside the
							// view and differ. A selection touching the view's edge shows no
							// tooltip.
							if (selectionStart > graph.ViewStartTime && selectionStart < graph.ViewEndTime && selectionEnd > graph.ViewStartTime && selectionEnd < graph.ViewEndTime && selectionStart != selectionEnd) {
								string str = Lang.Time_ + selectionStart.ToShortDateString();
								str += " " + Converter.TimeSpanToString(selectionStart.TimeOfDay, 1.0, true);
								str += " " + Lang.ToTime + " " + selectionEnd.ToShortDateString();
								str += " " + Converter.TimeSpanToString(selectionEnd.TimeOfDay, 1.0, true);
								bool calculated = false;
								List<SeriesBase> graphSeries = new List<SeriesBase>();
								List<AcousticValue> values = new List<AcousticValue>();
								// Each time-history series gets a value recalculated over the
								// selected span. The "dB" text is stripped from labels because the
								// unit is shown separately.
								foreach (SeriesBase s in SortedSeries) {
									if (s is TimeHistorySeries) {
										float? summary = Graph.GetRecalculatedValue((TimeHistorySeries)s, selectionStart, selectionEnd, 0.0F, ref calculated);
										if (summary != null) {
											AcousticValue av = new AcousticValue(s.Label.Replace("dB", "").Trim(), summary.Value, Lang.dB);
											values.Add(av);
											graphSeries.Add(s);
										}
									}
								}
								tip.Content = new GraphToolTip(str, graphSeries, values, null, calculated);
								tip.IsOpen = true;
							}
						}
					}
				}				
				break;
			// Ends panning and notifies subscribers, which also lets `PlayMarker` recentre again.
			case MouseButton.Middle:
				selection.Visibility = Visibility.Hidden;
				mousePan = false;
				InvokePan();
				Cursor = Cursors.Arrow;
				break;
		}
	}
	#endregion
	/// <summary>
	/// The timer calls back on a pool thread. The method re-dispatches itself synchronously to the
	/// control's thread before touching any UI.
	/// </summary>
	void tmrMessage_Tick(object state) {
		if(!CheckAccess()) {
			TickDelegate d = new TickDelegate(tmrMessage_Tick);
			Dispatcher.Invoke(d, state);
			return;
		}
		tip.IsOpen = false;
		// No hover tooltip appears while a selection is shown, while the context menu is open, or
		// after the mouse has left the control.
		if(selection.Visibility == Visibility.Visible || imgGraph.ContextMenu.IsOpen) {
			return;
		}
		if(!IsMouseOver) {
			return;
		}
		Point p = Mouse.GetPosition(this);
		Rect graphArea = new Rect(graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaWidth, graph.GraphAreaHeight); //Main graph
		Rect markerArea = new Rect(graph.GraphAreaLeft, graph.DrawAreaTop, graph.GraphAreaWidth, graph.MarkerTopHeight); //top/markers
		if(graphArea.Contains(p)) {
			int posX = (int)p.X - graph.GraphAreaLeft;
			try {
				DateTime time = graph.PositionToTime(this.ViewStartTime, posX);
				DateTime actualTime = time;

				// get values
				bool calculated = false;
				List<SeriesBase> graphSeries = new List<SeriesBase>();
				List<AcousticValue> values = new List<AcousticValue>();
				bool containsApproximate = false;
				foreach (SeriesBase s in this.SortedSeries) {
					DateTime fastTime;
					bool isApproximate;
					bool approximated;
					// Per series, `approximated` sets flag "R" and may replace the shown time with
					// `fastTime`. `isApproximate` sets "M"; it is checked second, so it wins when
					// both are true.
					float? val = graph.GetApproximateValue(s, time, out fastTime, out isApproximate, out approximated, ref calculated);
					if (val != null) {
						string label = s.Label.Replace("dB", "").Trim();
						string flag = "";
						if (approximated) {
							containsApproximate = true;
							if (fastTime != DateTime.MinValue) {
								actualTime = fastTime;
							}
							flag = "R";
						}
						if (isApproximate) {
							flag = "M";
						}
						AcousticValue av;
						if (flag.Length > 0) {
							av = new AcousticValue(label, val.Value, Lang.dB, flag);
						} else {
							av = new AcousticValue(label, val.Value, Lang.dB);
						}
						values.Add(av);
						graphSeries.Add(s);
					}
				}

				// time
				string timeStr = Lang.Time_ + time.ToShortDateString();
				timeStr += " " + Converter.TimeSpanToString(time.TimeOfDay, 1.0, true);
				// When any value was approximated, the time line reads "time to actual time",
				// naming the instant the value actually came from.
				if (containsApproximate) {
					timeStr += " " + Lang.ToTime + " " + actualTime.ToShortDateString();
					timeStr += " " + Converter.TimeSpanToString(actualTime.TimeOfDay, 1.0, true);
				}

				// markers
				List<MarkerToolTip> markerData = new List<MarkerToolTip>();
				// Markers are tested at five pixels, posX-2 to posX+2. A marker narrower than a
				// pixel, or a zero-length one, still shows when the cursor is within two pixels of
				// it.
				DateTime pressTime = graph.PositionToTime(graph.ViewStartTime, posX);
				DateTime pressTimeMinusOne = graph.PositionToTime(graph.ViewStartTime, posX - 1);
				DateTime pressTimePlusOne = graph.PositionToTime(graph.ViewStartTime, posX + 1);
				DateTime pressTimeMinusTwo = graph.PositionToTime(graph.ViewStartTime, posX - 2);
				DateTime pressTimePlusTwo = graph.PositionToTime(graph.ViewStartTime, posX + 2);
				foreach (Marker m in this.Markers) {
					// Labels and audio recordings are always listed; the other types only while
					// their Show flag is on.
					if (
						m.MarkerType == Marker.Type.Label ||
						m.MarkerType == Marker.Type.AudioRecording ||
						(m.MarkerType == Marker.Type.EventMarker && this.ShowEventMarkers) ||
						(m.MarkerType == Marker.Type.UserMarker && this.ShowUserMarkers) ||
						(m.MarkerType == Marker.Type.Flight && this.ShowFlightMarkers) ||
						(m.MarkerType == Marker.Type.Trigger && this.ShowTriggerMarkers) ||
						(m.MarkerType == Marker.Type.AudioSnippet && this.ShowAudioMarkers)
					) {
						if (
							(m.Start <= pressTime && m.End >= pressTime) ||
							(m.Start <= pressTimeMinusOne && m.End >= pressTimeMinusOne) ||
							(m.Start <= pressTimePlusOne && m.End >= pressTimePlusOne) ||
							(m.Start <= pressTimeMinusTwo && m.End >= pressTimeMinusTwo) ||
							(m.Start <= pressTimePlusTwo && m.End >= pressTimePlusTwo)
						) {
							string ttStr = m.Start.ToString();
							if (m.End != m.Start) {
								ttStr += " " + Lang.ToTime + " " + m.End;
							}
							bool hasSummary;
							bool containsEmpty;
							markerData.Add(new MarkerToolTip(m.Name, m.Description, ttStr, SortedSeries.ToList(), Graph.GetMarkerSummaryValues(m, SortedSeries, graph.DataEmptyValue, out containsEmpty, out hasSummary, ExtraRecalculationData)));
						}
					}

				}
				// The values stay when the time line is blanked by this option.
				if (RemoveTimeFromMarkerTooltip) {
					timeStr = "";
				}

				this.tip.Content = new GraphToolTip(timeStr, graphSeries, values, markerData, containsApproximate);
				this.tip.IsOpen = true;
			} catch (ArgumentOutOfRangeException) {
			} catch (IndexOutOfRangeException) { 
			} catch (NullReferenceException) {
			}
		} else if(markerArea.Contains(p)) {
			int posX = (int)p.X - graph.GraphAreaLeft;
			try {
				DateTime minTHPlus = this.graph.PositionToTime(this.ViewStartTime, posX).AddSeconds(-MARKER_DETECT_TOLERANCE);
				DateTime maxTHPlus = this.graph.PositionToTime(this.ViewStartTime, posX).AddSeconds(MARKER_DETECT_TOLERANCE); //including min/max allowances
				bool containsEmpty = false;
				List<MarkerToolTip> markerData = new List<MarkerToolTip>();
				foreach (Marker m in this.Markers) {
					if (m.MarkerType == Marker.Type.UserMarker && this.ShowUserMarkers) {
						if (m.Start >= minTHPlus && m.Start <= maxTHPlus) {
							string ttStr = m.Start.ToString();
							if(m.End != m.Start) {
								ttStr += " " + Lang.ToTime + " " + m.End;
							}
							bool hasSummary;
							markerData.Add(new MarkerToolTip(m.Name, m.Description, ttStr, SortedSeries.ToList(), Graph.GetMarkerSummaryValues(m, SortedSeries, graph.DataEmptyValue, out containsEmpty, out hasSummary, ExtraRecalculationData)));
						}
					}
				}
				this.tip.Content = new GraphToolTip(null, null, null, markerData, containsEmpty);
				this.tip.IsOpen = true;
			}  catch (ArgumentOutOfRangeException) {
			} catch (IndexOutOfRangeException) {
			} catch (NullReferenceException) {
			}
		}
	}

	/// <summary>
	/// Turns the selection's pixel range into whole-second offsets from the view start, treating
	/// `SamplesPerPixel` as seconds per pixel. For example, left 150, `GraphAreaLeft` 50, width 100
	/// and `SamplesPerPixel` 3 give the range from 300 s to 600 s.
	/// </summary>
	private void menuZoom_Click(object sender, RoutedEventArgs e) {
		int positionX = (int)selection.Margin.Left - graph.GraphAreaLeft;
		int positionD = positionX + (int)selection.Width;
		int fromPoint = (int)(positionX * graph.SamplesPerPixel);
		int toPoint = (int)(positionD * graph.SamplesPerPixel);
		DateTime zoomStart = this.ViewStartTime.AddSeconds(fromPoint);
		DateTime zoomEnd = this.ViewStartTime.AddSeconds(toPoint);
		Shift(zoomStart, zoomEnd, false);
		Draw();
	}

	/// <summary>
	/// Uses the same pixel-to-seconds conversion as zoom. A selection shorter than one second after
	/// truncation creates nothing.
	/// </summary>
	private void menuMark_Click(object sender, RoutedEventArgs e) {
		int positionX = (int)selection.Margin.Left - graph.GraphAreaLeft;
		int positionD = positionX + (int)selection.Width;
		int fromPoint = (int)(positionX * graph.SamplesPerPixel);
		int toPoint = (int)(positionD * graph.SamplesPerPixel);
		if(fromPoint == toPoint) {
			return;
		}
		DateTime markStart = this.ViewStartTime.AddSeconds(fromPoint);
		DateTime markEnd = this.ViewStartTime.AddSeconds(toPoint);
		// The marker is only announced; adding it to `Markers` is left to the subscriber.
		InvokeMarkerCreated(new Marker(markStart, markEnd, Lang.Label, (SolvoZo.Betta.Data.Colour)System.Drawing.Color.Transparent, Marker.Type.UserMarker));
		Draw();
	}

	/// <summary>
	/// Uses the position where the menu opened, and acts only strictly inside the graph area
	/// horizontally.
	/// </summary>
	private void menuCentre_Click(object sender, RoutedEventArgs e) {
		int positionX = (int)contextMenuMousePosition.X - graph.GraphAreaLeft;
		if(positionX > 0 && positionX < graph.GraphAreaWidth) {
			int fromPoint = (int)(positionX * graph.SamplesPerPixel);
			Centre(graph.ViewStartTime.AddSeconds(fromPoint));
			Draw();
		}
	}

	private void menuRemove_Click(object sender, RoutedEventArgs e) {
		Point mousePos = contextMenuMousePosition;
		Rect graphArea = new Rect(graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaWidth, graph.GraphAreaHeight); //Main graph
		Rect markerArea = new Rect(graph.GraphAreaLeft, graph.DrawAreaTop, graph.GraphAreaWidth, graph.MarkerTopHeight); //top/markers
		List<Marker> markersToRemove = new List<Marker>();
		int posX = (int)mousePos.X - graph.GraphAreaLeft;
		// In the plot, a user marker matches when the pressed time falls within its span widened
		// by 3 s on each side. In the marker strip, only its start must lie within ±3 s.
		if(graphArea.Contains(mousePos)) {
			DateTime markerHit = graph.PositionToTime(graph.ViewStartTime, posX);
			foreach(Marker m in Markers) {
				if(m.Start.AddSeconds(-MARKER_DETECT_TOLERANCE) <= markerHit &&
					m.End.AddSeconds(MARKER_DETECT_TOLERANCE) >= markerHit &&
					m.MarkerType == Marker.Type.UserMarker) {
					markersToRemove.Add(m);
				}
			}
		} else {
			if(markerArea.Contains(mousePos)) {
				DateTime pressMarkerTimeMin = graph.PositionToTime(graph.ViewStartTime, posX).AddSeconds(-MARKER_DETECT_TOLERANCE);
				DateTime pressMarkerTimeMax = graph.PositionToTime(graph.ViewStartTime, posX).AddSeconds(MARKER_DETECT_TOLERANCE);
				foreach(Marker m in Markers) {
					if(m.Start >= pressMarkerTimeMin && 
						m.Start <= pressMarkerTimeMax &&
						m.MarkerType == Marker.Type.UserMarker) {
						markersToRemove.Add(m);
					}
				}
			}
		}
		// Removal is left to the `MarkerRemoved` subscriber; the redraw happens even when nothing
		// matched.
		if(markersToRemove.Count > 0) {
			InvokeMarkerRemoved(markersToRemove.ToArray());
		}
		Draw();
	}

	/// <summary>
	/// Returns to the view kept in the graph's own history.
	/// </summary>
	private void menuZoomPrevious_Click(object sender, RoutedEventArgs e) {
		graph.ShiftPrevious();
		Draw();
	}

	/// <summary>
	/// Creates a zero-length user marker at the time under the menu's opening point, and only when
	/// that point lay in the plot.
	/// </summary>
	private void menuMarkPeriod_Click(object sender, RoutedEventArgs e) {
		Point mousePos = contextMenuMousePosition;
		Rect graphArea = new Rect(graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaWidth, graph.GraphAreaHeight); //Main graph
		int posX = (int)mousePos.X - graph.GraphAreaLeft;
		if(graphArea.Contains(mousePos)) {
			DateTime markerInterval = graph.PositionToTime(graph.ViewStartTime, posX);
			InvokeMarkerCreated(new Marker(markerInterval, markerInterval, Lang.Label, (Betta.Data.Colour)System.Drawing.Color.Transparent, Marker.Type.UserMarker));
			Draw();
		}
	}

	/// <summary>
	/// Zoom is set to data length divided by the wanted window. With 7200 s of data, one minute
	/// gives 120, ten minutes 12 and an hour 2.
	/// </summary>
	private void menuZoom1Minute_Click(object sender, RoutedEventArgs e) {
		Zoom = graph.DataLength / 60.0;
	}

	private void menuZoomMinute_Click(object sender, RoutedEventArgs e) {
		Zoom = graph.DataLength / 600.0;
	}

	

	private void menuZoomHour_Click(object sender, RoutedEventArgs e) {
		Zoom = graph.DataLength / 3600.0;
	}

	private void menuZoomDay_Click(object sender, RoutedEventArgs e) {
		Zoom = graph.DataLength / 86400.0;
	}

	private void menuZoomWeek_Click(object sender, RoutedEventArgs e) {
		Zoom = graph.DataLength / 604800.0;
	}

	/// <summary>
	/// A zoom of 1 makes the window equal the full data length under the same ratio.
	/// </summary>
	private void menuZoomFull_Click(object sender, RoutedEventArgs e) {
		Zoom = 1;
	}

	private void menuGoto_Click(object sender, RoutedEventArgs e) {
		InvokeGotoClicked();
	}

	private void menuSave_Click(object sender, RoutedEventArgs e) {
		// The dialog gets the graph itself, plus the title and modes, and runs modally.
		SaveGraphToImage save = new SaveGraphToImage(graph, Title, NoiseToolsMode, NoiseHubMode);
		save.ShowDialog();
	}


	#region ViewSettings

	/// <summary>
	/// The settings dialog receives this control, so it can change the properties above directly.
	/// </summary>
	private void menuViewSettings_Click(object sender, RoutedEventArgs e) {
		GraphSettings gs = new GraphSettings(this);
		gs.ShowDialog();
	}
	#endregion

	#region Annotations
	/// <summary>
	/// The annotations dialog also receives this control and runs modally, working on `Annotations`
	/// through it.
	/// </summary>
	private void menuAnnotations_Click(object sender, RoutedEventArgs e) {
		Annotations annotations = new Annotations(this);
		annotations.ShowDialog();
	}
	#endregion

	#endregion
}
}
