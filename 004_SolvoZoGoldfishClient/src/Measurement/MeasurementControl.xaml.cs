using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Goldfish.Client.Reports;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Graphs;
using Telerik.Windows.Controls.ChartView;
using Timer = System.Timers.Timer;

namespace SolvoZo.Goldfish.Client.Measurement
{
	/// <summary>
	/// Interaction logic for MeasurementControl.xaml
	/// </summary>
	public partial class MeasurementControl : UserControl
	{
		#region Constants
		/// <summary>The Gibraltar logger category for errors</summary>
		private const string LOGGER_CATEGORY_ERROR = "Error.MeasurementControl";
		#endregion

		#region Local Fields
		/// <summary>Whether the time history checkbox list section is being handled</summary>
		private bool inThCheckboxListSection;
		/// <summary>The manages and maintains the playback (needs to be defined at this level so that Garbage collection doesn't kill it)</summary>
		private AudioPlayback audioPlayback;
		/// <summary>The core client object (so we can access the record functions)</summary>
		private GoldfishCore core;
		/// <summary>the current goldfish measurement object</summary>
		private GoldfishMeasurement measurement;
		/// <summary>References the database for querying</summary>
		private DBConnection connection;
		/// <summary>Manages the audio engine for play back</summary>
		private AudioManager audioManager;
		/// <summary>The timer used to call when it's time to generate the preview image</summary>
		private Timer previewCreationTimer;
		/// <summary>The main window for the entire program</summary>
		private Main mainWindow;
		private DefenderSelector defSelector;
		#endregion

		#region Private Properties

		private IList<string> availableTimeHistory;
		private IList<string> availableOctaveTimeHistory;
		private Graph graphTimeHistory;
		private SnippetGraph snippetGraph;
		/// <summary>
		/// One entry per time stamp, with that sample's octave band values kept as raw bytes.
		/// </summary>
		private IList<Tuple<DateTime, byte[]>> octaveTHData;
		private string quickReport;
		private ReportsPage1 reportsPage1;
		private FormStateStore formState;
		/// <summary>
		/// Start of the time history range.
		/// </summary>
		private DateTime thStart;
		/// <summary>
		/// End of the time history range.
		/// </summary>
		private DateTime thEnd;
		/// <summary>
		/// Same layout as octaveTHData, but for third octave bands.
		/// </summary>
		private IList<Tuple<DateTime, byte[]>> thirdoctaveTHData;
		private Octave3D o3d;
		/// <summary>
		/// One entry per time stamp, holding nested lists of float band values.
		/// </summary>
		private IList<Tuple<DateTime, IList<IList<float>>>> octaveValues;
		private Timer octaveTimer;
		private double octaveSampleRate;
		private string octaveParameterData;
		private string thirdoctaveParameterData;
		private OctaveHelper.OctaveBand[] octaveBands;
		private OctaveHelper.ThirdOctaveBand[] thirdOctaveBands;
		private double thSampleRate;
		/// <summary>
		/// Markers currently on the time history.
		/// </summary>
		private List<Marker> markers;
		/// <summary>
		/// Markers from the previous state, kept so they can be compared with the current ones.
		/// </summary>
		private List<Marker> prevMarkers;

		private IList<AudioSnippet> snippets;
		/// <summary>
		/// Time History snippets
		/// </summary>
		public IList<AudioSnippet> Snippets
		{
			get { return snippets; }
			// Replaces the list reference itself rather than copying its items, so the caller and
			// this control share one list.
			set { snippets = value; }
		}

		/// <summary>
		/// When set, the octave display should not be refreshed.
		/// </summary>
		private bool noOctaveRefresh;

