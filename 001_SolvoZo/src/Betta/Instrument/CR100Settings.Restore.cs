/*
 * Lets the user copy chosen groups of settings from one settings stream (a backup or another
 * instrument's settings) into this instrument's settings, and keeps the two custom Ln grids free
 * of invalid rows. RestoreAndSave builds a tree of setting groups, adding a group only when this
 * instrument, the source's capability flags and ChunkExists all allow it. After the user confirms,
 * it copies each checked group's chunks or fields into this.settings and then flushes that stream.
 * The grid handlers run a cleanup pass after each cell edit: it removes rows with one of seven
 * fixed values and rows repeated further down, and turns off row insertion once seven rows remain.
 * The delete buttons turn insertion back on.
 */
using SolvoZo.Betta.GFData;
using SolvoZo.GUILibrary;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;

namespace SolvoZo.Betta.Instrument
{
    public partial class CR100Settings : InstrumentSettings
    {
        /// <summary>
        /// Copies user-selected setting groups from source into this.settings. The tree only offers
        /// groups whose chunks exist with the right type in both streams, and the copy branches
        /// below depend on that check. backupTime only shapes the prompt text. When it is null, the
        /// prompt uses the source's clk chunk time instead.
        /// </summary>
        private bool RestoreAndSave(SettingsStream source, DateTime? backupTime)
        {
            SettingsStream destination = this.settings;
            bool result = false;
            // The prompt is the fixed include text plus one line. That line is either a
            // restore-from-backup line with a date or a transfer line naming the source serial.
            string message = SquidLanguage.ChooseSettingsInclude;
            bool isSameInstrument = false;
            // A matching serial counts as restoring the same instrument. In that case
            // isSameInstrument preselects every tree item and also offers the APN settings under
            // Modem.
            if (source.Instrument.serial == destination.Instrument.serial)
            {
                DateTime dateTime = (backupTime ?? ((ClkAChunk)source.Chunks["clk"]).CurrentTime);
                message = message + "\n" + string.Format(SquidLanguage.RestoreFromBackup, dateTime.ToShortDateString());
                isSameInstrument = true;
            }
            else
            {
                message = message + "\n" + string.Format(SquidLanguage.TransferFromInstrument, source.Instrument.serial);
            }
            CapAChunk capabilities = (CapAChunk)source.Chunks["cap"];
            TreeDialog treeDialog = new TreeDialog(message, GoldfishLanguage.NoiseTools);
            // The Audio node is created lazily, so it only shows up if at least one child is
            // added. For example, on a Trojan Lite without tgr or et1 chunks there is no Audio
            // node at all.
            if (this.hasAudio && capabilities.basic.HasFlag(CapBasicModes.Audio) && this.ChunkExists(source, destination, "usr", typeof(UsrEChunk)))
            {
                RadTreeViewItem nodeAudio = null;
                if (!this.isTrojanLite)
                {
                    if (nodeAudio == null)
                    {
                        nodeAudio = treeDialog.AddItem(GoldfishLanguage.Audio);
                    }
                    treeDialog.AddItem(nodeAudio, GoldfishLanguage.AudioSettings);
                }
                // Triggers need both the tgr chunk and the first event chunk et1 in both streams.
                // The copy step later also walks the remaining event chunks.
                if (this.ChunkExists(source, destination, "tgr", typeof(TgRAChunk)) && this.ChunkExists(source, destination, "et1", typeof(ETAChunk)))
                {
                    if (nodeAudio == null)
                    {
                        nodeAudio = treeDialog.AddItem(GoldfishLanguage.Audio);
                    }
                    treeDialog.AddItem(nodeAudio, GoldfishLanguage.AudioTriggers);
                }
            }
            // Any matching io chunk adds Communications with Serial Port Modes. Modem settings are
            // then nested under the same node.
            if (this.ChunkExists(source, destination, "io", typeof(IOEChunk)))
            {
                RadTreeViewItem nodeCommunications = treeDialog.AddItem(GoldfishLanguage.Communications);
                treeDialog.AddItem(nodeCommunications, GoldfishLanguage.SerialPortModes);
                IOEChunk sourceIo = (IOEChunk)source.Chunks["io"];
                IOEChunk destinationIo = (IOEChunk)destination.Chunks["io"];
                // Modem settings are offered only when both the source and the destination have a
                // modem-type module (Modem, CirrusSMS, CDMA or LTE) on sComs1. For example, a
                // source on LTE and a destination on CDMA qualifies, but a destination with any
                // other module does not.
                if (this.hasModem && capabilities.advanced.HasFlag(CapAdvancedModes.Modem) && this.ChunkExists(source, destination, "mod", typeof(ModBChunk)) && (sourceIo.sComs1 == SerialModule.Modem || sourceIo.sComs1 == SerialModule.CirrusSMS || sourceIo.sComs1 == SerialModule.CDMA || sourceIo.sComs1 == SerialModule.LTE) && (destinationIo.sComs1 == SerialModule.Modem || destinationIo.sComs1 == SerialModule.CirrusSMS || destinationIo.sComs1 == SerialModule.CDMA || destinationIo.sComs1 == SerialModule.LTE))
                {
                    RadTreeViewItem nodeModem = treeDialog.AddItem(nodeCommunications, SquidLanguage.ModemSettings);
                    treeDialog.AddItem(nodeModem, GoldfishLanguage.SMSAlertNumbers);
                    // APN and firewall values are only offered when restoring onto the same
                    // instrument.
                    if (isSameInstrument)
                    {
                        treeDialog.AddItem(nodeModem, SquidLanguage.APNSettings);
                    }
                }
            }
            // Storage, tone detection and Ln settings share one Measurement and Storage node.
            // Whichever of the three blocks applies first creates it.
            RadTreeViewItem nodeMeasAndStorage = null;
            if (this.hasStorage && capabilities.basic.HasFlag(CapBasicModes.LoggerMode) && this.ChunkExists(source, destination, "rec", typeof(RecBChunk)) && this.ChunkExists(source, destination, "tmr", typeof(TmrCChunk)) && !this.isTrojanLite)
            {
                if (nodeMeasAndStorage == null)
                {
                    nodeMeasAndStorage = treeDialog.AddItem(SquidLanguage.MeasurementAndStorage);
                }
                treeDialog.AddItem(nodeMeasAndStorage, GoldfishLanguage.StorageSettings);
            }
            if (this.hasToneDetection && capabilities.octave.HasFlag(CapOctaveModes.Tones) && this.ChunkExists(source, destination, "ton", typeof(TonAChunk)))
            {
                if (nodeMeasAndStorage == null)
                {
                    nodeMeasAndStorage = treeDialog.AddItem(SquidLanguage.MeasurementAndStorage);
                }
                treeDialog.AddItem(nodeMeasAndStorage, GoldfishLanguage.ToneDetection);
            }
            // The Ln chunk key is "ln " with a trailing space. It must match exactly here and in
            // the copy branch.
            if (this.hasLns && capabilities.advanced.HasFlag(CapAdvancedModes.Statistics) && this.ChunkExists(source, destination, "ln ", typeof(LnAChunk)))
            {
                if (nodeMeasAndStorage == null)
                {
                    nodeMeasAndStorage = treeDialog.AddItem(SquidLanguage.MeasurementAndStorage);
                }
                treeDialog.AddItem(nodeMeasAndStorage, GoldfishLanguage.LnSettings);
            }
            // A matching gui chunk always adds the same four Interface children. Each of them
            // copies only selected fields of the gui chunk.
            if (this.ChunkExists(source, destination, "gui", typeof(GuiFChunk)))
            {
                RadTreeViewItem nodeInterface = treeDialog.AddItem(GoldfishLanguage.Interface);
                treeDialog.AddItem(nodeInterface, GoldfishLanguage.ActionLevels);
                treeDialog.AddItem(nodeInterface, GoldfishLanguage.DateAndTimeFormat);
                treeDialog.AddItem(nodeInterface, GoldfishLanguage.Language_);
                treeDialog.AddItem(nodeInterface, GoldfishLanguage.Screen);
            }
            // The Integrators node is added if any of iti, iua or iub matches. Each child is then
            // added only for its own chunk, and both user integrators are checked as IntUserA.
            if (this.hasIntegrating && capabilities.basic.HasFlag(CapBasicModes.TimeIntegration) && (this.ChunkExists(source, destination, "iti", typeof(ItIAChunk)) || this.ChunkExists(source, destination, "iua", typeof(IntUserA)) || this.ChunkExists(source, destination, "iub", typeof(IntUserA))))
            {
                RadTreeViewItem nodeIntegrators = treeDialog.AddItem(GoldfishLanguage.Integrators);
                if (this.ChunkExists(source, destination, "iti", typeof(ItIAChunk)))
                {
                    treeDialog.AddItem(nodeIntegrators, GoldfishLanguage.QuickSettings);
                }
                if (this.ChunkExists(source, destination, "iua", typeof(IntUserA)))
                {
                    treeDialog.AddItem(nodeIntegrators, GoldfishLanguage.UserIntegratorA);
                }
                if (this.ChunkExists(source, destination, "iub", typeof(IntUserA)))
                {
                    treeDialog.AddItem(nodeIntegrators, GoldfishLanguage.UserIntegratorB);
                }
            }
            // Noise nuisance uses the capitalised "Usr" key, which is separate from the lowercase
            // "usr" audio chunk checked above.
            if (this.isNoiseNuisance && capabilities.specialInstruments.HasFlag(CapSpecialInstruments.NoiseNuisance) && this.ChunkExists(source, destination, "Usr", typeof(UsrEChunk)) && !this.isTrojanLite)
            {
                RadTreeViewItem nodeNoiseNuisance = treeDialog.AddItem(GoldfishLanguage.NoiseNuisance);
                treeDialog.AddItem(nodeNoiseNuisance, GoldfishLanguage.Audio);
                treeDialog.AddItem(nodeNoiseNuisance, GoldfishLanguage.Timer);
            }
            // When restoring the same instrument, every group is checked by default. When
            // transferring from another instrument, the user must opt in to each group.
            if (isSameInstrument)
            {
                treeDialog.CheckAll();
            }
            // ShowDialog returns a nullable bool, so only an explicit true leads to copying.
            // Cancel or close leaves the chunks untouched.
            bool? dialogResult = treeDialog.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                // Checked items are the localized label strings, so each branch dispatches by
                // comparing with the same language string used when the item was added.
                foreach (string checkedItem in treeDialog.CheckedItems)
                {
                    // Whole-chunk groups replace the destination entry with the source's chunk
                    // object under the same key.
                    if (checkedItem == GoldfishLanguage.AudioSettings)
                    {
                        destination.Chunks["usr"] = source.Chunks["usr"];
                    }
                    else if (checkedItem == GoldfishLanguage.Audio)
                    {
                        destination.Chunks["Usr"] = source.Chunks["Usr"];
                    }
                    else if (checkedItem == GoldfishLanguage.Timer)
                    {
                        destination.Chunks["Tmr"] = source.Chunks["Tmr"];
                    }
                    else if (checkedItem == GoldfishLanguage.AudioTriggers)
                    {
                        // Event chunk keys use a hex suffix: i = 1 gives "et1", 10 gives "eta" and
                        // 12 gives "etc". Any exception on a key is swallowed, so event chunks
                        // that cannot be copied are skipped and the loop goes on.
                        destination.Chunks["tgr"] = source.Chunks["tgr"];
                        for (int i = 1; i <= 12; i++)
                        {
                            try
                            {
                                destination.Chunks["et" + i.ToString("x")] = source.Chunks["et" + i.ToString("x")];
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    else if (checkedItem == GoldfishLanguage.SerialPortModes)
                    {
                        // Only sComs0 and sComs4 are taken from the source. sComs1, which decides
                        // the modem offer above, keeps the destination's value.
                        IOEChunk sourceIo = (IOEChunk)source.Chunks["io"];
                        IOEChunk destinationIo = (IOEChunk)destination.Chunks["io"];
                        destinationIo.sComs0 = sourceIo.sComs0;
                        destinationIo.sComs4 = sourceIo.sComs4;
                        // The modified io chunk is written back under its key.
                        destination.Chunks["io"] = destinationIo;
                    }
                    else if (checkedItem == GoldfishLanguage.SMSAlertNumbers)
                    {
                        // This is a field-level merge: the server name and three phone numbers
                        // come from the source, while the APN and firewall fields stay as they
                        // were unless APN Settings is also checked.
                        ModBChunk sourceMod = (ModBChunk)source.Chunks["mod"];
                        ModBChunk destinationMod = (ModBChunk)destination.Chunks["mod"];
                        destinationMod.ServerName = sourceMod.ServerName;
                        destinationMod.PhoneNumber0 = sourceMod.PhoneNumber0;
                        destinationMod.PhoneNumber1 = sourceMod.PhoneNumber1;
                        destinationMod.PhoneNumber2 = sourceMod.PhoneNumber2;
                        destination.Chunks["mod"] = destinationMod;
                    }
                    else if (checkedItem == SquidLanguage.APNSettings)
                    {
                        // APN credentials and the firewall address and mask are merged into the
                        // destination's mod chunk. The rest of that chunk is kept.
                        ModBChunk sourceMod = (ModBChunk)source.Chunks["mod"];
                        ModBChunk destinationMod = (ModBChunk)destination.Chunks["mod"];
                        destinationMod.APN = sourceMod.APN;
                        destinationMod.APNUser = sourceMod.APNUser;
                        destinationMod.APNPassword = sourceMod.APNPassword;
                        destinationMod.FirewallIP = sourceMod.FirewallIP;
                        destinationMod.FirewallMask = sourceMod.FirewallMask;
                        destination.Chunks["mod"] = destinationMod;
                    }
                    else if (checkedItem == SquidLanguage.SSIDAndPassword)
                    {
                        // These two branches read the rem chunk from both streams without a
                        // ChunkExists check, so both streams must contain a RemBChunk under "rem".
                        RemBChunk sourceRem = (RemBChunk)source.Chunks["rem"];
                        RemBChunk destinationRem = (RemBChunk)destination.Chunks["rem"];
                        destinationRem.SSID = sourceRem.SSID;
                        destinationRem.Password = sourceRem.Password;
                        destination.Chunks["rem"] = destinationRem;
                    }
                    else if (checkedItem == SquidLanguage.IPAddress)
                    {
                        // IP address, port, netmask and gateway are copied as one group, separate
                        // from SSID and password.
                        RemBChunk sourceRem = (RemBChunk)source.Chunks["rem"];
                        RemBChunk destinationRem = (RemBChunk)destination.Chunks["rem"];
                        destinationRem.IPAddress = sourceRem.IPAddress;
                        destinationRem.Port = sourceRem.Port;
                        destinationRem.Netmask = sourceRem.Netmask;
                        destinationRem.Gateway = sourceRem.Gateway;
                        destination.Chunks["rem"] = destinationRem;
                    }
                    else if (checkedItem == GoldfishLanguage.StorageSettings)
                    {
                        // Storage settings move the tmr and rec chunks together, matching the tree
                        // condition that required both.
                        destination.Chunks["tmr"] = source.Chunks["tmr"];
                        destination.Chunks["rec"] = source.Chunks["rec"];
                    }
                    else if (checkedItem == GoldfishLanguage.ToneDetection)
                    {
                        destination.Chunks["ton"] = source.Chunks["ton"];
                    }
                    else if (checkedItem == GoldfishLanguage.LnSettings)
                    {
                        // "ln " is known to match from the tree condition. "ln2" is copied only
                        // when it also exists as LnAChunk in both streams, otherwise the
                        // destination keeps its own.
                        destination.Chunks["ln "] = source.Chunks["ln "];
                        if (this.ChunkExists(source, destination, "ln2", typeof(LnAChunk)))
                        {
                            destination.Chunks["ln2"] = source.Chunks["ln2"];
                        }
                    }
                    else if (checkedItem == GoldfishLanguage.ActionLevels)
                    {
                        // The destination gui chunk is cast to GuiAChunk so its fields can be set,
                        // and the source values are read through GuiFChunk.
                        GuiAChunk destinationGui = (GuiAChunk)((GuiFChunk)destination.Chunks["gui"]);
                        GuiFChunk sourceGui = (GuiFChunk)source.Chunks["gui"];
                        destinationGui.actionLevel1 = sourceGui.actionLevel1;
                        destinationGui.actionLevel2 = sourceGui.actionLevel2;
                    }
                    else if (checkedItem == GoldfishLanguage.DateAndTimeFormat)
                    {
                        GuiAChunk destinationGui = (GuiAChunk)((GuiFChunk)destination.Chunks["gui"]);
                        GuiFChunk sourceGui = (GuiFChunk)source.Chunks["gui"];
                        destinationGui.dateFormat = sourceGui.dateFormat;
                        destinationGui.timeFormat = sourceGui.timeFormat;
                    }
                    else if (checkedItem == GoldfishLanguage.Language_)
                    {
                        // Language is set through GuiFChunk on both sides, without the GuiAChunk
                        // cast the other interface branches use.
                        GuiFChunk destinationGui = (GuiFChunk)destination.Chunks["gui"];
                        GuiFChunk sourceGui = (GuiFChunk)source.Chunks["gui"];
                        destinationGui.language = sourceGui.language;
                    }
                    else if (checkedItem == GoldfishLanguage.Screen)
                    {
                        GuiAChunk destinationGui = (GuiAChunk)((GuiFChunk)destination.Chunks["gui"]);
                        GuiFChunk sourceGui = (GuiFChunk)source.Chunks["gui"];
                        destinationGui.fullBrightness = sourceGui.fullBrightness;
                        destinationGui.dimmedBrightness = sourceGui.dimmedBrightness;
                        // The dim and screen saver times are read after casting the source to
                        // GuiAChunk, while the brightness values are read through GuiFChunk.
                        destinationGui.screenDimTime = ((GuiAChunk)sourceGui).screenDimTime;
                        destinationGui.screenSaverTime = ((GuiAChunk)sourceGui).screenSaverTime;
                    }
                    else if (checkedItem == GoldfishLanguage.QuickSettings)
                    {
                        destination.Chunks["iti"] = source.Chunks["iti"];
                    }
                    else if (checkedItem == GoldfishLanguage.UserIntegratorA)
                    {
                        destination.Chunks["iua"] = source.Chunks["iua"];
                    }
                    else if (checkedItem == GoldfishLanguage.UserIntegratorB)
                    {
                        destination.Chunks["iub"] = source.Chunks["iub"];
                    }
                }
            }
            // Flush runs whether or not the dialog was confirmed, so this.settings is written in
            // both cases.
            destination.Flush();
            return result;
        }

        /// <summary>
        /// Returns true only when name is a key in both streams and both values are instances of
        /// type (subclasses count too). For example, "ln2" present in the source but missing in the
        /// destination gives false. Callers rely on this before casting chunks.
        /// </summary>
        private bool ChunkExists(SettingsStream source, SettingsStream destination, string name, Type type)
        {
            if (!source.Chunks.ContainsKey(name) || !destination.Chunks.ContainsKey(name) || !type.IsInstanceOfType(source.Chunks[name]))
            {
                return false;
            }
            return type.IsInstanceOfType(destination.Chunks[name]);
        }

        private void grdCustmLn1_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
        {
            // Rows added by the user start as CustomLn(1, 0). The cleanup pass after an edit
            // removes a row that still holds Value 1.
            e.NewObject = new CustomLn(1, 0);
        }

        private void grdCustmLn1_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {

            // The cleanup runs on a worker that sleeps 10 ms and then marshals back to the UI
            // thread, so it takes effect only after this handler has returned.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork5);
            bw.RunWorkerAsync();
        }

        private void grdCustmLn2_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
        {

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork25);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Cleanup for grdCustmLn1. A row is removed if its Value is one of 1, 5, 10, 50, 90, 95 or
        /// 99, or if the same Value appears in a later row. For example, values [20, 5, 20, 30]
        /// mark indexes 1 and 0, leaving [20, 30] with the later 20 kept.
        /// </summary>
        private void bw_DoWork5(object sender, DoWorkEventArgs e)
        {
            System.Threading.Thread.Sleep(10);

            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                // Indexes are added in ascending order, at most once each, which lets the removal
                // loop below work backwards safely.
                List<int> toRemove = new List<int>();
                for (int i = 0; i < grdCustmLn1.Items.Count; i++)
                {
                    var isNotStore = false;
                    var value = ((CustomLn)grdCustmLn1.Items[i]).Value;
                    if (value == 1)
                    {
                        toRemove.Add(i);
                        isNotStore = true;
                    }
                    else if (value ==5)
                    {
                        toRemove.Add(i);
                        isNotStore = true;
                    }
                    else if (value == 10)
                    {
                        toRemove.Add(i);
                        isNotStore = true;
                    }
                    else if (value == 50)
                    {
                        toRemove.Add(i);
                        isNotStore = true;
                    }
                    else if (value == 90)
                    {
                        toRemove.Add(i);
                        isNotStore = true;
                    }
                    else if (value == 95)
                    {
                        toRemove.Add(i);
                        isNotStore = true;
                    }
                    else if (value == 99)
                    {
                        toRemove.Add(i);
                        isNotStore = true;
                    }
                    // The duplicate scan only looks forward, so among equal values the last row
                    // survives.
                    if (!isNotStore)
                    {
                        for (var j = i + 1; j < grdCustmLn1.Items.Count; j++)
                        {
                            if (value == ((CustomLn)grdCustmLn1.Items[j]).Value)
                            {
                                toRemove.Add(i);
                                isNotStore = true;
                                break;
                            }
                        }
                    }
                }

                // Removing from the highest index down keeps the lower stored indexes pointing at
                // the same rows.
                for (int i = toRemove.Count - 1; i > -1; i--)
                {
                    grdCustmLn1.Items.RemoveAt(toRemove[i]);
                }

                // With seven or more rows left, the user can no longer insert rows. This pass
                // never turns insertion back on; only the delete button does.
                if (grdCustmLn1.Items.Count >= 7)
                {
                    this.grdCustmLn1.CanUserInsertRows = false;
                }
            }));
        }

