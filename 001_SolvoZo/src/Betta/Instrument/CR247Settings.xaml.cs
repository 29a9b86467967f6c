/*
 * Edits the stored settings of one connected instrument whose type is "CR:247". On load, the
 * instrument's settings arrive as a hex string, are decoded into _settingsData, and are wrapped in
 * a SettingsStream whose named chunks Load copies into the controls; LoadTriggers then fills the
 * trigger list and the capability flags decide which tabs and groups stay visible. On save, Save
 * copies the controls back into the same chunks and flushes, and SaveToInstrument sends
 * _settingsData back as hex and backs it up to the cloud. _settings and _settingsData are the
 * state shared by saving, trigger editing, the calendar dialog, backup and restore, and restore
 * merges chosen chunks from a file or cloud copy into _settings before sending. Update refreshes
 * measurement, audio and clock status from the instrument, and two editable grids hold custom Ln
 * values that are checked after each cell edit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SolvoZo.Betta;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using MessageBox = System.Windows.MessageBox;
using MethodInvoker = System.Windows.Forms.MethodInvoker;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace SolvoZo.Betta.Instrument
{
	/// <summary>
	/// Interaction logic for CR247Settings.xaml
	/// </summary>
	[System.ComponentModel.DesignTimeVisible(false)]
	public partial class CR247Settings : InstrumentSettings
	{ 
		#region Constants
		/// <summary>
		/// Category passed to every Logger.Information call in this class, so its warnings can be
		/// filtered as one group.
		/// </summary>
		private const string LOGGER_CATEGORY_WARNING = "Warning.CR247Settings";
		#endregion
		
		#region Fields
		private SolvoZo.Betta.Core _core;
		/// <summary>
		/// The connected instrument; settings reads and writes, clock, peripheral status,
		/// calibration and start/stop all go through it.
		/// </summary>
		private SLM _instrument;
		/// <summary>
		/// Raw settings bytes decoded from the instrument's hex string. _settings reads and writes
		/// through a writable MemoryStream over this same array, and this array is what
		/// SaveToInstrument, both restores and mnuBackup_Click hand on.
		/// </summary>
		private byte[] _settingsData;
		/// <summary>
		/// Parsed chunk view over _settingsData, keyed by short names such as "rec", "usr" or "ln "
		/// (with a trailing space). It is disposed and replaced on each LoadFromInstrument, and it
		/// stays null if the first load fails, which SaveToInstrument checks.
		/// </summary>
		private SettingsStream _settings;
		/// <summary>
		/// Set from the "id" chunk on instrument loads only; it stays null when loading fails, and
		/// UserControl_Loaded tests for that before checking for firmware updates.
		/// </summary>
		private Version _firmwareVersion;
		/// <summary>
		/// Instrument clock minus PC clock. Update adds it to DateTime.Now, so the shown instrument
		/// time advances without querying the instrument each time.
		/// </summary>
		private TimeSpan _timeOffset;

		/// <summary>
		/// Rows of grdCustmLn1. Load fills it from the positive values of the "ln " chunk, and Save
		/// writes it back into that chunk by row position.
		/// </summary>
		private List<CustomLn> _customLnList1;
		/// <summary>
		/// Rows of grdCustmLn2, tied to the "ln2" chunk in the same way as the first list.
		/// </summary>
		private List<CustomLn> _customLnList2;
		
		// Capability
		private bool _hasAudio;
		/// <summary>
		/// These capability flags are set only from the "cap" chunk during an instrument load; a
		/// file load keeps whatever the previous instrument load set.
		/// </summary>
		private bool _hasRepeatTimer;
		private bool _hasSingleTimer;
		private bool _hasLns;
		private bool _hasLns2;
		private bool _hasStorage;
		private bool _hasVoiceTag;
		private bool _hasIntegrating;
		private bool _hasOctave;
		private bool _hasThirdOctave;
		private bool _hasPrint;
		private bool _hasModem;
		private bool _hasGps;
		private bool _hasTriggers;
		#endregion


		#region CustomLns
		/// <summary>
		/// One custom Ln row shown in either grid; its Value is what Save writes into an Ln chunk
		/// slot, and bw_DoWork5 and bw_DoWork25 reject some values and duplicates.
		/// </summary>
		public class CustomLn
		{
			public string Name
			{
				get { return "L "; }
				set { _name = "L "; }
			}
			/// <summary>
			/// Value is the only part of a row that reaches the instrument; the label is not stored
			/// in the chunk.
			/// </summary>
			public float Value { get { return _value; } set { _value = value; } }

			private string _name;
			private float _value;

			public CustomLn(int num, float value)
			{
				// The label is offset by 7 from num. Load numbers rows from 1, so the first
				// positive value becomes "Ln8" and the second "Ln9"; a row added in the grid uses
				// num 1 and also reads "Ln8". ToString joins label and value, for example "Ln8:
				// 45".
				_name = "Ln" + (num + 7);
				_value = value;
			}

			public override string ToString()
			{
				return _name + ": " + _value;
			}

			/// <summary>
			/// Supplies the remove icon for the row's delete button; a new BitmapImage is built on
			/// every read, and assignments are discarded.
			/// </summary>
			public System.Windows.Media.Imaging.BitmapImage Remove
			{
				get
				{
					return new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("remove")));
				}
				set
				{ }
			}


		}
		#endregion CustomLns

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="CR247Settings"/> class.
		/// </summary>
		public CR247Settings()
		{
			// This parameterless instance never calls InitializeComponent, so its controls are not
			// built; it carries only the type name and empty lists, and Create returns the working
			// instance.
			type = "CR:247";			
			_customLnList1 = new List<CustomLn>();
			_customLnList2 = new List<CustomLn>();
		}

		/// <summary>
		/// Creates this instance.
		/// </summary>
		public override InstrumentSettings Create(Core core, InstrumentBase instrument)
		{
			// Casts to SLM, so passing an InstrumentBase of any other kind throws
			// InvalidCastException here.
			return new CR247Settings(core, (SLM)instrument);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CR247Settings"/> class.
		/// </summary>
		/// <param name="instrument">The instrument.</param>
		private CR247Settings(Core core, SLM instrument)
		{
			// Must run before any named control below is touched, since those fields are set by
			// InitializeComponent.
			InitializeComponent();

			// Localized strings and images are added under named keys so that resource lookups by
			// these keys resolve to them.
			Resources.Add("AddNewLn", Goldfish.Languages.Language.AddNewLn);
			_customLnList1 = new List<CustomLn>();
			_customLnList2 = new List<CustomLn>();
			
			type = "CR:247";
			this._core = core;
			this._instrument = instrument;

			Resources.Add("EditImage", new BitmapImage(new Uri(ImageManager.GetPath("misc"))));
			Resources.Add("RemoveImage", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
			Resources.Add("AddImage", new BitmapImage(new Uri(ImageManager.GetPath("add"))));

			Resources.Add("EnabledText", Goldfish.Languages.Language.TriggerEnabled);
			Resources.Add("RemoveText", Goldfish.Languages.Language.Remove);
			Resources.Add("EditTriggerText", Goldfish.Languages.Language.EditTemplate);
			Resources.Add("AddTriggerText", Squid.Languages.Language.AddTemplateFromLibrary);
			Resources.Add("RemoveTriggerText", Squid.Languages.Language.RemoveTemplate);

			lblAFPLibrary.Text = Goldfish.Languages.Language.AcousticFingerprintLibrary;
			btnCancel.Content = Squid.Languages.Language.Close;
			btnLoad.Content = Squid.Languages.Language.LoadFromInstrument;
			btnSave.Content = Squid.Languages.Language.SaveToInstrument;
			imgUpdate.Source = new BitmapImage(new Uri(ImageManager.GetPath("checkupdates")));
			btnUpdate.ToolTip = Goldfish.Languages.Language.UpdateToLatestFirmware;
			imgSetClock.Source = new BitmapImage(new Uri(ImageManager.GetPath("clock")));
			btnSetClock.ToolTip = Goldfish.Languages.Language.SetClockToCurrentTime;
			txtBackup.Text = Squid.Languages.Language.BackupRestore;
			mnuBackup.Header = Squid.Languages.Language.BackupSettings;
			mnuRestore.Header = Squid.Languages.Language.RestoreTransferSettings;
			mnuRestoreCloud.Header = Squid.Languages.Language.RestoreSettingsCloud;
			// Without a cloud account, the cloud restore entry and its separator are collapsed and
			// cannot be chosen.
			if (core.CloudAccount == null)
			{
				this.mnuRestoreCloud.Visibility = Visibility.Collapsed;
				this.mnuSepCloud.Visibility = Visibility.Collapsed;
			}

			lblInformation.Text = Squid.Languages.Language.Information;
			lblStorage.Text = Goldfish.Languages.Language.Storage;
			imgStorage.Source = new BitmapImage(new Uri(ImageManager.GetPath("storage")));
			lblAudio.Text = Goldfish.Languages.Language.Audio;
			imgAudio.Source = new BitmapImage(new Uri(ImageManager.GetPath("audio")));
			lblLn.Text = Goldfish.Languages.Language.Ln;
			imgLn.Source = new BitmapImage(new Uri(ImageManager.GetPath("ln")));
			lblRemote.Text = Goldfish.Languages.Language.Communications;
			imgRemote.Source = new BitmapImage(new Uri(ImageManager.GetPath("communications")));
			lblMisc.Text = Goldfish.Languages.Language.Miscellaneous;
			imgMisc.Source = new BitmapImage(new Uri(ImageManager.GetPath("misc")));
			lblStatus.Text = Squid.Languages.Language.Status;
			imgStatus.Source = new BitmapImage(new Uri(ImageManager.GetPath("interface")));

			label1.Content = Squid.Languages.Language.SerialNumber;
			label2.Content = Squid.Languages.Language.Type;
			label6.Content = Goldfish.Languages.Language.Version;
			label3.Content = Squid.Languages.Language.CurrentTime;
			label5.Content = Goldfish.Languages.Language.LastFactoryCalibration;
			lblCust.Content = Squid.Languages.Language.Name;
			lbltimehistrate.Content = Goldfish.Languages.Language.TimeHistoryRate;
			lblTimer.Content = Goldfish.Languages.Language.MeasurementTimer;
			lblAudioQuality.Content = Goldfish.Languages.Language.AudioQuality;
			grpTriggers.Header = Goldfish.Languages.Language.AudioTriggers;
			lblTimerCustom.Content = Squid.Languages.Language.Duration;
			lblPreTrigger.Content = Goldfish.Languages.Language.AudioPreTriggerTime;
			grpCalibration.Header = Squid.Languages.Language.AcousticCalibration;
			lblCalLevel.Content = Squid.Languages.Language.Level;
			chkTimer1.Content = Goldfish.Languages.Language.Repeat;
			chkTimer2.Content = Squid.Languages.Language.Calendar;
			chkTimerOff.Content = Goldfish.Languages.Language.Off;
			btnCalendar.Content = Squid.Languages.Language.CalendarSettings;
			grpLnSet1.Header = Goldfish.Languages.Language.Set1;
			grpLnSet2.Header = Goldfish.Languages.Language.Set2;
			grpCustomLns.Header = Squid.Languages.Language.CustomLns;
			lblLnDataRate.Content = Goldfish.Languages.Language.DataRate;
			lblLnDataType.Content = Goldfish.Languages.Language.DataType;
			lblLnFreqWeight.Content = Goldfish.Languages.Language.FrequencyWeighting;
			lblLnTimeWeight.Content = Goldfish.Languages.Language.TimeWeighting;
			grpCustomLns2.Header = Squid.Languages.Language.CustomLns;
			lblLn2DataRate.Content = Goldfish.Languages.Language.DataRate;
			lblLn2DataType.Content = Goldfish.Languages.Language.DataType;
			lblLn2FreqWeighting.Content = Goldfish.Languages.Language.FrequencyWeighting;
			lblLn2TimeWeighting.Content = Goldfish.Languages.Language.TimeWeighting;
			grpTone.Header = Goldfish.Languages.Language.ToneDetection;
			lblDetectionType.Content = Squid.Languages.Language.Type;
			lblToneTr1.Content = Squid.Languages.Language.Threshold + " (6.3-20 Hz)";
			lblToneTr2.Content = Squid.Languages.Language.Threshold + " (25-125 Hz)";
			lblToneTr3.Content = Squid.Languages.Language.Threshold + " (160-400 Hz)";
			lblToneTr4.Content = Squid.Languages.Language.Threshold + " (500 Hz-10 kHz)";
			lblToneTr5.Content = Squid.Languages.Language.Threshold + " (12.5-20 kHz)";
			grbExternalConnections.Header = Goldfish.Languages.Language.SerialPortModes;
			grpCloud.Header = Goldfish.Languages.Language.OptimusCloud;
			lblDynamic.Content = Goldfish.Languages.Language.DynamicServer;
			lblSMS.Content = Goldfish.Languages.Language.SMSAlertNumbers;
			lblExampleSMSNumber.Content = Goldfish.Languages.Language.SMSExampleNumber;
			btnCloud.Content = Goldfish.Languages.Language.ConfigureEmailTwitter;


			bdrColour.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 94, 55));
			imgInformation.Source = InstrumentBase.GetPictureThumbnail(instrument);
			image1.Source = InstrumentBase.GetPictureThumbnail(instrument);

			// The order of these items is the index contract with Load's "rec" mapping and
			// GetSelectedTimeHistRate: index 0 is 2 s (2000), index 1 is 1 s (1000), index 5 is
			// 1/16 s (62.5) and index 6 is 1/100 s (10).
			cmbTimeHistRate.Items.Add(String.Format(Goldfish.Languages.Language.XSeconds, "2"));
			cmbTimeHistRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1"));
			cmbTimeHistRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/2"));
			cmbTimeHistRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/4"));
			cmbTimeHistRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/8"));
			cmbTimeHistRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/16"));
			cmbTimeHistRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/100"));
			// These defaults stand until Load finds a matching chunk; for example, with no "rec"
			// chunk the rate stays at index 0.
			cmbTimeHistRate.SelectedIndex = 0;	

			// The order Compressed, Standard, Studio must match the index branches for audio
			// quality in both Load and Save.
			cmbAudioQuality.Items.Add(Goldfish.Languages.Language.Compressed);
			cmbAudioQuality.Items.Add(Goldfish.Languages.Language.StandardQuality);
			cmbAudioQuality.Items.Add(Goldfish.Languages.Language.StudioQuality);
			cmbAudioQuality.SelectedIndex = 1;

			// Index 0 means no pre-trigger, index 1 means minutes and index 2 means seconds; Load,
			// Save and cmbPreTrigger_SelectionChanged all read this combo by index.
			cmbPreTrigger.Items.Add(Goldfish.Languages.Language.Off);
			cmbPreTrigger.Items.Add(Squid.Languages.Language.Minutes);
			cmbPreTrigger.Items.Add(Squid.Languages.Language.Seconds);
			cmbPreTrigger.SelectedIndex = 0;

			// Index 0 is hours and index 1 is minutes, used by the "tmr" conversions in Load and
			// Save and by cmbTimerCustom_SelectionChanged.
			cmbTimerCustom.Items.Add(Squid.Languages.Language.Hours);
			cmbTimerCustom.Items.Add(Squid.Languages.Language.Minutes);
			cmbTimerCustom.SelectedIndex = 0;					

			// The Ln rate lists lack the 2 s and 1/100 s entries of the time history list, so
			// index 0 here means 1 s (1000) and index 4 means 1/16 s (62.5).
			cmbLnDataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1"));
			cmbLnDataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/2"));
			cmbLnDataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/4"));
			cmbLnDataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/8"));
			cmbLnDataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/16"));
			cmbLnDataRate.SelectedIndex = 0;

			// The items are enum names, so Load can select one by ToString and Save can turn the
			// selection back into the enum with Enum.Parse.
			cmbLnDataType.ItemsSource = Enum.GetNames(typeof(LNDataType));
			cmbLnDataType.SelectedIndex = 0;

			cmbLnTimeWeighting.ItemsSource = Enum.GetNames(typeof(TimeWeighting));
			cmbLnTimeWeighting.SelectedIndex = 0;

			cmbLnFreqWeighting.ItemsSource = Enum.GetNames(typeof(FrequencyWeighting));
			cmbLnFreqWeighting.SelectedIndex = 0;

			cmbLn2DataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1"));
			cmbLn2DataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/2"));
			cmbLn2DataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/4"));
			cmbLn2DataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/8"));
			cmbLn2DataRate.Items.Add(String.Format(Goldfish.Languages.Language.XSecond, "1/16"));
			cmbLn2DataRate.SelectedIndex = 0;

			cmbLn2DataType.ItemsSource = Enum.GetNames(typeof(LNDataType));
			cmbLn2DataType.SelectedIndex = 0;

			cmbLn2TimeWeighting.ItemsSource = Enum.GetNames(typeof(TimeWeighting));
			cmbLn2TimeWeighting.SelectedIndex = 0;

			cmbLn2FreqWeighting.ItemsSource = Enum.GetNames(typeof(FrequencyWeighting));
			cmbLn2FreqWeighting.SelectedIndex = 0;

			// Index 0 is the standard-based method, for which Save writes fixed thresholds; index
			// 1 uses the five threshold boxes.
			cmbDetectionType.Items.Add("ISO 1996-2:2007 / BS 4142:2014");
			cmbDetectionType.Items.Add(Goldfish.Languages.Language.Improved);
			cmbDetectionType.SelectedIndex = 1;

			// Each combo lists the module choices for one port; Load selects the entry whose Value
			// equals the port setting in the "io" chunk, and Save writes the selected Value back.
			cmbComA.ItemsSource = EnumHelper.GetCOMPortModules(SelectableCOMPort.COM1);
			cmbComA.SelectedIndex = 0;
			cmbComB.ItemsSource = EnumHelper.GetCOMPortModules(SelectableCOMPort.COM2);
			cmbComB.SelectedIndex = 0;

			// Both groups start hidden; Load makes one of them visible depending on the module in
			// the "io" chunk's sComs1 field.
			grpModemAdvanced.Visibility = Visibility.Hidden;
			grbWifi.Visibility = Visibility.Hidden;


			grpModemAdvanced.Header = Squid.Languages.Language.ModemSettings;
			grbWifi.Header = Squid.Languages.Language.WifiSettings;
			lblAPN.Content = Squid.Languages.Language.APN;
			lblAPNPassword.Content = Squid.Languages.Language.APNPassword;
			lblAPNUser.Content = Squid.Languages.Language.APNUser;
			lblFirewallIP.Content = Squid.Languages.Language.FirewallIP;
			lblFirewallNetmask.Content = Squid.Languages.Language.FirewallNetmask;
			
			lblWifiSSID.Content = Squid.Languages.Language.SSID;
			lblWifiPassword.Content = Squid.Languages.Language.Password;
			lblWifiIP.Content = Squid.Languages.Language.IPAddress;
			lblWifiNetmask.Content = Squid.Languages.Language.Netmask;
			lblWifiPort.Content = Squid.Languages.Language.Port;
			lblWifiGateway.Content = Squid.Languages.Language.Gateway;
			
			grbAutoCal.Header = Squid.Languages.Language.AutomaticCalibration;
			lblCal1.Content = Squid.Languages.Language.Time + " 1";
			lblCal2.Content = Squid.Languages.Language.Time + " 2";
			lblCal3.Content = Squid.Languages.Language.Time + " 3";
			lblCal4.Content = Squid.Languages.Language.Time + " 4";
			btnAcousticCal.Content = Squid.Languages.Language.AcousticCalibration;
			
			grbNotifications.Header = Squid.Languages.Language.Notifications;
			grbNotifSource.Header = Squid.Languages.Language.Source;
			grbNotifSend.Header = Squid.Languages.Language.NotifSendVia;
			chkAlarmsMicDC.Content = Squid.Languages.Language.PreampDisconnected;
			chkAlarmsMicTilted.Content = Squid.Languages.Language.PreampTilted;
			chkAlarmsWSRemoved.Content = Squid.Languages.Language.WindshieldRemoved;
			chkAlarmsLowBatt.Content = Squid.Languages.Language.LowBatteries;
			chkAlarmsExtPowDC.Content = Squid.Languages.Language.ExternalPowerDisconnected;
			chkAlarmsCaseOpened.Content = Squid.Languages.Language.CaseOpen;
			chkAlarmsCalFailed.Content = Squid.Languages.Language.CalFailed;
			chkAlarmsBadMic.Content = Squid.Languages.Language.CheckMicrophone;
			chkAlarmSMS.Content = Squid.Languages.Language.SMS;
			chkAlarmEmail.Content = Squid.Languages.Language.Email;
			chkAlarmTwitter.Content = Goldfish.Languages.Language.Twitter;
			chkAlarmSoftware.Content = Squid.Languages.Language.NoiseHub;
			// These two check boxes are hidden; Save always writes BadMicrophone as false,
			// whatever its box holds.
			chkAlarmsBadMic.Visibility = Visibility.Collapsed;
			chkAlarmSoftware.Visibility = Visibility.Collapsed;

			grpDiagMeasurement.Header = Goldfish.Languages.Language.MeasurementStatus;
			lblMeasurement.Content = Squid.Languages.Language.Measurement;
			lblAudio2.Content = Goldfish.Languages.Language.Audio;
			lblMeasurementStatus.Content = "";
			lblAudioStatus.Content = "";
			grpDiagPower.Header = Squid.Languages.Language.PowerStatus;
			lblPowerSource.Content = "";
			lblPowerValue.Content = "";
			grpDiagConnection.Header = Squid.Languages.Language.ConnectionStatus;
			lblConnectionType.Content = "";
			lblConnectionStatus.Content = "";
			grpDiagGPS.Header = Squid.Languages.Language.GPSStatus;
			lblGPSSignal.Content = Squid.Languages.Language.SignalQuality;
			lblLatitude.Content = Squid.Languages.Language.Latitude;
			lblLongitude.Content = Squid.Languages.Language.Longitude;
			lblGPSSignalValue.Content = "";
			lblLatitudeValue.Content = "";
			lblLongitudeValue.Content = "";
			grpDiagPreAmp.Header = Squid.Languages.Language.PreAmpStatus;
			lblPreAmp.Content = Squid.Languages.Language.PreAmplifier;
			lblWindshield.Content = Squid.Languages.Language.Windshield;
			lblPreAmpStatus.Content = "";
			lblWindshieldStatus.Content = "";

			// Without the "CAL" feature, the calendar timer option is disabled and its settings
			// button is hidden.
			List<string> features = new List<string>(core.Features);
			if (!features.Contains("CAL"))
			{
				chkTimer2.IsEnabled = false;
				btnCalendar.Visibility = Visibility.Hidden;
			}

			btnStart.Content = Squid.Languages.Language.Start;
			btnStop.Content = Goldfish.Languages.Language.Stop;
			// Stop and timer-off start hidden; Update only changes whether start and stop are
			// enabled.
			btnStop.Visibility = Visibility.Hidden;
			chkTimerOff.Visibility = Visibility.Hidden;
			
			// The firewall fields are hidden, but Load and Save still copy their text to and from
			// a ModBChunk.
			lblFirewallIP.Visibility = System.Windows.Visibility.Hidden;
			lblFirewallNetmask.Visibility = System.Windows.Visibility.Hidden;
			txtFirewallIP.Visibility = System.Windows.Visibility.Hidden;
			txtFirewallNetMask.Visibility = System.Windows.Visibility.Hidden;
        }

		private void instrument_Disconnected(object sender, EventArgs e)
		{
			// Closing runs through Dispatcher.Invoke, so it happens on the thread that owns the
			// window, whatever thread raised the event.
			Dispatcher.Invoke(new Action(delegate
			{
				if (this.ParentWindow != null) { this.ParentWindow.Close(); }                   
			}));
		}
		#endregion

		#region Events
		/// <summary>
		/// Handles the Loaded event of the UserControl control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Loading runs first because it sets _firmwareVersion for the update check below; if
			// loading failed, the version stays null and the update icon is hidden.
			LoadFromInstrument();

			if (_firmwareVersion != null && FirmwareUpdater.UpdatesAvailable("Invictus", _firmwareVersion))
			{
				imgUpdate.Visibility = Visibility.Visible;
			}
			else
			{
				imgUpdate.Visibility = Visibility.Hidden;
			}

			// The WiFi and modem groups can be edited only when the connection type name is
			// "USB-MSD"; otherwise they stay visible but disabled.
			if (_instrument.ConnectionTypeName != "USB-MSD")
			{
				grbWifi.IsEnabled = false;
				grpModemAdvanced.IsEnabled = false;
			}
			
			// A CommunicationException while reading peripheral status leaves the status labels at
			// their empty defaults, and the clock and status refresh below still run.
			try
			{
				PeripheralStatus status = _instrument.GetPeripheralStatus();
				PowerStatus p = status.Power;

				if (p.IsSupported)
				{
					// Checked in this order: external power, then external battery; only when
					// running on the internal battery is a level such as "80%" shown.
					if (p.IsOnExternalPower)
					{
						lblPowerSource.Content = Goldfish.Languages.Language.ExternalPower;
						lblPowerValue.Content = "";
					}
					else if (p.IsOnExternalBattery)
					{
						lblPowerSource.Content = Goldfish.Languages.Language.ExternalBattery;
						lblPowerValue.Content = "";
					}
					else
					{
						lblPowerSource.Content = Goldfish.Languages.Language.Battery;
						lblPowerValue.Content = p.BatteryLevel + "%";
					}
				}

				GpsStatus gps = status.Gps;

				if (gps.IsSupported)
				{
					// The accuracy enum name is passed to StringManager to get a localized label.
					lblGPSSignalValue.Content = SolvoZo.Localisation.StringManager.GetString(gps.Location.Accuracy.ToString());
					lblLatitudeValue.Content = gps.Location.LatitudeDegMinSec;
					lblLongitudeValue.Content = gps.Location.LongitudeDegMinSec;
				}

				// The pre-amp and windshield states are shown only for a supported and connected
				// microphone; otherwise the pre-amp reads disconnected and the windshield label is
				// cleared.
				if (status.Microphone.IsSupported && status.Microphone.IsConnected)
				{
					if (status.Microphone.IsTilted)
					{
						lblPreAmpStatus.Content = Squid.Languages.Language.Tilted;
					}
					else
					{
						lblPreAmpStatus.Content = Squid.Languages.Language.Connected;
					}
					if (status.Microphone.IsWindshieldAttached)
					{
						lblWindshieldStatus.Content = Squid.Languages.Language.Fitted;
					}
					else
					{
						lblWindshieldStatus.Content = Squid.Languages.Language.NotFitted;
					}
				}
				else
				{
					lblPreAmpStatus.Content = Squid.Languages.Language.Disconnected;
					lblWindshieldStatus.Content = "";
				}
			}
			catch (CommunicationException)
			{}


			// GetClock must run before Update so that the time shown uses the fresh offset.
			GetClock();
			Update();
        }

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			// Raises the closed notification before closing the host window.
			InvokeClosed();
			if (ParentWindow != null) { ParentWindow.Close(); }
		}

		private void InstrumentSettings_Unloaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Exceptions from disposing are swallowed, so unloading cannot fail on a broken
				// stream.
				if (_settings != null) { _settings.Dispose(); }
			}
			catch (Exception )
			{
			}
		}

		private void btnLoad_Click(object sender, RoutedEventArgs e)
		{
			// Both lists are emptied and detached from the grids before reloading, because Load
			// clears the first list itself but only appends to the second; reattaching afterwards
			// rebinds the grids to the refreshed rows.
			_customLnList1.Clear();
			_customLnList2.Clear();
			grdCustmLn1.ItemsSource = null;
			grdCustmLn2.ItemsSource = null;
			LoadFromInstrument();
			grdCustmLn1.ItemsSource = _customLnList1;
			grdCustmLn2.ItemsSource = _customLnList2;
			// Flushes pending layout and rendering before the handler returns.
			AllowUIToUpdate();
		}

		/// <summary>
		/// Reads a settings file into the controls only: Load gets file true, and the stream is
		/// disposed right after, so the file's values reach _settings only when the user saves and
		/// Save copies the controls back.
		/// </summary>
		private void LoadFromFile()
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.DefaultExt = "*.dat";
			dlg.Filter = Type + " Settings files|*.dat";
			dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				using (var s = new SettingsStream(dlg.FileName, FileAccess.Read))
				{
					Load(s, true);
				}
			}
		}

		private void AllowUIToUpdate()
		{
			// Pushes a nested dispatcher frame that ends when a Render-priority callback runs, so
			// queued operations at Render priority or higher, including data binding, are
			// processed before the method returns.
			var frame = new System.Windows.Threading.DispatcherFrame();
			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
				System.Windows.Threading.DispatcherPriority.Render,
				new System.Windows.Threading.DispatcherOperationCallback(delegate(object parameter)
				{
					frame.Continue = false;
					return null;
				}), null);
			System.Windows.Threading.Dispatcher.PushFrame(frame);
		}

		private void loadFile_Click(object sender, RoutedEventArgs e)
		{
			_customLnList1.Clear();
			_customLnList2.Clear();
			grdCustmLn1.ItemsSource = null;
			grdCustmLn2.ItemsSource = null;
			LoadFromFile();
			grdCustmLn1.ItemsSource = _customLnList1;
			grdCustmLn2.ItemsSource = _customLnList2;
			AllowUIToUpdate();
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			// A busy instrument is not written; the user is warned and the window closes, dropping
			// any edits.
			if (!_instrument.IsBusy)
			{
				SaveToInstrument();
			}
			else
			{
				MessageBox.Show(Squid.Languages.Language.InstrumentBusyMessage, "Noise-Hub", MessageBoxButton.OK, MessageBoxImage.Warning);
				if (ParentWindow != null) { ParentWindow.Close(); }
			}
		}

		private void LoadFromInstrument()
		{
			// The previous stream is disposed before _settings is replaced.
			if (_settings != null) { _settings.Dispose(); }
			Cursor = Cursors.Wait;

			try
			{
				// Settings arrive as hex text; HexToBytes decodes them, and the writable
				// MemoryStream wraps that same array, so changes flushed through _settings land in
				// _settingsData.
				_settingsData = _instrument.GetSettings("setting").HexToBytes();
				_settings = new SettingsStream(new MemoryStream(_settingsData, true));
				Load(_settings, false);
			}
			catch (Exception ex)
			{
				// On any failure the error is logged, the debugger is signalled and the window
				// closes; the cursor reset below still runs because the exception is not rethrown.
				Logger.Information(ex, LOGGER_CATEGORY_WARNING, "Problem loading data from instrument");
				Debugger.Break();
				if (ParentWindow != null) { ParentWindow.Close(); }
			}

			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Copies each known chunk into its controls and skips absent ones, so those controls keep
		/// their previous or default values. With file true, the cap, id and cal chunks and the sys
		/// type name are skipped, so a file cannot change the identity or capabilities shown for
		/// the connected hardware. Ends by rebuilding the trigger list and applying the capability
		/// flags.
		/// </summary>
		private void Load(SettingsStream settings, bool file)
		{

			// The capability flags are recomputed only here; a file load keeps the flags from the
			// last instrument load.
			if (settings.Chunks.ContainsKey("cap") && !file)
			{
				CapAChunk caps = (CapAChunk)settings.Chunks["cap"];
				_hasAudio = caps.basic.HasFlag(CapBasicModes.audio);
				_hasSingleTimer = caps.basic.HasFlag(CapBasicModes.singleTimer);
				_hasRepeatTimer = caps.advanced.HasFlag(CapAdvancedModes.repeatTimer);
				_hasLns = caps.advanced.HasFlag(CapAdvancedModes.LNControl);
				_hasLns2 = caps.advanced.HasFlag(CapAdvancedModes.LNControl2);
				_hasStorage = caps.basic.HasFlag(CapBasicModes.storageControl);
				_hasVoiceTag = caps.basic.HasFlag(CapBasicModes.voiceTagging);
				_hasIntegrating = caps.basic.HasFlag(CapBasicModes.IntegrationAveraging);
				_hasOctave = caps.octave.HasFlag(CapOctaveModes.octave);
				_hasThirdOctave = caps.octave.HasFlag(CapOctaveModes.thirdOctave);
				_hasPrint = caps.advanced.HasFlag(CapAdvancedModes.print);
				_hasTriggers = caps.advanced.HasFlag(CapAdvancedModes.triggers);
				_hasModem = caps.advanced.HasFlag(CapAdvancedModes.modem);
				_hasGps = caps.advanced.HasFlag(CapAdvancedModes.gps);
			}

			if (settings.Chunks.ContainsKey("id") && !file)
			{
				IdAChunk idc = (IdAChunk)settings.Chunks["id"];
				txtSerial.Text = idc.serial;
				_firmwareVersion = idc.FirmwareVersion;
				// The newer id chunk adds a secondary firmware build number, shown after two
				// spaces in parentheses.
				if (idc is IdCChunk)
				{
					txtFirmware.Text = _firmwareVersion + "  (" + ((IdCChunk)idc).SharcFirmwareVersion.Build + ")";
				}
				else
				{
					txtFirmware.Text = _firmwareVersion.ToString();
				}
			}

			if (settings.Chunks.ContainsKey("rec"))
			{
				RecAChunk recaChunk = (RecAChunk)settings.Chunks["rec"];
				// Exact float comparison matches because every listed interval is exactly
				// representable (62.5 included). Any other value selects index 1 (1 s); for
				// example, 3000 shows as 1 s.
				if (recaChunk.StorageInterval == 2000f)
				{
					cmbTimeHistRate.SelectedIndex = 0;
				}
				else if (recaChunk.StorageInterval == 1000f)
				{
					cmbTimeHistRate.SelectedIndex = 1;
				}
				else if (recaChunk.StorageInterval == 500f)
				{
					cmbTimeHistRate.SelectedIndex = 2;
				}
				else if (recaChunk.StorageInterval == 250f)
				{
					cmbTimeHistRate.SelectedIndex = 3;
				}
				else if (recaChunk.StorageInterval == 125f)
				{
					cmbTimeHistRate.SelectedIndex = 4;
				}
				else if (recaChunk.StorageInterval == 62.5f)
				{
					cmbTimeHistRate.SelectedIndex = 5;
				}
				else if (recaChunk.StorageInterval == 10f)
				{
					cmbTimeHistRate.SelectedIndex = 6;
				}
				else
				{
					cmbTimeHistRate.SelectedIndex = 1;
				}
			}

			if (settings.Chunks.ContainsKey("usr"))
			{
				UsrAChunk usrAChunk = (UsrAChunk)settings.Chunks["usr"];
			
				if (usrAChunk is UsrBChunk)
				{
					if (((UsrBChunk) usrAChunk).AudioQuality == AudioQuality.Compressed)
					{
						cmbAudioQuality.SelectedIndex = 0;
					}
					else if (((UsrBChunk) usrAChunk).AudioQuality == AudioQuality.Standard)
					{
						cmbAudioQuality.SelectedIndex = 1;
					}
					else if (((UsrBChunk) usrAChunk).AudioQuality == AudioQuality.Studio)
					{
						cmbAudioQuality.SelectedIndex = 2;
					}
				}
			
				if (settings.Chunks["usr"] is UsrDChunk)
				{
					UsrDChunk aq = (UsrDChunk)settings.Chunks["usr"];

					// The buffer size is in seconds: 0 selects off, whole minutes are shown in
					// minutes (180 becomes 3 minutes) and anything else in seconds (45 stays 45
					// seconds).
					if (aq.preTriggerBufferSize == 0)
					{
						cmbPreTrigger.SelectedIndex = 0;
						numPreTrigger.Value = 0;
					}
					else 
					{
						int value = (int)aq.preTriggerBufferSize;

						if (value % 60 == 0)
						{
							cmbPreTrigger.SelectedIndex = 1;
							numPreTrigger.Value = value / 60;
						}
						else
						{
							cmbPreTrigger.SelectedIndex = 2;
							numPreTrigger.Value = value;
						}
					}
				}
			}

			if (settings.Chunks.ContainsKey("cal") && !file)
			{
				CalAChunk cal = (CalAChunk) settings.Chunks["cal"];
				// Shows the last factory calibration as a short date, along with the expected
				// calibration level.
				txtLastCal.Text = cal.LastFactoryCalibration.ToShortDateString();
				numCalLevel.Value = cal.expectedCalLevel;
			}

			if (settings.Chunks.ContainsKey("sys"))
			{
				SysAChunk sysAChunk = (SysAChunk)settings.Chunks["sys"];
			
				if (!file)
				{
					txtType.Text = sysAChunk.typeName;
				}

				// The customer description is taken from files too, unlike the type name above.
				txtCustomerDetails.Text = sysAChunk.description;	
			}

			if (settings.Chunks.ContainsKey("ln "))
			{
				LnAChunk lnchunk = (LnAChunk)settings.Chunks["ln "];
				cmbLnDataType.SelectedItem = lnchunk.eDataType.ToString();
				cmbLnTimeWeighting.SelectedItem = lnchunk.eDataTypeTime.ToString();
				cmbLnFreqWeighting.SelectedItem = lnchunk.eDataTypeFreq.ToString();
	
				// The same exact-match mapping as the "rec" chunk but without the 2 s and 1/100 s
				// entries; any other value falls back to index 0, which here also means 1 s.
				if (lnchunk.StorageInterval == 1000f)
				{
					cmbLnDataRate.SelectedIndex = 0;
				}
				else if (lnchunk.StorageInterval == 500f)
				{
					cmbLnDataRate.SelectedIndex = 1;
				}
				else if (lnchunk.StorageInterval == 250f)
				{
					cmbLnDataRate.SelectedIndex = 2;
				}
				else if (lnchunk.StorageInterval == 125f)
				{
					cmbLnDataRate.SelectedIndex = 3;
				}
				else if (lnchunk.StorageInterval == 62.5f)
				{
					cmbLnDataRate.SelectedIndex = 4;
				}
				else
				{
					cmbLnDataRate.SelectedIndex = 0;
				}

				// Only positive slots become rows, and numbering skips zeros: slots [0, 20, 0, 80]
				// give "Ln8: 20" and "Ln9: 80". Save writes rows back from slot 0, so those values
				// end up in slots 0 and 1.
				int i = 1;

				_customLnList1.Clear();
				foreach (float l in lnchunk)
				{
					if (l > 0f)
					{ _customLnList1.Add(new CustomLn(i++, l)); }
				}
				grdCustmLn1.ItemsSource = _customLnList1;


				
			}
			if (settings.Chunks.ContainsKey("ln2"))
			{
				
				LnAChunk ln2chunk = (LnAChunk) settings.Chunks["ln2"];
				cmbLn2DataType.SelectedItem = ln2chunk.eDataType.ToString();
				cmbLn2TimeWeighting.SelectedItem = ln2chunk.eDataTypeTime.ToString();
				cmbLn2FreqWeighting.SelectedItem = ln2chunk.eDataTypeFreq.ToString();

				if (ln2chunk.StorageInterval == 1000f)
				{
					cmbLn2DataRate.SelectedIndex = 0;
				}
				else if (ln2chunk.StorageInterval == 500f)
				{
					cmbLn2DataRate.SelectedIndex = 1;
				}
				else if (ln2chunk.StorageInterval == 250f)
				{
					cmbLn2DataRate.SelectedIndex = 2;
				}
				else if (ln2chunk.StorageInterval == 125f)
				{
					cmbLn2DataRate.SelectedIndex = 3;
				}
				else if (ln2chunk.StorageInterval == 62.5f)
				{
					cmbLn2DataRate.SelectedIndex = 4;
				}
				else
				{
					cmbLn2DataRate.SelectedIndex = 0;
				}
				
				// The second list is not cleared here; btnLoad_Click and loadFile_Click clear it
				// before calling, and on first load it starts empty.
				int i=1;

				foreach (float l in ln2chunk)
				{
					if (l > 0f)
					{ _customLnList2.Add(new CustomLn(i++, l)); }
				}

				grdCustmLn2.ItemsSource = _customLnList2;				
			}

		

			if (settings.Chunks.ContainsKey("tmr"))
			{
				TmrAChunk timerChunk = (TmrAChunk)settings.Chunks["tmr"];

				if (timerChunk is TmrCChunk)
				{
					// UserTimerLength is in seconds and any remainder below a minute is dropped:
					// 7200 gives 120 minutes, a whole number of hours, so 2 hours are shown; 5400
					// gives 90 minutes, shown as 90 minutes; 150 gives 2 minutes.
					int minutes = ((TmrCChunk) timerChunk).UserTimerLength / 60;

					if (minutes % 60 == 0)
					{
						cmbTimerCustom.SelectedIndex = 0;
						numTimerCustom.Value = minutes / 60;
					}
					else
					{
						cmbTimerCustom.SelectedIndex = 1;
						numTimerCustom.Value = minutes;
					}
				}

				if (timerChunk is TmrBChunk)
				{
					// All three boxes are cleared first so that exactly one ends up checked; any
					// mode other than Calendar, Off included, checks the repeat box.
					chkTimerOff.IsChecked = false;
					chkTimer1.IsChecked = false;
					chkTimer2.IsChecked = false;
					
					switch (((TmrBChunk) timerChunk).Mode)
					{
						case TimerMode.Repeat:
							chkTimer1.IsChecked = true;
							break;
						case TimerMode.Calendar:
							chkTimer2.IsChecked = true;
							break;
						default:
							chkTimer1.IsChecked = true;
							break;
					}
				}
				else
				{
					// A timer chunk without a mode holds only an on/off flag, mapped onto the off
					// and repeat boxes.
					chkTimerOff.IsChecked = !timerChunk.UseTimers;
					chkTimer1.IsChecked = timerChunk.UseTimers;
				}

				if (timerChunk is TmrCChunk)
				{
					// A preset interval overrides the duration derived above, for example
					// fourHours shows 4 hours; userDefined keeps the derived value.
					switch (timerChunk.Interval)
					{
						case TimerInterval.userDefined:
							break;
						case TimerInterval.once:
							cmbTimerCustom.SelectedIndex = 1;
							numTimerCustom.Value = 1;
							break;
						case TimerInterval.fourHours:
							cmbTimerCustom.SelectedIndex = 0;
							numTimerCustom.Value = 4;
							break;
						case TimerInterval.fiveMin:
							cmbTimerCustom.SelectedIndex = 1;
							numTimerCustom.Value = 5;
							break;
						case TimerInterval.fifteenMinutes:
							cmbTimerCustom.SelectedIndex = 1;
							numTimerCustom.Value = 15;
							break;
						case TimerInterval.thirtyMin:
							cmbTimerCustom.SelectedIndex = 1;
							numTimerCustom.Value = 30;
							break;
						case TimerInterval.oneHour:
							cmbTimerCustom.SelectedIndex = 0;
							numTimerCustom.Value = 1;
							break;
						default:
							break;
					}
				}
			}

			// When no calendar template is enabled, defaults are written into the first two
			// templates and the first six slots, and both chunks are put back into the dictionary
			// so that the calendar dialog and the next save see them.
			if (settings.Chunks.ContainsKey("cdt") && settings.Chunks.ContainsKey("ctt"))
			{
				CdtAChunk cdt = (CdtAChunk) settings.Chunks["cdt"];
				CttAChunk ctt = (CttAChunk)settings.Chunks["ctt"];

				bool allFalse = true;
				foreach (CalendarTemplate t in cdt.Templates)
				{
					if (t.IsEnabled)
					{
						allFalse = false;
						break;
					}
				}

				if (allFalse)
				{
					// Setup the Invictus default calendar
					cdt.Templates[0] = new CalendarTemplate()
					{
						StartTime = DateTime.Parse("04/02/13"),
						Duration = 5,
						RepeatPeriod = TimeSpan.FromDays(7),
						HighPriority = false,
						Slots = new ushort[] { 1, 2, 3, 0, 0, 0 }
					};

					cdt.Templates[1] = new CalendarTemplate()
					{
						StartTime = DateTime.Parse("09/02/13"),
						Duration = 2,
						RepeatPeriod = TimeSpan.FromDays(7),
						HighPriority = false,
						Slots = new ushort[] { 4, 5, 6, 0, 0, 0 }
					};


					ctt.Slots[0] = new CalendarSlot()
					{
						Duration = TimeSpan.FromHours(7),
						MeasurementDuration = TimeSpan.FromHours(1)
					};

					ctt.Slots[1] = new CalendarSlot()
					{
						Duration = TimeSpan.FromHours(12),
						MeasurementDuration = TimeSpan.FromHours(1)
					};

					ctt.Slots[2] = new CalendarSlot()
					{
						Duration = TimeSpan.FromHours(5),
						MeasurementDuration = TimeSpan.FromHours(1)
					};

					ctt.Slots[3] = new CalendarSlot()
					{
						Duration = TimeSpan.FromHours(8),
						MeasurementDuration = TimeSpan.FromHours(1)
					};

					ctt.Slots[4] = new CalendarSlot()
					{
						Duration = TimeSpan.FromHours(10),
						MeasurementDuration = TimeSpan.FromHours(1)
					};

					ctt.Slots[5] = new CalendarSlot()
					{
						Duration = TimeSpan.FromHours(6),
						MeasurementDuration = TimeSpan.FromHours(1)
					};

					settings.Chunks["cdt"] = cdt;
					settings.Chunks["ctt"] = ctt;
				}
			}

			if (settings.Chunks.ContainsKey("apc"))
			{
				ApcAChunk apcChunk = (ApcAChunk)settings.Chunks["apc"];
				txtCal1.Text = "";
				txtCal2.Text = "";
				txtCal3.Text = "";
				txtCal4.Text = "";
				// Only times under one day are shown. Save writes one day for a blank or
				// unreadable box, so a one-day entry comes back as an empty box.
				if (apcChunk.CalibrationTime[0].TotalDays < 1)
				{
					txtCal1.Text = apcChunk.CalibrationTime[0].ToString();
				}
				if (apcChunk.CalibrationTime[1].TotalDays < 1)
				{
					txtCal2.Text = apcChunk.CalibrationTime[1].ToString();
					
				}
				if (apcChunk.CalibrationTime[2].TotalDays < 1)
				{
					txtCal3.Text = apcChunk.CalibrationTime[2].ToString();
					
				}
				if (apcChunk.CalibrationTime[3].TotalDays < 1)
				{
					txtCal4.Text = apcChunk.CalibrationTime[3].ToString();
				}
			}

			if (settings.Chunks.ContainsKey("io"))
			{
				IOEChunk ioeChunk = (IOEChunk)settings.Chunks["io"];

				// The last item whose Value matches wins; with no match, the selection made in the
				// constructor (index 0) stays.
				foreach (var i in cmbComA.ItemsSource)
				{
					if (((EnumHelper.ComPortValue)i).Value == ioeChunk.sComs0)
					{
						cmbComA.SelectedItem = i;
					}
				}
				foreach (var i in cmbComB.ItemsSource)
				{
					if (((EnumHelper.ComPortValue)i).Value == ioeChunk.sComs4)
					{
						cmbComB.SelectedItem = i;
					}
				}

				// The module in sComs1 decides which connection group and status are shown; for a
				// modem, a second peripheral status query gives the connection type and signal
				// percentage.
				if (ioeChunk.sComs1 == SerialModule.CirrusCellularModem || ioeChunk.sComs1 == SerialModule.CirrusCellularModemEu)
				{
					grpModemAdvanced.Visibility = Visibility.Visible;
					lblConnectionType.Content = "Modem";
					var modem = _instrument.GetPeripheralStatus().Modem;
					lblConnectionStatus.Content = modem.ConnectionType + " " + modem.SignalQuality + "%";
				}
				else if (ioeChunk.sComs1 == SerialModule.Wifi)
				{
					grbWifi.Visibility = Visibility.Visible;
					lblConnectionType.Content = "WiFi";

					// The WiFi signal is read from the separate "cmi" settings block rather than
					// from _settings.
					SettingsChunk<CmiAChunk> info = new SettingsChunk<CmiAChunk>(_instrument.GetSettings("cmi"));
					ushort val = info.Value.wConnectionType;

					// Maps the raw value onto a percentage: 50 or below shows 100%, 100 or above
					// shows "---", and in between each step costs 2%, so 70 gives 100 - (20 * 2) =
					// 60%.
					if (val <= 50)
					{
						lblConnectionStatus.Content = "100%";
					}
					else if (val >= 100)
					{
						lblConnectionStatus.Content = "---";
					}
					else
					{
						lblConnectionStatus.Content = ((100 - (val - 50)*2)) + "%";
					}
				}
				else if (ioeChunk.sComs1 == SerialModule.Ethernet)
				{
					lblConnectionType.Content = "Ethernet";
					lblConnectionStatus.Content = "";
				}
			}

			if (settings.Chunks.ContainsKey("mod"))
			{
				ModAChunk modChunk = (ModAChunk) settings.Chunks["mod"];
				txtDynamicServer.Text = modChunk.ServerName;
				txtSMS.Text = modChunk.PhoneNumber0;
				txtSMS2.Text = modChunk.PhoneNumber1;
				txtSMS3.Text = modChunk.PhoneNumber2;
				// The second and third SMS boxes are visible only when they hold a number;
				// RefreshSMSButtons then sets the add and remove buttons to match.
				if (txtSMS2.Text.Length > 0)
				{
					txtSMS2.Visibility = Visibility.Visible;
				}
				else
				{
					txtSMS2.Visibility = Visibility.Hidden;
				}
				if (txtSMS3.Text.Length > 0)
				{
					txtSMS3.Visibility = Visibility.Visible;
				}
				else
				{
					txtSMS3.Visibility = Visibility.Hidden;
				}
				RefreshSMSButtons();
				// APN, password and firewall fields exist only on a ModBChunk; an older chunk
				// fills only server and phone numbers.
				if (modChunk is ModBChunk)
				{
					ModBChunk modBChunk = (ModBChunk) modChunk;
					txtAPN.Text = modChunk.APN;
					txtAPNUser.Text = modChunk.APNUser;
					txtAPNPassword.Text = modBChunk.APNPassword;
					txtFirewallIP.Text = modBChunk.FirewallIP;
					txtFirewallNetMask.Text = modBChunk.FirewallMask;
				}
			}

			if (settings.Chunks.ContainsKey("rem"))
			{
				RemAChunk remAChunk = (RemAChunk) settings.Chunks["rem"];
				if (remAChunk is RemBChunk)
				{
					RemBChunk remBChunk = (RemBChunk)remAChunk;
					txtWifiGateway.Text = remBChunk.Gateway;
				}
				
				// These fields exist on every rem chunk, whereas the gateway is set only for a
				// RemBChunk above.
				txtWifiIP.Text = remAChunk.IPAddress;
				txtWifiNetmask.Text = remAChunk.Netmask;
				txtWifiPort.Text = remAChunk.Port;
				txtWifiSSID.Text = remAChunk.SSID;
				txtWifiPassword.Password = remAChunk.Password;
			}

			if (settings.Chunks.ContainsKey("ton"))
			{
				TonAChunk tonAChunk = (TonAChunk) settings.Chunks["ton"];
				// A method not listed leaves the detection combo unchanged.
				switch (tonAChunk.Method)
				{
					case ToneDetectionMethod.Iso1996Bs4142:
						cmbDetectionType.SelectedIndex = 0;
						break;
					case ToneDetectionMethod.Improved:
						cmbDetectionType.SelectedIndex = 1;
						break;
				}

				// The thresholds are loaded whatever the method is, so the boxes show the stored
				// values even for index 0.
				numToneT1.Value = tonAChunk.ToneDetectionThreshold1;
				numToneT2.Value = tonAChunk.ToneDetectionThreshold2;
				numToneT3.Value = tonAChunk.ToneDetectionThreshold3;
				numToneT4.Value = tonAChunk.ToneDetectionThreshold4;
				numToneT5.Value = tonAChunk.ToneDetectionThreshold5;
			}

			if (settings.Chunks.ContainsKey("als"))
			{
				AlsAChunk alsAChunk = (AlsAChunk) settings.Chunks["als"];
				chkAlarmsMicDC.IsChecked = alsAChunk.PreampDisconnected;
				chkAlarmsMicTilted.IsChecked = alsAChunk.PreampTilted;
				chkAlarmsWSRemoved.IsChecked = alsAChunk.WindshieldRemoved;
				chkAlarmsLowBatt.IsChecked = alsAChunk.LowBatteries;
				chkAlarmsExtPowDC.IsChecked = alsAChunk.ExternalPowerDisconnected;
				chkAlarmsCaseOpened.IsChecked = alsAChunk.CaseOpened;
				chkAlarmsCalFailed.IsChecked = alsAChunk.CalibrationFailed;
				chkAlarmsBadMic.IsChecked = alsAChunk.BadMicrophone;
				chkAlarmSMS.IsChecked = alsAChunk.SMSNotification;
				chkAlarmEmail.IsChecked = alsAChunk.EmailNotification;
				chkAlarmTwitter.IsChecked = alsAChunk.TwitterNotification;
				chkAlarmSoftware.IsChecked = alsAChunk.SoftwareNotification;
			}
	
			// The trigger list is rebuilt from the same stream, so after a file load it shows the
			// file's triggers.
			LoadTriggers(settings);

			//////////////////////////////////////////////////////////////////////////
			// CAPABILITIES
			//////////////////////////////////////////////////////////////////////////
			if (!_hasLns)
			{
				// Without Ln capability the whole Ln tab is removed from the tab control.
				tabSettings.Items.Remove(tabLn);
			}
			if (!_hasLns2)
			{
				grpLnSet2.Visibility = Visibility.Hidden;
			}

			// The timer grid shows when either timer capability is present; the repeat box shows
			// only with the repeat timer capability.
			if (_hasRepeatTimer || _hasSingleTimer)
			{
				gridTimer.Visibility = Visibility.Visible;
				
				if (_hasRepeatTimer)
				{
					chkTimer1.Visibility = Visibility.Visible;
				}
				else
				{
					chkTimer1.Visibility = Visibility.Collapsed;
				}
			}
			else
			{
				gridTimer.Visibility = Visibility.Collapsed;
			}
			
			if (!_hasStorage)
			{
				tabSettings.Items.Remove(tabStorage);
			}
			
			if (_hasTriggers)
			{
				gridTriggers.Visibility = Visibility.Visible;
			}
			else
			{
				gridTriggers.Visibility = Visibility.Collapsed;
			}
			
			if (_hasModem)
			{
				grpCloud.Visibility = Visibility.Visible;
			}
			else
			{
				grpCloud.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Rebuilds the trigger list from chunks. If "et1" exists, every key starting with "et"
		/// whose chunk is in use becomes an editable row; otherwise the keys "at1" to "at5" with at
		/// least one rule become rows whose edit command can never execute. In both layouts,
		/// removal is allowed only while more than one row remains, and each row's Id is its chunk
		/// key, which Save and DeleteItem rely on.
		/// </summary>
		private void LoadTriggers(SettingsStream settings)
		{
			lstTriggers.Items.Clear();
			
			// Check Invictus format
			if (settings.Chunks.ContainsKey("et1"))
			{
				foreach (KeyValuePair<string, object> o in settings.Chunks)
				{
					if (o.Key.StartsWith("et"))
					{
						ETAChunk chunk = (ETAChunk) o.Value;

						if (chunk.IsInUse)
						{
							TriggerListItem item = new TriggerListItem();
							item.Id = o.Key;
							item.Name = chunk.Name;
							item.Enabled = chunk.Enabled;
							
							item.EditCommand = new RelayCommand(EditItem);
							item.RemoveCommand = new RelayCommand(DeleteItem, delegate { return lstTriggers.Items.Count > 1; });

							lstTriggers.Items.Add(item);
						}
					}
				}
			}
			// Check Rion format
			else
			{
				foreach (KeyValuePair<string, object> o in settings.Chunks)
				{
					if (o.Key == "at1" || o.Key == "at2" || o.Key == "at3" || o.Key == "at4" || o.Key == "at5")
					{
						ATAChunk chunk = (ATAChunk)o.Value;

						if (chunk.bTriggerRulesNb > 0)
						{
							TriggerListItem item = new TriggerListItem();
							item.Id = o.Key;
							item.Name = chunk.cName;
							item.Enabled = chunk.Active;

							item.EditCommand = new RelayCommand(EditItem, delegate { return false; });
							item.RemoveCommand = new RelayCommand(DeleteItem, delegate { return lstTriggers.Items.Count > 1; });

							lstTriggers.Items.Add(item);
						}
					}
				}
			}
			lstTriggers.Items.Refresh();
		}

		/// <summary>
		/// Reads every template from _settings and picks the one whose Id equals the row's Id (the
		/// last match wins); if none matches, a new blank template is edited. Dose templates get
		/// the dose editor. On OK, all templates are written back into _settings and the list is
		/// rebuilt; the change reaches the instrument only on save.
		/// </summary>
		private void EditItem(object obj)
		{
			if (obj is TriggerListItem)
			{
				TriggerListItem selected = (TriggerListItem)obj;
				List<TriggerTemplate> templates = new List<TriggerTemplate>();
				TemplateManager.LoadFromSettings(_settings, templates);

				TriggerTemplate t = new TriggerTemplate();
				// Get
				foreach (TriggerTemplate temp in templates)
				{
					if (temp.Id == selected.Id)
					{
						t = temp;
					}
				}

				bool save = false;

				if (t.Type == TemplateType.Dose)
				{
					DoseTriggerTemplateEditor editor = new DoseTriggerTemplateEditor(t);
					bool? r = editor.ShowDialog();
					if (r.HasValue && r.Value)
					{
						save = true;
					}
				}
				else
				{
					TriggerTemplateEditor editor = new TriggerTemplateEditor(t);
					bool? r = editor.ShowDialog();
					if (r.HasValue && r.Value)
					{
						save = true;
					}
				}

				if (save)
				{
					TemplateManager.SaveToSettings(_settings, templates);
					LoadTriggers(_settings);
				}
			}
		}

		private void DeleteItem(object obj)
		{
			// This repeats the remove command's own guard, so the last remaining trigger cannot be
			// deleted.
			if (lstTriggers.Items.Count <= 1) { return; }
			if (obj is TriggerListItem)
			{
				// The third character of the Id is parsed as hex: "et3" gives 3 and "eta" gives
				// 10, so Ids are expected to be two letters plus one hex digit.
				int id = int.Parse(((TriggerListItem)obj).Id.Substring(2, 1), System.Globalization.NumberStyles.AllowHexSpecifier);
				TemplateManager.RemoveTrigger(_settings, id);
				LoadTriggers(_settings);
			}
		}

		private void SaveToInstrument()
		{
			// A null stream means no load succeeded, so the window closes without writing
			// anything.
			if (_settings == null)
			{
				if (ParentWindow != null) { ParentWindow.Close(); }
				return;
			}

			Cursor = Cursors.Wait;

			try
			{
				// Save must run first: it copies the controls into the chunks and flushes, so
				// _settingsData holds the new bytes that are sent and backed up next.
				bool restart = Save();
				
				_instrument.SetSettings("setting", _settingsData.BytesToHex());
				
				_core.CloudBackupSettings(_instrument.SerialNumber, _settingsData);

				if (restart)
				{
					_instrument.Restart();
				}
			}
			catch (Exception ex)
			{
				Logger.Information(ex, LOGGER_CATEGORY_WARNING, "Problem saving data to instrument");
				Debugger.Break();
				MessageBox.Show(Squid.Languages.Language.ErrorSavingSettings, "Noise-Hub", MessageBoxButton.OK, MessageBoxImage.Error);
				if (ParentWindow != null) { ParentWindow.Close(); }
			}
			
			Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// Copies the controls into each chunk present in _settings, reassigns the chunk to its key
		/// and flushes at the end. Controls whose chunk is absent have no effect on what is saved.
		/// </summary>
		private bool Save()
		{
			bool restart = false;

			if (_settings.Chunks.ContainsKey("rec"))
			{
				RecAChunk recaChunk = (RecAChunk) _settings.Chunks["rec"];
				GetSelectedTimeHistRate(recaChunk);
				_settings.Chunks["rec"] = recaChunk;
			}

			if (_settings.Chunks.ContainsKey("cal"))
			{
				var calA = (CalAChunk)_settings.Chunks["cal"];
				if (numCalLevel.Value != null)
				{
					// An empty level box leaves the stored expected level as it was.
					calA.expectedCalLevel = (float)numCalLevel.Value;
				}
				_settings.Chunks["cal"] = calA;
			}

			if (_settings.Chunks.ContainsKey("usr"))
			{
				UsrAChunk usrAChunk = (UsrAChunk)_settings.Chunks["usr"];

				if (usrAChunk is UsrBChunk)
				{
					var entry = (UsrBChunk)usrAChunk;
				
					if (cmbAudioQuality.SelectedIndex == 0)
					{
						entry.AudioQuality = AudioQuality.Compressed;
					}
					else if (cmbAudioQuality.SelectedIndex == 1)
					{
						entry.AudioQuality = AudioQuality.Standard;
					}
					else if (cmbAudioQuality.SelectedIndex == 2)
					{
						entry.AudioQuality = AudioQuality.Studio;
					}
				}
			
				if (usrAChunk is UsrCChunk)
				{
					((UsrCChunk)usrAChunk).maxAudioLength = 0;
				}

				if (usrAChunk is UsrDChunk)
				{
					UsrDChunk aq = (UsrDChunk)usrAChunk;
					
					if (cmbPreTrigger.SelectedIndex == 0)
					{
						aq.preTriggerBufferSize = 0;
					}
					else
					{
						if (cmbPreTrigger.SelectedIndex == 1)
						{
							// Minutes are converted to seconds (3 becomes 180), and the seconds
							// mode uses the number as is; the uint cast drops fractions. The cap
							// below then limits both: 20 minutes gives 1200, which is cut to 900.
							aq.preTriggerBufferSize = (uint)((double)numPreTrigger.Value*60);
						}
						else
						{
							aq.preTriggerBufferSize = (uint)(double)numPreTrigger.Value;
						}

						if (aq.preTriggerBufferSize > (15*60)) // Limit to 15 mins as in embedded software
						{
							aq.preTriggerBufferSize = 15*60;
						}
					}
				}
				_settings.Chunks["usr"] = usrAChunk;
			}

			// Clk a
			if (_settings.Chunks.ContainsKey("clk"))
			{
				ClkAChunk aq = (ClkAChunk)_settings.Chunks["clk"];
				aq.CurrentTime = new DateTime(1970, 01, 01);
				_settings.Chunks["clk"] = aq;
			}

			// Sys A
			if (_settings.Chunks.ContainsKey("sys"))
			{
				SysAChunk sysAChunk = (SysAChunk)_settings.Chunks["sys"];
				sysAChunk.description = txtCustomerDetails.Text;
				_settings.Chunks["sys"] = sysAChunk;
			}

			if (_settings.Chunks.ContainsKey("ln "))
			{
				LnAChunk lnchunk = (LnAChunk)_settings.Chunks["ln "];
				// Enum.Parse works because the combos hold Enum.GetNames strings; a null selection
				// throws here, and SaveToInstrument catches and reports it.
				lnchunk.eDataType = (LNDataType)Enum.Parse(typeof(LNDataType), cmbLnDataType.SelectedItem.ToString());
				lnchunk.eDataTypeTime = (TimeWeighting)Enum.Parse(typeof(TimeWeighting), cmbLnTimeWeighting.SelectedItem.ToString());
				lnchunk.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), cmbLnFreqWeighting.SelectedItem.ToString());
				
				if (cmbLnDataRate.SelectedIndex == 0)
				{
					lnchunk.StorageInterval = 1000f;
				}
				else if (cmbLnDataRate.SelectedIndex == 1)
				{
					lnchunk.StorageInterval = 500f;
				}
				else if (cmbLnDataRate.SelectedIndex == 2)
				{
					lnchunk.StorageInterval = 250f;
				}
				else if (cmbLnDataRate.SelectedIndex == 3)
				{
					lnchunk.StorageInterval = 125f;
				}
				else if (cmbLnDataRate.SelectedIndex == 4)
				{
					lnchunk.StorageInterval = 62.5f;
				}
				else
				{
					lnchunk.StorageInterval = 1000f;
				}

				// Every slot is zeroed first, so deleted rows leave no stale values; rows are then
				// copied from slot 0, and rows beyond the chunk's capacity raise one of the caught
				// exceptions and are dropped.
				for (int i = 0; i < lnchunk.CustomLnCount; i++)
				{
					lnchunk[i] = 0f;
				}

				for (int i = 0; i < _customLnList1.Count; i++)
				{
					try
					{
						lnchunk[i] = _customLnList1[i].Value;
					}
					catch (ArgumentOutOfRangeException)
					{}
					catch (InvalidOperationException)
					{}
				}
			}

			if (_settings.Chunks.ContainsKey("ln2"))
			{
				LnAChunk ln2chunk = (LnAChunk)_settings.Chunks["ln2"];
				ln2chunk.eDataType = (LNDataType)Enum.Parse(typeof(LNDataType), cmbLn2DataType.SelectedItem.ToString());
				ln2chunk.eDataTypeTime = (TimeWeighting)Enum.Parse(typeof(TimeWeighting), cmbLn2TimeWeighting.SelectedItem.ToString());
				ln2chunk.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), cmbLn2FreqWeighting.SelectedItem.ToString());
				
				
				if (cmbLn2DataRate.SelectedIndex == 0)
				{
					ln2chunk.StorageInterval = 1000f;
				}
				else if (cmbLn2DataRate.SelectedIndex == 1)
				{
					ln2chunk.StorageInterval = 500f;
				}
				else if (cmbLn2DataRate.SelectedIndex == 2)
				{
					ln2chunk.StorageInterval = 250f;
				}
				else if (cmbLn2DataRate.SelectedIndex == 3)
				{
					ln2chunk.StorageInterval = 125f;
				}
				else if (cmbLn2DataRate.SelectedIndex == 4)
				{
					ln2chunk.StorageInterval = 62.5f;
				}
				else
				{
					ln2chunk.StorageInterval = 1000f;
				}
				for (int i = 0; i < ln2chunk.CustomLnCount; i++)
				{
					ln2chunk[i] = 0f;
				}

				for (int i = 0; i < _customLnList2.Count; i++)
				{
					try
					{
						ln2chunk[i] = _customLnList2[i].Value;
					}
					catch (ArgumentOutOfRangeException)
					{}
					catch (InvalidOperationException)
					{ }
				}

				grdCustmLn2.ItemsSource = _customLnList2;
			}


		
			if (_settings.Chunks.ContainsKey("tmr"))
			{
				TmrAChunk timerChunk = (TmrAChunk)_settings.Chunks["tmr"];

				if (timerChunk is TmrBChunk)
				{
					// The mode comes from the first checked box in the order off, repeat,
					// calendar; if none is checked, the stored mode stays unchanged.
					if (chkTimerOff.IsChecked == true)
					{
						((TmrBChunk)timerChunk).Mode = TimerMode.Off;
					}
					else if (chkTimer1.IsChecked == true)
					{
						((TmrBChunk)timerChunk).Mode = TimerMode.Repeat;
					}
					else if (chkTimer2.IsChecked == true)
					{
						((TmrBChunk)timerChunk).Mode = TimerMode.Calendar;
					}
				}
				else
				{
					// For a chunk without a mode, timers are on only when the repeat box is
					// checked.
					timerChunk.UseTimers = chkTimer1.IsChecked == true;
				}

				if (timerChunk is TmrCChunk)
				{
					// Always stores a user-defined length in seconds: 2 hours gives 2 * 60 * 60 =
					// 7200 and 90 minutes gives 5400, so a preset interval shown by Load becomes
					// user-defined after a save.
					timerChunk.Interval = TimerInterval.userDefined;
					if (cmbTimerCustom.SelectedIndex == 0)
					{ ((TmrCChunk)timerChunk).UserTimerLength = ((int)(double)numTimerCustom.Value) * 60 * 60; } // Hours
					else { ((TmrCChunk)timerChunk).UserTimerLength = ((int)(double)numTimerCustom.Value) * 60; } // Minutes
				}
				
				_settings.Chunks["tmr"] = timerChunk;
			}

			if (_settings.Chunks.ContainsKey("apc"))
			{
				ApcAChunk apcChunk = (ApcAChunk) _settings.Chunks["apc"];

				TimeSpan[] calibrationTimes = apcChunk.CalibrationTime;
				// Each time is preset to one day, so a blank or unparsable box keeps that value;
				// "01:30" parses to 1.5 hours, while a bare number such as "2" parses as days and
				// is then hidden by Load.
				calibrationTimes[0] = TimeSpan.FromDays(1); // 24h default
				calibrationTimes[1] = TimeSpan.FromDays(1);
				calibrationTimes[2] = TimeSpan.FromDays(1);
				calibrationTimes[3] = TimeSpan.FromDays(1);
				try
				{
					calibrationTimes[0] = TimeSpan.Parse(txtCal1.Text);
				}
				catch (FormatException)
				{}
				catch (OverflowException)
				{}

				try
				{
					calibrationTimes[1] = TimeSpan.Parse(txtCal2.Text);
				}
				catch (FormatException)
				{}
				catch (OverflowException)
				{}

				try
				{
					calibrationTimes[2] = TimeSpan.Parse(txtCal3.Text);
				}
				catch (FormatException)
				{}
				catch (OverflowException)
				{}

				try
				{
					calibrationTimes[3] = TimeSpan.Parse(txtCal4.Text);
				}
				catch (FormatException)
				{}
				catch (OverflowException)
				{}

				apcChunk.CalibrationTime = calibrationTimes;
				_settings.Chunks["apc"] = apcChunk;
			}

			if (_settings.Chunks.ContainsKey("et1"))
			{
				// Only the enabled state is written back, and the layout test matches
				// LoadTriggers; rows whose Id is not a key in _settings, such as triggers listed
				// from a file, are skipped.
				foreach (TriggerListItem t in (lstTriggers.Items))
				{
					if (_settings.Chunks.ContainsKey(t.Id))
					{
						((ETAChunk)_settings.Chunks[t.Id]).Enabled = t.Enabled;
					}
				}
			}
			else
			{
				foreach (TriggerListItem t in (lstTriggers.Items))
				{
					if (_settings.Chunks.ContainsKey(t.Id))
					{
						((ATAChunk)_settings.Chunks[t.Id]).Active = t.Enabled;						
					}
				}
			}

			if (_settings.Chunks.ContainsKey("io"))
			{
				IOEChunk ioeChunk = (IOEChunk)_settings.Chunks["io"];
				// A null selection in either port combo throws here, and SaveToInstrument catches
				// it.
				ioeChunk.sComs0 = ((EnumHelper.ComPortValue)cmbComA.SelectedItem).Value;
				ioeChunk.sComs4 = ((EnumHelper.ComPortValue)cmbComB.SelectedItem).Value;
				_settings.Chunks["io"] = ioeChunk;
			}

			if (_settings.Chunks.ContainsKey("mod"))
			{
				ModAChunk modChunk = (ModAChunk)_settings.Chunks["mod"];
				modChunk.ServerName = txtDynamicServer.Text;
				modChunk.PhoneNumber0 = txtSMS.Text;
				modChunk.PhoneNumber1 = txtSMS2.Text;
				modChunk.PhoneNumber2 = txtSMS3.Text;

				if (modChunk is ModBChunk)
				{
					modChunk.APN = txtAPN.Text;
					modChunk.APNUser = txtAPNUser.Text;
					((ModBChunk)modChunk).APNPassword = txtAPNPassword.Text;
					((ModBChunk)modChunk).FirewallIP = txtFirewallIP.Text;
					((ModBChunk)modChunk).FirewallMask = txtFirewallNetMask.Text;
				}

				_settings.Chunks["mod"] = modChunk;
			}
			
			if (_settings.Chunks.ContainsKey("rem"))
			{
				RemAChunk remAChunk = (RemAChunk)_settings.Chunks["rem"];
				
				remAChunk.IPAddress = txtWifiIP.Text;
				remAChunk.Netmask = txtWifiNetmask.Text;
				remAChunk.Port = txtWifiPort.Text;
				remAChunk.SSID = txtWifiSSID.Text;
				remAChunk.Password = txtWifiPassword.Password;
				
				if (remAChunk is RemBChunk)
				{
					((RemBChunk)remAChunk).Gateway = txtWifiGateway.Text;
				}

				_settings.Chunks["rem"] = remAChunk;
			}

			if (_settings.Chunks.ContainsKey("ton"))
			{
				TonAChunk tonAChunk = (TonAChunk)_settings.Chunks["ton"];

				// Index 0 writes fixed thresholds and ignores the boxes; index 1 takes the boxes,
				// truncated by the ushort cast (12.7 becomes 12); no selection leaves the chunk's
				// method and thresholds unchanged.
				switch (cmbDetectionType.SelectedIndex)
				{
					case 0:
						tonAChunk.Method = ToneDetectionMethod.Iso1996Bs4142;
						tonAChunk.ToneDetectionThreshold1 = 18;
						tonAChunk.ToneDetectionThreshold2 = 15;
						tonAChunk.ToneDetectionThreshold3 = 8;
						tonAChunk.ToneDetectionThreshold4 = 5;
						tonAChunk.ToneDetectionThreshold5 = 5;
						break;
					case 1:
						tonAChunk.Method = ToneDetectionMethod.Improved;
						tonAChunk.ToneDetectionThreshold1 = (ushort)(double)numToneT1.Value;
						tonAChunk.ToneDetectionThreshold2 = (ushort)(double)numToneT2.Value;
						tonAChunk.ToneDetectionThreshold3 = (ushort)(double)numToneT3.Value;
						tonAChunk.ToneDetectionThreshold4 = (ushort)(double)numToneT4.Value;
						tonAChunk.ToneDetectionThreshold5 = (ushort)(double)numToneT5.Value;
						break;
					default:
						break;
				}

				_settings.Chunks["ton"] = tonAChunk;
			}

			if (_settings.Chunks.ContainsKey("als"))
			{
				AlsAChunk alsAChunk = (AlsAChunk)_settings.Chunks["als"];
				// The (bool) cast of each nullable IsChecked assumes two-state check boxes.
				alsAChunk.PreampDisconnected = (bool)chkAlarmsMicDC.IsChecked;
				alsAChunk.PreampTilted = (bool)chkAlarmsMicTilted.IsChecked;
				alsAChunk.WindshieldRemoved = (bool)chkAlarmsWSRemoved.IsChecked;
				alsAChunk.LowBatteries = (bool)chkAlarmsLowBatt.IsChecked;
				alsAChunk.ExternalPowerDisconnected = (bool)chkAlarmsExtPowDC.IsChecked;
				alsAChunk.CaseOpened = (bool)chkAlarmsCaseOpened.IsChecked;
				alsAChunk.CalibrationFailed = (bool)chkAlarmsCalFailed.IsChecked;
				alsAChunk.BadMicrophone = false;
				alsAChunk.SMSNotification = (bool)chkAlarmSMS.IsChecked;
				alsAChunk.EmailNotification = (bool)chkAlarmEmail.IsChecked;
				alsAChunk.TwitterNotification = (bool)chkAlarmTwitter.IsChecked;
				alsAChunk.SoftwareNotification = (bool)chkAlarmSoftware.IsChecked;
				_settings.Chunks["als"] = alsAChunk;
			}

			// SaveToInstrument sends _settingsData right after this returns, so the chunk edits
			// must be flushed here.
			_settings.Flush();

			return restart;
		}

		/// <summary>
		/// The inverse of Load's "rec" mapping; an index outside 0 to 6 falls back to 1000 (1 s).
		/// </summary>
		private void GetSelectedTimeHistRate(RecAChunk reca)
		{
			if (cmbTimeHistRate.SelectedIndex == 0)
			{
				reca.StorageInterval = 2000f;
			}
			else if (cmbTimeHistRate.SelectedIndex == 1)
			{
				reca.StorageInterval = 1000f;
			}
			else if (cmbTimeHistRate.SelectedIndex == 2)
			{
				reca.StorageInterval = 500f;
			}
			else if (cmbTimeHistRate.SelectedIndex == 3)
			{
				reca.StorageInterval = 250f;
			}
			else if (cmbTimeHistRate.SelectedIndex == 4)
			{
				reca.StorageInterval = 125f;
			}
			else if (cmbTimeHistRate.SelectedIndex == 5)
			{
				reca.StorageInterval = 62.5f;
			}
			else if (cmbTimeHistRate.SelectedIndex == 6)
			{
				reca.StorageInterval = 10f;
			}
			else
			{
				reca.StorageInterval = 1000f;
			}
		}
		#endregion
		#region Tabs
		//////////////////////////////////////////////////////////////////////////
		// INFO
		//////////////////////////////////////////////////////////////////////////

		private void btnSetClock_Click(object sender, RoutedEventArgs e)
		{
			// SetClock returns the instrument's time after setting it, so the new offset is close
			// to zero and Update hides the set-clock button.
			DateTime set = _instrument.SetClock(DateTime.Now);
			_timeOffset = set.Subtract(DateTime.Now);
			Update();
		}

		private void GetClock()
		{
			// A CommunicationException keeps the previous offset, which starts at zero, so the PC
			// time is shown.
			try
			{
				DateTime time = _instrument.GetClock();
				_timeOffset = time.Subtract(DateTime.Now);
			}
			catch (CommunicationException)
			{ }
		}

		private void btnUpdate_Click(object sender, RoutedEventArgs e)
		{
			// The window closes before the firmware update is started.
			ParentWindow.Close();
			_instrument.InvokeFirmwareUpdate();
		}

		/// <summary>
		/// Shared by the timer boxes: the duration controls follow the repeat box, the calendar
		/// button follows the calendar box, and the trigger list is locked while calendar mode is
		/// checked.
		/// </summary>
		private void chkTimer_Checked(object sender, RoutedEventArgs e)
		{
			lblTimerCustom.IsEnabled = (bool)chkTimer1.IsChecked;
			numTimerCustom.IsEnabled = (bool)chkTimer1.IsChecked;
			cmbTimerCustom.IsEnabled = (bool)chkTimer1.IsChecked;
			btnCalendar.IsEnabled = (bool)chkTimer2.IsChecked;
			lstTriggers.IsEnabled = !(bool)chkTimer2.IsChecked;
		}

	    #endregion
		#region Update
		/// <summary>
		/// Refreshes status from the instrument. While recording, stop is enabled; if the
		/// measurement is also paused, start is enabled again and the status reads paused. The time
		/// shown is PC time plus the stored offset, and the set-clock button appears once they
		/// differ by 2 s or more: an offset of -1.5 s hides it, +3 s shows it.
		/// </summary>
		public override void Update()
		{
			try
			{
				if (_instrument.IsRecordingData)
				{
					btnStart.IsEnabled = false;
					btnStop.IsEnabled = true;
					lblMeasurementStatus.Content = Goldfish.Languages.Language.Running;

					if (_instrument.IsMeasurementPaused)
					{
						btnStart.IsEnabled = true;
						lblMeasurementStatus.Content = Goldfish.Languages.Language.Paused;
					}
				}
				else
				{
					btnStart.IsEnabled = true;
					btnStop.IsEnabled = false;
					lblMeasurementStatus.Content = Goldfish.Languages.Language.Stopped;
				}
			
				if (_instrument.IsRecordingAudio)
				{
					lblAudioStatus.Content = Goldfish.Languages.Language.Recording;
				}
				else
				{
					lblAudioStatus.Content = Goldfish.Languages.Language.Stopped;
				}
			
				txtTime.Text = DateTime.Now.Add(_timeOffset).ToString();
				if (Math.Abs(_timeOffset.TotalSeconds) >= 2)
				{
					btnSetClock.Visibility = Visibility.Visible;
				}
				else
				{
					btnSetClock.Visibility = Visibility.Collapsed;
				}
			}
			catch (RemotingException)
			{
				// Do nothing...
			}
			catch (SocketException)
			{
				// Do nothing...
			}
			catch (CommunicationException)
			{
				if (ParentWindow != null) { ParentWindow.Close(); }
			}
		}
		#endregion
		#region UI Code
		private void cmbLnDataType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Time weighting applies only to time-weighted (DATA) levels, so it is disabled for equivalent levels.
			cmbLnTimeWeighting.IsEnabled = (cmbLnDataType.SelectedItem.ToString() == LNDataType.DATA.ToString()); 
		}

		private void cmbLn2DataType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Applies the same time-weighting rule to the second Ln set.
			cmbLn2TimeWeighting.IsEnabled = (cmbLn2DataType.SelectedItem.ToString() == LNDataType.DATA.ToString()); 
		}		
		#endregion

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			// Casts the core to the derived core type, so this throws InvalidCastException for any
			// other core.
			SolvoZo.Goldfish.GoldfishCore goldfishCore = (SolvoZo.Goldfish.GoldfishCore)_core;
			SolvoZo.Goldfish.Client.RemoteInstrumentList list = new SolvoZo.Goldfish.Client.RemoteInstrumentList(goldfishCore, new List<SolvoZo.Betta.Data.GoldfishInstrument>(goldfishCore.AllInstrumentsDict.Values));
			list.ShowDialog();
		}

		private void btnAFPLibrary_Click(object sender, RoutedEventArgs e)
		{
			// The library works on _settings directly; LoadTriggers runs right after Show returns
			// so that the list reflects it.
			TriggerTemplateLibrary.Show(_core, _instrument.CurrentNoiseSystem, _instrument, _settings);
			LoadTriggers(_settings);
		}

		/// <summary>
		/// Toggles the second SMS box; hiding it clears the text, so Save writes an empty second
		/// number.
		/// </summary>
		private void btnSms1_Click(object sender, RoutedEventArgs e)
		{
			if (txtSMS2.Visibility == System.Windows.Visibility.Visible)
			{
				txtSMS2.Visibility = System.Windows.Visibility.Hidden;
				txtSMS2.Text = "";
			}
			else
			{
				txtSMS2.Visibility = System.Windows.Visibility.Visible;
			}
			RefreshSMSButtons();
		}

		private void btnSms2_Click(object sender, RoutedEventArgs e)
		{
			if (txtSMS3.Visibility == System.Windows.Visibility.Visible)
			{
				txtSMS3.Visibility = System.Windows.Visibility.Hidden;
				txtSMS3.Text = "";
			}
			else
			{
				txtSMS3.Visibility = System.Windows.Visibility.Visible;
			}
			RefreshSMSButtons();
		}

		/// <summary>
		/// Three states: with one number, the first button shows add and the second is hidden; with
		/// two, the first shows remove and the second shows add; with three, the first is hidden
		/// and the second shows remove.
		/// </summary>
		private void RefreshSMSButtons()
		{
			btnSms1.Visibility = System.Windows.Visibility.Visible;
			btnSms2.Visibility = System.Windows.Visibility.Hidden;
			if (txtSMS2.Visibility == System.Windows.Visibility.Visible)
			{
				btnSms2.Visibility = System.Windows.Visibility.Visible;
				System.Windows.Controls.Image img = new System.Windows.Controls.Image();
				img.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
				btnSms1.Content = img;
			}
			else
			{
				System.Windows.Controls.Image img = new System.Windows.Controls.Image();
				img.Source = new BitmapImage(new Uri(ImageManager.GetPath("add")));
				btnSms1.Content = img;
			}
			if (txtSMS3.Visibility == System.Windows.Visibility.Visible)
			{
				btnSms1.Visibility = System.Windows.Visibility.Hidden;
				System.Windows.Controls.Image img = new System.Windows.Controls.Image();
				img.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
				btnSms2.Content = img;
			}
			else
			{
				System.Windows.Controls.Image img = new System.Windows.Controls.Image();
				img.Source = new BitmapImage(new Uri(ImageManager.GetPath("add")));
				btnSms2.Content = img;
			}
		}

		private void InstrumentSettings_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
		{
		}

		

		/// <summary>
		/// Does nothing unless both calendar chunks exist. The names of in-use triggers are
		/// collected from "et1" to "etc", the key built from i in hex (10 gives "eta", 12 gives
		/// "etc"). On OK, the dialog's results are copied by index and the remaining positions are
		/// set to BLANK, so returning fewer templates clears the rest.
		/// </summary>
		private void btnCalendar_Click(object sender, RoutedEventArgs e)
		{
			if (_settings.Chunks.ContainsKey("cdt") && _settings.Chunks.ContainsKey("ctt"))
			{
				CdtAChunk cdt = (CdtAChunk)_settings.Chunks["cdt"];
				CttAChunk ctt = (CttAChunk)_settings.Chunks["ctt"];

				List<string> triggersEnabled = new List<string>();
				// Find out which ones are enabled
				for (int i = 1; i <= 12; i++)
				{
					if (_settings.Chunks.ContainsKey("et" + i.ToString("x")))
					{
						ETAChunk chunk = (ETAChunk) _settings.Chunks["et" + i.ToString("x")];
						if (chunk.IsInUse)
						{
							triggersEnabled.Add(chunk.Name);
						}
					}
				}

				CalendarTimerSettings dialog = new CalendarTimerSettings(cdt.Templates, ctt.Slots, triggersEnabled.ToArray());
				bool? r = dialog.ShowDialog();

				if (r.HasValue && r.Value)
				{
					CalendarSlot[] slots;
					CalendarTemplate[] templates = dialog.GetTemplates(out slots);

					for (int i = 0; i < cdt.Templates.Length; i++)
					{
						if (i < templates.Length)
						{
							cdt.Templates[i] = templates[i];
						}
						else
						{
							cdt.Templates[i] = CalendarTemplate.BLANK;
						}
					}

					for (int i = 0; i < ctt.Slots.Length; i++)
					{
						if (i < slots.Length)
						{
							ctt.Slots[i] = slots[i];
						}
						else
						{
							ctt.Slots[i] = CalendarSlot.BLANK;
						}
					}

					_settings.Chunks["cdt"] = cdt;
					_settings.Chunks["ctt"] = ctt;
				}
			}
		}

		/// <summary>
		/// Asks for confirmation, starts an acoustic calibration with no correction, blocks the UI
		/// thread for 2 s and then shows a wait message. When the instrument is not connected or
		/// the start fails, the problem is logged and the window closes.
		/// </summary>
		private void btnAcousticCal_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (_instrument.IsConnected)
				{
					if (System.Windows.Forms.MessageBox.Show(Squid.Languages.Language.InvictusAcousticCalStart, "Noise-Hub", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.OK)
					{
						_instrument.StartCalibration(CalibrationType.Acoustic, CalibrationCorrectionType.None);

						System.Threading.Thread.Sleep(2000);

						System.Windows.Forms.MessageBox.Show(Squid.Languages.Language.InvictusAcousticCalWait, "Noise-Hub", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1);
					}
				}
				else
				{
					Logger.Information(LOGGER_CATEGORY_WARNING, "Could not start acoustic calibration");
					Debugger.Break();
					if (ParentWindow != null) { ParentWindow.Close(); }
				}

			}
			catch (CommunicationException ex)
			{
				Logger.Information(ex, LOGGER_CATEGORY_WARNING, "Could not start acoustic calibration");
				Debugger.Break();
				if (ParentWindow != null) { ParentWindow.Close(); }
			}
		}

		private void btnStart_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The status labels change only on the next Update call, not here.
				_instrument.StartMeasurement();
			}
			catch (CommunicationException ex)
			{
				Logger.Information(ex, LOGGER_CATEGORY_WARNING, "Could not start measuring");
				Debugger.Break();
				if (ParentWindow != null) { ParentWindow.Close(); }
			}
		}

		private void btnStop_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				_instrument.StopMeasurement();
			}
			catch (CommunicationException ex)
			{
				Logger.Information(ex, LOGGER_CATEGORY_WARNING, "Could not stop measuring");
				Debugger.Break();
				if (ParentWindow != null) { ParentWindow.Close(); }
			}
		}

		private void Button_Click_2(object sender, RoutedEventArgs e)
		{
			// Opens the backup menu anchored above its button.
			btnBackup.ContextMenu.PlacementTarget = this.btnBackup;
			btnBackup.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
			btnBackup.ContextMenu.IsOpen = true;
		}

		/// <summary>
		/// Writes _settingsData as last loaded, saved or restored; control edits that were never
		/// saved are not in it.
		/// </summary>
		private void mnuBackup_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.DefaultExt = "*.dat";
			dlg.Filter = Type + " Settings files|*.dat";
			dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				System.IO.File.WriteAllBytes(dlg.FileName, _settingsData);
			}
		}

		/// <summary>
		/// Merges chunks chosen from a file into _settings, sends the bytes, then reloads from the
		/// instrument so the controls show what was written; any exception closes the window.
		/// </summary>
		private void mnuRestore_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.DefaultExt = "*.dat";
			dlg.Filter = Type + " Settings files|*.dat";
			dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				Cursor = Cursors.Wait;

				try
				{
					bool restart;
					using (var s = new SettingsStream(dlg.FileName, FileAccess.Read))
					{
						restart = RestoreAndSave(s);
					}

					_instrument.SetSettings("setting", _settingsData.BytesToHex());

					if (restart)
					{
						_instrument.Restart();
					}
					else
					{
						LoadFromInstrument();
					}
				}
				catch (Exception)
				{
					if (ParentWindow != null) { ParentWindow.Close(); }
				}

				Cursor = Cursors.Arrow;
			}
		}

		/// <summary>
		/// When the serial numbers match, the message names the backup date (backupTime, or else
		/// the "clk" chunk's time) and every item starts checked; for another instrument, the
		/// message names the source serial and nothing is pre-checked. Items are offered only when
		/// ChunkExists passes for their chunks, and checked items copy whole chunks or selected
		/// fields into _settings, which is flushed even if the dialog is cancelled.
		/// </summary>
		private bool RestoreAndSave(SettingsStream source, DateTime? backupTime = null)
		{
			var destination = _settings;
			bool restart = false;

			// Define dialog box message
			string message = Squid.Languages.Language.ChooseSettingsInclude;
			bool isChecked = false;

			// Check if serial numbers match
			if (source.Instrument.serial == destination.Instrument.serial)
			{
				DateTime time;
			
				// Get time from chunk
				if (backupTime != null)
				{
					time = backupTime.Value;
				}
				else
				{
					// Without backupTime, a source lacking a "clk" chunk throws
					// KeyNotFoundException, which the calling handler catches by closing the
					// window.
					ClkAChunk c = (ClkAChunk) source.Chunks["clk"];
					time = c.CurrentTime;
				}

				message += "\n" + String.Format(Squid.Languages.Language.RestoreFromBackup, time.ToShortDateString());
				isChecked = true;
			}
			else
			{
				message += "\n" + String.Format(Squid.Languages.Language.TransferFromInstrument, source.Instrument.serial);
			}

			TreeDialog dialog = new TreeDialog(message, "Noise-Hub");

			// Sound
			if (ChunkExists(source, destination, "usr", typeof(UsrEChunk)))
			{
				RadTreeViewItem category = dialog.AddItem(Goldfish.Languages.Language.Audio);
				dialog.AddItem(category, Goldfish.Languages.Language.AudioSettings);
				// Audio triggers are offered only when both "tgr" and "et1" have the required
				// types on both sides.
				if (ChunkExists(source, destination, "tgr", typeof(TgRBChunk)) && ChunkExists(source, destination, "et1", typeof(ETBChunk)))
				{
					dialog.AddItem(category, Goldfish.Languages.Language.AudioTriggers);
				}
			}

			// Communications
			if (ChunkExists(source, destination, "io", typeof(IOEChunk)))
			{
				RadTreeViewItem category = dialog.AddItem(Goldfish.Languages.Language.Communications);
				dialog.AddItem(category, Goldfish.Languages.Language.SerialPortModes);

				// Get chunks
				IOEChunk sourceChunk = (IOEChunk) source.Chunks["io"];
				IOEChunk destinationChunk = (IOEChunk) destination.Chunks["io"];

				// Modem entries are offered only when both source and destination use a cellular
				// modem module on sComs1.
				if (ChunkExists(source, destination, "mod", typeof(ModBChunk)))
				{
					if (sourceChunk.sComs1 == SerialModule.CirrusCellularModem || sourceChunk.sComs1 == SerialModule.CirrusCellularModemEu)
					{
						if (destinationChunk.sComs1 == SerialModule.CirrusCellularModem || destinationChunk.sComs1 == SerialModule.CirrusCellularModemEu)
						{
							RadTreeViewItem modem = dialog.AddItem(category, Squid.Languages.Language.ModemSettings);
							dialog.AddItem(modem, Goldfish.Languages.Language.SMSAlertNumbers);
							dialog.AddItem(modem, Squid.Languages.Language.APNSettings);
						}
					}
				}

				// WiFi entries likewise require the WiFi module on sComs1 in both streams.
				if (ChunkExists(source, destination, "rem", typeof(RemBChunk)))
				{
					if (sourceChunk.sComs1 == SerialModule.Wifi && destinationChunk.sComs1 == SerialModule.Wifi)
					{
						RadTreeViewItem wifi = dialog.AddItem(category, Squid.Languages.Language.WifiSettings);
						dialog.AddItem(wifi, Squid.Languages.Language.SSIDAndPassword);
						dialog.AddItem(wifi, Squid.Languages.Language.IPAddress);
					}
				}
			}

			// The shared parent node is created by whichever of the next three sections applies
			// first, so it appears at most once.
			RadTreeViewItem measurement = null;

			// Calendar/rep timer
			if (ChunkExists(source, destination, "rec", typeof(RecBChunk)) && ChunkExists(source, destination, "tmr", typeof(TmrCChunk)))
			{
				if (measurement == null)
				{
					measurement = dialog.AddItem(Squid.Languages.Language.MeasurementAndStorage);
				}
				dialog.AddItem(measurement, Goldfish.Languages.Language.StorageSettings);

				if (ChunkExists(source, destination, "ctt", typeof(CttAChunk)) && ChunkExists(source, destination, "cdt", typeof(CdtAChunk)))
				{
					dialog.AddItem(measurement, Squid.Languages.Language.CalendarSettings);
				}
			}

			// Tone
			if (ChunkExists(source, destination, "ton", typeof(TonAChunk)))
			{
				if (measurement == null)
				{
					measurement = dialog.AddItem(Squid.Languages.Language.MeasurementAndStorage);
				}
				dialog.AddItem(measurement, Goldfish.Languages.Language.ToneDetection);
			}

			// Ln
			if (ChunkExists(source, destination, "ln ", typeof(LnAChunk)) && ChunkExists(source, destination, "ln2", typeof(LnAChunk)) && ChunkExists(source, destination, "ln3", typeof(LnAChunk)))
			{
				if (measurement == null)
				{
					measurement = dialog.AddItem(Squid.Languages.Language.MeasurementAndStorage);
				}
				// Offered only when all three Ln chunks exist with the right type on both sides,
				// because this entry copies all three.
				dialog.AddItem(measurement, Goldfish.Languages.Language.LnSettings);
			}

			// Automatic calibration
			if (ChunkExists(source, destination, "apc", typeof(ApcAChunk)))
			{
				dialog.AddItem(Squid.Languages.Language.AutomaticCalibration);
			}

			// Notifications
			if (ChunkExists(source, destination, "als", typeof(AlsAChunk)))
			{
				dialog.AddItem(Squid.Languages.Language.Notifications);
			}

			if (isChecked) { dialog.CheckAll(); }

			bool? r = dialog.ShowDialog();

			if (r.HasValue && r.Value)
			{
				// Each checked title is compared with the same localized strings used to build the
				// tree, so the wording must stay identical in both places.
				foreach (string title in dialog.CheckedItems)
				{
					if (title == Goldfish.Languages.Language.AudioSettings)
					{
						destination.Chunks["usr"] = source.Chunks["usr"];
					}
					else if (title == Goldfish.Languages.Language.AudioTriggers)
					{
						destination.Chunks["tgr"] = source.Chunks["tgr"];
						// Copies the twelve keys "et1" to "etc" from the source.
						for (int i = 1; i <= 12; i++)
						{
							destination.Chunks["et" + i.ToString("x")] = source.Chunks["et" + i.ToString("x")];
						}
					}
					else if (title == Goldfish.Languages.Language.SerialPortModes)
					{
						IOEChunk sourceChunk = (IOEChunk)source.Chunks["io"];
						IOEChunk destinationChunk = (IOEChunk)destination.Chunks["io"];

						// Only ports A and B are copied; sComs1 keeps the destination's own
						// connection module.
						destinationChunk.sComs0 = sourceChunk.sComs0;
						destinationChunk.sComs4 = sourceChunk.sComs4;

						destination.Chunks["io"] = destinationChunk;
					}
					else if (title == Goldfish.Languages.Language.SMSAlertNumbers)
					{
						ModBChunk sourceChunk = (ModBChunk)source.Chunks["mod"];
						ModBChunk destinationChunk = (ModBChunk)destination.Chunks["mod"];

						destinationChunk.ServerName = sourceChunk.ServerName;
						destinationChunk.PhoneNumber0 = sourceChunk.PhoneNumber0;
						destinationChunk.PhoneNumber1 = sourceChunk.PhoneNumber1;
						destinationChunk.PhoneNumber2 = sourceChunk.PhoneNumber2;

						destination.Chunks["mod"] = destinationChunk;
					}
					else if (title == Squid.Languages.Language.APNSettings)
					{
						ModBChunk sourceChunk = (ModBChunk)source.Chunks["mod"];
						ModBChunk destinationChunk = (ModBChunk)destination.Chunks["mod"];

						destinationChunk.APN = sourceChunk.APN;
						destinationChunk.APNUser = sourceChunk.APNUser;
						destinationChunk.APNPassword = sourceChunk.APNPassword;
						destinationChunk.FirewallIP = sourceChunk.FirewallIP;
						destinationChunk.FirewallMask = sourceChunk.FirewallMask;

						destination.Chunks["mod"] = destinationChunk;
					}
					else if (title == Squid.Languages.Language.SSIDAndPassword)
					{
						RemBChunk sourceChunk = (RemBChunk)source.Chunks["rem"];
						RemBChunk destinationChunk = (RemBChunk)destination.Chunks["rem"];

						destinationChunk.SSID = sourceChunk.SSID;
						destinationChunk.Password = sourceChunk.Password;

						destination.Chunks["rem"] = destinationChunk;
					}
					else if (title == Squid.Languages.Language.IPAddress)
					{
						RemBChunk sourceChunk = (RemBChunk)source.Chunks["rem"];
						RemBChunk destinationChunk = (RemBChunk)destination.Chunks["rem"];

						destinationChunk.IPAddress = sourceChunk.IPAddress;
						destinationChunk.Port = sourceChunk.Port;
						destinationChunk.Netmask = sourceChunk.Netmask;
						destinationChunk.Gateway = sourceChunk.Gateway;

						destination.Chunks["rem"] = destinationChunk;
					}
					else if (title == Goldfish.Languages.Language.StorageSettings)
					{
						destination.Chunks["tmr"] = source.Chunks["tmr"];
						destination.Chunks["rec"] = source.Chunks["rec"];
					}
					else if (title == Squid.Languages.Language.CalendarSettings)
					{
						destination.Chunks["ctt"] = source.Chunks["ctt"];
						destination.Chunks["cdt"] = source.Chunks["cdt"];
					}
					else if (title == Goldfish.Languages.Language.ToneDetection)
					{
						destination.Chunks["ton"] = source.Chunks["ton"];
					}
					else if (title == Goldfish.Languages.Language.LnSettings)
					{
						destination.Chunks["ln "] = source.Chunks["ln "];
						destination.Chunks["ln2"] = source.Chunks["ln2"];
						destination.Chunks["ln3"] = source.Chunks["ln3"];
					}
					else if (title == Squid.Languages.Language.AutomaticCalibration)
					{
						destination.Chunks["apc"] = source.Chunks["apc"];
					}
					else if (title == Squid.Languages.Language.Notifications)
					{
						destination.Chunks["als"] = source.Chunks["als"];
					}
				}
			}

			// Flushes into _settingsData, which the caller sends straight after.
			destination.Flush();

			return restart;
		}

		/// <summary>
		/// True only when both streams hold the key and both values are instances of the type,
		/// subclasses included; a ModBChunk passes a ModBChunk check, but a plain ModAChunk fails
		/// it.
		/// </summary>
		private bool ChunkExists(SettingsStream source, SettingsStream destination, string name, Type type)
		{
			return (source.Chunks.ContainsKey(name) && destination.Chunks.ContainsKey(name) &&
			        type.IsInstanceOfType(source.Chunks[name]) && type.IsInstanceOfType(destination.Chunks[name]));
		}

		private void btnAddTemplate_Click(object sender, RoutedEventArgs e)
		{
			TemplatePicker a = TemplatePicker.Show((System.Windows.Controls.Button) sender, _core, _instrument.CurrentNoiseSystem, _instrument, _settings);
			
			// The picker can return null; otherwise the list is rebuilt once it closes.
			if (a != null)
			{
				a.Closed += delegate
				{
					LoadTriggers(_settings);
				};
			}
		}

		private void cmbPreTrigger_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			// Both limits equal 15 minutes (15 minutes or 900 seconds), matching the 900-second
			// cap in Save; off disables the number box.
			numPreTrigger.IsEnabled = (cmbPreTrigger.SelectedIndex != 0);

			if (cmbPreTrigger.SelectedIndex == 1)
			{
				numPreTrigger.Maximum = 15;
			}
			else if (cmbPreTrigger.SelectedIndex == 2)
			{
				numPreTrigger.Maximum = 900;
			}
		}

		/// <summary>
		/// Same flow as the file restore, but the dialog's backup time goes into the restore
		/// message and the downloaded file is deleted afterwards; deletion errors are ignored, and
		/// a failed restore skips the deletion.
		/// </summary>
		private void mnuRestoreCloud_Click(object sender, RoutedEventArgs e)
		{
			CloudRestoreDialog dlg = new CloudRestoreDialog(_core, _instrument.SerialNumber);
			bool? t = dlg.ShowDialog();
			if (t != null && t.Value == true)
			{
				Cursor = Cursors.Wait;
				try
				{
					bool restart;
					using (var s = new SettingsStream(dlg.GetFile(), FileAccess.Read))
					{
						restart = RestoreAndSave(s, dlg.GetTime());
					}

					_instrument.SetSettings("setting", _settingsData.BytesToHex());

					if (restart)
					{
						_instrument.Restart();
					}
					else
					{
						LoadFromInstrument();
					}

					try
					{
						File.Delete(dlg.GetFile());
					}
					catch (Exception)
					{ }
				}
				catch (Exception)
				{
					if (ParentWindow != null) { ParentWindow.Close(); }
				}
				Cursor = Cursors.Arrow;
			}
		}

		private void grdCustmLn1_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e)
		{
			// A new row starts at value 0 and reads "Ln8".
			e.NewObject = new CustomLn(1, 0f);
		}

		private void grdCustmLn1_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
		{
			// The check runs on a worker and then through Dispatcher.Invoke, so it executes after
			// this edit handler has returned.
			BackgroundWorker bgWorker = new BackgroundWorker();
			bgWorker.DoWork += new DoWorkEventHandler(bw_DoWork5);
			bgWorker.RunWorkerAsync();
		}

		private void grdCustmLn2_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e)
		{
			BackgroundWorker bgWorker = new BackgroundWorker();
			bgWorker.DoWork += new DoWorkEventHandler(bw_DoWork25);
			bgWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Removes rows whose value is one of 1, 5, 10, 50, 90, 95 or 99, and any row whose value
		/// appears again further down, so the last duplicate survives. For [20, 5, 20, 30], index 0
		/// (duplicate) and index 1 (listed value) are removed, leaving [20, 30]. At seven or more
		/// rows, inserting is switched off.
		/// </summary>
		private void bw_DoWork5(object sender, DoWorkEventArgs e)
		{
			// artificial delay
			System.Threading.Thread.Sleep(10);

			Dispatcher.Invoke(new MethodInvoker(() =>
			{

				List<int> toremove = new List<int>();
				for (int i = 0; i < grdCustmLn1.Items.Count; i++)
				{
					bool added = false;
					var pos1 = ((CustomLn)grdCustmLn1.Items[i]).Value;

					// check against invalid values
					if (pos1 == 1f || pos1 == 5f || pos1 == 10f || pos1 == 50f || pos1 == 90f || pos1 == 95f || pos1 == 99f)
					{
						toremove.Add(i);
						added = true;
					}

					if (!added)
					{
						// already appear elsewhere in list
						for (int j = i + 1; j < grdCustmLn1.Items.Count; j++)
						{
							var pos2 = ((CustomLn)grdCustmLn1.Items[j]).Value;

							if (pos1 == pos2)
							{
								toremove.Add(i);
								added = true;
								break;
							}

						}


					}
				}

				// Removing from the back keeps the lower stored indices valid.
				for (int i = toremove.Count - 1; i > -1; i--)
				{
					grdCustmLn1.Items.RemoveAt(toremove[i]);
				}
				if (grdCustmLn1.Items.Count >= 7)
				{
					grdCustmLn1.CanUserInsertRows = false;
				}
			}));

		}

		/// <summary>
		/// Same check as bw_DoWork5, applied to grdCustmLn2.
		/// </summary>
		private void bw_DoWork25(object sender, DoWorkEventArgs e)
		{
			// artificial delay
			System.Threading.Thread.Sleep(10);

			Dispatcher.Invoke(new MethodInvoker(() =>
			{

				List<int> toremove = new List<int>();
				for (int i = 0; i < grdCustmLn2.Items.Count; i++)
				{
					bool added = false;
					var pos1 = ((CustomLn)grdCustmLn2.Items[i]).Value;

					// check against invalid values
					if (pos1 == 1f || pos1 == 5f || pos1 == 10f || pos1 == 50f || pos1 == 90f || pos1 == 95f || pos1 == 99f)
					{
						toremove.Add(i);
						added = true;
					}

					if (!added)
					{
						// already appear elsewhere in list
						for (int j = i + 1; j < grdCustmLn2.Items.Count; j++)
						{
							var pos2 = ((CustomLn)grdCustmLn2.Items[j]).Value;

							if (pos1 == pos2)
							{
								toremove.Add(i);
								added = true;
								break;
							}

						}


					}
				}

				for (int i = toremove.Count - 1; i > -1; i--)
				{
					grdCustmLn2.Items.RemoveAt(toremove[i]);
				}
				if (grdCustmLn2.Items.Count >= 7)
				{
					grdCustmLn2.CanUserInsertRows = false;
				}
			}));

		}


		/// <summary>
		/// Commits any pending row edit before removing the bound row from grdCustmLn1, and
		/// re-allows inserting because the count drops below the limit set after edits.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Button b = (Button)sender;

			object dataObject = b.DataContext;
			RadGridView grd = b.ParentOfType<RadGridView>();
			if (grd.RowInEditMode != null)
			{
				grd.RowInEditMode.CommitEdit();
			}
			
			grdCustmLn1.CanUserInsertRows = true;
			grdCustmLn1.Items.Remove(dataObject);

		}

		/// <summary>
		/// Same removal for grdCustmLn2.
		/// </summary>
		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			Button b = (Button)sender;

			object dataObject = b.DataContext;
			RadGridView grd = b.ParentOfType<RadGridView>();
			if (grd.RowInEditMode != null)
			{
				grd.RowInEditMode.CommitEdit();
			}

			grdCustmLn2.CanUserInsertRows = true;
			grdCustmLn2.Items.Remove(dataObject);

		}

		private void grdCustmLn1_RowLoaded(object sender, RowLoadedEventArgs e)
		{
			
		}

		private void grdCustmLn1_SelectedCellsChanged(object sender, GridViewSelectedCellsChangedEventArgs e)
		{
			foreach (GridViewCellInfo info in (sender as RadGridView).SelectedCells)
			{
				
			}
		}

		/// <summary>
		/// Makes the spinner's current value the data context of LnValue.
		/// </summary>
		private void num1_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			RadNumericUpDown num = (RadNumericUpDown)sender;
			LnValue.DataContext = num.Value;
		}

		/// <summary>
		/// Same for the second set's LnValue2.
		/// </summary>
		private void num1_ValueChanged_1(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			RadNumericUpDown num = (RadNumericUpDown)sender;
			LnValue2.DataContext = num.Value;
		}

		/// <summary>
		/// The spinner buttons show only while the box has focus.
		/// </summary>
		private void num1_LostFocus(object sender, RoutedEventArgs e)
		{
			RadNumericUpDown num = (RadNumericUpDown)sender;
			num.ShowButtons = false;
		}

		private void num1_GotFocus(object sender, RoutedEventArgs e)
		{
			RadNumericUpDown num = (RadNumericUpDown)sender;
			num.ShowButtons = true;
		}

		/// <summary>
		/// Limits the duration to one day, 24 hours or 1440 minutes; the limit is not changed while
		/// the box is empty.
		/// </summary>
		private void cmbTimerCustom_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			if (numTimerCustom.Value != null)
			{
				if (cmbTimerCustom.SelectedIndex == 0)
				{
					numTimerCustom.Maximum = 24;
				}
				else
				{
					numTimerCustom.Maximum = 24 * 60;
				}
			}
		}

	}
}
