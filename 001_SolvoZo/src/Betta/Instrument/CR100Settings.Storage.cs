/*
 * Turns the storage, timer, clock and display choices on this settings page into instrument values
 * and storage estimates. Combo selections become a storage interval, an audio quality and a
 * timed-measurement duration. These are pushed into ofs, and ofs returns the audio and
 * time-history durations shown beside the partition slider. Confirming the partition copies ofs's
 * quota and sets formatRequired. A format confirms with the user, closes the parent window, and
 * then runs Format on a BackgroundWorker. Format checks card status, pauses the instrument search,
 * disconnects, sends the format command, polls the settings file, and waits for an instrument with
 * the same serial number to reconnect.
 */
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.GFData;
using SolvoZo.GUILibrary;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using Telerik.Windows.Controls;
using MessageBox = System.Windows.Forms.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using DialogResult = System.Windows.Forms.DialogResult;
using System.Threading.Tasks;

namespace SolvoZo.Betta.Instrument
{
	public partial class CR100Settings : InstrumentSettings
	{
		/// <summary>
		/// Maps the time-history combo index to reca.StorageInterval, which GetDataRates turns into
		/// a rate as 1000 / interval. The newer list has an extra 100 entry at index 5, so higher
		/// indices shift by one between branches. For example, index 6 gives 62.5 on newer firmware
		/// but 10 on older. Any unmatched index, including -1 when nothing is selected, falls back
		/// to 1000.
		/// </summary>
		private void GetSelectedTimeHistRate(RecAChunk reca)
		{
			if (firmwareVersion > new Version(5, 0))
			{
				if (cmbTimeHistRate.SelectedIndex == 0) { reca.StorageInterval = 2000; }
				else if (cmbTimeHistRate.SelectedIndex == 1) { reca.StorageInterval = 1000; }
				else if (cmbTimeHistRate.SelectedIndex == 2) { reca.StorageInterval = 500; }
				else if (cmbTimeHistRate.SelectedIndex == 3) { reca.StorageInterval = 250; }
				else if (cmbTimeHistRate.SelectedIndex == 4) { reca.StorageInterval = 125; }
				else if (cmbTimeHistRate.SelectedIndex == 5) { reca.StorageInterval = 100; }
				else if (cmbTimeHistRate.SelectedIndex == 6) { reca.StorageInterval = 62.5f; }
				else if (cmbTimeHistRate.SelectedIndex == 7) { reca.StorageInterval = 10; }
				else { reca.StorageInterval = 1000; }
			}
			else
			{
				if (cmbTimeHistRate.SelectedIndex == 0) { reca.StorageInterval = 2000; }
				else if (cmbTimeHistRate.SelectedIndex == 1) { reca.StorageInterval = 1000; }
				else if (cmbTimeHistRate.SelectedIndex == 2) { reca.StorageInterval = 500; }
				else if (cmbTimeHistRate.SelectedIndex == 3) { reca.StorageInterval = 250; }
				else if (cmbTimeHistRate.SelectedIndex == 4) { reca.StorageInterval = 125; }
				else if (cmbTimeHistRate.SelectedIndex == 5) { reca.StorageInterval = 62.5f; }
				else if (cmbTimeHistRate.SelectedIndex == 6) { reca.StorageInterval = 10; }
				else { reca.StorageInterval = 1000; }
			}
		}

		/// <summary>
		/// SetClock runs on the thread pool, so the UI thread is not blocked while the instrument
		/// answers. After the await, Update runs back on the handler's context, so it can touch
		/// controls. A CommunicationException leaves timeOffset at its previous value.
		/// </summary>
		private async void btnSetClock_Click(object sender, RoutedEventArgs e)
		{
			await Task.Run(() =>
			{
				try
				{
					DateTime newTime = instrument.SetClock(DateTime.Now);
					// The offset is instrument time minus PC time. If the instrument returns
					// 12:00:03 while the PC reads 12:00:00, the offset is +3 s, and Update then
					// shows the set-clock button.
					timeOffset = newTime.Subtract(DateTime.Now);
				}
				catch (CommunicationException)
				{
				}
			});
			Update();
		}

		/// <summary>
		/// Returns the task so callers can await it before calling Update. It uses the same offset
		/// rule as btnSetClock_Click and the same silent handling of CommunicationException.
		/// </summary>
		private Task GetClock()
		{
			return Task.Run(() =>
			{
				try
				{
					DateTime instrumentTime = instrument.GetClock();
					timeOffset = instrumentTime.Subtract(DateTime.Now);
				}
				catch (CommunicationException)
				{
				}
			});
		}

