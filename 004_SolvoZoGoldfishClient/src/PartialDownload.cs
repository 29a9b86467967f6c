/*
 * Runs a download of one measurement, or an audio snippet of it, from a connected sound level
 * meter in a progress window, then reports the outcome through a callback. A static flag allows
 * only one window at a time. Once loaded, a background worker finds the instrument and sends the
 * request, and a result code drives the early-exit paths. Progress then arrives from the
 * instrument and from a local live-client connection. A successful download is handed to core for
 * storing, and the window closes when core reports that matching data has been stored. Closing
 * resets the flag and detaches every handler.
 */
using System;
using System.Net.Sockets;
using System.ComponentModel;
using System.Windows;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication.Live;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Data;
using SolvoZo.Squid.Languages;
using SolvoZo.Localisation;

namespace SolvoZo.Goldfish.Client
{
	public partial class PartialDownload : Window
	{
		public delegate void DownloadFinishedDelegate(bool successful);

		/// <summary>
		/// Shared across all instances; ShowWindow silently ignores calls while it is set, and
		/// Window_Closed clears it.
		/// </summary>
		private static bool open;
		private GoldfishCore core;
		private GoldfishMeasurement measurement;
		private AudioSnippet snippet;
		private DownloadFinishedDelegate finished;
		private BackgroundWorker bw;
		private SLM instrument;
		private string downloadType;
		private LiveClient client;

