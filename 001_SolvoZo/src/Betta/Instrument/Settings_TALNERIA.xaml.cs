/*
 * Copies the values of the instrument settings window's controls into the loaded settings chunks,
 * then flushes them. Save handles one chunk key after another. For each key it casts the stored
 * chunk to its base type, uses `is` tests to write fields that only some derived chunk types
 * carry, and stores the chunk back under the same key. Combo box positions become fixed numbers
 * through if-chains and switches, most of which fall back to a default or leave the field alone
 * for an unknown position. The out flag and the needsGpsAssist field report follow-up work to the
 * caller. Parse errors in the integrator and timer text boxes are swallowed.
 */
using SolvoZo.Betta;
using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Instrument;
using Newtonsoft.Json;
using Telerik.Windows.Controls;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Languages;
using Telerik.Windows.Controls.GridView;
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Telerik.Windows.Data;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Interaction logic for Settings_TALNERIA.xaml
    /// </summary>
    public partial class CR100Settings : SolvoZo.Betta.Instrument.InstrumentSettings
    {
        #region SaveLogic
        /// <summary>
        /// Saves the settings of the particular instrument
        /// </summary>
        /// <param name="copyPartitionToFactory">Disregard normal behaviour and prompt for copy setting after format</param>
        /// <returns>If window restart is necessary</returns>
        private bool Save(out bool copyPartitionToFactory)
        {
            // This is the value Save returns. No branch below changes it, so the method always
            // returns false.
            bool windowRestart = false;
            // An out parameter must be assigned on every path. It starts false so that only the
            // format branch in the sys chunk block can raise it.
            copyPartitionToFactory = false;
            // Cleared on every save. Only the io chunk block sets it again, when the second serial
            // port is changed to the static GPS module during this save.
            needsGpsAssist = false;
            #region recorder config
            #region chunk 1000
            // Each block runs only when the settings hold that key, so chunks the instrument did
            // not report are never touched. The cast below throws if the stored chunk is not of
            // the expected family.
            if (settings.Chunks.ContainsKey("rec"))
            {
                RecAChunk config1000 = (RecAChunk)settings.Chunks["rec"];

                // The time-history rate is not read here. A helper that receives the chunk itself
                // applies the selected rate.
                GetSelectedTimeHistRate(config1000);

                if (config1000 is RecBChunk)
                {
                    RecBChunk rb = (RecBChunk)config1000;
                    // An empty box leaves BackEraseLength as it was. Otherwise the nullable value
                    // is cast to int, which drops any fraction.
                    if (numBackErase.Value != null)
                    {
                        rb.BackEraseLength = (int)numBackErase.Value;
                    }
                }

                // Stores the chunk back under its key. The same pattern ends every block below.
                settings.Chunks["rec"] = config1000;
            }
            #endregion
            #region chunk 1001
            if (settings.Chunks.ContainsKey("cal"))
            {
                CalAChunk config1001 = (CalAChunk)settings.Chunks["cal"];
                // An empty box keeps the previous expected calibration level.
                if (numCalLevel.Value != null)
                {
                    config1001.expectedCalLevel = (float)numCalLevel.Value;
                }
                settings.Chunks["cal"] = config1001;
            }
            #endregion
            #region chunk 1002
            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrAChunk config1002 = (UsrAChunk)settings.Chunks["usr"];
                // IsChecked is a nullable bool. Reading .Value here, and at every checkbox below,
                // requires the box to hold true or false rather than the indeterminate null.
                config1002.VoiceTagOn = chkVoiceTag.IsChecked.Value;
                if (config1002 is UsrBChunk)
                {
                    UsrBChunk config1002B = (UsrBChunk)config1002;
                    // The number of quality choices depends on firmware. Above 5.0, positions 0, 1
                    // and 2 map to Low, Med and High. At 5.0 or below there are only two
                    // positions, and position 1 maps to High rather than Med. Any other position
                    // leaves AudioQuality unchanged.
                    if (this.firmwareVersion > new Version(5, 0))
                    {
                        if (cmbAudioQuality.SelectedIndex == 0)
                        { config1002B.AudioQuality = AudioQuality.Low; }
                        else if (cmbAudioQuality.SelectedIndex == 1)
                        { config1002B.AudioQuality = AudioQuality.Med; }
                        else if (cmbAudioQuality.SelectedIndex == 2)
                        { config1002B.AudioQuality = AudioQuality.High; }
                    }
                    else
                    {
                        if (cmbAudioQuality.SelectedIndex == 0)
                        { config1002B.AudioQuality = AudioQuality.Low; }
                        else if (cmbAudioQuality.SelectedIndex == 1)
                        { config1002B.AudioQuality = AudioQuality.High; }
                    }
                }

                if (config1002 is UsrCChunk)
                {
                    UsrCChunk config1002C = (UsrCChunk)config1002;
                    // Positions 0 to 3 give 120, 300, 600 and 0, and 0 is the value the existing
                    // comment marks as infinite. Unlike the Usr chunk below, this list has no else
                    // branch, so an unknown position keeps the current length.
                    if (cmbMaxAudioOptimus.SelectedIndex == 0)
                    {
                        config1002C.maxAudioLength = 120;
                    }
                    else if (cmbMaxAudioOptimus.SelectedIndex == 1)
                    {
                        config1002C.maxAudioLength = 300;
                    }
                    else if (cmbMaxAudioOptimus.SelectedIndex == 2)
                    {
                        config1002C.maxAudioLength = 600;
                    }
                    //infinite
                    else if (cmbMaxAudioOptimus.SelectedIndex == 3)
                    {
                        config1002C.maxAudioLength = 0;
                    }
                }

                settings.Chunks["usr"] = config1002;
            }
            #endregion
            #region chunk 1003 Trigger config
            // "Usr" is a separate key from "usr" above and has its own combo box. Its length list
            // goes up to 14400. Here an unknown position falls back to 300 instead of keeping the
            // old value.
            if (settings.Chunks.ContainsKey("Usr"))
            {
                UsrAChunk config1003 = (UsrAChunk)settings.Chunks["Usr"];
                if (config1003 is UsrCChunk)
                {
                    UsrCChunk config1003C = (UsrCChunk)config1003;
                    if (cmbMaxAudioTrojan.SelectedIndex == 0)
                    {
                        config1003C.maxAudioLength = 120;
                    }
                    else if (cmbMaxAudioTrojan.SelectedIndex == 1)
                    {
                        config1003C.maxAudioLength = 300;
                    }
                    else if (cmbMaxAudioTrojan.SelectedIndex == 2)
                    {
                        config1003C.maxAudioLength = 600;
                    }
                    else if (cmbMaxAudioTrojan.SelectedIndex == 3)
                    {
                        config1003C.maxAudioLength = 1800;
                    }
                    else if (cmbMaxAudioTrojan.SelectedIndex == 4)
                    {
                        config1003C.maxAudioLength = 3600;
                    }
                    else if (cmbMaxAudioTrojan.SelectedIndex == 5)
                    {
                        config1003C.maxAudioLength = 7200;
                    }
                    else if (cmbMaxAudioTrojan.SelectedIndex == 6)
                    {
                        config1003C.maxAudioLength = 10800;
                    }
                    else if (cmbMaxAudioTrojan.SelectedIndex == 7)
                    {
                        config1003C.maxAudioLength = 14400;
                    }
                    else
                    {
                        //default
                        config1003C.maxAudioLength = 300;
                    }
                }

                if (config1003 is UsrDChunk)
                {
                    UsrDChunk config1003D = (UsrDChunk)config1003;
                    // Lite models offer only two pre-trigger choices: position 0 gives 0 and any
                    // other position gives 20. The full model offers 0, 5, 10, 20 and 30 at
                    // positions 0 to 4. An unknown position on the full model keeps the current
                    // size.
                    if (!isTrojanLite)
                    {
                        if (cmbPreTrigger.SelectedIndex == 0)
                        {
                            config1003D.preTriggerBufferSize = 0;
                        }
                        else if (cmbPreTrigger.SelectedIndex == 1)
                        {
                            config1003D.preTriggerBufferSize = 5;
                        }
                        else if (cmbPreTrigger.SelectedIndex == 2)
                        {
                            config1003D.preTriggerBufferSize = 10;
                        }
                        else if (cmbPreTrigger.SelectedIndex == 3)
                        {
                            config1003D.preTriggerBufferSize = 20;
                        }
                        else if (cmbPreTrigger.SelectedIndex == 4)
                        {
                            config1003D.preTriggerBufferSize = 30;
                        }
                    }
                    else
                    {
                        if (cmbPreTrigger.SelectedIndex == 0)
                        {
                            config1003D.preTriggerBufferSize = 0;
                        }
                        else
                        {
                            config1003D.preTriggerBufferSize = 20;
                        }
                    }
                }

                if (config1003 is UsrEChunk)
                {
                    UsrEChunk config1003E = (UsrEChunk)config1003;

                    // Post-trigger follows the same pattern with one more full-model choice:
                    // positions 0 to 5 give 0, 5, 10, 20, 30 and 60. On lite models anything but
                    // position 0 gives 20. For example, a lite model with position 3 selected
                    // stores 20, not the full model's 20 from its own list by coincidence of
                    // position.
                    if (!isTrojanLite)
                    {
                        if (cmbPostTrigger.SelectedIndex == 0)
                        {
                            config1003E.postTriggerBufferSize = 0;
                        }
                        else if (cmbPostTrigger.SelectedIndex == 1)
                        {
                            config1003E.postTriggerBufferSize = 5;
                        }
                        else if (cmbPostTrigger.SelectedIndex == 2)
                        {
                            config1003E.postTriggerBufferSize = 10;
                        }
                        else if (cmbPostTrigger.SelectedIndex == 3)
                        {
                            config1003E.postTriggerBufferSize = 20;
                        }
                        else if (cmbPostTrigger.SelectedIndex == 4)
                        {
                            config1003E.postTriggerBufferSize = 30;
                        }
                        else if (cmbPostTrigger.SelectedIndex == 5)
                        {
                            config1003E.postTriggerBufferSize = 60;
                        }
                    }
                    else
                    {
                        if (cmbPostTrigger.SelectedIndex == 0)
                        {
                            config1003E.postTriggerBufferSize = 0;
                        }
                        else
                        {
                            config1003E.postTriggerBufferSize = 20;
                        }
                    }

                }

                settings.Chunks["Usr"] = config1003;
            }
            #endregion
            #region chunk 2000 GUI config
            if (settings.Chunks.ContainsKey("gui"))
            {
                GuiAChunk config2000 = (GuiAChunk)settings.Chunks["gui"];
                // The language comes from the selected item's text, which must match an
                // InstrumentLanguage member name exactly. A mismatch makes Enum.Parse throw, and
                // nothing here catches it, so the exception leaves Save before any later chunk is
                // written and before Flush runs.
                GFData.InstrumentLanguage language = (GFData.InstrumentLanguage)Enum.Parse(typeof(GFData.InstrumentLanguage), this.cmbLanguage.SelectedItem.ToString());
                config2000.language = language;
                // Date and time formats are cast straight from the combo position. The item order
                // in each combo box must therefore match the enum order.
                config2000.dateFormat = (DateFormat)this.cmbDateFormat.SelectedIndex;
                config2000.timeFormat = (TimeFormat)this.cmbTimeFormat.SelectedIndex;
                // Automatic brightness is encoded as 0. A manual slider value is shifted up by one
                // so that manual levels start at 1 and never collide with 0. For example, slider 0
                // stores 1 and slider 4 stores 5.
                if (this.chkAutoBright.IsChecked.Value)
                {
                    config2000.fullBrightness = 0;
                }
                else
                {
                    config2000.fullBrightness = (ushort)(this.sldBrightness.Value + 1);
                }
                // Unlike the back-erase box, these values are cast without a null check, so an
                // empty action box throws InvalidOperationException here.
                config2000.actionLevel1 = (ushort)this.numAction1.Value;
                config2000.actionLevel2 = (ushort)this.numAction2.Value;

                // Times are stored in seconds. Positions 0 to 3 give 60, 300, 600 and 0, and any
                // other position gives 300.
                if (cmbDimTime.SelectedIndex == 0)
                {
                    config2000.screenDimTime = 1 * 60;
                }
                else if (cmbDimTime.SelectedIndex == 1)
                {
                    config2000.screenDimTime = 5 * 60;
                }
                else if (cmbDimTime.SelectedIndex == 2)
                {
                    config2000.screenDimTime = 10 * 60;
                }
                else if (cmbDimTime.SelectedIndex == 3)
                {
                    config2000.screenDimTime = 0 * 60;
                }
                else
                {
                    config2000.screenDimTime = 5 * 60;
                }


                // Positions 0 to 5 give 60, 300, 600, 1800, 3600 and 0 seconds, and any other
                // position gives 1800.
                if (cmbScreenSaver.SelectedIndex == 0)
                {
                    config2000.screenSaverTime = 1 * 60;
                }
                else if (cmbScreenSaver.SelectedIndex == 1)
                {
                    config2000.screenSaverTime = 5 * 60;
                }
                else if (cmbScreenSaver.SelectedIndex == 2)
                {
                    config2000.screenSaverTime = 10 * 60;
                }
                else if (cmbScreenSaver.SelectedIndex == 3)
                {
                    config2000.screenSaverTime = 30 * 60;
                }
                else if (cmbScreenSaver.SelectedIndex == 4)
                {
                    config2000.screenSaverTime = 60 * 60;
                }
                else if (cmbScreenSaver.SelectedIndex == 5)
                {
                    config2000.screenSaverTime = 0;
                }
                else
                {
                    config2000.screenSaverTime = 30 * 60;
                }

                // Keeps the screen saver from starting before the screen dims. With dim at
                // position 2 (600) and saver at position 0 (60), the saver is raised to 600. A
                // saver value of 0 is exempt and stays 0. A dim value of 0 can never exceed the
                // saver, so it never triggers the change.
                if ((config2000.screenDimTime > config2000.screenSaverTime) && (config2000.screenSaverTime != 0))
                {
                    config2000.screenSaverTime = config2000.screenDimTime;
                }

                // The four derived-type tests are independent. A chunk whose type is, or derives
                // from, several of these classes receives every matching field.
                if (config2000 is GuiCChunk)
                {
                    GuiCChunk config2000C = config2000 as GuiCChunk;
                    config2000C.Show2DecimalPlaces = this.chk2Decimal.IsChecked.Value;
                }

                if (config2000 is GuiDChunk)
                {
                    GuiDChunk config2000D = config2000 as GuiDChunk;
                    config2000D.EnablePauseUI = this.chkPause.IsChecked.Value;
                }

                if (config2000 is GuiEChunk)
                {
                    GuiEChunk config2000E = config2000 as GuiEChunk;
                    config2000E.EnableToneDetectionUI = this.chkShowTone.IsChecked.Value;
                }

                if (config2000 is GuiFNovaChunk)
                {
                    GuiFNovaChunk config2000F = config2000 as GuiFNovaChunk;
                    config2000F.AdvancedMode = this.radDisplayAdvanced.IsChecked.Value;
                }

                settings.Chunks["gui"] = config2000;
            }
            #endregion
            #region chunk 3000 set device clock
            if (settings.Chunks.ContainsKey("clk"))
            {
                ClkAChunk config3000 = (ClkAChunk)settings.Chunks["clk"];
                // Sets the instrument clock to the PC's local time as of this save. The stored
                // offset is cleared in the same step.
                config3000.CurrentTime = DateTime.Now;
                settings.Chunks["clk"] = config3000;
                this.timeOffset = new TimeSpan(0);
            }
            #endregion
            #region chunk 8001 serial nums & config 19/20 Short and long serial nums
            if (settings.Chunks.ContainsKey("sys"))
            {
                // The description is written for every sys chunk. The partition logic below
                // applies only when every nested condition holds: the instrument is not a Nova, it
                // has both storage and audio, the chunk is a SysCChunk, and the connection name is
                // "USB-MSD".
                SysAChunk config8001 = (SysAChunk)settings.Chunks["sys"];  //decide format type
                config8001.description = txtCustomerDetails.Text;
                if (!(this.instrument is Nova))
                {
                    if (this.hasStorage & this.hasAudio)
                    {
                        if (config8001 is SysCChunk)
                        {
                            if (instrument.ConnectionTypeName == "USB-MSD")
                            {
                                // When a format is required, the quota becomes the partition size.
                                // For firmware strictly above 2.4, the caller is also told through
                                // copyPartitionToFactory. Without a pending format, the partition
                                // slider is put back to its initial value and the confirm button
                                // is disabled, so an unconfirmed slider move is not kept.
                                if (this.formatRequired)
                                {
                                    ((SysCChunk)config8001).fsPartitionSize = this.quota;
                                    if (this.firmwareVersion > new Version(2, 4))
                                    {
                                        copyPartitionToFactory = true;
                                    }
                                }
                                else
                                {
                                    this.sldPartition.Value = this.initialSliderValue;
                                    this.btnConfirmPartition.IsEnabled = false;
                                }
                            }
                        }
                    }
                }
                settings.Chunks["sys"] = config8001;
            }
            #endregion
            #region chunk 3001
            if (settings.Chunks.ContainsKey("iti"))
            {
                ItIAChunk config3001 = (ItIAChunk)settings.Chunks["iti"];
                // The quick setting is parsed from the selected item's text and assigned first.
                // The chunk is then handed to the static IntegratorsFromQuickSetting helper.
                config3001.quickSetting = (QuickSetting)Enum.Parse(typeof(QuickSetting), cmbQuickSetting.SelectedItem.ToString());
                ItIAChunk.IntegratorsFromQuickSetting(config3001);
                settings.Chunks["iti"] = config3001;
            }
            #endregion
            #region chunk 3002
            if (settings.Chunks.ContainsKey("iua"))
            {
                // A malformed number, or enum text with no matching member, ends this block
                // through the empty catches. When that happens, the store-back line inside the try
                // is skipped and Save carries on with the next chunk.
                try
                {
                    // A name equal to the ISO LAeq friendly name is not written as a user
                    // integrator, and the whole A block is skipped.
                    if (txtIntNameA.Text != Data.Calculation.Integrator.ISO_LAEQ.FriendlyName)
                    {
                        IntUserA config3002 = (IntUserA)settings.Chunks["iua"];
                        config3002.name = txtIntNameA.Text;
                        config3002.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), cmbIntExchangeA.SelectedItem.ToString());
                        config3002.timeWeighting = (IntegratorTimeWeighting)Enum.Parse(typeof(IntegratorTimeWeighting), cmbIntTWA.SelectedItem.ToString());
                        config3002.freqWeighting = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), cmbIntFWA.SelectedItem.ToString());
                        // float.Parse uses the current culture. The decimal separator typed in
                        // these boxes must therefore follow the PC's regional settings.
                        config3002.threshold = float.Parse(this.txtIntThresholdA.Text);
                        config3002.criterionLevel = float.Parse(this.txtIntCritLevelA.Text);
                        // The text box holds hours and the chunk stores seconds. For example, 8
                        // becomes 28800 and 0.5 becomes 1800. The cast to UInt32 drops any
                        // fraction of a second.
                        config3002.criterionTime = (UInt32)(float.Parse(this.txtIntCritTimeA.Text) * 3600); //Convert to seconds.
                        settings.Chunks["iua"] = config3002;
                    }
                }
                catch (FormatException)
                {
                }
                catch (ArgumentException)
                {
                }
            }
            #endregion
            #region chunk 3003
            if (settings.Chunks.ContainsKey("iub"))
            {
                try
                {
                    if (txtIntNameB.Text != Data.Calculation.Integrator.ISO_LAEQ.FriendlyName)
                    {
                        // Two user integrators may not share a name. When B's name matches A's, B
                        // is renamed to the localized Custom label followed by "2". The text box
                        // itself is updated, so the user sees the new name.
                        if (txtIntNameB.Text == txtIntNameA.Text)
                        {
                            txtIntNameB.Text = Goldfish.Languages.Language.Custom + "2";
                        }
                        IntUserA config3003 = (IntUserA)settings.Chunks["iub"];
                        config3003.name = txtIntNameB.Text;
                        config3003.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), cmbIntExchangeB.SelectedItem.ToString());
                        config3003.timeWeighting = (IntegratorTimeWeighting)Enum.Parse(typeof(IntegratorTimeWeighting), cmbIntTWB.SelectedItem.ToString());
                        config3003.freqWeighting = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), cmbIntFWB.SelectedItem.ToString());
                        config3003.threshold = float.Parse(this.txtIntThresholdB.Text);
                        config3003.criterionLevel = float.Parse(this.txtIntCritLevelB.Text);
                        config3003.criterionTime = (UInt32)(float.Parse(this.txtIntCritTimeB.Text) * 3600); //Convert to seconds.
                        settings.Chunks["iub"] = config3003;
                    }
                }
                catch (FormatException)
                {
                }
                catch (ArgumentException)
                {
                }
            }

            #endregion
            #region chunk 3004
            if (settings.Chunks.ContainsKey("ln "))
            {
                LnAChunk config3004 = (LnAChunk)settings.Chunks["ln "];
                // Each Ln field is parsed from the selected item's text, outside any try block, so
                // a name mismatch throws out of Save.
                config3004.eDataType = (LNDataType)Enum.Parse(typeof(LNDataType), cmbLnDataType.SelectedItem.ToString());
                config3004.eDataTypeTime = (TimeWeighting)Enum.Parse(typeof(TimeWeighting), cmbLnTimeWeighting.SelectedItem.ToString());
                config3004.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), cmbLnFreqWeighting.SelectedItem.ToString());
                // Each step halves the storage interval: 1000, 500, 250, 125 and 62.5. An unknown
                // position falls back to 1000.
                if (cmbLnDataRate.SelectedIndex == 0)
                {
                    config3004.StorageInterval = 1000;
                }
                else if (cmbLnDataRate.SelectedIndex == 1)
                {
                    config3004.StorageInterval = 500;
                }
                else if (cmbLnDataRate.SelectedIndex == 2)
                {
                    config3004.StorageInterval = 250;
                }
                else if (cmbLnDataRate.SelectedIndex == 3)
                {
                    config3004.StorageInterval = 125;
                }
                else if (cmbLnDataRate.SelectedIndex == 4)
                {
                    config3004.StorageInterval = 62.5F;
                }
                else
                {
                    config3004.StorageInterval = 1000;
                }

                // Every custom slot is zeroed first, so values dropped from the list do not
                // survive from an earlier save. The list is then copied in by position.
                for (int i = 0; i < config3004.CustomLnCount; i++)
                {
                    config3004[i] = 0;
                }
                // Copies the list into slots by index. An entry that raises
                // ArgumentOutOfRangeException or InvalidOperationException, for example one beyond
                // CustomLnCount, is skipped while the loop continues.
                for (int i = 0; i < customLnList1.Count; i++)
                {
                    try
                    {
                        config3004[i] = customLnList1[i].Value;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            #endregion
            #region chunk 3008
            if (settings.Chunks.ContainsKey("ln2"))
            {
                // The second Ln chunk, "ln2", repeats the "ln " logic using its own set of
                // controls and customLnList2.
                LnAChunk config3008 = (LnAChunk)settings.Chunks["ln2"];
                config3008.eDataType = (LNDataType)Enum.Parse(typeof(LNDataType), cmbLn2DataType.SelectedItem.ToString());
                config3008.eDataTypeTime = (TimeWeighting)Enum.Parse(typeof(TimeWeighting), cmbLn2TimeWeighting.SelectedItem.ToString());
                config3008.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), cmbLn2FreqWeighting.SelectedItem.ToString());
                if (cmbLn2DataRate.SelectedIndex == 0)
                {
                    config3008.StorageInterval = 1000;
                }
                else if (cmbLn2DataRate.SelectedIndex == 1)
                {
                    config3008.StorageInterval = 500;
                }
                else if (cmbLn2DataRate.SelectedIndex == 2)
                {
                    config3008.StorageInterval = 250;
                }
                else if (cmbLn2DataRate.SelectedIndex == 3)
                {
                    config3008.StorageInterval = 125;
                }
                else if (cmbLn2DataRate.SelectedIndex == 4)
                {
                    config3008.StorageInterval = 62.5F;
                }
                else
                {
                    config3008.StorageInterval = 1000;
                }

                for (int i = 0; i < config3008.CustomLnCount; i++)
                {
                    config3008[i] = 0;
                }
                for (int i = 0; i < customLnList2.Count; i++)
                {
                    try
                    {
                        config3008[i] = customLnList2[i].Value;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
            #endregion
            #region chunk 4002(min 4006)
            if (settings.Chunks.ContainsKey("tmr"))
            {
                // Chunks with a Mode (TmrBChunk) take it from the first checked of three boxes. If
                // none is checked, Mode is unchanged. Older chunks have only UseTimers, which
                // follows chkRepeatTimer alone.
                TmrAChunk config4002 = (TmrAChunk)settings.Chunks["tmr"];

                if (config4002 is TmrBChunk)
                {
                    if (chkTimer.IsChecked.Value)
                    {
                        ((TmrBChunk)config4002).Mode = TimerMode.Repeat;
                    }
                    else if (chkRepeatTimer.IsChecked.Value)
                    {
                        ((TmrBChunk)config4002).Mode = TimerMode.DayEveNight;
                    }
                    else if (chkSingleTimer.IsChecked.Value)
                    {
                        ((TmrBChunk)config4002).Mode = TimerMode.Single;
                    }
                }
                else
                {
                    config4002.UseTimers = chkRepeatTimer.IsChecked.Value;
                }

                if (config4002 is TmrCChunk)
                {
                    TmrCChunk config4006 = (TmrCChunk)config4002;
                    // The custom length is stored in seconds. Position 0 means hours, and any
                    // other position means minutes. For example, 2 hours gives 7200 and 15 minutes
                    // gives 900. An empty box keeps the previous length.
                    if (this.numTimerCustom.Value != null)
                    {
                        if (cmbTimerCustom.SelectedIndex == 0)
                        {
                            //Hours
                            config4006.UserTimerLength = (int)this.numTimerCustom.Value * 60 * 60;
                        }
                        else
                        {
                            //Minutes
                            config4006.UserTimerLength = (int)this.numTimerCustom.Value * 60;
                        }
                    }

                    // The position-to-interval table depends on the chunk type. For TmrCChunk,
                    // position 3 is FifteenMinute, position 6 is User and position 7 is
                    // TenSeconds. For older chunks, position 3 is TenMinute and position 7 is
                    // User. The combo box items must match the chunk type in use; an unknown
                    // position gives OneHour.
                    switch (this.cmbTimer.SelectedIndex)
                    {
                        case 0:
                            config4002.Interval = TimerInterval.OneMinute; break;
                        case 1:
                            config4002.Interval = TimerInterval.OneSecond; break;
                        case 2:
                            config4002.Interval = TimerInterval.FiveMinute; break;
                        case 3:
                            config4002.Interval = TimerInterval.FifteenMinute; break;
                        case 4:
                            config4002.Interval = TimerInterval.ThirtyMinute; break;
                        case 5:
                            config4002.Interval = TimerInterval.OneHour; break;
                        case 6:
                            config4002.Interval = TimerInterval.User; break;
                        case 7:
                            config4002.Interval = TimerInterval.TenSeconds; break;
                        default:
                            config4002.Interval = TimerInterval.OneHour; break;
                    }
                }

                else
                {
                    switch (this.cmbTimer.SelectedIndex)
                    {
                        case 0:
                            config4002.Interval = TimerInterval.OneMinute; break;
                        case 1:
                            config4002.Interval = TimerInterval.OneSecond; break;
                        case 2:
                            config4002.Interval = TimerInterval.FiveMinute; break;
                        case 3:
                            config4002.Interval = TimerInterval.TenMinute; break;
                        case 4:
                            config4002.Interval = TimerInterval.FifteenMinute; break;
                        case 5:
                            config4002.Interval = TimerInterval.ThirtyMinute; break;
                        case 6:
                            config4002.Interval = TimerInterval.OneHour; break;
                        case 7:
                            config4002.Interval = TimerInterval.User; break;
                        default:
                            config4002.Interval = TimerInterval.OneHour; break;
                    }
                }

                // The single-timer length is in seconds. Position 0 means hours, position 1 means
                // minutes, and anything else is taken as seconds rounded down to a multiple of 10
                // by integer division. For example, 45 becomes 40 and 9 becomes 0.
                if (config4002 is TmrDChunk)
                {
                    if (this.numSingleTimerCustom.Value != null)
                    {
                        if (cmbSingleTimerCustom.SelectedIndex == 0)
                        {
                            //Hours
                            ((TmrDChunk)config4002).UserSingleTimerLength = (int)this.numSingleTimerCustom.Value * 60 * 60;
                        }
                        else if (cmbSingleTimerCustom.SelectedIndex == 1)
                        {
                            //Minutes
                            ((TmrDChunk)config4002).UserSingleTimerLength = (int)this.numSingleTimerCustom.Value * 60;
                        }
                        else
                        {
                            //Seconds ...need to make multiple of 10 for mins
                            ((TmrDChunk)config4002).UserSingleTimerLength =
                                (int)this.numSingleTimerCustom.Value / 10 * 10;
                        }
                    }
                    ((TmrDChunk)config4002).PauseSingleTimer = this.chkPauseSingleTimer.IsChecked.Value;
                }
                // Each of the four day/evening/night times is first set to 86401, which is 24 ×
                // 3600 + 1 and so one second past a full day. An entry that is blank or fails to
                // parse keeps that value.
                config4002.DayEveNightTimes[0] = 24 * 3600 + 1;
                config4002.DayEveNightTimes[1] = 24 * 3600 + 1;
                config4002.DayEveNightTimes[2] = 24 * 3600 + 1;
                config4002.DayEveNightTimes[3] = 24 * 3600 + 1;
                try
                {
                    if (this.txtTimerDEN1.Text != "")
                    {
                        // TimeSpan.Parse turns "07:00" into 25200 seconds and "22:30" into 81000.
                        // Badly formed text raises FormatException, and out-of-range parts such as
                        // an hour of 25 raise OverflowException. Both are caught, so that entry
                        // keeps 86401.
                        config4002.DayEveNightTimes[0] = (uint)TimeSpan.Parse(this.txtTimerDEN1.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                try
                {
                    if (this.txtTimerDEN2.Text != "")
                    {
                        config4002.DayEveNightTimes[1] = (uint)TimeSpan.Parse(this.txtTimerDEN2.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                try
                {
                    if (this.txtTimerDEN3.Text != "")
                    {
                        config4002.DayEveNightTimes[2] = (uint)TimeSpan.Parse(this.txtTimerDEN3.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                try
                {
                    if (this.txtTimerDEN4.Text != "")
                    {
                        config4002.DayEveNightTimes[3] = (uint)TimeSpan.Parse(this.txtTimerDEN4.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                settings.Chunks["tmr"] = config4002;
            }
            // The second timer chunk, "Tmr", uses the NN controls with the same mode, length,
            // interval and day/evening/night mapping as "tmr". Unlike "tmr", it does not write
            // PauseSingleTimer.
            if (settings.Chunks.ContainsKey("Tmr"))
            {
                TmrAChunk config4002 = (TmrAChunk)settings.Chunks["Tmr"];

                if (config4002 is TmrBChunk)
                {
                    if (chkTimerNN.IsChecked.Value)
                    {
                        ((TmrBChunk)config4002).Mode = TimerMode.Repeat;
                    }
                    else if (chkRepeatTimerNN.IsChecked.Value)
                    {
                        ((TmrBChunk)config4002).Mode = TimerMode.DayEveNight;
                    }
                    else if (chkSingleTimerNN.IsChecked.Value)
                    {
                        ((TmrBChunk)config4002).Mode = TimerMode.Single;
                    }
                }
                else
                {
                    config4002.UseTimers = chkRepeatTimerNN.IsChecked.Value;
                }

                if (config4002 is TmrCChunk)
                {
                    TmrCChunk config4006 = (TmrCChunk)config4002;

                    // Same conversion as the first timer: position 0 means hours (×3600), any
                    // other position means minutes (×60), and an empty box keeps the old value.
                    if (this.numTimerCustomNN.Value != null)
                    {
                        if (cmbTimerCustomNN.SelectedIndex == 0)
                        {
                            //Hours
                            config4006.UserTimerLength = (int)this.numTimerCustomNN.Value * 60 * 60;
                        }
                        else
                        {
                            //Minutes
                            config4006.UserTimerLength = (int)this.numTimerCustomNN.Value * 60;
                        }
                    }

                    switch (this.cmbTimerNN.SelectedIndex)
                    {
                        case 0:
                            config4002.Interval = TimerInterval.OneMinute; break;
                        case 1:
                            config4002.Interval = TimerInterval.OneSecond; break;
                        case 2:
                            config4002.Interval = TimerInterval.FiveMinute; break;
                        case 3:
                            config4002.Interval = TimerInterval.FifteenMinute; break;
                        case 4:
                            config4002.Interval = TimerInterval.ThirtyMinute; break;
                        case 5:
                            config4002.Interval = TimerInterval.OneHour; break;
                        case 6:
                            config4002.Interval = TimerInterval.User; break;
                        case 7:
                            config4002.Interval = TimerInterval.TenSeconds; break;
                        default:
                            config4002.Interval = TimerInterval.OneHour; break;
                    }
                }

                else
                {
                    switch (this.cmbTimerNN.SelectedIndex)
                    {
                        case 0:
                            config4002.Interval = TimerInterval.OneMinute; break;
                        case 1:
                            config4002.Interval = TimerInterval.OneSecond; break;
                        case 2:
                            config4002.Interval = TimerInterval.FiveMinute; break;
                        case 3:
                            config4002.Interval = TimerInterval.TenMinute; break;
                        case 4:
                            config4002.Interval = TimerInterval.FifteenMinute; break;
                        case 5:
                            config4002.Interval = TimerInterval.ThirtyMinute; break;
                        case 6:
                            config4002.Interval = TimerInterval.OneHour; break;
                        case 7:
                            config4002.Interval = TimerInterval.User; break;
                        default:
                            config4002.Interval = TimerInterval.OneHour; break;
                    }
                }

                if (config4002 is TmrDChunk)
                {
                    // Hours, minutes, or seconds rounded down to a multiple of 10, exactly as for
                    // the first timer.
                    if (this.numSingleTimerCustomNN.Value != null)
                    {
                        if (cmbSingleTimerCustomNN.SelectedIndex == 0)
                        {
                            //Hours
                            ((TmrDChunk)config4002).UserSingleTimerLength = (int)this.numSingleTimerCustomNN.Value * 60 * 60;
                        }
                        else if (cmbSingleTimerCustomNN.SelectedIndex == 1)
                        {
                            //Minutes
                            ((TmrDChunk)config4002).UserSingleTimerLength = (int)this.numSingleTimerCustomNN.Value * 60;
                        }
                        else
                        {
                            //Seconds ...need to make multiple of 10 for mins
                            ((TmrDChunk)config4002).UserSingleTimerLength =
                                (int)this.numSingleTimerCustomNN.Value / 10 * 10;
                        }
                    }
                }
                // The same 86401 default is applied before parsing, so a blank or invalid NN entry
                // stays one second past a full day.
                config4002.DayEveNightTimes[0] = 24 * 3600 + 1;
                config4002.DayEveNightTimes[1] = 24 * 3600 + 1;
                config4002.DayEveNightTimes[2] = 24 * 3600 + 1;
                config4002.DayEveNightTimes[3] = 24 * 3600 + 1;
                try
                {
                    if (this.txtTimerDEN1NN.Text != "")
                    {
                        config4002.DayEveNightTimes[0] = (uint)TimeSpan.Parse(this.txtTimerDEN1NN.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                try
                {
                    if (this.txtTimerDEN2NN.Text != "")
                    {
                        config4002.DayEveNightTimes[1] = (uint)TimeSpan.Parse(this.txtTimerDEN2NN.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                try
                {
                    if (this.txtTimerDEN3NN.Text != "")
                    {
                        config4002.DayEveNightTimes[2] = (uint)TimeSpan.Parse(this.txtTimerDEN3NN.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                try
                {
                    if (this.txtTimerDEN4NN.Text != "")
                    {
                        config4002.DayEveNightTimes[3] = (uint)TimeSpan.Parse(this.txtTimerDEN4NN.Text).TotalSeconds;
                    }
                }
                catch (System.FormatException)
                {
                }
                catch (System.OverflowException)
                {
                }
                settings.Chunks["Tmr"] = config4002;
            }
            #endregion
            #region chunk 5001-5004
            // The presence of "et1" selects the trigger chunk family. With it, each listed
            // trigger's Enabled flag is set on an ETAChunk. Without it, the same flag goes to
            // Active on an ATAChunk. List items whose Id is not a key in the settings are skipped.
            if (settings.Chunks.ContainsKey("et1"))
            {
                foreach (TriggerListItem item in this.lstTriggers.Items)
                {
                    if (settings.Chunks.ContainsKey(item.Id))
                    {
                        ((ETAChunk)settings.Chunks[item.Id]).Enabled = item.Enabled;
                    }
                }
            }
            else
            {
                foreach (TriggerListItem item in this.lstTriggers.Items)
                {
                    if (settings.Chunks.ContainsKey(item.Id))
                    {
                        ((ATAChunk)settings.Chunks[item.Id]).Active = item.Enabled;
                    }
                }
            }
            #endregion
            #region chunk 7001 Communications setup
            // Serial and analog output settings are written only when the instrument is connected
            // as "USB-MSD". For other connections this chunk keeps its loaded values.
            if (settings.Chunks.ContainsKey("io") && instrument.ConnectionTypeName == "USB-MSD")
            {
                IOAChunk config7001 = (IOAChunk)settings.Chunks["io"];
                // The old second-port module is captured before the combo box values overwrite it,
                // so the change test below can compare old and new.
                SolvoZo.Betta.GFData.SerialModule com1 = config7001.sComs1;

                config7001.sComs0 = ((EnumHelper.ComPortValue)cmbCom0.SelectedItem).Value;
                config7001.sComs1 = ((EnumHelper.ComPortValue)cmbCom1.SelectedItem).Value;

                if (config7001 is IOCChunk)
                {
                    ((IOCChunk)config7001).ACOutOn = this.chkACOut.IsChecked.Value;
                    ((IOCChunk)config7001).ACOutLowLevels = this.radACLow.IsChecked.Value;
                    ((IOCChunk)config7001).ACOutPlus20 = this.chkPlus20.IsChecked.Value;
                }
                // GPS assist is requested only on a change to the static GPS module. Saving again
                // with that module already selected leaves needsGpsAssist false.
                if (com1 != config7001.sComs1)
                {
                    if (config7001.sComs1 == SolvoZo.Betta.GFData.SerialModule.ModuleGPSStatic)
                    {
                        needsGpsAssist = true;
                    }
                }

                settings.Chunks["io"] = config7001;
            }
            #endregion
            #region Chunk 7005
            if (settings.Chunks.ContainsKey("dc"))
            {
                DCAChunk config7005 = (DCAChunk)settings.Chunks["dc"];
                // The multiplier comes straight from the slider value, and the data type is parsed
                // from the selected item's text. This block has no store-back line.
                config7005.MultiplierPercentage = this.sldDCMult.Value;
                config7005.dataType = (DCOutData)Enum.Parse(typeof(DCOutData), this.cmbDCType.SelectedItem.ToString());
            }
            #endregion
            #region 8888 modem & modem dyndns
            if (settings.Chunks.ContainsKey("mod"))
            {
                ModAChunk config8888 = (ModAChunk)settings.Chunks["mod"];
                // The server name and the three SMS numbers are written for every modem chunk. The
                // fields inside the ModBChunk test exist only on newer chunks.
                config8888.ServerName = txtDynamicServer.Text;
                config8888.PhoneNumber0 = txtSMS.Text;
                config8888.PhoneNumber1 = txtSMS2.Text;
                config8888.PhoneNumber2 = txtSMS3.Text;
                if (config8888 is ModBChunk)
                {
                    ModBChunk _8888 = (ModBChunk)config8888;
                    // config8888 and _8888 refer to the same chunk, so the APN fields set through
                    // the base variable and the fields set through _8888 all land on one object.
                    config8888.APN = txtAPN.Text;
                    config8888.APNUser = txtAPNUser.Text;
                    _8888.APNPassword = txtAPNPassword.Text;
                    _8888.FirewallIP = txtFirewallIP.Text;
                    _8888.FirewallMask = txtFirewallNetMask.Text;
                    // The instruction is written on every save: CloudSetup when the cloud option
                    // is checked, and DoNothing otherwise.
                    if (radCloud.IsChecked.Value)
                    {
                        _8888.instruction = ModemInstruction.CloudSetup;
                    }
                    else
                    {
                        _8888.instruction = ModemInstruction.DoNothing;
                    }
                }
                settings.Chunks["mod"] = config8888;
            }
            #endregion
            #region chunk 9001
            if (settings.Chunks.ContainsKey("bat"))
            {
                BatAChunk config9001 = (BatAChunk)settings.Chunks["bat"];
                // Battery type positions 0, 1 and 2 give shutdown voltages of 7.0, 8.0 and 9.5.
                // Any other position falls back to 7.0.
                if (cmbBatteryType.SelectedIndex == 0)
                {
                    config9001.ShutdownVoltage = 7.0f;
                }
                else if (cmbBatteryType.SelectedIndex == 1)
                {
                    config9001.ShutdownVoltage = 8.0f;
                }
                else if (cmbBatteryType.SelectedIndex == 2)
                {
                    config9001.ShutdownVoltage = 9.5f;
                }
                else
                {
                    config9001.ShutdownVoltage = 7.0f;
                }

                settings.Chunks["bat"] = config9001;
            }
            #endregion
            #region chunk 9006
            if (settings.Chunks.ContainsKey("ton"))
            {
                TonAChunk config9006 = (TonAChunk)settings.Chunks["ton"];
                // Position 0 applies fixed thresholds of 18, 15, 8, 5 and 5. Position 1 takes all
                // five thresholds from the numeric boxes, cast to ushort; an empty box throws. Any
                // other position leaves both the method and the thresholds as they were.
                switch (cmbDetectionType.SelectedIndex)
                {
                    case 0:
                        config9006.Method = ToneDetectionMethod.AirConsoleDefault;
                        config9006.ToneDetectionThreshold1 = 18;
                        config9006.ToneDetectionThreshold2 = 15;
                        config9006.ToneDetectionThreshold3 = 8;
                        config9006.ToneDetectionThreshold4 = 5;
                        config9006.ToneDetectionThreshold5 = 5;
                        break;
                    case 1:
                        config9006.Method = ToneDetectionMethod.Custom1;
                        config9006.ToneDetectionThreshold1 = (ushort)this.numToneT1.Value;
                        config9006.ToneDetectionThreshold2 = (ushort)this.numToneT2.Value;
                        config9006.ToneDetectionThreshold3 = (ushort)this.numToneT3.Value;
                        config9006.ToneDetectionThreshold4 = (ushort)this.numToneT4.Value;
                        config9006.ToneDetectionThreshold5 = (ushort)this.numToneT5.Value;
                        break;
                    default:
                        break;
                }
                settings.Chunks["ton"] = config9006;
            }
            #endregion
            #region chunk B000
            if (settings.Chunks.ContainsKey("mov"))
            {

                // No window control feeds this chunk. It is read and stored back unchanged.
                MovAChunk configB000 = (MovAChunk)settings.Chunks["mov"];
                settings.Chunks["mov"] = configB000;
            }
            #endregion
            #region chuck B004
            if (settings.Chunks.ContainsKey("dgx"))
            {
                DgxAChunk configB004 = (DgxAChunk)settings.Chunks["dgx"];
                configB004.DiagModeEnabled = this.chkDiagMode.IsChecked.Value;
                settings.Chunks["dgx"] = configB004;
            }
            #endregion
            #region chunk B001 & B002
            if (settings.Chunks.ContainsKey("win"))
            {
                WinAChunk configB001 = (WinAChunk)settings.Chunks["win"];
                configB001.AudioEnabled = this.chkAutoAudio.IsChecked.Value;
                // The duration is rounded down to a multiple of 10 by integer division. For
                // example, 95 becomes 90 and 7 becomes 0. An empty box throws on the cast.
                configB001.AudioDuration = (int)this.numAutoAudioDuration.Value / 10 * 10;
                settings.Chunks["win"] = configB001;

            }
            #endregion
            #endregion
            // Runs once, after every block has updated its chunk. A block that throws stops Save
            // before this call is reached.
            settings.Flush();
            return windowRestart;
        }
        #endregion
    }
}
