using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Written for the plug-in: the adorner the task page shows under the cursor while measurements and
    /// markers are dragged onto a task; it shows them in a DragDropAdornerMarkersControl, as the
    /// program's DragDropAdorner does for measurements.
    /// </summary>
    public class DragDropAdornerMarkers : Adorner
    {
        DragDropAdornerMarkersControl elementToShow;
        Point position;

        public DragDropAdornerMarkers(UIElement element, List<GoldfishMeasurement> measurements, List<Marker> markers)
          : base(element)
        {
            elementToShow = new DragDropAdornerMarkersControl();
            foreach (var meas in measurements)
            {
                elementToShow.AddMeasurement(meas);
            }
            foreach (var marker in markers)
            {
                elementToShow.AddMarker(marker);
            }
        }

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

        /// <summary>
        /// Moves the adorner to the cursor's position on the page.
        /// </summary>
        public void UpdatePosition(Point point)
        {
            position = point;
            AdornerLayer adornerLayer = this.Parent as AdornerLayer;
            if (adornerLayer != null) adornerLayer.Update(AdornedElement);
        }
    }
}
