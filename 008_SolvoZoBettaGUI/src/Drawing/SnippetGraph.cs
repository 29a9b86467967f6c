/*
 * Renders a row of audio snippets and coloured time markers into a GDI+ bitmap, and keeps a view
 * window (pan, zoom, centre) over the time range the snippets cover. SetSnippets copies the list
 * and recomputes the data range. When thumbnails are on, it opens the AudioManager once and builds
 * a reduced envelope array for each snippet not yet cached. DrawBitmap turns times into pixels
 * using the view width over the graph area width, paints markers first and then each visible
 * snippet as an envelope curve or a plain rectangle. The view-changing members apply their windows
 * through Shift, which rejects windows that miss the data and saves the prior window for
 * ShiftPrevious. The output methods turn the bitmap into a frozen WPF BitmapSource or encoded
 * image bytes, and Dispose releases the pens and brushes, including the per-colour marker brush
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.SMS.Error;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace SolvoZo.Betta.GUI.Drawing
{
    public class SnippetGraph : IDisposable
    {
        /// <summary>
        /// Used in three ways. It is the skip argument for ReadIntsQuick, and the thumbnail rate is
        /// the stream rate divided by it (44100 Hz gives 441 values per second). It is also the
        /// baseline passed to DrawLineOrArea, which with centreScale 200 puts a zero envelope value
        /// at half the graph height.
        /// </summary>
        private const int SKIP = 100;
        private const int TOP_OFFSET = 0;
        private const int BOTTOM_OFFSET = 0;
        private const int LEFT_OFFSET = 5;
        private const int RIGHT_OFFSET = 5;
        /// <summary>
        /// Pixels kept clear above the graph for the pentagon tops of user markers, and only while
        /// ShowMarkerTops is set.
        /// </summary>
        private const int MARKER_TOPAREA_HEIGHT = 10;

        /// <summary>
        /// Reference sample rate used to convert view widths to screen pixels
        /// </summary>
        public const float REFERENCE_SAMPLE_RATE = 1f;

        #region Fields

        /// <summary>
        /// The view window that was active before the last accepted Shift or Zoom assignment;
        /// ShiftPrevious goes back to it.
        /// </summary>
        private DateTime previousStartTime;
        private DateTime previousEndTime;

        // Used for drawing
        private Pen axisPen;
        private Pen valuePen;
        private Brush valueBrush;
        private Pen fakeValuePen;
        private Brush fakeValueBrush;
        /// <summary>
        /// Solid brushes keyed by marker colour, created on first use by GetMarkerBrush and kept
        /// until Dispose, so each distinct colour allocates one brush.
        /// </summary>
        private Dictionary<Color, Brush> markerBrushes;
        private Brush markerBrush;
        private Pen markerTopPen;

        #endregion

        #region Drawing

        /// <summary>
        /// Frees the GDI handle that Bitmap.GetHbitmap creates in DrawBitmapSource; the managed
        /// Bitmap does not own that handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        #endregion Drawing

        #region Properties

        /// <summary>
        /// Width of bitmap to render
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Height of bitmap to render
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// SetSnippets replaces this list with a copy rather than filling it. The AudioSnippet
        /// objects are shared with the caller and get NotAvailable, format and thumbnail fields
        /// written onto them.
        /// </summary>
        public List<AudioSnippet> Snippets { get; private set; }
        public List<Marker> Markers { get; set; }

        /// <summary>
        /// Start time of actual data, always less than or equal to view range
        /// </summary>
        public DateTime DataStartTime { get; private set; }
        /// <summary>
        /// End time of actual data, always more than or equal to view range
        /// </summary>
        public DateTime DataEndTime { get; private set; }

        /// <summary>
        /// Start time of view range start
        /// </summary>
        public DateTime ViewStartTime { get; private set; }
        /// <summary>
        /// End time of view range end
        /// </summary>
        public DateTime ViewEndTime { get; private set; }

        public bool UseThumbnails { get; set; }
        public bool ShowMarkerTops { get; set; }
        public bool ShowEventMarkers { get; set; }
        public bool ShowUserMarkers { get; set; }
        public bool ShowFlightMarkers { get; set; }
        public bool ShowTriggerMarkers { get; set; }

        /// <summary>
        /// Seconds in the current view. It is zero until a view has been set, either by
        /// DrawBitmap's default or by Shift.
        /// </summary>
        public double ViewWidth => ViewEndTime.Subtract(ViewStartTime).TotalSeconds;

        public double DataLength => DataEndTime.Subtract(DataStartTime).TotalSeconds;

        /// <summary>
        /// With a reference rate of 1 this is really seconds per pixel. A 600 s view over the
        /// default 390 px graph width gives about 1.538 s per pixel.
        /// </summary>
        public double SamplesPerPixel => GetSamplesPerPixel(REFERENCE_SAMPLE_RATE);

        public int DrawAreaLeft => LEFT_OFFSET;
        public int DrawAreaTop => TOP_OFFSET;
        /// <summary>
        /// Total width less the 5 px margin on each side, so the default 400 px bitmap has 390 px
        /// to draw in.
        /// </summary>
        public int DrawAreaWidth => Width - LEFT_OFFSET - RIGHT_OFFSET;
        public int DrawAreaHeight => Height;
        public int DrawAreaRight => DrawAreaLeft + DrawAreaWidth;
        public int DrawAreaBottom => DrawAreaTop + DrawAreaHeight;

        /// <summary>
        /// Reserved height above the graph: 10 px with marker tops shown, otherwise 0, so the graph
        /// fills the whole height.
        /// </summary>
        public int MarkerTopHeight => ShowMarkerTops ? MARKER_TOPAREA_HEIGHT : 0;

        // Inside lines outside marker tops, etc
        public int GraphAreaLeft => DrawAreaLeft;
        /// <summary>
        /// The graph area sits below the marker-top strip. At 300 px high with tops shown it runs
        /// from y 10 to y 300 and is 290 px tall.
        /// </summary>
        public int GraphAreaTop => DrawAreaTop + MarkerTopHeight;
        public int GraphAreaWidth => DrawAreaWidth;
        public int GraphAreaHeight => DrawAreaHeight - MarkerTopHeight;
        public int GraphAreaRight => GraphAreaLeft + GraphAreaWidth;
        public int GraphAreaBottom => GraphAreaTop + GraphAreaHeight;

        #endregion Properties

        #region Init

        /// <summary>
        /// Creates the pens and brushes once for the life of the object and sets the defaults: a
        /// 400 by 300 bitmap, thumbnails on, marker tops off, and only user and trigger markers
        /// shown among the switchable types.
        /// </summary>
        public SnippetGraph()
        {
            Snippets = new List<AudioSnippet>();
            Markers = new List<Marker>();

            axisPen = new Pen(Color.Black);
            valuePen = new Pen(Color.DarkBlue, 3);
            valueBrush = new SolidBrush(Color.FromArgb(161, 161, 255));
            fakeValuePen = new Pen(Color.DimGray, 3);
            fakeValueBrush = new SolidBrush(Color.LightGray);
            markerBrushes = new Dictionary<Color, Brush>();
            markerBrush = new SolidBrush(Color.FromArgb(80, Color.SlateGray));
            markerTopPen = new Pen(Color.DarkSlateGray, 2);
            markerTopPen.LineJoin = LineJoin.Round;

            Width = 400;
            Height = 300;

            UseThumbnails = true;
            ShowMarkerTops = false;

            ShowEventMarkers = false;
            ShowUserMarkers = true;
            ShowFlightMarkers = false;
            ShowTriggerMarkers = true;

            // Leaves all four times at default, so a first DrawBitmap with no snippets returns a
            // plain white image.
            Clear();
        }

        /// <summary>
        /// Chains to the parameterless constructor for resources and defaults, then overrides the
        /// size.
        /// </summary>
        public SnippetGraph(int width, int height)
            : this()
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Empties the snippet list and resets the data, view and saved windows. The object stays
        /// usable, and its drawing resources are kept.
        /// </summary>
        public void Clear()
        {
            Snippets.Clear();
            DataStartTime = default(DateTime);
            DataEndTime = default(DateTime);
            ViewStartTime = default(DateTime);
            ViewEndTime = default(DateTime);
            // Resetting the saved window too makes a later ShiftPrevious a no-op: both times are
            // default, so Shift sees end <= start and returns.
            previousStartTime = ViewStartTime;
            previousEndTime = ViewEndTime;
        }

        /// <summary>
        /// Set the audio to the graph.  Returns true if the audio was successfully added, false if it was not sufficient audio (as a result of how the snippets are shifted).
        /// </summary>
        /// <param name="value"></param>
        /// <param name="manager"></param>
        /// <returns></returns>
        public bool SetSnippets(IList<AudioSnippet> value, AudioManager manager)
        {
            // Returns false both for the same list instance and for null. Null leaves Snippets
            // empty.
            if (Snippets == value)
            {
                return false;
            }

            if (value == null)
            {
                Snippets = new List<AudioSnippet>();
                return false;
            }

            // Copying means later changes to the caller's list do not change what is drawn. Only
            // SetSnippets or Clear change it.
            Snippets = new List<AudioSnippet>(value);
            var changed = false;

            // Only the data range is recomputed here. The view window is left as it was;
            // DrawBitmap falls back to the data range when the view start or end is still
            // DateTime.MinValue.
            CalculateStartEndTimes();

            if (UseThumbnails)
            {
                var missing = new List<AudioSnippet>();
                foreach (var item in Snippets)
                {
                    // Snippets flagged as not downloaded get NotAvailable and are never read
                    // through the manager.
                    if (item.NotDownloaded || item.NotAvailable)
                    {
                        item.NotAvailable = true;
                    }
                    else if (!item.IsCached || item.BitsPerSample <= 0 || item.SampleRate <= 0)
                    {
                        // A snippet needs reading when it has no cached thumbnail or lacks a
                        // positive bit depth or sample rate, because CreateThumbnail fills in all
                        // three.
                        missing.Add(item);
                    }
                }

                if (missing.Count > 0)
                {
                    // An IOException or DivideByZeroException from any item ends the loop without
                    // notice. Items already done keep their thumbnails and the rest stay uncached
                    // for the next call. For example, a sample rate below 100 makes the thumbnail
                    // rate 0, and the division in CalculateApproximation throws.
                    try
                    {
                        // The manager is opened once for the whole batch and closed once after it.
                        manager.Open();
                        foreach (var item in missing)
                        {
                            if (!manager.Exists(item))
                            {
                                item.NotAvailable = true;
                                continue;
                            }

                            // CreateThumbnail returns true whenever it completes, so changed ends
                            // up true as soon as any thumbnail has been built.
                            changed = CreateThumbnail(manager, item);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (DivideByZeroException)
                    {
                    }

                    // Close is in its own try block so it still runs after either caught
                    // exception, and its failure is logged rather than thrown to the caller.
                    try
                    {
                        manager.Close();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Error.SnippetGraph", "Problem closing audio manager");
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Reads the snippet's whole audio through a WaveStream and records its format. It fades
        /// the first and last second, then reduces the data to one square-root-compressed peak per
        /// second, which DrawLineOrArea draws later.
        /// </summary>
        private bool CreateThumbnail(AudioManager manager, AudioSnippet item)
        {
            int[] values;
            int refSamplerate;
            int maxValue;
            using (var stream = manager.GetStream<WaveStream>(item, false))
            {
                // These format values are what SetSnippets checks to decide whether the snippet
                // still needs reading.
                item.BitsPerSample = stream.BitsPerSample;
                item.SampleRate = stream.SampleRate;
                // The sample count is the byte length over the bytes per sample, so 960000 bytes
                // of 16-bit audio gives 480000. The loops below treat the returned values as
                // arriving at SampleRate / SKIP per second.
                values = stream.ReadIntsQuick((int)(stream.Length / (stream.BitsPerSample / 8)), SKIP);
                refSamplerate = stream.SampleRate / SKIP;
            }

            // The fades run only when there are more than two seconds at the reduced rate, so the
            // one-second fade-in and fade-out ranges cannot overlap.
            if (values.Length > refSamplerate * 2)
            {
                for (int i = 0; i < refSamplerate; i++)
                {
                    values[i] = (int)(values[i] * AudioTools.HalfWindow(HalfWindowType.FadeIn, i, refSamplerate));
                }

                // The window index restarts at 0 at the start of the final second, so HalfWindow
                // sees 0 to refSamplerate - 1 for both ramps.
                for (int i = values.Length - refSamplerate; i < values.Length; i++)
                {
                    values[i] = (int)(values[i] * AudioTools.HalfWindow(HalfWindowType.FadeOut, i - (values.Length - refSamplerate), refSamplerate));
                }
            }

            // The ceiling depends on bit depth: 32-bit gives 33554431, 24-bit gives 16777215, and
            // any other depth gives 65535.
            if (item.BitsPerSample == 32)
            {
                maxValue = (int)(Math.Pow(2, 26) / 2) - 1;
            }
            else if (item.BitsPerSample == 24)
            {
                maxValue = (int)(Math.Pow(2, 25) / 2) - 1;
            }
            else
            {
                maxValue = (int)(Math.Pow(2, 17) / 2) - 1;
            }

            // Limit final values to something that thumbnail can be made from (based on limited dimensions ~100) and doesn't look silly.

            double maxLevelFactor = 100 / Math.Sqrt(maxValue);

            // One output value per refSamplerate inputs means one envelope point per second of
            // audio. With maxLevelFactor at 100 / sqrt(maxValue), a peak equal to maxValue maps to
            // about 100, the baseline offset DrawLineOrArea uses.
            int samplesPerPixel = refSamplerate;

            int[] rough;
            CalculateApproximation(values, samplesPerPixel, maxLevelFactor, out rough);

            // Setting IsCached makes later SetSnippets calls skip this snippet unless its format
            // fields are missing.
            item.ThumbnailValues = rough;
            item.IsCached = true;
            return true;
        }
        #endregion Init

        #region Drawing Methods

        /// <summary>
        /// The drawing order is: white background, then markers, then each snippet overlapping the
        /// view. xScale is pixels per second of view, and yScale maps envelope units 0 to 200 onto
        /// the graph height.
        /// </summary>
        public Bitmap DrawBitmap()
        {
            // This assigns the view properties directly, without Shift, so the saved previous
            // window is not touched.
            if (ViewStartTime == DateTime.MinValue || ViewEndTime == DateTime.MinValue)
            {
                ViewStartTime = DataStartTime;
                ViewEndTime = DataEndTime;
            }

            // Twice SKIP, so an envelope value of 0 drawn around the baseline of 100 lands at half
            // the graph height.
            float centreScale = 200;
            // A 600 s view over 390 px gives 0.65 px per second. Thumbnail points are one second
            // apart, so neighbouring points are xScale pixels apart.
            float xScale = (float)GetPixelsPerSample(REFERENCE_SAMPLE_RATE);
            float yScale = GraphAreaHeight / centreScale;

            Bitmap image = new Bitmap(Width, Height);

            // Setup
            var g = Graphics.FromImage(image);

            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Border

            g.FillRectangle(Brushes.White, GraphAreaLeft, GraphAreaTop, GraphAreaWidth, GraphAreaHeight);

            // A zero-length view, as when there are no snippets, returns the blank image before
            // any time-to-pixel conversion is done.
            if (ViewStartTime == ViewEndTime)
            {
                g.Dispose();
                return image;
            }

            // Markers are painted first so the snippet shapes and outlines sit on top of the
            // translucent marker fills.
            DrawMarkers(g);

            if (UseThumbnails)
            {
                for (var i = 0; i < Snippets.Count; i++)
                {
                    // Skips snippets that end before the view or start after it. A snippet
                    // touching a view edge is still drawn.
                    if (Snippets[i].EndTime < ViewStartTime || Snippets[i].StartTime > ViewEndTime)
                    {
                        continue;
                    }

                    // The offset is relative to the graph's left edge and is negative for snippets
                    // that start before the view.
                    int startPos = TimeToPosition(ViewStartTime, Snippets[i].StartTime);
                    if (Snippets[i].ThumbnailValues != null)
                    {
                        // Passing SKIP as maxLevel puts the envelope baseline at the vertical
                        // centre. Not-downloaded snippets get the grey pen and brush.
                        DrawLineOrArea(Snippets[i].ThumbnailValues, SKIP, g, xScale, yScale, startPos, Snippets[i].NotDownloaded);

                        // N thumbnail points span N - 1 gaps, so the outline width matches the
                        // drawn curve rather than the snippet's duration.
                        float width = (Snippets[i].ThumbnailValues.Length - 1) * xScale;

                        g.DrawRoundedRectangle(Pens.DimGray, startPos + GraphAreaLeft, GraphAreaTop, width, GraphAreaHeight - 1, 5);
                    }
                }
            }
            else
            {
                // Without thumbnails, each snippet is a filled rectangle across its duration,
                // clipped into the graph area.
                for (var i = 0; i < Snippets.Count; i++)
                {
                    if (Snippets[i].EndTime < ViewStartTime || Snippets[i].StartTime > ViewEndTime)
                    {
                        continue;
                    }

                    int startPos = TimeToPosition(ViewStartTime, Snippets[i].StartTime);

                    var pen = valuePen;
                    var brush = valueBrush;
                    if (Snippets[i].NotDownloaded)
                    {
                        pen = fakeValuePen;
                        brush = fakeValueBrush;
                    }

                    // With 0.65 px per second, a 120 s snippet is 78 px wide before clipping.
                    float width = (float)Snippets[i].Duration.TotalSeconds * xScale;

                    float left = startPos;
                    // A start at or before the left edge is pinned to 1 px so the outline stays
                    // inside the graph.
                    if (left <= 0)
                    {
                        left = 1;
                    }

                    // A right edge past the graph is trimmed so the rectangle ends 1 px inside it.
                    if (left + width >= GraphAreaWidth)
                    {
                        width = GraphAreaWidth - left - 1;
                    }

                    // Keeps very short snippets visible, and covers widths that the trimming above
                    // made zero or negative.
                    if (width < 1)
                    {
                        width = 1;
                    }

                    // Both fill and outline are inset 4 px at the top and bottom of the graph
                    // area.
                    g.FillRectangle(brush, GraphAreaLeft + left, GraphAreaTop + 4, width, GraphAreaHeight - 1 - 8);
                    g.DrawRectangle(pen, GraphAreaLeft + left, GraphAreaTop + 4, width, GraphAreaHeight - 1 - 8);
                }
            }

            g.Dispose();

            return image;
        }

        /// <summary>
        /// For each marker: convert its times to pixels, clip it to the graph area, check its type
        /// against the Show flags, then fill a full-height band. User markers may also get a
        /// pentagon in the top strip.
        /// </summary>
        private void DrawMarkers(Graphics gfx)
        {
            if (Markers != null && Markers.Count > 0)
            {
                foreach (var marker in Markers)
                {
                    // These positions include the graph's left offset, unlike snippet positions,
                    // so they compare directly with GraphAreaLeft and GraphAreaRight.
                    int markerStart = TimeToPosition(ViewStartTime, marker.Start) + GraphAreaLeft;
                    int markerEnd = TimeToPosition(ViewStartTime, marker.End) + GraphAreaLeft;

                    // A marker crossing one edge is cut at that edge, one spanning the whole graph
                    // is cut at both, and one wholly outside is skipped. With the graph at 5 to
                    // 395, a marker at -20 to 100 becomes 5 to 100.
                    if (markerStart < GraphAreaLeft || markerEnd > GraphAreaRight)
                    {
                        if ((markerStart <= GraphAreaLeft) && (markerEnd >= GraphAreaLeft) && (markerEnd <= GraphAreaRight))
                        {
                            markerStart = GraphAreaLeft;
                        }
                        else if ((markerStart >= GraphAreaLeft) && (markerStart <= GraphAreaRight) && (markerEnd >= GraphAreaRight))
                        {
                            markerEnd = GraphAreaRight;
                        }
                        else if ((markerStart <= GraphAreaLeft) && (markerEnd >= GraphAreaRight))
                        {
                            markerStart = GraphAreaLeft;
                            markerEnd = GraphAreaRight;
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Because && binds tighter than ||, Reserved and GroupBirth markers are always
                    // drawn, and each other type needs its matching Show flag.
                    if (marker.MarkerType == Marker.Type.Reserved
                        || marker.MarkerType == Marker.Type.GroupBirth
                        || marker.MarkerType == Marker.Type.Event && ShowEventMarkers
                        || marker.MarkerType == Marker.Type.User && ShowUserMarkers
                        || marker.MarkerType == Marker.Type.Flight && ShowFlightMarkers
                        || marker.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers)
                    {
                        // The +1 makes a marker with equal start and end one pixel wide instead of
                        // invisible.
                        Rectangle markerRect = new Rectangle(markerStart, GraphAreaTop, markerEnd - markerStart + 1, GraphAreaHeight);

                        // An empty colour falls back to the shared translucent slate-grey brush;
                        // any other colour uses the cached brush for that colour.
                        var brush = ((Color)marker.Colour).IsEmpty ? markerBrush : GetMarkerBrush((Color)marker.Colour);
                        gfx.FillRectangle(brush, markerRect);

                        // Move the marker tops out, so they dont hide any data
                        if (ShowMarkerTops && marker.MarkerType == Marker.Type.User && marker.Start > ViewStartTime)
                        {
                            // Draws a downward pentagon from the top of the draw area to the graph
                            // top, centred on the marker's left edge. The outline goes first, then
                            // a white fill, then the marker brush, so a translucent colour shows
                            // over white rather than the background.
                            gfx.DrawPolygon(
                                markerTopPen,
                                new[] {
                                    new Point(markerRect.X - 3, DrawAreaTop),
                                    new Point(markerRect.X + 3 + 1, DrawAreaTop),
                                    new Point(markerRect.X + 3 + 1, DrawAreaTop + 3 + 3),
                                    new Point(markerRect.X, GraphAreaTop),
                                    new Point(markerRect.X - 3, DrawAreaTop + 3 + 3)
                                });

                            gfx.FillPolygon(
                                Brushes.White,
                                new[] {
                                    new Point(markerRect.X - 3, DrawAreaTop),
                                    new Point(markerRect.X + 3 + 1, DrawAreaTop),
                                    new Point(markerRect.X + 3 + 1, DrawAreaTop + 3 + 3),
                                    new Point(markerRect.X, GraphAreaTop),
                                    new Point(markerRect.X - 3, DrawAreaTop + 3 + 3)
                                });

                            gfx.FillPolygon(
                                brush,
                                new[] {
                                    new Point(markerRect.X - 3, DrawAreaTop),
                                    new Point(markerRect.X + 3 + 1, DrawAreaTop),
                                    new Point(markerRect.X + 3 + 1, DrawAreaTop + 3 + 3),
                                    new Point(markerRect.X, GraphAreaTop),
                                    new Point(markerRect.X - 3, DrawAreaTop + 3 + 3)
                                });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one closed path: a curve along the top edge from left to right, then a curve
        /// along the bottom edge from right to left. CloseFigure joins the ends, and the path is
        /// filled and outlined with the normal or grey pair.
        /// </summary>
        private void DrawLineOrArea(int[] data, int maxLevel, Graphics gfx, float xScale, float yScale, int startPos, bool notDownloaded)
        {
            if (data.Length == 0)
            {
                return;
            }

            var line = valuePen;
            var fill = valueBrush;
            if (notDownloaded)
            {
                line = fakeValuePen;
                fill = fakeValueBrush;
            }

            PointF[] top = new PointF[data.Length];
            PointF[] bottom = new PointF[data.Length];

            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    float x = (startPos + (i * xScale)) + GraphAreaLeft;
                    // Values grow away from the baseline: with maxLevel 100 and a 200 px tall
                    // graph at y 0, a value of 20 gives a top of 78 and a bottom of 122. The ±2
                    // keeps silent stretches 4 px thick.
                    float topValue = ((maxLevel - data[i]) * yScale) + GraphAreaTop - 2;
                    float bottomValue = ((maxLevel + data[i]) * yScale) + GraphAreaTop + 2;

                    // Both edges are clamped 5 px inside the graph so loud passages never touch
                    // the border.
                    if (topValue < GraphAreaTop + 5)
                    {
                        topValue = GraphAreaTop + 5;
                    }

                    if (bottomValue > GraphAreaBottom - 5)
                    {
                        bottomValue = GraphAreaBottom - 5;
                    }

                    top[i] = new PointF(x, topValue);
                    // Storing the bottom edge reversed lets the second curve continue from the
                    // right end back to the left.
                    bottom[(data.Length - 1) - i] = new PointF(x, bottomValue);
                }
            }
            catch (OverflowException)
            {
            }

            GraphicsPath path = new GraphicsPath();
            // A single point cannot form a curve, so it becomes a vertical line from the top value
            // to the bottom value.
            if (top.Length == 1)
            {
                path.AddLine(top[0], bottom[0]);
            }
            else
            {
                path.AddCurve(top);
                path.AddCurve(bottom);
            }

            path.CloseFigure();

            gfx.FillPath(fill, path);
            gfx.DrawPath(line, path);
        }

        #endregion Drawing Methods

        #region Drawing Helper Methods

        /// <summary>
        /// Splits data into consecutive groups of samplesPerPixel values and keeps the larger
        /// magnitude of each group's max and min. It takes the square root to compress the range
        /// and multiplies by scaleFactor. Example with a factor of 0.39: the group {-300, 120, 50}
        /// gives peak 300, sqrt 17.32, and stored value 6.
        /// </summary>
        private void CalculateApproximation(int[] data, int samplesPerPixel, double scaleFactor, out int[] resValue)
        {
            // The capacity is the number of groups, counting a final partial group.
            var refVals = new List<int>(data.Length / samplesPerPixel + 1);
            for (int i = 0; i < data.Length; )
            {
                int max = int.MinValue;
                int min = int.MaxValue;
                // The inner loop advances the shared index i, so groups never overlap, and the
                // last group may hold fewer values.
                for (int j = 0; j < samplesPerPixel && i < data.Length; i++, j++)
                {
                    if (data[i] > max)
                    {
                        max = data[i];
                    }
                    if (data[i] < min)
                    {
                        min = data[i];
                    }
                }

                // Enshure that the line is always within dimensions.
                int peak = Math.Max(Math.Abs(max), Math.Abs(min));
                // The cast truncates, so any positive value below 1 becomes 0.
                refVals.Add((int)(Math.Sqrt(peak) * scaleFactor));
            }

            // Fix first sample
            if (refVals.Count > 0 && refVals[0] > 80)
            {
                // A first value above 80 is cut to three quarters and truncated, so 100 becomes 75
                // and 81 becomes 60.
                refVals[0] = (int)(refVals[0] * 0.75f);
            }

            resValue = refVals.ToArray();
        }

        #endregion Drawing Helper Methods

        /// <summary>
        /// Sets the data range to the earliest snippet start and latest snippet end. Snippets are
        /// not assumed to be sorted.
        /// </summary>
        private void CalculateStartEndTimes()
        {
            DataStartTime = default(DateTime);
            DataEndTime = default(DateTime);

            var minDate = DateTime.MaxValue;
            var maxDate = DateTime.MinValue;

            foreach (var snippet in Snippets)
            {
                if (snippet.StartTime < minDate)
                {
                    minDate = snippet.StartTime;
                }
                if (snippet.EndTime > maxDate)
                {
                    maxDate = snippet.EndTime;
                }
            }

            // The sentinels only change when at least one snippet exists, so an empty list leaves
            // both times at default.
            if (minDate != DateTime.MaxValue && maxDate != DateTime.MinValue)
            {
                DataStartTime = minDate;
                DataEndTime = maxDate;
            }
        }

        /// <summary>
        /// Applies a view window. With space set, the window is padded on each side by 10 percent
        /// of the current view width, not of the requested one, so a 600 s view adds 60 s to each
        /// end.
        /// </summary>
        public void Shift(DateTime start, DateTime end, bool space)
        {
            if (space)
            {
                double seconds = ViewWidth * 0.1;
                start = start.AddSeconds(-seconds);
                end = end.AddSeconds(seconds);
            }

            // No data, or invalid shift
            if (start > DataEndTime || end < DataStartTime || end <= start)
            {
                return;
            }

            // Only accepted windows reach here. A window that merely overlaps the data is accepted
            // as it stands, so the view can extend beyond the data.
            previousStartTime = ViewStartTime;
            previousEndTime = ViewEndTime;

            ViewStartTime = start;
            ViewEndTime = end;
        }

        /// <summary>
        /// Shift saves the current window before applying the saved one, so calling this twice in a
        /// row toggles between two windows.
        /// </summary>
        public void ShiftPrevious()
        {
            Shift(previousStartTime, previousEndTime, false);
        }

        /// <summary>
        /// Centre the view on a certain point
        /// </summary>
        /// <param name="time"></param>
        public void Centre(DateTime time)
        {
            // A time outside the data range leaves the view unchanged.
            if (time < DataStartTime || time > DataEndTime)
            {
                return;
            }

            // Centre view on time, uses data width in seconds
            DateTime start = time.AddSeconds(-(ViewWidth / 2));
            // The current width is kept, except that width % 2 is added to the end. A 601 s view
            // centred on t runs from t - 300.5 s to t + 301.5 s, while a 600 s view stays 600 s.
            DateTime end = time.AddSeconds((ViewWidth / 2) + (ViewWidth % 2));

            Shift(start, end, false);
        }

        /// <summary>
        /// The view is centred first, so the Zoom setter then shrinks or grows around the centred
        /// window. The pre-zoom window saved by the setter is therefore the centred one.
        /// </summary>
        public void ZoomAndCentre(double zoom, DateTime time)
        {
            Centre(time);
            Zoom = zoom;
        }

        /// <summary>
        /// Zooms while keeping time at the same relative place in the view. Example: data 0 to 1000
        /// s, view 0 to 400 s, time 100 s, zoom 5 gives a new width of 200 s. The 200 s removed is
        /// split 25/75, so the view becomes 50 to 250 s and 100 s is still a quarter of the way in.
        /// </summary>
        public void ZoomPoint(double zoom, DateTime time)
        {
            if (zoom < 1)
            {
                zoom = 1;
            }

            // Zoom is relative to the full data length, not to the current view, and values below
            // 1 were raised to 1 above.
            double newViewWidth = DataEndTime.Subtract(DataStartTime).TotalSeconds / zoom;
            double span = ViewWidth - newViewWidth;
            double start, end;
            // The space after or before centre view on time, uses data width in seconds
            var tempStart = time.Subtract(ViewStartTime).TotalSeconds;
            var tempEnd = ViewEndTime.Subtract(time).TotalSeconds;

            // When the time is at or outside a view edge, the weights are set equal, so the view
            // shrinks or grows evenly on both sides.
            if (tempStart <= 0 || tempEnd <= 0)
            {
                tempStart = 1;
                tempEnd = 1;
            }

            start = ViewStartTime.Subtract(DataStartTime).TotalSeconds;
            end = ViewEndTime.Subtract(DataStartTime).TotalSeconds;

            var newStart = DataStartTime;
            var newEnd = DataEndTime;

            try
            {
                // Adding span times each side's share moves the edges inward when zooming in (span
                // > 0) and outward when zooming out (span < 0).
                newStart = DataStartTime.AddSeconds(start + (span * (tempStart / (tempStart + tempEnd))));
                newEnd = DataStartTime.AddSeconds(end - (span * (tempEnd / (tempStart + tempEnd))));

                // Clamping order: a width covering all data shows the full range, a start past the
                // data end resets to the full range, and an end past the data is slid back to it.
                // Only after those is a start before the data slid forward, keeping the new width.
                if (DataStartTime.AddSeconds(newViewWidth) > DataEndTime)
                {
                    newStart = DataStartTime;
                    newEnd = DataEndTime;
                }
                else if (DataEndTime < newStart)
                {
                    newStart = DataStartTime;
                    newEnd = DataEndTime;
                }
                else if (newEnd > DataEndTime)
                {
                    newStart = DataEndTime.AddSeconds(-newViewWidth);
                    newEnd = DataEndTime;
                }
                else if (newStart < DataStartTime)
                {
                    newStart = DataStartTime;
                    newEnd = DataStartTime.AddSeconds(newViewWidth);
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }

            Shift(newStart, newEnd, false);
        }

        /// <summary>
        /// Getter and setter are both in seconds from the data start. The setter keeps the current
        /// view width and clamps against the data end. With data 0 to 1000 s and a 200 s view,
        /// setting 900 gives 800 to 1000 s.
        /// </summary>
        public double Pan // View start time offset, time in seconds
        {
            get { return ViewStartTime.Subtract(DataStartTime).TotalSeconds; }
            set
            {
                // A negative offset, or a data range still at its defaults, is ignored.
                if (value < 0 || DataStartTime == default(DateTime) || DataEndTime == default(DateTime))
                {
                    return;
                }

                DateTime viewStartTime = DataStartTime.AddSeconds(value);
                DateTime viewEndTime = viewStartTime.AddSeconds(ViewWidth);

                if (viewEndTime > DataEndTime)
                {
                    viewEndTime = DataEndTime;
                    viewStartTime = DataEndTime.AddSeconds(-ViewWidth);
                }

                Shift(viewStartTime, viewEndTime, false);
            }
        }

        /// <summary>
        /// The getter divides the data length by the view width, so 1000 s of data seen through a
        /// 200 s window reads 5. The setter keeps the view centred while resizing, unless that
        /// would cross a data edge.
        /// </summary>
        public double Zoom // 1 == Full Range, Larger values represent more zoomed taking into account a fixed width.
        {
            get
            {
                try
                {
                    return DataLength / ViewWidth;
                }
                catch (OverflowException)
                {
                    return 1;
                }
                catch (ArithmeticException)
                {
                    return 1;
                }
            }
            set
            {
                // Values below 1 are raised to 1, so the setter never widens the view beyond the
                // data length.
                if (value < 1)
                {
                    value = 1;
                }

                // The window is saved here before Shift runs, so it is overwritten even when Shift
                // rejects the new window.
                previousStartTime = ViewStartTime;
                previousEndTime = ViewEndTime;

                try
                {
                    // Example: data 1000 s with a view of 300 to 500 s and value 10 gives a new
                    // width of 100 s and a span of 100 s. The plain case then yields 350 to 450 s,
                    // the same centre.
                    double newViewWidth = DataLength / value;
                    double span = ViewWidth - newViewWidth;
                    // Ugly and temporary fix for Zoom animation glitch
                    if (span == 0)
                    {
                        newViewWidth++;
                    }

                    DateTime start, end;
                    // Edge cases are tried in order: the new width covers all data, then the view
                    // start plus the width passes the end, then half the span moves the start
                    // before the data, and finally the centred window passes the end.
                    if (DataStartTime.AddSeconds(newViewWidth) > DataEndTime)
                    {
                        start = DataStartTime;
                        end = DataEndTime;
                    }
                    else if (ViewStartTime.AddSeconds(newViewWidth) > DataEndTime)
                    {
                        start = DataEndTime.AddSeconds(-newViewWidth);
                        end = DataEndTime;
                    }
                    else if (ViewStartTime.AddSeconds(span / 2) < DataStartTime)
                    {
                        start = DataStartTime;
                        end = DataStartTime.AddSeconds(newViewWidth);
                    }
                    else if (ViewStartTime.AddSeconds(span / 2 + newViewWidth) > DataEndTime)
                    {
                        start = DataEndTime.AddSeconds(-newViewWidth);
                        end = DataEndTime;
                    }
                    else
                    {
                        start = ViewStartTime.AddSeconds(span / 2);
                        end = start.AddSeconds(newViewWidth);
                    }

                    // A final guard so Shift never receives an empty or inverted window, which it
                    // would reject.
                    if (end <= start)
                    {
                        end = start.AddSeconds(1);
                    }

                    Shift(start, end, false);
                }
                catch (OverflowException)
                {
                }
            }
        }

        /// <summary>
        /// With the reference rate of 1 this equals the data length in seconds, which is the zoom
        /// at which the view would be one second wide.
        /// </summary>
        public double MaxZoom
        {
            get { return DataLength / REFERENCE_SAMPLE_RATE; }
        }

        /// <summary>
        /// Sets the data range directly without looking at the snippets. The next SetSnippets call
        /// overwrites it from the snippet times.
        /// </summary>
        public void DataTimeSet(DateTime s, DateTime e)
        {
            DataStartTime = s;
            DataEndTime = e;
        }

        #region IDisposable

        /// <summary>
        /// Frees the cached per-colour brushes and each pen and brush made in the constructor.
        /// Drawing after this would use disposed GDI+ objects.
        /// </summary>
        public void Dispose()
        {
            foreach (var brush in markerBrushes.Values)
            {
                brush.Dispose();
            }

            axisPen.Dispose();
            valuePen.Dispose();
            valueBrush.Dispose();
            fakeValuePen.Dispose();
            fakeValueBrush.Dispose();
            markerBrush.Dispose();
            markerTopPen.Dispose();
        }

        #endregion IDisposable

        #region Output Graph

        /// <summary>
        /// Renders with DrawBitmap, then copies the whole bitmap through a GDI handle into a WPF
        /// BitmapSource, since Int32Rect.Empty selects the full source. The handle is freed before
        /// returning and the temporary Bitmap is disposed by the using block.
        /// </summary>
        public BitmapSource DrawBitmapSource()
        {
            using (Bitmap bitmap = DrawBitmap())
            {
                IntPtr bmpPt = bitmap.GetHbitmap();
                BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                        bmpPt,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());

                //make a frozen copy since we're about to delete this
                bitmapSource.Freeze();

                //delete the hbitmap (important)
                DeleteObject(bmpPt);

                return bitmapSource;
            }
        }

        public MemoryStream DrawTo()
        {
            return DrawTo(ImageFormat.Png);
        }

        /// <summary>
        /// The returned stream's position is left where Image.Save finished writing, so a caller
        /// reading it must rewind it first. The WriteTo overloads below are unaffected because
        /// MemoryStream.WriteTo copies the whole buffer.
        /// </summary>
        public MemoryStream DrawTo(ImageFormat format)
        {
            using (Image img = DrawBitmap())
            {
                MemoryStream output = new MemoryStream();
                img.Save(output, format);
                return output;
            }
        }

        public void DrawTo(Stream output)
        {
            DrawTo(output, ImageFormat.Png);
        }

        public void DrawTo(Stream output, ImageFormat format)
        {
            using (MemoryStream ms = DrawTo(format))
            {
                ms.WriteTo(output);
            }
        }

        public void DrawTo(string fileName)
        {
            DrawTo(fileName, ImageFormat.Png);
        }

        /// <summary>
        /// The image is fully encoded in memory before the file is created, and File.Create
        /// overwrites any existing file of that name.
        /// </summary>
        public void DrawTo(string fileName, ImageFormat format)
        {
            using (MemoryStream ms = DrawTo(format))
            using (var file = File.Create(fileName))
            {
                ms.WriteTo(file);
            }
        }

        #endregion Output Graph

        #region Helper

        /// <summary>
        /// Hit testing on the x coordinate only, in bitmap pixels, since positions include
        /// GraphAreaLeft. The first pass takes downloaded snippets, the second not-downloaded ones,
        /// and the third any snippet within 5 px of its edges. A non-negative incoming selection is
        /// copied to previousSelected, and -1 is returned when nothing matches.
        /// </summary>
        public int FindNearestSnippet(System.Windows.Point point, int selectedSnippet, ref int previousSelected)
        {
            if (selectedSnippet != -1)
            {
                previousSelected = selectedSnippet;
            }

            // The incoming selection is dropped, so the result depends only on the point and the
            // current view.
            selectedSnippet = -1;

            // Check if any bounds contains the point directly
            for (int i = 0; i < Snippets.Count; i++)
            {
                if (Snippets[i].NotDownloaded)
                {
                    continue;
                }

                double left = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].StartTime);
                double right = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].EndTime);

                // The bounds are inclusive and the first match in list order wins, so where
                // snippets overlap the lower index is chosen.
                if (point.X >= left && point.X <= right)
                {
                    selectedSnippet = i;
                    return selectedSnippet;
                }
            }

            // Check not downloaded, which get 2nd priority
            for (int i = 0; i < Snippets.Count; i++)
            {
                if (!Snippets[i].NotDownloaded)
                {
                    continue;
                }

                double left = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].StartTime);
                double right = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].EndTime);

                if (point.X >= left && point.X <= right)
                {
                    selectedSnippet = i;
                    return selectedSnippet;
                }
            }

            // Check if close enough that any edge contains the point
            int nearestSnippet = -1;
            double nearestDistance = double.MaxValue;
            // This pass is reached only when no snippet contains the point. Example: snippets at
            // 100 to 200 px and 205 to 300 px with the point at 203 give distances 3 and 2, so the
            // second snippet wins.
            for (int i = 0; i < Snippets.Count; i++)
            {
                double left = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].StartTime);
                double right = GraphAreaLeft + TimeToPosition(ViewStartTime, Snippets[i].EndTime);

                left -= 5;
                right += 5;

                if (point.X >= left && point.X <= right)
                {
                    // Distance to the nearer snippet edge. A smaller value means the point is
                    // nearer that edge.
                    double distance = Math.Min(Math.Abs(point.X - (left + 5)), Math.Abs(right - 5 - point.X));
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestSnippet = i;
                    }
                }
            }

            if (nearestSnippet >= 0)
            {
                selectedSnippet = nearestSnippet;
            }

            return selectedSnippet;
        }

        /// <summary>
        /// The x value is truncated to an int and multiplied by seconds per pixel from the view
        /// start. It is not offset by GraphAreaLeft.
        /// </summary>
        public DateTime GetJumpTime(System.Windows.Point point)
        {
            return PositionToTime(ViewStartTime, (int)point.X);
        }

        /// <summary>
        /// Creates a brush the first time a colour is seen and reuses it afterwards, so each colour
        /// costs one brush until Dispose.
        /// </summary>
        private Brush GetMarkerBrush(Color colour)
        {
            if (!markerBrushes.ContainsKey(colour))
            {
                markerBrushes.Add(colour, new SolidBrush(colour));
            }

            return markerBrushes[colour];
        }

        /// <summary>
        /// Returns all the snippets that are between the start and end times.
        /// </summary>
        /// <param name="start">Time to compare snippets against.</param>
        /// <param name="end">Time to compare snippets against.</param>
        /// <returns>Array of snippets that are between the start and end times.</returns>
        public AudioSnippet[] GetSnippetsFromDate(DateTime start, DateTime end)
        {
            var snippets = new List<AudioSnippet>();

            if (Snippets != null)
            {
                for (int i = 0; i < Snippets.Count; i++)
                {
                    // The overlap test is inclusive, so a snippet that only touches start or end
                    // is returned.
                    if (Snippets[i].EndTime < start
                        || Snippets[i].StartTime > end)
                    {
                        continue;
                    }

                    snippets.Add(Snippets[i]);
                }
            }

            return snippets.ToArray();
        }

        /// <summary>
        /// Returns all the snippets that are between the start and end times, that are not redacted.
        /// </summary>
        /// <returns>Array of the index of the snippets that are between the start and end times, and are not redacted.</returns>
        public int[] GetAvailableSnippetsIndexFromDate(DateTime start, DateTime end)
        {
            var snippets = new List<int>();

            if (Snippets != null)
            {
                for (int i = 0; i < Snippets.Count; i++)
                {
                    // Like GetSnippetsFromDate, but skips not-downloaded snippets and returns
                    // positions in Snippets. These stay valid only until SetSnippets or Clear
                    // replaces the list.
                    if (Snippets[i].EndTime < start
                        || Snippets[i].StartTime > end
                        || Snippets[i].NotDownloaded)
                    {
                        continue;
                    }

                    snippets.Add(i);
                }
            }

            return snippets.ToArray();
        }

        /// <summary>
        /// Converts a specified index (in samples) to a DateTime using a reference time and its sample rate.
        /// </summary>
        /// <param name="refTime">Reference time used for conversions.</param>
        /// <param name="index">Index in samples of time to convert.</param>
        /// <param name="sampleRate">Number of samples per second used for conversion.</param>
        /// <returns>DateTime that represents the index based on reference time.</returns>
        private static DateTime IndexToTime(DateTime refTime, int index, double sampleRate)
        {
            // Sample index divided by rate gives seconds after refTime, so index 441 at 441 Hz is
            // one second later.
            return refTime.AddSeconds(index / sampleRate);
        }

        /// <summary>
        /// Converts a specified DateTime to an index (in samples) using a reference time and its sample rate.
        /// </summary>
        /// <param name="refTime">Reference time used for conversions.</param>
        /// <param name="time">Time to convert.</param>
        /// <param name="sampleRate">Number of samples per second used for conversion.</param>
        /// <returns>Index in samples of the specified time, based on reference time.</returns>
        private static int TimeToIndex(DateTime refTime, DateTime time, double sampleRate)
        {
            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
            // neighbour, and throws OverflowException outside the int range.
            return Convert.ToInt32(time.Subtract(refTime).TotalSeconds * sampleRate);
        }

        /// <summary>
        /// Converts a position in pixels to a DateTime, using the sampleRate to determine the number of pixels to a sample, and a reference time to anchor the conversion.
        /// </summary>
        /// <param name="refTime">Reference time used for conversions.</param>
        /// <param name="position">Time to convert.</param>
        /// <returns>DateTime that represents the position based on the refTime.</returns>
        public DateTime PositionToTime(DateTime refTime, int position)
        {
            // Multiplies by seconds per pixel, the inverse of TimeToPosition. With 1.538 s per
            // pixel, position 195 is about 300 s after refTime.
            return refTime.AddSeconds(position * SamplesPerPixel);
        }

        /// <summary>
        /// Converts a specified time to a position in pixels using a reference time and the graph's sample rate.
        /// </summary>
        /// <param name="refTime">Reference time used for conversions.</param>
        /// <param name="time">Time to convert.</param>
        /// <returns>Position in pixels, based on the refTime.</returns>
        public int TimeToPosition(DateTime refTime, DateTime time)
        {
            // Divides seconds by seconds per pixel and rounds to the nearest pixel: 300 s into a
            // 600 s view over 390 px gives 195. The result has no GraphAreaLeft offset.
            return Convert.ToInt32(time.Subtract(refTime).TotalSeconds / SamplesPerPixel);
        }

        /// <summary>
        /// Returns the number of samples represented by a pixel relative to the sample rate
        /// </summary>
        /// <param name="sampleRate">Samples per second</param>
        /// <returns>Number of samples that a pixel represents</returns>
        private double GetSamplesPerPixel(double sampleRate)
        {
            // View seconds times rate over graph width: 600 s at rate 1 over 390 px gives about
            // 1.538.
            return ViewEndTime.Subtract(ViewStartTime).TotalSeconds * sampleRate / GraphAreaWidth;
        }

        /// <summary>
        /// Returns the number of pixels that represents a sample relative to the sample rate
        /// </summary>
        /// <param name="sampleRate">Samples per second</param>
        /// <returns>Number of pixels that represents a sample</returns>
        private double GetPixelsPerSample(double sampleRate)
        {
            // The reciprocal of GetSamplesPerPixel: 390 px over 600 s gives 0.65 px per second,
            // which DrawBitmap uses as xScale.
            double viewWidth = ViewEndTime.Subtract(ViewStartTime).TotalSeconds;
            return GraphAreaWidth / (viewWidth * sampleRate);
        }

        #endregion Helper
    }
}
