/*
 * Picks a tree node's data template from the runtime type of the bound item, looking up a named
 * resource from the container. InstrumentTreeItem is a display item that joins the instrument's
 * serial and model.
 */
using SolvoZo.Goldfish.Data;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.SelectorConverter
{
	class TreeTemplateSelector:DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is GoldfishMeasurement)
			{
				// TryFindResource returns null when the key is not found, and the as cast gives
				// null for a resource that is not a DataTemplate.
				return ((FrameworkElement)container).TryFindResource("MeasurementTreeTemplate") as DataTemplate;
			}
			else if (item is GoldfishGroup)
			{
				return ((FrameworkElement)container).TryFindResource("GroupTreeTemplate") as DataTemplate;
			}
			else if (item is InstrumentTreeItem)
			{
				return ((FrameworkElement)container).TryFindResource("InstrumentTreeTemplate") as DataTemplate;
			}
			else if (item is Person)
			{
				return ((FrameworkElement)container).TryFindResource("PersonTreeTemplate") as DataTemplate;
			}
			else if (item is Place)
			{
				return ((FrameworkElement)container).TryFindResource("PlaceTreeTemplate") as DataTemplate;
			}
			else if (item is Project)
			{
				return ((FrameworkElement)container).TryFindResource("ProjectTreeTemplate") as DataTemplate;
			}
			// Other item types fall back to the base selector.
			return base.SelectTemplate(item, container);
		}
	}

	class InstrumentTreeItem
	{
		public string Serial { get; set; }
		public string Model { get; set; }
		public string ImagePath { get; set; }

		public string Label
		{
			get
			{
				// Serial "A1" with model "X" gives "A1, X"; a blank or whitespace model gives
				// "A1".
				if (string.IsNullOrWhiteSpace(Model))
				{
					return Serial;
				}
				return Serial + ", " + Model;
			}
		}

		public override string ToString()
		{
			return Label;
		}
	}
}
