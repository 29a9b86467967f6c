/*
 * Picks a tree-view item style from the item's runtime type and builds a new Style on every call.
 * Measurements get their own image and a header bound to Description, and load-on-demand is turned
 * off on their container. Groups get a fixed group image and a header bound to Name. Persons,
 * places and projects get only their picture thumbnail as image. Any other item falls back to the
 * base selector.
 */
using SolvoZo.Goldfish.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Telerik.Windows.Controls;

namespace SolvoZo.Goldfish.Client.SelectorConverter
{
	class TreeContainerStyleSelector : StyleSelector
	{
		public override Style SelectStyle(object item, DependencyObject container)
		{
			// This branch casts the container to RadTreeViewItem, so it throws for items hosted in
			// any other container type.
			if (item is GoldfishMeasurement)
			{
				((RadTreeViewItem)container).IsLoadOnDemandEnabled = false;
				var imagePath = ((GoldfishMeasurement)item).ImagePath;
				Style style = new Style
				{
					Setters = {
					new Setter(RadTreeViewItem.DefaultImageSrcProperty, imagePath),
					new Setter(HeaderedItemsControl.HeaderProperty, new Binding("Description")),
				}
				};
				return style;
			} else if (item is GoldfishGroup)
            {
				Style style = new Style
				{
					Setters = {
						new Setter(RadTreeViewItem.DefaultImageSrcProperty, GUILibrary.Resources.ImageManager.GetPath("group")),
						new Setter(HeaderedItemsControl.HeaderProperty, new Binding("Name")),
					}
				};
				return style;
			} else if (item is Person)
			{
				Style style = new Style
				{
					Setters = {
						new Setter(RadTreeViewItem.DefaultImageSrcProperty, ((Person)item).PictureThumbnail),
					}
				};
				return style;
			} else if (item is Place)
			{
				Style style = new Style
				{
					Setters = {
						new Setter(RadTreeViewItem.DefaultImageSrcProperty, ((Place)item).PictureThumbnail),
					}
				};
				return style;
			} else if (item is Project)
			{
				Style style = new Style
				{
					Setters = {
						new Setter(RadTreeViewItem.DefaultImageSrcProperty, ((Project)item).PictureThumbnail),
					}
				};
				return style;
			}

			return base.SelectStyle(item, container);
		}
	}
}
