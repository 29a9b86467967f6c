/*
 * Main window code covering how the window is set up and how hover previews work for tree items.
 * The constructor adds two shared resources, subscribes to display and power system events, and
 * builds a frozen, repeating keyframe animation for the status bar. Moving the pointer over a
 * measurement or group item restarts the popupWait timer. When the timer fires, it moves to the UI
 * thread and shows a PreviewAdorner on gridMain, but only if the pointer has not moved since the
 * last move event. If a preview is already showing, moving to a different item swaps the preview
 * at once. Removing the preview always detaches its handler and clears the shared preview field.
 */
namespace SolvoZo.Goldfish.Client
{
    using SolvoZo.Betta;
    using SolvoZo.Betta.Data;
    using SolvoZo.Betta.Extra;
    using SolvoZo.Goldfish.Client.Analysis;
    using SolvoZo.Goldfish.Client.Helper;
    using SolvoZo.Goldfish.Client.Organisation;
    using SolvoZo.Goldfish.Data;
    using SolvoZo.GUILibrary;
    using SolvoZo.GUILibrary.Helper;
    using SolvoZo.SMS.Data;
    using SolvoZo.Squid;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Pipes;
    using System.Net;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Shell;
    using Telerik.Windows.Controls;
    using Telerik.Windows.Controls.GridView;
using BackgroundWorker = System.ComponentModel.BackgroundWorker;
using Binding = System.Windows.Data.Binding;
using BooleanToVisibilityConverter = System.Windows.Controls.BooleanToVisibilityConverter;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragEventArgs = System.Windows.DragEventArgs;
using FileAttributes = System.IO.FileAttributes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using Menu = System.Windows.Controls.Menu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadComboBox = Telerik.Windows.Controls.RadComboBox;
using RadGridView = Telerik.Windows.Controls.RadGridView;
using RadPanelBar = Telerik.Windows.Controls.RadPanelBar;
using RadPanelBarItem = Telerik.Windows.Controls.RadPanelBarItem;
using RadTreeView = Telerik.Windows.Controls.RadTreeView;
using RadTreeViewItem = Telerik.Windows.Controls.RadTreeViewItem;
using Rectangle = System.Windows.Shapes.Rectangle;
using Screen = System.Windows.Forms.Screen;
using SelectionMode = System.Windows.Controls.SelectionMode;
using Timer = System.Timers.Timer;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;


    public partial class Main : Window
    {
        /// <summary>
        /// Ends with a directory separator, so a file name can be appended directly to get a path
        /// inside the Links folder under GoldfishCore.MAIN_PATH.
        /// </summary>
        internal readonly static string LINK_PATH = GoldfishCore.MAIN_PATH + "Links" + System.IO.Path.DirectorySeparatorChar;
        private const string LOGGER_CATEGORY_ERROR = "Error.Main";

        internal readonly static string NEWS_URL = "https://news.example/noisetools";

        /// <summary>
        /// Starts at NEWS_URL and is kept in its own field so the address used for news can change
        /// while the default stays fixed.
        /// </summary>
        private string currentNewsUrl = NEWS_URL;

        /// <summary>
        /// Launch description for the external tool, which is expected in the same folder as this
        /// executable. It has exactly one extra action, which passes "OptimusUpload" as the
        /// command-line argument.
        /// </summary>
        internal readonly static SoftwareInfo NOISETOOLS_INFO = new SoftwareInfo()
        {
            Name = "NoiseTools",
            Executable = "NoiseTools.exe",
            InstallPath = System.Windows.Forms.Application.StartupPath,
            HasExtraJobs = true,
            Actions = new ExtraAction[]
            {
                        new ExtraAction()
                        {
                            Name = "Upload Optimus data",
                            Arguments = "OptimusUpload"
                        },
            }
        };

        /// <summary>
        /// Has no extra jobs, and its action list is an empty array rather than null, so code that
        /// loops over Actions needs no null check.
        /// </summary>
        internal readonly static SoftwareInfo ANALYZERPLUS_INFO = new SoftwareInfo()
        {
            Name = "AnalyzerPlus",
            Executable = "AnalyzerPlus.exe",
            InstallPath = System.Windows.Forms.Application.StartupPath,
            HasExtraJobs = false,
            Actions = new ExtraAction[0]
        };

        /// <summary>
        /// Reads and writes go straight through core, so this property requires core to be set. The
        /// setter also updates the menu check mark so the menu and the core setting stay in step.
        /// </summary>
        public bool Show2DecimalPlaces
        {
            get
            {
                return core.Show2DecimalPlaces;
            }
            set
            {
                core.Show2DecimalPlaces = value;
                mnuShow2DecimalPlaces.IsChecked = value;
            }
        }

