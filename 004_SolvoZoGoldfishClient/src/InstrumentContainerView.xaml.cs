/*
 * Shows one instrument container in a WPF window and lets the user watch, download and configure
 * the instruments in its slots. Refresh rebuilds the canvas (container picture plus a badge, name
 * and status box per used slot) and a row of ContainerSlotItem controls, then a one-second timer
 * keeps recording icons current and every 30th tick fetches battery and memory on a
 * BackgroundWorker. A download walks downloadList one SLM at a time: the head of the list is
 * always the instrument being handled, and instrument and core events move it through listing,
 * storing, time history and on to the next. The static fields downloadInProgress and
 * openContainers are shared by every open window.
 */
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Client;
using SolvoZo.Goldfish.Client.Instrument;
using SolvoZo.Goldfish.Languages;
using DownloadProgressEventArgs = SolvoZo.Betta.Instrument.DownloadProgressEventArgs;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using SolvoZo.Localisation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Timers;
using SolvoZo.Goldfish.Client.Firmware;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Client
{
	public partial class InstrumentContainerView : Window
	{
		/// <summary>
		/// Main window, core and container are set to null in Window_Closed, and event handlers
		/// that may still fire afterwards check core and container for null and bail out.
		/// </summary>
		private Main mainWindow;
		private GoldfishCore core;
		private InstrumentContainer container;
		/// <summary>
		/// Slot numbers start at 1; -1 is written by Container_InstrumentRemoved to mean nothing is
		/// selected.
		/// </summary>
		private int selectedSlot;
		private System.Timers.Timer timer;
		/// <summary>
		/// Milliseconds counted by UpdateStatus; every multiple of 30000 starts a full
		/// peripheral-status fetch.
		/// </summary>
		private int updateCount;
		private BackgroundWorker bw;
		/// <summary>
		/// Last recording state seen per slot, so the timer only touches the UI for slots whose
		/// state changed.
		/// </summary>
		private Dictionary<int, bool> previousIsRecording;
		/// <summary>
		/// Battery and memory texts per slot, bound to the templates built in Refresh; cleared and
		/// refilled on each Refresh.
		/// </summary>
		private Dictionary<int, MemBattInfo> memoryBattery;
		private object refreshLock = new object();
		/// <summary>
		/// Instrument name and start time of each stored measurement, opened in the main window
		/// after the download when the checkbox is ticked.
		/// </summary>
		private List<Tuple<string, DateTime>> measToOpen = new List<Tuple<string, DateTime>>();
		/// <summary>
		/// SLM instruments still to download; the first element is the one being processed, and it
		/// is removed only when that instrument is finished or skipped.
		/// </summary>
		private List<SLM> downloadList;
		/// <summary>
		/// Storage type ("Measurement" or "TimeHistory") whose completion ends the current
		/// instrument's download; null until it is known.
		/// </summary>
		private string downloadFinishType;
		private TaskbarItemInfo taskBarProgress;
		/// <summary>
		/// Set when the core reports calibration storage complete, and waited for before
		/// measurements are linked to calibrations.
		/// </summary>
		private bool calibrationsStored;
		/// <summary>
		/// Stays true if every instrument in downloadList was skipped, which selects the "no
		/// instruments" message in StopDownload.
		/// </summary>
		private bool noDownload;
		/// <summary>
		/// Static, so a download in any container window blocks the download button in every
		/// window.
		/// </summary>
		private static bool downloadInProgress = false;
		/// <summary>
		/// Containers that already have a window; ShowWindow uses it to allow one window per
		/// container.
		/// </summary>
		private static List<InstrumentContainer> openContainers = new List<InstrumentContainer>();

		/// <summary>
		/// Battery and memory texts for one slot; the setters do not notify, so callers set both
		/// values and then call Changed.
		/// </summary>
		private class MemBattInfo : INotifyPropertyChanged
		{
			public string Memory { get; set; }

			public string Battery { get; set; }

			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// Raises change notifications for both properties at once, so bound templates re-read
			/// the values.
			/// </summary>
			internal void Changed()
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("Memory"));
					PropertyChanged(this, new PropertyChangedEventArgs("Battery"));
				}
			}
		}

		/// <summary>
		/// Selecting a slot highlights its badge, marks its slot item, asks the instrument to
		/// identify itself when supported, and controls whether settings can be copied from it.
		/// </summary>
		public int SelectedSlot
		{
			get
			{
				return selectedSlot;
			}
			set
			{
				selectedSlot = value;
				foreach (var child in canImages.Children)
				{
					Image img = child as Image;
					if (img?.Tag != null)
					{
						// Only badges carry an int Tag (the container picture has none), so this
						// glow goes on the chosen badge and is cleared from all others.
						if ((int)img.Tag == selectedSlot)
							img.Effect = new DropShadowEffect()
							{
								BlurRadius = 80,
								Color = Colors.DodgerBlue,
								ShadowDepth = 0
							};
						else
							img.Effect = null;
					}
				}
				foreach (var child in grdActions.Children)
				{
					ContainerSlotItem csi = child as ContainerSlotItem;
					if (csi != null)
						csi.IsSelected = csi.Slot == selectedSlot;
				}

				// Identify runs on every set, even when the same slot is chosen again.
				InstrumentBase ib = container.GetInstrument(selectedSlot);
				if (ib != null && ib.IsIdentifySupported)
					ib.Identify();

				// Copying settings from the selected instrument needs a real slot and at least one
				// other instrument to copy to, e.g. slot 2 with two used slots enables the menu,
				// slot 2 alone disables it.
				if (selectedSlot > 0 && container.UsedSlotCount > 1)
					mnuTransferInstrument.IsEnabled = true;
				else
					mnuTransferInstrument.IsEnabled = false;
			}
		}

		/// <summary>
		/// Only stores the references; layout, timer and events are set up in Window_Loaded.
		/// </summary>
		public InstrumentContainerView(Main mainWindow, GoldfishCore core, InstrumentContainer container)
		{
			this.InitializeComponent();
			this.mainWindow = mainWindow;
			this.core = core;
			this.container = container;
		}

		/// <summary>
		/// Creates the timer and dictionaries before Refresh runs, because Refresh clears the
		/// dictionaries and restarts the timer.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.Title = container.Name;
			this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
			this.canImages.Width = container.ImageSize.X;
			this.canImages.Height = container.ImageSize.Y;
			// One column per possible slot, so empty slots keep their place as placeholder items.
			this.grdActions.Columns = container.MaxSlotCount;
			this.timer = new System.Timers.Timer(1000);
			this.timer.Elapsed += OnTimer;
			this.previousIsRecording = new Dictionary<int, bool>();
			this.memoryBattery = new Dictionary<int, MemBattInfo>();
			this.btnDownload.Content = SolvoZo.Squid.Languages.Language.Download;
			this.btnConfigure.Content = SolvoZo.Goldfish.Languages.Language.TransferSettings;
			this.chkOpen.Content = SolvoZo.Goldfish.Languages.Language.OpenAfterDownload;
			this.mnuTransferFile.Header = SolvoZo.Goldfish.Languages.Language.TransferSettingsFromFile;
			this.mnuTransferInstrument.Header = SolvoZo.Goldfish.Languages.Language.TransferSettingsFromSelectedInstrument;
			this.mnuTransportMode.Header = SolvoZo.Goldfish.Languages.Language.EnableTransportMode;
			this.proDownload.Visibility = Visibility.Hidden;
			this.viewDownload.Visibility = Visibility.Hidden;
			// Handlers subscribed here are removed in Window_Closed.
			container.InstrumentAdded += Container_InstrumentAdded;
			container.InstrumentRemoved += Container_InstrumentRemoved;
			taskBarProgress = new TaskbarItemInfo();
			TaskbarItemInfo = taskBarProgress;
			Refresh();
		}

		/// <summary>
		/// Rebuilds every slot's visuals from the container's current state; calls from other
		/// threads are sent to the UI thread and wait there.
		/// </summary>
		internal void Refresh()
		{
			if (!this.CheckAccess())
			{
				this.Dispatcher.Invoke(new Action(() => { Refresh(); }));
				return;
			}

			// The timer is stopped while the children are rebuilt so status updates do not look
			// for elements that were just removed.
			lock (refreshLock)
			{
				if (timer != null)
					timer.Stop();

				canImages.Children.Clear();
				grdActions.Children.Clear();
				previousIsRecording.Clear();
				memoryBattery.Clear();

				// A container with no used slots closes the window instead of drawing an empty
				// one.
				if (container == null || container.UsedSlotCount == 0)
				{
					Close();
					return;
				}

				Image img = new Image();
				img.Source = new BitmapImage(new Uri(ImageManager.GetPath(container.Image)));
				img.SetValue(Canvas.LeftProperty, 0.0);
				img.SetValue(Canvas.TopProperty, 0.0);
				img.Width = container.ImageSize.X;
				img.Height = container.ImageSize.Y;
				canImages.Children.Add(img);

				// Slots run from 1 to MaxSlotCount; a slot without an instrument, or one whose
				// instrument fails to communicate, still gets a placeholder item so the grid order
				// matches slot numbers.
				for (int i = 1; i <= container.MaxSlotCount; i++)
				{
					try
					{
						if (container.Slots.Contains(i))
						{
							InstrumentBase instrument = container.GetInstrument(i);
							InstrumentContainer.SlotMetaData meta = container.GetMetaData(i);

							Image imgBadge = new Image();
							imgBadge.Source = new BitmapImage(new Uri(ImageManager.GetPath(meta.ImageName)));
							imgBadge.SetValue(Canvas.LeftProperty, (double)meta.ImagePosSize.X);
							imgBadge.SetValue(Canvas.TopProperty, (double)meta.ImagePosSize.Y);
							imgBadge.Width = meta.ImagePosSize.W;
							imgBadge.Height = meta.ImagePosSize.H;
							// The Tag holds the slot number, used by the click handler and by the
							// highlight in SelectedSlot.
							imgBadge.Tag = i;
							imgBadge.MouseLeftButtonUp += ImgBadge_MouseLeftButtonUp;
							canImages.Children.Add(imgBadge);

							ContentControl lblName = new ContentControl();
							lblName.ContentTemplate = (DataTemplate)Resources["nameTemplate"];
							lblName.Content = instrument.Name;
							lblName.Tag = i;
							lblName.SetValue(Canvas.LeftProperty, (double)meta.NamePosSize.X);
							lblName.SetValue(Canvas.TopProperty, (double)meta.NamePosSize.Y);
							lblName.Width = meta.NamePosSize.W;
							lblName.Height = meta.NamePosSize.H;
							canImages.Children.Add(lblName);

							// The recording icon must be the first child of the grid, because
							// UpdateStatusUI reaches it as Children[0].
							Image imgRec = new Image();
							imgRec.Margin = new Thickness(5, 3, 5, 3);
							imgRec.SetValue(Grid.ColumnProperty, 0);

							// Add throws if the key already exists; the Clear calls above keep
							// each rebuild starting from empty dictionaries.
							previousIsRecording.Add(i, instrument.IsRecordingData);
							if (instrument.IsRecordingData)
								imgRec.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
							else
								imgRec.Source = new BitmapImage(new Uri(ImageManager.GetPath("stop")));

							// Placeholders stay until the first full status fetch fills in real
							// values.
							MemBattInfo mb = new MemBattInfo();
							mb.Battery = "---";
							mb.Memory = "---";
							memoryBattery.Add(i, mb);

							ContentControl lblBatt = new ContentControl();
							lblBatt.ContentTemplate = (DataTemplate)Resources["batteryTemplate"];
							lblBatt.Content = mb;
							lblBatt.SetValue(Grid.ColumnProperty, 1);

							ContentControl lblMemory = new ContentControl();
							lblMemory.ContentTemplate = (DataTemplate)Resources["memoryTemplate"];
							lblMemory.Content = mb;
							lblMemory.SetValue(Grid.ColumnProperty, 2);

							Grid grdMeas = new Grid();
							// Star widths 5:10:10 split the status box 20% icon, 40% battery and
							// 40% memory.
							grdMeas.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(5, GridUnitType.Star) });
							grdMeas.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(10, GridUnitType.Star) });
							grdMeas.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(10, GridUnitType.Star) });
							grdMeas.Children.Add(imgRec);
							grdMeas.Children.Add(lblBatt);
							grdMeas.Children.Add(lblMemory);

							Border border = new Border();
							border.BorderThickness = new Thickness(2);
							border.CornerRadius = new CornerRadius(3);
							border.BorderBrush = Brushes.Silver;
							border.Background = Brushes.White;
							border.Child = grdMeas;

							// The Viewbox Tag carries the slot number so UpdateStatusUI can find
							// this status box.
							Viewbox view = new Viewbox();
							view.Tag = i;
							view.SetValue(Canvas.LeftProperty, (double)meta.ActionPosSize.X);
							view.SetValue(Canvas.TopProperty, (double)meta.ActionPosSize.Y);
							view.Width = meta.ActionPosSize.W;
							view.Height = meta.ActionPosSize.H;
							view.Child = border;
							canImages.Children.Add(view);

							// Passing a slot item this window lets it call back into
							// RefreshOrgLists; the instrument is passed as SLM, and as null if it
							// is another type.
							grdActions.Children.Add(new ContainerSlotItem(mainWindow, this, core, i, instrument as SLM));
						}
						else
							grdActions.Children.Add(new ContainerSlotItem(null, null, null, i, null));
					}
					catch (CommunicationException)
					{
						// Elements already added to the canvas for this slot before the exception
						// stay there; only the slot item becomes a placeholder.
						grdActions.Children.Add(new ContainerSlotItem(null, null, null, i, null));
					}
				}

				// Forces a full status fetch at once instead of waiting 30 seconds.
				UpdateStatus(true);

				if (timer != null)
					timer.Start();
			}
		}

		/// <summary>
		/// Runs on a timer thread; the timer is stopped during the update so a slow call cannot
		/// overlap the next tick.
		/// </summary>
		private void OnTimer(object sender, ElapsedEventArgs e)
		{
			if (timer == null)
				return;

			timer.Stop();
			UpdateStatus();
			// Window_Closed may null the timer during UpdateStatus, so it is checked again before
			// restarting.
			if (timer != null)
				timer.Start();
		}

		/// <summary>
		/// Each call counts one second. After a forced call updateCount is 0, so the ticks reach
		/// 1000, 2000 and so on, and the 30th tick (30000) starts the next full fetch. Nothing runs
		/// while a firmware update is in progress.
		/// </summary>
		private void UpdateStatus(bool force = false)
		{
			if (container != null && !UpdateFirmware.UpdateInProgress)
			{
				updateCount += 1000;
				if (updateCount % 30000 == 0 || force)
				{
					updateCount = 0;
					// A new worker replaces the field each time; bw_DoWork checks the field, so
					// closing the window, which nulls it, stops the running loop.
					bw = new BackgroundWorker();
					bw.WorkerReportsProgress = true;
					bw.WorkerSupportsCancellation = true;
					bw.DoWork += bw_DoWork;
					bw.RunWorkerAsync();
				}
				else
				{
					// The other ticks only poll IsRecordingData and collect slots whose state
					// changed, then apply them on the UI thread.
					List<Tuple<int, bool>> updates = new List<Tuple<int, bool>>();
					// ToList copies the slot list so changes to the container during the loop do
					// not break the enumeration.
					foreach (int slot in container.Slots.ToList())
					{
						InstrumentBase instrument = container.GetInstrument(slot);
						try
						{
							bool isRecording = instrument.IsRecordingData;
							bool isRecordingOld = previousIsRecording[slot];

							if (isRecording != isRecordingOld)
							{
								previousIsRecording[slot] = isRecording;
								updates.Add(Tuple.Create(slot, isRecording));
							}
						}
						catch (CommunicationException)
						{
						}
						catch (KeyNotFoundException)
						{
						}
					}
					foreach (var item in updates)
					{
						this.Dispatcher.Invoke(new Action<int, bool>(UpdateStatusUI), item.Item1, item.Item2);
					}
				}
			}
		}

		/// <summary>
		/// Runs on a worker thread; it gathers peripheral status and recording state for each slot,
		/// then applies all results on the UI thread with one Invoke per slot.
		/// </summary>
		private void bw_DoWork(object sender, DoWorkEventArgs e)
		{
			if (container == null)
				return;

			List<Tuple<int, bool, PeripheralStatus>> updates = new List<Tuple<int, bool, PeripheralStatus>>();

			foreach (int slot in container.Slots.ToList())
			{
				// Cancellation is checked before and after the slow instrument calls, and
				// returning drops the results already gathered.
				if (bw == null || bw.CancellationPending)
					return;

				InstrumentBase instrument = container.GetInstrument(slot);
				if (instrument != null)
				{
					try
					{
						var ps = instrument.GetPeripheralStatus();
						bool isRecording = instrument.IsRecordingData;
						// The dictionary is written from the worker thread, and the next light
						// tick compares against this value.
						previousIsRecording[slot] = isRecording;

						if (bw == null || bw.CancellationPending)
							return;

						updates.Add(Tuple.Create(slot, isRecording, ps));
					}
					catch (CommunicationException)
					{
					}
					catch (KeyNotFoundException)
					{
					}

				}
			}

			foreach (var item in updates)
			{
				this.Dispatcher.Invoke(new Action<int, bool, PeripheralStatus>(UpdateStatusUI), item.Item1, item.Item2, item.Item3);
			}
		}

		/// <summary>
		/// Swaps the recording icon for a slot and refreshes that slot's item. First throws
		/// InvalidOperationException when no status box has this slot's Tag, and that case is
		/// ignored.
		/// </summary>
		private void UpdateStatusUI(int slot, bool isRecording)
		{
			try
			{
				Image imgRec = ((canImages.Children.OfType<Viewbox>().First(x => (int)x.Tag == slot).Child as Border).Child as Grid).Children[0] as Image;
				if (imgRec != null)
				{
					if (isRecording)
						imgRec.Source = new BitmapImage(new Uri(ImageManager.GetPath("start")));
					else
						imgRec.Source = new BitmapImage(new Uri(ImageManager.GetPath("stop")));
				}
			}
			catch (InvalidOperationException)
			{
			}

			foreach (var child in grdActions.Children)
			{
				ContainerSlotItem csi = child as ContainerSlotItem;
				if (csi != null && csi.Slot == slot)
				{
					csi.Refresh(false);
					break;
				}
			}
		}

		/// <summary>
		/// Battery is shown as a plain percentage. Memory is 100 minus MeasurementUsed, floored to
		/// one decimal and then cut to a whole number: used 37.46 gives 62.54, then 62.5, then
		/// "62%".
		/// </summary>
		private void UpdateStatusUI(int slot, bool isRecording, PeripheralStatus ps)
		{
			UpdateStatusUI(slot, isRecording);

			try
			{
				MemBattInfo mb = memoryBattery[slot];
				mb.Battery = ps.Power.BatteryLevel.ToString() + "%";
				double mem = Math.Floor((100 - ps.Memory.MeasurementUsed) * 10) / 10;
				mb.Memory = ((int)mem).ToString() + "%";
				mb.Changed();
			}
			catch (KeyNotFoundException)
			{
			}
		}

		/// <summary>
		/// Called by one slot item so that every other item reloads its lists with Refresh(true);
		/// the caller is skipped.
		/// </summary>
		internal void RefreshOrgLists(ContainerSlotItem current)
		{
			foreach (var child in grdActions.Children)
			{
				if (child is ContainerSlotItem && child != current)
				{
					((ContainerSlotItem)child).Refresh(true);
				}
			}
		}

		private void ImgBadge_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Image imgBadge = sender as Image;
			if (imgBadge != null)
				SelectedSlot = (int)imgBadge.Tag;
		}

		/// <summary>
		/// Opens at most one window per container; returns null when that container already has a
		/// window open.
		/// </summary>
		public static InstrumentContainerView ShowWindow(Main mainWindow, GoldfishCore core, InstrumentContainer container)
		{
			if (!openContainers.Contains(container))
			{
				openContainers.Add(container);

				InstrumentContainerView win = new InstrumentContainerView(mainWindow, core, container);
				win.Show();
				return win;
			}
			else
				return null;
		}

		/// <summary>
		/// Stops the timer and cancels any worker, ends a running download by cancelling the head
		/// instrument's command, then detaches from the core and the container and frees the
		/// container so ShowWindow can open it again.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
		{
			if (timer != null)
			{
				timer.Elapsed -= OnTimer;
				timer.Stop();
				timer.Dispose();
				timer = null;
			}
			if (bw != null)
			{
				bw.CancelAsync();
				bw.DoWork -= bw_DoWork;
				bw = null;
			}

			if (downloadList != null && downloadList.Count > 0)
			{
				SLM instrument = downloadList.FirstOrDefault();
				instrument?.CancelCommand();
				downloadList.Clear();
				// The flag is static, so clearing it here lets other windows start a download
				// again.
				downloadInProgress = false;
				core.StoreMeasurementCalled -= Core_StoreMeasurementCalled;
				core.StoreTimeHistoryCalled -= Core_StoreTimeHistoryCalled;
				core.StoringComplete -= Core_StoringComplete;
			}

			container.InstrumentAdded -= Container_InstrumentAdded;
			container.InstrumentRemoved -= Container_InstrumentRemoved;

			openContainers.Remove(container);

			container = null;
			core = null;
			mainWindow = null;
		}

		/// <summary>
		/// Builds the list of SLM instruments, hooks the core's storage events and locks the
		/// controls before StartDownload runs on a thread-pool thread; StopDownload later unhooks
		/// and unlocks.
		/// </summary>
		private void btnDownload_Click(object sender, RoutedEventArgs e)
		{
			if (downloadInProgress)
				return;

			proDownload.Visibility = Visibility.Visible;
			viewDownload.Visibility = Visibility.Visible;
			lblDownload.Content = SolvoZo.Goldfish.Languages.Language.FetchingMeasurementList_;
			proDownload.IsIndeterminate = true;

			downloadList = new List<SLM>();
			foreach (InstrumentBase instrument in container.Instruments)
			{
				if (instrument is SLM)
					downloadList.Add(instrument as SLM);
			}

			core.StoreMeasurementCalled += Core_StoreMeasurementCalled;
			core.StoreTimeHistoryCalled += Core_StoreTimeHistoryCalled;
			core.StoringComplete += Core_StoringComplete;

			grdActions.IsEnabled = false;
			btnDownload.IsEnabled = false;
			btnConfigure.IsEnabled = false;

			measToOpen.Clear();
			// Assumes no instrument will be downloaded until StartDownload actually starts one.
			noDownload = true;
			ThreadPool.QueueUserWorkItem(x => StartDownload());
		}

		/// <summary>
		/// Takes the head of downloadList; disconnected or recording instruments are removed and
		/// the next one is tried, and an empty list ends the whole download. Each instrument
		/// skipped adds one level of recursion.
		/// </summary>
		private void StartDownload()
		{
			SLM instrument = downloadList.FirstOrDefault();
			if (instrument != null)
			{
				if (!instrument.IsConnected || instrument.IsRecordingData)
				{
					downloadList.Remove(instrument);
					StartDownload();
				}
				else
				{
					downloadInProgress = true;

					// These instrument handlers are removed in DownloadFinished, so each
					// instrument is subscribed only while it is the head of the list.
					instrument.DownloadProgressChanged += Instrument_DownloadProgressChanged;
					instrument.DownloadCompleted += Instrument_DownloadCompleted;

					downloadFinishType = null;
					calibrationsStored = false;
					noDownload = false;

					// Starts the transfer; progress and completion come back through the
					// instrument events hooked above.
					instrument.ListMeasurements();

					this.Dispatcher.Invoke(new Action(() =>
					{
						foreach (var child in grdActions.Children)
						{
							ContainerSlotItem csi = child as ContainerSlotItem;
							if (csi != null && csi.Instrument == instrument)
							{
								csi.SetStatus(SolvoZo.Goldfish.Languages.Language.Downloading);
								break;
							}
						}
					}));
				}
			}
			else
				StopDownload();
		}

		/// <summary>
		/// Ends the whole download: clears the shared flag, unhooks the core, reports the result,
		/// refreshes the main window's lists and opens downloaded measurements if asked.
		/// </summary>
		private void StopDownload()
		{
			downloadInProgress = false;
			if (core == null || container == null)
				return;

			core.StoreMeasurementCalled -= Core_StoreMeasurementCalled;
			core.StoreTimeHistoryCalled -= Core_StoreTimeHistoryCalled;
			core.StoringComplete -= Core_StoringComplete;

			this.Dispatcher.Invoke(new Action(() =>
			{
				if (noDownload)
					lblDownload.Content = SolvoZo.Goldfish.Languages.Language.NoInstrumentsToDownload;
				else
					lblDownload.Content = SolvoZo.Squid.Languages.Language.DownloadCompleted;

				proDownload.IsIndeterminate = false;
				proDownload.Value = 100;
				taskBarProgress.ProgressState = TaskbarItemProgressState.None;

				mainWindow.RefreshMeasurementLists();

				if (chkOpen.IsChecked.Value)
				{
					// More than 20 measurements asks before opening them, with No as the default
					// button.
					if (measToOpen.Count > 20)
					{
						if (System.Windows.Forms.MessageBox.Show(string.Format(SolvoZo.Goldfish.Languages.Language.OpenXMeasurementsPopup, measToOpen.Count), Title, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
						{
							foreach (var item in measToOpen)
							{
								mainWindow.OpenMeasurement(item.Item1, item.Item2);
							}
						}
					}
					else
					{
						foreach (var item in measToOpen)
						{
							mainWindow.OpenMeasurement(item.Item1, item.Item2);
						}
					}
				}
			}));

			// Blocks the calling thread for five seconds, so the final message stays visible
			// before the controls come back and the progress panel hides.
			Thread.Sleep(5000);

			this.Dispatcher.Invoke(new Action(() =>
			{
				grdActions.IsEnabled = true;
				btnDownload.IsEnabled = true;
				btnConfigure.IsEnabled = true;
				proDownload.Visibility = Visibility.Hidden;
				viewDownload.Visibility = Visibility.Hidden;
			}));
		}

		/// <summary>
		/// Raised by the core after StoreMeasurements. An empty CurrentDownload finishes the
		/// instrument at once; otherwise the storing runs on a thread-pool thread so this handler
		/// returns at once.
		/// </summary>
		private void Core_StoreMeasurementCalled(object sender, EventArgs e)
		{
			if (core == null || container == null)
				return;

			SLM instrument = downloadList.FirstOrDefault();
			if (instrument == null)
				return;

			List<SolvoZo.Betta.Data.Measurement> measurements = core.CurrentDownload;
			if (measurements.Count == 0)
			{
				DownloadFinished();
				return;
			}

			this.Dispatcher.Invoke(new Action(() =>
			{
				lblDownload.Content = string.Format(SolvoZo.Squid.Languages.Language.StoringMeasurements, "", "");
				proDownload.IsIndeterminate = true;
				taskBarProgress.ProgressState = TaskbarItemProgressState.Indeterminate;
			}));

			// The list is captured from core.CurrentDownload at call time and used throughout this
			// work item.
			ThreadPool.QueueUserWorkItem(s =>
			   {
				   // Person, Place and Project settings read from the instrument are turned into
				   // database records by FromInstrumentString, and each measurement's value for
				   // that key is replaced with the record's Id. An empty setting leaves the
				   // measurements unchanged.
				   string personId = instrument.GetSettings("Person");
				   if (!string.IsNullOrEmpty(personId))
				   {
					   bool isNew;
					   Person p = Person.FromInstrumentString(personId, core.People, out isNew);
					   foreach (BasicMeasurement item in measurements)
					   {
						   item.Remove("Person");
						   item.Add(new BasicValue("Person", p.Id));
					   }
				   }

				   string placeId = instrument.GetSettings("Place");
				   if (!string.IsNullOrEmpty(placeId))
				   {
					   bool isNew;
					   Place p = Place.FromInstrumentString(placeId, core.Places, out isNew);
					   foreach (BasicMeasurement item in measurements)
					   {
						   item.Remove("Place");
						   item.Add(new BasicValue("Place", p.Id));
					   }
				   }

				   string project = instrument.GetSettings("Project");
				   if (!string.IsNullOrEmpty(project))
				   {
					   bool isNew;
					   Project p = Project.FromInstrumentString(project, core.Projects, out isNew);
					   foreach (BasicMeasurement item in measurements)
					   {
						   item.Remove("Project");
						   item.Add(new BasicValue("Project", p.Id));
					   }
				   }

				   foreach (BasicMeasurement item in measurements)
				   {
					   // Every stored measurement is queued for opening by instrument and start
					   // time, whether or not the checkbox is ticked; StopDownload decides.
					   measToOpen.Add(Tuple.Create((string)item.Get<BasicValue>("Instrument").Value, (DateTime)item.Get<BasicValue>("StartTime").Value));
				   }

				   // Waits up to ten one-second steps for calibration storage, then one more
				   // second, so linking starts at most about 11 seconds later even if calibrations
				   // never arrive.
				   int count = 0;
				   while (!calibrationsStored && count < 10)
				   {
					   Thread.Sleep(1000);
					   count++;
				   }
				   Thread.Sleep(1000);

				   MeasurementManager.LinkCalibrations(core.MainDatabaseReadOnly, instrument.SerialNumber, measurements.Select(x => (BasicMeasurement)x).ToArray());

				   core.StoreMeasurementsNow(measurements.ToArray());

				   // Instruments with time history download it next for the same sequence numbers,
				   // and storing it ends the instrument; otherwise storing the measurements ends
				   // it.
				   if (instrument.SupportedMeasurementTypes.Contains("TimeHistory"))
				   {
					   instrument.GetMeasurements(measurements.Select(x => (int)((BasicMeasurement)x).Get<BasicValue>("SequenceNum").Value).ToArray(), "TimeHistory");
				   }
				   else
					   downloadFinishType = "Measurement";
			   });
		}

		/// <summary>
		/// Marks time-history storage as the step that finishes this instrument, and shows that
		/// storing is under way.
		/// </summary>
		private void Core_StoreTimeHistoryCalled(object sender, EventArgs e)
		{
			downloadFinishType = "TimeHistory";
			this.Dispatcher.Invoke(new Action(() =>
		   {
			   lblDownload.Content = SolvoZo.Squid.Languages.Language.StoringTimeHistory;
			   proDownload.IsIndeterminate = true;
			   taskBarProgress.ProgressState = TaskbarItemProgressState.Indeterminate;
		   }));
		}

		/// <summary>
		/// "Calibration" completion releases the wait in Core_StoreMeasurementCalled; completion of
		/// the expected final type moves on to the next instrument.
		/// </summary>
		private void Core_StoringComplete(string type)
		{
			if (type == "Calibration")
				calibrationsStored = true;

			if (type == downloadFinishType)
				DownloadFinished();
		}

		/// <summary>
		/// Finishes the head instrument: unhooks its events, clears its slot status, removes it
		/// from the list and starts the next one, which ends in StopDownload when none remain.
		/// </summary>
		private void DownloadFinished()
		{
			if (core == null || container == null)
				return;

			SLM instrument = downloadList.FirstOrDefault();
			if (instrument == null)
				return;

			instrument.DownloadProgressChanged -= Instrument_DownloadProgressChanged;
			instrument.DownloadCompleted -= Instrument_DownloadCompleted;

			this.Dispatcher.Invoke(new Action(() =>
			{
				foreach (var child in grdActions.Children)
				{
					ContainerSlotItem csi = child as ContainerSlotItem;
					if (csi != null && csi.Instrument == instrument)
					{
						csi.SetStatus(null);
						break;
					}
				}
			}));
			downloadList.Remove(instrument);

			StartDownload();

		}

		/// <summary>
		/// A successful download hands the measurements to the core, which leads to
		/// Core_StoreMeasurementCalled; a failed one skips storing and moves on to the next
		/// instrument.
		/// </summary>
		private void Instrument_DownloadCompleted(object sender, DownloadCompletedEventArgs e)
		{
			if (core == null || container == null)
				return;

			if (e.Successful)
			{
				this.Dispatcher.Invoke(new Action(() =>
			   {
				   lblDownload.Content = SolvoZo.Squid.Languages.Language.DownloadCompleted;
				   proDownload.IsIndeterminate = false;
				   proDownload.Value = 100;
				   taskBarProgress.ProgressState = TaskbarItemProgressState.None;
			   }));
				core.StoreMeasurements(e.Measurements);
			}
			else
				DownloadFinished();
		}

		/// <summary>
		/// Calls from other threads are queued to the UI thread without waiting. Updates are shown
		/// only while the progress panel is visible.
		/// </summary>
		private void Instrument_DownloadProgressChanged(object sender, DownloadProgressEventArgs e)
		{
			if (!this.CheckAccess())
			{
				var a = new EventHandler<DownloadProgressEventArgs>(Instrument_DownloadProgressChanged);
				this.Dispatcher.BeginInvoke(a, new object[] { sender, e });
				return;
			}

			if (proDownload.Visibility == Visibility.Visible)
			{
				if (e.IsProgressIndeterminate)
				{
					string label = "";
					if (e.MeasurementType == "TimeHistory")
					{
						if (e.Status == DownloadStatus.PreparingSend)
							label = SolvoZo.Squid.Languages.Language.PreparingTimeHistoryDownload;
						else
							label = SolvoZo.Squid.Languages.Language.PreparingTimeHistoryDownload;
					}
					else if (e.MeasurementType == "Measurement" && e.Status == DownloadStatus.PreparingSend)
					{
						label = SolvoZo.Goldfish.Languages.Language.FetchingMeasurementList_;
					}
					else
					{
						// Other indeterminate states are described by looking up localized strings
						// for the status and measurement type names.
						label = StringManager.GetString(e.Status.ToString()) + " " + StringManager.GetString(e.MeasurementType);
					}

					lblDownload.Content = label;
					proDownload.IsIndeterminate = true;
					taskBarProgress.ProgressState = TaskbarItemProgressState.Indeterminate;
				}
				else
				{
					if (e.MeasurementType == "TimeHistory")
					{
						if (e.Status == DownloadStatus.Receiving)
							lblDownload.Content = string.Format(SolvoZo.Goldfish.Languages.Language.ProcessingTimeHistoryPercent, Math.Round(e.Progress, 1).ToString("0.0"));
						else
							lblDownload.Content = string.Format(SolvoZo.Squid.Languages.Language.DownloadingTimeHistoryPercent, Math.Round(e.Progress, 1).ToString("0.0"));
					}
					else
					{
						// Progress is rounded to one decimal, e.g. 45.27 shows as "45.3%".
						lblDownload.Content = StringManager.GetString(e.Status.ToString()) + " " + StringManager.GetString(e.MeasurementType) + " " + Math.Round(e.Progress, 1).ToString("0.0") + "%";
					}

					try
					{
						proDownload.IsIndeterminate = false;
						// Values the progress bar rejects with ArgumentException leave the bar as
						// it was.
						proDownload.Value = e.Progress;
					}
					catch (ArgumentException)
					{
					}

					taskBarProgress.ProgressState = TaskbarItemProgressState.Normal;
					// Taskbar progress runs from 0 to 1, so 45.27 becomes 0.4527.
					taskBarProgress.ProgressValue = e.Progress / 100;
				}
			}
		}

		/// <summary>
		/// Removing any instrument during a download empties the list and ends the whole download.
		/// The selection is reset through the field, so the setter's highlight and menu updates do
		/// not run.
		/// </summary>
		private void Container_InstrumentRemoved(object sender, EventArgs e)
		{
			if (downloadList != null && downloadList.Count > 0)
			{
				downloadList.Clear();
				StopDownload();
			}
			this.selectedSlot = -1;
		}

		private void Container_InstrumentAdded(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Opens the button's context menu above it, offering transfer from a file or from the
		/// selected instrument.
		/// </summary>
		private void btnConfigure_Click(object sender, RoutedEventArgs e)
		{
			btnConfigure.ContextMenu.PlacementTarget = btnConfigure;
			btnConfigure.ContextMenu.Placement = PlacementMode.Top;
			btnConfigure.ContextMenu.IsOpen = true;

		}

		/// <summary>
		/// Copies the selected slot's settings to the container on a worker thread; the shared
		/// completion handler restores the controls. The local worker hides the bw field, so
		/// closing the window does not cancel it.
		/// </summary>
		private void mnuTransferInstrument_Click(object sender, RoutedEventArgs e)
		{
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += Bw_DoWork;
			bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
			bw.RunWorkerAsync();

			proDownload.Visibility = Visibility.Visible;
			viewDownload.Visibility = Visibility.Visible;
			lblDownload.Content = SolvoZo.Goldfish.Languages.Language.CopyingSettings;
			proDownload.IsIndeterminate = true;

			grdActions.IsEnabled = false;
			btnDownload.IsEnabled = false;
			btnConfigure.IsEnabled = false;
		}

		/// <summary>
		/// SelectedSlot is read on the worker thread when the copy starts.
		/// </summary>
		private void Bw_DoWork(object sender, DoWorkEventArgs e)
		{
			container.TransferSettings(container.GetInstrument(SelectedSlot));
		}

		/// <summary>
		/// The chosen file path is passed as the worker argument, and cancelling the dialog changes
		/// nothing.
		/// </summary>
		private void mnuTransferFile_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog openFile = new System.Windows.Forms.OpenFileDialog();
			openFile.DefaultExt = "*.dat";
			openFile.Filter = "Settings files|*.dat";
			openFile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			if (openFile.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				BackgroundWorker bw = new BackgroundWorker();
				bw.DoWork += Bw2_DoWork;
				bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
				bw.RunWorkerAsync(openFile.FileName);

				proDownload.Visibility = Visibility.Visible;
				viewDownload.Visibility = Visibility.Visible;
				lblDownload.Content = SolvoZo.Goldfish.Languages.Language.CopyingSettings;
				proDownload.IsIndeterminate = true;

				grdActions.IsEnabled = false;
				btnDownload.IsEnabled = false;
				btnConfigure.IsEnabled = false;
			}
		}

		private void Bw2_DoWork(object sender, DoWorkEventArgs e)
		{
			container.TransferSettings((string)e.Argument);
		}

		/// <summary>
		/// Shared by both settings transfers; it unlocks the controls and hides the progress panel
		/// whether or not the transfer threw.
		/// </summary>
		private void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			grdActions.IsEnabled = true;
			btnDownload.IsEnabled = true;
			btnConfigure.IsEnabled = true;
			proDownload.Visibility = Visibility.Hidden;
			viewDownload.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Opens the extra menu above its button, where transport mode is offered.
		/// </summary>
		private void btnExtra_Click(object sender, RoutedEventArgs e)
		{
			btnExtra.ContextMenu.PlacementTarget = btnExtra;
			btnExtra.ContextMenu.Placement = PlacementMode.Top;
			btnExtra.ContextMenu.IsOpen = true;
		}

		/// <summary>
		/// Sends the transport mode command to the container on the UI thread, with no confirmation
		/// or progress display.
		/// </summary>
		private void mnuTransportMode_Click(object sender, RoutedEventArgs e)
		{
			container.DoCommand("TransportMode");
		}

	}
}
