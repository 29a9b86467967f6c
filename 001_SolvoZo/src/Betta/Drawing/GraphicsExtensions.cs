using System.Drawing;
using System.Drawing.Drawing2D;

namespace SolvoZo.Betta.Drawing
{
	/// <summary>
	/// Drawing calls that System.Drawing.Graphics lacks.
	/// </summary>
	public static class GraphicsExtensions
	{
		/// <summary>
		/// The outline of a rectangle whose corners are rounded with the given radius.
		/// </summary>
		public static void DrawRoundedRectangle(this Graphics g, Pen pen, float x, float y, float width, float height, float radius)
		{
			float d = System.Math.Max(1f, System.Math.Min(radius * 2, System.Math.Min(width, height)));
			using (GraphicsPath path = new GraphicsPath())
			{
				path.AddArc(x, y, d, d, 180, 90);
				path.AddArc(x + width - d, y, d, d, 270, 90);
				path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
				path.AddArc(x, y + height - d, d, d, 90, 90);
				path.CloseFigure();
				g.DrawPath(pen, path);
			}
		}
	}
}
