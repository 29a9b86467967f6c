using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Shows a message over a tree of check boxes (categories with their items). Checking a
    /// category checks its items. CheckedItems gives the texts of the checked items that have no
    /// items below them.
    /// </summary>
    public class TreeDialog : Window
    {
        private readonly RadTreeView tree = new RadTreeView { MinHeight = 150, Margin = new Thickness(0, 6, 0, 0) };
        private readonly List<RadTreeViewItem> all = new List<RadTreeViewItem>();

        public TreeDialog(string message, string title)
        {
            Title = title;
            Width = 380;
            Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextBlock label = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
            Content = DialogLayout.Build(label, tree, () => DialogResult = true);
        }

        public RadTreeViewItem AddItem(string text)
        {
            RadTreeViewItem item = NewItem(text);
            tree.Items.Add(item);
            return item;
        }

        public RadTreeViewItem AddItem(RadTreeViewItem parent, string text)
        {
            RadTreeViewItem item = NewItem(text);
            parent.Items.Add(item);
            parent.IsExpanded = true;
            return item;
        }

        public void CheckAll()
        {
            foreach (RadTreeViewItem item in all)
                Box(item).IsChecked = true;
        }

        public IEnumerable<string> CheckedItems
        {
            get { return all.Where(i => i.Items.Count == 0 && Box(i).IsChecked == true).Select(i => (string)Box(i).Content).ToList(); }
        }

        private RadTreeViewItem NewItem(string text)
        {
            CheckBox box = new CheckBox { Content = text };
            RadTreeViewItem item = new RadTreeViewItem { Header = box };
            box.Click += (s, e) =>
            {
                foreach (RadTreeViewItem child in item.Items.OfType<RadTreeViewItem>())
                    Box(child).IsChecked = box.IsChecked;
            };
            all.Add(item);
            return item;
        }

        private static CheckBox Box(RadTreeViewItem item)
        {
            return (CheckBox)item.Header;
        }
    }
}
