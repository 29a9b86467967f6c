/*
 * Settings panel that reads an instrument's settings block into a writable in-memory stream and
 * shows it for editing. On load it fetches the settings, then uses the reported firmware version
 * to show or hide the update button, hide formatting, and drop the two-minute timer option, before
 * reading the clock. Reloading rebuilds the settings stream and rebinds the custom grids. A
 * disconnect or a failed settings read closes the parent window, and unloading disposes the stream
 * and unsubscribes from the disconnect event.
 */
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Update;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Interaction logic for CR100Settings.xaml
    /// </summary>
    public partial class CR100Settings : InstrumentSettings
    {
        private void instrument_Disconnected(object sender, EventArgs e)
        {
            // Invoke runs the close on this control's dispatcher thread, whatever thread raises
            // the event.
            Dispatcher.Invoke(() => { if (ParentWindow != null) ParentWindow.Close(); });
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadFromInstrument();
            if (firmwareVersion != null)
            {
                // Nova instruments are checked against the "Nova" update line and all others
                // against "Optimus".
                if (instrument is Nova && FirmwareUpdater.UpdatesAvailable("Nova", firmwareVersion))
                    btnUpdate.Visibility = Visibility.Visible;
                else if (!(instrument is Nova) && FirmwareUpdater.UpdatesAvailable("Optimus", firmwareVersion))
                    btnUpdate.Visibility = Visibility.Visible;
                else
                    btnUpdate.Visibility = Visibility.Collapsed;

                // For example, version 1.0.500 hides Format, and 2.0.771 also loses the two-minute
                // timer entry.
                if (firmwareVersion < new Version(1, 0, 501))
                    btnFormat.Visibility = Visibility.Collapsed;
                if (firmwareVersion < new Version(2, 0, 772))
                    cmbTimer.Items.Remove(string.Format(Goldfish.Languages.Language.XMinutes, "2"));
            }
            // Format stays disabled for any connection other than "USB-MSD", whatever the firmware
            // allows.
            if (instrument.ConnectionTypeName != "USB-MSD")
                btnFormat.IsEnabled = false;
            await GetClock();
            Update();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.InvokeClosed();            
            if (ParentWindow != null) ParentWindow.Close();
        }

        private void InstrumentSettings_Unloaded(object sender, RoutedEventArgs e)
        {
            // Teardown errors are swallowed so unloading never throws.
            try
            {
                if (settings != null)
                    settings.Dispose();
                lstTriggers.Items.Clear();
                instrument.Disconnected -= instrument_Disconnected;
            }
            catch (Exception) { }
        }

        private void saveInstrument_Click(object sender, RoutedEventArgs e)
        {
            SaveToInstrument();
        }

        private async void loadInstrument_Click(object sender, RoutedEventArgs e)
        {
            customLnList1.Clear();
            customLnList2.Clear();

            // The grids are detached while the lists are cleared and refilled, then rebound to the
            // new contents.
            grdCustmLn1.ItemsSource = null;
            grdCustmLn2.ItemsSource = null;

            await LoadFromInstrument();

            grdCustmLn1.ItemsSource = customLnList1;
            grdCustmLn2.ItemsSource = customLnList2;

            AllowUIToUpdate();
        }

        private void AllowUIToUpdate()
        {
            // Pushes a nested frame that ends once a Render-priority callback runs, so pending
            // work at Render priority and above is processed first.
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Render, new DispatcherOperationCallback(delegate (object parameter)
            {
                frame.Continue = false;
                return null;
            }), null);
            Dispatcher.PushFrame(frame);
        }

        private async Task LoadFromInstrument()
        {
            // The previous stream is disposed before it is replaced.
            if (settings != null)
                settings.Dispose();
            this.Cursor = Cursors.Wait;
            try
            {
                // The device read runs on the thread pool, keeping the UI responsive.
                settingsData = await Task.Run(() => Converter.HexToBytes(instrument.GetSettings("setting")));
                settings = CreateSettingsStream(new MemoryStream(settingsData, true));
                Load(settings, false);
            }
            catch (Exception)
            {
                // On failure the window closes, but the cursor and flags below are still reset.
                if (ParentWindow != null) ParentWindow.Close();
            }
            this.Cursor = Cursors.Arrow;
            formatRequired = false;
            btnConfirmPartition.IsEnabled = false;
        }
    }
}
