/*
 * Keeps usage and view state for a measurement: one method stamps the measurement's LastUsed time
 * in the main database, and the control's load and unload handlers start preview creation and
 * store the shown time histories, summary view and highlighting flags in the form state.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls;
using Timer = System.Timers.Timer;

namespace SolvoZo.Goldfish.Client.Measurement
{
    public partial class MeasurementControl : UserControl
    {
        /// <summary>
        ///     Records in the database when this measurement was last used.
        /// </summary>
        private void UpdateLastUsed(object state)
        {
            var mydb = core.MainDatabase;

            // The command binds the measurement id and the local current time. A DBException is
            // swallowed, so a failed stamp never reaches the caller.
            try
            {
                var command = new DBCommand
                {
                    CommandText = "UPDATE Measurement SET LastUsed = @LastUsed WHERE ID = @ID"
                };
                command.AddParameter("@ID", measurement.Id);
                command.AddParameter("@LastUsed", DateTime.Now);
                mydb.Open();

                mydb.Execute(command);
            }
            catch (DBException)
            {
                return;
            }
            finally
            {
                // The database is closed and disposed in every case, including the swallowed
                // exception.
                mydb.Close();
                mydb.Dispose();
            }
        }

        #region Form, Tab, and Ribbon Events

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With a null preview timer, neither the timer start nor the tab handler happens.
            if (previewCreationTimer != null)
            {
                previewCreationTimer.Start();

                if (Parent is ClosableTabItem tab)
                {
                    // Passing true means the handler also runs when Unselected was already marked
                    // handled.
                    tab.AddHandler(Selector.UnselectedEvent, new RoutedEventHandler(ParentTab_Unselected), true);
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            //Save which time histories were displayed so they will be displayed next time.
            StringBuilder builder = new StringBuilder();

            foreach (Object obj in pnlTHEditList.Children)
            {
                // Every child must be a RadExpander whose Content is an ItemsControl of
                // TimeHistoryGraphDataType, or these casts throw.
                RadExpander expander = (RadExpander)obj;
                foreach (TimeHistoryGraphDataType graphType in ((ItemsControl)expander.Content).Items)
                {
                    if (graphType.ShowTimeHistory)
                    {
                        builder.Append(graphType.DataType);
                        // Each shown type adds a trailing comma, so types A and B give "A,B,", and
                        // none gives an empty string.
                        builder.Append(',');
                    }
                }
            }

            formState.State["TimeHistoryTypes"] = builder.ToString();

            var family = measurement.GetInstrumentFamily(core.AllInstrumentsDict);
            // The key includes the instrument family, so each family keeps its own summary view.
            formState.State[$"SummaryView-{family}"] = CurrentSummary.Name;
            formState.State["ShowHighestHighlighting"] = showHighestHighlighting.ToString();
            formState.State["ShowToneHighlighting"] = showToneHighlighting.ToString();

            formState.Save();
        }

        #endregion Form, Tab, and Ribbon Events
    }
}
