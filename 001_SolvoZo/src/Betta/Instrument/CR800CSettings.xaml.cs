/*
 * Settings panel for an instrument of the CR:800C family. It reads the instrument's settings area
 * as one hex text block, fills combo boxes, check boxes and numeric boxes from the fields in that
 * block, and writes the changed fields back one byte at a time. The constructor fills the controls
 * and adds or hides options by model-number prefix. Loading runs when the control is loaded and
 * from the load button and menus. Four change flags are set by the control handlers and cleared
 * once a load has filled each group; they decide which groups a save writes and how many steps its
 * progress bar has. Load and save both stop live data, do the instrument I/O on a BackgroundWorker
 * and start live data again when the worker completes.
 */
using SolvoZo;
using SolvoZo.Betta;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Extra;
using SolvoZo.SMS.Error;
using SolvoZo.Squid.Languages;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using System.Xaml;
using System.Runtime.Remoting;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;

// CR800CSettings Control Template
namespace SolvoZo.Betta.Instrument
{
    [System.ComponentModel.DesignTimeVisible(false)]
    public partial class CR800CSettings : InstrumentSettings
    {
        /// <summary>
        /// It contains the name of the logger category for the errors
        /// </summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.CR800CSettings";

        /// <summary>
        /// It is a reference to the core
        /// </summary>
        private SolvoZo.Betta.Core core;

        /// <summary>
        /// This is a reference to the instrument
        /// </summary>
        private SLM instrument;

        /// <summary>
        /// It contains the difference between the instrument time and the local computer time
        /// </summary>
        private TimeSpan timeOffset;

        /// <summary>
        /// It tells whether any of the editable basic properties was changed
        /// </summary>
        private bool basicChanged;

        /// <summary>
        /// This is true whenever any of the editable storage properties was changed
        /// </summary>
        private bool storageChanged;

        /// <summary>
        /// This is true whenever any of the editable integrating values was changed
        /// </summary>
        private bool integratingChanged;

        /// <summary>
        /// This is true whenever any of the editable L%'s were changed
        /// </summary>
        private bool lnsChanged;

        /// <summary>
        /// It tells whether any of the editable basic properties was changed
        /// </summary>
        public bool BasicChanged
        {
            // Set by the handlers of the filter, time, frequency and range combo boxes. The load
            // clears it once those boxes are filled. The save reads it to decide whether to write
            // mode, range and both weightings, and whether to add four steps to the progress bar.
            get { return basicChanged; }
            set { basicChanged = value; }
        }

        /// <summary>
        /// This is true whenever any of the editable storage properties was changed
        /// </summary>
        public bool StorageChanged
        {
            // Set by the handlers for duration, custom time, repeat, repeat count and clock sync,
            // and cleared after a load fills those controls. When it is true, the save first
            // checks the custom time text and then writes five fields: run duration, user time,
            // auto repeat, auto number and sync.
            get { return storageChanged; }
            set { storageChanged = value; }
        }

        /// <summary>
        /// This is true whenever any of the editable integrating values was changed
        /// </summary>
        public bool IntegratingChanged
        {
            // Set when the user metric changes and cleared after a load sets it. A true value
            // makes the save write the single user metric byte.
            get { return integratingChanged; }
            set { integratingChanged = value; }
        }

        /// <summary>
        /// This is true whenever any of the editable L%'s were changed
        /// </summary>
        public bool LnsChanged
        {
            // Set by any of the five numeric L boxes and cleared after a load fills them. When it
            // is true, the save writes all five values, one progress step each.
            get { return lnsChanged; }
            set { lnsChanged = value; }
        }

        /// <summary>
        /// This is the requires constructor
        /// </summary>
        public CR800CSettings()
        {
            // This instance has no core or instrument. Create below builds one that has both,
            // through the private constructor.
            type = "CR:800C";
        }

        /// <summary>
        /// Do not call this method directly.
        /// Only used to create a new CR800CSettings control.
        /// </summary>
        /// <param name="core">The runtime behaviour logic driver</param>
        /// <param name="instrument">The instrument to use</param>
        /// <returns></returns>
        public override InstrumentSettings Create(Core core, InstrumentBase instrument)
        {
			// The cast throws InvalidCastException when the instrument is not an SLM. The load and
			// save later cast the same instrument to CR800C as well.
			return new CR800CSettings(core, (SLM)instrument);
		}

