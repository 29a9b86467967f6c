/*
 * Picks a tree-view item style for instrument entries: a string item is looked up in an optional
 * instrument dictionary, its type prefix selects an image key, and a new Style sets the item's
 * default image from that key. Non-string items go to the base selector.
 */
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.SelectorConverter
{
    class InstrumentTreeCSS : TreeContainerStyleSelector
    {
        Dictionary<string, GoldfishInstrument> instruments;

        public InstrumentTreeCSS() : base()
        {
            // Without a dictionary, every string item gets the fallback "instruments" image.
            this.instruments = null;
        }
        public InstrumentTreeCSS(Dictionary<string, GoldfishInstrument> instruments) : base()
        {
            this.instruments = instruments;
        }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            if (item != null && item is string) {
                // Fallback key, kept when the key is absent, the type is null or no prefix
                // matches.
                string imageSrc = "instruments";
                

                if (instruments != null && instruments.ContainsKey((string)item)) {
                    string type = instruments[(string)item].type;
                    if (!(type is null))
                    {
                        // Prefixes are tested in order and the first match wins, so type
                        // "CR:16..." gives "optimus" and "CR:11..." gives "doseBadge".
                        if (type.StartsWith("CR:15") || type.StartsWith("CR:16") || type.StartsWith("CR:17") || type.StartsWith("CR:18") || type.StartsWith("CR:19"))
                            imageSrc = "optimus";
                        else if (type.StartsWith("CR:8") || type.StartsWith("CR:2"))
                            imageSrc = "cr800";
                        else if (type.StartsWith("CR:11"))
                            imageSrc = "doseBadge";
                        else if (type.StartsWith("CR:12"))
                            imageSrc = "doseBadge2";
                        else if (type.StartsWith("RC"))
                            imageSrc = "reader";
                    }
                }
                

                // A new Style is built on every call.
                Style itemContainerStyle = new Style();
                itemContainerStyle.Setters.Add(new Setter(Telerik.Windows.Controls.RadTreeViewItem.DefaultImageSrcProperty, ImageManager.GetPath(imageSrc)));
                return itemContainerStyle;
            }
            return base.SelectStyle(item, container);
        }
    }
}
