/*
 * Draws a Windows Forms graph of an event template. A plateau runs from threshold1 to threshold2
 * across minDuration, and it is flanked by two rise lines and two fall lines whose slopes are
 * maxRise/minRise and maxFall/minFall level units per second. The vertical axis runs from 0 to
 * valueHeight and the horizontal axis from 0 to valueWidth. In edit mode, a mouse-down picks the
 * nearest of six handles and stores its index in moving. Mouse-moves then rewrite the matching
 * field and repaint, and mouse-up resets moving and raises ValueChanged. While moving is set,
 * OnPaint keeps the scales from the last paint and draws only the dragged handle.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace SolvoZo.Betta.GUI.Instrument
{
    public class EventGraph : UserControl
    {
        /// <summary>
        /// Values are in graph units: levels run 0..valueHeight and durations run in seconds. Rise
        /// and fall values are slopes, in level units per second.
        /// </summary>
        decimal valueHeight, valueWidth, threshold1, threshold2, minDuration, maxRise, minRise,
            maxFall, minFall;

        bool editMode;
        /// <summary>
        /// Index into editMarkers of the handle being dragged, or -1 when no drag is in progress.
        /// Paint, mouse-down, mouse-move and mouse-up all share it.
        /// </summary>
        int moving;
        /// <summary>
        /// Handle positions in pixels, in this order: plateau start, plateau end, maxRise end,
        /// minRise end, maxFall end, minFall end. They are refreshed only by paints that run while
        /// no drag is in progress.
        /// </summary>
        Point[] editMarkers;
        const int editMarkerSize = 7;
        const int yAxisWidth = 25;
        const int xAxisWidth = 15;
        int graphWidth, graphHeight;
        /// <summary>
        /// Pixels per level unit (hScale) and per second (wScale), plus the time before the plateau
        /// starts (rfWidth).
        /// </summary>
        decimal hScale, wScale, rfWidth;
        int threshold1X, threshold1Y, threshold2X, threshold2Y;

        public EventGraph()
            : base()
        {
            threshold1 = 70m;
            threshold2 = 70m;
            minDuration = 10m;
            maxRise = 1m;
            minRise = 1m;
            maxFall = 1m;
            minFall = 1m;
            editMode = false;
            moving = -1;
            valueHeight = 120;
            // The axis spans three plateau lengths, 30 by default, so the plateau sits in the
            // middle third.
            valueWidth = minDuration * 3;
            editMarkers = new Point[6];
        }

        public decimal ValueHeight
        {
            get { return valueHeight; }
            set { valueHeight = value; Refresh(); }
        }

        public decimal ValueWidth
        {
            get { return valueWidth; }
            set { valueWidth = value; Refresh(); }
        }

        public decimal Threshold1
        {
            get { return threshold1; }
            set { threshold1 = value; Refresh(); }
        }

        public decimal Threshold2
        {
            get { return threshold2; }
            set { threshold2 = value; Refresh(); }
        }

        public decimal MinDuration
        {
            get { return minDuration; }
            // Also resets valueWidth to three times the new value. For example, 20 gives an axis
            // of 60 seconds with 20 seconds on each side of the plateau.
            set { minDuration = value; valueWidth = minDuration * 3; Refresh(); }
        }

        public decimal MaxRise
        {
            get { return maxRise; }
            set { maxRise = value; Refresh(); }
        }

        public decimal MinRise
        {
            get { return minRise; }
            set { minRise = value; Refresh(); }
        }

        public decimal MaxFall
        {
            get { return maxFall; }
            set { maxFall = value; Refresh(); }
        }

        public decimal MinFall
        {
            get { return minFall; }
            set { minFall = value; Refresh(); }
        }

        public bool EditMode
        {
            get { return editMode; }
            set { editMode = value; Refresh(); }
        }

        /// <summary>
        /// Left empty so the background is not erased separately; OnPaint covers the whole control
        /// with its own bitmap.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Everything is drawn to an offscreen bitmap and copied to the screen in one step.
            Bitmap offscreenBitmap = new Bitmap(Width, Height);
            Graphics offscreenGraphics = Graphics.FromImage(offscreenBitmap);

            offscreenGraphics.Clear(Color.White);
            offscreenGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            offscreenGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The scales are frozen during a drag so the graph does not rescale under the pointer.
            if (moving == -1)
            {
                graphWidth = Width - yAxisWidth - 1;
                graphHeight = Height - xAxisWidth - 1;
                // Example: Width 325 and Height 135 give graphWidth 299 and graphHeight 119, so
                // hScale = 119/120 ≈ 0.992 and wScale = 299/30 ≈ 9.97.
                hScale = graphHeight / valueHeight;
                wScale = graphWidth / valueWidth;
            }

            Font font = new Font("Segoe UI", 8.0f, FontStyle.Regular, GraphicsUnit.Pixel);
            SolidBrush fontBrush = new SolidBrush(Color.Black);
            Pen pen = new Pen(Color.Black);

            offscreenGraphics.FillRectangle(new SolidBrush(Color.WhiteSmoke), yAxisWidth, 0, graphWidth, graphHeight);
            offscreenGraphics.DrawRectangle(pen, yAxisWidth, 0, graphWidth, graphHeight);

            // With the defaults, rfWidth = (30 - 10)/2 = 10. That puts threshold1X at 25 + 99 =
            // 124 and threshold2X at 124 + 99 = 223, with threshold1Y = (int)(0.992 × 50) = 49.
            rfWidth = (valueWidth - minDuration) / 2;
            threshold1X = yAxisWidth + (int)(wScale * rfWidth);
            threshold1Y = (int)(hScale * (valueHeight - threshold1));
            threshold2X = threshold1X + (int)(wScale * minDuration);
            threshold2Y = (int)(hScale * (valueHeight - threshold2));
            int line1X = yAxisWidth;    // Defaults for below graph limit
            // The line starts rfWidth seconds before the plateau, at threshold1 - maxRise ×
            // rfWidth. With the defaults that level is 60, giving y = 59 at the left edge x = 25.
            int line1Y = (int)(hScale * (valueHeight - (threshold1 - maxRise * rfWidth)));
            // If that start falls below the plot, the end is moved to the bottom edge at the x
            // where the line reaches level 0, which is threshold1/maxRise seconds before
            // threshold1X.
            if (line1Y > graphHeight)
            {
                line1X = (int)(threshold1X - wScale * (threshold1 / maxRise));
                line1Y = graphHeight;
            }
            int line2X = yAxisWidth;    // Defaults for below graph limit
            int line2Y = (int)(hScale * (valueHeight - (threshold1 - minRise * rfWidth)));
            if (line2Y > graphHeight)
            {
                line2X = (int)(threshold1X - wScale * (threshold1 / minRise));
                line2Y = graphHeight;
            }
            // The fall lines mirror the rise lines: they run right from threshold2X and by default
            // end at the right edge of the plot.
            int line3X = yAxisWidth + graphWidth;    // Defaults for below graph limit
            int line3Y = (int)(hScale * (valueHeight - (threshold2 - maxFall * rfWidth)));
            if (line3Y > graphHeight)
            {
                line3X = (int)(threshold2X + wScale * (threshold2 / maxFall));
                line3Y = graphHeight;
            }
            int line4X = yAxisWidth + graphWidth;    // Defaults for below graph limit
            int line4Y = (int)(hScale * (valueHeight - (threshold2 - minFall * rfWidth)));
            if (line4Y > graphHeight)
            {
                line4X = (int)(threshold2X + wScale * (threshold2 / minFall));
                line4Y = graphHeight;
            }

            // The plateau is drawn with a 2-pixel pen; the four slope lines use the 1-pixel pen.
            offscreenGraphics.DrawLine(new Pen(Color.Black, 2f), threshold1X, threshold1Y, threshold2X, threshold2Y);
            offscreenGraphics.DrawLine(pen, line1X, line1Y, threshold1X, threshold1Y);
            offscreenGraphics.DrawLine(pen, line2X, line2Y, threshold1X, threshold1Y);
            offscreenGraphics.DrawLine(pen, threshold2X, threshold2Y, line3X, line3Y);
            offscreenGraphics.DrawLine(pen, threshold2X, threshold2Y, line4X, line4Y);

            // Paints a white strip under the plot before the horizontal axis ticks and labels are
            // drawn over it.
            offscreenGraphics.FillRectangle(new SolidBrush(Color.White), yAxisWidth, graphHeight + 1, graphWidth, yAxisWidth);

            // Draws a tick every 10 level units from 0 up to valueHeight; with 120 that is 13
            // ticks. Each label is right-aligned to the axis using its measured width.
            for (int y = 0; y <= valueHeight; y += 10)
            {
                int hY = (int)(hScale * (valueHeight - (decimal)y));
                offscreenGraphics.DrawLine(pen, 20, hY, yAxisWidth, hY);
                offscreenGraphics.DrawString(y.ToString(), font, fontBrush, (yAxisWidth - offscreenGraphics.MeasureString(y.ToString(),
                    font).Width), hY);
            }

            StringFormat sf = new StringFormat(StringFormatFlags.DirectionVertical);
            offscreenGraphics.DrawString(Squid.Languages.Language.Level_dB, new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Pixel), fontBrush, 0, graphHeight / 2, sf);

            //X axis
            offscreenGraphics.DrawLine(pen, yAxisWidth, graphHeight, yAxisWidth, graphHeight + 5);
            offscreenGraphics.DrawLine(pen, threshold1X, graphHeight, threshold1X, graphHeight + 5);
            // The x labels are the rounded plateau start rfWidth, the plateau end rfWidth +
            // minDuration, and valueWidth at the right edge.
            offscreenGraphics.DrawString(Math.Round(rfWidth).ToString(), font, fontBrush, threshold1X + 2, graphHeight);
            offscreenGraphics.DrawLine(pen, threshold2X, graphHeight, threshold2X, graphHeight + 5);
            offscreenGraphics.DrawString((rfWidth + minDuration).ToString(), font, fontBrush, threshold2X + 2, graphHeight);
            offscreenGraphics.DrawLine(pen, yAxisWidth + graphWidth, graphHeight, yAxisWidth + graphWidth, graphHeight + 5);
            offscreenGraphics.DrawString(valueWidth.ToString(), font, fontBrush, yAxisWidth + graphWidth - offscreenGraphics.MeasureString(valueWidth.ToString(), font).Width, graphHeight);
            offscreenGraphics.DrawString(Squid.Languages.Language.Duration_seconds, 
                new Font("Segoe UI", 9.0f, FontStyle.Regular, GraphicsUnit.Pixel), 
                fontBrush, graphWidth / 2 + 5, graphHeight + 5);

            if (editMode)
            {
                int halfEditMarkerSize = (editMarkerSize + 1) / 2;
                // Handle positions are recomputed from the fresh geometry only when no drag is
                // active; during a drag, only the dragged handle is drawn, at the position
                // OnMouseMove stored.
                if (moving == -1)
                {
                    editMarkers[0] = new Point(threshold1X, threshold1Y);
                    editMarkers[1] = new Point(threshold2X, threshold2Y);
                    editMarkers[2] = new Point(line1X, line1Y);
                    editMarkers[3] = new Point(line2X, line2Y);
                    editMarkers[4] = new Point(line3X, line3Y);
                    editMarkers[5] = new Point(line4X, line4Y);

                    for (int i = 0; i < editMarkers.Length; i++)
                        offscreenGraphics.FillEllipse(new SolidBrush(Color.Blue), editMarkers[i].X - halfEditMarkerSize,
                            editMarkers[i].Y - halfEditMarkerSize, editMarkerSize, editMarkerSize);
                }
                else
                    offscreenGraphics.FillEllipse(new SolidBrush(Color.Blue), editMarkers[moving].X - halfEditMarkerSize,
                            editMarkers[moving].Y - halfEditMarkerSize, editMarkerSize, editMarkerSize);
            }

            // Fonts, brushes, pens and the bitmap are disposed after the single copy to the
            // screen.
            e.Graphics.DrawImage(offscreenBitmap, 0, 0);
            font.Dispose();
            fontBrush.Dispose();
            pen.Dispose();
            offscreenGraphics.Dispose();
            offscreenBitmap.Dispose();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (editMode)
            {
                // A click anywhere picks the nearest handle, at any distance. The point is then
                // mapped back to its index by equality, so the first index wins when handles
                // coincide.
                Point point = FindClosest(e.Location, editMarkers);
                for (int x = 0; x < editMarkers.Length; x++)
                    if (point == editMarkers[x])
                    {
                        moving = x;
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns the marker at the smallest Euclidean distance from point. The comparison is
        /// strict, so on ties the earlier marker is kept.
        /// </summary>
        Point FindClosest(Point point, Point[] editMarkers)
        {
            Point closest = editMarkers[0];

            foreach (Point marker in editMarkers)
            {
                int ax = marker.X - point.X;
                int ay = marker.Y - point.Y;

                double marketDistance = Math.Sqrt(Math.Pow(ax, 2) + Math.Pow(ay, 2));
				
				int bx = closest.X - point.X;
                ay = closest.Y - point.Y;
                
                double distance = Math.Sqrt(Math.Pow(bx, 2) + Math.Pow(ay, 2));
                
                if ( marketDistance < distance)
                    closest = marker;

            }

            return closest;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (editMode)
            {
                // Ends the drag and raises ValueChanged after any mouse-up in edit mode.
                moving = -1;
                EventHandler handler = ValueChanged;
                if (handler != null)
                    handler(this, e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (editMode)
            {
                if (moving >= 0)
                {
                    // Slope handles follow the pointer freely, while the two plateau handles move
                    // only vertically.
                    if (moving > 1)
                        editMarkers[moving] = e.Location;
                    else
                        editMarkers[moving].Y = e.Y;

                    switch (moving)
                    {
                        case 0:
                            // Converts pixel y back to a level and clamps it to 0..valueHeight.
                            // For example, y = 49 gives 120 - 49/0.992 ≈ 70.6.
                            threshold1 = valueHeight - e.Y / hScale;
                            if (threshold1 > valueHeight)
                                threshold1 = valueHeight;
                            else if (threshold1 < 0)
                                threshold1 = 0;
                            break;
                        case 1:
                            threshold2 = valueHeight - e.Y / hScale;
                            if (threshold2 > valueHeight)
                                threshold2 = valueHeight;
                            else if (threshold2 < 0)
                                threshold2 = 0;
                            break;
                        case 2:
                            if (threshold1X > e.X)
                            {
                                // The slope is the level drop from threshold1 divided by the
                                // seconds to threshold1X, clamped to 0..24. For example, a pointer
                                // at (25, 59) gives (59.5 - 50)/(99/9.97) ≈ 0.96. The slope is
                                // updated only while the pointer is left of the plateau start.
                                maxRise = (e.Y / hScale - (valueHeight - threshold1)) / ((threshold1X - e.X) / wScale);
                                if (maxRise > 24)
                                    maxRise = 24;
                                else if (maxRise < 0)
                                    maxRise = 0;
                            }
                            break;
                        case 3:
                            if (threshold1X > e.X)
                            {
                                minRise = (e.Y / hScale - (valueHeight - threshold1)) / ((threshold1X - e.X) / wScale);
                                if (minRise > 24)
                                    minRise = 24;
                                else if (minRise < 0)
                                    minRise = 0;
                            }
                            break;
                        case 4:
                            if (e.X > threshold2X)
                            {
                                // Mirrors the rise calculation to the right of threshold2X, and is
                                // updated only while the pointer is right of it.
                                maxFall = (e.Y / hScale - (valueHeight - threshold2)) / ((e.X - threshold2X) / wScale);
                                if (maxFall > 24)
                                    maxFall = 24;
                                else if (maxFall < 0)
                                    maxFall = 0;
                            }
                            break;
                        case 5:
                            if (e.X > threshold2X)
                            {
                                minFall = (e.Y / hScale - (valueHeight - threshold2)) / ((e.X - threshold2X) / wScale);
                                if (minFall > 24)
                                    minFall = 24;
                                else if (minFall < 0)
                                    minFall = 0;
                            }
                            break;
                    }
                    // Repaints so the changed value and the dragged handle appear at once.
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Raised on mouse-up in edit mode, after the dragged values have already been written to
        /// the fields.
        /// </summary>
        public event EventHandler ValueChanged;
    }
}
