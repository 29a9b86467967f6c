/*
 * A WPF user control that wraps a SnippetGraph, shows its rendered bitmap, and lays a play-marker
 * rectangle and a drag-selection rectangle over it. Mouse, button and menu input is turned into
 * view changes or into events for the host, which does the actual playing, downloading and
 * seeking. The view methods Centre, ZoomAndCentre, ZoomPoint and Shift each follow the same order:
 * change the graph, Draw, reposition the play marker, then refresh the snippet buttons. Draw
 * raises ZoomPanChanged when the view range has moved. The selectedSnippet index is shared state:
 * these view methods clear it when not running, so handlers that jump to a snippet save the index
 * and restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Drawing;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid;
using System.Windows.Threading;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using UserControl = System.Windows.Controls.UserControl;
using MenuItem = System.Windows.Controls.MenuItem;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace SolvoZo.Betta.GUI.Drawing
{
    public partial class SnippetGraphUI : UserControl, IDisposable
    {
        /// <summary>
        /// Raised on both press and release of the middle button, carrying the current mousePan
        /// flag rather than whether a pan starts or ends.
        /// </summary>
        public delegate void PanEventHandler(bool panning);
        public delegate void SnippetClickedEventHandler(AudioSnippet snippet);
        public delegate void StepClickedEventHandler();
        public delegate void AudioClickedEventHandler();
        /// <summary>
        /// Receives the volume slider value truncated to an int.
        /// </summary>
        public delegate void VolumeChangeddEventHandler(int i);

        /// <summary>
        /// Holds the snippets, markers, data range, view range and pixel layout; most properties of
        /// this control forward to it.
        /// </summary>
        private SnippetGraph graph;
        /// <summary>
        /// Gates middle-button panning in UserControl_MouseMove; it is set from outside through
        /// MousePan.
        /// </summary>
        private bool mousePan;
        /// <summary>
        /// Set by snippet clicks, the prev/next buttons and the back/forward buttons; the host
        /// reads it through JumpTime, since this control does no seeking itself.
        /// </summary>
        private DateTime jumpTime;
        /// <summary>
        /// DateTime.MinValue (the default) means there is no play position; RefreshPlayMarker then
        /// hides the marker and CheckPlayMarkerOutsideView returns false.
        /// </summary>
        private DateTime playMarker;
        private DateTime playMarkerStart;
        private DateTime playMarkerEnd;
        /// <summary>
        /// Becomes true in the Loaded handler; until then the PlayMarker setter only stores the
        /// value.
        /// </summary>
        private bool loaded = false;
        /// <summary>
        /// Position in gridGraphArea coordinates from the previous move or mouse-up; the
        /// middle-button pan delta is measured against it.
        /// </summary>
        private Point lastMousePosition = new Point(0, 0);
        /// <summary>
        /// While true, the view methods keep the current selection and a snippet click does not
        /// zoom to that snippet.
        /// </summary>
        private bool running;
        private AudioManager manager;
        /// <summary>
        /// Index into graph.Snippets, with -1 meaning no selection; SelectedSnippet maps any
        /// out-of-range value to null.
        /// </summary>
        private int selectedSnippet = -1;
        /// <summary>
        /// X position in gridGraphArea where the left-button drag began; the selection rectangle
        /// grows to either side of it.
        /// </summary>
        private double selectionAnchor;
        /// <summary>
        /// View range recorded after the last Draw that got past the size check;
        /// InvokeZoomPanChanged compares the new range with these values.
        /// </summary>
        private DateTime prevStart;
        private DateTime prevEnd;
        /// <summary>
        /// Re-entrancy guard, so a ZoomPanChanged handler that triggers another Draw does not raise
        /// the event again while it is running.
        /// </summary>
        private bool alreadyUpdated;

        public SnippetGraphUI()
        {
            // Must run first, because the following lines set properties on the elements defined
            // in XAML.
            InitializeComponent();

            this.graph = new SnippetGraph();

            // new DateTime() equals DateTime.MinValue, the value that means there is no play
            // position.
            this.playMarker = new DateTime();
            // Menu items
            this.menuExport.Header = SolvoZo.Goldfish.Languages.Language.ExportAudio;
            this.menuSnippetList.Header = SolvoZo.Goldfish.Languages.Language.SnippetList;
            this.menuDownload.Header = SolvoZo.Squid.Languages.Language.Download;
            // Tooltips
            this.volGrid.ToolTip = SolvoZo.Goldfish.Languages.Language.Volume;
            this.btnPrev.ToolTip = SolvoZo.Goldfish.Languages.Language.PreviousSnippet;
            this.btnNext.ToolTip = SolvoZo.Goldfish.Languages.Language.NextSnippet;
            this.btnPlay.ToolTip = SolvoZo.Goldfish.Languages.Language.Play;
            this.btnPause.ToolTip = SolvoZo.Goldfish.Languages.Language.Pause;
            this.btnStop.ToolTip = SolvoZo.Goldfish.Languages.Language.Stop;
            //volume
            this.txtVol.Text = (Math.Round(this.sldVolume.Value)).ToString("+0 dB;-0 dB");

            // If the icon's directory is missing, the download button keeps its XAML content; any
            // other exception still propagates.
            try
            {
                Image icon = new Image();
                icon.Width = 24;
                icon.Height = 24;
                icon.Source = new BitmapImage(new Uri(ImageManager.GetPath("download")));
                btnDownload.Content = icon;
            }
            catch (System.IO.DirectoryNotFoundException)
            {

            }
            // selectedSnippet is still -1 here, so ShowSnippetButtons hides the selection, the
            // download grid and both navigation buttons.
            this.ShowNavigationButtons = true;
            this.ShowSnippetButtons();
        }

        public bool MousePan { get { return mousePan; } set { mousePan = value; } }
        public bool Running { set { this.running = value; } }

        /// <summary>
        /// Passes the data range to the graph, then resets the time label to zero elapsed over the
        /// total, with the format chosen by the total span: 1.5 days gives "0.00:00:00 /
        /// 1.12:00:00", 90 minutes gives "00:00:00 / 01:30:00", and 5 minutes gives "00:00 /
        /// 05:00".
        /// </summary>
        public void DataTimeSet(DateTime s, DateTime e)
        {
            graph.DataTimeSet(s, e);
            if (DataEndTime.Subtract(DataStartTime).TotalDays >= 1)
            {
                this.txtTime.Text = "0.00:00:00 / " + (DataEndTime - DataStartTime).ToString("d'.'hh':'mm':'ss");
            }
            else if (DataEndTime.Subtract(DataStartTime).TotalHours >= 1)
            {
                this.txtTime.Text = "00:00:00 / " + (DataEndTime - DataStartTime).ToString("hh':'mm':'ss");
            }
            else
            {
                this.txtTime.Text = "00:00 / " + (DataEndTime - DataStartTime).ToString("mm':'ss");
            }

        }

        public DateTime JumpTime { get { return jumpTime; } set { jumpTime = value; } }
        public List<AudioSnippet> Snippets { get { return graph.Snippets; } }

        /// <summary>
        /// Keeps the manager for menuExport_Click; the return value comes straight from
        /// graph.SetSnippets.
        /// </summary>
        public bool SetSnippets(IList<AudioSnippet> value, AudioManager manager)
        {
            this.manager = manager;
            return graph.SetSnippets(value, manager);
        }

        public List<Marker> Markers { get { return graph.Markers; } set { graph.Markers = value; } }
        public DateTime DataStartTime { get { return graph.DataStartTime; } }
        public DateTime DataEndTime { get { return graph.DataEndTime; } }
        /// <summary>
        /// Both setters redraw at once, so each Pan += step in UserControl_MouseMove re-renders the
        /// bitmap.
        /// </summary>
        public double Pan { get { return graph.Pan; } set { graph.Pan = value; this.Draw(); } }
        public double Zoom { get { return graph.Zoom; } set { graph.Zoom = value; this.Draw(); } }
        public double MaxZoom { get { return graph.MaxZoom; } }
        public DateTime ViewStartTime { get { return graph.ViewStartTime; } }
        public DateTime ViewEndTime { get { return graph.ViewEndTime; } }

        public DateTime PlayMarker
        {
            get { return playMarker; }
            set
            {
                playMarker = value;

                if (loaded)
                {
                    // When the user is not mouse-panning and the marker has left the view, the
                    // view is recentred on it so playback stays visible; during a mouse pan the
                    // user's view is left alone.
                    if (!mousePan && CheckPlayMarkerOutsideView(playMarker, graph, this.SelectedSnippet))
                    {
                        this.graph.Centre(playMarker);
                        this.Dispatcher.Invoke(new Action(Draw));
                    }

                    RefreshPlayMarker(playMarker, play, graph);

                    // The label shows time elapsed since DataStartTime over the total, with the
                    // format chosen by the total span as in DataTimeSet: with a 2-hour total and
                    // the marker 15 minutes in, it reads "00:15:00 / 02:00:00".
                    this.Dispatcher.Invoke((MethodInvoker)(() =>
                    {
                        if (DataEndTime.Subtract(DataStartTime).TotalDays >= 1)
                        {
                            this.txtTime.Text = playMarker.Subtract(DataStartTime).ToString("d'.'hh':'mm':'ss") + " / " + (DataEndTime - DataStartTime).ToString("d'.'hh':'mm':'ss");
                        }
                        else if (DataEndTime.Subtract(DataStartTime).TotalHours >= 1)
                        {
                            this.txtTime.Text = playMarker.Subtract(DataStartTime).ToString("hh':'mm':'ss") + " / " + (DataEndTime - DataStartTime).ToString("hh':'mm':'ss");
                        }
                        else
                        {
                            this.txtTime.Text = playMarker.Subtract(DataStartTime).ToString("mm':'ss") + " / " + (DataEndTime - DataStartTime).ToString("mm':'ss");
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the index is -1 or past the end of the list.
        /// </summary>
        public AudioSnippet SelectedSnippet
        {
            get
            {
                if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count)
                    return null;
                return graph.Snippets[selectedSnippet];
            }
        }

        public bool UseThumbnails
        {
            get { return graph.UseThumbnails; }
            set { graph.UseThumbnails = value; }
        }

        /// <summary>
        /// Read only by ShowSnippetButtons, so a change takes effect the next time the buttons are
        /// refreshed.
        /// </summary>
        public bool ShowNavigationButtons { get; set; }

        /// <summary>
        /// Setting the index refreshes the buttons at once; the view methods use this setter with
        /// -1 to deselect.
        /// </summary>
        public int SelectedSnippetIndex
        {
            get { return selectedSnippet; }
            set
            {
                selectedSnippet = value;
                this.ShowSnippetButtons();
            }
        }

        /// <summary>
        /// Resets the graph, the pan reference point and the play marker; the selection index and
        /// jumpTime are left as they were.
        /// </summary>
        public void Clear()
        {
            graph.Clear();
            lastMousePosition = new Point(0, 0);
            this.playMarker = new DateTime();
        }

        public void SetPlayMarkerLimits(DateTime start, DateTime end)
        {
            playMarkerStart = start;
            playMarkerEnd = end;
        }

        /// <summary>
        /// Sizes column 0 so that the graph area's left edge falls `width` pixels from the
        /// control's left: width 120 with GraphAreaLeft 40 gives a column of 80. A width below
        /// GraphAreaLeft gives a negative length, which GridLength rejects with ArgumentException.
        /// </summary>
        public void SetLeftMarginWidth(double width)
        {
            double remainder = width - graph.GraphAreaLeft;
            this.gridMain.ColumnDefinitions[0].Width = new GridLength(remainder);
        }

        /// <summary>
        /// Renders the entire graph again and updates it.
        /// </summary>
        public void Draw()
        {
            // An ArgumentException from sizing or rendering is swallowed, leaving the previous
            // image and the previous prevStart/prevEnd in place.
            try
            {
                // Hidden on every redraw, because its pixel position belongs to the old view.
                this.selection.Visibility = Visibility.Collapsed;
                // Before layout the actual sizes are zero, so rendering is skipped and
                // prevStart/prevEnd stay unchanged, which means no ZoomPanChanged is raised.
                if (ActualWidth == 0 || ActualHeight == 0)
                    return;

                // The bitmap is sized to gridGraphArea, not the whole control, truncated to whole
                // pixels.
                graph.Width = (int)gridGraphArea.ActualWidth;
                graph.Height = (int)gridGraphArea.ActualHeight;
                this.imgGraph.Source = graph.DrawBitmapSource();
                // Called after the new bitmap is set and before prevStart/prevEnd are updated, so
                // the comparison is against the previous draw's range.
                this.InvokeZoomPanChanged();
                this.prevStart = graph.ViewStartTime;
                this.prevEnd = graph.ViewEndTime;
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Only the graph is disposed.
        /// </summary>
        public void Dispose()
        {
            graph.Dispose();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Marks the visual tree as ready; before this the PlayMarker setter skips view and
            // label updates.
            this.loaded = true;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Resize to the size of the window
            this.Draw();
        }

        /// <summary>
        /// Export needs a valid selection whose audio is downloaded; it asks for a WAV path,
        /// removes any existing file, opens the manager, exports, and remembers the chosen folder
        /// for the next dialog.
        /// </summary>
        private void menuExport_Click(object sender, RoutedEventArgs e)
        {
            if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count)
                return;
            AudioSnippet tmp = graph.Snippets[selectedSnippet];
            if (tmp != null && !tmp.NotDownloaded)
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.InitialDirectory = ExportHelper.LastExportDirectory;
                sfd.Filter = "Audio files (*.wav)|*.wav";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    // IO and access errors from the delete, open or export are swallowed with no
                    // message, and the folder is not remembered in that case.
                    try
                    {
                        if (System.IO.File.Exists(sfd.FileName))
                        {
                            System.IO.File.Delete(sfd.FileName);
                        }
                        manager.Open();
                        manager.Export(tmp, sfd.FileName);
                        ExportHelper.LastExportDirectory = System.IO.Path.GetDirectoryName(sfd.FileName);
                    }
                    catch (System.IO.IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // Close is attempted even when the export failed; a failure here is logged,
                    // not thrown.
                    try
                    {
                        this.manager.Close();
                    }
                    catch (Exception ex)
                    {
                        SMS.Error.Logger.Error(ex, "Error.SnippetGraph", "Problem closing audio manager", null);
                    }

                }
            }
        }

        /// <summary>
        /// Passes the selected snippet to DownloadClicked; the host performs the download.
        /// </summary>
        private void menuDownload_Click(object sender, RoutedEventArgs e)
        {
            if (selectedSnippet < 0 || selectedSnippet >= graph.Snippets.Count)
                return;
            this.InvokeDownloadClicked(graph.Snippets[selectedSnippet]);
        }

        /// <summary>
        /// Shows Download for a selected snippet that is not downloaded, and otherwise shows
        /// Export, which is disabled when nothing is selected.
        /// </summary>
        private void contextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (SelectedSnippet != null && SelectedSnippet.NotDownloaded)
            {
                menuExport.Visibility = Visibility.Collapsed;
                menuDownload.Visibility = Visibility.Visible;
            }
            else
            {
                menuExport.Visibility = Visibility.Visible;
                menuDownload.Visibility = Visibility.Collapsed;
                //Don't highlight 'Export Audio...' when no snippet has been selected
                menuExport.IsEnabled = (selectedSnippet != -1);
            }

            menuSnippetList.Items.Clear();
            // Compares calendar dates, so data that crosses midnight adds the date to both times
            // in each entry, for example "3 - <date> 10:15:00 - <date> 10:16:30"; the date and
            // time formats follow the current culture.
            bool multiDay = DataStartTime.Date != DataEndTime.Date;
            //Then add the snippets
            if (graph.Snippets.Count > 0)
            {
                menuSnippetList.IsEnabled = true;
                for (int i = 0; i < graph.Snippets.Count; i++)
                {
                    System.Text.StringBuilder s = new System.Text.StringBuilder();
                    s.Append((i + 1).ToString());
                    s.Append(" - ");
                    if (multiDay)
                    {
                        s.Append(graph.Snippets[i].StartTime.ToShortDateString());
                        s.Append(" ");
                    }
                    s.Append(graph.Snippets[i].StartTime.ToLongTimeString());
                    s.Append(" - ");
                    if (multiDay)
                    {
                        s.Append(graph.Snippets[i].EndTime.ToShortDateString());
                        s.Append(" ");
                    }
                    s.Append(graph.Snippets[i].EndTime.ToLongTimeString());
                    MenuItem item = new MenuItem();
                    // Tag holds the zero-based index that tmpStripItem_Click reads back, while the
                    // header numbers the snippets from one.
                    item.Tag = i;
                    item.Header = s.ToString();
                    item.Click += new RoutedEventHandler(tmpStripItem_Click);
                    menuSnippetList.Items.Add(item);
                }
            }
            else
            {
                menuSnippetList.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shift clears selectedSnippet when not running, so the chosen index is saved and put back
        /// after the view change and before SnippetClicked is raised.
        /// </summary>
        private void tmpStripItem_Click(object sender, RoutedEventArgs e)
        {
            selectedSnippet = (int)((MenuItem)sender).Tag;
            int previousSelected = selectedSnippet;
            // The arguments are evaluated before Shift runs, so both times come from the chosen
            // snippet even if Shift then resets the index.
            Shift(this.SelectedSnippet.StartTime, this.SelectedSnippet.EndTime, false);
            this.Draw();
            selectedSnippet = previousSelected;
            // Refreshes the buttons for the restored index and hands the snippet to any handlers.
            InvokeSnippetClicked();
        }

        /// <summary>
        /// Invokes Pan event 
        /// </summary>
        public void InvokePan()
        {
            if (PanEvent != null)
                PanEvent(this.mousePan);
        }

        /// <summary>
        /// Handlers receive SelectedSnippet, which is null when nothing is selected.
        /// </summary>
        public void InvokeSnippetClicked()
        {
            ShowSnippetButtons();
            if (SnippetClicked != null)
                SnippetClicked(this.SelectedSnippet);
        }

        /// <summary>
        /// Hides everything first, then shows only what the current selection needs: the download
        /// grid for a snippet that is not downloaded, and Prev/Next when navigation is enabled and
        /// a neighbour exists. With 5 snippets, index 0 shows only Next and index 4 shows only
        /// Prev.
        /// </summary>
        private void ShowSnippetButtons()
        {
            this.selection.Visibility = Visibility.Collapsed;//selection should remains hidden once the navigation buttons are used
            this.gridDownload.Visibility = Visibility.Collapsed;
            this.btnPrev.Visibility = Visibility.Collapsed;
            this.btnNext.Visibility = Visibility.Collapsed;
            if (this.selectedSnippet == -1)
            {
                return;
            }
            if (this.SelectedSnippet.NotDownloaded)
            {
                this.gridDownload.Visibility = Visibility.Visible;
            }
            if (this.ShowNavigationButtons)
            {
                if (selectedSnippet > 0)
                {
                    this.btnPrev.Visibility = Visibility.Visible;
                }
                if (selectedSnippet < this.Snippets.Count - 1)
                {
                    this.btnNext.Visibility = Visibility.Visible;
                }
            }
        }

        #region "events"
        public event PanEventHandler PanEvent;
        public event SnippetClickedEventHandler SnippetClicked;
        /// <summary>
        /// These three events share one delegate type and are raised from the Play, Stop and Pause
        /// buttons with no arguments.
        /// </summary>
        public event AudioClickedEventHandler PlayAudioClicked;
        public event AudioClickedEventHandler StopAudioClicked;
        public event AudioClickedEventHandler PauseAudioClicked;
        public event VolumeChangeddEventHandler VolChanged;

        private void InvokePlayAudioClicked()
        {
            if (PlayAudioClicked != null)
            {
                PlayAudioClicked();
            }
        }

        private void InvokeVolChanged(int i)
        {
            if (VolChanged != null)
            {
                VolChanged(i);
            }
        }



        private void InvokeStopAudioClicked()
        {
            if (StopAudioClicked != null)
            {
                StopAudioClicked();
            }
        }

        private void InvokePauseAudioClicked()
        {
            if (PauseAudioClicked != null)
            {
                PauseAudioClicked();
            }
        }

        /// <summary>
        /// Raised from the context menu and from the download button, with the snippet to fetch.
        /// </summary>
        public event SnippetClickedEventHandler DownloadClicked;

        private void InvokeDownloadClicked(AudioSnippet snippet)
        {
            if (DownloadClicked != null)
                DownloadClicked(snippet);
        }

        /// <summary>
        /// Positions the viewport so that the time is centered
        /// </summary>
        /// <param name="time"></param>
        public void Centre(DateTime time)
        {
            // When not running, the index setter deselects and refreshes the buttons before the
            // view moves.
            if (!running)
            {
                this.SelectedSnippetIndex = -1;
            }
            graph.Centre(time);
            this.Draw();
            // Repositioned after Draw, because the marker's pixel position depends on the new view
            // range.
            RefreshPlayMarker(this.playMarker, this.play, this.graph);
            this.ShowSnippetButtons();
        }

        /// <summary>
        /// Positions the viewport so that the time is centered
        /// </summary>
        /// <param name="time"></param>
        public void ZoomAndCentre(double zoom, DateTime time)
        {
            // Follows the same order as Centre, but the graph applies the zoom and the centring
            // together.
            if (!running)
            {
                this.SelectedSnippetIndex = -1;
            }
            graph.ZoomAndCentre(zoom, time);
            this.Draw();
            RefreshPlayMarker(this.playMarker, this.play, this.graph);
            this.ShowSnippetButtons();
        }

        /// <summary>
        /// Centres the view around a point spcified when at a specific zoom.
        /// Used for mouse wheel.
        /// </summary>
        /// <param name="zoom"></param>
        /// <param name="time">The point that will be in the middle of the screen once shifted</param>
        public void ZoomPoint(double zoom, DateTime time)
        {
            // Same order as Centre; UserControl_MouseWheel calls this with the time under the
            // cursor.
            if (!running)
            {
                this.SelectedSnippetIndex = -1;
            }
            this.graph.ZoomPoint(zoom, time);
            this.Draw();
            RefreshPlayMarker(this.playMarker, this.play, this.graph);
            this.ShowSnippetButtons();
        }

        /// <summary>
        /// Shifts the view aspect to show the time range provided
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="space">true puts a small space either side of the time, false puts it flush</param>
        public void Shift(DateTime start, DateTime end, bool space)
        {
            // A caller that wants to keep its selection must save selectedSnippet before this call
            // and restore it afterwards, as tmpStripItem_Click, UpdateSelectedView and the
            // prev/next handlers do.
            if (!running)
            {
                this.SelectedSnippetIndex = -1;
            }
            this.graph.Shift(start, end, space);
            this.Draw();
            RefreshPlayMarker(this.playMarker, this.play, this.graph);
            this.ShowSnippetButtons();
        }

        private void UserControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            this.selection.Visibility = Visibility.Collapsed;
            if (e.Delta != 0)
            {
                // Graph.GetNewZoomLevel derives the new level from the current zoom, the maximum,
                // the data length and the wheel delta; a zero delta changes nothing.
                double zoom = Graph.GetNewZoomLevel(Zoom, this.MaxZoom, graph.DataLength, e.Delta);
                // The cursor x is made relative to the graph area's left edge, so a cursor at 250
                // with GraphAreaLeft 50 gives 200, which PositionToTime turns into a time counted
                // from the view start.
                int x = (int)e.GetPosition(gridGraphArea).X - graph.GraphAreaLeft;
                DateTime time = graph.PositionToTime(graph.ViewStartTime, x);
                ZoomPoint(zoom, time);
            }
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {

            // Selecting part of graph
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (this.selection.Visibility == Visibility.Visible)
                {
                    // When dragging left, dist is negative, so the width is its absolute value and
                    // the left edge moves to the cursor: anchor 300 and cursor 220 give width 80
                    // at left 220. Both branches return, so lastMousePosition is not updated while
                    // selecting.
                    double dist = e.GetPosition(gridGraphArea).X - this.selectionAnchor;
                    if (dist < 0)
                    {
                        this.selection.Width = dist * -1;
                        this.selection.Margin = new Thickness(this.selectionAnchor - this.selection.Width, this.selection.Margin.Top, 0, 0);
                        return;
                    }
                    else
                    {
                        this.selection.Width = dist;
                        this.selection.Margin = new Thickness(this.selectionAnchor, this.selection.Margin.Top, 0, 0);
                        return;
                    }

                }
            }
            // Mouse pan
            else if (e.MiddleButton == MouseButtonState.Pressed && this.mousePan == true)
            {
                // Both positions are offset from the graph area, scaled by SamplesPerPixel and
                // truncated before subtracting. With last x 150, current x 140, GraphAreaLeft 50
                // and 2.5 samples per pixel, the values are 250 and 225, so Pan grows by 25 when
                // the mouse moves left.
                double first = lastMousePosition.X - graph.GraphAreaLeft;
                double second = e.GetPosition(gridGraphArea).X - graph.GraphAreaLeft;
                int first2 = (int)(first * graph.SamplesPerPixel);
                int second2 = (int)(second * graph.SamplesPerPixel);
                int shiftSamples = first2 - second2;
                Pan += shiftSamples;
            }

            // Updated on every other move, so each pan step measures only the motion since the
            // previous event.
            lastMousePosition = e.GetPosition(gridGraphArea);
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Start selection
                this.selection.Visibility = Visibility.Collapsed;
                // The rectangle starts one pixel below GraphAreaTop and is one pixel shorter than
                // GraphAreaHeight, so its bottom edge stays at GraphAreaTop plus GraphAreaHeight.
                this.selection.Margin = new Thickness(e.GetPosition(gridGraphArea).X, graph.GraphAreaTop + 1, 0, 0);
                this.selectionAnchor = e.GetPosition(gridGraphArea).X;
                this.selection.Width = 0;
                this.selection.Height = graph.GraphAreaHeight - 1;
                this.selection.Visibility = Visibility.Visible;
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                // Start mouse pan
                this.selection.Visibility = Visibility.Collapsed;
                // Panning itself only happens if the host has set MousePan; this event is its cue.
                InvokePan();
                this.Cursor = Cursors.ScrollWE;
            }
        }

        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            lastMousePosition = e.GetPosition(gridGraphArea);
            if (e.ChangedButton == MouseButton.Left)
            {
                // End of selection
                double dist = e.GetPosition(gridGraphArea).X - this.selectionAnchor;
                // A release at the anchor counts as a click on a snippet rather than a zero-width
                // selection.
                if (dist == 0)
                {
                    this.selection.Visibility = Visibility.Collapsed;
                }

                // A real drag keeps its final rectangle visible for menuZoom_Click and skips
                // snippet selection.
                if (this.selection.Visibility == Visibility.Visible)
                {
                    if (dist < 0)
                    {
                        this.selection.Width = dist * -1;
                        this.selection.Margin = new Thickness(this.selectionAnchor - this.selection.Width, this.selection.Margin.Top, 0, 0);
                    }
                    else
                    {
                        this.selection.Width = dist;
                        this.selection.Margin = new Thickness(this.selectionAnchor, this.selection.Margin.Top, 0, 0);
                    }
                    return;
                }

                // Find nearest snippet and display (or deselect)
                int previousSelected = -1;
                // FindNearestSnippet receives the current index and reports the earlier one
                // through the ref argument; its result, possibly -1, becomes the new selection.
                this.selectedSnippet = graph.FindNearestSnippet(e.GetPosition(gridGraphArea), this.selectedSnippet, ref previousSelected);
                this.ShowSnippetButtons();
                // Set jumpTime - only matters if this just gets selected
                this.jumpTime = graph.GetJumpTime(e.GetPosition(gridGraphArea));

                // Zoom to snippet
                if (!this.running)
                {
                    UpdateSelectedView(previousSelected);
                }
            }
            else if (e.ChangedButton == MouseButton.Middle)
            {
                // End mouse pan
                this.selection.Visibility = Visibility.Collapsed;
                InvokePan();
                this.Cursor = Cursors.Arrow;
            }
        }
        /// <summary>
        /// Saves the index, shifts flush to the selected snippet when there is one (which clears
        /// the index if not running), redraws, restores the index and raises SnippetClicked. With
        /// no selection it only redraws and raises SnippetClicked with null.
        /// </summary>
        public void UpdateSelectedView(int previousSelected)
        {
            int tmpSelected = this.selectedSnippet;
            if (this.selectedSnippet != -1)
                this.Shift(SelectedSnippet.StartTime, SelectedSnippet.EndTime, false);
            this.Draw();
            this.selectedSnippet = tmpSelected;
            InvokeSnippetClicked();
            this.ShowSnippetButtons();
        }
        public event EventHandler ZoomPanChanged;
        private void InvokeZoomPanChanged()
        {
            // Raised only when the view start or end differs from the last drawn range; the guard
            // flag is set only while a handler is actually being invoked.
            if (this.alreadyUpdated)
            {
                return;
            }
            if (prevStart != graph.ViewStartTime || prevEnd != graph.ViewEndTime)
            {
                if (this.ZoomPanChanged != null)
                {
                    this.alreadyUpdated = true;
                    this.ZoomPanChanged(this, EventArgs.Empty);
                    this.alreadyUpdated = false;
                }
            }
        }

        private void menuZoom_Click(object sender, RoutedEventArgs e)
        {
            // The rectangle's pixel edges are made relative to the graph area and scaled by
            // SamplesPerPixel, and the results are added as seconds to ViewStartTime. Left 150,
            // GraphAreaLeft 50, width 80 and 2 per pixel give 200 and 360, so the view becomes 200
            // to 360 seconds after the current start.
            int selectionLeft = (int)this.selection.Margin.Left - graph.GraphAreaLeft;
            int selectionRight = selectionLeft + (int)this.selection.Width;
            int selectStart = (int)(selectionLeft * graph.SamplesPerPixel);
            int selectEnd = (int)(selectionRight * graph.SamplesPerPixel);
            DateTime start = this.ViewStartTime.AddSeconds(selectStart);
            DateTime end = this.ViewStartTime.AddSeconds(selectEnd);
            this.Shift(start, end, false);
            this.Draw();
        }

        private void btnPrev_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // At either end the index leaves the valid range, SelectedSnippet returns null,
                // and the caught NullReferenceException ends the click; ShowSnippetButtons hides
                // the button at the ends.
                this.selectedSnippet -= 1;
                int tmp = this.selectedSnippet;
                // The index is saved first, because Shift resets it when not running.
                if (!running)
                    this.Shift(SelectedSnippet.StartTime, SelectedSnippet.EndTime, false);
                this.Draw();
                this.selectedSnippet = tmp;
                this.jumpTime = SelectedSnippet.StartTime;
                InvokeSnippetClicked();
            }
            catch (NullReferenceException) { }
        }

        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.selectedSnippet += 1;
                int tmp = this.selectedSnippet;
                // Same sequence as btnPrev_Click, one snippet forward.
                if (!running)
                    this.Shift(SelectedSnippet.StartTime, SelectedSnippet.EndTime, false);
                this.Draw();
                this.selectedSnippet = tmp;
                this.jumpTime = SelectedSnippet.StartTime;
                InvokeSnippetClicked();
            }
            catch (NullReferenceException) { }
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // The button is shown only while the selected snippet is not downloaded, so the index
            // is used directly.
            this.InvokeDownloadClicked(this.Snippets[this.selectedSnippet]);
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            InvokePlayAudioClicked();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            InvokeStopAudioClicked();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e)
        {
            InvokePauseAudioClicked();
        }

        /// <summary>
        /// These overloads only pull the view and layout values out of a Graph or a SnippetGraph.
        /// </summary>
        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, Graph graph)
        {
            RefreshPlayMarker(playMarker, play, graph.ViewStartTime, graph.ViewEndTime, graph.DataStartTime, graph.GraphAreaWidth, graph.ViewWidth, graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaHeight);
        }

        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, SnippetGraph graph)
        {
            RefreshPlayMarker(playMarker, play, graph.ViewStartTime, graph.ViewEndTime, graph.DataStartTime, graph.GraphAreaWidth, graph.ViewWidth, graph.GraphAreaLeft, graph.GraphAreaTop, graph.GraphAreaHeight);
        }

        public static void RefreshPlayMarker(DateTime playMarker, Rectangle play, DateTime viewStartTime, DateTime viewEndTime, DateTime dataStartTime, int graphAreaWidth, double viewWidth, int graphAreaLeft, int graphAreaTop, int graphAreaHeight)
        {
            // The marker is shown only when set and inside the view, with both endpoints included.
            // The graph area width divided by viewWidth gives pixels per second: 800 pixels over
            // 400 gives 2, and with the view starting 100 seconds and the marker 130 seconds after
            // the data start, the left margin is GraphAreaLeft plus 60.
            if (playMarker != DateTime.MinValue && playMarker >= viewStartTime && playMarker <= viewEndTime)
            {
                // Dispatcher.Invoke runs the update synchronously on the rectangle's thread, so
                // this method can be called from another thread.
                play.Dispatcher.Invoke(new Action(() =>
                {
                    float pixelsPerSecond = graphAreaWidth / (float)viewWidth;
                    double playVal = viewStartTime.Subtract(dataStartTime).TotalSeconds;
                    double check = playMarker.Subtract(dataStartTime).TotalSeconds;
                    play.Margin = new Thickness(graphAreaLeft + ((check - playVal) * pixelsPerSecond), graphAreaTop, 0, 0);
                    play.Height = graphAreaHeight;
                    play.Visibility = Visibility.Visible;
                }));
            }
            else
            {
                // An InvalidOperationException from the dispatcher is swallowed on the hiding path
                // only.
                try
                {
                    play.Dispatcher.Invoke(new Action(() =>
                    {
                        play.Visibility = Visibility.Collapsed;
                    }));
                }
                catch (InvalidOperationException) { }
            }
        }

        public static bool CheckPlayMarkerOutsideView(DateTime playMarker, Graph graph, AudioSnippet selected)
        {
            return CheckPlayMarkerOutsideView(playMarker, graph.ViewStartTime, graph.ViewEndTime, selected);
        }

        public static bool CheckPlayMarkerOutsideView(DateTime playMarker, SnippetGraph graph, AudioSnippet selected)
        {
            return CheckPlayMarkerOutsideView(playMarker, graph.ViewStartTime, graph.ViewEndTime, selected);
        }

        private static bool CheckPlayMarkerOutsideView(DateTime playMarker, DateTime viewStartTime, DateTime viewEndTime, AudioSnippet selected)
        {
            // An unset marker never counts as outside, so the PlayMarker setter does not recentre
            // on it.
            if (playMarker == DateTime.MinValue)
            {
                return false;
            }
            // Only times strictly before the start or after the end count as outside, which
            // matches the inclusive range used by RefreshPlayMarker.
            if (playMarker < viewStartTime || playMarker > viewEndTime)
            {
                return true;
            }
            return false;
        }

        #endregion

        private void sldVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The event gets the value truncated while the label shows it rounded, so 2.7 sends 2
            // but displays "+3 dB".
            this.InvokeVolChanged((int)this.sldVolume.Value);
            this.txtVol.Text = (Math.Round(this.sldVolume.Value)).ToString("+0 dB;-0 dB");
        }

        public void SetVol(int i)
        {
            // Assigns only on a real change; any change fires sldVolume_ValueChanged, which raises
            // VolChanged back to the host, and the slider may coerce the value to its Minimum and
            // Maximum.
            if (this.sldVolume.Value != i)
            {
                this.sldVolume.Value = i;
            }
            return;
        }

        public int GetVol()
        {
            return (int)this.sldVolume.Value;
        }

        /// <summary>
        /// Only the index moves; the buttons are not refreshed until ShowSnippetButtons next runs.
        /// </summary>
        public void IncrementSnippetPlaying()
        {
            this.selectedSnippet++;
        }

        public void DecrementSnippetPlaying()
        {
            this.selectedSnippet--;
        }

        private void btnBack5Sec_Click(object sender, RoutedEventArgs e)
        {
            // The step is 1% of the data span in ticks, so 2 hours of data gives 72 seconds.
            // Subtracting past DateTime.MinValue throws ArgumentOutOfRangeException, which is
            // caught and leaves jumpTime unchanged; the result is then clamped to DataStartTime.
            long interval = this.DataEndTime.Ticks - this.DataStartTime.Ticks;
            try
            {

                jumpTime = playMarker.Subtract(new TimeSpan(interval / 100)); //1% of length of the data
            }
            catch (ArgumentOutOfRangeException) { }
            if (jumpTime < DataStartTime)
            {
                jumpTime = DataStartTime;
            }
        }

        private void btnForward5Sec_Click(object sender, RoutedEventArgs e)
        {
            // Moves jumpTime forward by the same 1% step; like the back button, it only sets
            // jumpTime, which the host reads.
            long interval = this.DataEndTime.Ticks - this.DataStartTime.Ticks;
            jumpTime = playMarker.Add(new TimeSpan(interval / 100));
        }

        public void HideVol()
        {
            // The slider row is hidden and the label shows the text for a calibrated level in
            // place of a dB value.
            this.volGrid.Visibility = Visibility.Collapsed;
            this.txtVol.Text = SolvoZo.Goldfish.Languages.Language.Calibrated;
        }

        public void SetMaxVolume(int maxVol)
        {
            // Goes through the dispatcher, so the maximum can be set from another thread.
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.sldVolume.Maximum = maxVol;
            }));
        }

        public void ShowIfAudioDownloaded()
        {
            // Gives the graph area a 34-pixel bottom margin as soon as any snippet is downloaded,
            // and a zero margin when none is; the loop runs on the caller's thread and only the
            // margin change goes through the dispatcher.
            foreach (AudioSnippet snippet in this.Snippets)
            {
                if (snippet.IsDownloaded)
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        this.gridGraphArea.Margin = new Thickness(0, 0, 0, 34);
                    }));
                    return;
                }
            }
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.gridGraphArea.Margin = new Thickness(0, 0, 0, 0);
            }));
        }


    }
}
