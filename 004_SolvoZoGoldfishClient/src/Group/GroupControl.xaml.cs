using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Betta.GUI.PeriodicCalculation;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Client.Reports;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Graphs;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace SolvoZo.Goldfish.Client.Group
{
    /// <summary>
    /// Displays information about a single group.
    /// </summary>
    public partial class GroupControl : UserControl
    {
        /// <summary>
        /// Name of the error log.
        /// </summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.GroupControl";

        private bool inThCheckboxListSection;

        /// <summary>
        /// List of measurements in group.
        /// </summary>
        private List<GoldfishMeasurement> measurements;

        /// <summary>
        /// Current goldfish group.
        /// </summary>
        private GoldfishGroup group;

        /// <summary>
        /// Gets the goldfish group.
        /// </summary>
        public GoldfishGroup Group
        {
            get
            {
                return this.group;
            }
        }

        /// <summary>
        /// Stores the core service for Goldfish.
        /// </summary>
        private GoldfishCore core;

        /// <summary>
        /// Stores the main goldfish window.
        /// </summary>
        private Main mainWindow;

        /// <summary>
        /// Quick report exe full path and name.
        /// </summary>
        private string quickReport;

        /// <summary>
        /// Stores the dllReports page for providing LEX and Duration.
        /// </summary>
        private ReportsPage1 reportsPage1;

        /// <summary>
        /// Data is being edited in the grid view.
        /// </summary>
        private bool editingCell;

        /// <summary>
        /// Drag and drop adorner.
        /// </summary>
        private DragDropAdorner adorner;

        /// <summary>
        /// List of all items in the exposure section.
        /// </summary>
        private List<ExposureMeasurementItem> exposureList;

        /// <summary>
        /// Stores form state (allows the last sizes of controls to be remembered).
        /// </summary>
        private FormStateStore formState;

        /// <summary>
        /// Adorner used to show the busy indicator.
        /// </summary>
        private BusyAdorner busyAdorner;

        /// <summary>
        /// The summary section has been loaded previously.
        /// </summary>
        private bool summaryLoaded = false;

        /// <summary>
        /// The time history section as been loaded previously.
        /// </summary>
        private bool timeHistLoaded = false;

        /// <summary>
        /// The details section as been loaded previously.
        /// </summary>
        private bool detailsLoaded;

        /// <summary>
        /// The exposure section as been loaded previously.
        /// </summary>
        private bool exposureLoaded;

        /// <summary>
        /// The reports section as been loaded previously.
        /// </summary>
        private bool reportsLoaded;

        /// <summary>
        /// Stores ALL available summary views... excludes any times history items (as they've been split into another list).
        /// </summary>
        private List<GroupSummaryViewInfo> summaryViews;

        /// <summary>
        /// Stores the list of all available time history items per measurement.
        /// </summary>
        private Dictionary<GoldfishMeasurement, IList<string>> availableTimeHistory;

        /// <summary>
        /// Stores the list of all available OCTAVE time history items per measurement.
        /// </summary>
        private Dictionary<GoldfishMeasurement, IList<string>> availableOctaveTimeHistory;

        /// <summary>
        /// Holds whether the summary graph has at least one time history available.
        /// </summary>
        private bool hasTimeHistory;

        /// <summary>
        /// Toggles between the measurement name and position.
        /// </summary>
        private bool hasPositions;

        /// <summary>
        /// Kees track of the selected time history graphs.
        /// </summary>
        private List<TimeHistoryGraphDataType> timeHistorySelected;

        /// <summary>
        /// Time history visibility timer.
        /// </summary>
        private Timer hideTimeHistoryTimer;

        /// <summary>
        /// Default time history item to use
        /// </summary>
        private string defaultAvailableTimeHistory = "LnFast";

        /// <summary>
        /// Returns true if a third octave filter has been used.
        /// </summary>
        private bool HasThirdOctave { get; set; }

        /// <summary>
        /// Returns true if an octave filter has been used.
        /// </summary>
        private bool HasOctave { get; set; }

        /// <summary>
        /// Returns true if a filter has been used.
        /// </summary>
        private bool HasFilters { get { return this.HasOctave || this.HasThirdOctave; }}

        /// <summary>
        /// Lists all currently activated markers.
        /// </summary>
        private List<Marker> markers;

        /// <summary>
        /// Stores the previous set of markers.
        /// </summary>
        private List<Marker> prevMarkers;

        /// <summary>
        /// Stores the definition of points used when recalculating graph data.
        /// </summary>
        private Dictionary<string, TimeHistorySeries> extraRecalculationData = new Dictionary<string, TimeHistorySeries>();

        /// <summary>
        /// Defenders tab has been visited.
        /// </summary>
        private bool defendersLoaded;

        /// <summary>
        /// Stored default summary info.
        /// </summary>
        public GroupSummaryViewInfo DefaultSummary
        {
            get;
            set;
        }

        private DefenderSelector defSelector;

        /// <summary>
        /// Set to true if there are Dose Badge measurements and no SLM.
        /// </summary>
        private bool hasDoseBadgeMeasurements;

        /// <summary>
        /// Set to true if there are Dose Badge Five measurements and no SLM or Dose Badge.
        /// </summary>
        private bool hasDoseBadge5Measurements;

        /// <summary>
        /// Currently selected summary.
        /// </summary>
        public GroupSummaryViewInfo CurrentSummary
        {
            get
            {
                // The current summary lives in the label's Tag, so this returns null until the
                // setter has run, and the cast throws if Tag holds any other type.
                return (GroupSummaryViewInfo)this.lblSummaryView.Tag;
            }
            // The label tag, label text, tab tooltip and list selection are kept in step here, so
            // set the summary through this property rather than through the controls one at a
            // time.
            set
            {
                // Tag is written before ToString is called. A null value is therefore stored and
                // then throws on the next line, leaving the text, tooltip and selection unchanged.
                // Always pass a non-null summary.
                this.lblSummaryView.Tag = value;
                this.lblSummaryView.Text = value.ToString();
                this.pnlSummaryTab.ToolTip = value.DescriptionLocal;
                // The list selection is set last, so anything that reacts to it sees Tag, text and
                // tooltip already holding the new summary.
                this.lstSummaryView.SelectedItem = value;
            }
        }

        /// <summary>
        /// Points for the summary graph. As an ObservableCollection it raises change notifications,
        /// so bound views follow adds and removes made in place without being given a new
        /// collection.
        /// </summary>
        private ObservableCollection<DateValueSeriesItem> summaryGraphData;

        /// <summary>
        /// Points for the comparison view. Being observable, in-place changes reach any bound view
        /// without reassigning the collection.
        /// </summary>
        private ObservableCollection<NameValueTypeSeriesItem> comparisonData;

        private List<Tuple<string, string, string>> columns;

        private List<object[]> detailData;

        /// <summary>
        /// Detail info is showing editable data.
        /// </summary>
        private bool editMode;

        /// <summary>
        /// The comparison section has been loaded previously.
        /// </summary>
        private bool compareLoaded;
    }
}