		/// <summary>
		/// The brightness slider is usable only while auto brightness is off.
		/// </summary>
		private void chkAutoBright_Checked(object sender, RoutedEventArgs e)
		{
			if (chkAutoBright.IsChecked.Value)
			{
				sldBrightness.IsEnabled = false;
			}
			else
			{
				sldBrightness.IsEnabled = true;
			}
		}

		/// <summary>
		/// Custom shows both user groups for editing. Any other quick setting hides them and fills
		/// the integrator group from a predefined integrator instead.
		/// </summary>
		private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cmbQuickSetting.SelectedItem.ToString() == QuickSetting.Custom.ToString())
			{
				grpUserA.Visibility = Visibility.Visible;
				grpUserB.Visibility = Visibility.Visible;
			}
			else
			{
				grpUserA.Visibility = Visibility.Collapsed;
				grpUserB.Visibility = Visibility.Collapsed;

				ShowIntegratorSettings(cmbQuickSetting.SelectedItem.ToString());
			}
		}

		/// <summary>
		/// USER_D and USER_C both map to ISO_LAEQ. An unknown name returns before any control is
		/// touched, so the group keeps its earlier values. The combos are selected by string, so
		/// their items must match the ToString forms of the integrator fields.
		/// </summary>
		private void ShowIntegratorSettings(string intName)
		{
			Integrator i;
			if (intName == QuickSetting.USER_D.ToString()) { i = Integrator.ISO_LAEQ; }
			else if (intName == QuickSetting.USER_C.ToString()) { i = Integrator.ISO_LAEQ; }
			else if (intName == QuickSetting.MSHA_PEL.ToString()) { i = Integrator.MSHA_PEL; }
			else if (intName == QuickSetting.ACGIH.ToString()) { i = Integrator.ACGIH; }
			else if (intName == QuickSetting.OSHA82.ToString()) { i = Integrator.OSHA_PEL; }
			else { return; }

			txtIntegName.Text = i.name;
			grpInteg.Header = intName;

			cmbIntegExcRate.SelectedItem = i.exchangeRate.ToString();
			cmbIntegTW.SelectedItem = i.timeWeighting.ToString();
			cmbIntegFW.SelectedItem = i.freqWeighting.ToString();
			txtIntegTr.Text = i.threshold.ToString();
			txtIntegCT.Text = i.CriterionTimeHours.ToString();
			txtIntegCL.Text = i.criterionLevel.ToString();
		}

		private void formatQuick_Click(object sender, RoutedEventArgs e)
		{
			// No is the default button, so Yes must be chosen explicitly. The parent window is
			// closed before the format starts.
			if (MessageBox.Show(Goldfish.Languages.Language.ClearMemoryPrompt, Goldfish.Languages.Language.NoiseTools,
				   MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				ParentWindow.Close();
				DoFormat(true);
			}
		}

		private void DoFormat(bool quick)
		{
			// progress is a field shared with DoResizeFormat, and bw_RunWorkerCompleted closes
			// whichever popup it holds.
			progress = new ProgressPopup(Goldfish.Languages.Language.NoiseTools);
			progress.Status = Goldfish.Languages.Language.ClearingMemory;
			progress.Show();

			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += new DoWorkEventHandler(bw_DoWork);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
			// The quick flag travels as the worker argument and is read back from e.Argument in
			// bw_DoWork.
			bw.RunWorkerAsync(quick);
		}

		/// <summary>
		/// Runs once the work ends, whether the format succeeded, failed or threw, so the popup is
		/// always closed.
		/// </summary>
		void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			progress.Close();
		}

		/// <summary>
		/// Runs on the worker thread. Success requires that Format returns true and that the
		/// reformatted file system is then not reported as RESOURCE_STATE_FAILED. A
		/// TimeoutException from Format, or an IOException from the status query, counts as
		/// failure, and the user gets a single failure message.
		/// </summary>
		void bw_DoWork(object sender, DoWorkEventArgs e)
		{
			// The settings file sits under the instrument's device name, for example
			// DeviceName/setting. Format sends its commands through that path.
			string settingsFile = instrument.Connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "setting";
			bool success = false;

			try
			{
				SLM newInstrument;
				success = Format(out newInstrument, settingsFile, (bool)e.Argument);
				if (success)
				{
					// The path is rebuilt from the reconnected instrument's own connection,
					// because the instrument found after the format is the object returned by
					// WaitForInstrument, not the old one.
					settingsFile = newInstrument.Connection.ConnectionInfo.DeviceName + Path.DirectorySeparatorChar + "setting";
					try
					{
						if (CommandResponse(settingsFile, TALNERIA.CMD_STATUS_FILE_SYSTEM) == TALNERIA.RESOURCE_STATE_FAILED)
						{
							success = false;
						}
						else
						{
							success = true;
						}
					}
					catch (IOException)
					{
						success = false;
					}
				}
			}
			catch (TimeoutException)
			{
				success = false;
			}

			if (!success)
			{
				MessageBox.Show(Goldfish.Languages.Language.FormatFailed, Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		/// <summary>
		/// Same popup and completion handling as DoFormat, but the worker first restarts the
		/// instrument and then runs a non-quick format.
		/// </summary>
		private void DoResizeFormat()
		{
			progress = new ProgressPopup(Goldfish.Languages.Language.NoiseTools);
			progress.Status = Goldfish.Languages.Language.ClearingMemory;
			progress.Show();

			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += new DoWorkEventHandler(bw_DoWorkResize);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
			bw.RunWorkerAsync();
		}

		void bw_DoWorkResize(object sender, DoWorkEventArgs e)
		{
			// The sequence is: restart, wait 5 s, poll by serial number, and replace the
			// instrument field. After another 2 s, bw_DoWork runs with false, so the full format
			// command is used. bw_DoWork reads the replaced field when it builds its path.
			instrument.Restart();
			Thread.Sleep(5000);
			instrument = WaitForInstrument();
			Thread.Sleep(2000);
			bw_DoWork(sender, new DoWorkEventArgs(false));
		}

		/// <summary>
		/// newInstrument stays null on every false return. Both status checks run before anything
		/// is disconnected, so a missing or failed card, or failed factory settings, return false
		/// with the instrument still connected. An IOException after the search is paused restarts
		/// the search and returns false. Other exceptions propagate to bw_DoWork.
		/// </summary>
		private bool Format(out SLM newInstrument, string settingsFile, bool quick)
		{
			newInstrument = null;
			bool searchPaused = false;

			try
			{
				uint status = CommandResponse(settingsFile, TALNERIA.CMD_STATUS_CFCARD);
				if (status == TALNERIA.RESOURCE_STATE_DISCONNECTED || status == TALNERIA.RESOURCE_STATE_FAILED) //No card - Internal card requested
				{
					Console.WriteLine("Card not connected");
					return false;
				}

				status = CommandResponse(settingsFile, TALNERIA.CMD_STATUS_FACTORY_SETTINGS);
				if (status == TALNERIA.RESOURCE_STATE_FAILED)
				{
					Console.WriteLine("Factory settings are corrupt or not set");
					return false;
				}

				core.PauseInstrumentSearchAndClear();
				// Records that the search must be restarted if an IOException ends the format
				// early.
				searchPaused = true;
				instrument.Disconnect();
				Thread.Sleep(1000);

				//if disk is repartitioned the settings chunk will become invalid,
				//	so write value indicating quick or custom format
				if (quick)
				{
					Command(settingsFile, TALNERIA.CMD_FILE_SYSTEM_QUICK_FORMAT);
				}
				else
				{
					Command(settingsFile, TALNERIA.CMD_FILE_SYSTEM_FORMAT);
				}

				// The loop stops when the settings file no longer exists, or when it opens as a
				// valid settings stream. It also stops when opening fails with any message other
				// than the no-riff-chunk one. That one message keeps the poll going, once a
				// second.
				Thread.Sleep(5000);

				// Wait for update to finish by waiting for file to disappear
				try
				{
					while (File.Exists(settingsFile))
					{
						try
						{
							using (Stream file = CreateSettingsStream(settingsFile, FileAccess.Read))
							{
								break;
							}
						}
						catch (IOException except)
						{
							if (except.Message != "Invalid file format, no riff chunk")
							{
								break;
							}
						}
						Thread.Sleep(1000);
					}
				}
				catch (IOException)
				{ }

				// The flag is cleared once the search is running again, and before the blocking
				// wait for the reconnected instrument.
				Thread.Sleep(5000);
				core.RestartInstrumentSearch();
				searchPaused = false;
				newInstrument = WaitForInstrument();
				return true;
			}
			catch (IOException)
			{
				if (searchPaused)
				{
					core.RestartInstrumentSearch();
				}
			}
			return false;
		}

		/// <summary>
		/// The serial number is read once, before the loop, so matching uses the instrument that
		/// was connected when the wait began. Each pass sleeps 5 s and then scans core's connected
		/// list. There is no limit on passes, so the call returns only when a matching instrument
		/// appears.
		/// </summary>
		private SLM WaitForInstrument()
		{
			string sn = instrument.SerialNumber;
			SLM newInstrument = null;
			while (newInstrument == null)
			{
				Thread.Sleep(5000);
				foreach (SLM secondary in core.ConnectedInstrumentsList)
				{
					if (secondary.SerialNumber == sn)
					{
						newInstrument = secondary;
						break;
					}
				}
			}
			return newInstrument;
		}

		private void chkTimer_Checked(object sender, RoutedEventArgs e)
		{
			// The timer combo is enabled only when a repeat or single timer is checked and
			// isTrojanLite is false. The partitions are recalculated because the timer state
			// changes the time-history estimate.
			cmbTimer.IsEnabled = ((chkRepeatTimer.IsChecked.Value || chkSingleTimer.IsChecked.Value) && !isTrojanLite);
			SwitchCustomTimers();
			UpdatePartitions();
		}

		private void SwitchCustomTimers()
		{
			// Acts only when isTmrRevD is set and the custom group is already shown. Repeat wins
			// if both boxes are checked. With neither checked, the parent group is also collapsed,
			// so only a later cmbTimer change to index 7 shows it again.
			if (isTmrRevD && grpCustomTimer.Visibility == Visibility.Visible) //Show only one grid for SD - use existing grid for Repeat
			{                                                                    //grpCustomTimer is kept visible as parent grid
				if (chkRepeatTimer.IsChecked.Value)
				{
					grdTimerCustom.Visibility = Visibility.Visible;
					grdSingleTimerCustom.Visibility = Visibility.Collapsed;
				}
				else if (chkSingleTimer.IsChecked.Value)
				{
					grdTimerCustom.Visibility = Visibility.Collapsed;
					grdSingleTimerCustom.Visibility = Visibility.Visible;
				}
				else
				{
					grdTimerCustom.Visibility = Visibility.Collapsed;
					grdSingleTimerCustom.Visibility = Visibility.Collapsed;
					grpCustomTimer.Visibility = Visibility.Collapsed;
				}
			}
		}

		private void SwitchCustomTimersNN()
		{
			// Mirrors SwitchCustomTimers for the NN controls.
			if (isTmrRevD  && grpCustomTimerNN.Visibility == Visibility.Visible) //Show only one grid for SD - use existing grid for Repeat
			{                                                                    //grpCustomTimer is kept visible as parent grid
				if (chkRepeatTimerNN.IsChecked.Value)
				{
					grdTimerCustomNN.Visibility = Visibility.Visible;
					grdSingleTimerCustomNN.Visibility = Visibility.Collapsed;
				}
				else if (chkSingleTimerNN.IsChecked.Value)
				{
					grdTimerCustomNN.Visibility = Visibility.Collapsed;
					grdSingleTimerCustomNN.Visibility = Visibility.Visible;
				}
				else
				{
					grdTimerCustomNN.Visibility = Visibility.Collapsed;
					grdSingleTimerCustomNN.Visibility = Visibility.Collapsed;
					grpCustomTimerNN.Visibility = Visibility.Collapsed;
				}
			}
		}

		// If default does not have first column, then other logic will need to be altered
		private void cmbTimer_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Rev C layout: index 6 is DEN and index 7 is custom. Single timers cannot use DEN, so
			// index 6 is forced to 5. Setting SelectedIndex raises this handler again with index
			// 5, which collapses both groups and updates the partitions; hence the early return.
			if (isTmrRevC)
			{
				if (cmbTimer.SelectedIndex == 6) //Set to 1 HR for DEN Single Timer, as it doesn't have this value
				{
					if ((bool)chkSingleTimer.IsChecked)
					{
						cmbTimer.SelectedIndex = 5;
						return;
					}
				}
				if (cmbTimer.SelectedIndex == 6)
				{
					grpDENTimer.Visibility = Visibility.Visible;
					grpCustomTimer.Visibility = Visibility.Collapsed;
				}
				else if (cmbTimer.SelectedIndex == 7)
				{
					grpDENTimer.Visibility = Visibility.Collapsed;
					grpCustomTimer.Visibility = Visibility.Visible;
				}
				else
				{
					grpDENTimer.Visibility = Visibility.Collapsed;
					grpCustomTimer.Visibility = Visibility.Collapsed;
				}

				// Must follow the visibility changes above, because SwitchCustomTimers does
				// nothing unless grpCustomTimer is visible.
				SwitchCustomTimers();
			}
			else //Legacy SoundPro
			{
				// In the older layout, index 7 is DEN, and there is no custom entry to show.
				if (cmbTimer.SelectedIndex == 7)
				{
					grpDENTimer.Visibility = Visibility.Visible;
					grpCustomTimer.Visibility = Visibility.Collapsed;
				}
				else
				{
					grpDENTimer.Visibility = Visibility.Collapsed;
					grpCustomTimer.Visibility = Visibility.Collapsed;
				}
			}
			UpdatePartitions();
		}

		private void chkTimerNN_Checked(object sender, RoutedEventArgs e)
		{
			cmbTimerNN.IsEnabled = ((chkRepeatTimerNN.IsChecked.Value || chkSingleTimerNN.IsChecked.Value) && !isTrojanLite);
			SwitchCustomTimersNN();
		}

		// If default does not have first column, then other logic will need to be altered
		private void cmbTimerNN_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Same index rules as cmbTimer_SelectionChanged for the NN controls. This handler does
			// not update the partitions.
			if (isTmrRevC)
			{
				if (cmbTimerNN.SelectedIndex == 6) //Set to 1 HR for DEN Single Timer, as it doesn't have this value
				{
					if ((bool)chkSingleTimerNN.IsChecked)
					{
						cmbTimerNN.SelectedIndex = 5;
						return;
					}
				}
				if (cmbTimerNN.SelectedIndex == 6)
				{
					grpDENTimerNN.Visibility = Visibility.Visible;
					grpCustomTimerNN.Visibility = Visibility.Collapsed;
				}
				else if (cmbTimerNN.SelectedIndex == 7)
				{
					grpDENTimerNN.Visibility = Visibility.Collapsed;
					grpCustomTimerNN.Visibility = Visibility.Visible;
				}
				else
				{
					grpDENTimerNN.Visibility = Visibility.Collapsed;
					grpCustomTimerNN.Visibility = Visibility.Collapsed;
				}

				SwitchCustomTimersNN();
			}
			else //Legacy SoundPro
			{
				if (cmbTimerNN.SelectedIndex == 7)
				{
					grpDENTimerNN.Visibility = Visibility.Visible;
					grpCustomTimerNN.Visibility = Visibility.Collapsed;
				}
				else
				{
					grpDENTimerNN.Visibility = Visibility.Collapsed;
					grpCustomTimerNN.Visibility = Visibility.Collapsed;
				}
			}
		}

		private void cmbDimTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Keeps the dim time index no later than the screen-saver index by raising the screen
			// saver. Dim index 3 maps to screen saver 5, and any other index maps to the same
			// index; for example, dim 2 with screen saver 1 sets screen saver 2. The resulting
			// screen-saver event then finds dim ≤ screen saver and changes nothing.
			if (cmbDimTime.SelectedIndex > cmbScreenSaver.SelectedIndex)
			{
				if (cmbDimTime.SelectedIndex == 3)
				{
					cmbScreenSaver.SelectedIndex = 5;
				}
				else
				{
					cmbScreenSaver.SelectedIndex = cmbDimTime.SelectedIndex;
				}
			}
		}

		private void cmbScreenSaver_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The reverse rule: lowering the screen saver below the dim time pulls the dim time
			// down, capped at 3. For example, screen saver 1 with dim 2 sets dim 1.
			if (cmbDimTime.SelectedIndex > cmbScreenSaver.SelectedIndex)
			{
				if (cmbScreenSaver.SelectedIndex > 3)
				{
					cmbDimTime.SelectedIndex = 3;
				}
				else
				{
					cmbDimTime.SelectedIndex = cmbScreenSaver.SelectedIndex;
				}
			}
		}

		public override void Update()
		{
			// Shows the PC clock shifted by the stored offset as the instrument's time. The
			// set-clock button appears only for drift of at least 2 s either way: -1.5 s keeps it
			// hidden, while -2 s shows it.
			txtTime.Text = DateTime.Now.Add(timeOffset).ToString();

			if (Math.Abs(timeOffset.TotalSeconds) >= 2)
			{
				btnSetClock.Visibility = Visibility.Visible;
			}
			else
			{
				btnSetClock.Visibility = Visibility.Collapsed;
			}
		}

		private void numAction1_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			// Keeps numAction1 ≤ numAction2 by raising numAction2. Events that arrive while either
			// control is unassigned, or while either value is null, change nothing. The resulting
			// numAction2 event finds equal values and stops.
			if (numAction1 != null && numAction2 != null)
			{
				double? val1 = numAction1.Value;
				double? val2 = numAction2.Value;

				if (val1 > val2 && val1.HasValue && val2.HasValue)
				{
					numAction2.Value = numAction1.Value;
				}
			}
		}

		private void numAction2_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			if (numAction1 != null && numAction2 != null)
			{
				// The locals are swapped here: val1 is numAction2 and val2 is numAction1. Lowering
				// numAction2 below numAction1 pulls numAction1 down to match.
				double? val1 = numAction2.Value;
				double? val2 = numAction1.Value;

				if (val1 < val2 && val1.HasValue && val2.HasValue)
				{
					numAction1.Value = numAction2.Value;
				}
			}
		}

		private void cmbLnDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Time weighting can be chosen only for the DATA data type.
			cmbLnTimeWeighting.IsEnabled = cmbLnDataType.SelectedItem.ToString() == LNDataType.DATA.ToString();
		}

		private void cmbLn2DataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			cmbLn2TimeWeighting.IsEnabled = cmbLn2DataType.SelectedItem.ToString() == LNDataType.DATA.ToString();
		}

		/// <summary>
		/// A new value above 0.95 is capped, unless the old value was exactly 0.5. For example, 0.6
		/// → 0.97 becomes 0.95, but 0.5 → 0.97 stays. Setting the value re-raises this handler with
		/// 0.95, which is not above the cap, so that pass updates the partitions and enables the
		/// confirm button.
		/// </summary>
		private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// prevent the audio partition being hogged by the time history
			if (e.OldValue != 0.5 && e.NewValue > 0.95)
			{
				sldPartition.Value = 0.95f;
			}
			else
			{
				UpdatePartitions();

				try
				{
					btnConfirmPartition.IsEnabled = true;
				}
				catch (NullReferenceException)
				{ }
			}
		}

		/// <summary>
		/// Clone takes a separate array, so later slider moves that change ofs's quota do not alter
		/// the confirmed sizes.
		/// </summary>
		private void btnConfirmPartition_Click(object sender, RoutedEventArgs e)
		{
			// The planned partition sizes are written by the next save, which then formats.
			quota = (ushort[])ofs.GetQuota.Clone();
			formatRequired = true;
			btnConfirmPartition.IsEnabled = false;
		}

		/// <summary>
		/// Does nothing while the partition group is hidden. The slider is the audio fraction, and
		/// time history gets the rest; 0.7 shows 70% and 30%. A NullReferenceException, for example
		/// from a missing selection, abandons the update and leaves the labels as they were.
		/// </summary>
		private void UpdatePartitions()
		{
			try
			{
				if (grpPartition.Visibility != Visibility.Visible)
				{
					return;
				}

				lblAudioPartition.Text = Math.Round(sldPartition.Value * 100) + "%";
				lblTimeHistoryPartition.Text = Math.Round((1 - sldPartition.Value) * 100) + "%";

				TimeSpan audioDuration, timeHistoryDuration;
				CalculatePartitions(sldPartition.Value, out audioDuration, out timeHistoryDuration);

				// update the UI
				lblAudioDuration.Text = DisplayPartitionTime(audioDuration);
				lblTimeHistoryDuration.Text = DisplayPartitionTime(timeHistoryDuration);

				// With chkTimer checked, the plain info text is used. With it unchecked, the timer
				// text is used: a custom timer gets a built duration string, and otherwise the
				// combo item is shown. If the custom value is empty, the label is left unchanged.
				if (chkTimer.IsChecked == true)
				{
					lblPartitionInfo.Text = string.Format(Goldfish.Languages.Language.PartitionInfo, cmbAudioQuality.SelectedItem.ToString(), cmbTimeHistRate.SelectedItem.ToString());
				}
				else
				{
					TmrAChunk tmrChunk = (TmrAChunk)settings.Chunks["tmr"];
					if (tmrChunk is TmrCChunk && cmbTimer.SelectedIndex == 7) //If custom selected
					{
						if (numTimerCustom.Value.HasValue)
						{
							string selection;
							int durationVal = (int)numTimerCustom.Value.Value;
							// For the repeat timer, unit index 0 means hours and any other index
							// means minutes. For an SD single timer, index 0 means hours, 1 means
							// minutes, and anything else means seconds. For example, 30 with index
							// 2 formats as 30 seconds.
							bool isHours = cmbTimerCustom.SelectedIndex == 0;
							bool isMins = true;

							if (tmrChunk is TmrDChunk) //If SD, selectable between Custom and Single Timers
							{
								if (chkSingleTimer.IsChecked == true && numSingleTimerCustom.Value.HasValue)
								{
									durationVal = (int)numSingleTimerCustom.Value.Value;
									isHours = cmbSingleTimerCustom.SelectedIndex == 0;
									isMins = cmbSingleTimerCustom.SelectedIndex == 1;
								}
							}

							if (isHours)
							{
								// Values of 0 and 1 both take the singular text.
								if (durationVal <= 1)
								{
									selection = string.Format(Goldfish.Languages.Language.XHour, durationVal);
								}
								else
								{
									selection = string.Format(Goldfish.Languages.Language.XHours, durationVal);
								}
							}
							else if (isMins)
							{
								if (durationVal <= 1)
								{
									selection = string.Format(Goldfish.Languages.Language.XMinute, durationVal);
								}
								else
								{
									selection = string.Format(Goldfish.Languages.Language.XMinutes, durationVal);
								}
							}
							else //Is seconds
							{
								if (durationVal <= 1)
								{
									selection = string.Format(Goldfish.Languages.Language.XSecond, durationVal);
								}
								else
								{
									selection = string.Format(Goldfish.Languages.Language.XSeconds, durationVal);
								}
							}

							lblPartitionInfo.Text = string.Format(Goldfish.Languages.Language.PartitionInfoWithTimers, cmbAudioQuality.SelectedItem.ToString(), cmbTimeHistRate.SelectedItem.ToString(), 
								selection);
						}
					}
					else
					{
						lblPartitionInfo.Text = string.Format(Goldfish.Languages.Language.PartitionInfoWithTimers, cmbAudioQuality.SelectedItem.ToString(), cmbTimeHistRate.SelectedItem.ToString(),
							cmbTimer.SelectedItem.ToString());
					}
				}
			}
			catch (NullReferenceException)
			{ }
		}

		/// <summary>
		/// At 2 days or more, the text shows days plus whole hours and drops the minutes; 2 d 5 h
		/// 40 m gives ~2 days 5 hours. Below that, it shows total hours with the minutes rounded
		/// down to a quarter hour; 1 d 3 h 44 m gives ~27 hours 30 minutes. A 10-minute span shows
		/// only 0 hours.
		/// </summary>
		private static string DisplayPartitionTime(TimeSpan time)
		{
			StringBuilder sb = new StringBuilder();

			if (time.Days >= 2)
			{
				sb.Append("~");
				sb.Append(string.Format(Goldfish.Languages.Language.XDays, time.Days));
				if (time.Hours > 0)
				{
					sb.Append(" " + string.Format(Goldfish.Languages.Language.XHours, time.Hours));
				}
			}
			else
			{
				sb.Append("~");
				sb.Append(string.Format(Goldfish.Languages.Language.XHours, (int)time.TotalHours));

				int mins = time.Minutes / 15 * 15;

				if (mins > 0)
				{
					sb.Append(" " + string.Format(Goldfish.Languages.Language.XMinutes, mins));
				}
			}

			return sb.ToString();
		}

		private void CalculatePartitions(double audioPartitionPercent, out TimeSpan audioDuration, out TimeSpan timeHistoryDuration)
		{
			// The slider fraction is scaled and truncated; 0.5 gives 511, and 0.95 gives 970. The
			// steps run in a set order: quota, then rates and timer, then OptimiseTime, and only
			// then are the durations read back.
			ofs.AudioQuota = (ushort)(1022 * audioPartitionPercent);

			GetDataRates();
			GetTimerDuration();

			ofs.OptimiseTime();

			ShowStorageCapacity(out audioDuration, out timeHistoryDuration);
		}

		private void GetDataRates()
		{
			// A scratch chunk is used only to reuse GetSelectedTimeHistRate. A 62.5 interval gives
			// a rate of 16, and 2000 gives 0.5.
			RecAChunk reca = new RecAChunk();
			GetSelectedTimeHistRate(reca);
			ofs.TimeHistoryRate = 1000 / reca.StorageInterval;

			// Newer firmware offers CD, WB and Med; older firmware offers CD and Med. An unmatched
			// index leaves ofs.AudioQuality unchanged.
			if (firmwareVersion > new Version(5, 0))
			{
				if (cmbAudioQuality.SelectedIndex == 0)
				{
					ofs.AudioQuality = AudioQuality.CD;
				}
				else if (cmbAudioQuality.SelectedIndex == 1)
				{
					ofs.AudioQuality = AudioQuality.WB;
				}
				else if (cmbAudioQuality.SelectedIndex == 2)
				{
					ofs.AudioQuality = AudioQuality.Med;
				}
			}
			else
			{
				if (cmbAudioQuality.SelectedIndex == 0)
				{
					ofs.AudioQuality = AudioQuality.CD;
				}
				else if (cmbAudioQuality.SelectedIndex == 1)
				{
					ofs.AudioQuality = AudioQuality.Med;
				}
			}
		}

		/// <summary>
		/// Sets ofs.TimedMeasurementDuration in seconds. A checked chkTimer and the DEN entry both
		/// give 0, which ShowStorageCapacity treats as untimed.
		/// </summary>
		private void GetTimerDuration()
		{
			double duration;
			if (chkTimer.IsChecked == false)
			{
				TmrAChunk tmrChunk = (TmrAChunk)settings.Chunks["tmr"];

				if (tmrChunk is TmrCChunk) //If rev C
				{
					switch (cmbTimer.SelectedIndex)
					{
						case 0:               //1 min
							ofs.TimedMeasurementDuration = 60;
							break;
						case 1:               //2 mins
							ofs.TimedMeasurementDuration = 120;
							break;
						case 2:               //5 mins
							ofs.TimedMeasurementDuration = 300;
							break;
						case 3:               //15 mins
							ofs.TimedMeasurementDuration = 900;
							break;
						case 4:               //30 mins
							ofs.TimedMeasurementDuration = 1800;
							break;
						case 5:               //1 hr
							ofs.TimedMeasurementDuration = 3600;
							break;
						case 6:               //DEN - 12 hrs
							ofs.TimedMeasurementDuration = 0;
							break;
						case 7:               //Custom
							// The value is truncated to an integer before scaling, so 1.9 hours
							// becomes 3600. An empty custom value leaves the previous duration in
							// ofs.
							if (numTimerCustom.Value.HasValue)
							{
								if (cmbTimerCustom.SelectedIndex == 0)
								{
									duration = (Int32)numTimerCustom.Value.Value * 60 * 60;
								}
								else //Mins selected
								{
									duration = (Int32)numTimerCustom.Value.Value * 60;
								}
								ofs.TimedMeasurementDuration = (Int32)duration;
							}

							// For SD, a checked single timer with a value overrides the repeat
							// value. Unit index 2 or higher counts the value as seconds.
							if (tmrChunk is TmrDChunk) //If SD, selectable between Custom and Single Timers
							{
								if (chkSingleTimer.IsChecked == true && numSingleTimerCustom.Value.HasValue)
								{
									if (cmbSingleTimerCustom.SelectedIndex == 0)
									{
										duration = (Int32)numSingleTimerCustom.Value.Value * 60 * 60;
									}
									else if (cmbSingleTimerCustom.SelectedIndex == 1) //Mins selected
									{
										duration = (Int32)numSingleTimerCustom.Value.Value * 60;
									}
									else
									{
										duration = (Int32)numSingleTimerCustom.Value.Value;
									}

									ofs.TimedMeasurementDuration = (Int32)duration;
								}
							}
							break;
						default:              //Indicates issue, fallback to 1 hour
							ofs.TimedMeasurementDuration = 3600;
							break;
					}
				}
				else //Legacy SoundPro duration values
				{
					switch (cmbTimer.SelectedIndex)
					{
						case 0:               //1 min
							ofs.TimedMeasurementDuration = 60;
							break;
						case 1:               //2 mins
							ofs.TimedMeasurementDuration = 120;
							break;
						case 2:               //5 mins
							ofs.TimedMeasurementDuration = 300;
							break;
						case 3:               //10 mins
							ofs.TimedMeasurementDuration = 600;
							break;
						case 4:               //15 mins
							ofs.TimedMeasurementDuration = 900;
							break;
						case 5:               //30 mins
							ofs.TimedMeasurementDuration = 1800;
							break;
						case 6:               //1 hr
							ofs.TimedMeasurementDuration = 3600;
							break;
						case 7:               //DEN - 12 hrs
							ofs.TimedMeasurementDuration = 0;
							break;
						default:              //Indicates issue, fallback to 1 hour
							ofs.TimedMeasurementDuration = 3600;
							break;
					}
				}
			}
			else
			{
				ofs.TimedMeasurementDuration = 0;
			}
		}

		/// <summary>
		/// Partition 0 gives the audio duration. For an untimed measurement, the time-history
		/// capacity is the smallest duration among used partitions from 1 up, skipping 5. A zero
		/// result counts as unset, so the next used partition replaces it.
		/// </summary>
		private void ShowStorageCapacity(out TimeSpan audioDuration, out TimeSpan timeHistoryDuration)
		{
			audioDuration = TimeSpan.Zero;
			timeHistoryDuration = TimeSpan.Zero;

			audioDuration = ofs.CalculatePartitionDuration(0);

			if (ofs.TimedMeasurementDuration == 0)
			{
				for (int partition = 1; partition < ofs.GetQuota.Length; partition++)
				{
					if (ofs.Used[partition] && partition != 5)
					{
						TimeSpan duration = ofs.CalculatePartitionDuration(partition);
						if (timeHistoryDuration == TimeSpan.Zero || duration < timeHistoryDuration)
						{
							timeHistoryDuration = duration;
						}
					}
				}
			}
			else
			{
				// A timed measurement gives count × duration in seconds, truncated after the
				// multiply. For example, 24 × 3600 is one day, and 2.5 × 60 is 150 s.
				float count = ofs.TimedMeasurementsCount;
				timeHistoryDuration = new TimeSpan(0, 0, (int)(count * ofs.TimedMeasurementDuration));
			}
		}

		private void cmbAudioQuality_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdatePartitions();

		}

		private void cmbTimeHistRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdatePartitions();
		}

		/// <summary>
		/// LimitTimerDuration runs with the unit combo before the partitions are recalculated, so
		/// the estimate uses the limited value.
		/// </summary>
		private void numTimerCustom_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			LimitTimerDuration(cmbTimerCustom, numTimerCustom);
			UpdatePartitions();
		}

		private void numTimerCustomNN_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			// Uses the NN single-timer controls, and the partitions are not recalculated for NN.
			LimitTimerDuration(cmbSingleTimerCustomNN, numSingleTimerCustomNN);
		}
	}
}
