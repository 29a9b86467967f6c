/*
 * Shows a measurement or group preview beside an element in the adorner layer, joined to the
 * element by two fading lines. The preview is placed through its Margin. Its left edge sits at the
 * given width minus 10, and its top starts 100 px above the element, moved further up when it
 * would run past the bottom of the layer. UpdatePosition and GetDesiredTransform can add an extra
 * translation on top.
 */
using SolvoZo.Goldfish.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolvoZo.Goldfish.Client.Helper
{
	public class PreviewAdorner : Adorner
	{
		UserControl elementToShow;
		Point position;
		/// <summary>
		/// Horizontal offset of the preview's left edge, and also the x where the connector lines
		/// end.
		/// </summary>
		double width;
		/// <summary>
		/// Vertical offset of the adorned element within the layer. It is used only to keep the
		/// preview inside the layer's height.
		/// </summary>
		double pos;

		// Be sure to call the base class constructor.
		public PreviewAdorner(UIElement element, GoldfishCore core, GoldfishMeasurement meas, double width, double pos)
		  : base(element)
		{
			this.width = width - 10;
			this.pos = pos;
			elementToShow = new MeasurementPreview(core, meas);
			elementToShow.Margin = new Thickness(0);
			// Left and top alignment make the Margin set in OnRender act as an offset from the
			// top-left corner.
			elementToShow.HorizontalAlignment = HorizontalAlignment.Left;
			elementToShow.VerticalAlignment = VerticalAlignment.Top;
		}

		public PreviewAdorner(UIElement element, GoldfishCore core, GoldfishGroup group, double width, double pos)
		  : base(element)
		{
			this.width = width - 10;
			this.pos = pos;
			// The group's measurements are loaded through core while the adorner is constructed.
			elementToShow = new GroupPreview(core, group, core.LoadMeasurements(group));
			elementToShow.Margin = new Thickness(0);
			elementToShow.HorizontalAlignment = HorizontalAlignment.Left;
			elementToShow.VerticalAlignment = VerticalAlignment.Top;
		}

		// Override the VisualChildrenCount and GetVisualChild properties to interface with 
		// the adorner's visual collection.
		protected override Size MeasureOverride(Size constraint)
		{
			elementToShow.Measure(constraint);
			return constraint;
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			elementToShow.Arrange(new Rect(finalSize));
			return finalSize;
		}

		protected override Visual GetVisualChild(int index) { return elementToShow; }
		protected override int VisualChildrenCount { get { return 1; } }

		public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
		{
			GeneralTransformGroup result = new GeneralTransformGroup();
			result.Children.Add(transform);
			result.Children.Add(new TranslateTransform(position.X, position.Y));
			return result;
		}

		// Method to update the position of the adorner. 
		public void UpdatePosition(Point point)
		{
			position = point;
			AdornerLayer adornerLayer = this.Parent as AdornerLayer;
			if (adornerLayer != null) adornerLayer.Update(this.AdornedElement);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			// Get the bounds of the adorned element.
			Rect adornedElementRect = new Rect(this.AdornedElement.DesiredSize);

			// Starts with the preview's top 100 px above the element's top.
			double y = -20 - 80;

			// Example: layer height 600, pos 550 and preview height 200 give 550 + 200 - 100 =
			// 650, which exceeds 600, so y becomes -150 and the preview's bottom lands on the
			// layer edge. An unset Height is NaN, which makes the test false, so no shift happens.
			if (pos + elementToShow.Height + y > (this.Parent as AdornerLayer).ActualHeight)
			{
				y += (this.Parent as AdornerLayer).ActualHeight - (pos + elementToShow.Height + y);
			}

			// Position element.
			elementToShow.Margin = new Thickness(width, y, 0d, 0d);

			// A horizontal gradient from transparent to dim gray, so the lines fade in toward the
			// preview.
			Pen renderPen = new Pen(new LinearGradientBrush(Colors.Transparent, Colors.DimGray, 0), 2);

			// Connects the element's top and bottom corners at x 0 to the preview's left edge.
			drawingContext.DrawLine(renderPen, adornedElementRect.TopLeft, new Point(width, adornedElementRect.Top));
			drawingContext.DrawLine(renderPen, adornedElementRect.BottomLeft, new Point(width, adornedElementRect.Bottom));
		}

	}
}
