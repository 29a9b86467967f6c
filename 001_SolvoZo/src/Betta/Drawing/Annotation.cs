using System;

namespace SolvoZo.Betta.Drawing
{
	/// <summary>
	/// A note written on the time-history chart at a time.
	/// </summary>
	public class Annotation
	{
		public Annotation()
		{
		}

		public Annotation(DateTime time, string text)
		{
			Time = time;
			Text = text;
		}

		public DateTime Time { get; set; }

		public string Text { get; set; }
	}
}
