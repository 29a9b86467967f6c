/*
 * A modal dialog that asks the user to pick from a list of choices. The ShowDialog overload fills
 * in the message, the caption and the list, tries to sort the items, and then blocks until OK or
 * Cancel closes the window. Afterwards callers read SelectedItem or SelectedItems. OK is enabled
 * only while at least one item is selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Languages;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for ListDialog.xaml
    /// </summary>
    public partial class QueryList : Window
    {

        public QueryList()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnOk.Content = Languages.Language.OK;
            btnCancel.Content = Languages.Language.Cancel;
        }

        /// <summary>
        /// Choices are appended to the list, so items from an earlier call on the same instance
        /// stay in it.
        /// </summary>
        public bool? ShowDialog(string message, string caption, ICollection choices)
        {
            label.Text = message;
            Title = caption;

            foreach (object choice in choices)
                list.Items.Add(choice);
            try
            {
                // A SortDescription with no property name sorts the items by their own values. If
                // the view cannot compare them, the InvalidOperationException is swallowed and the
                // given order is kept.
                list.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription());
            }
            catch (System.InvalidOperationException)
            { }

            // Returns true after OK and false after Cancel.
            return ShowDialog();
        }

        public object SelectedItem
        {
            get { return this.list.SelectedItem; }
            set { this.list.SelectedItem = value; }
        }

        public IList SelectedItems
        {
            get { return this.list.SelectedItems; }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enabling follows the selection, so OK cannot be pressed with nothing chosen.
            btnOk.IsEnabled = list.SelectedItems.Count > 0;
        }

    }
}
