/*
 * Drives the tree's right-click menu in the Main window. TreeMenu_Opened runs as the menu opens
 * and sets headers, visibility and enabled state on menu items, which it finds by their Tag
 * strings. The choice depends on how many items are selected in currentTree and, for a single
 * selection, on the selected item's type. The two open handlers read currentTree.SelectedItems and
 * pass measurements to OpenMeasurement and groups to OpenGroup. While they work, a wait cursor and
 * a BusyPopup with progress are shown.
 */
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using Microsoft.Win32;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace SolvoZo.Goldfish.Client
{
    public partial class Main : Window
    {
        #region Context Menu
        /// <summary>
        /// Controls which items are enabled/visible based on template selection
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeMenu_Opened(object sender, RoutedEventArgs e)
        {
            // With no tree or an empty selection the handler returns at once, so the menu keeps
            // whatever state it was last given.
            if (currentTree == null || currentTree.SelectedItems.Count == 0) return; // Stop checking if not valid

            if (sender != null && sender is ContextMenu)
            {
                // Items are found by Tag string, and OfType drops separators and other
                // non-MenuItem children. First throws if no item has the requested tag, and it
                // also throws on a null Tag in any item scanned before the match, so the menu's
                // items must keep these exact tags.
                var MenuItemsList = ((ContextMenu)sender).Items.OfType<MenuItem>();

                // The ExportFile and ShareCloud entries sit inside the Share submenu, so they are
                // looked up in this second list rather than in the top-level items.
                IEnumerable<MenuItem> TemplateSubItemsList = MenuItemsList.First(x => x.Tag.ToString() == "Share").Items.OfType<MenuItem>();

                #region Multiple Items Selected
                // With several items selected, every action is enabled, the open entry gets the
                // plural header and OpenGroup is hidden. CollapseAll ends up enabled in every
                // branch of this handler.
                if (currentTree.SelectedItems.Count > 1) // Multiple Items Selected
                {
                    //Main context menu
                    MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Header = Languages.Language.OpenMeasurements;

                    MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Visibility = Visibility.Visible;
                    MenuItemsList.First(x => x.Tag.ToString() == "OpenGroup").Visibility = Visibility.Collapsed;
                    MenuItemsList.First(x => x.Tag.ToString() == "OpenAsGroup").IsEnabled = true;
                    MenuItemsList.First(x => x.Tag.ToString() == "Share").IsEnabled = true;
                    TemplateSubItemsList.First(x => x.Tag.ToString() == "ExportFile").IsEnabled = true;
                    TemplateSubItemsList.First(x => x.Tag.ToString() == "ShareCloud").IsEnabled = true;
                    MenuItemsList.First(x => x.Tag.ToString() == "BackupCloud").IsEnabled = true;
                    MenuItemsList.First(x => x.Tag.ToString() == "Favourite").IsEnabled = true;
                    MenuItemsList.First(x => x.Tag.ToString() == "CreateGroup").IsEnabled = true;
                    MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").Header = Languages.Language.RemoveFromGroup;
                    // Only the first selected item decides RemoveGroup. If it is not a
                    // GoldfishMeasurement the cast throws InvalidCastException and the entry is
                    // disabled. For example, with a group first followed by two grouped
                    // measurements, RemoveGroup is still disabled.
                    try
                    {
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").IsEnabled = ((GoldfishMeasurement)currentTree.SelectedItems[0]).Group != null;
                    }
                    catch (System.InvalidCastException) // Can be an inappropriate cast if one or more items selected is not a measurement (Groups are selectable)
                    {
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").IsEnabled = false; ;
                    }
                    MenuItemsList.First(x => x.Tag.ToString() == "Delete").IsEnabled = true;
                    MenuItemsList.First(x => x.Tag.ToString() == "SelectAll").IsEnabled = true;
                    MenuItemsList.First(x => x.Tag.ToString() == "CollapseAll").IsEnabled = true;
                }
                #endregion

                #region One Item Selected
                else if (currentTree.SelectedItems.Count == 1)
                {
                    // The singular header is set before the type checks, so it is already correct
                    // whichever branch later makes the entry visible.
                    MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Header = Languages.Language.OpenMeasurement;

                    if (currentTree.SelectedItem is GoldfishMeasurement)
                    {
                        GoldfishMeasurement Measurement = (GoldfishMeasurement)currentTree.SelectedItem;
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Visibility = Visibility.Visible;

                        MenuItemsList.First(x => x.Tag.ToString() == "OpenGroup").Visibility = Visibility.Collapsed;
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenAsGroup").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "Share").IsEnabled = true;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ExportFile").IsEnabled = true;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ShareCloud").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "BackupCloud").IsEnabled = true;
                        // The Favourite header toggles on the current flag: a measurement with
                        // Favourite true shows the remove text, otherwise the add text.
                        MenuItemsList.First(x => x.Tag.ToString() == "Favourite").Header = Measurement.Favourite ? Languages.Language.RemoveFromFavourites : Languages.Language.AddToFavourites;
                        MenuItemsList.First(x => x.Tag.ToString() == "Favourite").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "CreateGroup").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").Header = Languages.Language.RemoveFromGroup;
                        // Removing from a group is offered only when the measurement currently
                        // belongs to a group.
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").IsEnabled= Measurement.Group != null;
                        MenuItemsList.First(x => x.Tag.ToString() == "Delete").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "SelectAll").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "CollapseAll").IsEnabled = true;
                    }
                    else if (currentTree.SelectedItem is GoldfishGroup)
                    {
                        GoldfishGroup Measurement = (GoldfishGroup)currentTree.SelectedItem;

                        // For a single group, OpenMeasurement is swapped for OpenGroup. Sharing,
                        // export, backup, group creation, delete and select-all are disabled,
                        // while favouriting and group removal stay available.
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Visibility = Visibility.Collapsed;

                        MenuItemsList.First(x => x.Tag.ToString() == "OpenGroup").Visibility = Visibility.Visible;
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenAsGroup").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "Share").IsEnabled = false;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ExportFile").IsEnabled = false;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ShareCloud").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "BackupCloud").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "Favourite").Header = Measurement.Favourite ? Languages.Language.RemoveFromFavourites : Languages.Language.AddToFavourites;
                        MenuItemsList.First(x => x.Tag.ToString() == "Favourite").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "CreateGroup").IsEnabled = false;
                        // Here the same RemoveGroup item acts on the group itself, so it gets the
                        // remove-group header instead of the remove-from-group one.
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").Header = Languages.Language.RemoveGroup;
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "Delete").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "SelectAll").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "CollapseAll").IsEnabled = true;
                    }
                    else if (currentTree.SelectedItem is Person || currentTree.SelectedItem is Place || currentTree.SelectedItem is Project)
                    {
                        // Person, Place and Project items show neither open entry but keep
                        // OpenAsGroup and Delete enabled. The Favourite and RemoveGroup headers
                        // are left as last set, since both items are disabled.
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Visibility = Visibility.Collapsed;
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenGroup").Visibility = Visibility.Collapsed;
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenAsGroup").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "Share").IsEnabled = false;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ExportFile").IsEnabled = false;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ShareCloud").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "BackupCloud").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "Favourite").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "CreateGroup").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "Delete").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "SelectAll").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "CollapseAll").IsEnabled = true;
                    }
                    else
                    {
                        // Any other selected type leaves only OpenAsGroup and CollapseAll enabled.
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Visibility = Visibility.Collapsed;
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenGroup").Visibility = Visibility.Collapsed;
                        MenuItemsList.First(x => x.Tag.ToString() == "OpenAsGroup").IsEnabled = true;
                        MenuItemsList.First(x => x.Tag.ToString() == "Share").IsEnabled = false;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ExportFile").IsEnabled = false;
                        TemplateSubItemsList.First(x => x.Tag.ToString() == "ShareCloud").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "BackupCloud").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "Favourite").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "CreateGroup").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "Delete").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "SelectAll").IsEnabled = false;
                        MenuItemsList.First(x => x.Tag.ToString() == "CollapseAll").IsEnabled = true;
                    }
                }
                #endregion

                #region No Items Selected
                else // No Items Selected
                {
                    MenuItemsList.First(x => x.Tag.ToString() == "OpenMeasurement").Visibility = Visibility.Collapsed;
                    MenuItemsList.First(x => x.Tag.ToString() == "OpenGroup").Visibility = Visibility.Collapsed;
                    MenuItemsList.First(x => x.Tag.ToString() == "OpenAsGroup").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "Share").IsEnabled = false;
                    TemplateSubItemsList.First(x => x.Tag.ToString() == "ExportFile").IsEnabled = false;
                    TemplateSubItemsList.First(x => x.Tag.ToString() == "ShareCloud").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "BackupCloud").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "Favourite").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "CreateGroup").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "RemoveGroup").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "Delete").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "SelectAll").IsEnabled = false;
                    MenuItemsList.First(x => x.Tag.ToString() == "CollapseAll").IsEnabled = true;
                }
                #endregion
            }
        }

        /// <summary>
        /// Opens the selected measurements.
        /// Code includes check to stop opening > 10 measurements without confirmation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeMenu_OpenMeasurement(object sender, RoutedEventArgs e)
        {
            if (currentTree != null && currentTree.SelectedItems.Count > 0)
            {
                // The selection is copied into a new array so that OpenMeasurements loops over a
                // fixed list rather than the live SelectedItems collection.
                object[] selectedItems = new object[currentTree.SelectedItems.Count];
                currentTree.SelectedItems.CopyTo(selectedItems, 0);

                OpenMeasurements(selectedItems);
            }
        }

        /// <summary>
        /// Opens all measurements in list, with check if too many.
        /// </summary>
        /// <param name="items">Items to open</param>
        private void OpenMeasurements(object[] items)
        {
            // The confirmation counts every item, not just measurements. For example, 8
            // measurements plus 3 groups makes 11 and triggers the prompt, while exactly 10 does
            // not. The number shown in the message comes from currentTree.SelectedItems.Count.
            if (items.Length > 10)
            {
                // The default button is No (Button2), and answering No returns before the cursor
                // or popup changes.
                if (System.Windows.Forms.MessageBox.Show(string.Format(Languages.Language.OpenXMeasurementsPopup, currentTree.SelectedItems.Count), Title, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.No) return;
            }

            // The wait cursor and busy popup stay up for the whole loop and are cleared only after
            // the last item.
            Mouse.SetCursor(Cursors.Wait);
            BusyPopup.Show(Languages.Language.OpeningMeasurements, this);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] is GoldfishMeasurement)
                {
                    // Progress uses the item's index plus one over the total length, so skipped
                    // non-measurements still take up steps. For example, with [group, measurement,
                    // measurement] the popup shows 2/3 and then 3/3.
                    BusyPopup.SetProgress(i + 1, items.Length);
                    OpenMeasurement((GoldfishMeasurement)items[i], true, false);
                    // Invoking an empty delegate at Background priority blocks until the
                    // dispatcher has handled its higher-priority queued work. This gives the
                    // window a chance to render the updated progress before the next measurement
                    // opens.
                    Application.Current.MainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.ThreadStart(delegate { return; }));
                }
            }
            BusyPopup.Hide();
            Mouse.SetCursor(Cursors.Arrow);
        }

        /// <summary>
        /// Opens the selected groups.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TreeMenu_OpenGroup(object sender, RoutedEventArgs e)
        {
            if (currentTree != null && currentTree.SelectedItems.Count > 0)
            {
                Mouse.SetCursor(Cursors.Wait);
                BusyPopup.Show(Languages.Language.OpeningMeasurements, this);
                // i counts every selected item, not just groups. For example, with [measurement,
                // group] the group opens at progress 2/2.
                int i = 0;
                // Unlike OpenMeasurements, this loop walks the live SelectedItems collection with
                // no array copy. It also has no confirmation for large selections and no
                // Background dispatcher pass between items.
                foreach (object item in currentTree.SelectedItems)
                {
                    if (item is Data.GoldfishGroup)
                    {
                        BusyPopup.SetProgress(i + 1, currentTree.SelectedItems.Count);
                        OpenGroup((GoldfishGroup)item, true, false);
                    }
                    i++;
                }
                BusyPopup.Hide();
                Mouse.SetCursor(Cursors.Arrow);
            }
        }
        #endregion
    }
}
