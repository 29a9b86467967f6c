using SolvoZo.Betta;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Helper;
using SolvoZo.Goldfish.Client._3D;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;
using MathNet.Numerics;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.Sparklines;
using ContextMenuEventArgs = System.Windows.Controls.ContextMenuEventArgs;
using Cursors = System.Windows.Input.Cursors;
using DiffuseMaterial = System.Windows.Media.Media3D.DiffuseMaterial;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace SolvoZo.Goldfish.Client.Measurement;

public partial class Octave3D : UserControl, IDisposable
{
    /// <summary>
    /// Source of the levels: the stored 1/1-octave or 1/3-octave time history, or FFT bands that
    /// LoadFFT computes from the audio snippets.
    /// </summary>
    public enum SS3DDataMode
    {
        Octave,
        ThirdOctave,
        FFT
    }

    /// <summary>
    /// Surface joins neighbouring points into one mesh with skirts down to the floor; Bar draws a
    /// separate box for each point on a base plate.
    /// </summary>
    public enum SS3DDisplayMode
    {
        Surface,
        Bar
    }

    /// <summary>
    /// Rotate and Pan hand mouse drags to the trackball; Select and DataPan switch the trackball
    /// off and let the hit-test handlers build a selection or shift the visible range.
    /// </summary>
    public enum SS3DMouseMode
    {
        Rotate,
        Pan,
        Select,
        DataPan
    }

    /// <summary>
    /// Logger category for exceptions raised while loading and for the message written when CUDA
    /// falls back to MathNet.
    /// </summary>
    private const string LOGGER_CATEGORY_ERROR = "Error.Octave3D";

    // Camera travel distance between fly mode graph steps.
    private const double TIME_SPEED_GRAPH_STEP = 2.428;

    /// <summary>
    /// Number of positions that each play timer tick moves the visible window forward.
    /// </summary>
    private const int FFT_TO_OCTAVE = 12;

    /// <summary>
    /// Number of display rows that the visible range is reduced to. It is also the smallest slider
    /// span, the window width in play and fly modes, and the length at or below which the slider
    /// and the play controls are disabled.
    /// </summary>
    private const int viewWidth_Blocks = 50;

    /// <summary>
    /// The fly start loop runs from 0 to this value inclusive, so it builds six segments before the
    /// extra one at the last start position.
    /// </summary>
    private const int flyBlockCount = 5;

    /// <summary>
    /// Contiguous run of level rows. Start is the position of the first row, counted from the
    /// measurement start, and End is one past the last row, so a block with Start 100 and 40 rows
    /// covers positions 100 to 139.
    /// </summary>
    private class DataBlock
    {
        public int Start;
        /// <summary>
        /// One row per position, each holding one level per band; FFT rows that were never filled
        /// stay null.
        /// </summary>
        public IList<IList<float>> Data;
        public int End => Start + Data.Count;
    }

    /// <summary>
    /// Signature of ScrollChanged, which reports the visible range as absolute times.
    /// </summary>
    internal delegate void SS3DScrollChangedHandler(DateTime start, DateTime end);

    /// <summary>
    /// Pairs a frequency stored as its base-10 logarithm with a level in dB. FreqLabel and Tooltip
    /// turn the logarithm back into Hertz, so a Freq of 3 shows as 1000.
    /// </summary>
    private class FreqLevelItem
    {
        private double freq;
        private double level;

        public double Freq
        {
            get => freq;
            set => freq = value;
        }

        public double Level
        {
            get => level;
            set => level = value;
        }

        public int FreqLabel => (int)Math.Round(Math.Pow(10, freq));

        /// <summary>
        /// Rounds the frequency to whole Hertz and the level to two decimals, and puts them on two
        /// lines.
        /// </summary>
        public string Tooltip =>
            Math.Round(Math.Pow(10, freq)) + " Hz\n" + Math.Round(level, 2) + " dB";
    }

    private GoldfishCore core;
    private FormStateStore formState;

    /// <summary>
    /// Its start time, duration and time of day anchor every conversion between positions and clock
    /// times.
    /// </summary>
    private GoldfishMeasurement measurement;
    private MeasurementControl measControl;
    /// <summary>
    /// Opened and closed around each pass that reads snippet audio, in LoadFFT and in
    /// mnuFullFFT_Click.
    /// </summary>
    private AudioManager manager;

    /// <summary>
    /// Setting this list decides whether the FFT option is shown; LoadFFT, ShowTimeFreqResolution
    /// and mnuFullFFT_Click all read it.
    /// </summary>
    private List<AudioSnippet> snippets;

    /// <summary>
    /// Points of the current view from CreatePointsList, stored row by row with bands consecutive
    /// entries per row; the mesh builders index into it by that layout.
    /// </summary>
    private List<Point3D> pointsList;

    /// <summary>
    /// All loaded blocks in position order, as LoadData built them; null when no FFT data could be
    /// produced.
    /// </summary>
    private List<DataBlock> data;
    /// <summary>
    /// Length of the measurement in positions; it is the slider maximum and the upper bound for
    /// GenerateGraph's z offset.
    /// </summary>
    private int totalDataLength;
    /// <summary>
    /// Level range of the current view: max is the level drawn at height 10, and min sets the
    /// bottom of the colour scale.
    /// </summary>
    private double max, min;
    /// <summary>
    /// Fixed level range that fly mode uses so all segments share one scale; -1 in both fields
    /// means each view takes its own range.
    /// </summary>
    private double overallMax, overallMin;
    /// <summary>
    /// Number of bands per row, set by LoadData from the band definition or from the FFT band
    /// names.
    /// </summary>
    private int bands = 10;
    /// <summary>
    /// Current graph visual in the viewport, replaced by ShowGraph on each redraw.
    /// </summary>
    private ModelVisual3D model;
    /// <summary>
    /// Arrow marker that UpdateResultInfo draws at the hovered point.
    /// </summary>
    private ModelVisual3D labelModel;
    /// <summary>
    /// Positions per second: the time history rate in the octave modes, fs divided by the FFT size
    /// in FFT mode, and 1 after a failed load.
    /// </summary>
    private double sampleRate;
    /// <summary>
    /// Band definition text returned with the time history; it is used to look up band counts and
    /// band names.
    /// </summary>
    private string parameterData;

    private SS3DDataMode dataMode;
    /// <summary>
    /// ShowGraph compares this with dataMode to detect a mode change, and a change resets the
    /// slider range.
    /// </summary>
    private SS3DDataMode previousDataMode = SS3DDataMode.ThirdOctave;
    /// <summary>
    /// Half the bar width in data units; with one unit between surface bands this leaves a gap of
    /// 0.2.
    /// </summary>
    private double barWidth = 0.4;
    private SS3DDisplayMode displayMode;
    /// <summary>
    /// Extra spacing between bands: 2 in 1/1-octave mode, so band j sits at X = 3j, and 0
    /// otherwise.
    /// </summary>
    private double extraWidth;
    private SS3DMouseMode mouseMode;
    /// <summary>
    /// Fly mode segments in the order they were added; on each step the oldest one is removed while
    /// more than six are queued.
    /// </summary>
    private Queue<ModelVisual3D> modelQueue = new Queue<ModelVisual3D>();

    /// <summary>
    /// Set by the worker, or by LoadFFT, when no graph can be shown; bw3d_RunWorkerCompleted then
    /// disables the controls.
    /// </summary>
    private bool error;

    /// <summary>
    /// FFT sizes for slider indices 0 to 4 at rates other than 48 and 96 kHz. Size divided by
    /// sample rate is the time covered by one position, e.g. 2048 at 16000 Hz is 0.128 s.
    /// </summary>
    internal static readonly int[] FFT_BLOCK_SIZE_16 = { 2048, 4096, 8192, 16384, 32768 };
    private static readonly int[] FFT_BLOCK_SIZE_48 = { 8192, 16384, 32768, 65536, 131072 };
    private static readonly int[] FFT_BLOCK_SIZE_96 = { 16384, 32768, 65536, 131072, 262144 };

    /// <summary>
    /// FFT band edges: the lower edge of each band followed by the upper edge of the last band, so
    /// this array has one entry more than fftBandNames.
    /// </summary>
    private double[] freqBands;
    /// <summary>
    /// Display names of the FFT band centres, e.g. a 1000 Hz centre shows as 1kHz and a 500 Hz
    /// centre as 500Hz.
    /// </summary>
    private string[] fftBandNames;
    /// <summary>
    /// Frequency of each FFT bin, from MathNet's FrequencyScale for the current size and rate.
    /// </summary>
    private double[] freqScale;
    /// <summary>
    /// Window coefficients for the current FFT size, multiplied into each sample before the
    /// transform.
    /// </summary>
    private double[] window;
    /// <summary>
    /// Index into the FFT size tables, taken from the slider.
    /// </summary>
    private int fftBlockSize;
    private WindowType fftWindowFunction;
    /// <summary>
    /// Makes ShowGraph reset the slider range after an FFT reload even when the data mode did not
    /// change.
    /// </summary>
    private bool fftRefresh;

    private bool disposed;

    /// <summary>
    /// Last point read by UpdateResultInfo; mnuFullFFT_Click uses its row to pick the block to
    /// analyse.
    /// </summary>
    private Point3D lastMousePoint;
    /// <summary>
    /// When set, the next MouseMove is ignored; it is set after the context menu opens and on every
    /// move in fly mode.
    /// </summary>
    private bool disableNextMouseMove;

    /// <summary>
    /// Colour-ramp texture shared by all meshes, built once on the first ShowGraph.
    /// </summary>
    private Material material;
    /// <summary>
    /// Mesh buffers that GenerateGraph fills, often on the worker thread, and then freezes so
    /// ShowGraphModel can use them on the UI thread.
    /// </summary>
    private Point3DCollection positions;
    private Int32Collection indices;
    private Vector3DCollection normals;
    private PointCollection textureCoords;
    /// <summary>
    /// Drives play mode every 100 ms; its callbacks arrive on a pool thread.
    /// </summary>
    private Timer playTimer;
    /// <summary>
    /// Drives fly mode every 10 ms, also on a pool thread.
    /// </summary>
    private Timer flyTimer;
    /// <summary>
    /// Camera in use before fly mode, restored when fly mode ends.
    /// </summary>
    private Camera basicCamera;
    private Trackball trackball;
    /// <summary>
    /// Visible range in positions, kept in step with the slider selection; end minus start divided
    /// by viewWidth_Blocks gives the positions per display row.
    /// </summary>
    private int startPosition;
    private int endPosition;
    /// <summary>
    /// Range snapshot that lerp uses as the distance of one fly leg; it is refreshed when a leg
    /// completes.
    /// </summary>
    private int ostartPosition;
    private int oendPosition;
    /// <summary>
    /// True from construction until the first ShowGraph; the checked handlers and the play and fly
    /// buttons ignore input while it is set.
    /// </summary>
    private bool loading;
    /// <summary>
    /// True while LoadData runs, so slider changes and Scroll calls do nothing during a load.
    /// </summary>
    private bool loadingData;
    /// <summary>
    /// Time of the last mouse press; a release or menu opening more than 0.2 s later counts as a
    /// drag.
    /// </summary>
    private DateTime mouseDownTime;
    /// <summary>
    /// Set by GenerateGraph and cleared by ShowGraphModel; volatile because the play timer reads it
    /// from a pool thread.
    /// </summary>
    private volatile bool redrawInProgress;
    /// <summary>
    /// True during play or fly, so slider selection changes do not redraw the graph.
    /// </summary>
    private bool playMode;
    /// <summary>
    /// Yellow box over the selected rows; while it exists the context menu offers Zoom instead of
    /// Export.
    /// </summary>
    private ModelVisual3D selectionModel;
    /// <summary>
    /// Selected display rows, not positions; mnuZoom_Click converts them to positions.
    /// </summary>
    private int selectionStart;
    private int selectionEnd;
    private Point mousePosition;
    /// <summary>
    /// Progress overlay shown during Load; null when no adorner layer was found.
    /// </summary>
    private BusyAdorner busyAdorner;

    /// <summary>
    /// Single-series data source for the FFT detail chart.
    /// </summary>
    private ObservableCollection<XYSeriesItem> fftGraphSeries;

    /// <summary>
    /// Start of the current one-second FPS window, shared by all instances.
    /// </summary>
    private static DateTime recentTime;
    /// <summary>
    /// Camera Z at the last fly step; the view moves on once the camera has travelled
    /// TIME_SPEED_GRAPH_STEP past it.
    /// </summary>
    private double oldZ;
    /// <summary>
    /// Length in seconds of one fly leg, passed to lerp.
    /// </summary>
    private int speed;
    private int multiplay10;
    /// <summary>
    /// Camera Z at the start of the current fly leg; lerp's result is added to it.
    /// </summary>
    private double currentZ;
    /// <summary>
    /// Start time of the current fly leg.
    /// </summary>
    private DateTime startTime;
    /// <summary>
    /// Camera Z at which fly mode stops.
    /// </summary>
    private float travelDist;
    /// <summary>
    /// Number of fly segments built so far; it is subtracted from each segment's z offset.
    /// </summary>
    private int graghGenCount;
    /// <summary>
    /// Set when the FFT size or window changes; closing the options panel then reloads.
    /// </summary>
    private bool fftOptionsChanged;

    /// <summary>
    /// Tooltip on the range slider that shows the selected time span.
    /// </summary>
    private ToolTip tip = new ToolTip();

    /// <summary>
    /// The FFT option appears only when at least one snippet is not flagged NotDownloaded; a null
    /// or empty list hides it.
    /// </summary>
    public List<AudioSnippet> Snippets
    {
        get => snippets;
        set
        {
            snippets = value;
            if ((snippets != null) && (snippets.Count > 0))
            {
                foreach (var snip in snippets)
                {
                    if (snip.NotDownloaded == false)
                    {
                        radFFT.Visibility = Visibility.Visible;
                        return;
                    }
                }
            }

            radFFT.Visibility = Visibility.Collapsed;
        }
    }

    public SS3DDisplayMode DisplayMode
    {
        get => displayMode;
        set => displayMode = value;
    }

    public SS3DDataMode DataMode
    {
        get => dataMode;
        set => dataMode = value;
    }