		/// <summary>
		/// Has raw audio
		/// </summary>
		private bool HasAudio { get; set; }
		/// <summary>
		/// Has time history data
		/// </summary>
		private bool HasTimeHistory { get; set; }
		/// <summary>
		/// Has octave time history
		/// </summary>
		private bool HasOctaveTimeHistory { get; set; }
		/// <summary>
		/// Has third octave time history
		/// </summary>
		private bool HasThirdOctaveTimeHistory { get; set; }
		/// <summary>
		/// Has the filter parameters
		/// </summary>
		private bool HasFilters { get { return HasOctave || HasThirdOctave; } }
		/// <summary>
		/// Has octave filter params
		/// </summary>
		private bool HasOctave { get; set; }
		/// <summary>
		/// Has third octave filter params
		/// </summary>
		private bool HasThirdOctave { get; set; }
		/// <summary>
		/// The playback timer (fires on playback position changes)
		/// </summary>
		private Timer audioPlayTimer;
		/// <summary>
		/// Timer for very quick playback updates (so the playline doesn't skip)
		/// </summary>
		private Timer audioUiPlayTimer;

		/// <summary>
		/// The snippet that was selected most recently.
		/// </summary>
		private AudioSnippet lastSelectedSnippet;

		/// <summary>
		/// The View info to be displayed
		/// </summary>
		private List<SummaryViewInfo> summaryViews;

		/// <summary>
		/// The current measurement
		/// </summary>
		public GoldfishMeasurement Measurement
		{
			// Read-only from outside; the measurement can only be replaced from inside this
			// control.
			get { return measurement; }
		}
		/// <summary>
		/// The currently selected summary
		/// </summary>
		public SummaryViewInfo CurrentSummary
		{
			// Throws InvalidCastException if the label's Tag holds something other than a
			// SummaryViewInfo, and returns null before any summary has been assigned.
			get { return (SummaryViewInfo)lblSummaryView.Tag; }
			// Setting null throws a NullReferenceException at value.ToString(), after the label's
			// Tag has already been changed.
			set
			{
				// The label's Tag is the only storage for the current summary, so the getter reads
				// back exactly what is stored here.
				lblSummaryView.Tag = value;
				lblSummaryView.Text = value.ToString();
				pnlSummaryTab.ToolTip = value.DescriptionLocal;
				// Syncs the list selection to the same object; any selection-changed handler on
				// the list may fire from this assignment.
				lstSummaryView.SelectedItem = value;
			}
		}

		/// <summary>
		/// the current TH graph measurements selected
		/// </summary>
		private List<TimeHistoryGraphDataType> timeHistorySelected;
		/// <summary>
		/// The timer used to hide the time history values in the snippets
		/// </summary>
		private Timer hideTimeHistoryTimer;
		/// <summary>
		/// The default time history to be viewed
		/// </summary>
		private string defaultAvailableTimeHistory;
		/// <summary>
		/// The recalculation data
		/// </summary>
		private Dictionary<string, TimeHistorySeries> extraRecalculationData;

		/// <summary>
		/// The chart selection behavior for selecting octave tool
		/// </summary>
		private ChartSelectionBehavior chartOctaveClickBehavior;
		#endregion

		#region Tab Flags
		/// <summary>
		/// Tab load flags; each one records whether its tab's content has been built.
		/// </summary>
		private bool summaryLoaded;
		private bool detailsLoaded;
		private bool octaveLoaded;
		private bool octaveTHLoaded;
		private bool defendersLoaded;
		private bool timeHistoryLoaded;
		private bool reportsLoaded;
		private bool ss3dLoaded;
		/// <summary>
		/// The tab that was active before the current selection change.
		/// </summary>
		private TabItem previousTab;

		#region Flags for clean up
		/// <summary>
		/// When set, a change event for Ppp should be ignored while values are being reset.
		/// </summary>
		private bool noPppChangeEvent;
		#endregion
		#endregion

		private List<IList<object>> detailTHValues;
		private List<string> detailTHColumns;
		private BusyAdorner busyAdorner;
		private List<string> lstSpeechResults;
		/// <summary>
		/// Index of the speech recognition alternative currently chosen from lstSpeechResults.
		/// </summary>
		private int speechAlternative;
		private ObservableCollection<NameValueTypeSeriesItem> octaveGraphSeries;
		private OctaveGraphData octaveGraphData;
		private System.Windows.Media.Imaging.BitmapSource bmpSliderTHBackground;

		#region Local Properties

		private bool calc;

		private TimeSpan position;
		private DateTime startPlayTime;

		private bool octavePlayAudio;
		private bool audioPaused;

		#endregion
	}
}
