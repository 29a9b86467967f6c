/*
 * Edits the stored settings of a connected SLM-type instrument and writes them back to it.
 * LoadFromInstrument fetches the hex "setting" blob and wraps its bytes in a SettingsStream. Load
 * then copies named chunks ("in1".."in4", "pk1"/"pk2", "oct", "gen", "tim", "ptm", "cal", "wnd")
 * into controls and into the shared fields integrators, wandPages, the two schedule collections
 * and storageChunks. Save reverses that mapping into the same chunk objects and flushes them into
 * settingsData, which SaveToInstrument, the backup menu and the restore paths then use. Load must
 * run before Save, Backup or Restore, because each of them reads the stream and buffer that Load
 * leaves behind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Ibis.Data;
using SolvoZo.SMS.Update;
using Newtonsoft.Json;
using Telerik.Windows.Controls;
using ExchangeRate = SolvoZo.Betta.Data.Calculation.ExchangeRate;
using FrequencyWeighting = SolvoZo.Betta.Data.Calculation.FrequencyWeighting;
using TimeWeighting = SolvoZo.Betta.Data.Calculation.TimeWeighting;
using SPLTimeWeighting = SolvoZo.Ibis.Data.SPLTimeWeighting;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    ///     Interaction logic for CR120Settings.xaml
    /// </summary>
    [DesignTimeVisible(false)]
    public partial class CR120Settings : InstrumentSettings
    {
        /// <summary>
        /// One time window stored as a start plus a duration. A measurement carries a Pauses
        /// collection of child windows; a pause leaves Pauses null. Setting either input raises
        /// PropertyChanged for the computed end values as well, so bound grid cells stay current.
        /// </summary>
        private class ScheduleItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Both backing fields are nullable, and EndTime and EndTimeS report nothing until both
            /// are set.
            /// </summary>
            private TimeSpan? startTime;
            private TimeSpan? duration;

            /// <summary>
            /// Only the measurement constructor creates this collection. Pause items leave it null,
            /// and ValidateTimers, CheckTimers and Save iterate it only for measurements.
            /// </summary>
            public ObservableCollection<ScheduleItem> Pauses { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Changing the start also changes both computed end properties, so all three names are
            /// announced.
            /// </summary>
            public TimeSpan? StartTime
            {
                get { return startTime; }
                set
                {
                    startTime = value;
                    InvokePropertyChanged("StartTime");
                    InvokePropertyChanged("EndTime");
                    InvokePropertyChanged("EndTimeS");
                }
            }

            /// <summary>
            /// The sum is not wrapped at midnight: a 22:00 start with 8 h duration gives 1.06:00.
            /// ValidateTimers reads the Days part to detect windows that cross midnight, and Save
            /// writes this unwrapped value as the Stop time.
            /// </summary>
            public TimeSpan? EndTime
            {
                get
                {
                    if (StartTime != null && Duration != null)
                    {
                        return StartTime.Value + Duration.Value;
                    }

                    return null;
                }
            }

            /// <summary>
            /// Display form of the end time, wrapped into a single day by removing whole days:
            /// 22:00 + 8 h = 30 h, which becomes 06:00. An empty string stands for a missing start
            /// or duration.
            /// </summary>
            public string EndTimeS
            {
                get
                {
                    if (StartTime != null && Duration != null)
                    {
                        var time = (StartTime.Value + Duration.Value);
                        // The loop handles a sum of any number of days; each pass removes 24 h
                        // until the value is below one day.
                        while (time >= new TimeSpan(1, 0, 0, 0))
                        {
                            time -= new TimeSpan(1, 0, 0, 0);
                        }

                        // TimeSpan.ToString gives "hh:mm:ss" here because the loop left less than
                        // one day. Convert.ToDateTime reads that as a time of day, and
                        // ToShortTimeString formats it in the current culture.
                        return Convert.ToDateTime(time.ToString()).ToShortTimeString();
                    }

                    return "";
                }
            }

            public TimeSpan? Duration
            {
                get { return duration; }
                set
                {
                    duration = value;
                    InvokePropertyChanged("Duration");
                    InvokePropertyChanged("EndTimeS");
                    InvokePropertyChanged("EndTime");
                }
            }

            /// <summary>
            /// Defaults for new rows: a measurement from 09:00 lasting 8 h (ending 17:00), or a
            /// pause from 13:00 lasting 1 h. The property setters run here, so change notifications
            /// fire even during construction.
            /// </summary>
            public ScheduleItem(bool measurement)
            {
                if (measurement)
                {
                    StartTime = TimeSpan.FromHours(9);
                    Duration = TimeSpan.FromHours(8);
                    Pauses = new ObservableCollection<ScheduleItem>();
                }
                else
                {
                    StartTime = TimeSpan.FromHours(13);
                    Duration = TimeSpan.FromHours(1);
                }
            }

            /// <summary>
            /// Snapshot taken before an edit so the cancel handlers can put it back. Pauses is the
            /// same collection object as the original's, so only StartTime and Duration are
            /// captured independently.
            /// </summary>
            public ScheduleItem(ScheduleItem original)
            {
                this.StartTime = original.StartTime;
                this.Duration = original.Duration;
                this.Pauses = original.Pauses;
            }

            private void InvokePropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// One SPL max row of grdSplMax, held as a type string such as "LCSMax". The characters at
        /// index 1 and 2 give frequency and time weighting. Equality and hashing use only Type, so
        /// Items.Contains finds a row with the same type string.
        /// </summary>
        private class SplMaxItem : IEquatable<SplMaxItem>
        {
            public string Type { get; set; }

            public SplMaxItem(string typeString)
            {
                this.Type = typeString;
            }

            public FrequencyWeighting FreqWeighting
            {
                get
                {
                    // Reads the second character: "LCSMax" gives "C", which maps to C. A letter
                    // outside A, C or Z falls back to A. The string must have at least three
                    // characters, or Substring throws.
                    switch (this.Type.Substring(1, 1))
                    {
                        case "A":
                            return FrequencyWeighting.A;
                        case "C":
                            return FrequencyWeighting.C;
                        case "Z":
                            return FrequencyWeighting.Z;
                        default:
                            return FrequencyWeighting.A;
                    }
                }
            }

            public SPLTimeWeighting TimeWeighting
            {
                get
                {
                    // Reads the third character: "LCSMax" gives "S", which maps to Slow. Any other
                    // letter means Fast.
                    switch (this.Type.Substring(2, 1))
                    {
                        case "F":
                            return SPLTimeWeighting.Fast;
                        case "S":
                            return SPLTimeWeighting.Slow;
                        default:
                            return SPLTimeWeighting.Fast;
                    }
                }
            }

            /// <summary>
            /// The hash depends on Type alone, which keeps it consistent with Equals. A null Type
            /// hashes to 17 * 23 = 391.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return 17 * 23 + (this.Type != null ? this.Type.GetHashCode() : 0);
                }
            }

            public bool Equals(SplMaxItem other)
            {
                if (other == null)
                {
                    return false;
                }

                if (object.ReferenceEquals(this, other))
                {
                    return true;
                }

                // object.Equals treats two null Types as equal and compares strings by value
                // otherwise.
                return object.Equals(this.Type, other.Type);
            }

            public override bool Equals(object obj)
            {
                var item = obj as SplMaxItem;
                if (item == null)
                {
                    return false;
                }

                return this.Equals(item);
            }
        }

        /// <summary>
        /// One peak row of grdPeak, identified by the full type string. Equality and hashing follow
        /// the same Type-only rule as SplMaxItem, so duplicate rows can be detected.
        /// </summary>
        private class PeakItem : IEquatable<PeakItem>
        {
            public string Type { get; set; }

            public PeakItem(string typeString)
            {
                this.Type = typeString;
            }

            public FrequencyWeighting FreqWeighting
            {
                get
                {
                    // Matches whole strings. An unrecognised value falls back to C, which is also
                    // the weighting Save writes to "pk1" when the grid is empty.
                    switch (this.Type)
                    {
                        case "LAPeak":
                            return FrequencyWeighting.A;
                        case "LCPeak":
                            return FrequencyWeighting.C;
                        case "LZPeak":
                            return FrequencyWeighting.Z;
                        default:
                            return FrequencyWeighting.C;
                    }
                }
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    return 17 * 23 + (this.Type != null ? this.Type.GetHashCode() : 0);
                }
            }

            public bool Equals(PeakItem other)
            {
                if (other == null)
                {
                    return false;
                }

                if (object.ReferenceEquals(this, other))
                {
                    return true;
                }

                return object.Equals(this.Type, other.Type);
            }

            public override bool Equals(object obj)
            {
                var item = obj as PeakItem;
                if (item == null)
                {
                    return false;
                }

                return this.Equals(item);
            }
        }

        /// <summary>
        /// Header written as JSON at the start of a backup file. On restore, RestoreAndSave
        /// compares SerialNumber with the connected instrument to choose between restore and
        /// transfer wording and pre-checking.
        /// </summary>
        public class SettingsMetaData
        {
            public string SerialNumber { get; set; }

            public DateTime Time { get; set; }
        }
        

        /// <summary>
        /// Builds no UI and holds no instrument; only Create produces a usable panel.
        /// </summary>
        public CR120Settings()
        {
            type = "CR:120";
        }

        /// <summary>
        /// The instrument must be an SLM. For any other type the cast yields null, and the private
        /// constructor fails when it subscribes to Disconnected.
        /// </summary>
        public override InstrumentSettings Create(Core core, InstrumentBase instrument)
        {
            return new CR120Settings(core, instrument as SLM);
        }

        /// <summary>
        /// Localises every label, registers the images and strings that the XAML looks up by key,
        /// fills the fixed combo lists and binds the field collections. Instrument data is not read
        /// here; that happens in UserControl_Loaded.
        /// </summary>
        private CR120Settings(Core core, SLM instrument)
        {
            InitializeComponent();
            type = "CR:120";
            this.core = core;
            this.instrument = instrument;
            // The matching unsubscription is in InstrumentSettings_Unloaded. Until then a
            // disconnect closes the hosting window.
            this.instrument.Disconnected += instrument_Disconnected;

            // These keys are added to the control's resource dictionary after InitializeComponent,
            // so the XAML can only reach them through dynamic lookups.
            Resources.Add("EditImage", new BitmapImage(new Uri(ImageManager.GetPath("advanced"))));
            Resources.Add("RemoveImage", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
            Resources.Add("AddImage", new BitmapImage(new Uri(ImageManager.GetPath("add"))));
            // The same six type strings, in the same order, are searched by
            // grdSplMax_AddingNewDataItem to choose the next unused type.
            Resources.Add("SplMaxDataTypes", new string[] { "LAFMax", "LASMax", "LCFMax", "LCSMax", "LZFMax", "LZSMax" });
            Resources.Add("AddNewSplMax", Goldfish.Languages.Language.AddSPLMaxMessage);
            Resources.Add("PeakDataTypes", new string[] { "LAPeak", "LCPeak", "LZPeak" });
            Resources.Add("AddNewPeak", Goldfish.Languages.Language.AddPeakMessage);

            Resources.Add("AddNewTimer", Goldfish.Languages.Language.AddMeasurementMessage);
            Resources.Add("AddNewPause", Goldfish.Languages.Language.AddPauseMessage);

            Resources.Add("AddNewPage", Goldfish.Languages.Language.AddWandPage);

            Resources.Add("EditTooltip", Goldfish.Languages.Language.Edit);
            Resources.Add("RemoveTooltip", Goldfish.Languages.Language.Remove);
            Resources.Add("CancelTooltip", Squid.Languages.Language.Cancel);
            // The can-execute test mirrors the guard in RemovePage, so the remove command is
            // unavailable while only one wand page remains.
            Resources.Add("RemovePageCommand", new RelayCommand(RemovePage, x => wandPages.Count > 1));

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
            // Without a cloud account, both the cloud restore entry and its separator are hidden.
            if (core.CloudAccount == null)
            {
                mnuRestoreCloud.Visibility = Visibility.Collapsed;
                mnuSepCloud.Visibility = Visibility.Collapsed;
            }

            lblInformation.Text = Squid.Languages.Language.Information;
            lblInterface.Text = Goldfish.Languages.Language.WandInterface;
            imgInterface.Source = new BitmapImage(new Uri(ImageManager.GetPath("wand")));
            lblPeakMax.Text = Goldfish.Languages.Language.PeakAndMax;
            imgPeakMax.Source = new BitmapImage(new Uri(ImageManager.GetPath("interface")));
            lblIntegrating.Text = Goldfish.Languages.Language.Integrating;
            imgIntegrating.Source = new BitmapImage(new Uri(ImageManager.GetPath("measure")));
            lblStorage.Text = Goldfish.Languages.Language.Storage;
            imgStorage.Source = new BitmapImage(new Uri(ImageManager.GetPath("storage")));
            lblAdvanced.Text = Squid.Languages.Language.Advanced;
            imgAdvanced.Source = new BitmapImage(new Uri(ImageManager.GetPath("advanced")));

            label1.Content = Squid.Languages.Language.SerialNumber;
            label2.Content = Squid.Languages.Language.Type;
            label6.Content = Goldfish.Languages.Language.Version;
            label3.Content = Squid.Languages.Language.CurrentTime;
            label5.Content = Goldfish.Languages.Language.LastRecalibration;
            lblCust.Content = Squid.Languages.Language.Name;

            lblIntegrators.Text = Goldfish.Languages.Language.SelectIntegratorSettings;
            lblName.Content = Squid.Languages.Language.Name;
            lbler.Content = Goldfish.Languages.Language.ExchangeRate;
            lbltw.Content = Goldfish.Languages.Language.TimeWeighting;
            lblfw.Content = Goldfish.Languages.Language.FrequencyWeighting;
            lblt.Content = Squid.Languages.Language.Threshold;
            lblct.Content = Goldfish.Languages.Language.CriterionTime;
            lblcl.Content = Goldfish.Languages.Language.CriterionLevel;
            lblult.Content = Goldfish.Languages.Language.ULTLevel;
            lblIntThresNone.Text = Squid.Languages.Language.None;

            lbltimehistrate.Content = Goldfish.Languages.Language.TimeHistoryRate;
            btnFormat.Content = Goldfish.Languages.Language.ClearMemory;

            lblTimer.Content = Goldfish.Languages.Language.ScheduledMeasurements;
            chkTimer.Content = Goldfish.Languages.Language.On;
            var dateInfo = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
            chkTimerMon.Content = dateInfo.GetAbbreviatedDayName(DayOfWeek.Monday);
            chkTimerTue.Content = dateInfo.GetAbbreviatedDayName(DayOfWeek.Tuesday);
            chkTimerWed.Content = dateInfo.GetAbbreviatedDayName(DayOfWeek.Wednesday);
            chkTimerThu.Content = dateInfo.GetAbbreviatedDayName(DayOfWeek.Thursday);
            chkTimerFri.Content = dateInfo.GetAbbreviatedDayName(DayOfWeek.Friday);
            chkTimerSat.Content = dateInfo.GetAbbreviatedDayName(DayOfWeek.Saturday);
            chkTimerSun.Content = dateInfo.GetAbbreviatedDayName(DayOfWeek.Sunday);
            lblEditTimeStartTime.Content = Squid.Languages.Language.StartTime;
            lblEditTimeEndTime.Content = Squid.Languages.Language.EndTime;
            lblEditTimeDuration.Content = Squid.Languages.Language.Duration;
            btnEditTimeOK.Content = Squid.Languages.Language.OK;

            lblEditPauseStartTime.Content = Squid.Languages.Language.StartTime;
            lblEditPauseEndTime.Content = Squid.Languages.Language.EndTime;
            lblEditPauseDuration.Content = Squid.Languages.Language.Duration;
            btnEditPauseOK.Content = Squid.Languages.Language.OK;

            lblIntegrator1.Content = String.Format(Goldfish.Languages.Language.IntegratorX, 1);
            lblIntegrator2.Content = String.Format(Goldfish.Languages.Language.IntegratorX, 2);
            lblIntegrator3.Content = String.Format(Goldfish.Languages.Language.IntegratorX, 3);
            lblIntegrator4.Content = String.Format(Goldfish.Languages.Language.IntegratorX, 4);
            grpCalibration.Header = Squid.Languages.Language.Calibration;
            lblCalLevel.Content = Squid.Languages.Language.Level;
            grpWarnings.Header = Goldfish.Languages.Language.TamperDoseWarnings;
            lblTamper.Content = Goldfish.Languages.Language.TamperDetectionThreshold;
            lblDoseWarning.Content = Goldfish.Languages.Language.DoseExceedanceWarning;
            // Item order is Off, Low, Medium, High. Load and Save match these exact localised
            // strings against the three tamper threshold values of the "gen" chunk.
            cmbTamper.Items.Add(Goldfish.Languages.Language.Off);
            cmbTamper.Items.Add(Goldfish.Languages.Language.Threshold_Low);
            cmbTamper.Items.Add(Goldfish.Languages.Language.Threshold_Medium);
            cmbTamper.Items.Add(Goldfish.Languages.Language.Threshold_High);
            // Index 1 (Low) is only the initial choice; Load replaces it when a "gen" chunk
            // exists.
            cmbTamper.SelectedIndex = 1;
            // The dose warning levels are stored as boxed ints. Load may later insert the Off
            // string at index 0, so Save has to check the item type before casting.
            cmbDoseWarningLevel.Items.Add(75);
            cmbDoseWarningLevel.Items.Add(80);
            cmbDoseWarningLevel.Items.Add(85);
            cmbDoseWarningLevel.Items.Add(90);
            cmbDoseWarningLevel.Items.Add(95);
            cmbDoseWarningLevel.Items.Add(100);
            // Index 5 selects 100, the last entry of the list.
            cmbDoseWarningLevel.SelectedIndex = 5;

            grpBluetooth.Header = Goldfish.Languages.Language.WirelessConnectionSettings;
            lblBluetooth.Content = Goldfish.Languages.Language.EnableWirelessConnection;
            lblBluetoothDesc.Text = Goldfish.Languages.Language.EnableWirelessDescription;

            grpOctave.Header = Goldfish.Languages.Language.OctaveSettings;
            lblOctave.Content = Goldfish.Languages.Language.EnableOctaveMeasurement;

            grpTransportMode.Header = Goldfish.Languages.Language.TransportMode;
            btnTransportMode.Content = Goldfish.Languages.Language.EnableTransportMode;

            lblWandPages.Text = Goldfish.Languages.Language.WandPagesDescription;
            lblNewPageLayout.Content = Goldfish.Languages.Language.NewPageLayout;
            lblNewPageIntegrator.Content = Goldfish.Languages.Language.Integrator;

            lblSplMaxDataTypes.Content = Goldfish.Languages.Language.SplMaxDataTypes;
            lblPeakDataTypes.Content = Goldfish.Languages.Language.PeakDataTypes;

            // The image name depends on the runtime type of the instrument. The large variant is
            // used for image1 only if ImageManager reports that it exists.
            string imageName = "doseBadge2";
            if (this.instrument is NoisePen)
            {
                imageName = "noisepen";
            }

            imgInformation.Source = new BitmapImage(new Uri(ImageManager.GetPath(imageName)));
            if (ImageManager.Exists(imageName + "_large"))
            {
                imageName = imageName + "_large";
            }
            image1.Source = new BitmapImage(new Uri(ImageManager.GetPath(imageName)));

            // The three combos list enum names as strings. ShowIntegratorSettings selects them by
            // ToString, and the change handlers turn them back with Enum.Parse, so the enum names
            // themselves are the shared key.
            cmbIntExchange.ItemsSource = Enum.GetNames(typeof(ExchangeRate));
            cmbIntExchange.SelectedIndex = 0;
            cmbIntTW.ItemsSource = Enum.GetNames(typeof(TimeWeighting));
            cmbIntTW.SelectedIndex = 0;
            cmbIntFW.ItemsSource = Enum.GetNames(typeof(FrequencyWeighting));
            cmbIntFW.SelectedIndex = 0;
            // The first integrator list has no Disabled entry, while the other three start with
            // Disabled. Both lists end with Custom, so the last index means custom for every combo
            // and index 0 means Disabled only for combos 2 to 4.
            var integStrings = new List<string>();
            var integOffStrings = new List<string>();
            integOffStrings.Add(Goldfish.Languages.Language.Disabled);
            foreach (var integ in Integrator.PREDEFINED_INTEGRATORS)
            {
                integStrings.Add(integ.FriendlyName);
                integOffStrings.Add(integ.FriendlyName);
            }

            // Custom is appended after the predefined names, so Items.Count - 1 always points to
            // it.
            integStrings.Add(Goldfish.Languages.Language.Custom);
            integOffStrings.Add(Goldfish.Languages.Language.Custom);

            // Combos 2 to 4 share one list instance. It is never modified after this point, so
            // sharing it has no effect.
            cmbIntegrator1.ItemsSource = integStrings;
            cmbIntegrator2.ItemsSource = integOffStrings;
            cmbIntegrator3.ItemsSource = integOffStrings;
            cmbIntegrator4.ItemsSource = integOffStrings;

            grpIntegrator.Header = Goldfish.Languages.Language.CustomIntegrator;
            grpIntegrator.Visibility = Visibility.Hidden;

            // Index 0 is one second and index 1 is one minute. The switches in Load and Save rely
            // on the same order.
            cmbTimeHistRate.Items.Add(string.Format(Goldfish.Languages.Language.XSecond, "1"));
            cmbTimeHistRate.Items.Add(string.Format(Goldfish.Languages.Language.XMinute, "1"));
            cmbTimeHistRate.SelectedIndex = 0;

            // These collections are the fields themselves, so Load and the edit handlers update
            // the views by changing them in place. wandPages is a plain List, which is why callers
            // call Items.Refresh.
            lstWandPageSettings.ItemsSource = wandPages;
            grdTimers.ItemsSource = scheduledMeasurements;
            lstSchedules.ItemsSource = scheduledMeasurementsPulsar;

            // The dose warning combo lists the Integrator objects of integrators, null slots
            // included. SelectIntegrator refreshes it after it replaces a slot.
            cmbDoseWarningType.ItemsSource = integrators;

            // Limits the badge description that Save writes to the "gen" chunk to 20 characters.
            txtCustomerDetails.MaxLength = 20;


            // The configure task is added only when the instrument reports this noise system.
            if (this.instrument.CurrentNoiseSystem == NoiseSystem.CR298100600Badge)
            {
                Extra.CommonTasks.AddUpdateTask("TaskConfigureInstruments", "", Goldfish.Languages.Language.ConfigureInstrument, "", "configure");
            }
            // The "tim" schedule grid is hidden and the scheduledMeasurementsPulsar list shown
            // instead. Load shows grpControl again for a NoisePen.
            grpControl.Visibility = Visibility.Collapsed;
            grpOrganisation.Visibility = Visibility.Collapsed;
            gridTimerPulsar.Visibility = Visibility.Visible;
            gridTimer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the close on the control's own thread, so it works whichever
        /// thread raises Disconnected.
        /// </summary>
        private void instrument_Disconnected(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (this.ParentWindow != null)
                {
                    this.ParentWindow.Close();
                }
            });
        }

        #region Variables

        /// <summary>
        /// Slot i belongs to chunk "in(i+1)" and to cmbIntegrator(i+1). A null slot means that
        /// integrator is disabled. Load appends one entry for each chunk it finds, in the order in1
        /// to in4, so the slot indices line up with the chunk names.
        /// </summary>
        private readonly List<SolvoZo.Betta.Data.Calculation.Integrator> integrators = new List<SolvoZo.Betta.Data.Calculation.Integrator>(4);
        /// <summary>
        /// Editable copies of the enabled wand display pages. Save converts them back and pads the
        /// list with Disabled templates up to WndAChunk.PAGES.
        /// </summary>
        private readonly List<WandPage> wandPages = new List<WandPage>();

        private Core core;
        private SLM instrument;
        /// <summary>
        /// Raw settings bytes behind the writable MemoryStream of settings. Save and RestoreAndSave
        /// flush into this array, and the array is what gets hex-encoded and sent to the instrument
        /// or written to backup files.
        /// </summary>
        private byte[] settingsData;
        /// <summary>
        /// Chunk view over settingsData. LoadFromInstrument and Unloaded dispose it, and a new one
        /// is created on every load.
        /// </summary>
        private SettingsStream settings;

        /// <summary>
        /// Instrument clock minus PC clock. Update adds it to DateTime.Now to display the
        /// instrument's time. It stays zero until GetClock or btnSetClock_Click succeeds.
        /// </summary>
        TimeSpan timeOffset;

        /// <summary>
        /// Measurements rebuilt from the "tim" chunk, each with its own pauses. The "tim" editor
        /// grid binds to this collection.
        /// </summary>
        private ObservableCollection<ScheduleItem> scheduledMeasurements =
            new ObservableCollection<ScheduleItem>();

        /// <summary>
        /// Absolute schedules from the "ptm" chunk, with timestamps counted in seconds from the
        /// 1970 epoch. Only schedules that start in the future are loaded, and Save writes the
        /// whole collection back.
        /// </summary>
        private ObservableCollection<Badger.BadgerSchedule.ScheduleMeasurementItem> scheduledMeasurementsPulsar =
            new ObservableCollection<Badger.BadgerSchedule.ScheduleMeasurementItem>();

        /// <summary>
        /// The integrator the detail panel is editing. The value-changed handlers write straight
        /// into this object, which is the same instance held in integrators, so the next Save picks
        /// up the edits.
        /// </summary>
        private Integrator currentIntegrator;

        /// <summary>
        /// The integrator and peak chunk objects seen by the last Load, keyed by chunk name. Save
        /// compares each rewritten chunk against its entry to decide whether memory must be
        /// cleared.
        /// </summary>
        private Dictionary<string, object> storageChunks = new Dictionary<string, object>();

        /// <summary>
        /// Copy of the item before editing started. It is null while a newly added item is being
        /// edited, which makes the cancel handlers remove that item instead of restoring it.
        /// </summary>
        private ScheduleItem editedScheduleItem = null;
        /// <summary>
        /// Octave state as loaded. Save compares the new state with it to raise the restart and
        /// clear-memory flags.
        /// </summary>
        private bool octaveEnabled = false;
        /// <summary>
        /// Set from the Capabilities string on every Load. It controls whether the Bluetooth and
        /// wand-page ("wnd") settings are shown, loaded and saved.
        /// </summary>
        private bool hasBluetooth = false;
        private bool hasOctave = false;

        /// <summary>
        /// Taken from the "cal" chunk by Load. The calibration completion message shows it after a
        /// reload.
        /// </summary>
        private float calibrationOffset = 0f;
        #endregion

        #region Events

        /// <summary>
        /// Reads the settings first, then the battery, the firmware update check, the clock offset
        /// and the clock and button display, in that order. A CommunicationException during the
        /// update check only skips that check.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.LoadFromInstrument();
            this.ShowBattery();

            try
            {
                // new Version() is 0.0, which is taken to mean the firmware version is unknown. In
                // that case the update button is left as the XAML defines it.
                if (this.instrument.FirmwareVersion != new Version())
                {
                    if (this.instrument is NoisePen && FirmwareUpdater.UpdatesAvailable("NoisePen", instrument.FirmwareVersion))
                    {
                        btnUpdate.Visibility = Visibility.Visible;
                    }
                    else if (!(this.instrument is NoisePen) && FirmwareUpdater.UpdatesAvailable("Ibis", instrument.FirmwareVersion))
                    {
                        btnUpdate.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        btnUpdate.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (CommunicationException) { }

            // GetClock must come before Update, because Update displays the offset that GetClock
            // computes.
            this.GetClock();
            this.Update();
        }

        /// <summary>
        /// A single synchronous query of the instrument. It runs only when the control loads, so
        /// the meter is not refreshed afterwards.
        /// </summary>
        private void ShowBattery()
        {
            var peripheralInfo = instrument.GetPeripheralStatus();
            batmeter.Level = peripheralInfo.Power.BatteryLevel;
            batmeter.IsCharging = peripheralInfo.Power.IsBatteryCharging;
        }


        /// <summary>
        /// Raises the closed notification before the parent window is closed.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            InvokeClosed();
            if (this.ParentWindow != null)
            {
                this.ParentWindow.Close();
            }
        }

        /// <summary>
        /// Releases the settings stream and the Disconnected subscription. Any exception is
        /// swallowed so that tearing down the control cannot fail.
        /// </summary>
        private void InstrumentSettings_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (settings != null)
                {
                    settings.Dispose();
                }

                instrument.Disconnected -= instrument_Disconnected;

            }
            catch (Exception) { }
        }

        private void saveInstrument_Click(object sender, RoutedEventArgs e)
        {
            SaveToInstrument();
        }

        /// <summary>
        /// After a reload the UI is forced to render before the handler returns, so the refreshed
        /// values appear at once.
        /// </summary>
        private void loadInstrument_Click(object sender, RoutedEventArgs e)
        {
            this.LoadFromInstrument();

            AllowUIToUpdate();
        }

        /// <summary>
        /// Pushes a nested dispatcher frame and queues a Render-priority callback that ends it.
        /// PushFrame therefore returns only after work queued at that priority or higher, such as
        /// layout and rendering, has run.
        /// </summary>
        private void AllowUIToUpdate()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Render,
                                                          new DispatcherOperationCallback(delegate(object parameter)
                                                          {
                                                              frame.Continue = false;
                                                              return null;
                                                          }), null);
            // PushFrame blocks here but keeps processing messages until the callback sets Continue
            // to false.
            Dispatcher.PushFrame(frame);
        }

        #endregion

        #region Instrument Interface

        /// <summary>
        /// Throws away any previous stream, fetches a fresh blob and shows it with file set to
        /// false. Any failure (communication, hex conversion or a chunk cast in Load) closes the
        /// hosting window instead of showing partial data.
        /// </summary>
        private void LoadFromInstrument()
        {
            if (settings != null)
            {
                settings.Dispose();
            }
            this.Cursor = Cursors.Wait;
            try
            {
                // The instrument returns the settings as a hex string, which is converted to bytes
                // once and kept in settingsData.
                this.settingsData = Converter.HexToBytes(instrument.GetSettings("setting"));
                // The MemoryStream is writable, so later Flush calls write the edited chunks back
                // into the settingsData array itself.
                this.settings = new SettingsStream(new MemoryStream(this.settingsData, true));
                this.Load(this.settings, false);
            }
            catch (Exception e)
            {
                // The exception is not shown; the window is simply closed when there is a parent
                // window.
                if (this.ParentWindow != null)
                {
                    this.ParentWindow.Close();
                }
            }
            // Reached after success or failure alike, so the wait cursor never stays on.
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Copies every known chunk into the controls and the shared fields, then applies limits
        /// that depend on the instrument. When file is true, the serial, firmware, type and last
        /// calibration fields are left untouched.
        /// </summary>
        private void Load(SettingsStream settings, bool file)
        {

            // Plain substring tests on the capability text. A missing capability hides its group,
            // and hasBluetooth and hasOctave also decide whether the "wnd" and "oct" chunks are
            // read here and written in Save.
            string caps = instrument.GetSettings("Capabilities");
            hasBluetooth = caps.Contains("BLE");
            hasOctave = caps.Contains("OCTAVE");
            if (!hasBluetooth)
            {
                grpBluetooth.Visibility = Visibility.Collapsed;
            }

            if (!hasOctave)
            {
                grpOctave.Visibility = Visibility.Collapsed;
            }

            // Identity fields come from the connected instrument, not from the settings blob.
            if (!file)
            {
                txtSerial.Text = instrument.SerialNumber;
                txtFirmware.Text = instrument.FirmwareVersion.ToString();
                txtType.Text = instrument.ModelNumber;
            }

            // Clear
            integrators.Clear();
            // The integrator list, both grids, the timer list, the snapshot map and the wand pages
            // are all cleared before refilling, so loading twice never duplicates rows. The two
            // grids hold their rows directly in Items.
            grdSplMax.Items.Clear();
            grdPeak.Items.Clear();

            scheduledMeasurements.Clear();
            storageChunks.Clear();

            wandPages.Clear();

            // Chunks
            if (settings.Chunks.ContainsKey("in1"))
            {
                // Slot 0 is always filled when "in1" exists, whatever its enabled flag says, so
                // integrators[0] is non-null after a load that found "in1".
                var in1 = (IntAChunk)settings.Chunks["in1"];
                storageChunks.Add("in1", in1);

                // The channel name "ISO (EU)" is replaced by "ISO LAeq" on the chunk object before
                // it is turned into an integrator.
                if (in1.ChannelName == "ISO (EU)")
                {
                    in1.ChannelName = "ISO LAeq";
                }
                // The integrator is appended before its combo is selected, because that selection
                // fires cmbIntegrator1_SelectionChanged, which reads integrators[0].
                var integ1 = in1.ToIntegratorObject();
                bool isp = Integrator.CheckPredefinedIntegrators(integ1);
                this.integrators.Add(integ1);
                if (isp)
                {
                    this.cmbIntegrator1.SelectedItem = integ1.FriendlyName;
                }
                else
                {
                    this.cmbIntegrator1.SelectedItem = Goldfish.Languages.Language.Custom;
                }


                // Only "in1" supplies the time history rate. Save writes the single chosen rate
                // back to every active chunk.
                switch (in1.timeHistoryRate)
                {
                    case TimeHistoryRate.OneSecond:
                        this.cmbTimeHistRate.SelectedIndex = 0;
                        break;
                    case TimeHistoryRate.OneMinute:
                        this.cmbTimeHistRate.SelectedIndex = 1;
                        break;
                    default:
                        this.cmbTimeHistRate.SelectedIndex = 0;
                        break;
                }

                // The first SPL max row always comes from "in1", so the grid is never empty when
                // that chunk exists.
                this.grdSplMax.Items.Add(new SplMaxItem(in1.SPLTypeString));
            }
            if (settings.Chunks.ContainsKey("in2"))
            {
                // "in2" to "in4" follow one pattern: every chunk present adds exactly one slot (an
                // integrator or null), which keeps slot i paired with chunk in(i+1).
                var in2 = (IntAChunk)settings.Chunks["in2"];
                storageChunks.Add("in2", in2);

                // A disabled chunk gives a null slot and selects Disabled in its combo.
                if(in2.IsEnabled)
                {
                    var integ2 = in2.ToIntegratorObject();
                    bool isp = Integrator.CheckPredefinedIntegrators(integ2);

                    // An enabled integrator that fully equals one already loaded is also shown as
                    // Disabled, with a null slot, so the same integrator never appears twice.
                    if (!integrators.Contains(integ2, new Integrator.CompleteEqualityComparer()))
                    {
                        this.integrators.Add(integ2);
                        if (isp)
                        {
                            this.cmbIntegrator2.SelectedItem = integ2.FriendlyName;
                        }
                        else
                        {
                            this.cmbIntegrator2.SelectedItem = Goldfish.Languages.Language.Custom;
                        }
                    }
                    else
                    {
                        // The null placeholder keeps the slot index in step with the chunk number.
                        this.integrators.Add(null);
                        this.cmbIntegrator2.SelectedItem = Goldfish.Languages.Language.Disabled;
                    }

                    // The SPL max row is added even when the integrator itself was a duplicate,
                    // but only if no row with the same type string exists yet.
                    var splItem = new SplMaxItem(in2.SPLTypeString);
                    if(!this.grdSplMax.Items.Contains(splItem))
                    {
                        this.grdSplMax.Items.Add(splItem);
                    }
                }
                else
                {
                    // Disabled chunk: null slot, and its SPL max type is not added to the grid.
                    this.integrators.Add(null);
                    this.cmbIntegrator2.SelectedItem = Goldfish.Languages.Language.Disabled;
                }
            }
            if (settings.Chunks.ContainsKey("in3"))
            {
                var in3 = (IntAChunk)settings.Chunks["in3"];
                storageChunks.Add("in3", in3);

                if (in3.IsEnabled)
                {
                    var integ3 = in3.ToIntegratorObject();
                    bool isp = Integrator.CheckPredefinedIntegrators(integ3);

                    if (!integrators.Contains(integ3, new Integrator.CompleteEqualityComparer()))
                    {

                        this.integrators.Add(integ3);
                        if (isp)
                        {
                            this.cmbIntegrator3.SelectedItem = integ3.FriendlyName;
                        }
                        else
                        {
                            this.cmbIntegrator3.SelectedItem = Goldfish.Languages.Language.Custom;
                        }
                    }
                    else
                    {
                        this.integrators.Add(null);
                        this.cmbIntegrator3.SelectedItem = Goldfish.Languages.Language.Disabled;
                    }

                    var splItem = new SplMaxItem(in3.SPLTypeString);
                    if (!this.grdSplMax.Items.Contains(splItem))
                    {
                        this.grdSplMax.Items.Add(splItem);
                    }
                }
                else
                {
                    this.integrators.Add(null);
                    this.cmbIntegrator3.SelectedItem = Goldfish.Languages.Language.Disabled;
                }
            }
            if (settings.Chunks.ContainsKey("in4"))
            {
                var in4 = (IntAChunk)settings.Chunks["in4"];
                storageChunks.Add("in4", in4);

                
                if (in4.IsEnabled)
                {
                    var integ4 = in4.ToIntegratorObject();
                    bool isp = Integrator.CheckPredefinedIntegrators(integ4);

                    if (!integrators.Contains(integ4, new Integrator.CompleteEqualityComparer()))
                    {
                        this.integrators.Add(integ4);
                        if (isp)
                        {
                            this.cmbIntegrator4.SelectedItem = integ4.FriendlyName;
                        }
                        else
                        {
                            this.cmbIntegrator4.SelectedItem = Goldfish.Languages.Language.Custom;
                        }
                    }
                    else
                    {
                        this.integrators.Add(null);
                        this.cmbIntegrator4.SelectedItem = Goldfish.Languages.Language.Disabled;
                    }

                    var splItem = new SplMaxItem(in4.SPLTypeString);
                    if (!this.grdSplMax.Items.Contains(splItem))
                    {
                        this.grdSplMax.Items.Add(splItem);
                    }
                }
                else
                {
                    this.integrators.Add(null);
                    this.cmbIntegrator4.SelectedItem = Goldfish.Languages.Language.Disabled;
                }
            }

            if (settings.Chunks.ContainsKey("pk1"))
            {
                // "pk1" always supplies the first peak row.
                PeakAChunk pk = (PeakAChunk)settings.Chunks["pk1"];
                this.storageChunks.Add("pk1", pk);

                this.grdPeak.Items.Add(new PeakItem(pk.PeakTypeString));
            }
            if (settings.Chunks.ContainsKey("pk2"))
            {
                PeakAChunk pk = (PeakAChunk)settings.Chunks["pk2"];
                this.storageChunks.Add("pk2", pk);

                // "pk2" adds a row only when enabled and only if its type is not already in the
                // grid, so the grid holds one or two distinct peak types.
                if (pk.IsEnabled)
                {
                    var pkItem = new PeakItem(pk.PeakTypeString);
                    if (!this.grdPeak.Items.Contains(pkItem))
                    {
                        this.grdPeak.Items.Add(pkItem);
                    }
                }
            }

            // The "oct" chunk is ignored when the instrument lacks the octave capability.
            if (hasOctave && settings.Chunks.ContainsKey("oct"))
            {
                OctAChunk oct = (OctAChunk)settings.Chunks["oct"];

                // The loaded state is kept so Save can tell whether the user toggled it.
                this.octaveEnabled = oct.IsEnabled;

                this.chkOctave.IsChecked = oct.IsEnabled;
            }

            if (settings.Chunks.ContainsKey("gen"))
            {
                // The "gen" chunk feeds the badge description, tamper level, dose warning,
                // calibration level and Bluetooth flag.
                GenAChunk gen = (GenAChunk)settings.Chunks["gen"];

                txtCustomerDetails.Text = gen.BadgeDescription;

                // Bands are tested from highest to lowest, and any one axis reaching a band
                // selects it. Example: X=3, Y=0, Z=0 gives Medium; X=0, Y=0, Z=5 also gives Medium
                // (Z≥4 but below 6); X=0, Y=0, Z=1 gives Off.
                if(gen.TamperThresholdX >= 5 || gen.TamperThresholdY >= 5 || gen.TamperThresholdZ >= 6)
                {
                    cmbTamper.SelectedItem = Goldfish.Languages.Language.Threshold_High;
                }
                else if (gen.TamperThresholdX >= 3 || gen.TamperThresholdY >= 3 || gen.TamperThresholdZ >= 4)
                {
                    cmbTamper.SelectedItem = Goldfish.Languages.Language.Threshold_Medium;
                }
                else if (gen.TamperThresholdX >= 1 || gen.TamperThresholdY >= 1 || gen.TamperThresholdZ >= 2)
                {
                    cmbTamper.SelectedItem = Goldfish.Languages.Language.Threshold_Low;
                }
                else
                {
                    cmbTamper.SelectedItem = Goldfish.Languages.Language.Off;
                }

                // The stored value is a slot index into integrators. If it points to a null slot,
                // the selection becomes null and the fallback below applies.
                if(gen.DoseWarningIntegrator>=0 && gen.DoseWarningIntegrator < this.integrators.Count)
                {
                    cmbDoseWarningType.SelectedItem = integrators[gen.DoseWarningIntegrator];
                }

                // The fallback selects slot 0. If integrators is empty, the index throws and
                // LoadFromInstrument's catch closes the window.
                if(cmbDoseWarningType.SelectedItem == null)
                {
                    cmbDoseWarningType.SelectedItem = integrators[0];
                }

                // Zero is shown as Off. The Off string is inserted at index 0 only once, so the
                // combo may hold one string followed by the int levels.
                if(gen.DoseWarningLevel==0) // Assume it was default or Off
                {
                    if (!cmbDoseWarningLevel.Items.Contains(Goldfish.Languages.Language.Off))
                    {
                        cmbDoseWarningLevel.Items.Insert(0, Goldfish.Languages.Language.Off);
                    }
                    cmbDoseWarningLevel.SelectedIndex = 0;
                }
                else
                {
                    // Non-zero levels are selected by their int value among the predefined
                    // entries.
                    cmbDoseWarningLevel.SelectedItem = gen.DoseWarningLevel;
                }

                // The expected calibration level is written back unchanged by Save, from the same
                // control.
                numCalLevel.Value = gen.ExpectedCalLevel;

                // The Bluetooth checkbox is set only when the capability exists, but Save always
                // reads it back into the chunk.
                if (hasBluetooth)
                {
                    chkBluetooth.IsChecked = gen.IsBluetoothEnabled;
                }
            }

            if (settings.Chunks.ContainsKey("tim"))
            {
                // Rebuilds ScheduleItems from the flat task list. Start opens a measurement, Pause
                // and Resume add a pause to it, and Stop closes it and adds it to
                // scheduledMeasurements.
                TimAChunk tim = (TimAChunk)settings.Chunks["tim"];

                this.chkTimer.IsChecked = tim.TimersEnabled;
                this.chkTimerMon.IsChecked = tim.Monday;
                this.chkTimerTue.IsChecked = tim.Tuesday;
                this.chkTimerWed.IsChecked = tim.Wednesday;
                this.chkTimerThu.IsChecked = tim.Thursday;
                this.chkTimerFri.IsChecked = tim.Friday;
                this.chkTimerSat.IsChecked = tim.Saturday;
                this.chkTimerSun.IsChecked = tim.Sunday;

                // Holds the open measurement and open pause between tasks. Both are reset once
                // their item has been stored.
                ScheduleItem meas = null;
                ScheduleItem pause = null;
                foreach (var task in tim.GetTasks(true)) // Although marked as true, this doesnt matter as we dont access StartTime on.
                {
                    // A second Start before a Stop replaces the open measurement, and the earlier
                    // one is dropped.
                    if (task.Command == ScheduledTaskType.Start)
                    {
                        meas = new ScheduleItem(true);
                        meas.StartTime = task.TimeStamp;
                    }
                    else if (task.Command == ScheduledTaskType.Stop)
                    {
                        if (meas != null)
                        {
                          // Subtracting the start gives the duration. A Stop before any Start is
                          // ignored because meas is null.
                          meas.Duration = task.TimeStamp.Subtract(meas.StartTime.Value);
                          // A Stop time earlier than the Start time means the window crosses
                          // midnight: start 22:00, stop 06:00 gives -16 h, plus 24 h = 8 h.
                          if(meas.Duration < TimeSpan.Zero) // overlap past midnight
                          {
                            meas.Duration = meas.Duration.Value.Add(TimeSpan.FromDays(1));
                          }

                            scheduledMeasurements.Add(meas);
                            meas = null;
                        }
                    }
                    else if (task.Command == ScheduledTaskType.Pause)
                    {
                        // A Pause outside an open measurement is ignored.
                        if (meas != null)
                        {
                            pause = new ScheduleItem(false);
                            pause.StartTime = task.TimeStamp;
                        }
                    }
                    else if (task.Command == ScheduledTaskType.Resume)
                    {
                        // A pause is completed only if a measurement and a pause are both open.
                        // Its duration gets the same midnight correction as a measurement.
                        if (meas != null && pause != null)
                        {
                          pause.Duration = task.TimeStamp.Subtract(pause.StartTime.Value);
                          if (pause.Duration < TimeSpan.Zero) // overlap into next day
                          {
                            pause.Duration = pause.Duration.Value.Add(TimeSpan.FromDays(1));
                          }
                            meas.Pauses.Add(pause);
                            pause = null;
                        }
                    }
                }

                // After the rebuild, invalid or overlapping entries are removed instead of
                // reported.
                this.ValidateTimers(true);
                // Expands the hierarchy so each measurement's pause grid exists when CheckTimers
                // sets its insert limits.
                this.grdTimers.ExpandAllHierarchyItems();
                this.CheckTimers();
            }

            if (settings.Chunks.ContainsKey("ptm"))
            {
                // Each Start task is paired with the entry right after it as its end. Timestamps
                // are seconds since the 1970 epoch.
                var ptm = (PtmAChunk)settings.Chunks["ptm"];

                this.chkTimerPulsar.IsChecked = ptm.TimersEnabled;
                this.scheduledMeasurementsPulsar.Clear();

                // ScheduleNumber counts every Start found, so numbers stay tied to the original
                // order even when past schedules are left out.
                int schedNumber = 0;
                for (int i = 0; i < ptm.scheduledTasks.Length; i++)
                {
                    // Entries that are not Start tasks are skipped; they are only read as the end
                    // of the preceding Start.
                    if (ptm.scheduledTasks[i].scheduledCommand == ScheduledTaskType.Start)
                    {
                        schedNumber++;
                        var ssm = new Badger.BadgerSchedule.ScheduleMeasurementItem();
                        ssm.StartTimeStamp = ptm.scheduledTasks[i].TimeStamp;
                        // The entry at i + 1 supplies the end; the code relies on each Start being
                        // followed by its Stop.
                        ssm.EndTimeStamp = ptm.scheduledTasks[i + 1].TimeStamp;
                        // Example: StartTimeStamp 3600 and EndTimeStamp 7200 give times one hour
                        // apart and a Duration of 1 h.
                        ssm.ScheduleStartDateTime = new DateTime(1970, 1, 1).AddSeconds(ssm.StartTimeStamp);
                        ssm.ScheduleEndDateTime = new DateTime(1970, 1, 1).AddSeconds(ssm.EndTimeStamp);
                        ssm.ScheduleNumber = schedNumber;
                        ssm.Duration = ssm.ScheduleEndDateTime - ssm.ScheduleStartDateTime;
                        // Only schedules that start after the current local time are kept, so past
                        // entries drop out and are not written back by Save.
                        if (ssm.ScheduleStartDateTime > DateTime.Now)
                        {
                            this.scheduledMeasurementsPulsar.Add(ssm);
                        }
                    }
                }
            }
            if (settings.Chunks.ContainsKey("cal"))
            {
                // Only the offset is read. After calibration the reload refreshes it for the
                // completion message.
                var cal = (CalAChunk)settings.Chunks["cal"];

                calibrationOffset = cal.Offset;
            }

            if (hasBluetooth && settings.Chunks.ContainsKey("wnd"))
            {
                // Only enabled pages become editable WandPage objects. A page whose conversion
                // throws InvalidOperationException is skipped.
                WndAChunk wnd = (WndAChunk)settings.Chunks["wnd"];

                foreach (var page in wnd.pageSettings)
                {
                    // Disabled pages are not kept; Save fills the free positions with Disabled
                    // templates again.
                    if (page.IsEnabled)
                    {
                        try
                        {
                            wandPages.Add(new WandPage(page));
                        }
                        catch (InvalidOperationException) { }
                    }
                }

                // Pages are bound to the integrators and grids loaded above, so this step has to
                // come after them.
                UpdateWandPages();

                lstWandPageSettings.Items.Refresh();
            }
            else
            {
                // Without Bluetooth or a "wnd" chunk, the whole wand interface tab is hidden.
                this.tabInterface.Visibility = Visibility.Collapsed;
            }

            // The SPL max grid holds 1 to 4 rows, matching the four integrator chunks that Save
            // fills. Inserting is allowed below 4 rows and deleting above 1.
            grdSplMax.CanUserInsertRows = grdSplMax.Items.Count < 4;
            grdSplMax.CanUserDeleteRows = grdSplMax.Items.Count > 1;

            // The peak grid holds 1 to 2 rows, matching "pk1" and "pk2".
            grdPeak.CanUserInsertRows = grdPeak.Items.Count < 2;
            grdPeak.CanUserDeleteRows = grdPeak.Items.Count > 1;

            // Selecting the first entry fires lstIntegrators_SelectionChanged, which shows the
            // details of integrator 1.
            lstIntegrators.SelectedIndex = 0;

            if (!file)
            {
                // Identity text from the instrument, skipped when file is true like the fields
                // above.
                txtLastCal.Text = instrument.GetSettings("LastFactoryCalibration");
            }

            // For a NoisePen only the first integrator entry stays visible, the control group and
            // peak/max tab are shown and the advanced tab is hidden. The casts assume
            // lstIntegrators holds ListBoxItems declared in XAML.
            if (instrument is NoisePen)
            {
                grpControl.Visibility = Visibility.Visible;
                ((ListBoxItem)lstIntegrators.Items[1]).Visibility = Visibility.Collapsed;
                ((ListBoxItem)lstIntegrators.Items[2]).Visibility = Visibility.Collapsed;
                ((ListBoxItem)lstIntegrators.Items[3]).Visibility = Visibility.Collapsed;
                cmbTimeHistRate.IsEnabled = true;
                tabPeakMax.Visibility = Visibility.Visible;
                tabAdvanced.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Brings every wand page in line with the current integrators and grids. Pages tied to a
        /// disabled slot are dropped, the rest are renumbered from 1, and the new page button is
        /// enabled only while there is room.
        /// </summary>
        private void UpdateWandPages()
        {
            // Each peak row becomes its frequency weighting name, for example "LZPeak" gives "Z".
            List<string> peaks = new List<string>();
            foreach (PeakItem p in this.grdPeak.Items)
            {
                peaks.Add(p.FreqWeighting.ToString());
            }

            // Each SPL max row becomes frequency plus the first letter of the time weighting, for
            // example "LCSMax" gives "C" + "S" = "CS".
            List<string> splMaxes = new List<string>();
            foreach (var x in this.grdSplMax.Items)
            {
                splMaxes.Add(((SplMaxItem)x).FreqWeighting.ToString() + ((SplMaxItem)x).TimeWeighting.ToString().Substring(0, 1));
            }

            // Iterates over a copy so pages can be removed from wandPages inside the loop.
            // IntegratorNumber is 1-based, and 0 means the page uses no integrator.
            foreach (var page in wandPages.ToArray())
            {
                if (page.IntegratorNumber > 0 && integrators[page.IntegratorNumber - 1] == null)
                {
                    wandPages.Remove(page);
                }
            }

            // Page numbers are reassigned in list order, so removing a page closes the gap.
            int i = 1;
            foreach (WandPage x in wandPages)
            {
                x.SetIntegrators(integrators, peaks, splMaxes);
                x.PageNumber = i++;
            }

            // WndAChunk.PAGES is the number of page entries Save writes; no more pages can be
            // added once that many exist.
            this.btnNewPage.IsEnabled = wandPages.Count < WndAChunk.PAGES;
        }

        /// <summary>
        /// Whole save flow: stop a running measurement if the user agrees, apply the UI edits with
        /// Save, optionally clear memory, send the blob, set the clock, back it up to the cloud,
        /// then close for a restart or reload. Any exception shows an error message and closes the
        /// window.
        /// </summary>
        private async void SaveToInstrument()
        {
            // With no loaded stream there is nothing to write, so the panel just closes.
            if (this.settings == null)
            {
                if (this.ParentWindow != null)
                {
                    this.ParentWindow.Close();
                }
                return;
            }

            // Settings are not written during a recording; the user must either stop it or abandon
            // the save.
            if (this.instrument.IsRecordingData)
            {
                if (
            System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.SaveRunningPrompt, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
                {
                    this.instrument.StopMeasurement();

                    // Blocks the UI thread for one second after the stop request, before any
                    // settings are written.
                    Thread.Sleep(1000);
                }
                else
                {
                    return;
                }
            }

            // The wait cursor is reset at the end and on the cancel path, but not on the restart
            // path, which closes the window.
            this.Cursor = Cursors.Wait;
            try
            {
                bool clearMemory;
                // Save has already flushed the edits into settingsData at this point. The return
                // value says whether the instrument needs a restart.
                bool needsRestart = Save(out clearMemory);

                // A changed measurement layout requires the instrument memory to be cleared.
                // Declining returns before anything is sent to the instrument.
                if (clearMemory)
                {
                    if (
                        System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.SettingsChangeFormatPrompt, Goldfish.Languages.Language.NoiseTools,
                                                             System.Windows.Forms.MessageBoxButtons.OKCancel,
                                                             System.Windows.Forms.MessageBoxIcon.Warning) ==
                        System.Windows.Forms.DialogResult.OK)
                    {
                        // ClearMemory runs on a pool thread while the popup stays responsive on
                        // the UI thread, and the send continues only after it finishes.
                        var pp = new ProgressPopup(Goldfish.Languages.Language.ClearMemory);
                        pp.Status = Goldfish.Languages.Language.ClearingMemory;
                        pp.Show();
                        await Task.Run(() =>
                        {
                           
                                this.instrument.ClearMemory();
                            
                        });
                        pp.Close();
                        clearMemory = false;
                    }
                    else
                    {
                        // Cancelling the clear leaves the method without sending, closing or
                        // reloading.
                        this.Cursor = Cursors.Arrow;
                        return;
                    }
                }

                // The restart notice comes before the blob is sent.
                if (needsRestart)
                {
                    System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.RestartToApplySettings, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK,
                                                         System.Windows.Forms.MessageBoxIcon.Information);
                }

                // Sends the flushed buffer as hex, the same encoding LoadFromInstrument reads.
                this.instrument.SetSettings("setting", Converter.BytesToHex(this.settingsData));

                // Every save also sets the instrument clock to the PC's current time.
                this.instrument.SetClock(DateTime.Now);

                // The same bytes just sent are backed up to the cloud under the instrument's
                // serial number.
                this.core.CloudBackupSettings(this.instrument.SerialNumber, this.settingsData);

                // Once a restart is needed the panel closes instead of reading the settings back.
                if (needsRestart)
                {
                    if (this.ParentWindow != null)
                    {
                        this.ParentWindow.Close();
                    }
                    return;
                }

                // Reading the settings back shows exactly what the instrument now holds.
                this.LoadFromInstrument();
            }
            catch (Exception e)
            {
                // Any failure in the sequence above is reported with the same message, and the
                // window is then closed.
                System.Windows.Forms.MessageBox.Show(Squid.Languages.Language.ErrorSavingSettings, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                if (this.ParentWindow != null)
                {
                    this.ParentWindow.Close();
                }
            }
            // Reached after a normal reload or after an error.
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Writes the UI state into the loaded chunks and flushes them into settingsData. Returns
        /// whether a restart is needed. needsClearMemory turns true when any integrator or peak
        /// chunk differs from its load snapshot, or when the octave state changes.
        /// </summary>
        private bool Save(out bool needsClearMemory)
        {
            bool needsRestart = false;
            needsClearMemory = false;
            // Defaults used when the time history combo has no known selection.
            TimeHistoryRate thr = TimeHistoryRate.OneSecond;
            // Default SPL max type. It is replaced by the first grid row, and is written to every
            // integrator chunk that has no row of its own.
            var splItem = new SplMaxItem("LAFMax");
            // Filler integrator for slots without one: in1's integrator if there is one, else
            // ISO_LAEQ, so every chunk gets complete integrator fields.
            Integrator normInteg = Integrator.ISO_LAEQ;

            // Moves null slots to the end and orders the rest with CompareTo, so enabled
            // integrators fill the lower chunks. Example: [A, null, B, null] becomes [A, B, null,
            // null], and B is written to "in2". The sort reorders the shared integrators list
            // itself.
            integrators.Sort((Integrator x, Integrator y) =>
            {
                if ((x == null) && (y != null))
                {
                    return 1;
                }
                else if ((x != null) && (y == null))
                {
                    return -1;
                }
                else if ((x == null) && (y == null))
                {
                    return 0;
                }
                else
                {
                    return x.CompareTo(y);
                }
            });

            // Index order matches the items added in the constructor: 0 is one second, 1 is one
            // minute.
            switch (cmbTimeHistRate.SelectedIndex)
            {
                case 0:
                    thr = TimeHistoryRate.OneSecond;
                    break;
                case 1:
                    thr = TimeHistoryRate.OneMinute;
                    break;
                default:
                    thr = TimeHistoryRate.OneSecond;
                    break;
            }

            if (settings.Chunks.ContainsKey("in1"))
            {
                var in1 = (IntAChunk)settings.Chunks["in1"];

                // After the sort, slot 0 is null only if every slot is null.
                Integrator integ = integrators[0];

                if (integ != null)
                {
                    in1.FromIntegratorObject(integ);
                    normInteg = integ;
                }
                else
                {
                    // With no integrator at all, "in1" still receives the ISO_LAEQ fields.
                    in1.FromIntegratorObject(normInteg);
                }

                // "in1" always gets the chosen time history rate.
                in1.timeHistoryRate = thr;

                // The first SPL max row goes to "in1" and becomes the default for later chunks
                // that have no row.
                if (grdSplMax.Items.Count > 0)
                {
                    var it = (SplMaxItem)grdSplMax.Items[0];
                    in1.maxFreqWeighting = it.FreqWeighting;
                    in1.maxTimeWeighting = it.TimeWeighting;
                    splItem = it;
                }
                else
                {
                    in1.maxFreqWeighting = splItem.FreqWeighting;
                    in1.maxTimeWeighting = splItem.TimeWeighting;
                }
                settings.Chunks["in1"] = in1;

                // The flag is ORed across chunks, so one differing chunk is enough.
                needsClearMemory = needsClearMemory || (!in1.Equals(storageChunks["in1"]));
            }
            if (settings.Chunks.ContainsKey("in2"))
            {
                var in2 = (IntAChunk)settings.Chunks["in2"];

                // IsEnabled is cleared first and the chunk is then filled from integ or normInteg,
                // so whether it ends up enabled depends on what FromIntegratorObject sets.
                in2.IsEnabled = false;

                Integrator integ = integrators[1];

                if (integ != null)
                {
                    in2.FromIntegratorObject(integ);

                    // The time history rate is written when the slot has an integrator, or further
                    // down when the grid has a row for this chunk.
                    in2.timeHistoryRate = thr;
                }
                else
                {
                    in2.FromIntegratorObject(normInteg);
                }

                // "in2" to "in4" take the SPL max row at their own index, or otherwise the row
                // used by "in1".
                if (grdSplMax.Items.Count > 1)
                {
                    var it = (SplMaxItem)grdSplMax.Items[1];
                    in2.maxFreqWeighting = it.FreqWeighting;
                    in2.maxTimeWeighting = it.TimeWeighting;
                    in2.timeHistoryRate = thr;
                }
                else
                {
                    in2.maxFreqWeighting = splItem.FreqWeighting;
                    in2.maxTimeWeighting = splItem.TimeWeighting;
                }

                settings.Chunks["in2"] = in2;

                // Same comparison against the load snapshot as for "in1".
                needsClearMemory = needsClearMemory || (!in2.Equals(storageChunks["in2"]));
            }
            if (settings.Chunks.ContainsKey("in3"))
            {
                var in3 = (IntAChunk)settings.Chunks["in3"];

                in3.IsEnabled = false;

                Integrator integ = integrators[2];

                if (integ != null)
                {
                    in3.FromIntegratorObject(integ);

                    in3.timeHistoryRate = thr;
                }
                else
                {
                    in3.FromIntegratorObject(normInteg);
                }

                if (grdSplMax.Items.Count > 2)
                {
                    var it = (SplMaxItem)grdSplMax.Items[2];
                    in3.maxFreqWeighting = it.FreqWeighting;
                    in3.maxTimeWeighting = it.TimeWeighting;
                    in3.timeHistoryRate = thr;
                }
                else
                {
                    in3.maxFreqWeighting = splItem.FreqWeighting;
                    in3.maxTimeWeighting = splItem.TimeWeighting;
                }

                settings.Chunks["in3"] = in3;

                needsClearMemory = needsClearMemory || (!in3.Equals(storageChunks["in3"]));
            }
            if (settings.Chunks.ContainsKey("in4"))
            {
                var in4 = (IntAChunk)settings.Chunks["in4"];

                in4.IsEnabled = false;

                Integrator integ = integrators[3];

                if (integ != null)
                {
                    in4.FromIntegratorObject(integ);

                    in4.timeHistoryRate = thr;
                }
                else
                {
                    in4.FromIntegratorObject(normInteg);
                }

                if (grdSplMax.Items.Count > 3)
                {
                    var it = (SplMaxItem)grdSplMax.Items[3];
                    in4.maxFreqWeighting = it.FreqWeighting;
                    in4.maxTimeWeighting = it.TimeWeighting;
                    in4.timeHistoryRate = thr;
                }
                else
                {
                    in4.maxFreqWeighting = splItem.FreqWeighting;
                    in4.maxTimeWeighting = splItem.TimeWeighting;
                }

                settings.Chunks["in4"] = in4;

                needsClearMemory = needsClearMemory || (!in4.Equals(storageChunks["in4"]));
            }

            // "pk1" always gets a weighting and the time history rate.
            if (settings.Chunks.ContainsKey("pk1"))
            {
                PeakAChunk pk = (PeakAChunk)settings.Chunks["pk1"];

                if (grdPeak.Items.Count > 0)
                {
                    pk.FreqWeighting = ((PeakItem)grdPeak.Items[0]).FreqWeighting;
                }
                else
                {
                    // With no peak rows, C is used, the same fallback PeakItem uses for unknown
                    // types.
                    pk.FreqWeighting = FrequencyWeighting.C;
                }

                pk.TimeHistoryRate = thr;
                settings.Chunks["pk1"] = pk;

                needsClearMemory = needsClearMemory || (!pk.Equals(storageChunks["pk1"]));
            }
            // With a second peak row, only its weighting and the rate are written and IsEnabled
            // keeps its current value. Without one, the chunk is disabled.
            if (settings.Chunks.ContainsKey("pk2"))
            {
                PeakAChunk pk = (PeakAChunk)settings.Chunks["pk2"];

                if (grdPeak.Items.Count > 1)
                {
                    pk.FreqWeighting = ((PeakItem)grdPeak.Items[1]).FreqWeighting;
                    pk.TimeHistoryRate = thr;
                }
                else
                {
                    // The weighting and rate stay as they were while the chunk is switched off.
                    pk.IsEnabled = false;
                }

                settings.Chunks["pk2"] = pk;

                needsClearMemory = needsClearMemory || (!pk.Equals(storageChunks["pk2"]));
            }
            // A checked box only updates the rate; an unchecked box disables the chunk.
            if (hasOctave && settings.Chunks.ContainsKey("oct"))
            {
                OctAChunk oct = (OctAChunk)settings.Chunks["oct"];

                if (chkOctave.IsChecked.Value)
                {
                    oct.TimeHistoryRate = thr;
                }
                else
                {
                    oct.IsEnabled = false;
                }

                // A change from the loaded state forces both a restart and a memory clear, outside
                // the chunk comparisons.
                if (this.octaveEnabled != oct.IsEnabled)
                {
                    needsRestart = true;
                    needsClearMemory = true;
                }

                settings.Chunks["oct"] = oct;
            }

            if (settings.Chunks.ContainsKey("gen"))
            {
                GenAChunk gen = (GenAChunk)settings.Chunks["gen"];

                // The 20-character limit set in the constructor keeps this text short.
                gen.BadgeDescription = txtCustomerDetails.Text;

                // Inverse of the mapping in Load: Medium writes 3, 3, 4, and a later Load matches
                // its second test with these values, so the same choice is shown again. Off writes
                // 0, 0, 0.
                if (cmbTamper.SelectedItem.ToString() == Goldfish.Languages.Language.Threshold_High)
                {
                    gen.TamperThresholdX = 5;
                    gen.TamperThresholdY = 5;
                    gen.TamperThresholdZ = 6;
                }
                else if (cmbTamper.SelectedItem.ToString() == Goldfish.Languages.Language.Threshold_Medium)
                {
                    gen.TamperThresholdX = 3;
                    gen.TamperThresholdY = 3;
                    gen.TamperThresholdZ = 4;
                }
                else if(cmbTamper.SelectedItem.ToString() == Goldfish.Languages.Language.Threshold_Low)
                {
                    gen.TamperThresholdX = 1;
                    gen.TamperThresholdY = 1;
                    gen.TamperThresholdZ = 2;
                }
                else
                {
                    gen.TamperThresholdX = 0;
                    gen.TamperThresholdY = 0;
                    gen.TamperThresholdZ = 0;
                }

                // Stores the slot index of the chosen integrator object. The sort above may have
                // moved it, so the index is looked up now. Out-of-range results fall back to slot
                // 0.
                gen.DoseWarningIntegrator = integrators.IndexOf(cmbDoseWarningType.SelectedItem as Integrator);
                if(gen.DoseWarningIntegrator < 0 || gen.DoseWarningIntegrator >= integrators.Count )
                {
                    gen.DoseWarningIntegrator = 0;
                }
                // The Off string, inserted by Load, stands for level 0.
                if((cmbDoseWarningLevel.SelectedItem is string) && ((string)cmbDoseWarningLevel.SelectedItem) == Goldfish.Languages.Language.Off)
                {
                    gen.DoseWarningLevel = 0;
                }
                else
                {
                    // Every other entry is one of the boxed ints added in the constructor, so this
                    // cast unboxes it.
                    gen.DoseWarningLevel = (int)cmbDoseWarningLevel.SelectedItem;
                }

                // The calibration level control must hold a value; Value.Value throws on null.
                gen.ExpectedCalLevel = (float)numCalLevel.Value.Value;

                // Written whether or not the instrument has Bluetooth.
                gen.IsBluetoothEnabled = chkBluetooth.IsChecked.Value;

                settings.Chunks["gen"] = gen;
            }

            if (settings.Chunks.ContainsKey("tim"))
            {
                TimAChunk tim = (TimAChunk)settings.Chunks["tim"];

                // The seven day flags are copied straight from their checkboxes.
                tim.TimersEnabled = chkTimer.IsChecked.Value;

                tim.Monday = chkTimerMon.IsChecked.Value;
                tim.Tuesday = chkTimerTue.IsChecked.Value;
                tim.Wednesday = chkTimerWed.IsChecked.Value;
                tim.Thursday = chkTimerThu.IsChecked.Value;
                tim.Friday = chkTimerFri.IsChecked.Value;
                tim.Saturday = chkTimerSat.IsChecked.Value;
                tim.Sunday = chkTimerSun.IsChecked.Value;

                // Capacity TimAChunk.TASKS, the number of task entries the chunk holds.
                // CheckTimers keeps the item count within that number.
                var meass = new List<ScheduledTask>(TimAChunk.TASKS);
                // Measurements missing a start or end are skipped, and the rest are written in
                // start-time order.
                foreach (var meas in scheduledMeasurements.Where(x => x.StartTime != null && x.EndTime != null).OrderBy(x => x.StartTime))
                {
                    {
                        meass.Add(new ScheduledTask() { Command = ScheduledTaskType.Start, TimeStamp = meas.StartTime.Value });
                        // Each measurement emits Start, then a Pause and Resume pair for each
                        // pause in start order, then Stop. Example: 09:00 to 17:00 with a 13:00 to
                        // 14:00 pause gives Start 09:00, Pause 13:00, Resume 14:00, Stop 17:00.
                        foreach (var pause in meas.Pauses.Where(x => x.StartTime != null && x.EndTime != null).OrderBy(x => x.StartTime))
                        {
                            meass.Add(new ScheduledTask() { Command = ScheduledTaskType.Pause, TimeStamp = pause.StartTime.Value });
                            meass.Add(new ScheduledTask() { Command = ScheduledTaskType.Resume, TimeStamp = pause.EndTime.Value });
                        }
                        // EndTime is not wrapped, so an overnight window is written with a Stop
                        // time above 24 h.
                        meass.Add(new ScheduledTask() { Command = ScheduledTaskType.Stop, TimeStamp = meas.EndTime.Value });
                    }
                }
                // Unused entries are filled with Disabled tasks so the list always has exactly
                // TASKS entries.
                while (meass.Count < TimAChunk.TASKS)
                {
                    meass.Add(new ScheduledTask() { Command = ScheduledTaskType.Disabled });
                }

                tim.SetTasks(meass);
                settings.Chunks["tim"] = tim;
            }
            if (settings.Chunks.ContainsKey("ptm"))
            {
                PtmAChunk ptm = (PtmAChunk)settings.Chunks["ptm"];

                // Each schedule takes two array entries, a Start and then its Stop, which is the
                // pairing Load reads.
                ptm.TimersEnabled = chkTimerPulsar.IsChecked.Value;
                int i = 0;
                // Only future schedules were loaded or added, so past entries on the instrument
                // are overwritten by these pairs or by Disabled entries.
                foreach (var meas in scheduledMeasurementsPulsar)
                {
                    ptm.scheduledTasks[i] = new NPScheduledTask() { scheduledCommand = ScheduledTaskType.Start, TimeStamp = meas.StartTimeStamp };
                    i++;
                    ptm.scheduledTasks[i] = new NPScheduledTask() { scheduledCommand = ScheduledTaskType.Stop, TimeStamp = meas.EndTimeStamp };
                    i++;
                }

                // Clears the entries after the last pair, up to the one before last. The final
                // array entry keeps its current value.
                for (; i < ptm.scheduledTasks.Length - 1; i++)
                {
                    ptm.scheduledTasks[i] = new NPScheduledTask() { scheduledCommand = ScheduledTaskType.Disabled, TimeStamp = 0 };
                }

                settings.Chunks["ptm"] = ptm;
            }

            if (hasBluetooth && settings.Chunks.ContainsKey("wnd"))
            {
                WndAChunk wnd = (WndAChunk)settings.Chunks["wnd"];

                // Pages are written in list order, which matches the numbers UpdateWandPages
                // assigned.
                var pages = new List<WandDisplayPageSettings>(WndAChunk.PAGES);

                foreach (WandPage x in wandPages)
                {
                    pages.Add(x.ToSettings());
                }

                // Padding with Disabled templates keeps the array at exactly WndAChunk.PAGES
                // entries.
                while (pages.Count < WndAChunk.PAGES)
                {
                    pages.Add(new WandDisplayPageSettings { PageTemplateType = PageTemplate.Disabled });
                }

                // The whole page array is replaced, not updated entry by entry.
                wnd.pageSettings = pages.ToArray();

                settings.Chunks["wnd"] = wnd;
            }

            // Writes every changed chunk back through the stream into settingsData.
            // SaveToInstrument sends that array right after this returns.
            settings.Flush();

            return needsRestart;
        }

        /// <summary>
        /// Sets the instrument clock to the PC time. A running recording must be stopped first,
        /// with the same prompt and one-second pause as a save. Update then hides the button once
        /// the offset is small.
        /// </summary>
        private async void btnSetClock_Click(object sender, RoutedEventArgs e)
        {
            if (this.instrument.IsRecordingData)
            {
                if (System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.SaveRunningPrompt, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
                {
                    this.instrument.StopMeasurement();
                    Thread.Sleep(1000);
                }
                else
                {
                    return;
                }
            }
            // SetClock returns the instrument's time after setting it, so the remaining offset is
            // measured, not assumed to be zero.
            DateTime time = instrument.SetClock(DateTime.Now);
            // The offset is the instrument time minus the PC time at this moment.
            timeOffset = time.Subtract(DateTime.Now);
            this.Update();
        }

        /// <summary>
        /// Reads the instrument clock to compute timeOffset. On a CommunicationException the
        /// previous offset, zero at first, is kept.
        /// </summary>
        private void GetClock()
        {
            try
            {
                var time = instrument.GetClock();

                timeOffset = time.Subtract(DateTime.Now);
            }
            catch (CommunicationException)
            {
            }
        }

        #endregion

        #region Integrators

        /// <summary>
        /// Shows the detail panel for the chosen slot. The panel is editable only when that slot's
        /// combo is on its last entry (Custom). A disabled slot shows no panel and only refreshes
        /// the wand pages.
        /// </summary>
        private void lstIntegrators_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            grpIntegrator.Visibility = Visibility.Hidden;

            if (lstIntegrators.SelectedIndex >= 0)
            {
                // The list position is used as the slot index, so the list must have no more
                // entries than integrators has slots.
                Integrator integ = integrators[lstIntegrators.SelectedIndex];
                if (integ != null)
                {
                    ComboBox cmb;
                    if (lstIntegrators.SelectedIndex == 0)
                    {
                        cmb = cmbIntegrator1;
                    }
                    else if(lstIntegrators.SelectedIndex == 1)
                    {
                        cmb = cmbIntegrator2;
                    }
                    else if (lstIntegrators.SelectedIndex == 2)
                    {
                        cmb = cmbIntegrator3;
                    }
                    else if (lstIntegrators.SelectedIndex == 3)
                    {
                        cmb = cmbIntegrator4;
                    }
                    else
                    {
                        return;
                    }
                    // The last combo index is Custom, and only a custom integrator opens the panel
                    // for editing.
                    ShowIntegratorSettings(integ, cmb.SelectedIndex == cmb.Items.Count-1);
                }
                else // refresh as integ params could have changed
                {
                    // A disabled slot can leave wand pages pointing at it, and UpdateWandPages
                    // removes them.
                    UpdateWandPages();

                    lstWandPageSettings.Items.Refresh();
                }
            }
        }

        private void cmbIntegrator1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Combo 1 has no Disabled item, so its index 0 is a real integrator and must not be
            // read as disabled.
            SelectIntegrator(0, cmbIntegrator1, false);
        }

        private void cmbIntegrator2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Combos 2 to 4 start with Disabled, so index 0 clears their slot.
            SelectIntegrator(1, cmbIntegrator2);
        }

        private void cmbIntegrator3_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectIntegrator(2, cmbIntegrator3);
        }
        private void cmbIntegrator4_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectIntegrator(3, cmbIntegrator4);
        }

        /// <summary>
        /// Turns a combo choice into the integrator object for the slot and stores it, unless
        /// another slot already uses the same FriendlyName. In that case the combo is set back to
        /// its previous value.
        /// </summary>
        private void SelectIntegrator(int index, ComboBox comboBox, bool allowDisabled=true)
        {
            Integrator integ = integrators[index];
            bool custom = false;
            // The non-short-circuit & combines two bools, so this is an ordinary logical AND.
            if (comboBox.SelectedIndex == 0 & allowDisabled)
            {
                integ = null;
            }
            else if (comboBox.SelectedIndex == comboBox.Items.Count - 1)
            {
                // Custom starts from the slot's current integrator, or from a copy of ISO_LAEQ
                // when the slot is empty.
                custom = true;
                if (integ == null)
                {
                    integ = new Integrator(Integrator.ISO_LAEQ);
                }

                // If the starting point still has a predefined name, it is copied and renamed
                // Custom, so panel edits change the copy and not the object that was in the slot.
                if (Integrator.PREDEFINED_INTEGRATORS.Any(x => x.name == integ.name))
                {
                    integ = new Integrator(integ);
                    integ.name = Goldfish.Languages.Language.Custom;
                }
            }
            else
            {
                // Any other entry is a predefined integrator looked up by its display name.
                integ = Integrator.GetIntegratorByName((string)comboBox.SelectedItem);
            }

            // Duplicate test against every other non-null slot by FriendlyName. Example: slot 0
            // uses "X" and combo 3 picks "X", so combo 3 returns to Disabled if slot 2 was empty.
            if (integ != null && integrators.Where((x, y) => y != index && x != null && x.FriendlyName == integ.FriendlyName).Any())
            {
                // Setting SelectedItem here fires this handler again with the old value, which
                // passes the duplicate test and stores the previous integrator again.
                if (integrators[index] == null)
                {
                    comboBox.SelectedItem = Goldfish.Languages.Language.Disabled;
                }
                else
                {
                    comboBox.SelectedItem = integrators[index].FriendlyName;
                }
            }
            else
            {
                // The new integrator replaces the slot, and the list selection moves to it so the
                // panel shows it.
                integrators[index] = integ;

                lstIntegrators.SelectedIndex = index;

                ShowIntegratorSettings(integ, custom);

                // Items.Refresh redraws the dose warning list, which holds Integrator objects
                // rather than names.
                cmbDoseWarningType.Items.Refresh();
            }
        }

        /// <summary>
        /// Fills the detail panel from integ and makes it editable only for custom integrators. The
        /// value-changed handlers write back only while the panel is enabled, so filling it for a
        /// predefined integrator cannot change that integrator.
        /// </summary>
        private void ShowIntegratorSettings(Integrator integ, bool custom)
        {
            // Set before the controls are filled, because filling them fires the change handlers,
            // which read currentIntegrator.
            currentIntegrator = integ;
            if (integ == null)
            {
                grpIntegrator.Visibility = Visibility.Hidden;
                return;
            }

            // Visible for any non-null integrator; editability is decided next.
            grpIntegrator.Visibility = Visibility.Visible;

            // The header tells custom from predefined, and IsEnabled is what the change handlers
            // check before writing.
            if (custom)
            {
                grpIntegrator.Header = Goldfish.Languages.Language.CustomIntegrator;
                grpIntegrator.IsEnabled = true;
            }
            else
            {
                grpIntegrator.Header = Goldfish.Languages.Language.SelectedIntegrator;
                grpIntegrator.IsEnabled = false;
            }

            // The combos hold enum names, so ToString selects the matching entry.
            txtIntName.Text = integ.FriendlyName;
            cmbIntExchange.SelectedItem = integ.exchangeRate.ToString();
            cmbIntTW.SelectedItem = integ.timeWeighting.ToString();
            cmbIntFW.SelectedItem = integ.freqWeighting.ToString();

            numIntCritTime.Value = integ.CriterionTimeHours;
            numIntCritLevel.Value = integ.criterionLevel;

            // The maximum is set before the value, so the threshold limit follows this
            // integrator's criterion level.
            numIntThreshold.Maximum = integ.criterionLevel;

            float threshold = integ.threshold;
            // A threshold of 0 means none: the box is unchecked, the value control disabled and
            // the "None" label shown.
            chkIntThreshold.IsChecked = (threshold > 0);

            numIntThreshold.IsEnabled = threshold > 0;
            numIntThreshold.Value = threshold;

            numIntUltLevel.Value = integ.ultLevel;
            if (threshold > 0)
            {
                this.lblIntThresNone.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.lblIntThresNone.Visibility = Visibility.Visible;
            }

            // Wand pages are rebound so they use the integrator now shown.
            UpdateWandPages();
        }

        /// <summary>
        /// Empty text is ignored, so a custom integrator always keeps a non-empty name.
        /// </summary>
        private void txtIntName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null && !string.IsNullOrEmpty(txtIntName.Text))
            {
                currentIntegrator.name = txtIntName.Text;
            }
        }

        private void cmbIntExchange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null && cmbIntExchange.SelectedItem != null)
            {
                // Enum.Parse turns the selected name back into the value; the list holds exactly
                // the names of that enum.
                currentIntegrator.exchangeRate = (SolvoZo.Betta.Data.Calculation.ExchangeRate)Enum.Parse(typeof(SolvoZo.Betta.Data.Calculation.ExchangeRate), cmbIntExchange.SelectedItem.ToString());
            }
        }

        private void cmbIntTW_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null && cmbIntTW.SelectedItem != null)
            {
                currentIntegrator.timeWeighting = (SolvoZo.Betta.Data.Calculation.TimeWeighting)Enum.Parse(typeof(SolvoZo.Betta.Data.Calculation.TimeWeighting), cmbIntTW.SelectedItem.ToString());
            }
        }

        private void cmbIntFW_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null && cmbIntFW.SelectedItem != null)
            {
                currentIntegrator.freqWeighting = (SolvoZo.Betta.Data.Calculation.FrequencyWeighting)Enum.Parse(typeof(SolvoZo.Betta.Data.Calculation.FrequencyWeighting), cmbIntFW.SelectedItem.ToString());
            }
        }

        /// <summary>
        /// The threshold is stored only while the threshold checkbox is ticked; otherwise the value
        /// in the box is ignored.
        /// </summary>
        private void numIntThreshold_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null)
            {
                if (numIntThreshold.Value.HasValue)
                {
                    // A null checkbox state counts as unticked.
                    if (chkIntThreshold.IsChecked.HasValue && chkIntThreshold.IsChecked.Value)
                    {
                        currentIntegrator.threshold = (float)numIntThreshold.Value.Value;
                    }
                }
            }
        }

        private void numIntCritTime_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null)
            {
                if (numIntCritTime.Value != null)
                {
                    // The control shows hours and the integrator stores seconds: 8 h becomes 8 *
                    // 60 * 60 = 28800. The int cast drops fractions of a second.
                    currentIntegrator.criterionTime = (int)(numIntCritTime.Value * 60 * 60).Value;
                }
            }
        }

        private void numIntCritLevel_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null)
            {
                if (numIntCritLevel.Value.HasValue)
                {
                    currentIntegrator.criterionLevel = (float)numIntCritLevel.Value.Value;
                    // The threshold limit follows the criterion level, so the threshold control
                    // cannot go above it.
                    numIntThreshold.Maximum = currentIntegrator.criterionLevel;
                }
            }
        }

        private void numIntUltLevel_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null)
            {
                if (numIntUltLevel.Value.HasValue)
                {
                    // The int cast drops any fractional part of the entered level.
                    currentIntegrator.ultLevel = (int)numIntUltLevel.Value.Value;
                }
            }
        }

        /// <summary>
        /// Ticking stores the current box value as the threshold, and unticking sets it to 0. The
        /// "None" label is updated to match.
        /// </summary>
        private void chkIntThreshold_Checked(object sender, RoutedEventArgs e)
        {
            if (grpIntegrator.IsEnabled && currentIntegrator != null && chkIntThreshold.IsChecked.HasValue)
            {
                // The threshold value control is enabled only while the box is ticked.
                numIntThreshold.IsEnabled = chkIntThreshold.IsChecked.Value;

                if (chkIntThreshold.IsChecked.Value && numIntThreshold.Value.HasValue)
                {
                    currentIntegrator.threshold = (float)numIntThreshold.Value.Value;
                }
                else if (!chkIntThreshold.IsChecked.Value)
                {
                    // Zero is the value that ShowIntegratorSettings and the label below read as no
                    // threshold.
                    currentIntegrator.threshold = 0;
                }
            }
            else
            {
                // A read-only panel or no current integrator keeps the value control disabled.
                numIntThreshold.IsEnabled = false;
            }

            // currentIntegrator is read here outside the guard above.
            if (currentIntegrator.threshold > 0)
            {
                this.lblIntThresNone.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.lblIntThresNone.Visibility = Visibility.Visible;
            }
        }

        #endregion

        /// <summary>
        /// The window is closed before the firmware update starts.
        /// </summary>
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            this.ParentWindow.Close();
            this.instrument.InvokeFirmwareUpdate();
        }

        /// <summary>
        /// Clears the instrument memory after a confirmation whose default button is No. The clear
        /// runs on a pool thread while a progress popup stays on screen.
        /// </summary>
        private async void formatQuick_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.ClearMemoryPrompt, Goldfish.Languages.Language.NoiseTools,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
            {
                var pp = new ProgressPopup(Goldfish.Languages.Language.ClearMemory);
                pp.Status = Goldfish.Languages.Language.ClearingMemory;
                pp.Show();
                // Awaiting keeps the UI thread free and closes the popup only after the clear has
                // finished.
                await Task.Run(() =>
                {
                    this.instrument.ClearMemory();
                });
                pp.Close();
            }
        }

        /// <summary>
        /// Shows the estimated instrument time and updates the buttons that depend on the
        /// instrument's state. The time shown is derived from the offset, not read from the
        /// instrument again.
        /// </summary>
        public override void Update()
        {
           // PC time plus the stored offset, for example an offset of -3 s shows a time three
           // seconds behind the PC.
           this.txtTime.Text = DateTime.Now.Add(timeOffset).ToString();
           

            // Differences of two seconds or more show the set-clock button: -3 s shows it, 1.5 s
            // hides it.
            if (Math.Abs(timeOffset.TotalSeconds) >= 2)
            {
                btnSetClock.Visibility = Visibility.Visible;
            }
            else
            {
                btnSetClock.Visibility = Visibility.Collapsed;
            }

            // Start and Stop are always enabled opposite to each other, following the recording
            // flag.
            if(this.instrument.IsRecordingData)
            {
                this.btnStart.IsEnabled = false;
                this.btnStop.IsEnabled = true;
            }
            else
            {
                this.btnStart.IsEnabled = true;
                this.btnStop.IsEnabled = false;
            }
        }

        /// <summary>
        /// Process.Start hands the fixed address to the shell's default handler. Any failure is
        /// swallowed.
        /// </summary>
        private void btnCloud_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("https://measurement-portal.example");
            }
            catch (Exception) { }
        }

        private void InstrumentSettings_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Opens the button's context menu above it, offering the backup, file restore and cloud
        /// restore items.
        /// </summary>
        private void Button_Click_Backup_Restore(object sender, RoutedEventArgs e)
        {
            this.btnBackup.ContextMenu.PlacementTarget = btnBackup;
            this.btnBackup.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            this.btnBackup.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Backup file layout: a BinaryWriter string (length-prefixed UTF-8 JSON metadata) followed
        /// by the raw settings bytes with no length. mnuRestore_Click reads it in the same order.
        /// </summary>
        private void mnuBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.DefaultExt = "*.dat";
            dialog.Filter = Type + " Settings files|*.dat";
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The metadata records the connected instrument's serial and the current time. On
                // restore, the serial decides between restore and transfer wording.
                string metaDataJson = JsonConvert.SerializeObject(new SettingsMetaData() { SerialNumber = instrument.SerialNumber, Time = DateTime.Now });

                // File.Create overwrites an existing file of the same name.
                using (var writer = new BinaryWriter(File.Create(dialog.FileName)))
                {
                    writer.Write(metaDataJson);
                    // These are the bytes as last loaded or saved, so unsaved UI edits are not
                    // included.
                    writer.Write(settingsData);
                }
            }
        }

        /// <summary>
        /// Reads a backup file, lets the user pick the groups to copy with RestoreAndSave, sends
        /// the merged buffer, then restarts or reloads. Any failure closes the window.
        /// </summary>
        private async void mnuRestore_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.DefaultExt = "*.dat";
            dialog.Filter = Type + " Settings files|*.dat";
            dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.Cursor = Cursors.Wait;
                try
                {
                    // The file must have been written by mnuBackup_Click: a length-prefixed string
                    // first, then the settings bytes.
                    using (var reader = new BinaryReader(File.OpenRead(dialog.FileName)))
                    {
                        // ReadString reads the length prefix and then exactly that many bytes of
                        // JSON.
                        var metaData = JsonConvert.DeserializeObject<SettingsMetaData>(reader.ReadString());

                        // Reads everything after the metadata string. The int cast limits this to
                        // files below 2 GB.
                        byte[] settingsData = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));

                        bool needsRestart;
                        // The source stream is read-only; only the chunks the user picks are
                        // copied from it into the live stream.
                        using (SettingsStream source = new SettingsStream(new MemoryStream(settingsData, false)))
                        {
                            needsRestart = await RestoreAndSave(source, metaData);
                        }

                        // The field this.settingsData is sent, not the local array read from the
                        // file. RestoreAndSave flushed the merged chunks into the field.
                        this.instrument.SetSettings("setting", Converter.BytesToHex(this.settingsData));

                        // A restart reloads the new settings on the instrument; otherwise the
                        // panel reads them back.
                        if (needsRestart)
                        {
                            this.instrument.Restart();
                        }
                        else
                        {
                            this.LoadFromInstrument();
                        }
                    }
                }
                catch (Exception)
                {
                    // Errors from reading, parsing or sending all end with the window closed.
                    if (this.ParentWindow != null)
                    {
                        this.ParentWindow.Close();
                    }
                }

                this.Cursor = Cursors.Arrow;

                

            }
        }

        /// <summary>
        /// Offers the chunk groups that source and the live stream both contain with matching
        /// types, copies the chosen groups into the live stream and flushes it into settingsData.
        /// Choosing the integrator group clears the instrument memory before copying.
        /// </summary>
        async Task<bool>RestoreAndSave(SettingsStream source, SettingsMetaData sourceMD)
        {
            SettingsStream destination = this.settings;
            bool needsRestart = false;
            string prompt = Squid.Languages.Language.ChooseSettingsInclude;
            bool check = false;
            // A matching serial means the file is a backup of this instrument: the prompt names
            // the backup date and every item starts checked. Otherwise the prompt names the source
            // serial and nothing is pre-checked.
            if (sourceMD.SerialNumber == this.instrument.SerialNumber)
            {
                prompt += "\n" + String.Format(Squid.Languages.Language.RestoreFromBackup, sourceMD.Time.ToShortDateString());
                check = true;
            }
            else
            {
                prompt += "\n" + String.Format(Squid.Languages.Language.TransferFromInstrument, sourceMD.SerialNumber);
            }
            // The tree picker holds one parent node with a child node for each offered group.
            var picker = new TreeDialog(prompt, Goldfish.Languages.Language.NoiseTools);

            // The parent node is created the first time a group is offered, so an empty tree has
            // no parent node.
            RadTreeViewItem measItem = null;


            // Each group is offered only if ChunkExists holds for it in both streams.
            if (ChunkExists(source, destination, "tim", typeof(TimAChunk)))
            {
                if (measItem == null)
                {
                    measItem = picker.AddItem(Squid.Languages.Language.MeasurementAndStorage);
                }
                picker.AddItem(measItem, Goldfish.Languages.Language.Timer);
            }

            // The four integrator chunks, both peak chunks and the wand pages form one group; any
            // one of them being present is enough to offer it.
            if (ChunkExists(source, destination, "in1", typeof(IntAChunk))
                || ChunkExists(source, destination, "in2", typeof(IntAChunk))
                || ChunkExists(source, destination, "in3", typeof(IntAChunk))
                || ChunkExists(source, destination, "in4", typeof(IntAChunk))
                || ChunkExists(source, destination, "pk1", typeof(PeakAChunk))
                || ChunkExists(source, destination, "pk2", typeof(PeakAChunk))
                || ChunkExists(source, destination, "wnd", typeof(WndAChunk))
                )
            {
                if (measItem == null)
                {
                    measItem = picker.AddItem(Squid.Languages.Language.MeasurementAndStorage);
                }
                picker.AddItem(measItem, Goldfish.Languages.Language.IntegratorsPeakAndWandPages);
            }

            if (ChunkExists(source, destination, "oct", typeof(OctAChunk)))
            {
                if (measItem == null)
                {
                    measItem = picker.AddItem(Squid.Languages.Language.MeasurementAndStorage);
                }
                picker.AddItem(measItem, Goldfish.Languages.Language.Octave);
            }

            if (ChunkExists(source, destination, "usr", typeof(UsrAChunk)))
            {
                if (measItem == null)
                {
                    measItem = picker.AddItem(Squid.Languages.Language.MeasurementAndStorage);
                }
                picker.AddItem(measItem, Goldfish.Languages.Language.PersonPlaceProject);
               
            }
            // CheckAll is called only for a restore from this instrument's own backup.
            if (check)
            {
                picker.CheckAll();
            }
            // A null or false result skips all copying, but the flush below still runs.
            var dialog = picker.ShowDialog();
            if (dialog != null && dialog.Value)
            {
                // Checked items are matched by their localised label text, the same strings used
                // to create them.
                foreach (var chosen in picker.CheckedItems)
                {

                    

                    // The chunk object from the source replaces the live one, and the flush
                    // serialises it into settingsData.
                    if (chosen == Goldfish.Languages.Language.Timer)
                    {
                        if (ChunkExists(source, destination, "tim", typeof(TimAChunk)))
                        {
                            destination.Chunks["tim"] = source.Chunks["tim"];
                        }
                    }
                    else if (chosen == Goldfish.Languages.Language.IntegratorsPeakAndWandPages)
                    {
                        // The memory is cleared on a pool thread before the integrator, peak and
                        // wand chunks are copied.
                        var pp = new ProgressPopup(Goldfish.Languages.Language.ClearMemory);
                        pp.Status = Goldfish.Languages.Language.ClearingMemory;
                        pp.Show();
                        await Task.Run(() =>
                        {
                            this.instrument.ClearMemory();
                            
                        });
                        pp.Close();

                        // Each chunk is copied only if it exists with the right type in both
                        // streams, so a partly matching source copies what it can.
                        if (ChunkExists(source, destination, "in1", typeof(IntAChunk)))
                        {
                            destination.Chunks["in1"] = source.Chunks["in1"];
                        }
                        if (ChunkExists(source, destination, "in2", typeof(IntAChunk)))
                        {
                            destination.Chunks["in2"] = source.Chunks["in2"];
                        }
                        if (ChunkExists(source, destination, "in3", typeof(IntAChunk)))
                        {
                            destination.Chunks["in3"] = source.Chunks["in3"];
                        }
                        if (ChunkExists(source, destination, "in4", typeof(IntAChunk)))
                        {
                            destination.Chunks["in4"] = source.Chunks["in4"];
                        }
                        if (ChunkExists(source, destination, "pk1", typeof(PeakAChunk)))
                        {
                            destination.Chunks["pk1"] = source.Chunks["pk1"];
                        }
                        if (ChunkExists(source, destination, "pk2", typeof(PeakAChunk)))
                        {
                            destination.Chunks["pk2"] = source.Chunks["pk2"];
                        }
                        if (ChunkExists(source, destination, "wnd", typeof(WndAChunk)))
                        {
                            destination.Chunks["wnd"] = source.Chunks["wnd"];
                        }
                    }
                    else if (chosen == Goldfish.Languages.Language.Octave)
                    {
                        if (ChunkExists(source, destination, "oct", typeof(OctAChunk)))
                        {
                            destination.Chunks["oct"] = source.Chunks["oct"];
                        }
                    }
                    else if (chosen == Goldfish.Languages.Language.PersonPlaceProject)
                    {
                        if (ChunkExists(source, destination, "usr", typeof(UsrAChunk)))
                        {
                            destination.Chunks["usr"] = source.Chunks["usr"];
                        }
                    }
                }
            }

            // Runs even when the dialog was cancelled, so settingsData always reflects the live
            // chunks afterwards.
            destination.Flush();

            return needsRestart;
        }

        /// <summary>
        /// True only when both streams contain the name and both chunks are of the given type.
        /// Example: a source with "tim" and a destination without it gives false, so the Timer item
        /// is never offered.
        /// </summary>
        bool ChunkExists(SettingsStream source, SettingsStream destination, string name, Type type)
        {
            return source.Chunks.ContainsKey(name) && destination.Chunks.ContainsKey(name) && type.IsInstanceOfType(source.Chunks[name]) && type.IsInstanceOfType(destination.Chunks[name]);
        }

        /// <summary>
        /// Restores from a settings file fetched by CloudRestoreDialog. The rest works like the
        /// file restore, and the temporary file is deleted at the end.
        /// </summary>
        private async void mnuRestoreCloud_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CloudRestoreDialog(core, instrument.SerialNumber);
            if(dialog.ShowDialog()==true)
            {
                this.Cursor = Cursors.Wait;
                try
                {
                    
                    bool needsRestart;
                    // The cloud file holds raw settings bytes with no metadata header and is
                    // opened read-only.
                    using (SettingsStream source = new SettingsStream(dialog.GetFile(), System.IO.FileAccess.Read))
                    {
                        // The metadata uses this instrument's serial, so RestoreAndSave always
                        // shows the backup wording and pre-checks every item.
                        SettingsMetaData sourceMD = new SettingsMetaData() { SerialNumber = instrument.SerialNumber, Time = dialog.GetTime() };
                        
                        needsRestart = await RestoreAndSave(source, sourceMD);
                    }

                    // The field this.settingsData is sent, as in the file restore.
                    this.instrument.SetSettings("setting", Converter.BytesToHex(this.settingsData));

                    if (needsRestart)
                    {
                        this.instrument.Restart();
                    }
                    else
                    {
                        this.LoadFromInstrument();
                    }

                    // A failed delete of the downloaded file is ignored and does not count as a
                    // restore failure.
                    try
                    {
                        File.Delete(dialog.GetFile());
                    }
                    catch (Exception) { }
                }
                catch (Exception)
                {
                    if (this.ParentWindow != null)
                    {
                        this.ParentWindow.Close();
                    }
                }


                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Chooses the first of the six SPL max types not yet in the grid. Example: with LAFMax and
        /// LASMax present, the new row is LCFMax. When all six are used, First throws and the
        /// insert is cancelled.
        /// </summary>
        private void grdSplMax_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
        {
            try
            {
                // Contains uses SplMaxItem's Type-based equality, so a fresh item with the same
                // string counts as present.
                string newType = new string[] { "LAFMax", "LASMax", "LCFMax", "LCSMax", "LZFMax", "LZSMax" }
                .First(x => !grdSplMax.Items.Contains(new SplMaxItem(x)));

                e.NewObject = new SplMaxItem(newType);
            }
            catch (InvalidOperationException)
            {
                // Cancelling means no empty or duplicate row is ever added.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Deletes an SPL max row. A pending edit is committed first so the row count is current,
        /// and the grid's delete permission (more than one row) is respected.
        /// </summary>
        private void btnRem_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            object data = btn.DataContext;
            // The button's own grid is used for the commit and permission check; the row is then
            // removed from grdSplMax.
            var rg = btn.ParentOfType<RadGridView>();
            if (rg.RowInEditMode != null)
            {
                rg.RowInEditMode.CommitEdit();
            }

            // CanUserDeleteRows is false at one row, so the last row cannot be deleted.
            if (!rg.CanUserDeleteRows)
            {
                return;
            }

            // Remove works by Type equality, so it removes the row whose type matches this
            // button's row.
            grdSplMax.Items.Remove(data);

            // The limits are recalculated from the new row count, as in Load.
            grdSplMax.CanUserInsertRows = grdSplMax.Items.Count < 4;
            grdSplMax.CanUserDeleteRows = grdSplMax.Items.Count > 1;
        }

        /// <summary>
        /// After each edit the row limits are recalculated and the wand pages pick up the changed
        /// SPL max types.
        /// </summary>
        private void grdSplMax_RowEditEnded(object sender, Telerik.Windows.Controls.GridViewRowEditEndedEventArgs e)
        {
            grdSplMax.CanUserInsertRows = grdSplMax.Items.Count < 4;
            grdSplMax.CanUserDeleteRows = grdSplMax.Items.Count > 1;

            UpdateWandPages();
        }

        /// <summary>
        /// Chooses the first unused peak type, trying LC first, then LZ, then LA. When all three
        /// are present, First throws and the insert is cancelled.
        /// </summary>
        private void grdPeak_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
        {
            try
            {
                string newType = new string[] { "LCPeak", "LZPeak", "LAPeak" }
                .First(x => !grdPeak.Items.Contains(new PeakItem(x)));

                e.NewObject = new PeakItem(newType);
            }
            catch (InvalidOperationException)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Same flow as btnRem_Click for the peak grid, which holds one or two rows.
        /// </summary>
        private void btnRem2_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            object data = btn.DataContext;
            var rg = btn.ParentOfType<RadGridView>();
            if (rg.RowInEditMode != null)
            {
                rg.RowInEditMode.CommitEdit();
            }

            if (!rg.CanUserDeleteRows)
            {
                return;
            }
            // Remove matches on Type through PeakItem's equality.
            grdPeak.Items.Remove(data);

            grdPeak.CanUserInsertRows = grdPeak.Items.Count < 2;
            grdPeak.CanUserDeleteRows = grdPeak.Items.Count > 1;
        }

        /// <summary>
        /// Recalculates the peak row limits and rebinds the wand pages to the new peak types.
        /// </summary>
        private void grdPeak_RowEditEnded(object sender, Telerik.Windows.Controls.GridViewRowEditEndedEventArgs e)
        {
            grdPeak.CanUserInsertRows = grdPeak.Items.Count < 2;
            grdPeak.CanUserDeleteRows = grdPeak.Items.Count > 1;

            UpdateWandPages();
        }

        /// <summary>
        /// Replaces the grid's own row insert with a default 09:00 to 17:00 measurement opened in
        /// the editor overlay.
        /// </summary>
        private void grdTimers_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
        {
            // Cancelling stops the grid from creating its own row; the measurement is added to the
            // bound collection below instead.
            e.Cancel = true;
            var meas = new ScheduleItem(true);

            // No snapshot is kept, so cancelling the editor removes the new measurement instead of
            // restoring it.
            editedScheduleItem = null;
            EditTimer(meas);

            // Adding to the bound collection makes the grid show the new row.
            scheduledMeasurements.Add(meas);
            this.grdTimers.ExpandAllHierarchyItems();
            // The new entry counts toward the limits on measurements and tasks.
            this.CheckTimers();
        }

        /// <summary>
        /// Removing a measurement also removes its pauses, and frees task slots for new entries.
        /// </summary>
        private void btnRemTime_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            object data = btn.DataContext;

            scheduledMeasurements.Remove((ScheduleItem)data);

            this.CheckTimers();
        }

        /// <summary>
        /// The item is edited in place through binding, and a copy is kept so cancel can put the
        /// old values back.
        /// </summary>
        private void btnEditTime_Click(object sender, RoutedEventArgs e)
        {
            var item = (ScheduleItem)((Button)sender).DataContext;
            // The copy shares the Pauses collection, so only StartTime and Duration can be
            // restored.
            editedScheduleItem = new ScheduleItem(item);

            EditTimer(item);
        }

        /// <summary>
        /// Binds the timer overlay to the item, so its fields edit StartTime and Duration directly.
        /// </summary>
        private void EditTimer(ScheduleItem meas)
        {
            bdrEditTimer.DataContext = meas;
            bdrEditTimer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Adds a pause to the measurement that owns this nested grid and opens it in the pause
        /// editor, with no snapshot so cancel removes it again.
        /// </summary>
        private void grdTimers2_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
        {
            e.Cancel = true;
            // The nested grid's DataContext is the parent measurement.
            var grid = (ScheduleItem)e.OwnerGridViewItemsControl.DataContext;
            ScheduleItem pause = new ScheduleItem(false);

            // Places the pause halfway through the parent in whole hours: 09:00 for 8 h gives 8 /
            // 2 = 4, so the pause starts at 13:00. TimeSpan.Hours ignores whole days and the
            // integer division drops fractions.
            int durationTimeHours = (grid.EndTime - grid.StartTime).Value.Hours / 2;
            pause.StartTime = grid.StartTime.Value.Add(TimeSpan.FromHours(durationTimeHours));
            editedScheduleItem = null;
            EditPause(pause);

            // The parent's Pauses collection is the one bound to the nested grid, so the pause
            // appears at once.
            grid.Pauses.Add(pause);
            this.CheckTimers();
        }

        /// <summary>
        /// The parent measurement is found through the DataContext of the nested grid that holds
        /// the button.
        /// </summary>
        private void btnRemPause_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            object data = btn.DataContext;

            ((ScheduleItem)btn.ParentOfType<RadGridView>().DataContext).Pauses.Remove((ScheduleItem)data);
            this.CheckTimers();
        }

        /// <summary>
        /// Sets the insert limits on the timer grid and on each pause grid. It runs at Loaded
        /// priority so rows created by a collection change already exist when they are searched.
        /// </summary>
        private void CheckTimers()
        {
            // BeginInvoke queues the work, so changes made right after the call are included in
            // the count.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                bool allowInsert = true;
                int total = 0;
                foreach (var meas in scheduledMeasurements)
                {
                    // Each measurement adds Start and Stop, and each pause adds Pause and Resume,
                    // hence two tasks per item.
                    total += 1 + meas.Pauses.Count;
                }
                // Example: two measurements with one pause each give (1 + 1 + 1 + 1) * 2 = 8
                // tasks.
                total *= 2;

                if (total >= TimAChunk.TASKS)
                {
                    allowInsert = false;
                }

                // At most three measurements, and none once the task count has reached
                // TimAChunk.TASKS.
                this.grdTimers.CanUserInsertRows = scheduledMeasurements.Count < 3 & allowInsert;

                foreach (var meas in scheduledMeasurements)
                {
                    // Only rows with generated containers are updated; a row not yet generated is
                    // left as it is.
                    var row = grdTimers.GetRowForItem(meas);
                    if (row != null)
                    {
                        var grid = row.ChildrenOfType<RadGridView>().FirstOrDefault();
                        if (grid != null)
                        {
                            // Each measurement allows at most three pauses, within the same
                            // overall task limit.
                            grid.CanUserInsertRows = meas.Pauses.Count < 3 & allowInsert;
                        }
                    }
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Checks three rules in turn: every window ends after it starts, measurements do not
        /// overlap and stay within one day of the first start, and pauses do not overlap and lie
        /// strictly inside their measurement. Returns false if any rule fails; with removeInvalid
        /// the failing items are also removed.
        /// </summary>
        private bool ValidateTimers(bool removeInvalid = false)
        {
            bool allValid = true;
            // ToList lets items be removed from the collection while it is being checked.
            foreach (var meas in scheduledMeasurements.ToList())
            {
                if (meas.EndTime <= meas.StartTime)
                {
                    allValid = false;
                    if (removeInvalid)
                    {
                        scheduledMeasurements.Remove(meas);
                    }
                }
            }

            // Works on a sorted copy, so removals affect the collection but not this loop.
            var measSorted = scheduledMeasurements.OrderBy(x => x.StartTime).ToList();

            // measLastStart is set only from the first measurement, so the one-day limit is
            // measured from the earliest start.
            TimeSpan? measLastEnd = null;
            TimeSpan? measLastStart = null;

            foreach (var meas in measSorted)
            {
                if (measLastEnd == null && measLastStart == null)
                {
                    measLastEnd = meas.EndTime;
                    measLastStart = meas.StartTime;
                }
                else
                {
                    // Overlap example: 09:00 to 17:00 followed by 16:00 to 18:00 fails, because
                    // 16:00 ≤ 17:00. A start exactly at the previous end also fails.
                    if (meas.StartTime <= measLastEnd.Value)
                    {
                        allValid = false;
                        if (removeInvalid)
                        {
                            scheduledMeasurements.Remove(meas);
                        }
                    }
                    else if (meas.EndTime > measLastStart.Value.Add(TimeSpan.FromDays(1))) // overlap past midnight
                    {
                        // Example: the first measurement starts 09:00, so a later one may end at
                        // most at 1.09:00; a 20:00 start lasting 14 h ends at 1.10:00 and fails.
                        allValid = false;
                        if (removeInvalid)
                        {
                            scheduledMeasurements.Remove(meas);
                        }
                    }
                    // The next comparison uses this measurement's end even when it was removed.
                    measLastEnd = meas.EndTime;
                }
            }

            foreach (var meas in scheduledMeasurements)
            {
                // Pauses that end at or before their start are rejected first.
                foreach (var pause in meas.Pauses.ToList())
                {
                    if (pause.EndTime <= pause.StartTime)
                    {
                        allValid = false;
                        if (removeInvalid)
                        {
                            meas.Pauses.Remove(pause);
                        }
                    }
                }

                // Pause overlap uses the same rule as measurements: a pause must start after the
                // previous one ends.
                var pauseSorted = meas.Pauses.OrderBy(x => x.StartTime).ToList();

                TimeSpan? pauseLastEnd = null;
                TimeSpan? pauseLastStart = null;

                foreach (var pause in pauseSorted)
                {
                    if (pauseLastEnd == null && pauseLastStart == null)
                    {
                        pauseLastEnd = pause.EndTime;
                        pauseLastStart = pause.StartTime;
                    }
                    else
                    {
                        // A pause starting exactly when the previous one ends also counts as
                        // overlapping.
                        if (pause.StartTime <= pauseLastEnd.Value)
                        {
                            allValid = false;
                            if (removeInvalid)
                            {
                                meas.Pauses.Remove(pause);
                            }
                        }
                        pauseLastEnd = pause.EndTime;
                    }
                }

                // now check if any pauses are outside of the parent measurement

                foreach (var pause in meas.Pauses.ToList())
                {
                    // Copies are used, so shifting for the comparison does not change the stored
                    // pause.
                    var pauseStart = pause.StartTime.Value;
                    var pauseEnd = pause.EndTime.Value;

                    // For a parent that crosses midnight (EndTime has a Days part), a pause
                    // earlier than the parent's start belongs to the next day. Example: parent
                    // 22:00 plus 8 h ends 1.06:00; a 02:00 pause is compared as 1.02:00.
                    if (meas.EndTime.Value.Days > 0)
                    {
                        if (pauseStart < meas.StartTime)
                        {
                            pauseStart = pauseStart.Add(TimeSpan.FromDays(1));
                            pauseEnd = pauseEnd.Add(TimeSpan.FromDays(1));
                        }
                    }

                    // A pause must lie strictly inside its parent: starting at the parent's start
                    // or ending at its end fails.
                    if (pauseStart <= meas.StartTime || pauseEnd >= meas.EndTime)
                    {
                        allValid = false;
                        if (removeInvalid)
                        {
                            meas.Pauses.Remove(pause);
                        }
                    }
                }
            }


            // When removeInvalid is true, a false result can come with items already removed.
            return allValid;
        }

        /// <summary>
        /// Like btnEditTime_Click, this keeps a copy of the pause before editing it in place.
        /// </summary>
        private void btnEditPause_Click(object sender, RoutedEventArgs e)
        {
            var item = (ScheduleItem)((Button)sender).DataContext;
            editedScheduleItem = new ScheduleItem(item);
            EditPause(item);
        }

        /// <summary>
        /// Binds the pause overlay to the item, so its fields edit the pause directly.
        /// </summary>
        private void EditPause(ScheduleItem pause)
        {
            bdrEditPause.DataContext = pause;
            bdrEditPause.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// OK on the measurement editor. The whole schedule is checked without removing anything.
        /// On failure a warning is shown and the overlay stays open for correction.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The check covers every measurement and pause, not only the one being edited.
            if (ValidateTimers())
            {
                bdrEditTimer.DataContext = null;
                bdrEditTimer.Visibility = Visibility.Collapsed;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.TimerMeasurementOverlapWarning, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// OK on the pause editor, with the same whole-schedule check and the pause-specific
        /// warning.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (ValidateTimers())
            {
                bdrEditPause.DataContext = null;
                bdrEditPause.Visibility = Visibility.Collapsed;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.TimerPauseOverlapWarning, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Undoes the measurement edit: the edited object is removed and the snapshot, if there is
        /// one, goes back to the same index. A new measurement has no snapshot and is simply
        /// removed.
        /// </summary>
        private void btnTimerCancel_Click(object sender, RoutedEventArgs e)
        {
            var meas = (ScheduleItem)bdrEditTimer.DataContext;
            int i = scheduledMeasurements.IndexOf(meas);
            scheduledMeasurements.RemoveAt(i);
            // The snapshot is a separate object, so the edited one is not reused.
            if (editedScheduleItem != null)
            {
                scheduledMeasurements.Insert(i, editedScheduleItem);
            }

            bdrEditTimer.DataContext = null;
            bdrEditTimer.Visibility = Visibility.Collapsed;
            this.CheckTimers();
        }

        /// <summary>
        /// Finds the measurement that holds the edited pause and puts the snapshot back in its
        /// place, or just removes a new pause. The loop stops at the first match.
        /// </summary>
        private void btnPauseCancel_Click(object sender, RoutedEventArgs e)
        {
            foreach (var meas in scheduledMeasurements)
            {
                // Contains uses reference equality, because ScheduleItem does not override Equals.
                if (meas.Pauses.Contains((ScheduleItem)bdrEditPause.DataContext))
                {
                    int i = meas.Pauses.IndexOf((ScheduleItem)bdrEditPause.DataContext);
                    meas.Pauses.RemoveAt(i);
                    if (editedScheduleItem != null)
                    {
                        meas.Pauses.Insert(i, editedScheduleItem);
                    }
                    break;
                }
            }
            bdrEditPause.DataContext = null;
            bdrEditPause.Visibility = Visibility.Collapsed;
            this.CheckTimers();
        }

        /// <summary>
        /// Prepares the new page overlay: three layouts and the names of all enabled integrators.
        /// The integrator choice starts empty and disabled until a layout that needs it is picked.
        /// </summary>
        private void btnNewPage_Click(object sender, RoutedEventArgs e)
        {
            // Only these three templates can be created here; Disabled is used only for padding in
            // Save.
            cmbPageLayout.ItemsSource = new PageTemplate[] { PageTemplate.NumbersOnly, PageTemplate.NumbersAndTitle, PageTemplate.BigNumber };
            cmbPageLayout.SelectedIndex = 0;

            var integStrings = new List<string>();
            // Null slots are skipped, so list positions need not match slot numbers;
            // btnNewPageOK_Click maps the name back to a slot.
            foreach (Integrator integ in integrators)
            {
                if (integ != null)
                {
                    integStrings.Add(integ.FriendlyName);
                }
            }
            cmbPageIntegrator.ItemsSource = integStrings;
            // No integrator is preselected, so a layout that needs one cannot be confirmed until
            // the user picks it.
            cmbPageIntegrator.SelectedIndex = -1;
            cmbPageIntegrator.IsEnabled = false;

            bdrNewPage.Visibility = Visibility.Visible;
        }

        private void btnNewPageCancel_Click(object sender, RoutedEventArgs e)
        {
            bdrNewPage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Creates the page from the overlay. NumbersOnly needs no integrator and stores 0, while
        /// the other two layouts need one, mapped by name to a 1-based slot number. Example: the
        /// name in slot index 1 gives IntegratorNumber 2.
        /// </summary>
        private void btnNewPageOK_Click(object sender, RoutedEventArgs e)
        {
            if (cmbPageLayout.SelectedItem == null)
            {
                return;
            }

            var newPageLayout = (PageTemplate)cmbPageLayout.SelectedItem;
            int newPageIntegrator = 0;

            // Without a chosen integrator, the overlay stays open and nothing is added.
            if (newPageLayout == PageTemplate.NumbersAndTitle || newPageLayout == PageTemplate.BigNumber)
            {
                if (cmbPageIntegrator.SelectedItem == null)
                {
                    return;
                }

                // The first slot whose FriendlyName matches wins; SelectIntegrator keeps names
                // unique across slots.
                for (int i = 0; i < integrators.Count; i++)
                {
                    if (integrators[i] != null && integrators[i].FriendlyName == (cmbPageIntegrator.SelectedItem as string))
                    {
                        newPageIntegrator = i + 1;
                        break;
                    }
                }
            }

            this.bdrNewPage.Visibility = Visibility.Collapsed;

            // UpdateWandPages then numbers the page and binds it to the integrators and
            // measurement lists.
            var page = new WandPage() { PageType = newPageLayout, IntegratorNumber = newPageIntegrator };
            this.wandPages.Add(page);

            this.UpdateWandPages();

            lstWandPageSettings.Items.Refresh();
        }

        /// <summary>
        /// Enables the integrator choice only for layouts that show an integrator's values.
        /// </summary>
        private void cmbPageLayout_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var p = (PageTemplate)cmbPageLayout.SelectedItem;
            cmbPageIntegrator.IsEnabled = p == PageTemplate.NumbersAndTitle || p == PageTemplate.BigNumber;
        }

        /// <summary>
        /// Removes a wand page through the RemovePageCommand resource, keeping at least one page,
        /// and then renumbers the rest.
        /// </summary>
        private void RemovePage(object obj)
        {
            // Repeats the command's can-execute test in case the command runs without it.
            if (wandPages.Count <= 1)
            {
                return;
            }
            if (obj is WandPage)
            {
                wandPages.Remove(obj as WandPage);

                this.UpdateWandPages();

                lstWandPageSettings.Items.Refresh();
            }
        }

        /// <summary>
        /// Turning the timer on with no day ticked selects all seven days, so the schedule applies
        /// to some day.
        /// </summary>
        private void chkTimer_Checked(object sender, RoutedEventArgs e)
        {

            // The check needs every day box to have a value; a null IsChecked would throw.
            if (!chkTimerMon.IsChecked.Value && !chkTimerTue.IsChecked.Value && !chkTimerWed.IsChecked.Value && !chkTimerThu.IsChecked.Value && !chkTimerFri.IsChecked.Value && !chkTimerSat.IsChecked.Value && !chkTimerSun.IsChecked.Value)
            {
                chkTimerMon.IsChecked = true;
                chkTimerTue.IsChecked = true;
                chkTimerWed.IsChecked = true;
                chkTimerThu.IsChecked = true;
                chkTimerFri.IsChecked = true;
                chkTimerSat.IsChecked = true;
                chkTimerSun.IsChecked = true;
            }
        }

        /// <summary>
        /// Puts the instrument into transport mode after a confirmation whose default button is No.
        /// The recording flag is cleared before the command is sent.
        /// </summary>
        private void button_Click_2(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show(Goldfish.Languages.Language.TransportModeWarning, Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
            {
                // The command is sent through the base instrument class.
                this.instrument.IsRecordingData = false;
                ((InstrumentBase)this.instrument).CustomCommand("TransportMode");
            }
        }
        /// <summary>
        /// Both handlers act at once; Update sets which of the two buttons is enabled.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            this.instrument.StartMeasurement();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            this.instrument.StopMeasurement();
        }

        /// <summary>
        /// Starts a calibration and shows it as running with the pressed button and a wait cursor
        /// until the completion event arrives.
        /// </summary>
        private void btnCalibrate_Click(object sender, RoutedEventArgs e)
        {

            // The completion handler is attached right after the start call and removes itself
            // when it runs.
            instrument.StartCalibration(CalibrationType.InstrumentOnly, CalibrationCorrectionType.Close);
            instrument.CalibrationComplete += Instrument_CalibrationComplete;
            btnCalibrate.IsChecked = true;
            btnCalibrate.Cursor = Cursors.Wait;

        }



        /// <summary>
        /// Handles the calibration result. The button is reset on the UI thread, and on success the
        /// settings are reloaded so the message shows the new offset from the "cal" chunk.
        /// </summary>
        private void Instrument_CalibrationComplete(InstrumentBase sender, bool success, string status, float correction)
        {
            // Detaching first means each click's subscription handles exactly one completion.
            this.instrument.CalibrationComplete -= Instrument_CalibrationComplete;
            // BeginInvoke puts the UI work on the control's dispatcher whichever thread raised the
            // event.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                btnCalibrate.IsChecked = false;
                btnCalibrate.Cursor = Cursors.Arrow;
                if (success)
                {
                    // The reload must come before the message, because calibrationOffset is only
                    // updated by Load.
                    this.LoadFromInstrument();
                    System.Windows.Forms.MessageBox.Show("Calibration Successful, new offset: " + calibrationOffset.ToString("0.00") + "dB", Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Calibration Failed", Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }));
        }

        /// <summary>
        /// The schedule dialog receives the live collection, so schedules it adds appear in the
        /// list at once and Save writes them.
        /// </summary>
        private void btnNewSchedule_Click(object sender, RoutedEventArgs e)
        {
            var schedWindow = new Badger.BadgerSchedule(this.scheduledMeasurementsPulsar);
            schedWindow.ShowDialog();
        }

        /// <summary>
        /// Clearing the list means the next Save writes only Disabled entries to the "ptm" tasks.
        /// </summary>
        private void btnClearSchedules_Click(object sender, RoutedEventArgs e)
        {
            this.scheduledMeasurementsPulsar.Clear();
        }

        private void chkTimerPulsar_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
