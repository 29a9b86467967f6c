/*
 * Lists the measurements that GoldfishCore reports as deleted and lets the user restore a
 * selection or purge every deleted row. When the window loads, the measurements are copied into a
 * local List bound to the grid; each action then edits that list or reloads it and rebinds.
 * Restoring sets a flag so that the main window reloads its measurement lists on closing, while
 * purging does not set it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Betta.Database;
using Telerik.Windows.Controls;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for DeletedList.xaml
    /// </summary>
    public partial class DeletedList : Window
    {
        private GoldfishCore core;

        private List<GoldfishMeasurement> measurements;

        private Main mainWindow;

        /// <summary>
        /// Set by a restore and checked in Window_Closing to decide whether Main must refresh.
        /// </summary>
        private bool restored;

        public DeletedList(GoldfishCore core, Main mainWindow)
        {
            InitializeComponent();

            this.core = core;
            this.mainWindow = mainWindow;
            restored = false;

            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
            Title = SolvoZo.Goldfish.Languages.Language.DeletedMeasurements;
            // Headers are set by index, so they depend on the grid's column order: date, name,
            // duration, instrument.
            lstMeasurements.Columns[0].Header = Squid.Languages.Language.Date;
            lstMeasurements.Columns[1].Header = Squid.Languages.Language.Name;
            lstMeasurements.Columns[2].Header = Squid.Languages.Language.Duration;
            lstMeasurements.Columns[3].Header = Squid.Languages.Language.Instrument;
            button1.Content = SolvoZo.Goldfish.Languages.Language.RestoreSelected;
            button3.Content = SolvoZo.Goldfish.Languages.Language.DeleteAllMeasurements;

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Copied into a List so restored items can be removed from the grid's source without
            // asking core again.
            measurements = new List<GoldfishMeasurement>(core.GetDeletedMeasurements());

            lstMeasurements.ItemsSource = measurements;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Set before the loop, so it is true even if no row is selected, which only costs an
            // extra refresh of the main window.
            restored = true;    //Set as soon as a measurement is restored.

            foreach (GoldfishMeasurement gfMeas in lstMeasurements.SelectedItems)
            {
                // Passing false to DeleteMeasurement is how a measurement is restored here; the
                // item is then dropped from the bound list, and Rebind redraws the grid once after
                // the loop.
                core.DeleteMeasurement(gfMeas, false);
                measurements.Remove(gfMeas);
            }

            lstMeasurements.Rebind();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(restored)
                mainWindow.RefreshMeasurementLists();
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // The purge needs an explicit Yes, since the default button is No.
            if (System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.DeleteMeasurementsWarning, Squid.Languages.Language.Delete, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
            {
                DBConnection con = core.MainDatabase;
                try
                {
                    con.Open();
                    DBCommand com = new DBCommand();
                    // Removes every row flagged Deleted at once, not only those shown or selected.
                    com.CommandText = "DELETE FROM Measurement WHERE Deleted = TRUE";
                    con.Execute(com);
                }
                catch (DBException)
                { }
                finally 
                {
                    // A DBException is swallowed, the connection is still closed and disposed, and
                    // the list is reloaded from core either way, so the grid shows whatever
                    // deleted rows remain.
                    con.Close();
                    con.Dispose();
                }

                //Refresh list
                measurements = new List<GoldfishMeasurement>(core.GetDeletedMeasurements());
                lstMeasurements.ItemsSource = measurements;
                lstMeasurements.Rebind();

            }
        }
    }
}
