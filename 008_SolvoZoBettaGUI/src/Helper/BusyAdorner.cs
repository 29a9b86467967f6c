/*
 * Lays a BusyAdornerControl over the adorned element as the adorner's only visual child. The
 * control's size is taken from the element's actual size when the adorner is built, and the
 * control is anchored top-left. Measure and arrange then pass the whole space offered to the
 * adorner on to that control.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;



namespace SolvoZo.Betta.GUI.Helper
{
    /// <summary>
    /// Control for spinning progress coursor (BusyIndicator) expand from component of window to whole window
    /// </summary>
    public class BusyAdorner : Adorner
    {
        BusyAdornerControl elementToShow;
         public BusyAdornerControl ElementToShow
        {
            get { return elementToShow; }
            set { this.elementToShow = value; }
        }

        public BusyAdorner(UIElement element) : base(element)
        {
            // The size is copied once from ActualHeight and ActualWidth, so the element must
            // already be laid out for it to be non-zero. The cast throws if the element is not a
            // FrameworkElement.
            this.elementToShow = new BusyAdornerControl();
            this.elementToShow.Height = ((FrameworkElement)element).ActualHeight;
            this.elementToShow.Width = ((FrameworkElement)element).ActualWidth;
            this.elementToShow.HorizontalAlignment = HorizontalAlignment.Left;
            this.elementToShow.VerticalAlignment = VerticalAlignment.Top;
            // Registering the control as a visual child lets layout and rendering reach it through
            // GetVisualChild and VisualChildrenCount.
            this.AddVisualChild(elementToShow);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            this.elementToShow.Measure(constraint);
            // Returns the constraint unchanged, so the adorner claims all the space it is offered.
            return constraint;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            this.elementToShow.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override Visual GetVisualChild(int index)
        {
            // The index is ignored because VisualChildrenCount is always 1.
            return elementToShow;
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return 1;
            }
        }

    }
}
