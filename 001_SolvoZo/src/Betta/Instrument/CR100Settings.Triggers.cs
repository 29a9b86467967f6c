/*
 * Fills the settings dialog's trigger list from the settings chunks, lets the user edit or remove
 * a trigger, and writes the settings to the instrument. LoadTriggers builds rows in lstTriggers
 * from the shared settings. EditItem and DeleteItem change those settings through TemplateManager,
 * then call LoadTriggers again so the rows match. SaveToInstrument stops any running measurement
 * and calls Save. It then sends settingsData to the device as hex and backs it up. Finally it
 * formats, restarts or enables the GPS module, depending on the flags.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.GUILibrary.Helper;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SolvoZo.Betta.Instrument
{
    public partial class CR100Settings : InstrumentSettings
    {
        private void LoadTriggers(SettingsStream settings)
        {
            // Clearing first lets edits and deletions call this again without duplicating rows.
            lstTriggers.Items.Clear();
            // The presence of "et1" picks the chunk layout. With it, every key starting with "et"
            // is read as an ETAChunk. Without it, only the keys at1 to at5 are read, as ATAChunk.
            if (settings.Chunks.ContainsKey("et1"))
            {
                foreach (KeyValuePair<string, object> chunk in settings.Chunks)
                {
                    if (chunk.Key.StartsWith("et"))
                    {
                        ETAChunk eTAChunk = (ETAChunk)chunk.Value;
                        // Only chunks marked in use produce a row.
                        if (eTAChunk.IsInUse)
                        {
                            TriggerListItem triggerListItem = new TriggerListItem();
                            triggerListItem.Id = chunk.Key;
                            triggerListItem.Name = eTAChunk.Name;
                            triggerListItem.Enabled = eTAChunk.Enabled;
                            triggerListItem.EditCommand = new RelayCommand(EditItem);
                            // Removal can run only while more than one row exists, so the command
                            // cannot empty the list; DeleteItem repeats the same check.
                            triggerListItem.RemoveCommand = new RelayCommand(DeleteItem, (object x) => lstTriggers.Items.Count > 1);
                            lstTriggers.Items.Add(triggerListItem);
                        }
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<string, object> chunk2 in settings.Chunks)
                {
                    if (!(chunk2.Key == "at1") && !(chunk2.Key == "at2") && !(chunk2.Key == "at3") && !(chunk2.Key == "at4") && !(chunk2.Key == "at5"))
                    {
                        continue;
                    }
                    ATAChunk aTAChunk = (ATAChunk)chunk2.Value;
                    // An at chunk with no trigger rules gets no row.
                    if (aTAChunk.bTriggerRulesNb > 0)
                    {
                        TriggerListItem triggerListItem2 = new TriggerListItem();
                        triggerListItem2.Id = chunk2.Key;
                        triggerListItem2.Name = aTAChunk.cName;
                        triggerListItem2.Enabled = aTAChunk.Active;
                        // Rows from the at layout get an edit command whose condition is always
                        // false, so only et rows can be edited.
                        triggerListItem2.EditCommand = new RelayCommand(EditItem, (object x) => false);
                        triggerListItem2.RemoveCommand = new RelayCommand(DeleteItem, (object x) => lstTriggers.Items.Count > 1);
                        lstTriggers.Items.Add(triggerListItem2);
                    }
                }
            }
            lstTriggers.Items.Refresh();
        }

        private void EditItem(object obj)
        {
            try
            {
                if (obj is TriggerListItem)
                {
                    TriggerListItem triggerListItem = (TriggerListItem)obj;
                    List<TriggerTemplate> list = new List<TriggerTemplate>();
                    // Templates are read fresh from the settings on each edit, and this same list
                    // is what gets saved back after the dialog.
                    TemplateManager.LoadFromSettings(settings, list);
                    TriggerTemplate triggerTemplate = new TriggerTemplate();
                    foreach (TriggerTemplate item in list)
                    {
                        // The loop does not stop at a match, so if several templates share the
                        // row's Id, the last one is edited.
                        if (item.Id == triggerListItem.Id)
                        {
                            triggerTemplate = item;
                        }
                    }
                    // The flag is set only when the dialog is confirmed, so the list is saved
                    // and reloaded only then.
                    bool flag = false;
                    // Dose templates open their own editor; every other type uses the general
                    // template editor.
                    if (triggerTemplate.Type == TemplateType.Dose)
                    {
                        DoseTriggerTemplateEditor doseTriggerTemplateEditor = new DoseTriggerTemplateEditor(triggerTemplate);
                        bool? flag2 = doseTriggerTemplateEditor.ShowDialog();
                        if (flag2.HasValue && flag2.Value)
                        {
                            flag = true;
                        }
                    }
                    else
                    {
                        TriggerTemplateEditor triggerTemplateEditor = new TriggerTemplateEditor(triggerTemplate);
                        bool? flag3 = triggerTemplateEditor.ShowDialog();
                        if (flag3.HasValue && flag3.Value)
                        {
                            flag = true;
                        }
                    }
                    if (flag)
                    {
                        TemplateManager.SaveToSettings(settings, list);
                        LoadTriggers(settings);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void DeleteItem(object obj)
        {
            if (lstTriggers.Items.Count <= 1)
            {
                return;
            }
            if (obj is TriggerListItem)
            {
                // The partition index is the single character after the two-letter prefix, so
                // "et3" or "at3" gives 3.
                int partitionIndex = int.Parse(((TriggerListItem)obj).Id.Substring(2, 1));
                TemplateManager.RemoveTrigger(settings, partitionIndex);
                // Reloading after the removal rebuilds the rows and their Ids from the changed
                // settings.
                LoadTriggers(settings);
            }
        }

        private async void SaveToInstrument()
        {
            // With no settings loaded there is nothing to send, so the window is only closed.
            if (settings == null)
            {
                if (base.ParentWindow != null)
                {
                    base.ParentWindow.Close();
                }
                return;
            }
            try
            {
                base.Cursor = Cursors.Wait;
                // Stopping the measurement runs off the UI thread and is followed by a one-second
                // pause before the settings are written. Unsupported-operation and communication
                // errors here are ignored, so the save still goes ahead.
                await Task.Run(delegate
                {
                    try
                    {
                        if (instrument.IsRecordingData)
                        {
                            instrument.StopMeasurement();
                            Thread.Sleep(1000);
                        }
                    }
                    catch (NotSupportedException)
                    {
                    }
                    catch (CommunicationException)
                    {
                    }
                });
                bool copyPartitionToFactory;
                // Save returns whether a restart is needed and sets copyPartitionToFactory, which
                // is used only on the format path below.
                bool needsRestart = Save(out copyPartitionToFactory);
                await Task.Run(delegate
                {
                    // The settings bytes go to the device as a hex string under the "setting" key,
                    // on a background thread.
                    instrument.SetSettings("setting", Converter.BytesToHex(settingsData));
                });
                core.CloudBackupSettings(instrument.SerialNumber, settingsData);
                // Only one follow-up runs. A pending format takes precedence over a restart, and
                // the GPS module command is sent only when neither is needed.
                if (formatRequired)
                {
                    if (copyPartitionToFactory)
                    {
                        instrument.CustomCommand("CopyPartitionToFactory");
                    }
                    DoResizeFormat();
                    // Clearing the flag keeps a later save from formatting again.
                    formatRequired = false;
                }
                else if (needsRestart)
                {
                    instrument.Restart();
                }
                else if (needsGpsAssist)
                {
                    instrument.CustomCommand("UbloxModuleEnabled");
                }
            }
            catch (Exception)
            {
                // Any failure is reported and closes the window, but the cursor is still reset
                // afterwards.
                System.Windows.MessageBox.Show(Squid.Languages.Language.ErrorSavingSettings, Goldfish.Languages.Language.NoiseTools, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                if (base.ParentWindow != null)
                {
                    base.ParentWindow.Close();
                }
            }
            base.Cursor = Cursors.Arrow;
        }
    }
}
