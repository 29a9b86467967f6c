using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Data;
using Brush = System.Drawing.Brush;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;

namespace SolvoZo.Betta.Drawing
{
	public partial class Graph
	{
		/// <summary>
		/// Draw works in units of 96 per inch; DrawBitmap scales everything else from this.
		/// </summary>
		private const float SCREEN_DPI = 96f;
		/// <summary>
		/// Grid bands and the rounding of automatic level ranges both use steps of 10 levels.
		/// </summary>
		private const float LEVEL_STEP = 10f;

		/// <summary>
		/// Draws the chart at screen resolution.
		/// </summary>
		public Bitmap DrawBitmap()
		{
			return DrawBitmap((int)SCREEN_DPI);
		}

		/// <summary>
		/// Draws the chart; a resolution above the screen's (e.g. 300 for print) gives a larger
		/// bitmap of the same layout.
		/// </summary>
		public Bitmap DrawBitmap(int dpi)
		{
			// For example, dpi 300 gives scale 3.125, so a 400 x 300 chart becomes 1250 x 937
			// pixels. A dpi of zero or below gives scale 1 at 96 dpi.
			float scale = dpi > 0 ? dpi / SCREEN_DPI : 1f;
			// At least one pixel each way, since Bitmap rejects a zero size.
			Bitmap bitmap = new Bitmap(Math.Max(1, (int)(Width * scale)), Math.Max(1, (int)(Height * scale)));
			bitmap.SetResolution(dpi > 0 ? dpi : SCREEN_DPI, dpi > 0 ? dpi : SCREEN_DPI);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				// Layout, fonts and pen widths are all scaled, so the larger bitmap shows the same
				// picture.
				g.ScaleTransform(scale, scale);
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.Clear(Color.White);
				try
				{
					Draw(g);
				}
				catch (InvalidOperationException e)
				{
					// A series or marker list changed while it was drawn.
					bitmap.Dispose();
					throw new DataModifiedException("The chart's data changed while it was drawn.", e);
				}
			}
			return bitmap;
		}

		public BitmapSource DrawBitmapSource()
		{
			using (Bitmap bitmap = DrawBitmap())
			{
				// GetHbitmap creates a GDI handle that is not freed with the Bitmap. The finally
				// block deletes it even when the conversion throws.
				IntPtr handle = bitmap.GetHbitmap();
				try
				{
					BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
					// Frozen so the source can be used from threads other than the one that made
					// it.
					source.Freeze();
					return source;
				}
				finally
				{
					DeleteObject(handle);
				}
			}
		}

		/// <summary>
		/// Saves the chart, drawn at width x height with the given marker kinds shown, as an image
		/// file whose type follows its extension (.jpg, .bmp, .gif, else PNG). A title, when given,
		/// is drawn above the chart. The chart's own size and marker settings are kept.
		/// </summary>
		public void Export(string fileName, int width, int height, string title, bool showEventMarkers, bool showFlightMarkers, bool showTriggerMarkers, bool showAudioMarkers, bool showUserMarkers)
		{
			int oldWidth = Width, oldHeight = Height;
			bool[] oldShow = { ShowEventMarkers, ShowFlightMarkers, ShowTriggerMarkers, ShowAudioMarkers, ShowUserMarkers };
			const int TITLE_HEIGHT = 30;
			// The size and marker flags are restored in finally, even when drawing or saving
			// throws.
			try
			{
				Width = width;
				// The title takes 30 pixels. For example, height 600 with a title draws a 570-high
				// chart at y = 30.
				Height = string.IsNullOrEmpty(title) ? height : Math.Max(1, height - TITLE_HEIGHT);
				ShowEventMarkers = showEventMarkers;
				ShowFlightMarkers = showFlightMarkers;
				ShowTriggerMarkers = showTriggerMarkers;
				ShowAudioMarkers = showAudioMarkers;
				ShowUserMarkers = showUserMarkers;
				using (Bitmap chart = DrawBitmap())
				using (Bitmap image = new Bitmap(width, height))
				{
					using (Graphics g = Graphics.FromImage(image))
					{
						g.Clear(Color.White);
						int top = 0;
						if (!string.IsNullOrEmpty(title))
						{
							using (Font font = new Font(FontFamily.GenericSansSerif, 12f, System.Drawing.FontStyle.Bold))
							{
								StringFormat format = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
								g.DrawString(title, font, Brushes.Black, new RectangleF(0, 0, width, TITLE_HEIGHT), format);
							}
							top = TITLE_HEIGHT;
						}
						g.DrawImage(chart, 0, top, chart.Width, chart.Height);
					}
					image.Save(fileName, ImageFormatOf(fileName));
				}
			}
			finally
			{
				Width = oldWidth;
				Height = oldHeight;
				ShowEventMarkers = oldShow[0];
				ShowFlightMarkers = oldShow[1];
				ShowTriggerMarkers = oldShow[2];
				ShowAudioMarkers = oldShow[3];
				ShowUserMarkers = oldShow[4];
			}
		}

