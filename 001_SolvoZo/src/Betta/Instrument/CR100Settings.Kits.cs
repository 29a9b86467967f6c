/*
 * Handles events on the instrument settings page: restoring settings from a cloud backup,
 * switching between direct and cloud connection modes, applying preset kits of battery type and
 * serial modules, and starting a firmware update. The utility helpers choose between the Nova and
 * the standard settings stream by the runtime type of the instrument. Restoring runs from the
 * dialog's file and time through a settings stream into RestoreAndSave. The settingsData buffer is
 * then sent to the instrument hex-encoded, and the instrument is either restarted or read back.
 */
using SolvoZo.Betta.GFData;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Interaction logic for CR100Settings.xaml
    /// </summary>
    public partial class CR100Settings : InstrumentSettings
    {
        private async void mnuRestoreCloud_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CloudRestoreDialog(core, instrument.SerialNumber);
            var rc = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true goes on; a cancelled or
            // closed dialog does nothing.
            if (rc != null && (bool)rc)
            {
                Cursor = Cursors.Wait;
                try
                {
                    bool reboot;
                    // The using block disposes the stream before the settings are pushed, so the
                    // file is closed by the time it is deleted below.
                    using (var nss = CreateSettingsStream(dialog.GetFile(), FileAccess.Read))
                        reboot = RestoreAndSave(nss, dialog.GetTime());
                    // Sends the settingsData buffer, hex-encoded, under the "setting" key before
                    // the restart or reload, so both act on the restored values.
                    instrument.SetSettings("setting", settingsData.BytesToHex());

                    // The flag returned by RestoreAndSave chooses between restarting the
                    // instrument and re-reading its settings into the page.
                    if (reboot)
                        instrument.Restart();
                    else
                        await LoadFromInstrument();
                    // Deletes the file the dialog supplied; any failure here is ignored so it
                    // cannot reach the outer catch and close the window.
                    try { File.Delete(dialog.GetFile()); } catch (Exception) { }
                }
                catch (Exception)
                {
                    // Any failure in the restore, push or reload closes the hosting window, if
                    // there is one, without reporting the exception.
                    if (ParentWindow != null)
                        ParentWindow.Close();
                }
                // This runs on both paths, because the catch swallows the exception.
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Shared by several numeric controls through sender, which must be a RadNumericUpDown; the
        /// spin buttons are visible only while the control has focus.
        /// </summary>
        private void num1_LostFocus(object sender, RoutedEventArgs e)
        {
            ((RadNumericUpDown)sender).ShowButtons = false;
        }

        private void num1_GotFocus(object sender, RoutedEventArgs e)
        {
            ((RadNumericUpDown)sender).ShowButtons = true;
        }

        private void grdCustmLn2_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            // Cancelling stops the grid from inserting its own new row, so rows cannot be added
            // through the grid.
            e.Cancel = true;
        }

        private void radDirect_Checked(object sender, RoutedEventArgs e)
        {
            grdSmsNumbers.Visibility = Visibility.Visible;
            grdFirewall.Visibility = Visibility.Visible;
            // Direct mode shows the SMS and firewall sections and fills in a default APN only when
            // the box is empty.
            if (string.IsNullOrEmpty(txtAPN.Text))
                txtAPN.Text = "internet";
            // The host is replaced only when it is empty or still holds the cloud default, so a
            // custom host typed by the user is kept.
            if (string.IsNullOrEmpty(txtDynamicServer.Text) || txtDynamicServer.Text == "ics.cloud.example")
                txtDynamicServer.Text = "dynamic.cloud.example";
        }

        private void radCloud_Checked(object sender, RoutedEventArgs e)
        {
            grdSmsNumbers.Visibility = Visibility.Collapsed;
            grdFirewall.Visibility = Visibility.Collapsed;
            if (string.IsNullOrEmpty(txtAPN.Text))
                txtAPN.Text = "internet";
            // Mirror of the direct-mode rule: the host is swapped only when it is empty or still
            // holds the direct default.
            if (string.IsNullOrEmpty(txtDynamicServer.Text) || txtDynamicServer.Text == "dynamic.cloud.example")
                txtDynamicServer.Text = "ics.cloud.example";
        }

        private void bulletLinkControl1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the link in the system's default handler; a failure to launch is ignored.
                Process.Start("https://cloud.example");
            }
            catch (Exception)
            {
            }
        }

        private void btnKit_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu below it on a normal click, so the kit presets
            // appear without a right click.
            btnKit.ContextMenu.Placement = PlacementMode.Bottom;
            btnKit.ContextMenu.PlacementTarget = btnKit;
            btnKit.ContextMenu.IsOpen = true;
        }

        private void mnuKitNone_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_NIMH_DEFAULT;
            // Index 0 selects the first entry in each port list.
            cmbCom0.SelectedIndex = 0;
            cmbCom1.SelectedIndex = 0;
        }

        private void mnuKitNoMod_NiMH_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_NIMH_DEFAULT;
            cmbCom0.SelectedIndex = 0;
            cmbCom1.SelectedIndex = 0;
        }

        private void mnuKitNoMod_LiPo_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_LIPO;
            cmbCom0.SelectedIndex = 0;
            cmbCom1.SelectedIndex = 0;
        }

        private void mnuKitNoMod_Lead_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_LEAD;
            cmbCom0.SelectedIndex = 0;
            cmbCom1.SelectedIndex = 0;
        }

        private void mnuKitMod_NiMH_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_NIMH_DEFAULT;
            // Ports are matched by module value rather than by index. Cloud mode is chosen when it
            // is enabled, otherwise direct mode.
            SelectComPorts(SerialModule.Cellular, SerialModule.Logger3G);
            if (radCloud.IsEnabled)
                radCloud.IsChecked = true;
            else
                radDirect.IsChecked = true;
        }

        private void mnuKitMod_LiPo_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_LIPO;
            SelectComPorts(SerialModule.OOIc, SerialModule.Logger3G);
            // Unlike the NiMH kit, this sets cloud mode without checking radCloud.IsEnabled.
            radCloud.IsChecked = true;
            
        }

        private void mnuKitMod_Lead_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_LEAD;
            SelectComPorts(SerialModule.OOIc, SerialModule.Logger3G);
            radCloud.IsChecked = true;
        }

        private void btnInternalLithium_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_LEAD;
            btnInternalAlkaline.IsEnabled = true;
            // Each of the two internal battery buttons disables itself and enables the other when
            // clicked.
            btnInternalLithium.IsEnabled = false;
        }

        // UpdateFirmware
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The hosting window is closed before the update is invoked.
            this.ParentWindow.Close();
            instrument.InvokeFirmwareUpdate();
        }


        private void btnInternalAlkaline_Click(object sender, RoutedEventArgs e)
        {
            cmbBatteryType.SelectedItem = BATTERY_NIMH_DEFAULT;
            btnInternalAlkaline.IsEnabled = false;
            btnInternalLithium.IsEnabled = true;
        }

        #region - Utilities -

        private SettingsStream CreateSettingsStream(MemoryStream ms)
        {
            // Nova instruments get NovaSettingsStream and every other instrument gets the base
            // SettingsStream; the other helpers below use the same rule.
            if (instrument is Nova)
                return new NovaSettingsStream(ms);
            else
                return new SettingsStream(ms);
        }

        private SettingsStream CreateSettingsStream(string fn, FileAccess a)
        {
            if (instrument is Nova)
                return new NovaSettingsStream(fn, a);
            else
                return new SettingsStream(fn, a);
        }

        private uint CommandResponse(string fn, uint i)
        {
            if (instrument is Nova)
                return NovaSettingsStream.CommandResponse(fn, i);
            else
                return SettingsStream.CommandResponse(fn, i);
        }

        private ResourceState CommandResponse(string fn, CmdInstruction i)
        {
            if (instrument is Nova)
                return NovaSettingsStream.CommandResponse(fn, i);
            else
                return SettingsStream.CommandResponse(fn, i);
        }

        private void Command(string fn, uint i)
        {
            if (instrument is Nova)
                NovaSettingsStream.Command(fn, i);
            else
                SettingsStream.Command(fn, i);
        }

        private void Command(string fn, CmdInstruction i)
        {
            if (instrument is Nova)
                NovaSettingsStream.Command(fn, i);
            else
                SettingsStream.Command(fn, i);
        }

        private void SelectComPorts(SerialModule com0, SerialModule com1)
        {
            // Every item in ItemsSource is cast to ComPortValue. If no item matches, the selection
            // stays as it was; if several match, the last one is selected.
            foreach (EnumHelper.ComPortValue p in cmbCom0.ItemsSource)
            {
                if (p.Value == com0)
                {
                    cmbCom0.SelectedItem = p;
                }
            }

            foreach (EnumHelper.ComPortValue p in cmbCom1.ItemsSource)
            {
                if (p.Value == com1)
                {
                    cmbCom1.SelectedItem = p;
                }
            }

        }


        #endregion
    }
}
