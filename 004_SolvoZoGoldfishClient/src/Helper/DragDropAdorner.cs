/*
 * Shows a floating preview of dragged measurements in the adorner layer over an element. The
 * adorner hosts one DragDropAdornerControl as its only visual child and gives it the whole
 * available size. GetDesiredTransform then shifts the control by the latest point passed to
 * UpdatePosition.
 */
using SolvoZo.Goldfish.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolvoZo.Goldfish.Client.Helper
{
	public class DragDropAdorner : Adorner
	{
		/// <summary>
		/// The sole visual child, filled once in the constructor from the given list.
		/// </summary>
		DragDropAdornerControl elementToShow;
		/// <summary>
		/// Extra offset applied on top of the layer's transform. It stays at (0,0) until
		/// UpdatePosition is called.
		/// </summary>
		Point position;

		// Be sure to call the base class constructor.
		public DragDropAdorner(UIElement element, List<GoldfishMeasurement> data)
		  : base(element)
		{
			elementToShow = new DragDropAdornerControl();
			foreach (var meas in data)
			{
				elementToShow.Add(meas);
			}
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
			// Appending the translation after the incoming transform moves the control by position
			// without disturbing its placement over the adorned element.
			result.Children.Add(new TranslateTransform(position.X, position.Y));
			return result;
		}

		// Method to update the position of the adorner. 
		public void UpdatePosition(Point point)
		{
			position = point;
			AdornerLayer adornerLayer = this.Parent as AdornerLayer;
			// Update makes the layer query GetDesiredTransform again. Until the adorner is in a
			// layer, only the field changes.
			if (adornerLayer != null) adornerLayer.Update(AdornedElement);
		}

	}
}