		private static System.Drawing.Imaging.ImageFormat ImageFormatOf(string fileName)
		{
			// Lowered first, so .JPG also matches. No extension or an unknown one gives PNG.
			switch (System.IO.Path.GetExtension(fileName).ToLowerInvariant())
			{
				case ".jpg":
				case ".jpeg":
					return System.Drawing.Imaging.ImageFormat.Jpeg;
				case ".bmp":
					return System.Drawing.Imaging.ImageFormat.Bmp;
				case ".gif":
					return System.Drawing.Imaging.ImageFormat.Gif;
				default:
					return System.Drawing.Imaging.ImageFormat.Png;
			}
		}

		private void Draw(Graphics g)
		{
			// Reset on every draw; DrawTimeHistory sets it when samples are merged.
			IsApproximating = false;
			float min, max;
			GetLevelRange(out min, out max);
			Rectangle area = new Rectangle(GraphAreaLeft, GraphAreaTop, GraphAreaWidth, GraphAreaHeight);
			// TimeToX divides by ViewWidth, so an empty or negative view draws only the frame.
			if (ViewWidth <= 0)
			{
				g.DrawRectangle(Pens.Gray, area);
				return;
			}

			using (Font font = new Font(FontFamily.GenericSansSerif, 7.5f))
			{
				DrawGrid(g, area, min, max, font);
				DrawMarkers(g, area);
				// The clip applies only to the series; the saved state is restored so the legend
				// below the area still draws.
				GraphicsState state = g.Save();
				g.SetClip(area);
				foreach (SeriesBase series in SortedSeries)
				{
					if (series is TimeHistorySeries)
						DrawTimeHistory(g, area, (TimeHistorySeries)series, min, max);
					else if (series is OverallSeries)
						DrawOverall(g, area, (OverallSeries)series, min, max);
				}
				g.Restore(state);
				DrawAnnotations(g, area, font);
				g.DrawRectangle(Pens.Gray, area);
				if (ShowLegend)
					DrawLegend(g, font);
			}
		}

		/// <summary>
		/// The levels at the bottom and top of the chart.
		/// </summary>
		private void GetLevelRange(out float min, out float max)
		{
			if (AxisScaling == AxisScalingMode.Override)
			{
				min = MinimumLevel;
				// A maximum not above the minimum gets one step of range. For example, 50..40
				// becomes 50..60.
				max = MaximumLevel > MinimumLevel ? MaximumLevel : MinimumLevel + LEVEL_STEP;
				return;
			}
			List<float> values = new List<float>();
			foreach (SeriesBase series in Series)
			{
				TimeHistorySeries th = series as TimeHistorySeries;
				OverallSeries os = series as OverallSeries;
				if (th != null)
					foreach (TimeHistoryBlock block in th.FindBlocks(ViewStartTime, ViewEndTime))
						values.AddRange(block.Values.Where(v => !float.IsNaN(v) && v != DataEmptyValue));
				if (os != null)
					values.AddRange(os.Blocks.Select(b => b.Value).Where(v => !float.IsNaN(v)));
			}
			if (values.Count == 0)
			{
				min = MinimumLevel;
				max = MaximumLevel;
			}
			else
			{
				// For example, values from 23 to 87 give the range 20 to 90.
				min = (float)Math.Floor(values.Min() / LEVEL_STEP) * LEVEL_STEP;
				max = (float)Math.Ceiling(values.Max() / LEVEL_STEP) * LEVEL_STEP;
			}
			if (AxisScaling == AxisScalingMode.Combined)
			{
				min = Math.Min(min, MinimumLevel);
				max = Math.Max(max, MaximumLevel);
			}
			// If every value is 40, floor and ceiling both give 40; LevelToY divides by max - min,
			// so max becomes 50.
			if (max <= min)
				max = min + LEVEL_STEP;
		}