		private CR800CSettings(Core core, SLM instrument)
		{
			// InitializeComponent must run first, because every later step writes to the controls
			// it creates.
			InitializeComponent();

            this.core = core;
            this.instrument = instrument;
            // On disconnect the handler closes the parent window, so the panel does not stay open
            // for an instrument that is gone.
            this.instrument.Disconnected += new EventHandler(instrument_Disconnected);

            // Init the level range textboxes to only allow 1 decimal place
            System.Globalization.NumberFormatInfo format = (System.Globalization.NumberFormatInfo)System.Globalization.NumberFormatInfo.CurrentInfo.Clone();
            // Clone gives a writable copy of the current culture's format, so changing the digit
            // count affects only these boxes. The L boxes show one decimal place, matching the
            // tenths in which the instrument stores them.
            format.NumberDecimalDigits = 1;
            numLn1.NumberFormatInfo = format;
            numLn2.NumberFormatInfo = format;
            numLn3.NumberFormatInfo = format;
            numLn4.NumberFormatInfo = format;
            numLn5.NumberFormatInfo = format;

            // A second clone with zero decimals makes the repeat count show whole numbers, since
            // the save writes it as an integer.
            format = (System.Globalization.NumberFormatInfo)System.Globalization.NumberFormatInfo.CurrentInfo.Clone();
            format.NumberDecimalDigits = 0;
            numRepeat.NumberFormatInfo = format;

            // Init controls
            txtSerial.Text = instrument.SerialNumber;
            txtType.Text = instrument.GetSettings("Type");
            txtFirmware.Text = instrument.GetSettings("Firmware");
            try
            {
                // The offset is instrument time minus local time, so it is positive when the
                // instrument runs ahead. On a timeout it keeps its default of zero, so Update
                // shows local time and keeps the set-clock button hidden.
                this.timeOffset = instrument.GetClock() - DateTime.Now;
            }
            catch (TimeoutException)
            {
                // Do nothing
            }
            txtLastCal.Text = instrument.GetSettings("LastFactoryCalibration");


            // Set image
            string model = "instruments";
            // CR:8 and CR:2 prefixes share one picture, and Model 9 and Model 8 share another. Any
            // other model keeps the generic picture.
            if (instrument.ModelNumber.StartsWith("CR:8") || instrument.ModelNumber.StartsWith("CR:2"))
            {
                model = "cr800";
            }
            else if (instrument.ModelNumber.StartsWith("Model 9") || instrument.ModelNumber.StartsWith("Model 8"))
            {
                model = "quantifier";
            }
            // The information icon uses the base name. Only image1 below may switch to the large
            // version.
            imgInformation.Source = (ImageSource)new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath(model)));
            // Try to get a specific image, but settle for the generic instrument image
            if (GUILibrary.Resources.ImageManager.Exists(model + "_large"))
            {
                model += "_large";
            }
            image1.Source = (ImageSource)new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath(model)));
            btnCancel.Content = Squid.Languages.Language.Close;

            // Set the images and contents of the buttons
            btnLoad.Content = Squid.Languages.Language.LoadFromInstrument;
            btnSave.Content = Squid.Languages.Language.SaveToInstrument;

            loadInstrument.Header = Squid.Languages.Language.LoadFromInstrument;
            loadFile.Header = Squid.Languages.Language.LoadFromFile;

            saveInstrument.Header = Squid.Languages.Language.SaveToInstrument;
            saveFile.Header = Squid.Languages.Language.SaveToFile;

            // Text of set clock button
            imgSetClock.Source = (ImageSource)new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("clock")));
            btnSetClock.ToolTip = GoldfishLanguage.SetClockToCurrentTime;

            // Translate headers
            lblInformation.Text = Squid.Languages.Language.Information;
            imgMeasurement.Source = (ImageSource)new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("measure")));
            lblMeasurement.Text = Squid.Languages.Language.Measurement;
            imgStorage.Source = (ImageSource)new BitmapImage(new Uri(GUILibrary.Resources.ImageManager.GetPath("storage")));
            lblStorage.Text = GoldfishLanguage.Storage;

            // Translate labels
            label1.Content = Squid.Languages.Language.SerialNumber;
            label2.Content = Squid.Languages.Language.Type;
            label6.Content = GoldfishLanguage.Version;
            label3.Content = Squid.Languages.Language.CurrentTime;
            label5.Content = GoldfishLanguage.RecalDue;

            // Translate the GroupBox headers
            grbBasic.Header = GoldfishLanguage.Basic;
            lblFilterMode.Content = GoldfishLanguage.FilterMode;
            lblTimeWeighting.Content = GoldfishLanguage.TimeWeighting;
            lblFreqWeighting.Content = GoldfishLanguage.FrequencyWeighting;
            lblLevelRange.Content = GoldfishLanguage.LevelRange;
            grbIntegrating.Header = GoldfishLanguage.Integrating;
            lblUserMetric.Content = GoldfishLanguage.UserMetric;

            // The order matters: the load maps stored values 01, 02 and 03 to indexes 0, 1 and 2,
            // and the save writes index plus one. The third item, LIeqT, is added below only for
            // CR:8 and Model 9 prefixes.
            cmbUserMetric.Items.Add("LAE");
            cmbUserMetric.Items.Add("LAFTeq");


            // Populate the combo boxes
            cmbFilter.Items.Add(GoldfishLanguage.Broadband);
            // Broadband goes in first here, at index 0, matching mode value 02. The octave filters
            // added below by model take indexes 1 and 2, matching values 03 and 04.
            cmbFilter.SelectedIndex = 0;

            // The boxes list the enum names in declaration order. The load maps the instrument's
            // values 01 to 03 onto indexes 0 to 2, and the save writes index plus one.
            cmbTime.ItemsSource = Enum.GetNames(typeof(Data.Calculation.TimeWeighting));
            cmbTime.SelectedIndex = 0;
            cmbFrequency.ItemsSource = Enum.GetNames(typeof(Data.Calculation.FrequencyWeighting));
            cmbFrequency.SelectedIndex = 0;


            // Translate the storage labels
            lblDuration.Content = Squid.Languages.Language.Duration;
            lblCustomDuration.Content = GoldfishLanguage.CustomDuration;
            lblAutoRepeat.Content = GoldfishLanguage.AutoRepeat;
            lblRepeatCount.Content = GoldfishLanguage.RepeatCount;
            lblClockSync.Content = Squid.Languages.Language.SynchroniseTime;
            btnClearMemory.Content = GoldfishLanguage.ClearMemory;

            // Populate the duration drop down
            cmbDuration.Items.Add(GoldfishLanguage.Manual);
            // Ten items in all: Manual at index 0, eight fixed durations at 1 to 8 and Custom at
            // 9. The stored run duration is the index plus one, so Custom is written as 0A, and
            // cmbDuration_SelectionChanged tests indexes 0 and 9 directly.
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XMinute, "1"));
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XMinutes, "5"));
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XMinutes, "10"));
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XMinutes, "15"));
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XMinutes, "30"));
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XHour, "1"));
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XHour, "8"));
            cmbDuration.Items.Add(string.Format(GoldfishLanguage.XHour, "12"));
            cmbDuration.Items.Add(GoldfishLanguage.Custom);
            cmbDuration.SelectedIndex = 0;


            // CR:800 specific control changes
            if (instrument.ModelNumber.StartsWith("CR:8") || instrument.ModelNumber.StartsWith("Model 9"))
            {
                // LIeqT becomes the third user metric, at index 2 and stored as 03. Selecting it
                // makes cmbUserMetric_SelectionChanged set and lock the time weighting.
                cmbUserMetric.Items.Add("LIeqT");
                string mn = instrument.ModelNumber;
                // Within this branch, CR:82 and Model 93 or 94 get the 1/1 octave filter, CR:83
                // and Model 95 or 96 get both octave filters, and other prefixes keep broadband
                // only.
                if (mn.StartsWith("CR:82") || mn.StartsWith("Model 93") || mn.StartsWith("Model 94"))
                {
                    cmbFilter.Items.Add(GoldfishLanguage._11Octave);
                }
                else if (mn.StartsWith("CR:83") || mn.StartsWith("Model 95") || mn.StartsWith("Model 96"))
                {
                    cmbFilter.Items.Add(GoldfishLanguage._11Octave);
                    cmbFilter.Items.Add(GoldfishLanguage._13Octave);
                }
            }


            // CR:260 specific control changes
            if (instrument.ModelNumber.StartsWith("CR:26") || instrument.ModelNumber.StartsWith("Model 8"))
            {
                // For CR:26 and Model 8 prefixes, only CR:263, CR:264, Model 83 and Model 84 add
                // the 1/1 octave filter.
                string mn = instrument.ModelNumber;
                if (mn.StartsWith("CR:263") || mn.StartsWith("CR:264") ||
                mn.StartsWith("Model 83") || mn.StartsWith("Model 84"))
                {
                    cmbFilter.Items.Add(GoldfishLanguage._11Octave);
                }

                // These models hide the L values, the integrating group and the repeat and sync
                // rows, and lock the weightings, range and duration.
                grbLns.Visibility = Visibility.Collapsed;
                cmbTime.IsEnabled = false;
                cmbFrequency.IsEnabled = false;
                cmbRange.IsEnabled = false;

                grbIntegrating.Visibility = Visibility.Collapsed;
                cmbDuration.IsEnabled = false;
                lblAutoRepeat.Visibility = Visibility.Collapsed;
                chkRepeat.Visibility = Visibility.Collapsed;
                lblRepeatCount.Visibility = Visibility.Collapsed;
                numRepeat.Visibility = Visibility.Collapsed;
                lblClockSync.Visibility = Visibility.Collapsed;
                chkClockSync.Visibility = Visibility.Collapsed;
            }


            // Common tasks
            CommonTasks.AddUpdateTask("TaskConfigureInstruments", "", GoldfishLanguage.ConfigureInstrument, "", "configure");
        }

		#region Control Events

        private void instrument_Disconnected(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs the close on the control's UI thread, whichever thread raises
            // Disconnected.
            Dispatcher.Invoke(new Action(() =>
                {
                    if (ParentWindow != null)
                    {
                        ParentWindow.Close();
                    }
                }
            ));
        }

		
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The settings are read afresh from the instrument each time the control is loaded.
			LoadFromInstrument();
		}


		private void cmbDuration_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Selections made by the load also arrive here, which is why the load clears
			// StorageChanged after it fills the storage controls.
			StorageChanged = true;

			// Enable or disable user time
			if (cmbDuration.SelectedIndex == 0)
			{
				// Manual, at index 0, has no fixed run length, so custom time, repeat, sync and
				// repeat count are all disabled.
				txtDuration.IsEnabled = false;
				chkRepeat.IsEnabled = false;
                chkClockSync.IsEnabled = false;
				numRepeat.IsEnabled = false;
			}
			else if (cmbDuration.SelectedIndex == 9)
			{
				// Allow user to enter time
				txtDuration.IsEnabled = true;
                chkRepeat.IsEnabled = true;
                chkClockSync.IsEnabled = true;
				numRepeat.IsEnabled = true;
			}
			else
			{
				// A preset duration, at indexes 1 to 8, keeps the custom time box disabled but
				// still allows repeat, sync and repeat count.
				txtDuration.IsEnabled = false;
				chkRepeat.IsEnabled = true;
				chkClockSync.IsEnabled = true;
				numRepeat.IsEnabled = true;
			}
		}
		
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
            if (ParentWindow != null)
            {
                ParentWindow.Close();
            }
		}

		/// <summary>
		/// The buttons and the menu items call the same load and save methods.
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
		
		#endregion

		#region Methods

		/// <summary>
		/// This loads the settings for all the properties
		/// </summary>
		private void LoadFromInstrument()
		{
			// The status label, the indeterminate progress bar and the wait cursor stay until
			// RunWorkerCompleted resets them.
			lblStatus.Content = Squid.Languages.Language.LoadingSettings;
			proStatus.Visibility = Visibility.Visible;
			proStatus.IsIndeterminate = true;
			this.Cursor = Cursors.Wait;

			int startPosition = ((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.MODE);
			// The whole settings area is read in one call, from the MODE address up to the
			// two-byte AUTONUMBER field; the plus two takes in that field's second byte. Each
			// field below is then cut out of this one block, and a field lying outside it cannot
			// be read.
			int blockLength = ((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.AUTONUMBER) - startPosition + 2;

			// The worker writes the hex text here and the completed handler reads it. It stays
			// empty when both reads fail, and then no control is changed.
			string block = "";
			BackgroundWorker bgWorker = new BackgroundWorker();
			bgWorker.DoWork += (sender, e) =>
			{
				// busy records that the first attempt failed and that a second read is to be made.
				bool busy = false;

				// Attempt to read memory. If the instrument is in live data mode it will be busy.
				try
				{
					// Live data is stopped before the read. RunWorkerCompleted starts it again
					// whether or not the read worked.
					instrument.StopLiveData();
					try
					{
                        // ReadMemory is called at most twice: once here, and once more below after
                        // a busy, timeout or connection error. There is no further retry loop.
                        block = instrument.ReadMemory(startPosition, blockLength);
					}
					catch (BusyException)
					{
						// Wait a while and try again
                        instrument.BusyWait(2000);
						// After BusyWait, the second read below is made.
						busy = true;
					}
				    catch (RemotingException ex)
				    {
				        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
				        busy = true;
				    }
				    catch (WebException ex)
				    {
				        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
				        busy = true;
				    }
				    catch (SocketException ex)
				    {
				        Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
				        busy = true;
				    }
				}
				catch (TimeoutException)
				{
					// Try again
					busy = true;
				}

				if (busy)
				{
					// Try again
					try
					{
                        block = instrument.ReadMemory(startPosition, blockLength);
					}
					catch (TimeoutException ex)
					{
                        SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					}
                    catch (RemotingException ex)
                    {
                        SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                    catch (WebException ex)
                    {
                        SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }
                    catch (SocketException ex)
                    {
                        SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                    }

					// The message is shown only after the second attempt fails. A remoting, web or
					// socket exception on the first attempt also leads to the second attempt.
					if (block == "")
					{
						MessageBox.Show(Squid.Languages.Language.CannotLoadInstrumentSettings, instrument.Name, MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			};
			// A BackgroundWorker started on the UI thread raises RunWorkerCompleted on that
			// thread, so this handler can set the controls.
			bgWorker.RunWorkerCompleted += (sender, e) =>
			{
				// Put values into boxes

                if (block.Length > 0)
				{
                    // Mode
				    try
				    {
				        // The block holds two hex characters per byte, so a field's offset in the
				        // text is its address minus the start, times two. For a field three bytes
				        // after MODE, this reads characters 6 and 7. Substring out of range throws
				        // ArgumentOutOfRangeException, which the ArgumentException catch covers,
				        // and the box is left as it was.
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.MODE) - startPosition) * 2, 2);
				        // Mode values 02, 03 and 04 map to filter indexes 0, 1 and 2, and the save
				        // writes index plus two. Any other value falls back to broadband.
				        switch (st)
				        {
				            case "02":
				                cmbFilter.SelectedIndex = 0;
				                break;
				            case "03":
				                cmbFilter.SelectedIndex = 1;
				                break;
				            case "04":
				                cmbFilter.SelectedIndex = 2;
				                break;
				            default:
				                // Invalid
				                cmbFilter.SelectedIndex = 0;
				                break;
				        }
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    // Time weighting
				    try
				    {
				        // Stored values 01 to 03 map to indexes 0 to 2, and the save writes index
				        // plus one. Any other value falls back to index 0.
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.TIMEW) - startPosition) * 2, 2);
				        switch (st)
				        {
				            case "01":
				                cmbTime.SelectedIndex = 0;
				                break;
				            case "02":
				                cmbTime.SelectedIndex = 1;
				                break;
				            case "03":
				                cmbTime.SelectedIndex = 2;
				                break;
				            default:
				                // Invalid
				                cmbTime.SelectedIndex = 0;
				                break;
				        }
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    // Freq weighting
				    try
				    {
				        // Same mapping as the time weighting: 01 to 03 become indexes 0 to 2.
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.FREQW) - startPosition) * 2, 2);
				        switch (st)
				        {
				            case "01":
				                cmbFrequency.SelectedIndex = 0;
				                break;
				            case "02":
				                cmbFrequency.SelectedIndex = 1;
				                break;
				            case "03":
				                cmbFrequency.SelectedIndex = 2;
				                break;
				            default:
				                // Invalid
				                cmbFrequency.SelectedIndex = 0;
				                break;
				        }
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    // Range
				    try
				    {
				        // Range values 00 to 06 serve as the index directly, and the save writes
				        // the index unchanged.
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.RANGE) - startPosition) * 2, 2);
				        switch (st)
				        {
				            case "00":
				                cmbRange.SelectedIndex = 0;
				                break;
				            case "01":
				                cmbRange.SelectedIndex = 1;
				                break;
				            case "02":
				                cmbRange.SelectedIndex = 2;
				                break;
				            case "03":
				                cmbRange.SelectedIndex = 3;
				                break;
				            case "04":
				                cmbRange.SelectedIndex = 4;
				                break;
				            case "05":
				                cmbRange.SelectedIndex = 5;
				                break;
				            case "06":
				                cmbRange.SelectedIndex = 6;
				                break;
				            default:
				                // Invalid
				                cmbRange.SelectedIndex = 0;
				                break;
				        }
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    // Clearing the flag after the four boxes are set undoes the marks their
				    // SelectionChanged handlers just made. A save right after a load therefore
				    // writes nothing for this group.
				    BasicChanged = false;

				    // Duration
				    try
				    {
				        // Values 01 to 0A map to indexes 0 to 9, so 0A selects Custom. Setting the
				        // index also runs cmbDuration_SelectionChanged, which enables or disables
				        // the dependent controls.
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.RUNDUR) - startPosition) * 2, 2);
				        switch (st)
				        {
				            case "01":
				                cmbDuration.SelectedIndex = 0;
				                break;
				            case "02":
				                cmbDuration.SelectedIndex = 1;
				                break;
				            case "03":
				                cmbDuration.SelectedIndex = 2;
				                break;
				            case "04":
				                cmbDuration.SelectedIndex = 3;
				                break;
				            case "05":
				                cmbDuration.SelectedIndex = 4;
				                break;
				            case "06":
				                cmbDuration.SelectedIndex = 5;
				                break;
				            case "07":
				                cmbDuration.SelectedIndex = 6;
				                break;
				            case "08":
				                cmbDuration.SelectedIndex = 7;
				                break;
				            case "09":
				                cmbDuration.SelectedIndex = 8;
				                break;
				            case "0A":
				                cmbDuration.SelectedIndex = 9;
				                break;
				            default:
				                // Invalid
				                cmbDuration.SelectedIndex = 0;
				                break;
				        }
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    // UserTime
				    try
				    {
				        // The user time is six bytes, twelve hex characters, and each byte holds
				        // one decimal digit in its second character; characters 1, 3, 5, 7, 9 and
				        // 11 are taken. For example, "000103000000" gives hours 01, minutes 30 and
				        // seconds 00. A non-digit such as A makes int.Parse throw FormatException,
				        // which is caught.
				        string user = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.USERTIME) - startPosition) * 2, 12);
				        int hours = int.Parse(user[1] + user[3].ToString());
				        int minutes = int.Parse(user[5] + user[7].ToString());
				        int seconds = int.Parse(user[9] + user[11].ToString());

				        TimeSpan t = new TimeSpan(hours, minutes, seconds);

				        // For spans under one day, TimeSpan.ToString gives hh:mm:ss, the same form
				        // that IsDurationText requires before a save.
				        txtDuration.Text = t.ToString();
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }
				    catch (FormatException)
				    {
				        // do not alter
				    }

				    // Autorepeat
				    try
				    {
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.AUTO) - startPosition) * 2, 2);
				        // Only 01 checks the box; any other value unchecks it.
				        if (st == "01")
				        {
				            chkRepeat.IsChecked = true;
				        }
				        else
				        {
				            chkRepeat.IsChecked = false;
				        }

				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    // ClockSync
				    try
				    {
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.SYNC) - startPosition) * 2, 2);
				        // As with auto repeat, 01 means on and any other value means off.
				        if (st == "01")
				        {
				            chkClockSync.IsChecked = true;
				        }
				        else
				        {
				            chkClockSync.IsChecked = false;
				        }

				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    // Autonumber
				    try
				    {
				        // Auto number is two bytes, four hex characters, matching the X4 format
				        // the save writes; a count of 12 is stored as 000C.
				        string valueHex = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.AUTONUMBER) - startPosition) * 2, 4);
				        numRepeat.Value = SolvoZo.Betta.Extra.Converter.HexToNumber(valueHex);
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    StorageChanged = false;

				    // User metric
				    try
				    {
				        // Values 01 to 03 map to indexes 0 to 2, and index 2 exists only on models
				        // that added LIeqT. Setting the index runs cmbUserMetric_SelectionChanged,
				        // which may move and lock the weightings.
				        string st = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.USERMETRIC) - startPosition) * 2, 2);
				        switch (st)
				        {
				            case "01":
				                cmbUserMetric.SelectedIndex = 0;
				                break;
				            case "02":
				                cmbUserMetric.SelectedIndex = 1;
				                break;
				            case "03":
				                cmbUserMetric.SelectedIndex = 2;
				                break;
				            default:
				                // Invalid
				                cmbUserMetric.SelectedIndex = 0;
				                break;
				        }
				    }
				    catch (ArgumentException)
				    {
				        // do not alter
				    }

				    IntegratingChanged = false;

				    // Lns
				    try
				    {
				        // Ten bytes, twenty hex characters, hold five two-byte values in tenths,
				        // the form the save writes as ln times ten in X4. For example, 90.0 is
				        // stored as 900, hex 0384, and reads back as 90.0.
				        string values = block.Substring((((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.LNS) - startPosition) * 2, 20);
				        numLn1.Value = (double)(Converter.HexToNumber(values.Substring(0, 4)) / 10f);
				        numLn2.Value = (double)(Converter.HexToNumber(values.Substring(4, 4)) / 10f);
				        numLn3.Value = (double)(Converter.HexToNumber(values.Substring(8, 4)) / 10f);
				        numLn4.Value = (double)(Converter.HexToNumber(values.Substring(12, 4)) / 10f);
				        numLn5.Value = (double)(Converter.HexToNumber(values.Substring(16, 4)) / 10f);
				    }
				    catch (ArgumentException ex)
				    {
				        SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);

				        // do not alter the values
				    }
				    catch (ConversionException ex)
				    {
				        SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
				    }

				    // Clearing the flag here keeps the five ValueChanged events raised by the load
				    // from counting as edits.
				    LnsChanged = false;
				}


			    // CR:26x Exceptions
				if (instrument.ModelNumber.StartsWith("CR:26") || instrument.ModelNumber.StartsWith("Model 8"))
				{
					// CR:26x doesn't show weightings
					cmbTime.IsEnabled = false;
					// cmbUserMetric_SelectionChanged may have re-enabled both boxes while the
					// metric was set, so these models lock them again after every load, including
					// one that read nothing.
					cmbFrequency.IsEnabled = false;
				}

				lblStatus.Content = "";
				this.Cursor = Cursors.Arrow;
				proStatus.IsIndeterminate = false;
				proStatus.Visibility = Visibility.Collapsed;
                // Starts again, with the instrument's default type, the live data stopped in
                // DoWork.
                instrument.StartLiveData(new[] { instrument.DefaultLiveDataType });
			};
			bgWorker.RunWorkerAsync();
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
		/// This is used to save all the settings to the instrument
		/// </summary>
		private void SaveToInstrument()
		{
			// The custom time text is checked only when storage fields are to be written, because
			// only then is it converted and sent. A bad value stops the save before anything is
			// written or any status changes.
			if (StorageChanged && !IsDurationText(txtDuration.Text))
			{
				MessageBox.Show(Squid.Languages.Language.ErrorSavingSettings, "CR:800C", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			this.Cursor = Cursors.Wait;
			lblStatus.Content = Squid.Languages.Language.SavingChanges;
			proStatus.Value = 0;
			proStatus.Maximum = 0;
			proStatus.Visibility = Visibility.Visible;

			// The maximum equals the number of ReportProgress steps the worker will make: four for
			// basic, five for storage, one for integrating and five for the L values. With only
			// basic and L values changed, it is 9.
			if (BasicChanged) proStatus.Maximum += 4;
			if (StorageChanged) proStatus.Maximum += 5;
			if (IntegratingChanged) proStatus.Maximum += 1;
            if (LnsChanged) proStatus.Maximum += 5;

		    // All control values are read here on the UI thread before the worker starts, because
		    // DoWork runs on another thread and must not touch WPF controls.
		    int mode = cmbFilter.SelectedIndex;
			int freq = cmbFrequency.SelectedIndex;
			int time = cmbTime.SelectedIndex;
			int range = cmbRange.SelectedIndex;

			int duration = cmbDuration.SelectedIndex;
			string durationStr = txtDuration.Text;
			bool repeat = (bool)chkRepeat.IsChecked;
			double repeatCount = (double)numRepeat.Value;
			bool clockSync = (bool)chkClockSync.IsChecked;

			int metric = cmbUserMetric.SelectedIndex;

			double ln1 = (double)numLn1.Value;
			double ln2 = (double)numLn2.Value;
			double ln3 = (double)numLn3.Value;
			double ln4 = (double)numLn4.Value;
			double ln5 = (double)numLn5.Value;

			BackgroundWorker worker = new BackgroundWorker();
			worker.WorkerReportsProgress = true;
			worker.DoWork += (sender, e) =>
			{
				try
				{
					// Live data is stopped before writing and started again in RunWorkerCompleted,
					// including after an error.
					instrument.StopLiveData();
					if (BasicChanged)
					{
						// Each value is mapped back as the load reads it, as two hex digits: mode
						// is index plus two, range is the index as is, and each weighting is index
						// plus one. For example, filter index 1 is written as 03.
						WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.MODE), (mode + 2).ToString("X2"));
						worker.ReportProgress(1);
						WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.RANGE), range.ToString("X2"));
						worker.ReportProgress(1);
						WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.FREQW), (freq + 1).ToString("X2"));
						worker.ReportProgress(1);
						WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.TIMEW), (time + 1).ToString("X2"));
						worker.ReportProgress(1);
					}
					
					if (StorageChanged)
					{
						// The duration is written as index plus one, so Custom at index 9 becomes
						// 0A.
						WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.RUNDUR), (duration + 1).ToString("X2"));
						worker.ReportProgress(1);

						// Remove the separators between hours, minutes and seconds
						durationStr = durationStr.Remove(2, 1).Remove(4, 1);
						// Now write a zero where zeroes would be in between the numbers
						durationStr = durationStr.Insert(5, "0").Insert(4, "0").Insert(3, "0").Insert(2, "0").Insert(1, "0").Insert(0, "0");
						// Worked example: "01:30:00" becomes "013000" after the removals.
						// Inserting from the highest index down keeps the earlier positions valid
						// and gives "000103000000": six bytes, one digit each, the layout the load
						// reads back.
						WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.USERTIME), durationStr);
						worker.ReportProgress(1);
						
						string repeatStr = "00";
						if (repeat)
						{
							repeatStr = "01";
						}
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.AUTO), repeatStr);
						worker.ReportProgress(1);
						
						// The repeat count is cut to an integer and written as four hex digits,
						// two bytes; 12 becomes 000C.
						WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.AUTONUMBER), ((int)repeatCount).ToString("X4"));
						worker.ReportProgress(1);
						
						string syncStr = "00";
						if (clockSync)
						{
							syncStr = "01";
						}
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.SYNC), syncStr);
						worker.ReportProgress(1);
					}
					
					if (IntegratingChanged)
					{
                        // The metric is written as index plus one, so LIeqT at index 2 is written
                        // as 03.
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.USERMETRIC), (metric + 1).ToString("X2"));
						worker.ReportProgress(1);
					}
					
					if (LnsChanged)
					{
                        // The five L values sit two bytes apart, starting at the LNS address. Each
                        // is stored in tenths, so 90.0 becomes 900 and is written as 0384.
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.LNS), ((int)(ln1 * 10)).ToString("X4"));
						worker.ReportProgress(1);
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.LNS) + 2, ((int)(ln2 * 10)).ToString("X4"));
						worker.ReportProgress(1);
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.LNS) + 4, ((int)(ln3 * 10)).ToString("X4"));
						worker.ReportProgress(1);
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.LNS) + 6, ((int)(ln4 * 10)).ToString("X4"));
						worker.ReportProgress(1);
                        WriteMemory(((CR800C)instrument).GetEEPROMAddress(CR800C.EEPROM.LNS) + 8, ((int)(ln5 * 10)).ToString("X4"));
						worker.ReportProgress(1);
					}

					// The two commands are sent only when some group was written. The flags stay
					// set after the save, so a later save writes the same groups again unless a
					// load clears them first.
					if (BasicChanged || StorageChanged || IntegratingChanged || LnsChanged)
					{
                        instrument.CustomCommand("ReloadSettings");
						// ChangeRange is needed so weightings and range can change take place correctly :/
                        instrument.CustomCommand("ChangeRange");
					}
				}
				catch (TimeoutException ex)
				{
					// Any of these four errors stops the remaining writes, and ErrorPopup then
					// offers to run the whole save again.
					ErrorPopup(ex);
				}
				catch (RemotingException ex)
				{
					ErrorPopup(ex);
				}
				catch (WebException ex)
				{
					ErrorPopup(ex);
				}
				catch (SocketException ex)
				{
					ErrorPopup(ex);
				}
			};
			worker.ProgressChanged += (sender, e) =>
			{
				// Each step reports 1, so Value counts the finished writes up to the maximum set
				// before the worker started.
				proStatus.Value += e.ProgressPercentage;
			};
			worker.RunWorkerCompleted += (sender, e) =>
			{
				this.Cursor = Cursors.Arrow;
				proStatus.Visibility = Visibility.Collapsed;
				lblStatus.Content = "";
			    // Live data starts again here even when the save ended in an error.
			    instrument.StartLiveData(new[] {instrument.DefaultLiveDataType});
			};
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Sends a hex string one byte at a time to consecutive addresses: "0384" at address A
		/// writes "03" to A and "84" to A+1. An empty string writes nothing, and an odd last
		/// character is dropped.
		/// </summary>
		private void WriteMemory(int address, string data)
		{
			int cycle = 0;
			while (data.Length >= 2)
			{
                instrument.WriteMemory(address + cycle, data.Substring(0, 2));
				data = data.Substring(2);
				cycle++;
			}
		}

		/// <summary>
		/// This tells whether the text is a duration of the form hh:mm:ss with two digits each.
		/// </summary>
		private static bool IsDurationText(string text)
		{
			// The text must be eight characters with colons at positions 2 and 5 and digits at the
			// other six. "01:30:00" passes, while "1:30:00" and "01-30-00" fail. The save's Remove
			// and Insert steps rely on this layout. Values above 59 are not rejected.
			if (text == null || text.Length != 8 || text[2] != ':' || text[5] != ':')
			{
				return false;
			}
			foreach (int i in new[] { 0, 1, 3, 4, 6, 7 })
			{
				if (text[i] < '0' || text[i] > '9')
				{
					return false;
				}
			}
			return true;
		}

		private void ErrorPopup(Exception ex)
		{
			// Called from the save worker. It logs the error and shows an OK/Cancel box; Cancel
			// ends there and leaves the flags as they were.
			Logger.Exception(ex, LOGGER_CATEGORY_ERROR);

			if (MessageBox.Show(Squid.Languages.Language.ErrorSavingSettings, "CR:800C", MessageBoxButton.OKCancel, MessageBoxImage.Stop) == MessageBoxResult.OK)
			{
				// Retry on the UI thread, as the save touches the controls
				Dispatcher.BeginInvoke(new Action(SaveToInstrument));
			}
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
		
		#endregion

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
		}

		private void txtDuration_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Each text change, including one made by the load, marks the storage group; the load
			// clears the flag afterwards.
			this.StorageChanged = true;
		}

		private void chkClockSync_Checked(object sender, RoutedEventArgs e)
		{
			this.StorageChanged = true;
		}

		private void chkRepeat_Checked(object sender, RoutedEventArgs e)
		{
			this.StorageChanged = true;
		}

		private void chkRepeat_Unchecked(object sender, RoutedEventArgs e)
		{
			this.StorageChanged = true;
		}

		private void chkClockSync_Unchecked(object sender, RoutedEventArgs e)
		{
			this.StorageChanged = true;
		}

		private void cmbUserMetric_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Setting cmbTime or cmbFrequency below raises their handlers too, so a metric change
			// can also mark the basic group changed.
			this.IntegratingChanged = true;

			// Index 1 is LAFTeq and index 2 is LIeqT, in the order the constructor added them.
			if (cmbUserMetric.SelectedIndex == 1)
			{
				// LAFTeq selected - turn off time and freq weightings
				cmbTime.SelectedIndex = 0;
				cmbTime.IsEnabled = false;
				cmbFrequency.SelectedIndex = 0;
				cmbFrequency.IsEnabled = false;
			}
			else if (cmbUserMetric.SelectedIndex == 2)
			{
				// LIeqT selected - turn off time, turn on freq and set to Fast
				cmbTime.SelectedIndex = 2;
				cmbTime.IsEnabled = false;
				cmbFrequency.IsEnabled = true;
			}
			else
			{
				// One of the others selected. Turn things back on if off.
				cmbTime.IsEnabled = true;
				cmbFrequency.IsEnabled = true;
			}
		}

		private void cmbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// This handler and the three below mark the basic group for the next save, and the
			// load clears the mark after it sets these boxes.
			this.BasicChanged = true;
		}

		private void cmbTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.BasicChanged = true;
		}

		private void cmbFrequency_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.BasicChanged = true;
		}

		private void cmbRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.BasicChanged = true;
		}

		private void numLn1_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			// This handler and the four like it mark the L values group, so the save writes all
			// five values.
			this.LnsChanged = true;
		}

		private void numLn2_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			this.LnsChanged = true;
		}

		private void numLn3_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			this.LnsChanged = true;
		}

		private void numLn4_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			this.LnsChanged = true;
		}

		private void numLn5_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			this.LnsChanged = true;
		}

		private void numRepeat_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			// The repeat count belongs to the storage group and is written as two bytes.
			this.StorageChanged = true;
		}

		/// <summary>
		/// This method is used to update the Window. This should be called every second.
		/// </summary>
		public override void Update()
		{
			// Update current time
			txtTime.Text = (DateTime.Now + timeOffset).ToString();
			// The set-clock button appears only when the instrument is at least two seconds off in
			// either direction. An offset of -3.4 s shows it, and 1.5 s hides it. Hidden keeps the
			// button's layout space, unlike Collapsed.
			if (Math.Abs(timeOffset.TotalSeconds) >= 2)
			{
				btnSetClock.Visibility = Visibility.Visible;
			}
			else
			{
				btnSetClock.Visibility = Visibility.Hidden;
			}
		}

		private void btnSetClock_Click(object sender, RoutedEventArgs e)
		{
			// Send time to the instrument
			DateTime val = instrument.SetClock(DateTime.Now.AddSeconds(2));
			// The offset comes from the value SetClock returns rather than from the time sent.
			// Update then refreshes the shown time and the button.
			timeOffset = val - DateTime.Now;
			Update();
		}

		private void btnClearMemory_Click(object sender, RoutedEventArgs e)
		{
			// The WinForms box defaults to its second button, No, so pressing Enter does not clear
			// the memory. Only Yes calls ClearMemory, which runs on the UI thread before the
			// confirmation appears.
			if (System.Windows.Forms.MessageBox.Show(GoldfishLanguage.ClearMemoryPrompt, GoldfishLanguage.NoiseTools,
				System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning,
				System.Windows.Forms.MessageBoxDefaultButton.Button2
			) == System.Windows.Forms.DialogResult.Yes)
			{
				instrument.ClearMemory();

				System.Windows.Forms.MessageBox.Show(GoldfishLanguage.MemoryCleared + ".", GoldfishLanguage.NoiseTools,
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information,
					System.Windows.Forms.MessageBoxDefaultButton.Button1
				);
			}
		}
	}
}
