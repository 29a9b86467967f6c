/*
 * Settings panel for RC:110 family sound level meters: it reads configuration bytes from
 * instrument memory, shows them in check boxes and combo boxes, and writes edited values back.
 * Loading and saving each run on a BackgroundWorker, with memory reads or writes in DoWork and UI
 * updates in the completed and progress handlers. Three dirty flags, one per memory section
 * (interface, integrating, storage), are set by the control change handlers and decide which
 * sections SaveToInstrument writes. Loading clears each flag again after filling that section's
 * controls. For the integrator and peak combos, an item's index plus one is the code written, so
 * the order in which items are added matters.
 */
using SolvoZo.Squid.Languages;
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Languages = SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.Instrument
{
	[DesignTimeVisible(false)]
	public partial class RC110Settings : InstrumentSettings
	{
		#region Attributes
		/// <summary>
		/// Logger category for the exceptions logged here.
		/// </summary>
		private const string LOGGER_CATEGORY_ERROR = "Error.RC110Settings";

		/// <summary>
		/// Only checked for null; a panel created without a core closes when it loads.
		/// </summary>
		private Core core;
		private SLM instrument;
		/// <summary>
		/// Instrument clock minus local clock, measured when the panel opens and after setting the
		/// clock. Update adds it to the current time, and it stays zero if the first clock read
		/// times out.
		/// </summary>
		private TimeSpan timeOffset;

		/// <summary>
		/// Dirty flags, one per memory section. Each is set by the change handlers of that
		/// section's controls and cleared after the section is loaded or written.
		/// </summary>
		private bool interfaceChanged = false, integratingChanged = false, storageChanged = false;
		#endregion Attributes

		#region Properties
		/// <summary>
		/// Setting one of these to true makes the next save write that section.
		/// </summary>
		public bool InterfaceChanged
		{
			get { return interfaceChanged; }
			set { interfaceChanged = value; }
		}

		public bool IntegratingChanged
		{
			get { return integratingChanged; }
			set { integratingChanged = value; }
		}

		public bool StorageChanged
		{
			get { return storageChanged; }
			set { storageChanged = value; }
		}
		#endregion Properties

		#region Constructors
		/// <summary>
		/// The parameterless form only sets the type; Create makes the working instance for a given
		/// instrument.
		/// </summary>
		public RC110Settings()
		{
			type = "RC:110";
		}

		public override InstrumentSettings Create(Core core, InstrumentBase instrument)
		{
			// A non-null instrument that is not an SLM makes the cast throw; null passes through
			// and is handled by the constructor.
			return new RC110Settings(core, (SLM)instrument);
		}

		private RC110Settings(Core core, SLM instrument)
		{
			InitializeComponent();

			// With a null argument the labels and combos stay unfilled; UserControl_Loaded later
			// sees the null fields and closes the parent window.
			if (core == null || instrument == null)
				return;

			this.core = core;
			this.instrument = instrument;
			// Closes the window when the instrument drops; see instrument_Disconnected.
			this.instrument.Disconnected += instrument_Disconnected;
			btnCancel.Content = Squid.Languages.Language.Close;
			btnLoad.Content = Squid.Languages.Language.LoadFromInstrument;
			btnSave.Content = Squid.Languages.Language.SaveToInstrument;
			loadInstrument.Header = Squid.Languages.Language.LoadFromInstrument;
			loadFile.Header = Squid.Languages.Language.LoadFromFile;
			saveInstrument.Header = Squid.Languages.Language.SaveToInstrument;
			saveFile.Header = Squid.Languages.Language.SaveToFile;

			imgSetClock.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("clock")));
			btnSetClock.ToolTip = Languages.Language.SetClockToCurrentTime;

			txtSerial.Text = instrument.SerialNumber;
			txtType.Text = instrument.ModelNumber;
			txtFirmware.Text = instrument.FirmwareVersion.ToString();

			try
			{
                // A positive offset means the instrument clock is ahead. For example, instrument
                // at 10:00:05 and PC at 10:00:02 gives +3 s. A timeout keeps the zero offset.
                this.timeOffset = instrument.GetClock().Subtract(System.DateTime.Now);
			}
			catch (TimeoutException) { }

			// The model number is needed for the StartsWith checks below; without it the rest of
			// the setup is skipped and the Loaded handler closes the window.
			if (instrument.ModelNumber == null)
				return;

			string imageName = "reader";
			imgInformation.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath(imageName)));

			// Prefers a "_large" variant of the reader image for the big picture when one exists.
			if (GUILibrary.Resources.ImageManager.Exists(imageName + "_large"))
				imageName += "_large";
			image1.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath(imageName)));

			lblInformation.Text = Squid.Languages.Language.Information;

			imgInterface.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("interface")));
			lblInterface.Text = Languages.Language.Interface;

			imgIntegrating.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("measure")));
			lblIntegrating.Text = Languages.Language.Integrating;

			imgStorage.Source = new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("storage")));
			lblStorage.Text = Languages.Language.Storage;

			label1.Content = Squid.Languages.Language.SerialNumber;
			label2.Content = Squid.Languages.Language.Type;
			label6.Content = Languages.Language.Version;
			label3.Content = Squid.Languages.Language.CurrentTime;

			chkDose.Content = Languages.Language.ShowDose;
			chkEstDose.Content = Languages.Language.ShowEstDose;
			chkExp.Content = Languages.Language.ShowExposure;
			chkEstExp.Content = Languages.Language.ShowEstExposure;
			chkLAE.Content = Languages.Language.ShowLAE;
            chkCalibration.Content = Languages.Language.ShowCalibrations;

            lblDateTime.Content = Languages.Language.DateFormat;

			lblquick.Content = Languages.Language.QuickSettings;
			lbler.Content = Languages.Language.ExchangeRate;
			lbltw.Content = Languages.Language.TimeWeighting;
			lblt.Content = Squid.Languages.Language.Threshold;
			lblct.Content = Languages.Language.CriterionTime;
			lblcl.Content = Languages.Language.CriterionLevel;

			lblPeak.Content = Languages.Language.PeakFrequencyWeighting;

			btnClearMemory.Content = Languages.Language.ClearMemory;

			grbInterface.Header =Languages.Language.InterfaceOptions;
			grpUserA.Header = Languages.Language.UserIntegratorA;
			// The custom integrator fields stay hidden until the Custom quick setting at index 6
			// is chosen.
			grpUserA.Visibility = Visibility.Collapsed;

			// The order matters: indexes 0 to 3 map to the date-format bytes in LoadFromInstrument
			// and SaveToInstrument, e.g. index 2 is "01" then "2D".
			cmbDateFormat.Items.Add(Languages.Language.Date_DDMMYY_Stroke);
			cmbDateFormat.Items.Add(Languages.Language.Date_MMDDYY_Stroke);
			cmbDateFormat.Items.Add(Languages.Language.Date_DDMMYY_Hyphen);
			cmbDateFormat.Items.Add(Languages.Language.Date_MMDDYY_Hyphen);
			cmbDateFormat.SelectedIndex = 0;

			// Enum names are used so cmbQuickSetting_SelectionChanged can select by
			// exchangeRate.ToString(); the save writes the index plus one.
			cmbIntExchangeA.ItemsSource = Enum.GetNames(typeof(Betta.Data.Calculation.ExchangeRate));
			cmbIntExchangeA.SelectedIndex = 0;

			cmbIntTWA.Items.Add(Betta.Data.Calculation.TimeWeighting.Fast.ToString());
			cmbIntTWA.Items.Add(Betta.Data.Calculation.TimeWeighting.Slow.ToString());
			cmbIntTWA.SelectedIndex = 0;

			// The index plus one is the criterion-time code: 8, 12, 16 and 18 hours are codes 01
			// to 04. That is the same order GetIntegratorObject decodes as 28800, 43200, 57600 and
			// 64800 seconds.
			cmbIntCritTimeA.Items.Add(String.Format(Languages.Language.XHours, 8));
			cmbIntCritTimeA.Items.Add(String.Format(Languages.Language.XHours, 12));
			cmbIntCritTimeA.Items.Add(String.Format(Languages.Language.XHours, 16));
			cmbIntCritTimeA.Items.Add(String.Format(Languages.Language.XHours, 18));
			cmbIntCritTimeA.SelectedIndex = 0;

			// These are int items, so SelectedItem can be set from (int)criterionLevel; 80 to 95
			// are codes 01 to 05.
			cmbIntCritLevelA.Items.Add(80);
			cmbIntCritLevelA.Items.Add(85);
			cmbIntCritLevelA.Items.Add(87);
			cmbIntCritLevelA.Items.Add(90);
			cmbIntCritLevelA.Items.Add(95);
			cmbIntCritLevelA.SelectedIndex = 0;

			// Threshold codes 01 to 04 stand for 0, 80, 85 and 90 in this order.
			cmbIntThresholdA.Items.Add(0);
			cmbIntThresholdA.Items.Add(80);
			cmbIntThresholdA.Items.Add(85);
			cmbIntThresholdA.Items.Add(90);
			cmbIntThresholdA.SelectedIndex = 0;

			// Six presets followed by the Custom entry. Custom must stay at index 6 because the
			// load code and the selection handler address it by that index.
			cmbQuickSetting.Items.Add(Betta.Data.Calculation.Integrator.ISO_LAEQ);
			cmbQuickSetting.Items.Add(Betta.Data.Calculation.Integrator.OSHA_HC);
			cmbQuickSetting.Items.Add(Betta.Data.Calculation.Integrator.OSHA_PEL);
			cmbQuickSetting.Items.Add(Betta.Data.Calculation.Integrator.MSHA_HC);
			cmbQuickSetting.Items.Add(Betta.Data.Calculation.Integrator.MSHA_PEL);
			cmbQuickSetting.Items.Add(Betta.Data.Calculation.Integrator.ACGIH);
			cmbQuickSetting.Items.Add(new Betta.Data.Calculation.Integrator(Languages.Language.Custom, Betta.Data.Calculation.ExchangeRate.Three_dB, Betta.Data.Calculation.TimeWeighting.Fast, -1, -1, 0, Betta.Data.Calculation.FrequencyWeighting.LAF));
			cmbQuickSetting.SelectedIndex = 0;

			// Most models get only "C" at index 0. The RC:110L also gets Linear at index 1, which
			// is stored as code 02.
			cmbPeak.Items.Add("C");
			cmbPeak.SelectedIndex = 0;
			if (instrument.ModelNumber.StartsWith("RC:110L"))
			{
				cmbPeak.Items.Add(Languages.Language.Linear);
				lblPeak.IsEnabled = true;
				cmbPeak.IsEnabled = true;
			}

			// RC:112 models keep the integrator settings read-only, with the quick setting and
			// every custom field disabled.
			if (instrument.ModelNumber.StartsWith("RC:112"))
			{
				lblquick.IsEnabled = false;
				cmbQuickSetting.IsEnabled = false;
				lbler.IsEnabled = false;
				cmbIntExchangeA.IsEnabled = false;
				lbltw.IsEnabled = false;
				cmbIntTWA.IsEnabled = false;
				lblct.IsEnabled = false;
				cmbIntCritTimeA.IsEnabled = false;
				lblcl.IsEnabled = false;
				cmbIntCritLevelA.IsEnabled = false;
				lblt.IsEnabled = false;
				cmbIntThresholdA.IsEnabled = false;
			}

			Extra.CommonTasks.AddUpdateTask("TaskConfigureInstruments", "", Languages.Language.ConfigureInstrument, "", "configure");
		}
		#endregion Constructors

		#region Methods
		/// <summary>
		/// Disconnected may arrive off the UI thread, so closing is marshalled through the
		/// dispatcher.
		/// </summary>
		private void instrument_Disconnected(object sender, EventArgs e)
		{
			Dispatcher.Invoke(new Action(delegate
			{
				if (ParentWindow != null) ParentWindow.Close();
			}));
		}

		/// <summary>
		/// Loading waits until the control is shown. Panels built without a core, an instrument or
		/// a model number close here instead.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (this.core == null || this.instrument == null || this.instrument.ModelNumber == null)
			{
				Dispatcher.Invoke(new Action(delegate
				{
					if (ParentWindow != null) ParentWindow.Close();
				}));
				return;
			}
			LoadFromInstrument();
		}

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (ParentWindow != null)
            {
                // The load worker calls this from its background thread after a failed read; in
                // that case the call re-enters itself on the window's dispatcher.
                if (!ParentWindow.CheckAccess())
                {
                    RoutedEventHandler method = new RoutedEventHandler(btnCancel_Click);
                    ParentWindow.Dispatcher.Invoke(method, new object[] { sender, e });
                    return;
                }
                ParentWindow.Close();
            }
        }

		/// <summary>
		/// The buttons and both menus route to the same four operations.
		/// </summary>
		private void btnLoad_Click(object sender, RoutedEventArgs e)
		{
			LoadFromInstrument();
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			SaveToInstrument();
		}

		private void mnuLoadInstrument_Click(object sender, RoutedEventArgs e)
		{
			LoadFromInstrument();
		}

		private void mnuLoadFile_Click(object sender, RoutedEventArgs e)
		{
			LoadFromFile();
		}

		private void mnuSaveFile_Click(object sender, RoutedEventArgs e)
		{
			SaveToFile();
		}
		private void mnuSaveInstrument_Click(object sender, RoutedEventArgs e)
		{
			SaveToInstrument();
		}

		/// <summary>
		/// Reads four memory blocks on a worker thread, retrying the whole set once, then fills the
		/// controls on the UI thread in the completed handler. Block lengths are 8 at 71, 2 at 81,
		/// 3 at 86 and 1 at 91, and the parsing below reads each byte as two characters.
		/// </summary>
		private void LoadFromInstrument()
		{
			lblStatus.Content = Squid.Languages.Language.LoadingSettings;

			proStatus.Visibility = Visibility.Visible;
			proStatus.IsIndeterminate = true;

			this.Cursor = Cursors.Wait;

			// Both lambdas capture these strings: DoWork fills them and the completed handler
			// parses them. An empty string marks a block that was not read.
			String interfaceBlock = "";
			String integ1Block = "";
			String integ2Block = "";
			String storageBlock = "";

			BackgroundWorker loadingWorker = new BackgroundWorker();
			loadingWorker.DoWork += ((object sender, DoWorkEventArgs e) =>
			{
				bool timeout = false;

				try
				{
					// The inner try catches communication faults and the outer try catches
					// timeouts. Any of them, or an empty block, sets timeout and leads to one more
					// attempt.
					try
					{
						interfaceBlock = instrument.ReadMemory(71, 8);
						integ1Block = instrument.ReadMemory(81, 2);
						integ2Block = instrument.ReadMemory(86, 3);
						storageBlock = instrument.ReadMemory(91, 1);

						if (interfaceBlock == "" || integ1Block == "" || integ2Block == "" || storageBlock == "")
						{
							timeout = true;
						}
					}
					catch (BusyException)
					{
						// The instrument is busy, so BusyWait(2000) runs before the second
						// attempt.
						instrument.BusyWait(2000);
						timeout = true;
					}
					catch (RemotingException ex)
					{
						SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
						timeout = true;
					}
					catch (System.Net.WebException ex)
					{
						SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
						timeout = true;
					}
					catch (SocketException ex)
					{
						SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
						timeout = true;
					}
				}
				catch (TimeoutException)
				{
					timeout = true;
				}

				// This is the second and last attempt, and its errors are only logged. All four
				// blocks are read again, including those the first attempt got.
				if (timeout)
				{
					try
					{
						interfaceBlock = instrument.ReadMemory(71, 8);
						integ1Block = instrument.ReadMemory(81, 2);
						integ2Block = instrument.ReadMemory(86, 3);
						storageBlock = instrument.ReadMemory(91, 1);
					}
					catch (TimeoutException ex)
					{
						SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					}
					catch (RemotingException ex)
					{
						SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					}
					catch (System.Net.WebException ex)
					{
						SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					}
					catch (SocketException ex)
					{
						SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					}

					if (interfaceBlock == "" || integ1Block == "" || integ2Block == "" || storageBlock == "")
					{
						// A block is still empty, so the user is told and the window closes. The
						// completed handler still runs and parses whatever blocks are non-empty.
						System.Windows.Forms.MessageBox.Show(Squid.Languages.Language.CannotLoadInstrumentSettings, instrument.Name, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
						this.btnCancel_Click(this, null);
					}
				}
			});

			// Runs on the UI thread because the worker was started from it. Each section is parsed
			// only if its block was read.
			loadingWorker.RunWorkerCompleted += ((object sender, RunWorkerCompletedEventArgs e) =>
			{
				#region Interface
				if (interfaceBlock.Length > 0)
				{
					try
					{
						// Each display flag is two characters; "01" means shown and any other
						// value unchecks. A Substring past the end of a short block throws
						// ArgumentOutOfRangeException, which is an ArgumentException, so that
						// field is skipped.
						if (interfaceBlock.Substring(0, 2) == "01")
							chkDose.IsChecked = true;
						else
							chkDose.IsChecked = false;
					}
					catch (ArgumentException) { }

					try
					{
						if (interfaceBlock.Substring(2, 2) == "01")
							chkEstDose.IsChecked = true;
						else
							chkEstDose.IsChecked = false;
					}
					catch (ArgumentException) { }

					try
					{
						if (interfaceBlock.Substring(4, 2) == "01")
							chkExp.IsChecked = true;
						else
							chkExp.IsChecked = false;
					}
					catch (ArgumentException) { }

					try
					{
						if (interfaceBlock.Substring(6, 2) == "01")
							chkEstExp.IsChecked = true;
						else
							chkEstExp.IsChecked = false;
					}
					catch (ArgumentException) { }

					try
					{
						if (interfaceBlock.Substring(8, 2) == "01")
							chkLAE.IsChecked = true;
						else
							chkLAE.IsChecked = false;
					}
					catch (ArgumentException) { }

					try
					{
						if (interfaceBlock.Substring(10, 2) == "01")
							chkCalibration.IsChecked = true;
						else
							chkCalibration.IsChecked = false;
					}
					catch (ArgumentException) { }

					try
					{
						// Bytes 77 and 78 are read together, e.g. "002D" selects MM-DD-YY at index
						// 3; unknown codes fall back to index 0.
						switch (interfaceBlock.Substring(12, 4))
						{
							case "012F": cmbDateFormat.SelectedIndex = 0; break;
							case "002F": cmbDateFormat.SelectedIndex = 1; break;
							case "012D": cmbDateFormat.SelectedIndex = 2; break;
							case "002D": cmbDateFormat.SelectedIndex = 3; break;
							default: cmbDateFormat.SelectedIndex = 0; break;
						}
					}
					catch (ArgumentException) { }

					// Setting the controls fired their change handlers, so the flag is cleared to
					// keep loaded values from counting as edits.
					this.InterfaceChanged = false;
				}
				#endregion Interface

				#region Integrating
				// Both integrating blocks are needed: GetIntegratorObject reads 4 characters of
				// the first and 6 of the second.
				if (integ1Block.Length > 0 && integ2Block.Length > 0)
				{
					try
					{
						Betta.Data.Calculation.Integrator loadedIntegrator = GetIntegratorObject(integ1Block, integ2Block);

						// GetIntegratorObject names its result "Unknown" unless
						// CheckPredefinedIntegrators changes it. Those values are copied into the
						// Custom entry, and selecting it shows the custom fields and fills them
						// through cmbQuickSetting_SelectionChanged.
						if (loadedIntegrator.name == "Unknown")
						{
							((Betta.Data.Calculation.Integrator)cmbQuickSetting.Items[6]).criterionTime = loadedIntegrator.criterionTime;
							((Betta.Data.Calculation.Integrator)cmbQuickSetting.Items[6]).criterionLevel = loadedIntegrator.criterionLevel;
							((Betta.Data.Calculation.Integrator)cmbQuickSetting.Items[6]).threshold = loadedIntegrator.threshold;
							((Betta.Data.Calculation.Integrator)cmbQuickSetting.Items[6]).timeWeighting = loadedIntegrator.timeWeighting;
							((Betta.Data.Calculation.Integrator)cmbQuickSetting.Items[6]).exchangeRate = loadedIntegrator.exchangeRate;
							cmbQuickSetting.SelectedIndex = 6;
						}
						else
						{
							// Selecting a preset also fires cmbQuickSetting_SelectionChanged,
							// which sets the detail combos.
							cmbQuickSetting.SelectedItem = loadedIntegrator;
						}
					}
					catch (ArgumentException) { }

					// Clears the flag that the selection handlers just set.
					this.IntegratingChanged = false;
				}
				#endregion Integrating

				#region Storage
				if (storageBlock.Length > 0)
				{
					try
					{
						// Peak code 02 selects Linear at index 1; anything else selects C.
						if (storageBlock.Substring(0, 2) == "02")
							cmbPeak.SelectedIndex = 1;
						else
							cmbPeak.SelectedIndex = 0;
					}
					catch (ArgumentException) { }

					this.StorageChanged = false;
				}
				#endregion Storage

				// The status is reset whether or not any block loaded.
				lblStatus.Content = "";
				this.Cursor = Cursors.Arrow;
				proStatus.IsIndeterminate = false;
				proStatus.Visibility = Visibility.Hidden;
			});
			// Returns at once; the controls update when the completed handler runs.
			loadingWorker.RunWorkerAsync();
		}

		private void LoadFromFile()
		{
		}

		private void loadInstrument_Click(object sender, RadRoutedEventArgs e)
		{
			LoadFromInstrument();
		}
		private void loadFile_Click(object sender, RadRoutedEventArgs e)
		{
			LoadFromFile();
		}
		/// <summary>
		/// Writes only the sections whose dirty flag is set, on a worker thread, with a progress
		/// bar counting the writes.
		/// </summary>
		private void SaveToInstrument()
		{
			this.Cursor = Cursors.Wait;
			lblStatus.Content = Squid.Languages.Language.SavingChanges;
			proStatus.Value = 0;
			proStatus.Maximum = 0;
			proStatus.Visibility = Visibility.Visible;

			// Maximum counts steps per section: 7 for interface, 5 for integrating and 1 for
			// storage. For example, with only interface and storage changed it is 8.
			if (InterfaceChanged)
				proStatus.Maximum += 7;

			if (IntegratingChanged)
				proStatus.Maximum += 5;

			if (StorageChanged)
				proStatus.Maximum += 1;

			// The control values are copied here on the UI thread because DoWork cannot touch the
			// controls.
			bool dose = Convert.ToBoolean(chkDose.IsChecked.Value);
			bool estDose = Convert.ToBoolean(chkEstDose.IsChecked.Value);
			bool exp = Convert.ToBoolean(chkExp.IsChecked.Value);
			bool estExp = Convert.ToBoolean(chkEstExp.IsChecked.Value);
			bool lae = Convert.ToBoolean(chkLAE.IsChecked.Value);
			bool cal = Convert.ToBoolean(chkCalibration.IsChecked.Value);
			int dateFormat = cmbDateFormat.SelectedIndex;
			int critTime = cmbIntCritTimeA.SelectedIndex;
			int critLevel = cmbIntCritLevelA.SelectedIndex;
			int tr = cmbIntThresholdA.SelectedIndex;
			int tw = cmbIntTWA.SelectedIndex;
			int exchange = cmbIntExchangeA.SelectedIndex;
			int peak = cmbPeak.SelectedIndex;

			BackgroundWorker worker = new BackgroundWorker();
			worker.WorkerReportsProgress = true;

			worker.DoWork += ((object sender, DoWorkEventArgs e) =>
			{
				try
				{
					#region Interface
					// The flags are read and cleared on the worker thread. Each is cleared only
					// after its whole section was written, so a section that failed midway is
					// written again on retry.
					if (InterfaceChanged)
					{
						// Dose Display
						string dose_data = "00";
						if (dose) dose_data = "01";
						// The six display flags sit at consecutive addresses 71 to 76, "01" for on
						// and "00" for off, matching the positions parsed in LoadFromInstrument.
						WriteMemory(71, dose_data);
						worker.ReportProgress(1);

						// Est Dose Display
						string estDose_data = "00";
						if (estDose) estDose_data = "01";
						WriteMemory(72, estDose_data);
						worker.ReportProgress(1);

						// Exp Display
						string exp_data = "00";
						if (exp) exp_data = "01";
						WriteMemory(73, exp_data);
						worker.ReportProgress(1);

						// Est Exp Display
						string estExp_data = "00";
						if (estExp) estExp_data = "01";
						WriteMemory(74, estExp_data);
						worker.ReportProgress(1);

						// LAE Display
						string lae_data = "00";
						if (lae) lae_data = "01";
						WriteMemory(75, lae_data);
						worker.ReportProgress(1);

						// Calibration display
						string cal_data = "00";
						if (cal) cal_data = "01";
						WriteMemory(76, cal_data);
						worker.ReportProgress(1);

						// Date Format
						switch (dateFormat)
						{
							// Address 77 holds 01 for day-first and 00 for month-first. Address 78
							// holds the separator: 2F for the stroke forms and 2D for the hyphen
							// forms.
							case 0: instrument.WriteMemory(77, "01"); instrument.WriteMemory(78, "2F"); break; // DD/MM/YY
							case 1: instrument.WriteMemory(77, "00"); instrument.WriteMemory(78, "2F"); break; // MM/DD/YY
							case 2: instrument.WriteMemory(77, "01"); instrument.WriteMemory(78, "2D"); break; // DD-MM-YY
							case 3: instrument.WriteMemory(77, "00"); instrument.WriteMemory(78, "2D"); break; // MM-DD-YY
							default: instrument.WriteMemory(77, "01"); instrument.WriteMemory(78, "2F"); break; // DD/MM/YY
						}

						InterfaceChanged = false;
					}
					#endregion

					#region Integrating
					// Each value is its combo index plus one as two hex digits. For example, 16
					// hours (index 2) writes "03" to 81 and Slow (index 1) writes "02" to 87.
					// Addresses 81, 82 and 86 to 88 are those read back as the two integrating
					// blocks.
					if (IntegratingChanged)
					{
						// Criterion time
						WriteMemory(81, (critTime + 1).ToString("X2"));
						worker.ReportProgress(1);

						// Criterion Level
						WriteMemory(82, (critLevel + 1).ToString("X2"));
						worker.ReportProgress(1);

						// Threshold
						WriteMemory(86, (tr + 1).ToString("X2"));
						worker.ReportProgress(1);

						// Time Weighting A
						WriteMemory(87, (tw + 1).ToString("X2"));
						worker.ReportProgress(1);

						// Exchange Rate
						WriteMemory(88, (exchange + 1).ToString("X2"));
						worker.ReportProgress(1);

						IntegratingChanged = false;
					}
					#endregion

					#region Storage
					if (StorageChanged)
					{
						// Peak index 0 (C) writes "01" and index 1 (Linear) writes "02", the code
						// LoadFromInstrument checks for.
						WriteMemory(91, (peak + 1).ToString("X2"));
						worker.ReportProgress(1);

						StorageChanged = false;
					}
					#endregion
				}
				catch (TimeoutException ex) { ErrorPopup(ex); }
				catch (RemotingException ex) { ErrorPopup(ex); }
				catch (System.Net.WebException ex) { ErrorPopup(ex); }
				catch (SocketException ex) { ErrorPopup(ex); }
			});

			// Runs on the UI thread. Each report adds one step, so all the integrating writes
			// raise the value by 5.
			worker.ProgressChanged += ((object sender, ProgressChangedEventArgs e) =>
			{
				proStatus.Value += e.ProgressPercentage;
			});

			// Runs after DoWork ends, including when it ended through ErrorPopup.
			worker.RunWorkerCompleted += ((object sender, RunWorkerCompletedEventArgs e) =>
			{
				this.Cursor = Cursors.Arrow;
				proStatus.Visibility = Visibility.Hidden;
				lblStatus.Content = "";
			});
			worker.RunWorkerAsync();
		}
		
		/// <summary>
		/// Splits data into two-character pieces written to consecutive addresses. For example,
		/// "012F" at 77 writes "01" to 77 and "2F" to 78. Empty data writes nothing, and a trailing
		/// single character is dropped.
		/// </summary>
		private void WriteMemory(int address, string data)
		{
			int offset = 0;
			while (data.Length >= 2)
			{
				instrument.WriteMemory(address + offset, data.Substring(0, 2));
				data = data.Substring(2);
				offset++;
			}
		}

		/// <summary>
		/// Called from the save worker thread. It logs the error, asks the user, and on OK starts a
		/// new save on the UI thread. Sections already written have their flags cleared, so only
		/// the unsaved ones are written again.
		/// </summary>
		private void ErrorPopup(Exception ex)
		{
			SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);

			if (System.Windows.Forms.MessageBox.Show(Squid.Languages.Language.ErrorSavingSettings,
					"CR:800C", System.Windows.Forms.MessageBoxButtons.OKCancel,
					System.Windows.Forms.MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.OK)
				Dispatcher.Invoke(new Action(SaveToInstrument));
		}

		private void SaveToFile()
		{
		}

		private void saveInstrument_Click(object sender, RadRoutedEventArgs e)
		{
			SaveToInstrument();
		}
		private void saveFile_Click(object sender, RadRoutedEventArgs e)
		{
			SaveToFile();
		}

		/// <summary>
		/// Refreshes the displayed instrument time. The Set Clock button appears once the clocks
		/// differ by 2 seconds or more: an offset of -2.4 s shows it and +1.9 s hides it.
		/// </summary>
		public override void Update()
		{
            this.txtTime.Text = System.DateTime.Now.Add(timeOffset).ToString();

			if (Math.Abs(this.timeOffset.TotalSeconds) >= 2)
			{
				this.btnSetClock.Visibility = Visibility.Visible;
			}
			else
			{
				this.btnSetClock.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Asks first with No as the default button, and clears memory only on Yes.
		/// </summary>
		private void btnClearMemory_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(Languages.Language.ClearMemoryPrompt, Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2);

			if (result == System.Windows.Forms.DialogResult.Yes)
			{
				instrument.ClearMemory();
				System.Windows.Forms.MessageBox.Show(Languages.Language.MemoryCleared + ".", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1);
			}
		}

		private void btnSetClock_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The time SetClock returns gives the new offset, which Update shows at once.
				DateTime newClock = instrument.SetClock(System.DateTime.Now);
				this.timeOffset = newClock.Subtract(System.DateTime.Now);
				this.Update();
			}
			catch (TimeoutException ex) { SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR); }
			catch (RemotingException ex) { SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR); }
			catch (System.Net.WebException ex) { SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR); }
			catch (SocketException ex) { SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR); }
		}

		/// <summary>
		/// Recomputes timeOffset from a fresh clock read; any communication exception goes to the
		/// caller.
		/// </summary>
		private void GetClock()
		{
			DateTime instrumentClock = instrument.GetClock();
			this.timeOffset = instrumentClock.Subtract(System.DateTime.Now);
		}

		/// <summary>
		/// Shows the custom fields only for the Custom entry and copies the chosen integrator into
		/// the detail combos, whose values the save writes.
		/// </summary>
		private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (cmbQuickSetting.SelectedIndex == 6)
				grpUserA.Visibility = Visibility.Visible;
			else
				grpUserA.Visibility = Visibility.Collapsed;

			Betta.Data.Calculation.Integrator integrator = (Betta.Data.Calculation.Integrator)cmbQuickSetting.SelectedItem;

			// These names match the items added in the constructor: Enum.GetNames for the exchange
			// rate, and the Fast and Slow strings for time weighting.
			cmbIntExchangeA.SelectedItem = integrator.exchangeRate.ToString();
			cmbIntTWA.SelectedItem = integrator.timeWeighting.ToString();
			cmbIntThresholdA.SelectedItem = (int)integrator.threshold;
			// Criterion time is in seconds: 28800 is 8 h, 43200 is 12 h, 57600 is 16 h and 64800
			// is 18 h. Any other value leaves the selection as it was.
			switch (integrator.criterionTime)
			{
				case 28800: cmbIntCritTimeA.SelectedIndex = 0; break;
				case 43200: cmbIntCritTimeA.SelectedIndex = 1; break;
				case 57600: cmbIntCritTimeA.SelectedIndex = 2; break;
				case 64800: cmbIntCritTimeA.SelectedIndex = 3; break;
			}
			// Cast to int because the level items are ints.
			cmbIntCritLevelA.SelectedItem = (int)integrator.criterionLevel;

			// Set last, after the detail combos, whose own handlers also set it.
			IntegratingChanged = true;
		}

		/// <summary>
		/// Each change handler from here on only marks its section dirty. The check boxes and date
		/// format belong to interface, the integrator combos to integrating, and peak to storage.
		/// </summary>
		private void cmbDateFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkDose_Checked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkEstDose_Checked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkExp_Checked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkEstExp_Checked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkLAE_Checked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void cmbPeak_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			StorageChanged = true;
		}

		private void cmbIntExchangeA_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			IntegratingChanged = true;
		}

		private void cmbIntTWA_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			IntegratingChanged = true;
		}

		private void cmbIntThresholdA_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			IntegratingChanged = true;
		}

		private void cmbIntCritTimeA_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			IntegratingChanged = true;
		}

		private void cmbIntCritLevelA_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			IntegratingChanged = true;
		}

		private void chkDose_Unchecked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkEstDose_Unchecked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkExp_Unchecked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkEstExp_Unchecked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkCalibration_Unchecked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkLAE_Unchecked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}

		private void chkCalibration_Checked(object sender, RoutedEventArgs e)
		{
			InterfaceChanged = true;
		}
		#endregion Methods

		#region Static
		/// <summary>
		/// Decodes the integrating blocks into an Integrator. settings1 holds criterion time and
		/// level, and settings2 holds threshold, time weighting and exchange rate, two characters
		/// each. For example, "0302" and "010203" give 57600 s (16 h), 85, threshold 0, Slow and
		/// Five_dB. Codes not listed keep the ISO_LAEQ value the result starts from. Strings
		/// shorter than 4 and 6 characters make Substring throw ArgumentOutOfRangeException, which
		/// LoadFromInstrument catches as ArgumentException.
		/// </summary>
		public static Betta.Data.Calculation.Integrator GetIntegratorObject(string settings1, string settings2)
		{
			string ctb = settings1.Substring(0, 2);
			string clb = settings1.Substring(2, 2);
			string trb = settings2.Substring(0, 2);
			string twb = settings2.Substring(2, 2);
			string erb = settings2.Substring(4, 2);

			Betta.Data.Calculation.Integrator loadedIntegrator = new Betta.Data.Calculation.Integrator(Betta.Data.Calculation.Integrator.ISO_LAEQ);
			// The name stays "Unknown" unless CheckPredefinedIntegrators changes it;
			// LoadFromInstrument uses this to choose the Custom entry.
			loadedIntegrator.name = "Unknown";

			switch (ctb)
			{
				case "01": loadedIntegrator.criterionTime = 28800; break;
				case "02": loadedIntegrator.criterionTime = 43200; break;
				case "03": loadedIntegrator.criterionTime = 57600; break;
				case "04": loadedIntegrator.criterionTime = 64800; break;
			}

			switch (clb)
			{
				case "01": loadedIntegrator.criterionLevel = 80; break;
				case "02": loadedIntegrator.criterionLevel = 85; break;
				case "03": loadedIntegrator.criterionLevel = 87; break;
				case "04": loadedIntegrator.criterionLevel = 90; break;
				case "05": loadedIntegrator.criterionLevel = 95; break;
			}

			switch (trb)
			{
				case "01": loadedIntegrator.threshold = 0; break;
				case "02": loadedIntegrator.threshold = 80; break;
				case "03": loadedIntegrator.threshold = 85; break;
				case "04": loadedIntegrator.threshold = 90; break;
			}

			switch (twb)
			{
				case "01": loadedIntegrator.timeWeighting = Betta.Data.Calculation.TimeWeighting.Fast; break;
				case "02": loadedIntegrator.timeWeighting = Betta.Data.Calculation.TimeWeighting.Slow; break;
			}

			switch (erb)
			{
				case "01": loadedIntegrator.exchangeRate = Betta.Data.Calculation.ExchangeRate.Three_dB; break;
				case "02": loadedIntegrator.exchangeRate = Betta.Data.Calculation.ExchangeRate.Four_dB; break;
				case "03": loadedIntegrator.exchangeRate = Betta.Data.Calculation.ExchangeRate.Five_dB; break;
			}

			//check if it's one of the preset integrators
			Betta.Data.Calculation.Integrator.CheckPredefinedIntegrators(loadedIntegrator);

			return loadedIntegrator;
		}
		#endregion Static
	}
}