		private float LevelToY(Rectangle area, float level, float min, float max)
		{
			float y = area.Bottom - (level - min) / (max - min) * area.Height;
			// Values outside the range land one pixel past the edge and are clipped off.
			return Math.Max(area.Top - 1, Math.Min(area.Bottom + 1, y));
		}

		private float TimeToX(Rectangle area, DateTime time)
		{
			// Not clamped: times outside the view map outside the area.
			return area.Left + (float)((time - ViewStartTime).TotalSeconds / ViewWidth * area.Width);
		}

		private void DrawGrid(Graphics g, Rectangle area, float min, float max, Font font)
		{
			using (Brush strip = new SolidBrush(Color.FromArgb(244, 244, 248)))
			using (Pen grid = new Pen(Color.FromArgb(220, 220, 220)))
			{
				int i = 0;
				// The top band may be partial. For example, 0..25 draws lines at 0, 10 and 20, and
				// the last band covers 20..25.
				for (float level = min; level < max; level += LEVEL_STEP, i++)
				{
					float top = LevelToY(area, Math.Min(max, level + LEVEL_STEP), min, max);
					float bottom = LevelToY(area, level, min, max);
					if (ShowGridStrips && i % 2 == 1)
						g.FillRectangle(strip, area.Left, top, area.Width, bottom - top);
					if (ShowGrid)
						g.DrawLine(grid, area.Left, bottom, area.Right, bottom);
					// With OnlyShowMaxMin only the bottom level is labelled here; the maximum is
					// labelled after the loop.
					bool label = AxisScaling != AxisScalingMode.OnlyShowMaxMin || level == min;
					if (ShowYAxis && label)
						g.DrawString(level.ToString("0", CultureInfo.CurrentCulture), font, Brushes.Black, 2, bottom - font.Height / 2f);
				}
				if (ShowYAxis)
					g.DrawString(max.ToString("0", CultureInfo.CurrentCulture), font, Brushes.Black, 2, area.Top - font.Height / 2f);

				double interval = XAxisInterval;
				// Ticks fall on multiples of the interval in the time of day. For example,
				// interval 60 and start 10:15:20 give the first tick at 10:16:00.
				DateTime first = ViewStartTime.AddSeconds(interval - (ViewStartTime.TimeOfDay.TotalSeconds % interval));
				if (ShowElapsedTime)
					first = ViewStartTime.AddSeconds(interval - ((ViewStartTime - DataStartTime).TotalSeconds % interval));
				for (DateTime t = first; t < ViewEndTime; t = t.AddSeconds(interval))
				{
					float x = TimeToX(area, t);
					if (ShowGrid)
						g.DrawLine(grid, x, area.Top, x, area.Bottom);
					if (ShowXAxis)
					{
						string text = ShowElapsedTime
							? TimeSpan.FromSeconds(Math.Round((t - DataStartTime).TotalSeconds)).ToString()
							: t.ToString(interval >= 86400 ? "d" : "T", CultureInfo.CurrentCulture);
						SizeF size = g.MeasureString(text, font);
						g.DrawString(text, font, Brushes.Black, x - size.Width / 2, area.Bottom + 3);
					}
				}
			}
		}

		private bool IsShown(Marker marker)
		{
			switch (marker.MarkerType)
			{
				case Marker.Type.User:
				case Marker.Type.UserEvent:
					return ShowUserMarkers;
				case Marker.Type.Audio:
				case Marker.Type.AudioRecording:
				case Marker.Type.AudioSnippet:
					return ShowAudioMarkers;
				case Marker.Type.Trigger:
					return ShowTriggerMarkers;
				case Marker.Type.Event:
				case Marker.Type.EventMarker:
					return ShowEventMarkers;
				case Marker.Type.Flight:
				case Marker.Type.Trip:
					return ShowFlightMarkers;
				// Marker types not listed are always shown.
				default:
					return true;
			}
		}

