/*
 * Walks the user through a speaker calibration wizard. Each Next click calls ChangeStage, which
 * advances the integer stage field and updates the prompt. At stage 2 it plays a generated tone
 * through the chosen WaveOut device and starts a 1.5 second timer. Each tick reads the meter's LAS
 * live value and nudges the playback scale factor toward 70. After five consecutive readings
 * within 0.5 of 70, it stores the scale factor and device number on the core. The timer runs on a
 * worker thread, so it sets stage itself and then marshals player disposal and ChangeStage onto
 * the UI thread through the Dispatcher.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for CalibrateSpeakers.xaml
	/// </summary>
	public partial class CalibrateSpeakers : Window
	{
		#region Fields + Properties

		/// <summary>
		/// Upper limit for the playback scale factor; if the meter still reads below 70 once the
		/// volume reaches it, the user is asked to turn the speakers up.
		/// </summary>
		private const float MAX_VOLUME = 0.7f;
		private const string LOGGER_CATEGORY_ERROR = "Error.CalibrateSpeakers";

		private GoldfishCore core;

		/// <summary>
		/// Wizard step used by ChangeStage: 0 to 2 are setup prompts, 3 is calibrating and 4 is
		/// finished. 5 and 6 ask for a louder speaker setting, 7 is failure and 8 asks for a
		/// quieter one. Stages 5 to 8 are set from the timer before ChangeStage runs.
		/// </summary>
		private int stage;
		private SLM instrument;
		private System.Timers.Timer timer;

		WaveOut outputDevice;
		IWavePlayer wavePlayer;
		AmplifyPlaybackStream stream;

		/// <summary>
		/// Scale factor applied to the generated tone; it restarts at 0.1 on each calibration run
		/// and is stored on the core on success.
		/// </summary>
		float currentVolume;
		/// <summary>
		/// Record which louder-speaker prompts have already been shown, so a third too-quiet result
		/// ends in failure instead of another prompt.
		/// </summary>
		bool stage5Done;
		bool stage6Done;

		/// <summary>
		/// Count of consecutive readings within 69.5 to 70.5; five are needed to accept the
		/// calibration.
		/// </summary>
		int stableCount;

		#endregion

		#region Window

		public CalibrateSpeakers(GoldfishCore core)
		{
			this.InitializeComponent();
			this.core = core;

			// The previous calibration and device are cleared, so they stay null unless this
			// wizard finishes successfully.
			core.SpeakerCalibration = null;
			core.AudioDevice = null;

			CommonTasks.AddUpdateTask(GetType().Name, "", Languages.Language.TaskCalibrateSpeakers, "", "speaker");
		}

		#endregion

		#region Event Handling

		/// <summary>
		/// Called when [loaded].
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.Title = Languages.Language.SpeakerCalibration;
			this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

			txtTitle.Text = Languages.Language.SpeakerCalibrationWizard;
			btnNext.Content = Squid.Languages.Language.Next;

			this.groupBox1.Header = Languages.Language.SoundLevelMeter;
			this.groupBox2.Header = Languages.Language.AudioOutputDevice;
			this.expAdvanced.Header = Squid.Languages.Language.Advanced;

			proCalibrating.Visibility = Visibility.Collapsed;

			// The bar shows the latest meter reading through SetProgress, with 70 as the target;
			// readings below 40 or above 70 show as an empty or full bar.
			proCalibrating.Maximum = 70;
			proCalibrating.Minimum = 40;
			proCalibrating.Value = 40;

			timer = new System.Timers.Timer(1500);
			timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);

			// The list index matches the WaveOut device number, which is why stage 2 uses the
			// combo box's SelectedIndex as DeviceNumber.
			List<string> devices = new List<string>();
			for (int i = 0; i < WaveOut.DeviceCount; i++)
			{
				devices.Add(WaveOut.GetCapabilities(i).ProductName);
			}
			cmbOutputDevice.ItemsSource = devices;

			cmbInstrument.ItemsSource = core.ConnectedInstrumentsList;

			// With no output device or no instrument, the wizard stops here with Next disabled, so
			// ChangeStage never runs.
			if (devices.Count < 1)
			{
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("warning")));
				txtDescription.Text = Languages.Language.NoAudioOutput;
				btnNext.IsEnabled = false;
				return;
			}

			if (core.ConnectedInstrumentsList.Length < 1)
			{
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("warning")));
				txtDescription.Text = Languages.Language.NoInstrumentsConnected;
				btnNext.IsEnabled = false;
				return;
			}

			cmbOutputDevice.SelectedIndex = 0;
			cmbInstrument.SelectedIndex = 0;

			if (devices.Count == 1)
			{
				cmbOutputDevice.IsEnabled = false;
			}

			if (core.ConnectedInstrumentsList.Length == 1)
			{
				cmbInstrument.IsEnabled = false;
			}

			// The advanced section only holds the two choosers, so it is disabled when neither
			// offers a choice.
			if (!cmbInstrument.IsEnabled && !cmbOutputDevice.IsEnabled)
			{
				expAdvanced.IsEnabled = false;
			}

			txtTitle.Text = Languages.Language.AdjustWindowsVolume;
			imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("windows_volume")));
			txtDescription.Text = Languages.Language.AdjustWindowsVolume100;
		}

		/// <summary>
		/// Handles the Click event of the btnNext control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void button1_Click(object sender, RoutedEventArgs e)
		{
			ChangeStage();
		}

		/// <summary>
		/// Changes the stage of the calibration.
		/// </summary>
		private void ChangeStage()
		{
			if (stage == 0)
			{
				txtTitle.Text = Languages.Language.AdjustSpeakerVolume;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("speaker_volume")));
				txtDescription.Text = Languages.Language.AdjustVolume50;
				stage = 1;
			}
			else if (stage == 1)
			{
				txtTitle.Text = Languages.Language.PositionSLM;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("position_meter")));
				txtDescription.Text = Languages.Language.PositionSLMDescription;
				stage = 2;

				// Live LAS data starts here, before playback, so that timer_Elapsed can find the
				// value in instrument.LiveData.
				instrument = (SLM)cmbInstrument.SelectedItem;
				instrument.StartLiveData(new string[] { "LAS" });
			}
			else if (stage == 2)
			{
				txtTitle.Text = Squid.Languages.Language.Calibrating;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("calibration_playback")));
				txtDescription.Text = Languages.Language.PleaseWait;
				proCalibrating.Visibility = Visibility.Visible;
				stage = 3;
				btnNext.IsEnabled = false;
				expAdvanced.IsEnabled = false;

				// Each run, including retries after stages 5, 6 and 8, restarts from a low level
				// with a new player.
				currentVolume = 0.1f;

				try
				{
					outputDevice = new WaveOut(WaveCallbackInfo.NewWindow());
					outputDevice.DeviceNumber = cmbOutputDevice.SelectedIndex;
					wavePlayer = outputDevice;
					
					var wave = new GeneratedWaveStream();
					stream = new AmplifyPlaybackStream(wave);
					stream.ScaleFactor = currentVolume;


					wavePlayer.Init(stream);
					wavePlayer.Play();
				}
				catch (Exception ex)
				{
					Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					// If the player cannot be created, the wizard stays on this step with Next
					// disabled and the timer not started.
					return;
				}

				timer.Start();				
			}
			else if (stage == 3)
			{
				// Reached only from timer_Elapsed after five stable readings, since Next is
				// disabled during calibration.
				timer.Stop();
				stage = 4;

				txtTitle.Text = Languages.Language.Finished;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick_big")));
				txtDescription.Text = Languages.Language.SpeakerCalibrationSuccessful;
				proCalibrating.Visibility = Visibility.Collapsed;
				btnNext.IsEnabled = true;
				btnNext.Content = Squid.Languages.Language.Close;
			}
			else if (stage == 4)
			{
				this.Close();
			}
			else if (stage == 5)
			{
				timer.Stop();

				stage5Done = true;
				// Returning to stage 2 makes the next click restart playback after the user has
				// raised the speaker volume.
				stage = 2;

				txtTitle.Text = Languages.Language.AdjustSpeakerVolume;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("speaker_volume")));
				txtDescription.Text = Languages.Language.AdjustVolume75;
				proCalibrating.Visibility = Visibility.Collapsed;

				btnNext.IsEnabled = true;
			}
			else if (stage == 6)
			{
				timer.Stop();

				stage6Done = true;
				stage = 2;

				txtTitle.Text = Languages.Language.AdjustSpeakerVolume;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("speaker_volume")));
				txtDescription.Text = Languages.Language.AdjustVolume100;
				proCalibrating.Visibility = Visibility.Collapsed;

				btnNext.IsEnabled = true;
			}
			else if (stage == 7)
			{
				timer.Stop();
				stage = 4;

				txtTitle.Text = Languages.Language.Finished;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("warning")));
				txtDescription.Text = Languages.Language.SpeakerCalibrationFailed;
				proCalibrating.Visibility = Visibility.Collapsed;

				btnNext.IsEnabled = true;
				btnNext.Content = Squid.Languages.Language.Close;
			}
			else if (stage == 8)
			{
				timer.Stop();
				stage = 2;

				txtTitle.Text = Languages.Language.AdjustSpeakerVolume;
				imgWizardIcon.Source = new BitmapImage(new Uri(ImageManager.GetPath("speaker_volume")));
				txtDescription.Text = Languages.Language.AdjustVolumeTooHigh;
				proCalibrating.Visibility = Visibility.Collapsed;

				btnNext.IsEnabled = true;
			}
		}

		/// <summary>
		/// Handles the Closing event of the window control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.ComponentModel.CancelEventArgs"/> instance containing the event data.</param>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				if (instrument != null)
				{
					instrument.StopLiveData();
				}
			}
			catch (CommunicationException)
			{
			}

			if (wavePlayer != null)
			{
				wavePlayer.Dispose();
			}

			timer.Stop();
			timer.Dispose();
			timer.Elapsed -= new System.Timers.ElapsedEventHandler(timer_Elapsed);
		}

		#endregion

		#region Methods

		void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// The timer is stopped while a reading is handled so that ticks cannot overlap; every
			// path that continues calibration starts it again.
			timer.Stop();

			float LAS = float.NaN;

			// Takes the first LAS value, rounded to one decimal. If none is present, LAS stays NaN
			// and the tick just reapplies the current volume and waits for the next reading.
			foreach (AcousticValue val in instrument.LiveData)
			{
				if (val.Name == "LAS")
				{
					LAS = (float)Math.Round(ValueHelper.ToSingle(val), 1);
					break;
				}
			}

			if (!float.IsNaN(LAS))
			{
				this.Dispatcher.Invoke(new Action<float>(SetProgress), LAS);

				if (LAS >= 69.5f && LAS <= 70.5f)
				{
					stableCount++;

					// Any reading outside the window resets stableCount, so five in a row at 1.5 s
					// intervals means about 7.5 s of steady level.
					if (stableCount >= 5)
					{
						core.SpeakerCalibration = currentVolume;
						core.AudioDevice = outputDevice.DeviceNumber;

						this.Dispatcher.Invoke(new Action(() =>
						{
							wavePlayer.Stop();
							wavePlayer.Dispose();
						}));

						this.Dispatcher.Invoke(new Action(ChangeStage));
						return;
					}
					else
						timer.Start();
				}
				else
				{
					// Only readings below 69.5 reach here with LAS < 70, meaning the tone is still
					// too quiet at the maximum scale factor; the next prompt depends on which
					// louder-speaker prompts were already shown.
					if (LAS < 70 && currentVolume >= MAX_VOLUME)
					{
						this.Dispatcher.Invoke(new Action(() =>
						{
							wavePlayer.Stop();
							wavePlayer.Dispose();
						}));

						if (stage5Done && stage6Done)
							stage = 7;
						else if (stage5Done)
							stage = 6;
						else
							stage = 5;

						stableCount = 0;
						this.Dispatcher.Invoke(new Action(ChangeStage));

						return;
					}
					else if (currentVolume <= 0)
					{
						TooHigh();
						return;
					}
					Console.WriteLine("LAS:{0}, Volume:{1}", LAS, Math.Round(currentVolume, 2));

					stableCount = 0;

					// Proportional step: a reading of 56 gives diff 14 and raises the volume by
					// 0.5 × 14 / 70 = 0.1, while a reading of 84 lowers it by 0.1.
					float diff = 70f - LAS;

					currentVolume += 0.5f * (diff / 70);

					// A step that takes the volume to zero or below means the tone is too loud
					// even at the lowest scale factor, so the user is asked to turn the speakers
					// down.
					if (currentVolume <= 0)
					{
						TooHigh();
						return;
					}
				}
			}

			stream.ScaleFactor = currentVolume;

			// If the window has closed and disposed the timer in the meantime, Start throws
			// ObjectDisposedException and the loop ends.
			try
			{
				timer.Start();
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Stops playback on the UI thread and shows stage 8, which asks for a lower speaker volume
		/// and returns to stage 2 for another run.
		/// </summary>
		private void TooHigh()
		{
			this.Dispatcher.Invoke(new Action(() =>
			{
				wavePlayer.Stop();
				wavePlayer.Dispose();
			}));

			stage = 8;
			stableCount = 0;

			this.Dispatcher.Invoke(new Action(ChangeStage));
		}

		/// <summary>
		/// Called through the Dispatcher because timer_Elapsed runs off the UI thread.
		/// </summary>
		private void SetProgress(float laeq)
		{
			proCalibrating.Value = laeq;
		}

		#endregion

	}
}
