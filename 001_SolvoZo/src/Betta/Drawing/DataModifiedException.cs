using System;

namespace SolvoZo.Betta.Drawing
{
	/// <summary>
	/// The data of a chart changed while it was being drawn; the view skips that drawing.
	/// </summary>
	public class DataModifiedException : Exception
	{
		public DataModifiedException()
		{
		}

		public DataModifiedException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