		private void DrawMarkers(Graphics g, Rectangle area)
		{
			if (Markers == null)
				return;
			foreach (Marker marker in Markers.Where(m => m != null && IsShown(m) && m.End >= ViewStartTime && m.Start <= ViewEndTime))
			{
				Color colour = marker.Colour != null ? (Color)marker.Colour : Color.SteelBlue;
				// Clamped to the area because TimeToX is not clamped.
				float left = Math.Max(area.Left, TimeToX(area, marker.Start));
				float right = Math.Min(area.Right, TimeToX(area, marker.End));
				using (Brush fill = new SolidBrush(Color.FromArgb(60, colour)))
					g.FillRectangle(fill, left, area.Top, Math.Max(1, right - left), area.Height);
				if (ShowMarkerTops)
					using (Brush top = new SolidBrush(colour))
						g.FillRectangle(top, left, DrawAreaTop, Math.Max(1, right - left), MarkerTopHeight);
			}
		}

		private void DrawTimeHistory(Graphics g, Rectangle area, TimeHistorySeries series, float min, float max)
		{
			using (Pen pen = new Pen(series.Colour, Math.Max(1, series.LineThickness)))
			using (Brush brush = new SolidBrush(series.Colour))
			{
				List<PointF> line = new List<PointF>();
				DateTime lastEnd = DateTime.MinValue;
				foreach (TimeHistoryBlock block in series.FindBlocks(ViewStartTime, ViewEndTime))
				{
					if (!block.HasData)
						continue;
					// Blocks are joined when the gap is shorter than one sample period. For
					// example, at 8 samples a second a gap under 0.125 s keeps the line going.
					bool linked = LinkCloseBlocks && lastEnd != DateTime.MinValue && (block.StartTime - lastEnd).TotalSeconds < 1 / block.SampleRate;
					if (!linked)
						FlushLine(g, pen, series.LineStyle, line);
					int first = 0, count = 0;
					GetDrawingParameters(block, ViewStartTime, ViewEndTime, ref first, ref count);
					double perPixel = SamplesPerPixel * block.SampleRate;
					if (perPixel > 1 && series.SupportedApproximations != GraphApproximationType.None)
					{
						IsApproximating = true;
						// For example, 2.5 rounds up to groups of 3 samples. Each group gives one
						// point, at the time of its first sample.
						int step = (int)Math.Ceiling(perPixel);
						for (int i = first; i < first + count; i += step)
						{
							List<float> values = new List<float>();
							for (int j = i; j < Math.Min(first + count, i + step); j++)
								if (!float.IsNaN(block.Values[j]) && block.Values[j] != DataEmptyValue)
									values.Add(block.Values[j]);
							if (values.Count == 0)
							{
								// A group with no valid sample breaks the line, the same way a
								// single invalid sample does.
								FlushLine(g, pen, series.LineStyle, line);
								continue;
							}
							float value = Approximate(series.SupportedApproximations, values);
							line.Add(new PointF(TimeToX(area, block.TimeOf(i)), LevelToY(area, value, min, max)));
						}
					}
					else
					{
						for (int i = first; i < first + count; i++)
						{
							float value = block.Values[i];
							if (float.IsNaN(value) || value == DataEmptyValue)
							{
								FlushLine(g, pen, series.LineStyle, line);
								continue;
							}
							float x = TimeToX(area, block.TimeOf(i));
							float y = LevelToY(area, value, min, max);
							if (series.LineStyle == GraphLineStyle.Bar)
								g.FillRectangle(brush, x, y, Math.Max(1, TimeToX(area, block.TimeOf(i + 1)) - x), area.Bottom - y);
							else
								line.Add(new PointF(x, y));
						}
					}
					lastEnd = block.EndTime;
				}
				FlushLine(g, pen, series.LineStyle, line);
			}
		}