        private void bw_DoWork25(object sender, DoWorkEventArgs e)
        {
            // Same delayed cleanup as bw_DoWork5, applied to grdCustmLn2 with the same seven fixed
            // values, forward duplicate scan and seven-row insert limit.
            System.Threading.Thread.Sleep(10);

            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
            {
                List<int> toRemove = new List<int>();
                for (int i = 0; i < grdCustmLn2.Items.Count; i++)
                {
                    var isUndefined = false;
                    var value = ((CustomLn)grdCustmLn2.Items[i]).Value;
                    if (value == 1)
                    {
                        toRemove.Add(i);
                        isUndefined = true;
                    }
                    else if (value == 5)
                    {
                        toRemove.Add(i);
                        isUndefined = true;
                    }
                    else if (value == 10)
                    {
                        toRemove.Add(i);
                        isUndefined = true;
                    }
                    else if (value == 50)
                    {
                        toRemove.Add(i);
                        isUndefined = true;
                    }
                    else if (value == 90)
                    {
                        toRemove.Add(i);
                        isUndefined = true;
                    }
                    else if (value == 95)
                    {
                        toRemove.Add(i);
                        isUndefined = true;
                    }
                    else if (value == 99)
                    {
                        toRemove.Add(i);
                        isUndefined = true;
                    }
                    if (!isUndefined)
                    {
                        for (var j = i + 1; j < grdCustmLn2.Items.Count; j++)
                        {
                            if (value == ((CustomLn)grdCustmLn2.Items[j]).Value)
                            {
                                toRemove.Add(i);
                                isUndefined = true;
                                break;
                            }
                        }
                    }
                }

                for (int i = toRemove.Count - 1; i > -1; i--)
                {
                    grdCustmLn2.Items.RemoveAt(toRemove[i]);
                }

                if (grdCustmLn2.Items.Count >= 7)
                {
                    this.grdCustmLn2.CanUserInsertRows = false;
                }
            }));
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The row's item is the button's DataContext. Any row still in edit mode in the
            // button's own grid is committed before the item is removed.
            Button button = (Button)sender;
            Object dataContext = button.DataContext;
            var dataGrid = button.ParentOfType<RadGridView>();
            if (dataGrid.RowInEditMode != null)
            {
                dataGrid.RowInEditMode.CommitEdit();
            }
            // Removing a row may bring the count back under seven, so insertion on grdCustmLn1 is
            // enabled again unconditionally.
            grdCustmLn1.CanUserInsertRows = true;
            grdCustmLn1.Items.Remove(dataContext);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            Object dataContext = button.DataContext;
            var dataGrid = button.ParentOfType<RadGridView>();
            if (dataGrid.RowInEditMode != null)
            {
                dataGrid.RowInEditMode.CommitEdit();
            }
            // Same as Button_Click, but insertion is restored and the item is removed on
            // grdCustmLn2.
            grdCustmLn2.CanUserInsertRows = true;
            grdCustmLn2.Items.Remove(dataContext);
        }
        private void grdCustmLn1_RowLoaded(object sender, RowLoadedEventArgs e)
        {

        }

        private void grdCustmLn1_SelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs e)
        {
            var grid = (RadGridView)sender;
            var selectedCells = grid.SelectedCells;

            foreach (var cell in selectedCells)
            {

            }
        }

        private void num1_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            // The up-down's current value becomes LnValue's DataContext, so bindings inside that
            // element follow this control.
            RadNumericUpDown rad = (RadNumericUpDown)sender;
            LnValue.DataContext = rad.Value;
        }

        private void num1_ValueChanged_1(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            // Same as num1_ValueChanged, but the value is pushed to LnValue2.
            RadNumericUpDown rad = (RadNumericUpDown)sender;
            LnValue2.DataContext = rad.Value;
        }
    }
}