    /// <summary>
    /// Builds the camera, lights, trackball and localised labels, restores the saved FFT size and
    /// window, and picks the default data mode from the available time histories. Data is not
    /// loaded here; that waits for Load.
    /// </summary>
    public Octave3D(
        GoldfishCore core,
        GoldfishMeasurement measurement,
        AudioManager manager,
        IList<string> availableOctaveTimeHistory,
        MeasurementControl mc,
        FormStateStore formState)
    {
        // Set first so that the Checked and changed handlers fired while the radios and combos are
        // set up below do not start a load.
        loading = true;
        InitializeComponent();
        this.formState = formState;
        this.core = core;
        this.measurement = measurement;
        this.manager = manager;

        this.measControl = mc;

        // The camera sits on the Z axis looking toward the origin; the trackball transform
        // assigned below then scales and turns it.
        mainViewport.Camera = new PerspectiveCamera { Position = new Point3D(0, 0, 5), LookDirection = new Vector3D(0, 0, -1), UpDirection = new Vector3D(0, 1, 0), FieldOfView = 45 };

        var ambient = new ModelVisual3D();
        ambient.Content = new AmbientLight(Colors.Gray);
        mainViewport.Children.Add(ambient);

        var left = new ModelVisual3D();
        left.Content = new DirectionalLight(Colors.WhiteSmoke, new Vector3D(-1, -1, -1));
        mainViewport.Children.Add(left);

        var right = new ModelVisual3D();
        right.Content = new DirectionalLight(Colors.White, new Vector3D(1, -1, -1));
        mainViewport.Children.Add(right);

        // The trackball starts scaled by 15 and turned 90 degrees about a tilted axis. It listens
        // to mouse input on bdrTrackball and moves the camera through the Transform they share.
        trackball = new Trackball(new ScaleTransform3D(15, 15, 15), new AxisAngleRotation3D(new Vector3D(-0.4, -0.9, -0.2), 90));
        trackball.EventSource = bdrTrackball;
        mainViewport.Camera.Transform = trackball.Transform;

        mnuExport.Header = Goldfish.Languages.Language.ExportGraph + "…";
        mnuExportFFT.Header = Goldfish.Languages.Language.ExportData + "…";
        mnuFullFFT.Header = Goldfish.Languages.Language.GenerateFullFFT;
        mnuZoom.Header = Squid.Languages.Language.Zoom;
        mnuZoomAll.Header = Goldfish.Languages.Language.ZoomAll;
        mnuExportFFTGraph.Header = Goldfish.Languages.Language.ExportGraph + "…";
        mnuExportFFTData.Header = Goldfish.Languages.Language.ExportData + "…";

        btnPlay.ToolTip = Goldfish.Languages.Language.PlayPause;
        btnFly.ToolTip = Goldfish.Languages.Language.Fly;
        btnViewEnd.ToolTip = Goldfish.Languages.Language.ViewEnd;
        btnViewFront.ToolTip = Goldfish.Languages.Language.ViewFront;
        btnViewTop.ToolTip = Goldfish.Languages.Language.ViewTop;
        btnViewReset.ToolTip = Goldfish.Languages.Language.ViewReset;
        radOctave11.Content = Goldfish.Languages.Language._11Octave;
        radOctave13.Content = Goldfish.Languages.Language._13Octave;
        radFFT.Content = Goldfish.Languages.Language.FrequencyFFT;
        radSurface.Content = Goldfish.Languages.Language.Surface;
        radBars.Content = Goldfish.Languages.Language.Bars;
        btnModeRotate.ToolTip = Goldfish.Languages.Language.MouseRotationMode;
        btnModePan.ToolTip = Goldfish.Languages.Language.MousePanningMode;
        btnModeSelect.ToolTip = Goldfish.Languages.Language.MouseSelectionMode;
        btnModeDataPan.ToolTip = Goldfish.Languages.Language.MouseDataPanningMode;
        sldDataRange.ToolTip = tip;
        // The slider cannot be narrowed below the number of display rows.
        sldDataRange.MinimumRangeSpan = viewWidth_Blocks;

        timeTickBar.StartTime = measurement.TimeOfDay;

        lblTimeX.Text = Squid.Languages.Language.Time_;
        lblBandX.Text = Goldfish.Languages.Language.Band + ":";
        lblLevelX.Text = Squid.Languages.Language.Level + ":";

        btnFFTOptions.ToolTip = Goldfish.Languages.Language.FFTOptions;
        imgFFTOptions.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("advanced")));
        lblResolution.Text = Goldfish.Languages.Language.Resolution;
        lblWindowFunction.Text = Goldfish.Languages.Language.WindowFunction;
        lblfftTime.Text = Squid.Languages.Language.TimeNoun;
        lblfftfreq.Text = Goldfish.Languages.Language.Frequency;
        // Hamming is the default until a saved index below overrides it.
        cmbFFTWindow.ItemsSource = WindowTypeEnumExtension.GetWindowTypeNames();
        cmbFFTWindow.SelectedItem = WindowTypeEnumExtension.ToString(WindowType.Hamming, 0);

        // Both octave options start disabled and the FFT option hidden, until the history list
        // below and the Snippets setter enable them.
        radOctave11.IsEnabled = false;
        radOctave13.IsEnabled = false;
        radFFT.Visibility = Visibility.Collapsed;

        btnFFTOptions.Visibility = Visibility.Hidden;
        bdrFFTOptions.Visibility = Visibility.Hidden;
        axisHorFFT.Title = Goldfish.Languages.Language.Frequency_Hz;
        axisVertFFT.Title = Squid.Languages.Language.Level_dB;
        txtFFTNoData.Text = Goldfish.Languages.Language.GraphNotEnoughData;
        fftGraphSeries = new ObservableCollection<XYSeriesItem>();
        serieProviderFFT.Source = fftGraphSeries;

        // A saved value that fails to parse or is rejected is ignored, and the control keeps its
        // default.
        if (formState.State.ContainsKey("BlockSize"))
        {
            try
            {
                sldFFTSize.Value = int.Parse(formState.State["BlockSize"]);
            }
            catch (ArgumentException) { }
            catch (FormatException) { }
        }

        if (formState.State.ContainsKey("Window"))
        {
            try
            {
                cmbFFTWindow.SelectedIndex = int.Parse(formState.State["Window"]);
            }
            catch (ArgumentException) { }
            catch (FormatException) { }
        }

        // Third-octave names are tested first because they also contain octave; a name with
        // thirdoctave enables only the 1/3 option.
        foreach (var str in availableOctaveTimeHistory)
        {
            if (str.Contains("thirdoctave"))
            {
                radOctave13.IsEnabled = true;
            }
            else if (str.Contains("octave"))
            {
                radOctave11.IsEnabled = true;
            }
        }

        // Preference order is 1/3 octave, then 1/1 octave, then FFT; loading is still true, so
        // checking a radio here does not trigger Load.
        if (radOctave13.IsEnabled)
        {
            radOctave13.IsChecked = true;
        }
        else if (radOctave11.IsEnabled)
        {
            radOctave11.IsChecked = true;
        }
        else
        {
            radFFT.IsChecked = true;
        }

        // -1 means no fixed scale, so CreatePointsList takes each view's own range.
        overallMax = -1;
        overallMin = -1;
    }

    #region data

    /// <summary>
    /// Fills data, bands, sampleRate and totalDataLength for the current mode and resets the view
    /// to the whole measurement; it runs on the background worker.
    /// </summary>
    private void LoadData()
    {
        if (dataMode == SS3DDataMode.FFT)
        {
            LoadFFT();
        }
        else
        {
            data = new List<DataBlock>();
            try
            {
                if (dataMode == SS3DDataMode.ThirdOctave)
                {
                    // Each tuple holds a timestamp and raw levels. The start position is seconds
                    // after the measurement start times the rate, e.g. 2.5 s at 8 positions per
                    // second gives 20.
                    var dataList = core.GetThirdOctaveTimeHistory(measurement, out sampleRate, out parameterData);

                    // The band count comes from the band definition, not from the level rows.
                    bands = OctaveHelper.GetThirdOctaveBands(parameterData).Length;
                    foreach (var tuple in dataList)
                    {
                        var levels = OctaveTHHelper.ReadLevels(tuple.Item2, parameterData);
                        data.Add(
                            new DataBlock
                            {
                                Start =
                                    (int)(tuple.Item1.Subtract(measurement.StartTime).TotalSeconds * sampleRate),
                                Data = levels
                            });
                    }
                }
                else
                {
                    var dataList = core.GetOctaveTimeHistory(measurement, out sampleRate, out parameterData);

                    bands = OctaveHelper.GetOctaveBands(parameterData).Length;
                    foreach (var tuple in dataList)
                    {
                        var levels = OctaveTHHelper.ReadLevels(tuple.Item2, parameterData);
                        data.Add(
                            new DataBlock
                            {
                                Start =
                                    (int)(tuple.Item1.Subtract(measurement.StartTime).TotalSeconds * sampleRate),
                                Data = levels
                            });
                    }
                }
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the core is rethrown with this message, which
                // bw3d_DoWork recognises so it sets error without logging.
                throw new Exception("NOTIMEHISTORY");
            }

            // The view starts on the whole measurement, e.g. 600 s at 8 positions per second gives
            // 4800 positions.
            totalDataLength = (int)(measurement.TotalDuration.TotalSeconds * sampleRate);
            startPosition = 0;
            endPosition = totalDataLength;
            ostartPosition = 0;
            oendPosition = totalDataLength;
        }
    }

    /// <summary>
    /// Computes FFT band levels for every downloaded snippet into data, one position per FFT block,
    /// and sets bands, sampleRate and totalDataLength to match; when nothing can be analysed, data
    /// is left null.
    /// </summary>
    private void LoadFFT()
    {
        // The rate of the first downloaded snippet decides the FFT size and the band range for all
        // snippets.
        var fs = 16000;

        var avail = false;
        foreach (var snip in snippets)
        {
            if (snip.IsDownloaded)
            {
                fs = snip.SampleRate;
                avail = true;
                break;
            }
        }

        // With no downloaded snippet there is nothing to analyse.
        if (avail == false)
        {
            data = null;
            return;
        }

        // 8000 Hz audio is not analysed; data stays null and the completion handler disables the
        // controls.
        if (fs == 8000)
        {
            data = null;
            return;
        }

        // Playback is stopped through the dispatcher because this code runs on the background
        // worker.
        Dispatcher.Invoke(() => { measControl.StopAudio(); });

        // Opened here and closed at both returns below.
        manager.Open();

        // Example: at 48000 Hz with slider index 0, n is 8192, which is about 5.86 Hz per bin and
        // 0.17 s per position.
        var n = FFT_BLOCK_SIZE_16[fftBlockSize];
        if (fs == 96000)
        {
            n = FFT_BLOCK_SIZE_96[fftBlockSize];
        }
        else if (fs == 48000)
        {
            n = FFT_BLOCK_SIZE_48[fftBlockSize];
        }

        // Counts up until a band's upper edge reaches the lower of half the sample rate and 22500
        // Hz, then steps back one so the top band lies wholly below that limit; at 48000 Hz the
        // loop stops at 54 and keeps 53.
        var maxFreqIndex = 0;
        for (; FCtoFT(NtoFC(maxFreqIndex)) < Math.Min((fs / 2), 22500); maxFreqIndex++)
        {
        }
        maxFreqIndex--;

        // Lowest usable band, from FindLowestBand for this bin spacing.
        var minFreqIndex = FindLowestBand((double)fs / (double)n);

        // With indices -28 to 53 this gives 82 bands, 82 names and 83 edges.
        freqBands = new double[maxFreqIndex - minFreqIndex + 2];
        fftBandNames = new string[freqBands.Length - 1];

        // Each band stores its lower edge at its offset from minFreqIndex; names switch to kHz
        // from 1000 Hz up.
        for (var i = minFreqIndex; i <= maxFreqIndex; i++)
        {
            var fC = NtoFC(i);
            var fB = FCtoFB(fC);

            freqBands[i - minFreqIndex] = fB;

            if (fC >= 1000)
            {
                fftBandNames[i - minFreqIndex] = Math.Round(fC / 1000, 2) + "kHz";
            }
            else
            {
                fftBandNames[i - minFreqIndex] = Math.Round(fC, 0) + "Hz";
            }
        }

        // The final entry is the upper edge of the top band, which closes the last band.
        var fCLast = NtoFC(maxFreqIndex);
        var fTLast = FCtoFT(fCLast);
        freqBands[freqBands.Length - 1] = fTLast;

        // The window is computed once for size n and indexed by sample position within each block.
        window = new double[n];
        for (var i = 0; i < n; i++)
        {
            window[i] = AudioTools.Window(fftWindowFunction, i, n);
        }
        freqScale = MathNet.Numerics.IntegralTransforms.Fourier.FrequencyScale(n, fs);

        // CUDA is used only when settings enable it, a supported device and OS are present and the
        // libraries check out; any exception during this check means MathNet is used.
        var useCUDA = false;
        try
        {
            if (core.Settings.EnableCUDA && CudaHelper.HasSupportedDevices && CudaHelper.IsOSSupported)
            {
                useCUDA = CudaHelper.CheckLibraries();
                CudaHelper.PreloadLibraries();

                if (busyAdorner != null)
                {
                    busyAdorner.ElementToShow.SetCUDA(string.Format(Goldfish.Languages.Language.FFTUsing_, "NVIDIA " + CudaHelper.DeviceName));
                }
            }
        }
        catch (Exception)
        {
            useCUDA = false;
        }

        // Total positions are the whole FFT blocks across the measurement, e.g. 60 s at 48000 Hz
        // with n 8192 gives 351.
        totalDataLength = (int)(measurement.Duration.TotalSeconds * fs / n);

        var blockId = 0;
        data = new List<DataBlock>();

        // blockId runs across snippets: the gap since the previous snippet's end, counted in
        // blocks, is added before each snippet, and the FFT routines add one for each row stored.
        var prevSnipTime = measurement.StartTime;
        var anyAvail = false;
        foreach (var snip in snippets)
        {
            // Snippets flagged NotDownloaded or missing from the manager are skipped, which leaves
            // a gap in positions.
            if ((snip.NotDownloaded == false) && (manager.Exists(snip)))
            {
                anyAvail = true;
                var tmpPos = (int)(snip.StartTime.Subtract(prevSnipTime).TotalSeconds * fs / n);
                blockId += tmpPos;

                var block = new DataBlock
                {
                    Start = blockId
                };
                data.Add(block);

                // If CUDA throws, this snippet and all later ones go through MathNet.
                if (useCUDA)
                {
                    try
                    {
                        CudaFFT(snip, ref blockId, block);
                    }
                    catch (Exception exception)
                    {
                        Logger.Information(exception, LOGGER_CATEGORY_ERROR, "CUDA problem, reverting to MathNet");
                        useCUDA = false;
                    }
                }

                if (!useCUDA)
                {
                    MathNetFFT(snip, ref blockId, block);
                }

                prevSnipTime = snip.EndTime;

                if (busyAdorner != null)
                {
                    // Progress is the share of positions done, e.g. block 175 of 350 shows 50
                    // percent.
                    busyAdorner.ElementToShow.SetProgress((int)Math.Round((float)blockId / (float)totalDataLength * 100, 0));
                }
            }
        }

        // Having no readable snippet at all counts as an error rather than an empty graph.
        if (!anyAvail)
        {
            data = null;
            error = true;
            manager.Close();
            return;
        }

        bands = fftBandNames.Length;
        // Positions per second used by all time conversions, e.g. 48000 / 8192 is about 5.86.
        sampleRate = (float)fs / (float)n;

        startPosition = 0;
        endPosition = totalDataLength;
        ostartPosition = 0;
        oendPosition = totalDataLength;

        manager.Close();
    }

    /// <summary>
    /// Steps the band index down from 0 while the band's lower edge is at least 20 Hz and its width
    /// spans at least two FFT bins. It returns the index at which the loop stopped, which is the
    /// first index counting down whose band fails either test, or 0 if band 0 already fails.
    /// </summary>
    private static int FindLowestBand(double freqResolution)
    {
        var minFreqIndex = 0;
        double tmpResolution;

        double fTLast, fBLast;
        do
        {
            var fCLast = NtoFC(minFreqIndex);
            fTLast = FCtoFT(fCLast);
            fBLast = FCtoFB(fCLast);

            // Width in bins is band width over bin spacing. Bands are about 5.76 percent of their
            // centre wide, so at 5.86 Hz per bin two bins need a centre near 204 Hz, and the loop
            // stops at index -28, about 200 Hz.
            tmpResolution = (fTLast - fBLast) / freqResolution;
            minFreqIndex--;
        } while ((fBLast >= 20) && (tmpResolution >= 2));
        minFreqIndex++;

        return minFreqIndex;
    }

    /// <summary>
    /// Keeps the same blockId bookkeeping as MathNetFFT, but reads ten blocks per pass into one
    /// device buffer and one host spectrum buffer and then splits the band levels per block. Device
    /// memory is allocated for each snippet and freed at the end.
    /// </summary>
    private void CudaFFT(AudioSnippet snippet, ref int blockId, DataBlock dataBlock)
    {
        var wave = manager.GetStream<GFWaveStream>(snippet, false);

        var blockSize = FFT_BLOCK_SIZE_16[fftBlockSize];
        if (wave.SampleRate == 96000)
        {
            blockSize = FFT_BLOCK_SIZE_96[fftBlockSize];
        }
        else if (wave.SampleRate == 48000)
        {
            blockSize = FFT_BLOCK_SIZE_48[fftBlockSize];
        }
        var blockCount = 10;

        var ctx = new ManagedCuda.CudaContext(0, false);
        // Buffers hold blockCount blocks of blockSize real samples, and the same count of complex
        // values.
        var devData = ctx.AllocateMemory(blockSize * blockCount * ManagedCuda.VectorTypes.cuFloatReal.SizeOf);
        var devFFT = ctx.AllocateMemory(blockSize * blockCount * ManagedCuda.VectorTypes.cuFloatComplex.SizeOf);

        // Rows are whole blocks only, e.g. 480000 samples at 8192 per block gives 58 rows.
        var totalCount = (int)((wave.Length / wave.BytesPerSample) / blockSize);

        dataBlock.Data = new float[totalCount][];

        // Stops at the end of the stream, at the end of the measurement, or once every row of this
        // block has been filled.
        while (wave.CanRead && blockId < totalDataLength && blockId - dataBlock.Start < totalCount)
        {
            var samples = wave.ReadInts(blockSize * blockCount);
            if (samples.Length == 0)
            {
                break;
            }

            // A negative blockId is counted up by one per read, without storing rows.
            if (blockId < 0)
            {
                blockId++;
            }
            else
            {
                var floats = new ManagedCuda.VectorTypes.cuFloatReal[blockSize * blockCount];
                for (var i = 0; i < samples.Length; i++)
                {
                    // The window index wraps per block, so each packed block gets the full window.
                    floats[i] = new ManagedCuda.VectorTypes.cuFloatReal() { real = (float)(samples[i] * window[i % blockSize]) };
                }

                ctx.CopyToDevice(devData, floats);

                var fftBuffer = new ManagedCuda.VectorTypes.cuFloatComplex[floats.Length];
                ctx.CopyToHost(fftBuffer, devFFT);

                // Levels for all blocks are packed block by block: band i of block j is at i +
                // bands * j.
                var bandData = new double[(freqBands.Length - 1) * blockCount];
                ExtractFreqBandsFromSpectrum(fftBuffer, freqScale, ref bandData, blockCount, blockSize, freqBands);
                var calGain = GetCalOffset_CUDA(wave);

                for (var j = 0; j < blockCount; j++)
                {
                    for (var i = 0; i < freqBands.Length - 1; i++)
                    {
                        // Rows past the end of this block are dropped, which happens when the last
                        // pass covers more blocks than remain.
                        if (blockId + j - dataBlock.Start < dataBlock.Data.Count)
                        {
                            if (i == 0)
                            {
                                // A row is allocated when its first band is written.
                                dataBlock.Data[blockId + j - dataBlock.Start] = new float[freqBands.Length - 1];
                            }

                            dataBlock.Data[blockId + j - dataBlock.Start][i] = (float)(bandData[i + (freqBands.Length - 1) * j] + calGain);
                        }
                    }
                }

                blockId += blockCount;

                // Near the end the count shrinks to the positions left, e.g. blockId 350 of 351
                // leaves 1.
                if (blockId + blockCount > totalDataLength)
                {
                    blockCount = totalDataLength - blockId;
                }

                // Progress is reported only when blockId lands on a multiple of 100.
                if ((blockId % 100 == 0) && (busyAdorner != null))
                {
                    busyAdorner.ElementToShow.SetProgress((int)Math.Round((float)blockId / (float)totalDataLength * 100, 0));
                }
            }
        }

        wave.Dispose();

        ctx.FreeMemory(devData);
        ctx.FreeMemory(devFFT);
    }

    /// <summary>
    /// Reads one FFT block at a time from the snippet, windows it, transforms it with MathNet and
    /// stores its calibrated band levels as one row of block, adding one to blockId for each row
    /// stored.
    /// </summary>
    private void MathNetFFT(AudioSnippet snippet, ref int blockId, DataBlock block)
    {
        var wave = manager.GetStream<GFWaveStream>(snippet, false);

        var n = FFT_BLOCK_SIZE_16[fftBlockSize];
        if (wave.SampleRate == 96000)
        {
            n = FFT_BLOCK_SIZE_96[fftBlockSize];
        }
        else if (wave.SampleRate == 48000)
        {
            n = FFT_BLOCK_SIZE_48[fftBlockSize];
        }

        // Trailing samples shorter than a full block are not analysed.
        var totalCount = (int)((wave.Length / wave.BytesPerSample) / n);
        block.Data = new float[totalCount][];

        while (wave.CanRead && blockId < totalDataLength && blockId - block.Start < totalCount)
        {
            var samples = wave.ReadInts(n);
            if (samples.Length == 0)
            {
                break;
            }

            if (blockId < 0)
            {
                blockId++;
            }
            else
            {
                var fftBuffer = new Complex[n];
                // A short final read leaves the rest of the buffer at zero.
                for (var i = 0; i < samples.Length; i++)
                {
                    var tmpSample = new Complex(samples[i] * window[i], 0);
                    fftBuffer[i] = tmpSample;
                }

                // The transform runs in place, so the spectrum replaces the samples.
                MathNet.Numerics.IntegralTransforms.Fourier.Forward(fftBuffer);
                var bandData = new double[freqBands.Length - 1];

                ExtractFreqBandsFromSpectrum(fftBuffer, freqScale, ref bandData, freqBands);
                // The same calibration offset in dB is added to every band of this row.
                var calGain = GetCalOffset_MathNet(wave);

                for (var i = 0; i < bandData.Length; i++)
                {
                    if (i == 0)
                    {
                        block.Data[blockId - block.Start] = new float[bandData.Length];
                    }

                    block.Data[blockId - block.Start][i] = (float)(bandData[i] + calGain);
                }

                blockId++;

                if ((blockId % 100 == 0) && (busyAdorner != null))
                {
                    busyAdorner.ElementToShow.SetProgress((int)Math.Round((float)blockId / (float)totalDataLength * 100, 0));
                }
            }
        }

        wave.Dispose();
    }

    /// <summary>
    /// Offset in dB added to MathNet band levels: minus the microphone sensitivity, plus 20·log10
    /// of the calibration gain, plus fixed terms, with a further fixed subtraction for 24-bit and
    /// 32-bit audio.
    /// </summary>
    private static double GetCalOffset_MathNet(GFWaveStream wave)
    {
        var calA = wave.Calibration;
        var calGain = -58.75 - calA.micSensitivity + 2 * (10.0 * Math.Log10(calA.calGain));
        calGain += 3.5;

        if ((wave.BitsPerSample == 32) || (wave.BitsPerSample == 24))
        {
            calGain -= 49.95;
        }

        return calGain;
    }

    /// <summary>
    /// Same structure as GetCalOffset_MathNet, with the fixed terms used on the CUDA path; each
    /// variant is paired with its own FFT routine.
    /// </summary>
    private static double GetCalOffset_CUDA(GFWaveStream wave)
    {
        var calA = wave.Calibration;
        var calGain = -58.75 - calA.micSensitivity + 2 * (10.0 * Math.Log10(calA.calGain));
        calGain += -38.64;

        if ((wave.BitsPerSample == 32) || (wave.BitsPerSample == 24))
        {
            calGain -= 52.96;
        }

        return calGain;
    }

    /// <summary>
    /// Centre frequency of band N, in twelve steps per factor of 10^0.3 (about an octave) around
    /// 1000 Hz: N 0 is 1000 Hz, N 12 about 1995 Hz and N -12 about 501 Hz.
    /// </summary>
    internal static double NtoFC(int N)
    {
        return 1000 * Math.Pow(10, ((0.3 * (N)) / 12));
    }

    /// <summary>
    /// Lower band edge: the centre divided by 10^(0.3/24), about 1.0292, so 1000 Hz gives about
    /// 971.6 Hz.
    /// </summary>
    internal static double FCtoFB(double fC)
    {
        return fC / Math.Pow(10, 0.3 / 12 / 2d);
    }

    /// <summary>
    /// Upper band edge: the centre times about 1.0292, so 1000 Hz gives about 1029.2 Hz.
    /// </summary>
    internal static double FCtoFT(double fC)
    {
        return fC * Math.Pow(10, 0.3 / 12 / 2d);
    }

    /// <summary>
    /// Turns one spectrum into band levels. It skips bins below the first edge, then for each band
    /// sums 2·|X|² over the bins below the band's upper edge and stores 10·log10 of the sum; bins
    /// are consumed in order, so freq must rise across the band range.
    /// </summary>
    internal static void ExtractFreqBandsFromSpectrum(Complex[] Spectrum, double[] freq, ref double[] Data, double[] freqBands)
    {
        var pos = 0;
        for (; freq[pos] < freqBands[0]; pos++)
        {
        }

        for (var b = 1; b < freqBands.Length; b++)
        {
            double sum = 0;
            var c = 0;
            for (; freq[pos] < freqBands[b]; pos++)
            {
                // An empty band would leave the sum at 0 and store negative infinity; a band at
                // least two bins wide, as FindLowestBand selects, always holds a bin.
                sum += 2 * (Spectrum[pos].MagnitudeSquared());
                c++;
            }

            Data[b - 1] = 10 * Math.Log10(sum);
        }
    }

    /// <summary>
    /// Batch version for the packed CUDA layout: spectrum r starts at r·(BLOCKSIZE/2 + 1), so with
    /// 8192-point blocks spectrum 2 starts at 8194, and its bands are written starting at r times
    /// the band count.
    /// </summary>
    internal static void ExtractFreqBandsFromSpectrum(ManagedCuda.VectorTypes.cuFloatComplex[] Spectrum, double[] freq, ref double[] Data, int BLOCKCOUNT, int BLOCKSIZE, double[] freqBands)
    {
        for (var r = 0; r < BLOCKCOUNT; r++)
        {
            var offset = ((BLOCKSIZE / 2) + 1) * r;
            var outOffset = (freqBands.Length - 1) * r;

            var pos = 0;
            for (; freq[pos] < freqBands[0]; pos++)
            {
            }

            for (var b = 1; b < freqBands.Length; b++)
            {
                double sum = 0;
                var c = 0;

                for (; freq[pos] < freqBands[b]; pos++)
                {
                    var val = Spectrum[pos + offset];
                    sum += 2 * (Math.Pow(val.real, 2) + Math.Pow(val.imag, 2));
                    c++;
                }

                Data[b - 1 + outOffset] = 10 * Math.Log10(sum);
            }
        }
    }

    /// <summary>
    /// Turns display rows into points: X is the band index, spread by extraWidth in 1/1-octave
    /// mode; Y is the level rounded to the measurement's decimals; Z is the row plus zOffset. Y is
    /// then scaled so max becomes 10.
    /// </summary>
    private void CreatePointsList(float[][] data, int zOffset)
    {
        pointsList = new List<Point3D>();
        max = 0;
        // min starts at 140 and skips exact zeros, which mark rows that no data reached.
        min = 140;
        extraWidth = 0;

        if (dataMode == SS3DDataMode.Octave)
        {
            extraWidth = 2;
        }

        for (var i = 0; i < data.Length; i++)
        {
            for (var j = 0; j < bands; j++)
            {
                double tmp = data[i][j];
                if (measurement.Show2DecimalPlaces)
                {
                    tmp = Math.Round(tmp, 2);
                }
                else
                {
                    tmp = Math.Round(tmp, 1);
                }

                pointsList.Add(new Point3D(j + (j * extraWidth), tmp, i + zOffset));
                if (tmp > max)
                {
                    max = tmp;
                }

                if (tmp < min && tmp != 0)
                {
                    min = tmp;
                }
            }
        }

        // In fly mode the fixed overall range replaces the view's own, so every segment gets the
        // same heights and colours.
        if ((overallMin >= 0) && (overallMax >= 0))
        {
            min = overallMin;
            max = overallMax;
        }

        for (var i = 0; i < pointsList.Count; i++)
        {
            var p = pointsList[i];
            // Example: with max 80, a level of 60 dB becomes Y 7.5.
            p.Y = ((p.Y / max) * 10);
            pointsList[i] = p;
        }
    }

    #endregion data

    #region VIEWPORT_GENERATION

    /// <summary>
    /// Calculates the approximation (find max).
    /// </summary>
    private void CalculateApproximation(out float[][] dataMax)
    {
        // Reduces positions startPosition to endPosition into rows of per-band maxima, pixels
        // positions per row; a range of 1000 gives 20 per row and 50 rows, and a range of 30 gives
        // 1 per row and 30 rows.
        var start = startPosition;
        var inRange = endPosition - startPosition;

        var blocks = viewWidth_Blocks;
        var pixels = (int)(inRange / (float)viewWidth_Blocks);
        if (pixels < 1)
        {
            pixels = 1;
            blocks = inRange;
        }

        var newListMax = new List<float[]>(blocks);

        for (var i = 0; i < blocks; i++)
        {
            //createValues
            newListMax.Add(new float[bands]);
        }

        // Each band is processed in turn, walking every block that overlaps the view in groups of
        // positions; a row's index comes from the group's offset to the view start divided by
        // pixels, and rows no block reaches stay 0.
        for (var bandC = 0; bandC < bands; bandC++)
        {
            foreach (var block in data)
            {
                //past end
                if (block.Start > inRange + start)
                {
                    break;
                }

                // Blocks are in position order, so the first block starting past the view ends the
                // scan; blocks ending before the view or starting below 0 are skipped.
                if (start > block.End || block.Start < 0)
                {
                    continue;
                }

                var dataPos = block.Start - start;

                while ((dataPos - block.Start < block.Data.Count) && dataPos < inRange + start)
                {
                    var startBlock = Math.Max(dataPos - block.Start, 0);
                    var count = pixels;
                    // Near the block end, a group takes in the remainder when fewer than two full
                    // groups are left, e.g. 95 rows, a start of 80 and 10 per group give one group
                    // of 15 covering 80 to 94.
                    if (startBlock + pixels + pixels > block.Data.Count)
                    {
                        count += block.Data.Count - (startBlock + pixels);
                    }

                    if (dataPos - block.Start < 0)
                    {
                        dataPos += count;
                        continue;
                    }

                    var unStartedPos = Math.Max(dataPos - start, count) - count;
                    var i = unStartedPos / pixels;
                    // Groups that fall past the last row are dropped.
                    if (i >= newListMax.Capacity)
                    {
                        break;
                    }

                    // The maximum starts at 0, so negative levels show as 0; each row keeps its
                    // largest level, which is why the readout labels it Max.
                    float max = 0;
                    for (var j = 0; j < count; j++)
                    {
                        if ((block.Data[startBlock + j][bandC]) > max)
                        {
                            max = block.Data[startBlock + j][bandC];
                        }

                        dataPos++;
                    }

                    newListMax[i][bandC] = max;
                }
            }
        }

        // Only the last row is checked, and it is removed if every band is zero, so the graph does
        // not end in a flat row.
        if (newListMax.Count > 0)
        {
            var allZeroes = true;
            foreach (var v in newListMax[newListMax.Count - 1])
            {
                if (v != 0)
                {
                    allZeroes = false;
                    break;
                }
            }

            if (allZeroes)
            {
                newListMax.RemoveAt(newListMax.Count - 1);
            }
        }

        dataMax = newListMax.ToArray();
    }

    /// <summary>
    /// Generates the graph based on the given data.
    /// </summary>
    private void GenerateGraph()
    {
        GenerateGraph(0);
    }

    /// <summary>
    /// Generates the graph based on the given data.
    /// </summary>
    /// <param name="zOffset">The z offset.
    /// All points are generated with this offset</param>
    private void GenerateGraph(int zOffset)
    {
        // A z offset outside 0 to totalDataLength draws nothing and leaves the previous mesh
        // buffers in place.
        if (zOffset > totalDataLength || zOffset < 0)
        {
            return;
        }

        if (data == null)
        {
            return;
        }

        // Marks a redraw as pending so play ticks and slider changes wait; ShowGraphModel clears
        // the flag.
        redrawInProgress = true;

        float[][] dataDis;
        CalculateApproximation(out dataDis);

        CreatePointsList(dataDis, zOffset);

        var index = 0;
        // Floor height in scaled units is the view minimum, or 0 if that lies above 0; e.g. min 40
        // and max 80 give 5, so the floor is at 0.
        var scaledMin = (min / max) * 10;
        if (scaledMin > 0)
        {
            scaledMin = 0;
        }

        // An empty point list makes the indexing below throw ArgumentOutOfRangeException; that and
        // OutOfMemoryException are caught, and the buffers stay as far as they got, unfrozen.
        try
        {
            positions = new Point3DCollection();
            indices = new Int32Collection();
            normals = new Vector3DCollection();
            textureCoords = new PointCollection();
            // Bar mode draws one box per point, then the base plate as two opposite-facing quads
            // spanning the first and last rows and bands, widened by the bar half-width.
            if (displayMode == SS3DDisplayMode.Bar)
            {
                for (var i = 0; i < pointsList.Count; i++)
                {
                    CreateBar(pointsList[i], scaledMin, ref index);
                }

                CreateSquare(new Point3D(pointsList[pointsList.Count - bands].X - barWidth - (extraWidth / 2),
                        scaledMin, pointsList[pointsList.Count - bands].Z + barWidth),
                    new Point3D(pointsList[pointsList.Count - 1].X + barWidth + (extraWidth / 2), scaledMin,
                        pointsList[pointsList.Count - 1].Z + barWidth),
                    new Point3D(pointsList[bands - 1].X + barWidth + (extraWidth / 2), scaledMin,
                        pointsList[bands - 1].Z - barWidth),
                    new Point3D(pointsList[0].X - barWidth - (extraWidth / 2), scaledMin,
                        pointsList[0].Z - barWidth), ref index);
                CreateSquare(new Point3D(pointsList[0].X - barWidth - (extraWidth / 2), scaledMin,
                        pointsList[0].Z - barWidth),
                    new Point3D(pointsList[bands - 1].X + barWidth + (extraWidth / 2), scaledMin,
                        pointsList[bands - 1].Z - barWidth),
                    new Point3D(pointsList[pointsList.Count - 1].X + barWidth + (extraWidth / 2), scaledMin,
                        pointsList[pointsList.Count - 1].Z + barWidth),
                    new Point3D(pointsList[pointsList.Count - bands].X - barWidth - (extraWidth / 2),
                        scaledMin, pointsList[pointsList.Count - bands].Z + barWidth), ref index);
            }
            else
            {
                // Surface mode starts with the front skirt between row 0 and the floor, two
                // triangles per gap between bands.
                for (var i = 0; i < bands - 1; i++)
                {
                    //first triangle
                    CreateTriangle(pointsList[i],
                        new Point3D(pointsList[i + 1].X, scaledMin, pointsList[i + 1].Z),
                        new Point3D(pointsList[i].X, scaledMin, pointsList[i].Z), ref index);
                    //second triangle
                    CreateTriangle(pointsList[i], pointsList[i + 1],
                        new Point3D(pointsList[i + 1].X, scaledMin, pointsList[i + 1].Z), ref index);
                }

                // pointsList.Count - 2·bands is the first index of the second-to-last row, so i
                // visits every row that has a next row. Each cell gets two triangles, then side
                // skirts run down to the floor at the first band, whose X is 0, and at the last
                // band.
                for (var i = 0; i <= pointsList.Count - (bands * 2); i += bands)
                {
                    for (var j = 0; j < bands - 1; j++)
                    {
                        //first triangle
                        CreateTriangle(pointsList[j + i], pointsList[j + i + bands], pointsList[j + i + 1],
                            ref index);
                        //second triangle
                        CreateTriangle(pointsList[j + i + 1], pointsList[j + i + bands],
                            pointsList[j + i + bands + 1], ref index);
                    }

                    //row1
                    CreateTriangle(new Point3D(0, scaledMin, pointsList[i].Z),
                        new Point3D(0, scaledMin, pointsList[i].Z + 1), pointsList[i],
                        ref index);
                    CreateTriangle(new Point3D(0, scaledMin, pointsList[i].Z + 1),
                        pointsList[i + bands], pointsList[i], ref index);

                    //row bandwith
                    CreateTriangle(
                        new Point3D(pointsList[bands - 1].X, scaledMin,
                            pointsList[i + bands - 1].Z + 1),
                        new Point3D(pointsList[bands - 1].X, scaledMin, pointsList[i + bands - 1].Z),
                        pointsList[i + bands - 1], ref index);
                    CreateTriangle(pointsList[i + bands + bands - 1],
                        new Point3D(pointsList[bands - 1].X, scaledMin,
                            pointsList[i + bands - 1].Z + 1), pointsList[i + bands - 1], ref index);
                }

                // Back skirt from the last row down to the floor, wound opposite to the front
                // skirt.
                var start = pointsList.Count - bands;
                for (var i = 0; i < bands - 1; i++)
                {
                    //first triangle
                    CreateTriangle(new Point3D(pointsList[i + start + 1].X, scaledMin,
                            pointsList[i + start + 1].Z), pointsList[i + start],
                        new Point3D(pointsList[i + start].X, scaledMin, pointsList[i + start].Z), ref index);
                    //second triangle
                    CreateTriangle(pointsList[i + start + 1], pointsList[i + start],
                        new Point3D(pointsList[i + start + 1].X, scaledMin, pointsList[i + start + 1].Z),
                        ref index);
                }

                // Floor quad across the four corners of the grid.
                CreateSquare(
                    new Point3D(pointsList[pointsList.Count - bands].X, scaledMin,
                        pointsList[pointsList.Count - bands].Z),
                    new Point3D(pointsList[pointsList.Count - 1].X, scaledMin,
                        pointsList[pointsList.Count - 1].Z),
                    new Point3D(pointsList[bands - 1].X, scaledMin, pointsList[bands - 1].Z),
                    new Point3D(pointsList[0].X, scaledMin, pointsList[0].Z), ref index);
            }

            // Frozen collections can be used on a thread other than the one that built them, which
            // ShowGraphModel needs after a worker build.
            if (positions.CanFreeze)
            {
                positions.Freeze();
            }

            if (indices.CanFreeze)
            {
                indices.Freeze();
            }

            if (normals.CanFreeze)
            {
                normals.Freeze();
            }

            if (textureCoords.CanFreeze)
            {
                textureCoords.Freeze();
            }
        }
        catch (OutOfMemoryException)
        {
        }
        catch (ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>
    /// Shows the graph.
    /// </summary>
    public void ShowGraph()
    {
        // The material is built once, on the first call.
        if (loading)
        {
            material = SetPseudoMaping();
        }

        // Slider, tick bar and listeners are reset to the whole measurement only on first load, a
        // data mode change or an FFT reload; other redraws keep the current selection.
        if (loading || (previousDataMode != dataMode) || fftRefresh)
        {
            sldDataRange.Visibility = Visibility.Visible;
            sldDataRange.Maximum = totalDataLength;
            sldDataRange.SelectionStart = 0;
            sldDataRange.SelectionEnd = totalDataLength;

            timeTickBar.Maximum = totalDataLength / sampleRate;
            // Aims at about ten ticks, e.g. 600 s of data gives a tick every 60 s.
            timeTickBar.TickFrequency = Math.Round((totalDataLength / sampleRate) / 10, 0);

            InvokeScrollChanged(measurement.StartTime, measurement.StartTime.Add((totalDataLength / sampleRate).FromSecondsAccurately()));

            // With no more positions than display rows there is nothing to scroll, so the range,
            // play and fly controls are disabled.
            if (totalDataLength <= viewWidth_Blocks)
            {
                sldDataRange.Visibility = Visibility.Hidden;
                sldDataRange.IsEnabled = false;
                btnFly.IsEnabled = false;
                btnPlay.IsEnabled = false;
            }
        }

        if (model != null)
        {
            mainViewport.Children.Remove(model);
        }

        // With no data the old model is removed and nothing replaces it.
        if (data != null)
        {
            model = ShowGraphModel();
            mainViewport.Children.Add(model);
        }

        loading = false;
        previousDataMode = dataMode;
        fftRefresh = false;

        // The scale bar shows the range that CreatePointsList used.
        ScaleBar.SetScale(max, min);
    }

    /// <summary>
    /// A null bitmap hides the slider background image.
    /// </summary>
    public void SetSliderBackground(BitmapSource bmpSource)
    {
        if (bmpSource != null)
        {
            imgTHSlider.Source = bmpSource;
            imgTHSlider.Visibility = Visibility.Visible;
        }
        else
        {
            imgTHSlider.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Wraps the mesh buffers in a model and centres it. X shifts by half the band span, which is 3
    /// units per band in 1/1-octave mode, and Z by half the row count; e.g. 31 bands and 50 rows
    /// give -15 and -25.
    /// </summary>
    private ModelVisual3D ShowGraphModel()
    {
        var meshGeometry3D = new MeshGeometry3D
        {
            Positions = positions, TriangleIndices = indices, Normals = normals, TextureCoordinates = textureCoords
        };

        var geometricModel = new GeometryModel3D(meshGeometry3D, material);

        var visual = new ModelVisual3D();
        var w = bands;
        if (DataMode == SS3DDataMode.Octave)
        {
            w = bands * 3;
        }

        visual.Transform =
            new TranslateTransform3D((double)(-(w / 2)), 0, (double)(-(pointsList.Count / bands / 2)));
        visual.Content = geometricModel;
        // Clears the flag that GenerateGraph set, so the next play tick or slider change can
        // redraw.
        redrawInProgress = false;

        return visual;
    }

    private static int timesPainted = 0;

    /// <summary>
    /// Counts frames and writes the count once a second; the counters are static, so all instances
    /// share them.
    /// </summary>
    private void CompositionTarget_Rendering(object sender, EventArgs e)
    {
        timesPainted++;

        if (DateTime.Now - recentTime > TimeSpan.FromSeconds(1))
        {
            FPSCounter.Text = "FPS: " + timesPainted.ToString();
            timesPainted = 0;

            recentTime = DateTime.Now;
        }
    }

    /// <summary>
    /// Appends three vertices of its own with one flat normal, so each triangle is shaded flat, and
    /// gives each vertex a texture coordinate from its level; count is the running vertex index.
    /// </summary>
    private void CreateTriangle(Point3D p0, Point3D p1, Point3D p2, ref int count)
    {
        positions.Add(p0);
        positions.Add(p1);
        positions.Add(p2);

        indices.Add(count);
        indices.Add(count + 1);
        indices.Add(count + 2);

        var normal = CalculateNormal(p0, p1, p2);
        normals.Add(normal);
        normals.Add(normal);
        normals.Add(normal);

        // Undoes the height scaling and normalises into the colour range, e.g. max 80, min 40 and
        // Y 7.5 give 60 dB and 0.5.
        double tmpMax = (p0.Y / 10.0 * max - min) / (max - min);
        textureCoords.Add(GetMappingPosition(tmpMax));

        tmpMax = (p1.Y / 10.0 * max - min) / (max - min);
        textureCoords.Add(GetMappingPosition(tmpMax));

        tmpMax = (p2.Y / 10.0 * max - min) / (max - min);
        textureCoords.Add(GetMappingPosition(tmpMax));

        count += 3;
    }

    /// <summary>
    /// Unnormalised cross product of the first two edges; the vertex order decides which way it
    /// points.
    /// </summary>
    private Vector3D CalculateNormal(Point3D p0, Point3D p1, Point3D p2)
    {
        var v0 = new Vector3D(p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z);
        var v1 = new Vector3D(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z);
        return Vector3D.CrossProduct(v0, v1);
    }

    /// <summary>
    /// Draws a 64 by 64 colour ramp: row i, column k holds PseudoColor of (64i + k) / 4095, so the
    /// 4096 pixels run from 0 at the top left to 1 at the bottom right, and GetMappingPosition
    /// finds the pixel for a value.
    /// </summary>
    private static unsafe Material SetPseudoMaping()
    {
        var h = 4095;
        var bmp = new WriteableBitmap(64, 64, 96, 96, PixelFormats.Bgr24, null);
        bmp.Lock();
        var pBackBuffer = (byte*)bmp.BackBuffer;
        var stride = bmp.BackBufferStride;
        for (var i = 0; i < 64; i++)
        {
            for (var k = 0; k < 64; k++)
            {
                // Bgr24 stores blue, green and red at three bytes per column, with rows stride
                // bytes apart.
                var color = PseudoColor((i * 64 + k) / (double)h);
                (pBackBuffer + i * stride)[k * 3] = color.B;
                (pBackBuffer + (i) * stride + k * 3)[1] = color.G;
                (pBackBuffer + (i) * stride + k * 3)[2] = color.R;
            }
        }

        bmp.AddDirtyRect(new Int32Rect(0, 0, 64, 64));
        bmp.Unlock();

        var kleuren = new ImageBrush(bmp) { ViewportUnits = BrushMappingMode.Absolute };

        var textureInput = new DiffuseMaterial { Brush = kleuren };
        // Frozen, so the one material can be shared by every model.
        if (textureInput.CanFreeze)
        {
            textureInput.Freeze();
        }

        return textureInput;
    }

    /// <summary>
    /// Maps 0 to 1, clamped, onto a ramp from blue through cyan, green and yellow to red in four
    /// equal parts: 0 is pure blue, 0.5 pure green and 1 pure red. The values named fB and fR end
    /// up in the red and blue channels respectively.
    /// </summary>
    private static Color PseudoColor(double k)
    {
        if (k < 0)
        {
            k = 0;
        }

        if (k > 1)
        {
            k = 1;
        }

        const double G = 0;
        var fB = 0.0;
        var fG = G;
        var fR = G;

        fB = G;
        if (k < 1.0 / 4.0)
        {
            fB = 0.0;
            fG = 4.0 * k;
            fR = 1.0;
        }
        else if (k < 1.0 / 2.0)
        {
            fB = 0.0;
            fG = 1.0;
            fR = 1.0 - 4.0 * (k - 1.0 / 4.0);
        }
        else if (k < 3.0 / 4.0)
        {
            fB = 4.0 * (k - 1.0 / 2.0);
            fG = 1.0;
            fR = 0.0;
        }
        else
        {
            fB = 1.0;
            fG = 1.0 - 4.0 * (k - (3.0 / 4.0));
            fR = 0.0;
        }

        var iR = (byte)(fB * 255.0);
        var iG = (byte)(fG * 255.0);
        var iB = (byte)(fR * 255.0);

        var col = Color.FromRgb(iR, iG, iB);

        return col;
    }

    /// <summary>
    /// Inverse of PseudoColor: picks the ramp quarter from which channels dominate, recovers the
    /// value, and returns the same pixel position as the double overload.
    /// </summary>
    private static Point GetMappingPosition(Color color)
    {
        var r = color.R / 255.0;
        var g = color.G / 255.0;
        var b = color.B / 255.0;

        var k = 0.0;
        if ((b >= g) && (b > r))
        {
            k = (1.0 / 4.0) * g;
        }
        else if ((g > b) && (b >= r))
        {
            k = (1.0 / 4.0) + (1.0 / 4.0 * (1 - b));
        }
        else if ((g >= r) && (r > b))
        {
            k = (1.0 / 2.0) + (1.0 / 4.0 * (r));
        }
        else
        {
            k = (3.0 / 4.0) + (1.0 / 4.0 * (1 - g));
        }

        var v = (int)(k * 4095);
        if (v < 0)
        {
            v = 0;
        }

        if (v > 4095)
        {
            v = 4095;
        }

        var y = v / 64;
        var x = v % 64;

        var yf = y;

        return new Point((x / 64.0), (yf / 64.0));
    }

    /// <summary>
    /// Texture coordinate of the pixel holding value k: k times 4095, clamped, split into row v /
    /// 64 and column v % 64; e.g. 0.5 gives 2047, row 31 and column 63, so (0.984, 0.484).
    /// </summary>
    private static Point GetMappingPosition(double k)
    {
        var v = (int)(k * 4095);
        if (v < 0)
        {
            v = 0;
        }

        if (v > 4095)
        {
            v = 4095;
        }

        var y = v / 64;
        var x = v % 64;

        var yf = y;

        return new Point((x / 64.0), (yf / 64.0));
    }

    #endregion VIEWPORT_GENERATION

    #region UI

    /// <summary>
    /// Handles the Loaded event of the UserControl control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Reads the data mode and, for FFT, the size index and window from the controls, then loads
    /// and draws on a background worker behind a busy overlay; bw3d_RunWorkerCompleted finishes on
    /// the UI thread.
    /// </summary>
    public void Load()
    {
        if (radOctave11.IsChecked.Value)
        {
            DataMode = SS3DDataMode.Octave;
            mnuExportFFT.Visibility = Visibility.Collapsed;
        }
        else if (radOctave13.IsChecked.Value)
        {
            DataMode = SS3DDataMode.ThirdOctave;
            mnuExportFFT.Visibility = Visibility.Collapsed;
        }
        else
        {
            DataMode = SS3DDataMode.FFT;
            mnuExportFFT.Visibility = Visibility.Visible;
            btnFFTOptions.Visibility = Visibility.Visible;
            fftBlockSize = (int)sldFFTSize.Value;
            fftWindowFunction = WindowTypeEnumExtension.GetWindowType(cmbFFTWindow.SelectedItem.ToString());
            // Makes ShowGraph reset the slider after the reload, even if FFT was already the mode.
            fftRefresh = true;
        }

        Mouse.SetCursor(Cursors.Wait);
        ShowBusyAdorner(gridMain, gridMain);

        var bw3d = new BackgroundWorker();
        bw3d.RunWorkerCompleted += bw3d_RunWorkerCompleted;
        bw3d.DoWork += bw3d_DoWork;
        bw3d.RunWorkerAsync();
    }

    /// <summary>
    /// Runs off the UI thread: LoadData, then GenerateGraph, which leaves frozen mesh buffers for
    /// the completion handler.
    /// </summary>
    private void bw3d_DoWork(object sender, DoWorkEventArgs e)
    {
        error = false;
        try
        {
            loadingData = true;
            LoadData();
            loadingData = false;

            GenerateGraph();
        }
        catch (Exception ex)
        {
            // The NOTIMEHISTORY message marks an expected lack of data and is not logged.
            if (ex.Message != "NOTIMEHISTORY")
            {
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }

            error = true;
        }
    }

    private void bw3d_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // After Dispose the control is left untouched.
        if (disposed)
        {
            return;
        }

        if (error || data == null)
        {
            // Without data the timeline uses one position per second, so the slider and tick bar
            // still span the measurement.
            totalDataLength = (int)measurement.Duration.TotalSeconds;
            sampleRate = 1;
            startPosition = 0;
            endPosition = totalDataLength;

            ShowGraph();

            btnPlay.IsEnabled = false;
            btnFly.IsEnabled = false;
            btnFFTOptions.IsEnabled = false;

            pnlModeButtons.IsEnabled = false;
            pnlViewButtons.IsEnabled = false;
        }
        else
        {
            ShowGraph();
            RefreshTooltip();

            btnPlay.IsEnabled = true;
            btnFly.IsEnabled = true;
            btnFFTOptions.IsEnabled = true;

            pnlModeButtons.IsEnabled = true;
            pnlViewButtons.IsEnabled = true;
        }

        Mouse.SetCursor(Cursors.Arrow);
        RemoveBusyAdorner(gridMain);
    }

    /// <summary>
    /// Formats the selection as clock times, from the measurement's time of day plus positions
    /// divided by sampleRate, followed by its length.
    /// </summary>
    private void RefreshTooltip()
    {
        tip.IsOpen = false;

        var tmpStr = (Goldfish.Languages.Language.Selection + ": ") + (measurement.TimeOfDay.Add((startPosition / sampleRate).FromSecondsAccurately())).TimeSpanToString(sampleRate, true);
        tmpStr += " - " + (measurement.TimeOfDay.Add((endPosition / sampleRate).FromSecondsAccurately())).TimeSpanToString(sampleRate, true);
        tmpStr += "\n" + DisplayHelper.TimeSpanToString(((endPosition - startPosition) / sampleRate).FromSecondsAccurately());
        tip.Content = tmpStr;
    }

    /// <summary>
    /// Without an adorner layer busyAdorner stays null, and the progress calls in LoadFFT are
    /// skipped.
    /// </summary>
    private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
    {
        busyAdorner = new BusyAdorner(adornedElement);

        var x = AdornerLayer.GetAdornerLayer(parent);
        if (x != null)
        {
            x.Add(busyAdorner);
        }
        else
        {
            busyAdorner = null;
        }
    }

    private void RemoveBusyAdorner(Visual parent)
    {
        if (busyAdorner != null)
        {
            var x = AdornerLayer.GetAdornerLayer(parent);
            if (x != null)
            {
                x.Remove(busyAdorner);
            }

            busyAdorner = null;
        }
    }

    #endregion UI

    /// <summary>
    /// Box for one point: a top at the level and four sides down to the floor, with no bottom face.
    /// Across bands the half-width is barWidth plus half of extraWidth, e.g. 1.4 in 1/1-octave mode
    /// where bands are 3 apart; along time it is barWidth.
    /// </summary>
    private void CreateBar(Point3D point, double scaledMin, ref int count)
    {
        //Calculate extra width
        var extraX = extraWidth;
        if (extraX > 0)
        {
            extraX /= 2;
        }

        //Top
        var topPoint0 = new Point3D(point.X - barWidth - extraX, point.Y, point.Z - barWidth);
        var topPoint1 = new Point3D(point.X + barWidth + extraX, point.Y, point.Z - barWidth);
        var topPoint2 = new Point3D(point.X + barWidth + extraX, point.Y, point.Z + barWidth);
        var topPoint3 = new Point3D(point.X - barWidth - extraX, point.Y, point.Z + barWidth);
        CreateSquare(topPoint0, topPoint1, topPoint2, topPoint3, ref count);

        //Bottom
        var bottomPoint0 = new Point3D(point.X - barWidth - extraX, scaledMin, point.Z - barWidth);
        var bottomPoint1 = new Point3D(point.X + barWidth + extraX, scaledMin, point.Z - barWidth);
        var bottomPoint2 = new Point3D(point.X + barWidth + extraX, scaledMin, point.Z + barWidth);
        var bottomPoint3 = new Point3D(point.X - barWidth - extraX, scaledMin, point.Z + barWidth);
        CreateSquare(bottomPoint2, topPoint2, topPoint1, bottomPoint1, ref count);
        CreateSquare(bottomPoint1, topPoint1, topPoint0, bottomPoint0, ref count);
        CreateSquare(bottomPoint3, topPoint3, topPoint2, bottomPoint2, ref count);
        CreateSquare(bottomPoint0, topPoint0, topPoint3, bottomPoint3, ref count);
    }

    /// <summary>
    /// Two triangles, p3-p2-p1 and p1-p4-p3; the order of the four corners sets which side faces
    /// out.
    /// </summary>
    private void CreateSquare(Point3D p1, Point3D p2, Point3D p3, Point3D p4, ref int count)
    {
        //Triangle 1
        CreateTriangle(p3, p2, p1, ref count);
        //Triangle 2
        CreateTriangle(p1, p4, p3, ref count);
    }

    /// <summary>
    /// In Select, DataPan or middle-button Rotate, clears the hover arrow and any old selection,
    /// starts a new selection or pan at the hit point, and captures the mouse with the cursor
    /// hidden until release.
    /// </summary>
    private void bdrHitTest_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        bdrHitTest.ContextMenu.IsOpen = false;
        // The press time lets the release and the context menu tell a click from a drag.
        mouseDownTime = DateTime.Now;
        if ((mouseMode == SS3DMouseMode.Select) || (mouseMode == SS3DMouseMode.DataPan)
                                                || ((mouseMode == SS3DMouseMode.Rotate) && (e.MiddleButton == MouseButtonState.Pressed)))
        {
            if (labelModel != null)
            {
                mainViewport.Children.Remove(labelModel);
                labelModel = null;

                popTooltip.IsOpen = false;
            }

            if (selectionModel != null)
            {
                mainViewport.Children.Remove(selectionModel);
                selectionModel = null;
            }

            if (mouseMode == SS3DMouseMode.Select)
            {
                selectionModel = new ModelVisual3D();
            }

            mousePosition = e.GetPosition(mainViewport);
            var hitParams = new PointHitTestParameters(mousePosition);

            if (mouseMode == SS3DMouseMode.Select)
            {
                VisualTreeHelper.HitTest(mainViewport, null, SelectStart, hitParams);
            }
            else
            {
                if ((mouseMode == SS3DMouseMode.DataPan)
                    || ((mouseMode == SS3DMouseMode.Rotate) && (e.MiddleButton == MouseButtonState.Pressed)))
                {
                    VisualTreeHelper.HitTest(mainViewport, null, DataPan, hitParams);
                }
            }

            Mouse.Capture(bdrHitTest, CaptureMode.Element);
            bdrHitTest.Cursor = Cursors.None;
        }
    }

    private void bdrHitTest_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only records the press time, for the context menu check.
        bdrHitTest.ContextMenu.IsOpen = false;
        mouseDownTime = DateTime.Now;
    }

    /// <summary>
    /// Suppresses the menu after presses longer than 0.2 s, offers Zoom only while a selection
    /// exists, and offers the full FFT only when each display row is a single FFT position.
    /// </summary>
    private void bdrHitTest_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var tmpMouseUp = DateTime.Now.Subtract(mouseDownTime).TotalSeconds;
        if (tmpMouseUp > 0.2)
        {
            e.Handled = true;
            return;
        }

        if (selectionModel != null)
        {
            mnuZoom.Visibility = Visibility.Visible;
            mnuExport.Visibility = Visibility.Collapsed;
        }
        else
        {
            mnuZoom.Visibility = Visibility.Collapsed;
            mnuExport.Visibility = Visibility.Visible;
        }

        // Positions per display row, e.g. a range of 1000 gives 20; at 1 or less, each row is one
        // block.
        var tmpKipSize = (int)((endPosition - startPosition) / (float)viewWidth_Blocks);
        if (tmpKipSize <= 1 && radFFT.IsChecked.Value)
        {
            mnuFullFFT.Visibility = Visibility.Visible;
            mnuSep.Visibility = Visibility.Visible;
        }
        else
        {
            mnuFullFFT.Visibility = Visibility.Collapsed;
            mnuSep.Visibility = Visibility.Collapsed;
        }

        disableNextMouseMove = true;
    }

    /// <summary>
    /// Every move clears the hover arrow. Drags in Select, DataPan or middle-button Rotate update
    /// the selection or the pan, and a plain hover with no selection shows the value under the
    /// cursor.
    /// </summary>
    private void bdrHitTest_MouseMove(object sender, MouseEventArgs e)
    {
        mainViewport.Children.Remove(labelModel);
        popTooltip.IsOpen = false;

        if (btnFly.IsChecked == true)
        {
            disableNextMouseMove = true;
        }

        if (disableNextMouseMove)
        {
            disableNextMouseMove = false;
            return;
        }

        if (((mouseMode == SS3DMouseMode.Select) || (mouseMode == SS3DMouseMode.DataPan)) && (e.LeftButton == MouseButtonState.Pressed)
            || ((mouseMode == SS3DMouseMode.Rotate) && (e.MiddleButton == MouseButtonState.Pressed)))
        {
            var newMousePosition = e.GetPosition(mainViewport);

            // An unchanged position skips the hit test, so repeated events do not pan twice.
            if (newMousePosition == mousePosition)
            {
                return;
            }

            mousePosition = newMousePosition;
            var hitParams = new PointHitTestParameters(mousePosition);

            if (mouseMode == SS3DMouseMode.Select)
            {
                VisualTreeHelper.HitTest(mainViewport, null, Select, hitParams);
            }
            else
            {
                if ((mouseMode == SS3DMouseMode.DataPan)
                    || ((mouseMode == SS3DMouseMode.Rotate) && (e.MiddleButton == MouseButtonState.Pressed)))
                {
                    VisualTreeHelper.HitTest(mainViewport, null, DataPan, hitParams);
                }
            }
        }
        else if ((selectionModel == null) && (e.LeftButton == MouseButtonState.Released)
                                           && (e.RightButton == MouseButtonState.Released))
        {
            var hitParams = new PointHitTestParameters(e.GetPosition(mainViewport));
            VisualTreeHelper.HitTest(mainViewport, null, HTResult, hitParams);
        }
    }

    /// <summary>
    /// Display row where the current data pan last stood; -1 means no pan is in progress.
    /// </summary>
    private int dataPanPosition = -1;

    /// <summary>
    /// Only hits above the floor count. The first hit records the row; later hits shift the slider
    /// selection by the row change times positions per row, opposite to the drag, e.g. a range of 0
    /// to 1000 (20 per row) dragged from row 10 to 13 asks for -60 to 940.
    /// </summary>
    private HitTestResultBehavior DataPan(HitTestResult rawresult)
    {
        if (rawresult is RayMeshGeometry3DHitTestResult rayMeshResult)
        {
            var point = GetPoint(rayMeshResult);

            //if clicked on chart
            if (point.Y > 0)
            {
                if (dataPanPosition < 0)
                {
                    dataPanPosition = (int)point.Z;
                }
                else
                {
                    var kipSize = (int)((endPosition - startPosition) / (float)viewWidth_Blocks);
                    if (kipSize < 1)
                    {
                        kipSize = 1;
                    }

                    var difPos = ((int)point.Z - dataPanPosition) * kipSize;

                    var newStart = startPosition - difPos;
                    var newEnd = endPosition - difPos;

                    // Setting the selection goes through the slider's change handler, which
                    // redraws.
                    sldDataRange.SelectionStart = newStart;
                    sldDataRange.SelectionEnd = newEnd;

                    dataPanPosition = (int)point.Z;
                }
            }
        }

        return HitTestResultBehavior.Stop;
    }

    /// <summary>
    /// Starts a selection at the hit row as a one-row yellow box, placed with the graph's centring
    /// transform; Select adds it to the viewport on the first drag.
    /// </summary>
    private HitTestResultBehavior SelectStart(HitTestResult rawresult)
    {
        RayHitTestResult rayResult = rawresult as RayHitTestResult;

        if (rayResult is RayMeshGeometry3DHitTestResult rayMeshResult)
        {
            var point = GetPoint(rayMeshResult);

            //if clicked on chart
            if (point.Y > 0)
            {
                selectionStart = (int)point.Z;
                selectionEnd = (int)point.Z;

                var meshGeom3D = new MeshGeometry3D();
                CreateSelectionCube(selectionStart, selectionEnd, meshGeom3D);

                var w = bands;
                if (DataMode == SS3DDataMode.Octave)
                {
                    w = bands * 3;
                }

                selectionModel.Transform =
                    new TranslateTransform3D((double)(-(w / 2)), 0, (double)(-(pointsList.Count / bands / 2)));

                var mat = new DiffuseMaterial(new SolidColorBrush(Colors.Yellow) { Opacity = 0.8 });
                selectionModel.Content = new GeometryModel3D(meshGeom3D, mat);
            }
        }

        return HitTestResultBehavior.Stop;
    }

    /// <summary>
    /// Extends the selection to the hit row: rows after the start move the end, others move the
    /// start. Hits on the box itself return Continue so the ray goes on to the graph behind it.
    /// </summary>
    private HitTestResultBehavior Select(HitTestResult rawresult)
    {
        if (rawresult is RayMeshGeometry3DHitTestResult rayMeshResult)
        {
            if ((rayMeshResult.VisualHit != selectionModel) && selectionModel != null)
            {
                var point = GetPoint(rayMeshResult);

                //if clicked on chart
                if (point.Y > 0)
                {
                    if (selectionModel.Content is GeometryModel3D geometricModel)
                    {
                        if (point.Z > selectionStart)
                        {
                            selectionEnd = (int)point.Z;
                        }
                        else
                        {
                            selectionStart = (int)point.Z;
                        }

                        var meshGeom3D = new MeshGeometry3D();
                        CreateSelectionCube(selectionStart, selectionEnd, meshGeom3D);

                        geometricModel.Geometry = meshGeom3D;

                        if (!mainViewport.Children.Contains(selectionModel))
                        {
                            mainViewport.Children.Add(selectionModel);
                        }
                    }
                }

                return HitTestResultBehavior.Stop;
            }
        }

        return HitTestResultBehavior.Continue;
    }

    /// <summary>
    /// Box around display rows start to end: X from -1 to one past the last band position (3·bands
    /// - 2 in 1/1-octave mode), Y from -1 to 11 around the 0 to 10 graph, and Z padded by the bar
    /// half-width plus 0.05 in bar mode.
    /// </summary>
    private void CreateSelectionCube(int start, int end, MeshGeometry3D mesh)
    {
        var w = bands;
        if (DataMode == SS3DDataMode.Octave)
        {
            w = (bands * 3) - 2;
        }

        var extraWidth = 0.0;
        if (displayMode == SS3DDisplayMode.Bar)
        {
            extraWidth = barWidth + 0.05;
        }

        var bottomNear0 = new Point3D(-1, -1, start - extraWidth);
        var bottomNear1 = new Point3D(w, -1, start - extraWidth);
        var bottomNear2 = new Point3D(w, -1, end + extraWidth);
        var bottomNear3 = new Point3D(-1, -1, end + extraWidth);
        var topNear0 = new Point3D(-1, 11, start - extraWidth);
        var topNear1 = new Point3D(w, 11, start - extraWidth);
        var topNear2 = new Point3D(w, 11, end + extraWidth);
        var topNear3 = new Point3D(-1, 11, end + extraWidth);

        //Rectangles
        CreateSquare(topNear0, topNear1, topNear2, topNear3, mesh);
        CreateSquare(bottomNear2, topNear2, topNear1, bottomNear1, mesh);
        CreateSquare(bottomNear1, topNear1, topNear0, bottomNear0, mesh);
        CreateSquare(bottomNear3, topNear3, topNear2, bottomNear2, mesh);
        CreateSquare(bottomNear0, topNear0, topNear3, bottomNear3, mesh);
        CreateSquare(bottomNear3, bottomNear2, bottomNear1, bottomNear0, mesh);
    }

    private void CreateSquare(Point3D p1, Point3D p2, Point3D p3, Point3D p4, MeshGeometry3D mesh)
    {
        //Triangle 1
        CreateTriangle(p3, p2, p1, mesh);
        //Triangle 2
        CreateTriangle(p1, p4, p3, mesh);
    }

    /// <summary>
    /// Appends to any mesh, taking the base index from its current vertex count.
    /// </summary>
    private void CreateTriangle(Point3D p0, Point3D p1, Point3D p2, MeshGeometry3D mesh)
    {
        var index = mesh.Positions.Count;
        mesh.Positions.Add(p0);
        mesh.Positions.Add(p1);
        mesh.Positions.Add(p2);

        mesh.TriangleIndices.Add(index);
        mesh.TriangleIndices.Add(index + 1);
        mesh.TriangleIndices.Add(index + 2);

        var normal = CalculateNormal(p0, p1, p2);
        mesh.Normals.Add(normal);
        mesh.Normals.Add(normal);
        mesh.Normals.Add(normal);
    }

    /// <summary>
    /// Maps a hit to a graph point. In bar mode, vertices 1 and 3 of a triangle from CreateSquare
    /// are opposite corners of its quad, so on a top face their midpoint is the bar's point. On a
    /// surface, the vertex with the largest weight is taken, so the readout snaps to the nearest
    /// grid point.
    /// </summary>
    private Point3D GetPoint(RayMeshGeometry3DHitTestResult rayMeshResult)
    {
        Point3D hitPoint;
        if (displayMode == SS3DDisplayMode.Bar)
        {
            var point0 = rayMeshResult.MeshHit.Positions[rayMeshResult.VertexIndex1];
            var point3 = rayMeshResult.MeshHit.Positions[rayMeshResult.VertexIndex3];

            var dX = (point0.X + point3.X) / 2;
            var dZ = (point0.Z + point3.Z) / 2;

            hitPoint = new Point3D(dX, point0.Y, dZ);
        }
        else
        {
            var i = 0;
            if (rayMeshResult.VertexWeight1 > rayMeshResult.VertexWeight2
                && rayMeshResult.VertexWeight1 > rayMeshResult.VertexWeight3)
            {
                i = rayMeshResult.VertexIndex1;
            }
            else if (rayMeshResult.VertexWeight2 > rayMeshResult.VertexWeight1
                     && rayMeshResult.VertexWeight2 > rayMeshResult.VertexWeight3)
            {
                i = rayMeshResult.VertexIndex2;
            }
            else
            {
                i = rayMeshResult.VertexIndex3;
            }

            hitPoint = rayMeshResult.MeshHit.Positions[i];
        }

        return hitPoint;
    }

    /// <summary>
    /// Ends a drag by releasing capture and restoring the cursor. A press longer than 0.2 s ends a
    /// pan and keeps the selection; a short click removes the selection.
    /// </summary>
    private void bdrHitTest_MouseLeftButtonUp(object sender, MouseButtonEventArgs args)
    {
        var tmpMouseUp = DateTime.Now.Subtract(mouseDownTime).TotalSeconds;
        if ((mouseMode == SS3DMouseMode.Select) || (mouseMode == SS3DMouseMode.DataPan)
                                                || (mouseMode == SS3DMouseMode.Rotate))
        {
            Mouse.Capture(bdrHitTest, CaptureMode.None);
            bdrHitTest.Cursor = Cursors.Arrow;

            if (tmpMouseUp > 0.2)
            {
                dataPanPosition = -1;
                return;
            }
        }

        if (tmpMouseUp > 0.2)
        {
            return;
        }

        if (selectionModel != null)
        {
            mainViewport.Children.Remove(selectionModel);
            selectionModel = null;
        }
    }

    #region mousehandler

    private void bdrHitTest_MouseLeave(object sender, MouseEventArgs e)
    {
        mainViewport.Children.Remove(labelModel);
        popTooltip.IsOpen = false;
    }

    /// <summary>
    /// Only the first hit is examined: a mesh hit updates the readout, and anything else clears it.
    /// </summary>
    private HitTestResultBehavior HTResult(HitTestResult rawresult)
    {
        // Test for a result in the Viewport3D     
        if (rawresult is RayHitTestResult rayResult)
        {
            // Test for a 3D hit against a MeshGeometry3D     
            if (rayResult is RayMeshGeometry3DHitTestResult rayMeshResult)
            {
                UpdateResultInfo(rayMeshResult);

                return HitTestResultBehavior.Stop;
            }
        }

        mainViewport.Children.Remove(labelModel);
        popTooltip.IsOpen = false;

        return HitTestResultBehavior.Stop;
    }

    /// <summary>
    /// Converts the hit back to data. The level is Y / 10 · max, e.g. Y 5 with max 90 is 45 dB; the
    /// time is startPosition plus row times positions per row; the band comes from X, divided by 3
    /// in 1/1-octave mode.
    /// </summary>
    private void UpdateResultInfo(RayMeshGeometry3DHitTestResult rayMeshResult)
    {
        // Index and null exceptions, raised by hits beyond the band list or before a model exists,
        // are swallowed and leave the readout unchanged.
        try
        {
            var point = GetPoint(rayMeshResult);
            if (point.Y <= 0)
            {
                return;
            }

            lastMousePoint = point;

            var dX = point.X;
            var dY = (point.Y / 10.0) * max;

            var kipSize = (int)((endPosition - startPosition) / (float)viewWidth_Blocks);
            if (kipSize < 1)
            {
                kipSize = 1;
            }

            var tmpPosition = startPosition + ((int)point.Z * kipSize);
            var tmpTime = tmpPosition / sampleRate;

            var tmpStr = "";
            // When a row covers several positions, the readout shows the row's time span and
            // labels the level as a maximum.
            if (kipSize > 1)
            {
                var tmpEnd = tmpPosition + kipSize;
                tmpStr += (measurement.TimeOfDay.Add((tmpPosition / sampleRate).FromSecondsAccurately())).TimeSpanToString(sampleRate, true);
                tmpStr += " - " + (measurement.TimeOfDay.Add((tmpEnd / sampleRate).FromSecondsAccurately())).TimeSpanToString(sampleRate, true);
            }
            else
            {
                tmpStr = (measurement.TimeOfDay.Add(tmpTime.FromSecondsAccurately())).TimeSpanToString(sampleRate, true);
            }

            lblTime.Text = tmpStr;

            if (dataMode == SS3DDataMode.Octave)
            {
                dX /= 3;
                var bands = OctaveHelper.GetOctaveBands(parameterData);
                lblBand.Text = bands[(int)dX].FullName;
            }
            else
            {
                if (dataMode == SS3DDataMode.ThirdOctave)
                {
                    var bands = OctaveHelper.GetThirdOctaveBands(parameterData);
                    lblBand.Text = bands[(int)dX].FullName;
                }
                else
                {
                    if (dataMode == SS3DDataMode.FFT)
                    {
                        lblBand.Text = fftBandNames[(int)dX];
                    }
                }
            }

            if (kipSize > 1)
            {
                lblLevel.Text = Goldfish.Languages.Language.Max + " " + dY.ToString("0.0#") + " dB";
            }
            else
            {
                lblLevel.Text = dY.ToString("0.0#") + " dB";
            }

            mainViewport.Children.Remove(labelModel);

            labelModel = new ModelVisual3D();
            labelModel.Content = CreateArrow(point);
            // Takes the graph's transform so the arrow sits on the hovered point.
            labelModel.Transform = model.Transform;

            mainViewport.Children.Add(labelModel);

            popTooltip.IsOpen = false;
            popTooltip.IsOpen = true;
        }
        catch (IndexOutOfRangeException)
        {
        }
        catch (NullReferenceException)
        {
        }
    }

    /// <summary>
    /// Marker: a black inverted pyramid rising 3 units from the point to a 0.4 by 0.4 square,
    /// capped with a square coloured like the surface at that level.
    /// </summary>
    private Model3DGroup CreateArrow(Point3D point)
    {
        var localGroup = new Model3DGroup();

        var mesh = new MeshGeometry3D();
        mesh.Positions = new Point3DCollection();
        mesh.Positions.Add(point);
        mesh.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(0.2, 0, 0.2));
        mesh.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(-0.2, 0, 0.2));
        mesh.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(0.2, 0, -0.2));
        mesh.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(-0.2, 0, -0.2));

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(4);
        mesh.TriangleIndices.Add(2);

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(1);
        mesh.TriangleIndices.Add(3);

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(3);
        mesh.TriangleIndices.Add(4);

        mesh.TriangleIndices.Add(0);
        mesh.TriangleIndices.Add(2);
        mesh.TriangleIndices.Add(1);

        mesh.TriangleIndices.Add(4);
        mesh.TriangleIndices.Add(3);
        mesh.TriangleIndices.Add(1);

        mesh.TriangleIndices.Add(1);
        mesh.TriangleIndices.Add(2);
        mesh.TriangleIndices.Add(4);

        var geometricModel = new GeometryModel3D(mesh, new DiffuseMaterial(Brushes.Black));

        localGroup.Children.Add(geometricModel);

        var mesh2 = new MeshGeometry3D();
        mesh2.Positions = new Point3DCollection();
        mesh2.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(0.2, 0, 0.2));
        mesh2.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(-0.2, 0, 0.2));
        mesh2.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(0.2, 0, -0.2));
        mesh2.Positions.Add(point + new Vector3D(0, 3, 0) + new Vector3D(-0.2, 0, -0.2));

        mesh2.TriangleIndices.Add(3);
        mesh2.TriangleIndices.Add(0);
        mesh2.TriangleIndices.Add(2);

        mesh2.TriangleIndices.Add(1);
        mesh2.TriangleIndices.Add(0);
        mesh2.TriangleIndices.Add(3);

        double tmpMax = (point.Y / 10.0 * max - min) / (max - min);

        localGroup.Children.Add(new GeometryModel3D(mesh2, new DiffuseMaterial(new SolidColorBrush(PseudoColor(tmpMax)))));
        return localGroup;
    }

    #endregion mousehandler

    private void mnuExport_Click(object sender, RoutedEventArgs e)
    {
        var tmp = new SaveVisualToImage(mainViewport);
        tmp.ShowDialog();
    }

    /// <summary>
    /// Unchecking fly and play runs their Unchecked handlers, which stop the timers; the FFT size
    /// and window index are then saved for the next instance.
    /// </summary>
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        if (btnFly.IsChecked.Value)
        {
            btnFly.IsChecked = false;
        }

        if (btnPlay.IsChecked.Value)
        {
            btnPlay.IsChecked = false;
        }

        formState.State["BlockSize"] = sldFFTSize.Value.ToString();
        formState.State["Window"] = cmbFFTWindow.SelectedIndex.ToString();
        formState.Save();
    }

    #region Play mode

    /// <summary>
    /// Raised with the visible time range after loads and redraws.
    /// </summary>
    internal event SS3DScrollChangedHandler ScrollChanged;

    private void InvokeScrollChanged(DateTime start, DateTime end)
    {
        if (ScrollChanged != null)
        {
            ScrollChanged(start, end);
        }
    }

    /// <summary>
    /// Starts play: forces rotate mode, locks the controls that would change the view, cuts the
    /// selection to viewWidth_Blocks positions and starts a 100 ms timer. playMode is set last so
    /// that cutting the selection still redraws.
    /// </summary>
    private void btnPlay_Checked(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            btnPlay.IsChecked = false;
            return;
        }

        btnModeRotate.IsChecked = true;

        if (playTimer != null)
        {
            playTimer.Stop();
            playTimer.Dispose();
        }

        btnFly.IsEnabled = false;
        btnModeSelect.IsEnabled = false;
        btnModeDataPan.IsEnabled = false;
        bdrDataType.IsEnabled = false;

        sldDataRange.SelectionEnd = sldDataRange.SelectionStart + viewWidth_Blocks;
        playTimer = new Timer(100);
        playTimer.Elapsed += playTimer_Elapsed;
        playTimer.Start();
        playMode = true;
    }

    /// <summary>
    /// Stops play and puts the slider on the current positions, which the play ticks have moved
    /// forward.
    /// </summary>
    private void btnPlay_Unchecked(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        if (playTimer != null)
        {
            playTimer.Stop();
            playTimer.Dispose();
            playTimer = null;
        }

        sldDataRange.SelectionStart = startPosition;
        sldDataRange.SelectionEnd = endPosition;

        playMode = false;

        btnFly.IsEnabled = true;
        btnModeSelect.IsEnabled = true;
        btnModeDataPan.IsEnabled = true;
        bdrDataType.IsEnabled = true;
    }

    /// <summary>
    /// Fly mode switches to a fixed scaled camera, hides the main model, computes one level range
    /// over all data, builds the first segments along Z and starts a 10 ms timer that moves the
    /// camera forward.
    /// </summary>
    private void btnFly_Checked(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            btnFly.IsChecked = false;
            return;
        }

        btnModeRotate.IsChecked = true;

        popTooltip.Width = 0;
        popTooltip.Height = 0;

        if (flyTimer != null)
        {
            flyTimer.Stop();
            flyTimer.Dispose();
        }

        btnPlay.IsEnabled = false;
        btnModeRotate.IsEnabled = false;
        btnModePan.IsEnabled = false;
        btnModeSelect.IsEnabled = false;
        btnModeDataPan.IsEnabled = false;
        btnViewEnd.IsEnabled = false;
        btnViewFront.IsEnabled = false;
        btnViewTop.IsEnabled = false;
        btnViewReset.IsEnabled = false;
        bdrDataType.IsEnabled = false;

        sldDataRange.SelectionStart = 0;
        sldDataRange.SelectionEnd = sldDataRange.SelectionStart + viewWidth_Blocks;

        InvokeScrollChanged(measurement.StartTime, measurement.EndTime);

        // The model's trackball transform is dropped here and restored in btnFly_Unchecked.
        model.Transform = null;
        basicCamera = mainViewport.Camera;
        if (DataMode == SS3DDataMode.Octave)
        {
            mainViewport.Camera = new PerspectiveCamera { Position = new Point3D(0, 1, -1), LookDirection = new Vector3D(0, -0.035, 0.1), UpDirection = new Vector3D(0, 1, 0), FieldOfView = 45 };
        }
        else
        {
            mainViewport.Camera = new PerspectiveCamera { Position = new Point3D(0, 1.25, -1), LookDirection = new Vector3D(0, -0.035, 0.1), UpDirection = new Vector3D(0, 1, 0), FieldOfView = 45 };
        }
        // The camera is scaled by 20, so each unit of camera position covers 20 scene units.
        mainViewport.Camera.Transform = new ScaleTransform3D(20, 20, 20);

        mainViewport.Children.Remove(model);

        // Range across every block and band, so that all segments share heights and colours.
        overallMax = 0;
        overallMin = 140;
        foreach (var dataBlock in data)
        {
            for (var i = 0; i < dataBlock.Data.Count; i++)
            {
                for (var j = 0; j < bands; j++)
                {
                    var newValue = dataBlock.Data[i][j];
                    if (newValue > overallMax)
                    {
                        overallMax = newValue;
                    }

                    if (newValue < overallMin)
                    {
                        overallMin = newValue;
                    }
                }
            }
        }

        // Segment i covers positions 50i - 1 to 50i + 50 (from 0 when i is 0) and is placed at its
        // start minus the running segment count, e.g. i 2 covers 99 to 150 at offset 96.
        graghGenCount = 0;
        for (var i = 0; i <= flyBlockCount; i++)
        {
            startPosition = ((i * viewWidth_Blocks) - 1);
            if (startPosition < 0)
            {
                startPosition = 0;
            }

            endPosition = (startPosition + viewWidth_Blocks + 1);

            graghGenCount++;
            GenerateGraph(startPosition - graghGenCount);

            ostartPosition = startPosition;
            oendPosition = endPosition;

            var tmp = ShowGraphModel();
            modelQueue.Enqueue(tmp);
            mainViewport.Children.Add(tmp);
        }

        // One more segment at the last start position; a null reference here is ignored and fly
        // mode goes on.
        try
        {
            GenerateGraph(startPosition);
            var tmp = ShowGraphModel();
            modelQueue.Enqueue(tmp);
            mainViewport.Children.Add(tmp);
            sldDataRange.SelectionStart = startPosition;
            sldDataRange.SelectionEnd = endPosition;
        }
        catch (NullReferenceException)
        {
        }

        speed = 25;
        flyTimer = new Timer(10);
        // Flight ends at camera Z totalDataLength / 20 - 2 in integer division, e.g. 98 for 2000
        // positions, which the camera's scale of 20 puts at about 1960 scene units.
        travelDist = (totalDataLength / 20) - 2;

        ((PerspectiveCamera)mainViewport.Camera).FarPlaneDistance = 15;
        // Segments beyond the far plane set just above are not drawn.
        flyTimer.Elapsed += flyTimer_Elapsed;

        startTime = DateTime.Now; //we record the time at this point

        var tmpPos = ((PerspectiveCamera)mainViewport.Camera).Position;
        tmpPos.Z = 0; //this is the start position; as you can see nothing changes in the x and y positions;
        oldZ = 0;
        ((PerspectiveCamera)mainViewport.Camera).Position = tmpPos;

        flyTimer.Start();
        playMode = true;
    }

    /// <summary>
    /// Restores the camera and the trackball transform, frees the fixed scale, removes every fly
    /// segment and returns the selection to the first viewWidth_Blocks positions. playMode is
    /// cleared before that, so the selection change redraws the normal view.
    /// </summary>
    private void btnFly_Unchecked(object sender, RoutedEventArgs e)
    {
        if (loading)
        {
            return;
        }

        popTooltip.Width = 160;
        popTooltip.Height = 56;

        if (flyTimer != null)
        {
            flyTimer.Stop();
            flyTimer.Dispose();
            flyTimer = null;
        }

        mainViewport.Camera = basicCamera;

        if ((model != null) && (trackball != null))
        {
            model.Transform = trackball.Transform;
        }

        overallMax = -1;
        overallMin = -1;

        while (modelQueue.Count > 0)
        {
            var tmp = modelQueue.Dequeue();
            mainViewport.Children.Remove(tmp);
        }

        playMode = false;

        sldDataRange.SelectionStart = 0;
        sldDataRange.SelectionEnd = sldDataRange.SelectionStart + viewWidth_Blocks;

        btnPlay.IsEnabled = true;
        btnModeRotate.IsEnabled = true;
        btnModePan.IsEnabled = true;
        btnModeSelect.IsEnabled = true;
        btnModeDataPan.IsEnabled = true;
        btnViewEnd.IsEnabled = true;
        btnViewFront.IsEnabled = true;
        btnViewTop.IsEnabled = true;
        btnViewReset.IsEnabled = true;
        bdrDataType.IsEnabled = true;
    }

    /// <summary>
    /// Returns the fraction of the leg elapsed since startTime over timeStep seconds, times the
    /// snapshot range width; e.g. 12.5 s into a 25 s leg over a range 51 wide gives 25.5. Once the
    /// fraction reaches 1, the leg restarts from the current camera Z with the current range as the
    /// new snapshot.
    /// </summary>
    private double lerp(int timeStep, Point3D camPos)
    {
        var endTime = startTime.AddSeconds(timeStep);
        double curTime = DateTime.Now.Ticks - startTime.Ticks; //this is the current execution time
        double totalTime = endTime.Ticks - startTime.Ticks; //this is the total time execution should take
        var timeTravelled = curTime / totalTime; //how far are we into the animation?
        var z = Math.Round((oendPosition - ostartPosition) * timeTravelled, 2); //the amount the camera has travelled of its its total distance is...
        if (timeTravelled >= 1) //if its more than 1, its finished
        {
            ostartPosition = startPosition;
            oendPosition = endPosition;
            startTime = DateTime.Now;
            currentZ = camPos.Z;
        }

        return z;
    }

    /// <summary>
    /// Handles the TimerElapsed event of the playTimer control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs" /> instance containing the event data.</param>
    private void playTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Called on a pool thread and then again on the dispatcher; these guards drop ticks after
        // Dispose or while a redraw is pending.
        if ((playTimer == null) || disposed)
        {
            return;
        }

        if (redrawInProgress)
        {
            return;
        }

        // The timer is stopped before the call is passed to the dispatcher, so ticks do not pile
        // up; it is restarted only after a step completes.
        playTimer.Stop();

        if (!CheckAccess())
        {
            var d = new ElapsedEventHandler(playTimer_Elapsed);
            Dispatcher.Invoke(d, DispatcherPriority.Background, sender, e);
            return;
        }

        // Each tick shifts the window by FFT_TO_OCTAVE positions, e.g. 100 to 150 becomes 112 to
        // 162; when that would reach the end, play turns itself off.
        if (endPosition + FFT_TO_OCTAVE < totalDataLength)
        {
            startPosition += FFT_TO_OCTAVE;
            endPosition = startPosition + viewWidth_Blocks;

            GenerateGraph();
            // The slider selection is set after the redraw, and playMode keeps its change handler
            // from drawing again.
            ShowGraph();

            sldDataRange.SelectionStart = startPosition;
            sldDataRange.SelectionEnd = endPosition;

            InvokeScrollChanged(measurement.StartTime.Add((startPosition / sampleRate).FromSecondsAccurately()),
                                measurement.StartTime.Add((endPosition / sampleRate).FromSecondsAccurately()));

            playTimer.Start();
        }
        else
        {
            btnPlay.IsChecked = false;
        }
    }

    /// <summary>
    /// Moves the camera along Z on each tick. Every TIME_SPEED_GRAPH_STEP of travel moves the range
    /// on by viewWidth_Blocks, and past position 250 the next segment is built and queued while the
    /// oldest beyond six is dropped.
    /// </summary>
    private void flyTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if ((flyTimer == null) || disposed)
        {
            return;
        }

        flyTimer.Stop();

        if (!CheckAccess())
        {
            var d = new ElapsedEventHandler(flyTimer_Elapsed);
            Dispatcher.Invoke(d, DispatcherPriority.Background, sender, e);
            return;
        }

        var tmpPos = ((PerspectiveCamera)mainViewport.Camera).Position;

        if (tmpPos.Z < travelDist)
        {
            // Camera Z is the start of the leg plus lerp's progress.
            tmpPos.Z = (currentZ + lerp(speed, tmpPos));
            ((PerspectiveCamera)mainViewport.Camera).Position = tmpPos;
            try
            {
                if (oldZ + TIME_SPEED_GRAPH_STEP <= tmpPos.Z)
                {
                    oldZ = tmpPos.Z;
                    multiplay10 = (int)(Math.Floor(tmpPos.Z / 20));
                    startPosition += viewWidth_Blocks;
                    endPosition = startPosition + viewWidth_Blocks + 1;

                    // The first segments were built when fly mode started, so new ones are only
                    // needed past position 250.
                    if (startPosition > 250)
                    {
                        graghGenCount++;
                        GenerateGraph(startPosition - graghGenCount);

                        var tmp = ShowGraphModel();
                        modelQueue.Enqueue(tmp);
                        mainViewport.Children.Add(tmp);

                        sldDataRange.SelectionStart = startPosition;
                        sldDataRange.SelectionEnd = endPosition;
                    }

                    if (modelQueue.Count > 6)
                    {
                        var tmp = modelQueue.Dequeue();
                        mainViewport.Children.Remove(tmp);
                    }
                }
            }
            catch (NullReferenceException)
            {
            }

            flyTimer.Start();
        }
        else
        {
            btnFly.IsChecked = false;
        }
    }

    #endregion Play mode

    #region Dispose

    /// <summary>
    /// Marks the control disposed so timer callbacks and the worker completion return early, then
    /// disposes the timers and empties the viewport.
    /// </summary>
    public void Dispose()
    {
        disposed = true;

        if (pointsList != null)
        {
            pointsList.Clear();
        }

        pointsList = null;
        model = null;
        labelModel = null;

        positions = null;
        indices = null;
        normals = null;
        textureCoords = null;

        if (playTimer != null)
        {
            playTimer.Dispose();
            playTimer = null;
        }

        if (flyTimer != null)
        {
            flyTimer.Dispose();
            flyTimer = null;
        }

        basicCamera = null;
        trackball = null;

        mainViewport.Children.Clear();
    }

    #endregion Dispose

    #region trackball extension

    private void btnViewReset_Click(object sender, RoutedEventArgs e)
    {
        trackball.Reset();
    }

    private void btnViewTop_Click(object sender, RoutedEventArgs e)
    {
        trackball.TopView();
    }

    private void btnViewEnd_Click(object sender, RoutedEventArgs e)
    {
        trackball.EndView();
    }

    private void btnViewFront_Click(object sender, RoutedEventArgs e)
    {
        trackball.FrontView();
    }

    #endregion trackball extension

    #region Date range

    /// <summary>
    /// Handles the SelectionChanged event of the sldDataRange control.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The event data.</param>
    private void sldDataRange_SelectionChanged(object sender, object e)
    {
        // Ignored while loading, playing or flying, redrawing or loading data, and for spans
        // shorter than viewWidth_Blocks positions.
        if (loading || playMode || redrawInProgress || loadingData || (sldDataRange.SelectionEnd - sldDataRange.SelectionStart < viewWidth_Blocks))
        {
            return;
        }

        startPosition = (int)sldDataRange.SelectionStart;
        endPosition = (int)sldDataRange.SelectionEnd;

        RefreshTooltip();

        if (sldDataRange.IsMouseOver)
        {
            tip.IsOpen = true;
        }

        // The arrow and the selection refer to rows of the old range, so both are removed before
        // the redraw.
        if (labelModel != null)
        {
            mainViewport.Children.Remove(labelModel);
            labelModel = null;

            popTooltip.IsOpen = false;
        }

        if (selectionModel != null)
        {
            mainViewport.Children.Remove(selectionModel);
            selectionModel = null;
        }

        GenerateGraph();
        ShowGraph();

        InvokeScrollChanged(measurement.StartTime.Add((startPosition / sampleRate).FromSecondsAccurately()),
               measurement.StartTime.Add((endPosition / sampleRate).FromSecondsAccurately()));
    }

    private void sldDataRange_MouseLeave(object sender, MouseEventArgs e)
    {
        tip.IsOpen = false;
    }

    #endregion Date range

    #region Datatype

    /// <summary>
    /// Switches between surface and bars and redraws the same range.
    /// </summary>
    private void radType_CheckedUnchecked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            if (radSurface.IsChecked.Value)
            {
                DisplayMode = SS3DDisplayMode.Surface;
            }
            else
            {
                DisplayMode = SS3DDisplayMode.Bar;
            }

            if (labelModel != null)
            {
                mainViewport.Children.Remove(labelModel);
                labelModel = null;

                popTooltip.IsOpen = false;
            }

            if (selectionModel != null)
            {
                mainViewport.Children.Remove(selectionModel);
                selectionModel = null;
            }

            GenerateGraph();
            ShowGraph();
        }
    }

    #endregion Datatype

    #region Mouse mode

    /// <summary>
    /// Each mode button unchecks the others, and ChangeMouseMode then reads the resulting state.
    /// </summary>
    private void btnModeRotate_Checked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            btnModePan.IsChecked = false;
            btnModeSelect.IsChecked = false;
            btnModeDataPan.IsChecked = false;
            ChangeMouseMode();
        }
    }

    private void btnModePan_Checked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            btnModeRotate.IsChecked = false;
            btnModeSelect.IsChecked = false;
            btnModeDataPan.IsChecked = false;
            ChangeMouseMode();
        }
    }

    private void btnModeSelect_Checked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            btnModeRotate.IsChecked = false;
            btnModePan.IsChecked = false;
            btnModeDataPan.IsChecked = false;
            ChangeMouseMode();
        }
    }

    private void btnModeDataPan_Checked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            btnModeRotate.IsChecked = false;
            btnModePan.IsChecked = false;
            btnModeSelect.IsChecked = false;
            ChangeMouseMode();
        }
    }

    /// <summary>
    /// Rotate is the fallback when no button is checked, and its button is checked again. Only
    /// Rotate and Pan drive the trackball; Select and DataPan turn it off so drags reach the
    /// hit-test handlers.
    /// </summary>
    private void ChangeMouseMode()
    {
        if (!loading)
        {
            if (btnModePan.IsChecked.Value)
            {
                mouseMode = SS3DMouseMode.Pan;
            }
            else
            {
                if (btnModeSelect.IsChecked.Value)
                {
                    mouseMode = SS3DMouseMode.Select;
                }
                else if (btnModeDataPan.IsChecked.Value)
                {
                    mouseMode = SS3DMouseMode.DataPan;
                }
                else
                {
                    mouseMode = SS3DMouseMode.Rotate;
                    btnModeRotate.IsChecked = true;
                }
            }

            if (mouseMode == SS3DMouseMode.Rotate)
            {
                trackball.MouseControl = Trackball.MouseControlMode.Rotate;
            }
            else if (mouseMode == SS3DMouseMode.Pan)
            {
                trackball.MouseControl = Trackball.MouseControlMode.Pan;
            }
            else
            {
                trackball.MouseControl = Trackball.MouseControlMode.Off;
            }
        }
    }

    #endregion Mouse mode

    /// <summary>
    /// Turns the selected rows into positions, e.g. a range of 0 to 1000 (20 per row) with rows 5
    /// to 12 gives 100 to 240, and sets the slider, whose change handler redraws.
    /// </summary>
    private void mnuZoom_Click(object sender, RoutedEventArgs e)
    {
        if (selectionModel != null)
        {
            var kipSize = (int)((endPosition - startPosition) / (float)viewWidth_Blocks);
            if (kipSize < 1)
            {
                kipSize = 1;
            }

            var newStart = startPosition + (selectionStart * kipSize);
            var newEnd = startPosition + (selectionEnd * kipSize);

            sldDataRange.SelectionStart = newStart;
            sldDataRange.SelectionEnd = newEnd;

            mainViewport.Children.Remove(selectionModel);
            selectionModel = null;
        }
    }

    /// <summary>
    /// Clears any selection and shows the whole measurement.
    /// </summary>
    private void mnuZoomAll_Click(object sender, RoutedEventArgs e)
    {
        if (selectionModel != null)
        {
            mainViewport.Children.Remove(selectionModel);
            selectionModel = null;
        }

        sldDataRange.SelectionStart = 0;
        sldDataRange.SelectionEnd = totalDataLength;
    }

    #region Fourier Fast Transform

    /// <summary>
    /// Each data mode radio reloads once construction is over.
    /// </summary>
    private void radOctave11_Checked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            Load();
        }
    }

    private void radOctave13_Checked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            Load();
        }
    }

    private void radFFT_Checked(object sender, RoutedEventArgs e)
    {
        if (!loading)
        {
            Load();
        }
    }

    /// <summary>
    /// Writes every FFT row to CSV: a header of Time and the band names, then one line per filled
    /// row with its time and its levels to two decimals. A line of # marks a gap before a block
    /// that starts later than the position reached.
    /// </summary>
    private void mnuExportFFT_Click(object sender, RoutedEventArgs e)
    {
        if ((data == null) || (totalDataLength == 0))
        {
            return;
        }

        var sfd = new System.Windows.Forms.SaveFileDialog();

        sfd.InitialDirectory = ExportHelper.LastExportDirectory;
        sfd.Filter = "CSV files (*.csv)|*.csv";
        // Semicolons are used when the culture's decimal separator is a comma, so that numbers are
        // not split.
        var separator = ",";
        if (LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == ",")
        {
            separator = ";";
        }

        if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            try
            {
                if (File.Exists(sfd.FileName))
                {
                    File.Delete(sfd.FileName);
                }

                using (var sw = new StreamWriter(sfd.FileName))
                {
                    sw.Write("\"" + Squid.Languages.Language.Time + "\"");
                    for (var i = 0; i < fftBandNames.Length; i++)
                    {
                        sw.Write(separator);
                        sw.Write("\"" + fftBandNames[i] + "\"");
                    }

                    sw.WriteLine();

                    var currPos = 0;
                    foreach (var b in data)
                    {
                        if (currPos < b.Start)
                        {
                            sw.WriteLine("##########");
                            currPos = b.Start;
                        }

                        for (var i = 0; i < b.Data.Count; i++)
                        {
                            // Rows the FFT never filled are left out.
                            if ((b != null) && (b.Data[i] != null))
                            {
                                var time = (currPos + i) / sampleRate;
                                sw.Write((measurement.StartTime.Add(time.FromSecondsAccurately())).ToString());

                                for (var j = 0; j < b.Data[i].Count; j++)
                                {
                                    sw.Write(separator);
                                    sw.Write(Math.Round(b.Data[i][j], 2));
                                }

                                sw.WriteLine();
                            }
                        }
                    }
                }

                // Save the export path for later use
                ExportHelper.LastExportDirectory = Path.GetDirectoryName(sfd.FileName);

                try
                {
                    // Opens the file with its associated program; failures are ignored.
                    Process.Start(sfd.FileName);
                }
                catch (Exception)
                {
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Syncs the view to a time range set from outside: converts the times to positions, widens
    /// spans shorter than viewWidth_Blocks, and sets the slider; calls from other threads are
    /// forwarded to the dispatcher.
    /// </summary>
    internal void Scroll(DateTime startTime, DateTime endTime)
    {
        if (loadingData)
        {
            return;
        }

        if (CheckAccess())
        {
            var s = (int)(startTime.Subtract(measurement.StartTime).TotalSeconds * sampleRate);
            var e = (int)(endTime.Subtract(measurement.StartTime).TotalSeconds * sampleRate);

            if (e < s + viewWidth_Blocks)
            {
                e = s + viewWidth_Blocks;
            }

            // Start is first moved to 0, so the new end is never below the current start while it
            // is being set.
            sldDataRange.SelectionStart = 0;
            sldDataRange.SelectionEnd = e;

            sldDataRange.SelectionStart = s;
        }
        else
        {
            var action = new Action(delegate { Scroll(startTime, endTime); });
            Dispatcher.Invoke(action);
        }
    }

    /// <summary>
    /// Opening the options panel refreshes the resolution tooltip and the window preview; closing
    /// it reloads only when an option changed.
    /// </summary>
    private void btnFFTOptions_Click(object sender, RoutedEventArgs e)
    {
        if (btnFFTOptions.IsChecked.Value)
        {
            sldFFTSize.ToolTip = new ToolTip { Content = ShowTimeFreqResolution() };
            DrawWindowPreview();
            bdrFFTOptions.Visibility = Visibility.Visible;
        }
        else
        {
            bdrFFTOptions.Visibility = Visibility.Hidden;

            if (fftOptionsChanged)
            {
                fftOptionsChanged = false;
                if (!loading)
                {
                    Load();
                }
            }
        }
    }

    /// <summary>
    /// Marks the options as changed and updates the resolution tooltip at once; the reload waits
    /// until the panel closes.
    /// </summary>
    private void sldFFTSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!loading)
        {
            fftOptionsChanged = true;
            ((ToolTip)sldFFTSize.ToolTip).Content = ShowTimeFreqResolution();
            ((ToolTip)sldFFTSize.ToolTip).IsOpen = true;
        }
    }

    /// <summary>
    /// Resolution summary for the size on the slider and the first snippet's rate, e.g. 48000 Hz
    /// and 8192 give 0.2 s, 5.9 Hz and a lowest band of 200 Hz.
    /// </summary>
    private string ShowTimeFreqResolution()
    {
        if ((snippets.Count == 0) || (snippets[0] == null))
        {
            return "";
        }

        try
        {
            var tmpStr = new StringBuilder();

            var fs = snippets[0].SampleRate;
            var n = FFT_BLOCK_SIZE_16[(int)sldFFTSize.Value];
            if (fs == 96000)
            {
                n = FFT_BLOCK_SIZE_96[(int)sldFFTSize.Value];
            }
            else if (fs == 48000)
            {
                n = FFT_BLOCK_SIZE_48[(int)sldFFTSize.Value];
            }

            var timeResolution = (double)n / fs;
            tmpStr.AppendLine(Goldfish.Languages.Language.TimeResolution + " " + Math.Round(timeResolution, 1) + "s");

            var freqResolution = (double)fs / n;
            tmpStr.AppendLine(Goldfish.Languages.Language.FrequencyResolution + " " + Math.Round(freqResolution, 1) + "Hz");

            var lowestBand = NtoFC(FindLowestBand(freqResolution));
            tmpStr.Append(Goldfish.Languages.Language.LowestBand + " " + Math.Round(lowestBand) + "Hz");

            return tmpStr.ToString();
        }
        catch (ArgumentException) { }

        return "";
    }

    private void sldFFTSize_MouseLeave(object sender, MouseEventArgs e)
    {
        ((ToolTip)sldFFTSize.ToolTip).IsOpen = false;
    }

    /// <summary>
    /// A new window marks the options as changed and redraws the preview.
    /// </summary>
    private void cmbFFTWindow_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!loading)
        {
            fftOptionsChanged = true;
            DrawWindowPreview();
        }
    }

    /// <summary>
    /// Preview of the selected window over 100 points, scaled to 100, with both ends set to 0.
    /// </summary>
    private void DrawWindowPreview()
    {
        var tmpWindow = WindowTypeEnumExtension.GetWindowType(cmbFFTWindow.SelectedItem.ToString());

        var preview = new double[100];

        preview[0] = 0;
        for (var i = 1; i < 99; i++)
        {
            preview[i] = 100 * AudioTools.Window(tmpWindow, i, 100);
        }

        preview[99] = 0;

        sparkWindow.ItemsSource = preview;
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        bdrFFTDetail.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows a full-resolution spectrum of the single block under the last hovered point, only when
    /// each row is one position and only if a downloaded snippet covers that time.
    /// </summary>
    private void mnuFullFFT_Click(object sender, RoutedEventArgs e)
    {
        var kipSize = (int)((endPosition - startPosition) / (float)viewWidth_Blocks);
        if (kipSize < 1)
        {
            kipSize = 1;
        }

        var tmpPosition = startPosition + ((int)lastMousePoint.Z * kipSize);
        var tmpTime = tmpPosition / sampleRate;

        if (kipSize > 1)
        {
            return;
        }

        var tmpDateTime = measurement.StartTime.Add(tmpTime.FromSecondsAccurately());

        AudioSnippet snip = null;
        foreach (var tmpSnip in snippets)
        {
            if ((tmpSnip.IsDownloaded) && (tmpSnip.StartTime <= tmpDateTime) && (tmpSnip.EndTime > tmpDateTime))
            {
                snip = tmpSnip;
                break;
            }
        }

        if (snip == null)
        {
            return;
        }

        manager.Open();

        var wave = manager.GetStream<GFWaveStream>(snip, true);
        var fs = wave.SampleRate;
        var n = FFT_BLOCK_SIZE_16[fftBlockSize];
        if (fs == 96000)
        {
            n = FFT_BLOCK_SIZE_96[fftBlockSize];
        }
        else if (fs == 48000)
        {
            n = FFT_BLOCK_SIZE_48[fftBlockSize];
        }

        // Block index of the snippet start, so snipCurr is the block within the snippet. The byte
        // offset is blocks times n times bytes per sample, e.g. block 3 with n 8192 and 2-byte
        // samples is 49152.
        var snipStart = (int)(snip.StartTime.Subtract(measurement.StartTime).TotalSeconds * fs / n);
        var snipCurr = tmpPosition - snipStart;

        wave.Position = snipCurr * n * wave.BytesPerSample;
        var samples = wave.ReadInts(n);

        wave.Dispose();

        manager.Close();

        var freqScale = MathNet.Numerics.IntegralTransforms.Fourier.FrequencyScale(n, fs);
        var fftBuffer = new Complex[n];
        for (var i = 0; i < samples.Length; i++)
        {
            var tmpSample = new Complex(samples[i] * AudioTools.Window(fftWindowFunction, i, n), 0);
            fftBuffer[i] = tmpSample;
        }

        MathNet.Numerics.IntegralTransforms.Fourier.Forward(fftBuffer);
        var calGain = GetCalOffset_MathNet(wave);

        // Plots the bins from the first at or above 20 Hz up to, but not including, the first at
        // or above the lower of half the rate and 22500 Hz, each as 10·log10(2|X|²) plus the
        // calibration offset.
        var maxFreqShow = Math.Min(fs / 2, 22500);
        double minFreqShow = 20;

        var maxFreqIndex = 0;
        var minFreqIndex = 0;
        for (var i = 0; i < (freqScale.Length / 2) + 1; i++)
        {
            if (freqScale[i] >= maxFreqShow)
            {
                maxFreqIndex = i;
                break;
            }
        }

        for (var i = 0; i < freqScale.Length / 2; i++)
        {
            if (freqScale[i] >= minFreqShow)
            {
                minFreqIndex = i;
                break;
            }
        }

        fftGraphSeries.Clear();
        axisHorFFT.Maximum = maxFreqShow;

        var tmpSeries = new XYSeriesItem();

        for (var i = 0; i < maxFreqIndex - minFreqIndex; i++)
        {
            tmpSeries.DataPoints.Add(new XYDataPoint()
                                         {
                                             X = freqScale[minFreqIndex + i],
                                             Y = 10 * Math.Log10(2 * (fftBuffer[minFreqIndex + i].MagnitudeSquared())) + calGain
                                         });
        }

        fftGraphSeries.Add(tmpSeries);

        bdrFFTDetail.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Exports the chart's parent grid as an image through the shared export helper.
    /// </summary>
    private void mnuExportFFTGraph_Click(object sender, RoutedEventArgs e)
    {
        ExportHelper.ExportFromGraph((Grid)chartFFT.Parent);
    }

    /// <summary>
    /// Writes the detail spectrum to CSV as frequency and level pairs rounded to two decimals, with
    /// the same separator rule as mnuExportFFT_Click.
    /// </summary>
    private void mnuExportFFTData_Click(object sender, RoutedEventArgs e)
    {
        if ((fftGraphSeries == null) || (fftGraphSeries.Count == 0))
        {
            return;
        }

        var sfd = new System.Windows.Forms.SaveFileDialog();

        sfd.InitialDirectory = ExportHelper.LastExportDirectory;
        sfd.Filter = "CSV files (*.csv)|*.csv";
        var separator = ",";
        if (LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == ",")
        {
            separator = ";";
        }

        if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            try
            {
                if (File.Exists(sfd.FileName))
                {
                    File.Delete(sfd.FileName);
                }

                using (var sw = new StreamWriter(sfd.FileName))
                {
                    sw.Write("\"" + Goldfish.Languages.Language.Frequency_Hz + "\"" + separator);
                    sw.WriteLine("\"" + Squid.Languages.Language.Level_dB + "\"");

                    foreach (var point in fftGraphSeries[0].DataPoints)
                    {
                        sw.Write(Math.Round(point.X, 2));
                        sw.Write(separator);
                        sw.WriteLine(Math.Round(point.Y.Value, 2));
                    }
                }

                // Save the export path for later use
                ExportHelper.LastExportDirectory = Path.GetDirectoryName(sfd.FileName);

                try
                {
                    Process.Start(sfd.FileName);
                }
                catch (Exception)
                {
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    #endregion Fourier Fast Transform
}
