/*
 * Shows a small audio player that plays either a GFWaveStream or raw sample bytes in a
 * mouse-anchored popup, with play, pause, stop, a seekable progress bar and an optional volume
 * slider. The static Show overloads build the control and open the popup. Loaded starts a 100 ms
 * timer whose ticks marshal Update onto the UI thread to refresh the progress text and button
 * states. Play builds a fresh playback stream each time it starts from stopped, applying either
 * speaker calibration gain, the slider gain or unity gain. Unloaded stops the timer and releases
 * the player and the source data.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using NAudio.Wave;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.GFData;
using SolvoZo.SMS.Error;

namespace SolvoZo.Goldfish.Client
{
	public partial class MiniPlayer : UserControl
	{
		private const string LOGGER_CATEGORY_ERROR = "Error.MiniPlayer";
		/// <summary>
		/// Returns -1 while stopped, so callers can tell "not playing" apart from a real position
		/// of zero.
		/// </summary>
		public double Position
		{
			get
			{
				if (wavePlayer.PlaybackState != PlaybackState.Stopped)
				{
					return stream.CurrentTime.TotalSeconds;
				}
				else
				{
					return -1;
				}
			}
		}
		/// <summary>
		/// Only updates the bar and label here; Play consumes the value as a seek target for its
		/// next fresh start and then resets it to -1.
		/// </summary>
		public double StartPosition
		{
			set
			{
				startPos = value;
				if (startPos != -1)
				{
					proProgress.Value = startPos;
					if (lengthSeconds < 120)
					{
						lblProgress.Text = Math.Round(startPos, 1).ToString("0.0") + " / " + Math.Round(lengthSeconds, 1).ToString() + " " + Squid.Languages.Language.SecondsLowercase;
					}
					else
					{
						lblProgress.Text = ShowTime(startPos) + " / " + ShowTime(lengthSeconds).ToString();
					}
				}
			}
		}

		// For instances with memorystream
		public double LastPosition
		{
			get
			{
				if (stream == null)
				{
					return -1;
				}
				else
				{
					return stream.CurrentTime.TotalSeconds;
				}
			}
		}
		public double Length
		{
			get
			{
				return lengthSeconds;
			}
		}
		public bool IsOpen
		{
			get
			{
				return isOpen;
			}
		}
		private GoldfishCore core;
		private System.Timers.Timer tmrUpdate;
		private IWavePlayer wavePlayer;
		private GFWaveStream wave;
		private MemoryStream data;
		private NAudio.Wave.WaveStream stream;
		private int bitsPerSample;
		private int sampleRate;
		private double lengthSeconds;
		private double startPos = -1;
		private bool showVolume;
		private bool isOpen;
		public MiniPlayer(GoldfishCore core)
		{
			this.InitializeComponent();
			this.core = core;
			// System.Timers.Timer fires on a pool thread, which is why Update checks access and
			// re-dispatches itself onto the UI thread.
			tmrUpdate = new System.Timers.Timer(100);
			tmrUpdate.Elapsed += new System.Timers.ElapsedEventHandler(tmrUpdate_Elapsed);
			proProgress.Value = 0;
			lblProgress.Text = "";
			lblCalibrated.Text = Languages.Language.Calibrated;
			btnPlay.ToolTip = Languages.Language.Play;
			btnPause.ToolTip = Languages.Language.Pause;
			btnStop.ToolTip = Languages.Language.Stop;
			try
			{
				// A new-window callback gives WaveOut its own hidden window for buffer messages.
				// If creation fails, the error is logged and shown, and wavePlayer stays null.
				WaveOut waveOut = new WaveOut(WaveCallbackInfo.NewWindow());
				// Select audio device
				if (core.AudioDevice != null)
				{
					waveOut.DeviceNumber = (int)core.AudioDevice;
				}
				// Must be fairly large to prevent interruptions
				waveOut.DesiredLatency = 500;
				wavePlayer = waveOut;
				wavePlayer.PlaybackStopped += new EventHandler<StoppedEventArgs>(wavePlayer_PlaybackStopped);
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
				Console.WriteLine("Audio create error.");
				try
				{
					System.Windows.Forms.MessageBox.Show("Audio playback not supported by your sound card.");
				}
				catch (Exception)
				{ }
			}
		}
		public MiniPlayer(GFWaveStream audio, GoldfishCore core) : this(core)
		{
			wave = audio;
			bitsPerSample = wave.BitsPerSample;
			sampleRate = wave.SampleRate;
			// Duration in seconds is data bytes divided by bytes per second.
			lengthSeconds = (double)wave.Length / wave.ByteRate;
			proProgress.Maximum = lengthSeconds;
		}
		public MiniPlayer(byte[] data, int bitsPerSample, int sampleRate, GoldfishCore core) : this(core)
		{
			this.data = new MemoryStream(data);
			this.bitsPerSample = bitsPerSample;
			this.sampleRate = sampleRate;
			// Integer division turns bits into bytes per sample, so 96000 bytes at 16 bits and
			// 48000 Hz gives 96000 / 2 / 48000 = 1 second. The formula assumes a single channel.
			lengthSeconds = (double)data.Length / (double)(bitsPerSample / 8) / sampleRate;
			proProgress.Maximum = lengthSeconds;
		}
		/// <summary>
		/// Stopping the timer before Update keeps ticks from overlapping, and it is restarted only
		/// while the control is still loaded.
		/// </summary>
		private void tmrUpdate_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			tmrUpdate.Stop();
			Update();
			if (isOpen)
			{
				tmrUpdate.Start();
			}
		}
		private void Update()
		{
			try
			{
				if (lblProgress.CheckAccess() == false)
				{
					System.Action delegateUpdate = new System.Action(Update);
					this.Dispatcher.Invoke(DispatcherPriority.Normal, delegateUpdate);
					return;
				}
				double position = 0;
				if (wavePlayer.PlaybackState != PlaybackState.Stopped)
				{
					position = stream.CurrentTime.TotalSeconds;
				}
				proProgress.Value = position;
				// Short clips show tenths of a second, e.g. "12.3 / 60 s"; clips of 120 s or more
				// switch to minutes:seconds.
				if (lengthSeconds < 120)
				{
					lblProgress.Text = Math.Round(position, 1).ToString("0.0") + " / " + Math.Round(lengthSeconds, 1).ToString() + " " + Squid.Languages.Language.SecondsLowercase;
				}
				else
				{
					lblProgress.Text = ShowTime(position) + " / " + ShowTime(lengthSeconds).ToString();
				}
				// Play is enabled unless playing, Pause only while playing, Stop unless already
				// stopped.
				switch (wavePlayer.PlaybackState)
				{
					case PlaybackState.Paused:
						btnPlay.IsEnabled = true;
						btnPause.IsEnabled = false;
						btnStop.IsEnabled = true;
						break;
					case PlaybackState.Playing:
						btnPlay.IsEnabled = false;
						btnPause.IsEnabled = true;
						btnStop.IsEnabled = true;
						break;
					case PlaybackState.Stopped:
						btnPlay.IsEnabled = true;
						btnPause.IsEnabled = false;
						btnStop.IsEnabled = false;
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
				Console.WriteLine("Miniplayer update error.");
			}
		}
		/// <summary>
		/// Minutes are not wrapped at an hour, so 3725.4 s gives "62:05".
		/// </summary>
		private static string ShowTime(double seconds)
		{
			TimeSpan time = TimeSpan.FromSeconds(seconds);
			return ((int)time.TotalMinutes).ToString() + ":" + time.Seconds.ToString("00");
		}
		/// <summary>
		/// showVolume has to be set before the control is displayed, because this handler is the
		/// only place that reveals the volume slider. The slider range is 0 to 30 dB for 32-bit
		/// data and 0 to 10 dB otherwise, and it stays hidden when calibration applies.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			isOpen = true;
			if (showVolume == true)
			{
				if (core.SpeakerCalibration == null)
				{
					bdrVolume.Visibility = Visibility.Visible;
					lblVolume.Visibility = Visibility.Visible;
					if (bitsPerSample == 32)
					{
						sldVolume.Maximum = 30;
					}
					else
					{
						sldVolume.Maximum = 10;
					}
				}
			}
			if (core.SpeakerCalibration != null)
			{
				bdrCalibrated.Visibility = Visibility.Visible;
			}
			tmrUpdate.Start();
			this.Focus();
		}
		/// <summary>
		/// Only one of wave and data is set by the source-specific constructors, so whichever
		/// source is not a GFWaveStream is taken to be the byte buffer.
		/// </summary>
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			isOpen = false;
			tmrUpdate.Stop();
			wavePlayer.Stop();
			wavePlayer.Dispose();
			wavePlayer.PlaybackStopped -= new EventHandler<StoppedEventArgs>(wavePlayer_PlaybackStopped);
			if (wave != null)
			{
				wave.Dispose();
			}
			else
			{
				data.Dispose();
			}
		}
		public void Play()
		{
			// Resuming from pause keeps the current stream and position; any other state rebuilds
			// the stream from the start.
			if (wavePlayer.PlaybackState == PlaybackState.Paused)
			{
				wavePlayer.Play();
			}
			else
			{
				Stop();
				try
				{
					if (wave != null)
					{
						stream = new AmplifyPlaybackStream(wave);
						// Speaker calibration 
						if ((core.SpeakerCalibration != null))
						{
							// Set speaker volume to obtain target SPL at the microphone
							const double calType = 74.2;
							const double calOffset = 59.05;
							// The calibration gain enters in decibels, since 2 * 10 * log10 equals
							// 20 * log10; a calGain of 10 lowers the total by 20 dB.
							double calc = calType + calOffset + wave.Calibration.micSensitivity - 2 * (10 * Math.Log10(wave.Calibration.calGain));
							// Converts the decibel total to a linear amplitude factor, where +20
							// dB becomes a factor of 10.
							double cal = Math.Pow(10, calc / 20);
							double digitalGain;
							// for float data calibration ranges between -1 and 1
							if (wave.BitsPerSample == 32)
							{
								digitalGain = cal;
							}
							// for PCM audio data calibration ranges between -32768 and 32767, and should thereby be divided by 128
							else
							{
								digitalGain = cal * ((double)1 / 128);
							}
							// Calculate volume change based on user selected calibration level and apply it
							double volumeChange = 1;
							if (wave.BitsPerSample == 32)
							{
								// Scale factor is the sample format's full-scale value times the
								// user's calibration level, divided by the digital gain.
								volumeChange = ((float)Int32.MaxValue * (float)core.SpeakerCalibration / digitalGain);
							}
							else
							{
								volumeChange = ((float)Int16.MaxValue * (float)core.SpeakerCalibration / digitalGain);
							}
							((AmplifyPlaybackStream)stream).ScaleFactor = (float)volumeChange;
						}
						else if (showVolume == true)
						{
							((AmplifyPlaybackStream)stream).ScaleFactor = (float)Math.Pow(10, sldVolume.Value / 20);
						}
						else
						{
							((AmplifyPlaybackStream)stream).ScaleFactor = 1;
						}
					}
					else
					{
						stream = new RawPlaybackStream(data, sampleRate, bitsPerSample, 1);
					}
					if (startPos != -1)
					{
						// The cast to int truncates the start position to whole seconds, so 12.8 s
						// seeks to 12 s. The value is then reset so the next fresh Play starts
						// from the beginning.
						stream.CurrentTime = TimeSpan.FromSeconds((int)startPos);
						startPos = -1;
					}
					wavePlayer.Init(stream);
					wavePlayer.Play();
				}
				catch (Exception ex)
				{
					Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					Console.WriteLine("Audio playback error.");
					try
					{
						System.Windows.Forms.MessageBox.Show("Audio playback not supported by your sound card.");
					}
					catch (Exception)
					{ }
				}
			}
		}
		public void Pause()
		{
			wavePlayer.Pause();
		}
		public void Stop()
		{
			// Disposes the current stream so that the next Play builds a new one.
			wavePlayer.Stop();
			if (stream != null)
			{
				stream.Dispose();
			}
		}
		private void wavePlayer_PlaybackStopped(object sender, StoppedEventArgs e)
		{
			stream.Dispose();
		}
		public static MiniPlayer Show(GFWaveStream audio, GoldfishCore core)
		{
			return Show(audio, false, core);
		}
		/// <summary>
		/// showVolume is assigned before the popup opens so Loaded sees it. Because StaysOpen is
		/// false, clicking outside the popup closes it, and the Closed handler then stops playback.
		/// </summary>
		public static MiniPlayer Show(GFWaveStream audio, bool showVolume, GoldfishCore core)
		{
			// Create popup
			Popup popup = new Popup();
			// Create miniplayer
			MiniPlayer player = new MiniPlayer(audio, core);
			player.showVolume = showVolume;
			// Add miniplayer to popup
			popup.Child = player;
			popup.Placement = PlacementMode.MousePoint;
			popup.AllowsTransparency = true;
			popup.StaysOpen = false;
			// Handle message
			popup.Closed += delegate(object s, EventArgs e)
			{
				((MiniPlayer)popup.Child).Stop();
			};
			// Return miniplayer so that we're able to access public properties
			popup.IsOpen = true;
			return player;
		}
		public static MiniPlayer Show(byte[] data, int bitsPerSample, int sampleRate, GoldfishCore core)
		{
			// Create popup
			Popup popup = new Popup();
			// Create miniplayer
			MiniPlayer player = new MiniPlayer(data, bitsPerSample, sampleRate, core);
			// Add miniplayer to popup
			popup.Child = player;
			popup.Placement = PlacementMode.MousePoint;
			popup.AllowsTransparency = true;
			popup.StaysOpen = false;
			// Handle message
			popup.Closed += delegate(object s, EventArgs e)
			{
				((MiniPlayer)popup.Child).Stop();
			};
			// Return miniplayer so that we're able to access public properties
			popup.IsOpen = true;
			return player;
		}
		private void btnPlay_Click(object sender, RoutedEventArgs e)
		{
			this.Play();
		}
		private void btnPause_Click(object sender, RoutedEventArgs e)
		{
			this.Pause();
		}
		private void btnStop_Click(object sender, RoutedEventArgs e)
		{
			this.Stop();
		}
		/// <summary>
		/// The slider value is a gain in decibels: 6 dB gives 10^(6/20) ≈ 2.0. The label format
		/// shows 3.4 as "+3 dB" and -2.6 as "-3 dB".
		/// </summary>
		private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			try
			{
				if ((showVolume == true) && (stream is AmplifyPlaybackStream))
				{
					((AmplifyPlaybackStream)stream).ScaleFactor = (float)Math.Pow(10, sldVolume.Value / 20);
				}
				lblVolume.Text = Math.Round(sldVolume.Value).ToString("+0 dB;-0 dB");
			}
			catch (NullReferenceException)
			{ }
		}
		private void proProgress_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (stream != null)
			{
				Point clickPosition = System.Windows.Input.Mouse.GetPosition(proProgress);
				// A click at X = 50 on a 200-pixel bar over a 40 s clip gives 0.25 * 40 = 10 s.
				// The result is rounded to whole seconds.
				double progressPercent = clickPosition.X / proProgress.ActualWidth;
				stream.CurrentTime = TimeSpan.FromSeconds(Math.Round(lengthSeconds * progressPercent, 0));
			}
		}
		private void UserControl_KeyUp(object sender, KeyEventArgs e)
		{
			// Space toggles between playing and paused, and also starts playback from stopped.
			if (e.Key == Key.Space)
			{
				if ((wavePlayer.PlaybackState == PlaybackState.Paused) || (wavePlayer.PlaybackState == PlaybackState.Stopped))
				{
					this.Play();
				}
				else
				{
					this.Pause();
				}
			}
		}
	}
}