		/// <summary>
		/// values is never empty here, because DrawTimeHistory skips empty groups before calling.
		/// </summary>
		private static float Approximate(GraphApproximationType type, List<float> values)
		{
			switch (type)
			{
				case GraphApproximationType.Max:
					return values.Max();
				case GraphApproximationType.linear:
					return values.Average();
				case GraphApproximationType.RootMs:
					return (float)Math.Sqrt(values.Average(v => (double)v * v));
				case GraphApproximationType.Average:
				case GraphApproximationType.LowPass:
					return (float)SolvoZo.Betta.Data.Calculation.CalcHelper.Leq(values);
				default:
					return values[0];
			}
		}

		private static void FlushLine(Graphics g, Pen pen, GraphLineStyle style, List<PointF> line)
		{
			// DrawLines needs at least two points, so a lone point is drawn as a 2 x 2 dot.
			if (line.Count == 1)
			{
				using (Brush dot = new SolidBrush(pen.Color))
					g.FillRectangle(dot, line[0].X - 1, line[0].Y - 1, 2, 2);
			}
			else if (line.Count > 1)
			{
				switch (style)
				{
					case GraphLineStyle.Step:
						List<PointF> steps = new List<PointF>();
						for (int i = 0; i < line.Count; i++)
						{
							// Adds a corner at the new x and the old y. For example, (0,10),(5,20)
							// becomes (0,10),(5,10),(5,20).
							if (i > 0)
								steps.Add(new PointF(line[i].X, line[i - 1].Y));
							steps.Add(line[i]);
						}
						g.DrawLines(pen, steps.ToArray());
						break;
					case GraphLineStyle.Tick:
					case GraphLineStyle.Marker:
						foreach (PointF p in line)
							g.DrawLine(pen, p.X, p.Y - 2, p.X, p.Y + 2);
						break;
					case GraphLineStyle.CurveFit:
						g.DrawCurve(pen, line.ToArray());
						break;
					default:
						g.DrawLines(pen, line.ToArray());
						break;
				}
			}
			// Cleared on every call, so the next point starts a new segment.
			line.Clear();
		}

		private void DrawOverall(Graphics g, Rectangle area, OverallSeries series, float min, float max)
		{
			using (Pen pen = new Pen(series.Colour, Math.Max(1, series.LineThickness)))
			using (Brush fill = new SolidBrush(Color.FromArgb(70, series.Colour)))
			{
				// Blocks are drawn when they overlap the view; NaN levels are skipped.
				foreach (OverallBlock block in series.Blocks.Where(b => b.EndTime >= ViewStartTime && b.StartTime <= ViewEndTime && !float.IsNaN(b.Value)))
				{
					float left = TimeToX(area, block.StartTime);
					float right = TimeToX(area, block.EndTime);
					float y = LevelToY(area, block.Value, min, max);
					if (series.LineStyle == GraphLineStyle.Bar)
						g.FillRectangle(fill, left, y, Math.Max(1, right - left), area.Bottom - y);
					g.DrawLine(pen, left, y, right, y);
					if (series.LineStyle == GraphLineStyle.Step)
					{
						g.DrawLine(pen, left, y, left, area.Bottom);
						g.DrawLine(pen, right, y, right, area.Bottom);
					}
				}
			}
		}

		private void DrawAnnotations(Graphics g, Rectangle area, Font font)
		{
			if (Annotations == null)
				return;
			foreach (Annotation annotation in Annotations.Where(a => a != null && a.Time >= ViewStartTime && a.Time <= ViewEndTime))
			{
				float x = TimeToX(area, annotation.Time);
				g.DrawLine(Pens.DimGray, x, area.Top, x, area.Top + 8);
				// A null annotation text is drawn as empty.
				g.DrawString(annotation.Text ?? "", font, Brushes.DimGray, x + 2, area.Top + 1);
			}
		}

		private void DrawLegend(Graphics g, Font font)
		{
			float x = GraphAreaLeft;
			// Legend entries run left to right in the bottom strip without wrapping. Each entry
			// takes 20 pixels plus its text width.
			float y = Height - LEGEND_HEIGHT + 3;
			foreach (SeriesBase series in SortedSeries)
			{
				using (Brush brush = new SolidBrush(series.Colour))
					g.FillRectangle(brush, x, y + 3, 10, 6);
				string text = series.Label ?? "";
				g.DrawString(text, font, Brushes.Black, x + 12, y);
				x += 20 + g.MeasureString(text, font).Width;
			}
		}
	}
}