        private InstrumentUIList instruments = new InstrumentUIList();
        /// <summary>
        /// Defaults to true, so instruments start out grouped under their containers.
        /// </summary>
        private bool showInstrumentsInContainers = true;

        private GoldfishCore core;
        private GoldfishPluginLoader plugins;

        private List<IAnalysisModuleMenu> analysisMenuModules = new List<IAnalysisModuleMenu>();
        private List<IAnalysisModuleTab> analysisTabModules = new List<IAnalysisModuleTab>();

        private RadTreeView currentTree;
        private List<GoldfishMeasurement> openMeasurements;
        private List<GoldfishMeasurement> allMeasurements;
        private List<GoldfishGroup> openGroups;

        private DateTime updateStart = System.DateTime.MinValue;
        private WebClient wcNews;

        private SoftwareInfo softwareInfo;

        private bool loadComplete = false;

        private List<TabHostWindow> tabHostWindows = null;
        private bool firstRun = false;
        private bool databaseEmpty = false;
        private bool cloudAccountInvalid = false;

        private ObservableCollection<SummaryViewInfo> summaryViews;
        private ObservableCollection<GroupSummaryViewInfo> groupSummaryViews;

        // Advanced search
        private List<AdvancedSearchValue> searchValues;
        /// <summary>
        /// The fields below are shared state between handlers. preview, popupOverItem,
        /// mousePosition and popupWait together drive the hover preview.
        /// </summary>
        private ImportProgressMonitor ipm;
        private Timer timer;
        private bool windowsMenuOpen = false;
        DoubleAnimationUsingKeyFrames statusBarAnimation;
        private ProgressPopup progPopup;
        private FormStateStore formState;
        private CommonTasks commonTasks;
        private Thread namedPipeThread;
        private bool namedPipeRunning;
        private JumpList jumpList;
        private PreviewAdorner preview;
        private Timer popupWait;
        private Point mousePosition;
        private RadTreeViewItem popupOverItem;
        private MenuItem menuEditPlace;
        private MenuItem menuCreatePlace;
        private MenuItem menuEditPerson;
        private MenuItem menuCreatePerson;
        private MenuItem menuDeleteFavourite;
        private MenuItem menuEditProject;
        private MenuItem menuCreateProject;
        private MenuItem menuRemoveCloud;
        private System.ServiceModel.ServiceHost host;
        private bool showingSimpleSearchResults;
        private bool wcfhost;
        private MenuItem mnuMeasurements;
        private MenuItem mnuGroups;
        private Point _startPoint;
        private bool _isDragging;
        private Window _dragdropWindow;
        private TabDragDataObject _dragdropObject;
        private System.Diagnostics.Stopwatch stopwatch;
        private BackgroundWorker bwAdvSearch;
        private int possibleSearchResults;
        private int searchResultsProcessed;
        /// <summary>
        /// Initialised here so drag-and-drop imports can be queued at any time, and so the path
        /// starts out empty rather than null.
        /// </summary>
        private Queue<string> ddImportQueue = new Queue<string>();
        private string ddImportPath = "";


        #region " Constructor & provided event handlers "

        public Main()
        {
            // Runs after InitializeComponent. ResourceDictionary.Add throws if a key already
            // exists, so "RemoveImage" and "delToolTip" must not also be defined in the window's
            // markup.
            InitializeComponent();
            this.Resources.Add("RemoveImage", new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("remove"))));
            this.Resources.Add("delToolTip", SolvoZo.Squid.Languages.Language.Delete);