		private PartialDownload(GoldfishCore core)
		{
			this.InitializeComponent();
			this.Title = Squid.Languages.Language.Download;
			this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
			this.core = core;
			btnCancelDownload.Content = Squid.Languages.Language.Cancel;
			core.StoringComplete += new GoldfishCore.StoringCompleteHandler(core_StoringComplete);
			try
			{
				// Client to listen for processing (or downloading) status
				client = new LiveClient("127.0.0.1", 7010, 0, LiveRegisterPacket.RegistrationType.AudioOnly);
				client.StorageStatusChangedEvent += new LiveClient.StorageStatusChangedEventHandler(client_StorageStatusChangedEvent);
			}
			catch (SocketException)
			{
				System.Windows.Forms.MessageBox.Show("NoiseTools is unable to connect! Please check your firewall settings.", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
		private PartialDownload(GoldfishCore core, GoldfishMeasurement measurement, string downloadType, DownloadFinishedDelegate finished)
			: this(core)
		{
			this.measurement = measurement;
			this.finished = finished;
			this.downloadType = downloadType;
		}
		private PartialDownload(GoldfishCore core, GoldfishMeasurement measurement, AudioSnippet snippet, DownloadFinishedDelegate finished)
			: this(core)
		{
			this.measurement = measurement;
			this.snippet = snippet;
			this.finished = finished;
			// Snippet downloads are always of type "Audio", which core_StoringComplete relies on
			// to match the storing type.
			this.downloadType = "Audio";
		}
		internal static void ShowWindow(GoldfishCore core, GoldfishMeasurement measurement, string downloadType, DownloadFinishedDelegate finished)
		{
			if (open == false)
			{
				open = true;
				PartialDownload partialDownload = new PartialDownload(core, measurement, downloadType, finished);
				partialDownload.Show();
			}
		}
		internal static void ShowWindow(GoldfishCore core, GoldfishMeasurement measurement, AudioSnippet snippet, DownloadFinishedDelegate finished)
		{
			if (open == false)
			{
				open = true;
				PartialDownload partialDownload = new PartialDownload(core, measurement, snippet, finished);
				partialDownload.Show();
			}
		}
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (client == null)
			{
				this.Close();
				return;
			}
			// Init
			lblMeasName.Text = measurement.Name;
			lblMeasDate.Text = measurement.StartTime.ToLongDateString() + " " + measurement.StartTime.ToLongTimeString();
			lblDownload.Content = Languages.Language.Finding;
			proDownload.IsIndeterminate = true;
			// Start
			bw = new BackgroundWorker();
			bw.WorkerReportsProgress = true;
			bw.DoWork += new DoWorkEventHandler(bw_DoWork);
			bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
			bw.RunWorkerAsync();
		}
		private void bw_DoWork(object sender, DoWorkEventArgs e)
		{
			// Reported codes: 0 means no sequence number, 1 means the instrument is not connected,
			// 2 means the request was sent, and 3 means the instrument rejected it.
			if (measurement.SequenceNum == -1)
			{
				bw.ReportProgress(0);
				return;
			}
			foreach (SLM i in core.ConnectedInstrumentsList)
			{
				if (i.SerialNumber == measurement.Instrument)
				{
					instrument = i;
					break;
				}
			}
			if (instrument == null)
			{
				bw.ReportProgress(1);
				return;
			}
			instrument.Disconnected += new EventHandler(instrument_Disconnected);
			instrument.DownloadCompleted += new EventHandler<DownloadCompletedEventArgs>(instrument_DownloadCompleted);
			instrument.DownloadProgressChanged += new EventHandler<DownloadProgressEventArgs>(instrument_DownloadProgressChanged);
			// The core lists are cleared and keyed by sequence number, so only this measurement's
			// id and parameter data are paired with the incoming download.
			core.CurrentDownloadIdList.Clear();
			core.CurrentDownloadIdList.Add(measurement.SequenceNum, measurement.Id);
			core.CurrentDownloadExtraInfo.Clear();
			core.CurrentDownloadExtraInfo.Add(measurement.SequenceNum, measurement.ParameterData);
			bool result;
			// Audio requests cover only the snippet's time range; every other type requests the
			// whole measurement.
			if (downloadType == "Audio")
			{
				result = instrument.GetMeasurement(measurement.SequenceNum, snippet.StartTime, snippet.EndTime, downloadType);
			}
			else
			{
				result = instrument.GetMeasurement(measurement.SequenceNum, measurement.StartTime, measurement.EndTime, downloadType);
			}
			if (result == true)
			{
				bw.ReportProgress(2);
			}
			else
			{
				bw.ReportProgress(3);
			}
		}
		void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			try
			{
				// Download not available offline
				if (e.ProgressPercentage == 0)
				{
					finished.Invoke(false);
					this.Close();
				}
				// SLM not connected
				else if (e.ProgressPercentage == 1)
				{
					System.Windows.Forms.MessageBox.Show(string.Format(Languages.Language.PleaseConnectInstrumentX, measurement.Instrument), Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					finished.Invoke(false);
					this.Close();
				}
				// Command sent -> wait for downloadprogresschanged events
				else if (e.ProgressPercentage == 2)
				{
				}
				// Measurement not found
				else if (e.ProgressPercentage == 3)
				{
					System.Windows.Forms.MessageBox.Show(Languages.Language.MeasurementNotFound, Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
					finished.Invoke(false);
					this.Close();
				}
			}
			catch (NullReferenceException)
			{ }
		}
		private void core_StoringComplete(string type)
		{
			// A "TimeHistory" storing event also completes a "TimeHistoryThirdOctave" download.
			// The callback runs on whichever thread raised the event, and only Close is moved onto
			// the UI thread.
			if ((type == "Audio" && downloadType == "Audio" ||
				type == "TimeHistory" && (downloadType == "TimeHistory" || downloadType == "TimeHistoryThirdOctave")))
			{
				finished.Invoke(true);
				this.Dispatcher.Invoke(Close);
			}
		}
		private void client_StorageStatusChangedEvent(string status, float progress)
		{
			if (this.CheckAccess() == false)
			{
				LiveClient.StorageStatusChangedEventHandler handler = new LiveClient.StorageStatusChangedEventHandler(client_StorageStatusChangedEvent);
				this.Dispatcher.Invoke(handler, status, progress);
				return;
			}
			// Empty statuses are ignored. A progress of -1 means the amount is unknown, so the bar
			// switches to indeterminate.
			if (status != "")
			{
				if (status.Contains(Squid.Languages.Language.Environment))
				{
					status = status.Replace(Squid.Languages.Language.Environment, "");
				}
				else if (status.Contains("THAudioMarkers"))
				{
					status = status.Replace("THAudioMarkers", Squid.Languages.Language.Marker);
				}
				lblDownload.Content = status;
				if (progress == -1)
				{
					proDownload.IsIndeterminate = true;
				}
				else
				{
					proDownload.IsIndeterminate = false;
					proDownload.Value = progress;
				}
			}
		}
		private void instrument_Disconnected(object sender, EventArgs e)
		{
			// Close goes through the Dispatcher so the window can be closed from the thread that
			// raised the disconnect.
			this.Dispatcher.Invoke(this.Close);
		}
		private void instrument_DownloadProgressChanged(object sender, DownloadProgressEventArgs e)
		{
			if (this.CheckAccess() == false)
			{
				EventHandler<DownloadProgressEventArgs> handler = new EventHandler<DownloadProgressEventArgs>(instrument_DownloadProgressChanged);
				this.Dispatcher.Invoke(handler, sender, e);
				return;
			}
			// With no known amount, only the status and type names are shown and the bar value
			// stays as it was.
			if (e.IsProgressIndeterminate)
			{
				lblDownload.Content = StringManager.GetString(e.Status.ToString()) + " " + StringManager.GetString(e.MeasurementType);
				proDownload.IsIndeterminate = true;
				return;
			}
			if (e.MeasurementType == "TimeHistory" ||
				e.MeasurementType == "ThirdOctave" ||
				e.MeasurementType == "TimeHistoryThirdOctave")
			{
				if(e.Status == DownloadStatus.DownloadingMarkers)
				{
					// Progress is rounded to one decimal, so 42.37 shows as 42.4; the marker stage
					// of time-history downloads is labelled as processing.
					lblDownload.Content = string.Format(Languages.Language.ProcessingTimeHistoryPercent, Math.Round(e.Progress, 1));
				}
				else
				{
					lblDownload.Content = string.Format(Squid.Languages.Language.DownloadingTimeHistoryPercent, Math.Round(e.Progress, 1));
				}
			}
			else if (e.MeasurementType == "Audio")
			{
				lblDownload.Content = string.Format(Languages.Language.DownloadingAudioPercent, Math.Round(e.Progress, 1));
			}
			else
			{
				lblDownload.Content = StringManager.GetString(e.Status.ToString()) + " " + StringManager.GetString(e.MeasurementType) + " " + Math.Round(e.Progress, 1) + "%";
			}
			proDownload.IsIndeterminate = false;
			proDownload.Value = e.Progress;
		}
		private void instrument_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
		{
			if (e.Successful)
			{
				this.Dispatcher.Invoke(delegate
				{
					lblDownload.Content = Squid.Languages.Language.DownloadCompleted;
					proDownload.IsIndeterminate = false;
					proDownload.Value = 100;
				});
				// Storing is started here but finishes elsewhere; the window stays open until core
				// raises StoringComplete for a matching type.
				this.core.StoreMeasurements(e.Measurements);
			}
		}
		private void btnCancelDownload_Click(object sender, RoutedEventArgs e)
		{
			// Cancel stops the instrument command and closes the window. The finished callback is
			// not invoked on this path, because Window_Closed clears it.
			if (instrument != null)
			{
				instrument.CancelCommand();
			}
			this.Close();
		}
		private void Window_Closed(object sender, EventArgs e)
		{
			open = false;
			this.finished = null;
			// Every handler is detached so that a later window does not receive events meant for
			// this closed one.
			this.core.StoringComplete -= new GoldfishCore.StoringCompleteHandler(core_StoringComplete);
			if (client != null)
			{
				client.StorageStatusChangedEvent -= new LiveClient.StorageStatusChangedEventHandler(client_StorageStatusChangedEvent);
				client.Disconnect();
			}
			if (instrument != null)
			{
				instrument.Disconnected -= new EventHandler(instrument_Disconnected);
				instrument.DownloadCompleted -= new EventHandler<DownloadCompletedEventArgs>(instrument_DownloadCompleted);
				instrument.DownloadProgressChanged -= new EventHandler<DownloadProgressEventArgs>(instrument_DownloadProgressChanged);
			}
		}
	}
}
