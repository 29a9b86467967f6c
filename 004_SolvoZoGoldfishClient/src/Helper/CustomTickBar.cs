/*
 * Draws a time axis for a WPF tick bar. Each tick is labelled with StartTime plus the tick's
 * offset in seconds, with whole days dropped so labels stay on a 24-hour clock.
 */
using System;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SolvoZo.Goldfish.Client.Helper
{
	public class CustomTickBar : TickBar
	{

		private TimeSpan startTime;
		public TimeSpan StartTime
		{
			get
			{
				return startTime;
			}
			set
			{
				startTime = value;
			}
		}

		protected override void OnRender(DrawingContext dc)
		{
			// Equal bounds would divide by zero and a zero frequency would never advance the loop,
			// so nothing is drawn.
			if (Minimum == Maximum || TickFrequency == 0) return;
			var range = Maximum - Minimum;
			FormattedText ticText = null;
			var ticPen = new Pen(Brushes.DimGray, 1);
			double pos = 0;
			for (double i = 0; i <= range; i += TickFrequency)
			{
				var st = startTime.Add(TimeSpan.FromSeconds(i));
				// For example a label of 1.02:00:10 becomes 02:00:10.
				if (st.Days > 0) st = st.Subtract(TimeSpan.FromDays(st.Days));
				ticText = new FormattedText(st.ToString(), System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Verdana"), 8, Brushes.Black);

				// Ticks are spaced evenly over ActualWidth. Range 60 with frequency 10 gives steps
				// of 300 / 6 = 50 px on a 300 px bar. When Minimum is 0, the first tick sits at x
				// 0.
				if (Minimum == i) pos = 0;
				else pos += this.ActualWidth / (range / TickFrequency);
				dc.DrawLine(ticPen, new System.Windows.Point(pos, 0), new System.Windows.Point(pos, 6));
				dc.DrawText(ticText, new System.Windows.Point(pos - ticText.Width / 2, 6));
			}
		}
	}
}