            // Add any system events
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
            // Both are static events, so they hold a reference to this window for as long as these
            // handlers stay attached.
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            // Setup the animation for the status bar
            statusBarAnimation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            // The keyframes hold 0.6 at 0 ms, rise to 1 at 500 ms, fall to 0.6 at 1000 ms, rise to
            // 1 at 1500 ms and fall to 0.6 at 2000 ms. The value then stays at 0.6 until 10000 ms.
            // This gives two pulses followed by about eight seconds of rest in each ten-second
            // cycle.
            statusBarAnimation.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0))));
            statusBarAnimation.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(500))));
            statusBarAnimation.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1000))));
            statusBarAnimation.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500))));
            statusBarAnimation.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2000))));
            statusBarAnimation.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(10000))));
            statusBarAnimation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            // Freezing makes the animation read-only, so one instance can be shared and is usable
            // from any thread.
            statusBarAnimation.Freeze();
        }

        /// <summary>
        /// Only measurement and group items get a preview. Any other tree item removes the current
        /// one.
        /// </summary>
        public void OnTreeViewItemMouseMove(object sender, MouseEventArgs e)
        {
            RadTreeViewItem item = sender as RadTreeViewItem;

            if (item.Item is GoldfishMeasurement)
            {
                mousePosition = e.MouseDevice.GetPosition(gridMain);
                GoldfishMeasurement measurement = (GoldfishMeasurement)item.Item;
                // A preview is already open over a different item, so it is swapped right away
                // with no hover delay. If the pointer stays on the same item, nothing changes.
                if (preview != null && !measurement.Equals(popupOverItem.Item))
                {
                    RemovePreviewAdorner();
                    popupOverItem = item;
                    ShowPreviewAdorner(item);
                }
                else if (preview == null)
                {
                    // Stopping and then starting resets the countdown. The preview therefore
                    // appears only after the pointer has rested for one full timer interval.
                    popupWait.Stop();
                    popupWait.Start();
                    popupOverItem = item;
                }
            }
            else if (item.Item is GoldfishGroup)
            {
                mousePosition = e.MouseDevice.GetPosition(gridMain);
                GoldfishGroup group = (GoldfishGroup)item.Item;
                if (preview != null && !group.Equals(popupOverItem.Item))
                {
                    RemovePreviewAdorner();
                    popupOverItem = item;
                    ShowPreviewAdorner(item);
                }
                else if (preview == null)
                {
                    popupWait.Stop();
                    popupWait.Start();
                    popupOverItem = item;
                }
            }
            else
            {
                RemovePreviewAdorner();
            }

            // Marks the routed event handled so it stops bubbling to ancestor elements' ordinary
            // handlers, and the innermost item under the pointer decides the preview.
            e.Handled = true;
        }

        private void ShowPreviewAdorner(RadTreeViewItem item)
        {
            if (item.Item is GoldfishGroup)
            {
                // The preview is placed using the width of expandBar and the vertical pointer
                // position last recorded against gridMain.
                preview = new PreviewAdorner(item, core, (GoldfishGroup)item.Item, expandBar.ActualWidth, mousePosition.Y);
            }
            else
            {
                // Any item that is not a group is cast to GoldfishMeasurement. This relies on
                // callers passing only measurement or group items, as the mouse-move handler does.
                preview = new PreviewAdorner(item, core, (GoldfishMeasurement)item.Item, expandBar.ActualWidth, mousePosition.Y);
            }

            // A mouse-up on the preview itself closes it.
            preview.PreviewMouseUp += new MouseButtonEventHandler(preview_MouseUp);

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(gridMain);
            layer.Add(preview);
        }

        private void preview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RemovePreviewAdorner();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler stops the
        /// timer first to prevent a repeat firing.
        /// </summary>
        private void popupWait_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            popupWait.Stop();

            // Check if we need to switch to UI thread
            if (!this.CheckAccess())
            {
                // Re-enters this same handler on the UI thread through a synchronous
                // Dispatcher.Invoke. The second pass finds CheckAccess true and goes on to the
                // adorner code, which must run on the UI thread.
                System.Timers.ElapsedEventHandler method = new System.Timers.ElapsedEventHandler(popupWait_Elapsed);
                this.Dispatcher.Invoke(method, new object[] { sender, e });
                return;
            }

            // Uses exact Point equality. Any pointer movement since the last move event leaves
            // mousePosition different from the current position, so no preview is shown.
            if (popupOverItem != null && Mouse.GetPosition(gridMain) == mousePosition)
            {
                RemovePreviewAdorner();
                ShowPreviewAdorner(popupOverItem);
            }
            else
            {
                RemovePreviewAdorner();
            }
        }

        /// <summary>
        /// Can be called any number of times, because the null check makes extra calls do nothing.
        /// </summary>
        private void RemovePreviewAdorner()
        {
            if (preview != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(gridMain);
                layer.Remove(preview);
                // Removing a newly created delegate works because delegate equality compares the
                // target and method, not the instance.
                preview.PreviewMouseUp -= new MouseButtonEventHandler(preview_MouseUp);
                preview = null;
            }

        }

        public ObservableCollection<SummaryViewInfo> SummaryViews
        {
            get { return this.summaryViews; }
        }

        public ObservableCollection<GroupSummaryViewInfo> GroupSummaryViews
        {
            get { return this.groupSummaryViews; }
        }

        static Main()
        {
            // A class handler runs for every RadTreeViewItem in the application, not just those in
            // this window. The static constructor registers it once, when Main is first used.
            EventManager.RegisterClassHandler(typeof(RadTreeViewItem), Mouse.MouseDownEvent, new MouseButtonEventHandler(OnTreeViewItemMouseDown));
        }

        #endregion

        internal GoldfishPluginLoader PluginLoader
        {
            get { return this.plugins; }
        }
    }
}
