/*
 * Fills the instrument settings dialog from a parsed settings stream. Chunks are looked up by
 * short string keys and cast to the revision type each block expects. The capability ("cap") and
 * identity ("id") chunks are read first, because the flags and firmware version they set decide
 * how later chunks map to combo indices and which list entries are removed. Each later block uses
 * as-casts to test for newer chunk revisions and fills only the controls those revisions carry. A
 * final pass uses the capability flags, the instrument type and the connection name to remove
 * tabs, hide groups and enable menu items.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI;
using SolvoZo.Goldfish.Languages;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.Instrument
{
	public partial class CR100Settings : InstrumentSettings
	{
		/// <summary>
		/// The index tables below assume each combo starts with its full item list. Remove calls
		/// shift every later index down by one, and nothing in this method puts removed items or
		/// tabs back. When file is true, the cap, id and cal chunks and the type name are skipped.
		/// </summary>
		private void Load(SettingsStream settings, bool file)
		{
			// Capabilities are read only when file is false; otherwise every has/is flag keeps the
			// value it held before the call. Each flag tests the basic, advanced, octave or
			// specialInstruments field with HasFlag, which is true only when all bits of the named
			// value are set.
			if (settings.Chunks.ContainsKey("cap") && !file)
			{
				CapAChunk capaChunk = (CapAChunk)settings.Chunks["cap"];
				this.hasAudio = capaChunk.basic.HasFlag(CapBasicModes.cmbAudio);
				this.hasSingleTimer = capaChunk.basic.HasFlag(CapBasicModes.cmbSingleTimer);
				this.hasRepeatTimer = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbRepeatTimer);
				this.hasLns = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbLns);
				this.hasLns2 = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbLn2);
				this.hasStorage = capaChunk.basic.HasFlag(CapBasicModes.cmbStorage);
				this.hasVoiceTag = capaChunk.basic.HasFlag(CapBasicModes.cmbVoiceTag);
				this.hasIntegrating = capaChunk.basic.HasFlag(CapBasicModes.cmbIntegrating);
				this.isNoiseNuisance = capaChunk.specialInstruments.HasFlag(CapSpecialInstruments.Nuisance);
				this.hasOctave = capaChunk.octave.HasFlag(CapOctaveModes.cmbOctave);
				this.hasThirdOctave = capaChunk.octave.HasFlag(CapOctaveModes.cmbThirdOctave);
				this.hasPrint = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbPrint);
				this.hasTriggers = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbTriggers);
				this.hasModem = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbModem);
				this.hasGps = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbGps);
				this.hasMovingAverage = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbMovingAverage);
				this.hasPause = capaChunk.basic.HasFlag(CapBasicModes.cmbPause);
				this.hasToneDetection = capaChunk.octave.HasFlag(CapOctaveModes.cmbHasToneDetection);
				this.isTrojanLite = capaChunk.specialInstruments.HasFlag(CapSpecialInstruments.TrojanLite);
				this.hasWindFarmMode = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbHasWindFarmMode);
				this.hasBluetooth = capaChunk.advanced.HasFlag(CapAdvancedModes.cmbHasBluetooth);
			}
			// The id chunk sets firmwareVersion, which later decides the COM port lists, the time
			// history and audio quality tables and the kit menus. When file is true the field is
			// left as it was.
			if (settings.Chunks.ContainsKey("id") && !file)
			{
				IdAChunk idaChunk = (IdAChunk)settings.Chunks["id"];
				this.txtSerial.Text = idaChunk.serial;
				this.firmwareVersion = idaChunk.FirmwareVersion;
				IdCChunk idCChunk;
				// An IdCChunk carries an extra build number. A nonzero build is shown after the
				// firmware version as two spaces and the build in parentheses; a zero build or an
				// older chunk revision shows the firmware version alone.
				if ((idCChunk = (idaChunk as IdCChunk)) != null && idCChunk.SharcFirmwareVersion.Build != 0)
				{
					TextBlock text = this.txtFirmware;
					text.Text = this.firmwareVersion.ToString() + "  (" + idCChunk.SharcFirmwareVersion.Build.ToString() + ")";
				}
				else
				{
					TextBlock text2 = this.txtFirmware;
					text2.Text = this.firmwareVersion.ToString();
				}
			}
			// The COM port lists are built from the firmware version and the modem, print, GPS and
			// Bluetooth flags read above, so this must follow the cap and id blocks. Index 0 is
			// only a default, which SelectComPorts replaces when an io chunk is present.
			this.cmbCom0.ItemsSource = EnumHelper.GetOptimusCOMPortModules(SelectableCOMPort.Com0, this.firmwareVersion, this.hasModem, this.hasPrint, this.hasGps, this.hasBluetooth);
			this.cmbCom0.SelectedIndex = 0;
			this.cmbCom1.ItemsSource = EnumHelper.GetOptimusCOMPortModules(SelectableCOMPort.Com1, this.firmwareVersion, this.hasModem, this.hasPrint, this.hasGps, this.hasBluetooth);
			this.cmbCom1.SelectedIndex = 0;
			// Trojan Lite gets two-entry trigger lists: Off and 20 seconds. They are rebuilt
			// before the Usr chunk is read, so that the later Trojan Lite branches can map zero to
			// index 0 and any nonzero buffer size to index 1.
			if (this.isTrojanLite)
			{
				this.cmbPreTrigger.Items.Clear();
				this.cmbPreTrigger.Items.Add(Goldfish.Languages.Language.Off);
				this.cmbPreTrigger.Items.Add(string.Format(Goldfish.Languages.Language.XSeconds, "20"));
				this.cmbPreTrigger.SelectedIndex = 0;
				this.cmbPostTrigger.Items.Clear();
				this.cmbPostTrigger.Items.Add(Goldfish.Languages.Language.Off);
				this.cmbPostTrigger.Items.Add(string.Format(Goldfish.Languages.Language.XSeconds, "20"));
				this.cmbPostTrigger.SelectedIndex = 0;
			}
			if (settings.Chunks.ContainsKey("rec"))
			{
				RecAChunk recaChunk = (RecAChunk)settings.Chunks["rec"];
				// Version compares major, minor, build and revision in turn, and a missing
				// component ranks below zero. So 5.1, and also 5.0.0, count as newer than the
				// two-part 5.0. Newer firmware keeps the full eight-entry list, and an interval
				// that matches no listed value falls back to index 1, the same slot as 1000.
				if (this.firmwareVersion > new Version(5, 0))
				{
					if (recaChunk.StorageInterval == 2000f)
					{
						this.cmbTimeHistRate.SelectedIndex = 0;
					}
					else if (recaChunk.StorageInterval == 1000f)
					{
						this.cmbTimeHistRate.SelectedIndex = 1;
					}
					else if (recaChunk.StorageInterval == 500f)
					{
						this.cmbTimeHistRate.SelectedIndex = 2;
					}
					else if (recaChunk.StorageInterval == 250f)
					{
						this.cmbTimeHistRate.SelectedIndex = 3;
					}
					else if (recaChunk.StorageInterval == 125f)
					{
						this.cmbTimeHistRate.SelectedIndex = 4;
					}
					else if (recaChunk.StorageInterval == 100f)
					{
						this.cmbTimeHistRate.SelectedIndex = 5;
					}
					else if (recaChunk.StorageInterval == 62.5f)
					{
						this.cmbTimeHistRate.SelectedIndex = 6;
					}
					else if (recaChunk.StorageInterval == 10f)
					{
						this.cmbTimeHistRate.SelectedIndex = 7;
					}
					else
					{
						this.cmbTimeHistRate.SelectedIndex = 1;
					}
				}
				else
				{
					// Older firmware loses the one-tenth-second entry, so every entry after it
					// moves up one place. Here 62.5 selects index 5 instead of 6 and 10 selects 6
					// instead of 7, while an interval of 100 has no case and falls to the default
					// index 1.
					this.cmbTimeHistRate.Items.Remove(string.Format(Goldfish.Languages.Language.XSecond, "1/10"));
					if (recaChunk.StorageInterval == 2000f)
					{
						this.cmbTimeHistRate.SelectedIndex = 0;
					}
					else if (recaChunk.StorageInterval == 1000f)
					{
						this.cmbTimeHistRate.SelectedIndex = 1;
					}
					else if (recaChunk.StorageInterval == 500f)
					{
						this.cmbTimeHistRate.SelectedIndex = 2;
					}
					else if (recaChunk.StorageInterval == 250f)
					{
						this.cmbTimeHistRate.SelectedIndex = 3;
					}
					else if (recaChunk.StorageInterval == 125f)
					{
						this.cmbTimeHistRate.SelectedIndex = 4;
					}
					else if (recaChunk.StorageInterval == 62.5f)
					{
						this.cmbTimeHistRate.SelectedIndex = 5;
					}
					else if (recaChunk.StorageInterval == 10f)
					{
						this.cmbTimeHistRate.SelectedIndex = 6;
					}
					else
					{
						this.cmbTimeHistRate.SelectedIndex = 1;
					}
				}
				// Trojan Lite shows the stored rate but leaves the combo disabled.
				if (this.isTrojanLite)
				{
					this.cmbTimeHistRate.IsEnabled = false;
				}
				// Back-erase length exists only from the B revision on; an A chunk leaves
				// numBackErase untouched.
				RecBChunk recBChunk = recaChunk as RecBChunk;
				if (recBChunk != null)
				{
					this.numBackErase.Value = new double?((double)recBChunk.BackEraseLength);
				}
			}
			if (settings.Chunks.ContainsKey("usr"))
			{
				UsrAChunk usraChunk = (UsrAChunk)settings.Chunks["usr"];
				// VoiceTagOn is read for every usr revision. Audio quality needs at least a
				// UsrBChunk and the Optimus maximum audio length needs a UsrCChunk; each is found
				// with an as-cast that yields null for older revisions.
				this.chkVoiceTag.IsChecked = new bool?(usraChunk.VoiceTagOn);
				UsrBChunk usrBChunk = usraChunk as UsrBChunk;
				if (usrBChunk != null)
				{
					// Firmware newer than 5.0 lists three qualities. Older firmware removes the
					// high-quality entry, so Adpcm50f moves from index 2 to index 1. Any other
					// quality value selects index 0, the same as Adpcm20f.
					if (this.firmwareVersion > new Version(5, 0))
					{
						if (usrBChunk.AudioQuality == AudioQuality.Adpcm20f)
						{
							this.cmbAudioQuality.SelectedIndex = 0;
						}
						else if (usrBChunk.AudioQuality == AudioQuality.WaveHighQuality)
						{
							this.cmbAudioQuality.SelectedIndex = 1;
						}
						else if (usrBChunk.AudioQuality == AudioQuality.Adpcm50f)
						{
							this.cmbAudioQuality.SelectedIndex = 2;
						}
						else
						{
							this.cmbAudioQuality.SelectedIndex = 0;
						}
					}
					else
					{
						this.cmbAudioQuality.Items.Remove(Goldfish.Languages.Language.HighQuality);
						if (usrBChunk.AudioQuality == AudioQuality.Adpcm20f)
						{
							this.cmbAudioQuality.SelectedIndex = 0;
						}
						else if (usrBChunk.AudioQuality == AudioQuality.Adpcm50f)
						{
							this.cmbAudioQuality.SelectedIndex = 1;
						}
						else
						{
							this.cmbAudioQuality.SelectedIndex = 0;
						}
					}
				}
				UsrCChunk usrCChunk = settings.Chunks["usr"] as UsrCChunk;
				if (usrCChunk != null)
				{
					// Lengths 120, 300 and 600 map to indices 0 to 2, and zero and any unlisted
					// length both select index 3.
					if (usrCChunk.maxAudioLength == 0U)
					{
						this.cmbMaxAudioOptimus.SelectedIndex = 3;
					}
					else if (usrCChunk.maxAudioLength == 120U)
					{
						this.cmbMaxAudioOptimus.SelectedIndex = 0;
					}
					else if (usrCChunk.maxAudioLength == 300U)
					{
						this.cmbMaxAudioOptimus.SelectedIndex = 1;
					}
					else if (usrCChunk.maxAudioLength == 600U)
					{
						this.cmbMaxAudioOptimus.SelectedIndex = 2;
					}
					else
					{
						this.cmbMaxAudioOptimus.SelectedIndex = 3;
					}
				}
				if (this.isTrojanLite)
				{
					this.cmbAudioQuality.IsEnabled = false;
				}
			}
			// The capitalized Usr key is read separately from the lowercase usr key above. It
			// feeds the Trojan maximum audio length and the pre-trigger and post-trigger buffers.
			if (settings.Chunks.ContainsKey("Usr"))
			{
				UsrCChunk usrCChunk2 = settings.Chunks["Usr"] as UsrCChunk;
				if (usrCChunk2 != null)
				{
					// Eight lengths are recognised here, against four in the Optimus table. Zero
					// and any unlisted value select index 1, the slot that 300 also uses, rather
					// than a separate entry.
					if (usrCChunk2.maxAudioLength == 0U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 1;
					}
					else if (usrCChunk2.maxAudioLength == 120U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 0;
					}
					else if (usrCChunk2.maxAudioLength == 300U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 1;
					}
					else if (usrCChunk2.maxAudioLength == 600U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 2;
					}
					else if (usrCChunk2.maxAudioLength == 1800U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 3;
					}
					else if (usrCChunk2.maxAudioLength == 3600U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 4;
					}
					else if (usrCChunk2.maxAudioLength == 7200U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 5;
					}
					else if (usrCChunk2.maxAudioLength == 10800U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 6;
					}
					else if (usrCChunk2.maxAudioLength == 14400U)
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 7;
					}
					else
					{
						this.cmbMaxAudioTrojan.SelectedIndex = 1;
					}
				}
				UsrDChunk usrDChunk = settings.Chunks["Usr"] as UsrDChunk;
				if (usrDChunk != null)
				{
					// Outside Trojan Lite, the full list maps 0, 5, 10, 20 and 30 to indices 0 to
					// 4 and anything else to Off at index 0. Under Trojan Lite the two-entry list
					// built earlier is used, so a stored size of 5 still shows as index 1.
					if (!this.isTrojanLite)
					{
						if (usrDChunk.preTriggerBufferSize == 0U)
						{
							this.cmbPreTrigger.SelectedIndex = 0;
						}
						else if (usrDChunk.preTriggerBufferSize == 5U)
						{
							this.cmbPreTrigger.SelectedIndex = 1;
						}
						else if (usrDChunk.preTriggerBufferSize == 10U)
						{
							this.cmbPreTrigger.SelectedIndex = 2;
						}
						else if (usrDChunk.preTriggerBufferSize == 20U)
						{
							this.cmbPreTrigger.SelectedIndex = 3;
						}
						else if (usrDChunk.preTriggerBufferSize == 30U)
						{
							this.cmbPreTrigger.SelectedIndex = 4;
						}
						else
						{
							this.cmbPreTrigger.SelectedIndex = 0;
						}
					}
					else if (usrDChunk.preTriggerBufferSize == 0U)
					{
						this.cmbPreTrigger.SelectedIndex = 0;
					}
					else
					{
						this.cmbPreTrigger.SelectedIndex = 1;
					}
				}
				UsrEChunk usrEChunk = settings.Chunks["Usr"] as UsrEChunk;
				if (usrEChunk != null)
				{
					// Post-trigger has one more step than pre-trigger: 60 at index 5. The Trojan
					// Lite branch again puts every nonzero size on index 1.
					if (!this.isTrojanLite)
					{
						if (usrEChunk.postTriggerBufferSize == 0U)
						{
							this.cmbPostTrigger.SelectedIndex = 0;
						}
						else if (usrEChunk.postTriggerBufferSize == 5U)
						{
							this.cmbPostTrigger.SelectedIndex = 1;
						}
						else if (usrEChunk.postTriggerBufferSize == 10U)
						{
							this.cmbPostTrigger.SelectedIndex = 2;
						}
						else if (usrEChunk.postTriggerBufferSize == 20U)
						{
							this.cmbPostTrigger.SelectedIndex = 3;
						}
						else if (usrEChunk.postTriggerBufferSize == 30U)
						{
							this.cmbPostTrigger.SelectedIndex = 4;
						}
						else if (usrEChunk.postTriggerBufferSize == 60U)
						{
							this.cmbPostTrigger.SelectedIndex = 5;
						}
						else
						{
							this.cmbPostTrigger.SelectedIndex = 0;
						}
					}
					else if (usrEChunk.postTriggerBufferSize == 0U)
					{
						this.cmbPostTrigger.SelectedIndex = 0;
					}
					else
					{
						this.cmbPostTrigger.SelectedIndex = 1;
					}
				}
			}
			if (settings.Chunks.ContainsKey("gui"))
			{
				GuiAChunk guiaChunk = (GuiAChunk)settings.Chunks["gui"];
				// Language is matched by its enum name as a string, so the combo's items must be
				// those same strings. Date and time formats are cast straight to an index, so
				// their enum order must follow the combo order.
				this.cmbLanguage.SelectedItem = guiaChunk.language.ToString();
				this.cmbDateFormat.SelectedIndex = (int)guiaChunk.dateFormat;
				this.cmbTimeFormat.SelectedIndex = (int)guiaChunk.timeFormat;
				// A stored brightness of 0 means automatic and parks the slider at 6. Any other
				// value is shifted down by one, so a stored 4 puts the slider at 3.
				if (guiaChunk.fullBrightness == 0)
				{
					this.chkAutoBright.IsChecked = new bool?(true);
					this.sldBrightness.Value = 6.0;
				}
				else
				{
					this.chkAutoBright.IsChecked = new bool?(false);
					this.sldBrightness.Value = (double)(guiaChunk.fullBrightness - 1);
				}
				this.numAction1.Value = new double?((double)guiaChunk.actionLevel1);
				this.numAction2.Value = new double?((double)guiaChunk.actionLevel2);
				// Dim times 60, 300 and 600 take indices 0 to 2, and 0 takes index 3, the last
				// entry. An unlisted time falls back to index 1, the 300 slot.
				if (guiaChunk.screenDimTime == 60)
				{
					this.cmbDimTime.SelectedIndex = 0;
				}
				else if (guiaChunk.screenDimTime == 300)
				{
					this.cmbDimTime.SelectedIndex = 1;
				}
				else if (guiaChunk.screenDimTime == 600)
				{
					this.cmbDimTime.SelectedIndex = 2;
				}
				else if (guiaChunk.screenDimTime == 0)
				{
					this.cmbDimTime.SelectedIndex = 3;
				}
				else
				{
					this.cmbDimTime.SelectedIndex = 1;
				}
				// The screen saver uses the same scheme with six entries, with 0 last at index 5.
				// An unlisted time shows as index 3, the 1800 slot.
				if (guiaChunk.screenSaverTime == 60)
				{
					this.cmbScreenSaver.SelectedIndex = 0;
				}
				else if (guiaChunk.screenSaverTime == 300)
				{
					this.cmbScreenSaver.SelectedIndex = 1;
				}
				else if (guiaChunk.screenSaverTime == 600)
				{
					this.cmbScreenSaver.SelectedIndex = 2;
				}
				else if (guiaChunk.screenSaverTime == 1800)
				{
					this.cmbScreenSaver.SelectedIndex = 3;
				}
				else if (guiaChunk.screenSaverTime == 3600)
				{
					this.cmbScreenSaver.SelectedIndex = 4;
				}
				else if (guiaChunk.screenSaverTime == 0)
				{
					this.cmbScreenSaver.SelectedIndex = 5;
				}
				else
				{
					this.cmbScreenSaver.SelectedIndex = 3;
				}
				// Each as-cast tests one newer gui revision on its own. grid2Decimal is made
				// visible only here, so with older chunks it keeps whatever visibility it already
				// had.
				GuiCChunk guiCChunk = guiaChunk as GuiCChunk;
				if (guiCChunk != null)
				{
					this.grid2Decimal.Visibility = Visibility.Visible;
					this.chk2Decimal.IsChecked = new bool?(guiCChunk.Show2DecimalPlaces);
				}
				GuiDChunk guiDChunk = guiaChunk as GuiDChunk;
				if (guiDChunk != null)
				{
					this.chkPause.IsChecked = new bool?(guiDChunk.EnablePauseUI);
				}
				GuiEChunk guiEChunk = guiaChunk as GuiEChunk;
				if (guiEChunk != null)
				{
					this.chkShowTone.IsChecked = new bool?(guiEChunk.EnableToneDetectionUI);
				}
				GuiFNovaChunk guiFNovaChunk = guiaChunk as GuiFNovaChunk;
				if (guiFNovaChunk != null)
				{
					// The two radio buttons get opposite values, so exactly one of them reflects
					// AdvancedMode.
					this.radDisplayStandard.IsChecked = new bool?(!guiFNovaChunk.AdvancedMode);
					this.radDisplayAdvanced.IsChecked = new bool?(guiFNovaChunk.AdvancedMode);
				}
			}
			// Like the cap and id chunks, the calibration date and expected level are skipped for
			// file loads.
			if (settings.Chunks.ContainsKey("cal") && !file)
			{
				CalAChunk calaChunk = (CalAChunk)settings.Chunks["cal"];
				this.txtLastCal.Text = calaChunk.LastFactoryCalibration.ToShortDateString();
				this.numCalLevel.Value = new double?((double)calaChunk.expectedCalLevel);
			}
			if (settings.Chunks.ContainsKey("sys"))
			{
				SysAChunk sysaChunk = (SysAChunk)settings.Chunks["sys"];
				// The type name comes only from a live read, while the customer description is
				// loaded from either source.
				if (!file)
				{
					this.txtType.Text = sysaChunk.typeName;
				}
				this.txtCustomerDetails.Text = sysaChunk.description;
				// Nova always hides the partition group. Otherwise the group is shown only for a
				// USB-MSD connection to an instrument with both storage and audio whose sys chunk
				// is a SysCChunk. In every other case its visibility is left as it was.
				if (this.instrument is Nova)
				{
					this.grpPartition.Visibility = Visibility.Collapsed;
				}
				else if (this.hasStorage && this.hasAudio && sysaChunk is SysCChunk && this.instrument.ConnectionTypeName == "USB-MSD")
				{
					this.ofs = new OptimiseFileSystem(settings);
					// The slider position is the first partition size divided by 1022, and that
					// starting value is kept in initialSliderValue. The format flag, quota and
					// confirm button are reset before UpdatePartitions is called, with the new ofs
					// already in place.
					this.sldPartition.Value = (double)(((SysCChunk)sysaChunk).fsPartitionSize[0] / 1022f);
					this.initialSliderValue = this.sldPartition.Value;
					this.formatRequired = false;
					this.quota = null;
					this.btnConfirmPartition.IsEnabled = false;
					this.grpPartition.Visibility = Visibility.Visible;
					this.UpdatePartitions();
				}
			}
			if (settings.Chunks.ContainsKey("iti"))
			{
				ItIAChunk itiachunk = (ItIAChunk)settings.Chunks["iti"];
				this.cmbQuickSetting.SelectedItem = itiachunk.quickSetting.ToString();
			}
			// Both integrating user slots use the IntUserA layout, and their enum fields are
			// matched by name. The criterion time uses integer division by 3600, so 28800 shows as
			// 8 and 5400 shows as 1, dropping the remainder.
			if (settings.Chunks.ContainsKey("iua"))
			{
				IntUserA intUserA = (IntUserA)settings.Chunks["iua"];
				this.txtIntNameA.Text = intUserA.name;
				this.cmbIntExchangeA.SelectedItem = intUserA.exchangeRate.ToString();
				this.cmbIntTWA.SelectedItem = intUserA.timeWeighting.ToString();
				this.cmbIntFWA.SelectedItem = intUserA.freqWeighting.ToString();
				this.txtIntThresholdA.Text = intUserA.threshold.ToString();
				this.txtIntCritLevelA.Text = intUserA.criterionLevel.ToString();
				TextBox text3 = this.txtIntCritTimeA;
				uint num = intUserA.criterionTime / 3600U;
				text3.Text = num.ToString();
			}
			if (settings.Chunks.ContainsKey("iub"))
			{
				IntUserA intUserA2 = (IntUserA)settings.Chunks["iub"];
				this.txtIntNameB.Text = intUserA2.name;
				this.cmbIntExchangeB.SelectedItem = intUserA2.exchangeRate.ToString();
				this.cmbIntTWB.SelectedItem = intUserA2.timeWeighting.ToString();
				this.cmbIntFWB.SelectedItem = intUserA2.freqWeighting.ToString();
				this.txtIntThresholdB.Text = intUserA2.threshold.ToString();
				this.txtIntCritLevelB.Text = intUserA2.criterionLevel.ToString();
				TextBox text4 = this.txtIntCritTimeB;
				uint num = intUserA2.criterionTime / 3600U;
				text4.Text = num.ToString();
			}
			// The key is "ln" followed by a space, distinct from "ln2" below. Storage intervals
			// 1000, 500, 250, 125 and 62.5 map to indices 0 to 4, and anything else maps to index
			// 0. The float comparisons are exact, so only those exact values match.
			if (settings.Chunks.ContainsKey("ln "))
			{
				LnAChunk lnaChunk = (LnAChunk)settings.Chunks["ln "];
				this.cmbLnDataType.SelectedItem = lnaChunk.eDataType.ToString();
				this.cmbLnTimeWeighting.SelectedItem = lnaChunk.eDataTypeTime.ToString();
				this.cmbLnFreqWeighting.SelectedItem = lnaChunk.eDataTypeFreq.ToString();
				if (lnaChunk.StorageInterval == 1000f)
				{
					this.cmbLnDataRate.SelectedIndex = 0;
				}
				else if (lnaChunk.StorageInterval == 500f)
				{
					this.cmbLnDataRate.SelectedIndex = 1;
				}
				else if (lnaChunk.StorageInterval == 250f)
				{
					this.cmbLnDataRate.SelectedIndex = 2;
				}
				else if (lnaChunk.StorageInterval == 125f)
				{
					this.cmbLnDataRate.SelectedIndex = 3;
				}
				else if (lnaChunk.StorageInterval == 62.5f)
				{
					this.cmbLnDataRate.SelectedIndex = 4;
				}
				else
				{
					this.cmbLnDataRate.SelectedIndex = 0;
				}
				// Enumerating the chunk yields its stored levels, and only positive ones become
				// rows, numbered from 1 with no gaps: levels 10, 0 and 90 give rows (1, 10) and
				// (2, 90). The list is cleared first so a second load does not append to old rows,
				// and it is then bound to the grid.
				int num2 = 1;
				this.customLnList1.Clear();
				foreach (float num3 in lnaChunk)
				{
					if (num3 > 0f)
					{
						int index = num2;
						num2 = index + 1;
						this.customLnList1.Add(new CR100Settings.CustomLn(index, num3));
					}
				}
				this.grdCustmLn1.ItemsSource = this.customLnList1;
			}
			if (settings.Chunks.ContainsKey("ln2"))
			{
				LnAChunk lnaChunk2 = (LnAChunk)settings.Chunks["ln2"];
				this.cmbLn2DataType.SelectedItem = lnaChunk2.eDataType.ToString();
				this.cmbLn2TimeWeighting.SelectedItem = lnaChunk2.eDataTypeTime.ToString();
				this.cmbLn2FreqWeighting.SelectedItem = lnaChunk2.eDataTypeFreq.ToString();
				if (lnaChunk2.StorageInterval == 1000f)
				{
					this.cmbLn2DataRate.SelectedIndex = 0;
				}
				else if (lnaChunk2.StorageInterval == 500f)
				{
					this.cmbLn2DataRate.SelectedIndex = 1;
				}
				else if (lnaChunk2.StorageInterval == 250f)
				{
					this.cmbLn2DataRate.SelectedIndex = 2;
				}
				else if (lnaChunk2.StorageInterval == 125f)
				{
					this.cmbLn2DataRate.SelectedIndex = 3;
				}
				else if (lnaChunk2.StorageInterval == 62.5f)
				{
					this.cmbLn2DataRate.SelectedIndex = 4;
				}
				else
				{
					this.cmbLn2DataRate.SelectedIndex = 0;
				}
				// customLnList2 is cleared and numbered on its own, so its rows also start at 1
				// whatever customLnList1 holds.
				int num4 = 1;
				this.customLnList2.Clear();
				foreach (float num5 in lnaChunk2)
				{
					if (num5 > 0f)
					{
						int index2 = num4;
						num4 = index2 + 1;
						this.customLnList2.Add(new CR100Settings.CustomLn(index2, num5));
					}
				}
				this.grdCustmLn2.ItemsSource = this.customLnList2;
			}
			if (settings.Chunks.ContainsKey("tmr"))
			{
				TmrAChunk tmrAChunk = (TmrAChunk)settings.Chunks["tmr"];
				// Each tmr revision is tested on its own. isTmrRevD and isTmrRevC are only ever
				// set to true in this method, never cleared.
				TmrDChunk tmrDChunk = tmrAChunk as TmrDChunk;
				if (tmrDChunk != null)
				{
					this.isTmrRevD = true;
					// The single timer length is shown in the largest whole unit. A multiple of
					// 3600 selects unit index 0 with the count of 3600s, a multiple of 60 selects
					// index 1 with the count of 60s, and anything else selects index 2 with the
					// raw value. So 7200 gives index 0 and 2, 300 gives index 1 and 5, and 90
					// gives index 2 and 90.
					int userSingleTimerLength = tmrDChunk.UserSingleTimerLength;
					if (userSingleTimerLength % 60 == 0)
					{
						if (userSingleTimerLength / 60 % 60 == 0)
						{
							this.cmbSingleTimerCustom.SelectedIndex = 0;
							this.numSingleTimerCustom.Value = new double?((double)(userSingleTimerLength / 60 / 60));
						}
						else
						{
							this.cmbSingleTimerCustom.SelectedIndex = 1;
							this.numSingleTimerCustom.Value = new double?((double)(userSingleTimerLength / 60));
						}
					}
					else
					{
						this.cmbSingleTimerCustom.SelectedIndex = 2;
						this.numSingleTimerCustom.Value = new double?((double)userSingleTimerLength);
					}
					this.chkPauseSingleTimer.IsChecked = new bool?(tmrDChunk.PauseSingleTimer);
				}
				TmrCChunk tmrCChunk = tmrAChunk as TmrCChunk;
				if (tmrCChunk != null)
				{
					// A C chunk drops the 10-minute entry from cmbTimer, and an older chunk drops
					// the Custom entry, so the two interval tables below use different indices.
					// The custom length is divided by 60 and, when that quotient is a multiple of
					// 60, divided again. So 3600 gives index 0 and 1, 900 gives index 1 and 15,
					// and 90 truncates to index 1 and 1.
					this.cmbTimer.Items.Remove(string.Format(Goldfish.Languages.Language.XMinutes, "10"));
					this.isTmrRevC = true;
					int num6 = tmrCChunk.UserTimerLength / 60;
					if (num6 % 60 == 0)
					{
						this.cmbTimerCustom.SelectedIndex = 0;
						this.numTimerCustom.Value = new double?((double)(num6 / 60));
					}
					else
					{
						this.cmbTimerCustom.SelectedIndex = 1;
						this.numTimerCustom.Value = new double?((double)num6);
					}
				}
				else
				{
					this.cmbTimer.Items.Remove(Goldfish.Languages.Language.Custom);
				}
				// With a B chunk, the three mode boxes are cleared and exactly one is checked from
				// Mode, with any other mode checking chkTimer. Older chunks only have UseTimers,
				// which picks between chkTimer and chkRepeatTimer, and the single-timer box is
				// disabled.
				TmrBChunk tmrBChunk = tmrAChunk as TmrBChunk;
				if (tmrBChunk != null)
				{
					this.chkTimer.IsChecked = new bool?(false);
					this.chkRepeatTimer.IsChecked = new bool?(false);
					this.chkSingleTimer.IsChecked = new bool?(false);
					switch (tmrBChunk.Mode)
					{
					case TimerMode.Repeat:
						this.chkRepeatTimer.IsChecked = new bool?(true);
						break;
					case TimerMode.Single:
						this.chkSingleTimer.IsChecked = new bool?(true);
						break;
					default:
						this.chkTimer.IsChecked = new bool?(true);
						break;
					}
					this.chkSingleTimer.IsEnabled = true;
				}
				else
				{
					this.chkTimer.IsChecked = new bool?(!tmrAChunk.UseTimers);
					this.chkRepeatTimer.IsChecked = new bool?(tmrAChunk.UseTimers);
					this.chkSingleTimer.IsEnabled = false;
				}
				TmrCChunk tmrCChunk2 = tmrAChunk as TmrCChunk;
				if (tmrCChunk2 != null)
				{
					// C revisions use this table, with Custom at index 7. An unknown interval
					// shows as index 5, the Leq15minutes slot.
					switch (tmrCChunk2.Interval)
					{
					case TimerInterval.Leq1Second:
						this.cmbTimer.SelectedIndex = 0;
						break;
					case TimerInterval.Leq5Seconds:
						this.cmbTimer.SelectedIndex = 1;
						break;
					case TimerInterval.Leq1minutes:
						this.cmbTimer.SelectedIndex = 2;
						break;
					case TimerInterval.Leq5minutes:
						this.cmbTimer.SelectedIndex = 3;
						break;
					case TimerInterval.Leq10minutes:
						this.cmbTimer.SelectedIndex = 4;
						break;
					case TimerInterval.Leq15minutes:
						this.cmbTimer.SelectedIndex = 5;
						break;
					case TimerInterval.Leq30minutes:
						this.cmbTimer.SelectedIndex = 6;
						break;
					case TimerInterval.Custom:
						this.cmbTimer.SelectedIndex = 7;
						break;
					default:
						this.cmbTimer.SelectedIndex = 5;
						break;
					}
				}
				else
				{
					// Older revisions have a 2-minute step at index 3 and no Custom entry. An
					// unknown interval shows as index 6, again the Leq15minutes slot.
					switch (tmrAChunk.Interval)
					{
					case TimerInterval.Leq1Second:
						this.cmbTimer.SelectedIndex = 0;
						break;
					case TimerInterval.Leq5Seconds:
						this.cmbTimer.SelectedIndex = 1;
						break;
					case TimerInterval.Leq1minutes:
						this.cmbTimer.SelectedIndex = 2;
						break;
					case TimerInterval.Leq2minutes:
						this.cmbTimer.SelectedIndex = 3;
						break;
					case TimerInterval.Leq5minutes:
						this.cmbTimer.SelectedIndex = 4;
						break;
					case TimerInterval.Leq10minutes:
						this.cmbTimer.SelectedIndex = 5;
						break;
					case TimerInterval.Leq15minutes:
						this.cmbTimer.SelectedIndex = 6;
						break;
					case TimerInterval.Leq30minutes:
						this.cmbTimer.SelectedIndex = 7;
						break;
					default:
						this.cmbTimer.SelectedIndex = 6;
						break;
					}
				}
				// Each of the four day-evening-night boxes is blanked first. It is filled only
				// when its stored value is at most 86400, converted with TimeSpan.FromSeconds:
				// 86400 shows as 1.00:00:00 and 27000 as 07:30:00. Larger values leave the box
				// empty.
				this.txtTimerDEN1.Text = "";
				this.txtTimerDEN2.Text = "";
				this.txtTimerDEN3.Text = "";
				this.txtTimerDEN4.Text = "";
				if (tmrAChunk.DayEveNightTimes[0] < 86401U)
				{
					this.txtTimerDEN1.Text = TimeSpan.FromSeconds((double)tmrAChunk.DayEveNightTimes[0]).ToString();
				}
				if (tmrAChunk.DayEveNightTimes[1] < 86401U)
				{
					this.txtTimerDEN2.Text = TimeSpan.FromSeconds((double)tmrAChunk.DayEveNightTimes[1]).ToString();
				}
				if (tmrAChunk.DayEveNightTimes[2] < 86401U)
				{
					this.txtTimerDEN3.Text = TimeSpan.FromSeconds((double)tmrAChunk.DayEveNightTimes[2]).ToString();
				}
				if (tmrAChunk.DayEveNightTimes[3] < 86401U)
				{
					this.txtTimerDEN4.Text = TimeSpan.FromSeconds((double)tmrAChunk.DayEveNightTimes[3]).ToString();
				}
			}
			// The capitalized Tmr key repeats the tmr mapping into the NN controls, with the same
			// index tables and unit rules. It raises the same isTmrRevD and isTmrRevC flags, so
			// either key alone can set them. Unlike tmr, it has no pause checkbox.
			if (settings.Chunks.ContainsKey("Tmr"))
			{
				TmrAChunk tmrAChunk2 = (TmrAChunk)settings.Chunks["Tmr"];
				TmrDChunk tmrDChunk2 = tmrAChunk2 as TmrDChunk;
				if (tmrDChunk2 != null)
				{
					this.isTmrRevD = true;
					int userSingleTimerLength2 = tmrDChunk2.UserSingleTimerLength;
					if (userSingleTimerLength2 % 60 == 0)
					{
						if (userSingleTimerLength2 / 60 % 60 == 0)
						{
							this.cmbSingleTimerCustomNN.SelectedIndex = 0;
							this.numSingleTimerCustomNN.Value = new double?((double)(userSingleTimerLength2 / 60 / 60));
						}
						else
						{
							this.cmbSingleTimerCustomNN.SelectedIndex = 1;
							this.numSingleTimerCustomNN.Value = new double?((double)(userSingleTimerLength2 / 60));
						}
					}
					else
					{
						this.cmbSingleTimerCustomNN.SelectedIndex = 2;
						this.numSingleTimerCustomNN.Value = new double?((double)userSingleTimerLength2);
					}
				}
				TmrCChunk tmrCChunk3 = tmrAChunk2 as TmrCChunk;
				if (tmrCChunk3 != null)
				{
					this.cmbTimerNN.Items.Remove(string.Format(Goldfish.Languages.Language.XMinutes, "10"));
					this.isTmrRevC = true;
					int userTimerLength = tmrCChunk3.UserTimerLength / 60;
					if (userTimerLength % 60 == 0)
					{
						this.cmbTimerCustomNN.SelectedIndex = 0;
						this.numTimerCustomNN.Value = new double?((double)(userTimerLength / 60));
					}
					else
					{
						this.cmbTimerCustomNN.SelectedIndex = 1;
						this.numTimerCustomNN.Value = new double?((double)userTimerLength);
					}
				}
				else
				{
					this.cmbTimerNN.Items.Remove(Goldfish.Languages.Language.Custom);
				}
				TmrBChunk tmrBChunk2 = tmrAChunk2 as TmrBChunk;
				if (tmrBChunk2 != null)
				{
					this.chkTimerNN.IsChecked = new bool?(false);
					this.chkRepeatTimerNN.IsChecked = new bool?(false);
					this.chkSingleTimerNN.IsChecked = new bool?(false);
					switch (tmrBChunk2.Mode)
					{
					case TimerMode.Repeat:
						this.chkRepeatTimerNN.IsChecked = new bool?(true);
						break;
					case TimerMode.Single:
						this.chkSingleTimerNN.IsChecked = new bool?(true);
						break;
					default:
						this.chkTimerNN.IsChecked = new bool?(true);
						break;
					}
					this.chkSingleTimerNN.IsEnabled = true;
				}
				else
				{
					this.chkTimerNN.IsChecked = new bool?(!tmrAChunk2.UseTimers);
					this.chkRepeatTimerNN.IsChecked = new bool?(tmrAChunk2.UseTimers);
					this.chkSingleTimerNN.IsEnabled = false;
				}
				TmrCChunk tmrCChunk4 = tmrAChunk2 as TmrCChunk;
				if (tmrCChunk4 != null)
				{
					switch (tmrCChunk4.Interval)
					{
					case TimerInterval.Leq1Second:
						this.cmbTimerNN.SelectedIndex = 0;
						break;
					case TimerInterval.Leq5Seconds:
						this.cmbTimerNN.SelectedIndex = 1;
						break;
					case TimerInterval.Leq1minutes:
						this.cmbTimerNN.SelectedIndex = 2;
						break;
					case TimerInterval.Leq5minutes:
						this.cmbTimerNN.SelectedIndex = 3;
						break;
					case TimerInterval.Leq10minutes:
						this.cmbTimerNN.SelectedIndex = 4;
						break;
					case TimerInterval.Leq15minutes:
						this.cmbTimerNN.SelectedIndex = 5;
						break;
					case TimerInterval.Leq30minutes:
						this.cmbTimerNN.SelectedIndex = 6;
						break;
					case TimerInterval.Custom:
						this.cmbTimerNN.SelectedIndex = 7;
						break;
					default:
						this.cmbTimerNN.SelectedIndex = 5;
						break;
					}
				}
				else
				{
					switch (tmrAChunk2.Interval)
					{
					case TimerInterval.Leq1Second:
						this.cmbTimerNN.SelectedIndex = 0;
						break;
					case TimerInterval.Leq5Seconds:
						this.cmbTimerNN.SelectedIndex = 1;
						break;
					case TimerInterval.Leq1minutes:
						this.cmbTimerNN.SelectedIndex = 2;
						break;
					case TimerInterval.Leq2minutes:
						this.cmbTimerNN.SelectedIndex = 3;
						break;
					case TimerInterval.Leq5minutes:
						this.cmbTimerNN.SelectedIndex = 4;
						break;
					case TimerInterval.Leq10minutes:
						this.cmbTimerNN.SelectedIndex = 5;
						break;
					case TimerInterval.Leq15minutes:
						this.cmbTimerNN.SelectedIndex = 6;
						break;
					case TimerInterval.Leq30minutes:
						this.cmbTimerNN.SelectedIndex = 7;
						break;
					default:
						this.cmbTimerNN.SelectedIndex = 6;
						break;
					}
				}
				this.txtTimerDEN1NN.Text = "";
				this.txtTimerDEN2NN.Text = "";
				this.txtTimerDEN3NN.Text = "";
				this.txtTimerDEN4NN.Text = "";
				if (tmrAChunk2.DayEveNightTimes[0] < 86401U)
				{
					this.txtTimerDEN1NN.Text = TimeSpan.FromSeconds((double)tmrAChunk2.DayEveNightTimes[0]).ToString();
				}
				if (tmrAChunk2.DayEveNightTimes[1] < 86401U)
				{
					this.txtTimerDEN2NN.Text = TimeSpan.FromSeconds((double)tmrAChunk2.DayEveNightTimes[1]).ToString();
				}
				if (tmrAChunk2.DayEveNightTimes[2] < 86401U)
				{
					this.txtTimerDEN3NN.Text = TimeSpan.FromSeconds((double)tmrAChunk2.DayEveNightTimes[2]).ToString();
				}
				if (tmrAChunk2.DayEveNightTimes[3] < 86401U)
				{
					this.txtTimerDEN4NN.Text = TimeSpan.FromSeconds((double)tmrAChunk2.DayEveNightTimes[3]).ToString();
				}
			}
			if (settings.Chunks.ContainsKey("io"))
			{
				IOAChunk ioachunk = (IOAChunk)settings.Chunks["io"];
				// The io chunk selects the two COM ports within the lists built near the top, so
				// it must run after those ItemsSource assignments.
				this.SelectComPorts(ioachunk.sComs0, ioachunk.sComs1);
				IOCChunk iocchunk;
				if ((iocchunk = (ioachunk as IOCChunk)) != null)
				{
					// AC output controls appear only for an IOCChunk, and ACOutLowLevels picks
					// which of the two level radios is checked.
					this.grpACOut.Visibility = Visibility.Visible;
					this.chkACOut.IsChecked = new bool?(iocchunk.ACOutOn);
					if (iocchunk.ACOutLowLevels)
					{
						this.radACLow.IsChecked = new bool?(true);
					}
					else
					{
						this.radACHigh.IsChecked = new bool?(true);
					}
					this.chkPlus20.IsChecked = new bool?(iocchunk.ACOutPlus20);
				}
			}
			if (settings.Chunks.ContainsKey("dc"))
			{
				// The DC group becomes visible whenever a dc chunk exists, and the data type is
				// matched by its enum name.
				this.grpDCOut.Visibility = Visibility.Visible;
				DCAChunk dcachunk = (DCAChunk)settings.Chunks["dc"];
				this.sldDCMult.Value = dcachunk.MultiplierPercentage;
				this.cmbDCType.SelectedItem = dcachunk.dataType.ToString();
			}
			if (settings.Chunks.ContainsKey("mod"))
			{
				ModAChunk modAChunk = (ModAChunk)settings.Chunks["mod"];
				this.txtDynamicServer.Text = modAChunk.ServerName;
				this.txtSMS.Text = modAChunk.PhoneNumber0;
				this.txtSMS2.Text = modAChunk.PhoneNumber1;
				this.txtSMS3.Text = modAChunk.PhoneNumber2;
				// The second and third SMS boxes use Hidden rather than Collapsed, so they keep
				// their layout space when empty. RefreshSMSButtons is called only after all three
				// numbers are in place.
				if (this.txtSMS2.Text.Length > 0)
				{
					this.txtSMS2.Visibility = Visibility.Visible;
				}
				else
				{
					this.txtSMS2.Visibility = Visibility.Hidden;
				}
				if (this.txtSMS3.Text.Length > 0)
				{
					this.txtSMS3.Visibility = Visibility.Visible;
				}
				else
				{
					this.txtSMS3.Visibility = Visibility.Hidden;
				}
				this.RefreshSMSButtons();
				// isModRevB is recorded for the capability pass at the end, which shows the
				// advanced modem group only when it is set. Cloud mode hides the SMS and firewall
				// grids; any other instruction selects direct mode and shows them.
				ModBChunk modBChunk = modAChunk as ModBChunk;
				if (modBChunk != null)
				{
					this.isModRevB = true;
					this.txtAPN.Text = modAChunk.APN;
					this.txtAPNUser.Text = modAChunk.APNUser;
					this.txtAPNPassword.Text = modBChunk.APNPassword;
					this.txtFirewallIP.Text = modBChunk.FirewallIP;
					this.txtFirewallNetMask.Text = modBChunk.FirewallMask;
					if (modBChunk.instruction == ModemInstruction.EmailIp)
					{
						this.radCloud.IsChecked = new bool?(true);
						this.grdSmsNumbers.Visibility = Visibility.Collapsed;
						this.grdFirewall.Visibility = Visibility.Collapsed;
					}
					else
					{
						this.radDirect.IsChecked = new bool?(true);
						this.grdSmsNumbers.Visibility = Visibility.Visible;
						this.grdFirewall.Visibility = Visibility.Visible;
					}
				}
			}
			if (settings.Chunks.ContainsKey("bat"))
			{
				// Both internal battery buttons are re-enabled before the shutdown voltage decides
				// which one to disable, so a disabled state from an earlier call is not kept. A
				// voltage of 7 selects index 0 and disables alkaline, 8 selects index 1 with both
				// buttons enabled, and 9.5 selects index 2 and disables lithium. Any other voltage
				// is handled like 7.
				this.grpBattery.Visibility = Visibility.Visible;
				this.btnInternalAlkaline.IsEnabled = true;
				this.btnInternalLithium.IsEnabled = true;
				BatAChunk batAChunk = (BatAChunk)settings.Chunks["bat"];
				if (batAChunk.ShutdownVoltage == 7f)
				{
					this.cmbBatteryType.SelectedIndex = 0;
					this.btnInternalAlkaline.IsEnabled = false;
				}
				else if (batAChunk.ShutdownVoltage == 8f)
				{
					this.cmbBatteryType.SelectedIndex = 1;
				}
				else if (batAChunk.ShutdownVoltage == 9.5f)
				{
					this.cmbBatteryType.SelectedIndex = 2;
					this.btnInternalLithium.IsEnabled = false;
				}
				else
				{
					this.cmbBatteryType.SelectedIndex = 0;
					this.btnInternalAlkaline.IsEnabled = false;
				}
			}
			else
			{
				this.grpBattery.Visibility = Visibility.Collapsed;
			}
			if (settings.Chunks.ContainsKey("ton"))
			{
				TonAChunk tonaChunk = (TonAChunk)settings.Chunks["ton"];
				// The switch has no default, so any other method leaves cmbDetectionType on its
				// current selection. The five thresholds are copied in every case.
				switch (tonaChunk.Method)
				{
				case ToneDetectionMethod.OneThird:
					this.cmbDetectionType.SelectedIndex = 0;
					break;
				case ToneDetectionMethod.Narrow:
					this.cmbDetectionType.SelectedIndex = 1;
					break;
				}
				this.numToneT1.Value = new double?((double)tonaChunk.ToneDetectionThreshold1);
				this.numToneT2.Value = new double?((double)tonaChunk.ToneDetectionThreshold2);
				this.numToneT3.Value = new double?((double)tonaChunk.ToneDetectionThreshold3);
				this.numToneT4.Value = new double?((double)tonaChunk.ToneDetectionThreshold4);
				this.numToneT5.Value = new double?((double)tonaChunk.ToneDetectionThreshold5);
			}
			if (settings.Chunks.ContainsKey("mov"))
			{
				MovAChunk movaChunk = (MovAChunk)settings.Chunks["mov"];
				// Both averaging periods are divided by 60 before display, and the frequency
				// weighting is matched by its enum name.
				this.numMovAvgPeriod1.Value = new double?((double)(movaChunk.avgPeriod1 / 60));
				this.numMovAvgPeriod2.Value = new double?((double)(movaChunk.avgPeriod2 / 60));
				this.cmbMovAvgFW.SelectedItem = movaChunk.freqWeighting.ToString();
			}
			if (settings.Chunks.ContainsKey("dgx"))
			{
				DgxAChunk dgxaChunk = (DgxAChunk)settings.Chunks["dgx"];
				this.chkDiagMode.IsChecked = new bool?(dgxaChunk.DiagModeEnabled);
			}
			if (settings.Chunks.ContainsKey("win"))
			{
				WinAChunk winaChunk = (WinAChunk)settings.Chunks["win"];
				this.chkAutoAudio.IsChecked = new bool?(winaChunk.AudioEnabled);
				this.numAutoAudioDuration.Value = new double?((double)winaChunk.AudioDuration);
			}
			// Triggers are loaded after every chunk above. The remaining code changes only
			// visibility, enablement and tabs, using the capability flags, instrument type,
			// firmware version and connection, so it runs for file loads too.
			this.LoadTriggers(settings);
			if (this.hasVoiceTag)
			{
				this.gridVoiceTag.Visibility = Visibility.Visible;
			}
			else
			{
				this.gridVoiceTag.Visibility = Visibility.Collapsed;
			}
			if (!this.hasLns)
			{
				// A missing capability removes a whole tab from tabSettings, while a missing
				// feature inside a tab only hides or collapses a group.
				this.tabSettings.Items.Remove(this.tabLn);
			}
			if (!this.hasLns2)
			{
				// The second Ln set uses Hidden, so its space in the tab is kept.
				this.grpLnSet2.Visibility = Visibility.Hidden;
			}
			// The timer grid is shown when either timer capability exists. The NN single-timer box
			// follows hasSingleTimer just like the main one, and Trojan Lite disables the interval
			// combos and custom timer groups for both sets.
			if (this.hasRepeatTimer || this.hasSingleTimer)
			{
				this.gridTimer.Visibility = Visibility.Visible;
				if (this.hasRepeatTimer)
				{
					this.chkRepeatTimer.Visibility = Visibility.Visible;
				}
				else
				{
					this.chkRepeatTimer.Visibility = Visibility.Collapsed;
				}
				if (this.hasSingleTimer)
				{
					this.chkSingleTimer.Visibility = Visibility.Visible;
					this.chkSingleTimerNN.Visibility = Visibility.Visible;
				}
				else
				{
					this.chkSingleTimer.Visibility = Visibility.Collapsed;
					this.chkSingleTimerNN.Visibility = Visibility.Collapsed;
				}
				if (this.isTrojanLite)
				{
					this.cmbTimer.IsEnabled = false;
					this.grpCustomTimer.IsEnabled = false;
					this.cmbTimerNN.IsEnabled = false;
					this.grpCustomTimerNN.IsEnabled = false;
				}
			}
			else
			{
				this.gridTimer.Visibility = Visibility.Collapsed;
			}
			if (!this.hasStorage)
			{
				this.tabSettings.Items.Remove(this.tabStorage);
			}
			if (!this.hasAudio)
			{
				this.tabSettings.Items.Remove(this.tabAudio);
			}
			if (this.hasTriggers)
			{
				this.gridTriggers.Visibility = Visibility.Visible;
			}
			else
			{
				this.gridTriggers.Visibility = Visibility.Collapsed;
			}
			if (!this.hasIntegrating)
			{
				this.tabSettings.Items.Remove(this.tabIntegrating);
			}
			if (!this.isNoiseNuisance)
			{
				this.tabSettings.Items.Remove(this.tabNN);
			}
			if (this.hasModem)
			{
				this.mnuKitMod.IsEnabled = true;
				this.grpCloud.Visibility = Visibility.Visible;
				// Advanced modem settings need a B modem chunk, and the cloud option is enabled
				// only from firmware 3.0 on.
				if (this.isModRevB)
				{
					this.grpModemAdvanced.Visibility = Visibility.Visible;
					this.radCloud.IsEnabled = (this.firmwareVersion >= new Version(3, 0));
				}
			}
			else
			{
				this.mnuKitMod.IsEnabled = false;
				this.tabSettings.Items.Remove(this.tabRemote);
			}
			if (this.hasPause)
			{
				this.gridPause.Visibility = Visibility.Visible;
				// The pause-during-single-timer row needs the pause capability, a tmr chunk of
				// revision D, the single-timer capability and a non-Nova instrument.
				if (settings.Chunks.ContainsKey("tmr") && settings.Chunks["tmr"] is TmrDChunk && this.hasSingleTimer && !(this.instrument is Nova))
				{
					this.grdPauseSingleTimer.Visibility = Visibility.Visible;
				}
			}
			if (this.hasToneDetection)
			{
				this.grpTone.Visibility = Visibility.Visible;
			}
			if (this.hasWindFarmMode)
			{
				this.grpWindFarm.Visibility = Visibility.Visible;
			}
			// A Nova shows its display-mode group and collapses the audio quality, kit and serial
			// port groups.
			if (this.instrument is Nova)
			{
				this.grpNovaDisplayMode.Visibility = Visibility.Visible;
				this.grdAudioQuality.Visibility = Visibility.Collapsed;
				this.grpKit.Visibility = Visibility.Collapsed;
				this.grpSerialPorts.Visibility = Visibility.Collapsed;
			}
			// The four battery-kit menu items share a single firmware gate at 3.0, using the same
			// Version ordering as above.
			if (this.firmwareVersion >= new Version(3, 0))
			{
				this.mnuKitNoMod_LiPo.IsEnabled = true;
				this.mnuKitNoMod_Lead.IsEnabled = true;
				this.mnuKitMod_LiPo.IsEnabled = true;
				this.mnuKitMod_Lead.IsEnabled = true;
			}
			else
			{
				this.mnuKitNoMod_LiPo.IsEnabled = false;
				this.mnuKitNoMod_Lead.IsEnabled = false;
				this.mnuKitMod_LiPo.IsEnabled = false;
				this.mnuKitMod_Lead.IsEnabled = false;
			}
			// The serial port, cloud, advanced modem and kit controls are enabled only over a
			// USB-MSD connection. On other connections they are disabled, and their visibility is
			// left unchanged.
			if (this.instrument.ConnectionTypeName == "USB-MSD")
			{
				this.grpSerialPorts.IsEnabled = true;
				this.grpCloud.IsEnabled = true;
				this.grpModemAdvanced.IsEnabled = true;
				this.btnKit.IsEnabled = true;
			}
			else
			{
				this.grpSerialPorts.IsEnabled = false;
				this.grpCloud.IsEnabled = false;
				this.grpModemAdvanced.IsEnabled = false;
				this.btnKit.IsEnabled = false;
			}
		}
	}
}
