using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Data
{

    /// <summary>
    /// Represents a measurement that has been taken on an instrument.
    /// It contains all the result values and links to the measurement's grouping information (such as instrument IDs, project IDs, and person IDs to match those from the Goldfish system).
    /// This class uses the MeasurementBase class to display audio and time-history information.
    /// 
    /// This class should be non-abstract, as all Squid.Measurement instances are expected to be able to be displayed in Goldfish.
    /// </summary>
    [Serializable()]
    public class GoldfishMeasurement : MeasurementBase, IComparable, INotifyPropertyChanged
    {
        /// <summary>
        /// Namespace for GenerateUniqueId. Changing it changes every UniqueId derived from it.
        /// </summary>
        private static readonly Guid MEASUREMENT_NAMESPACE = Guid.Parse("c2a43d59-4051-4027-b305-d2b900034bba");   // Randomly generated

        private int id;
        /// <summary>
        /// Gets a unique identifier for this measurement.
        /// </summary>
        public virtual int Id { get { return id; } set { id = value; } }

        /// <summary>
        /// GUID unique identifier, particularly useful for Mobile Goldfish.
        /// Uses the measurement instrument serial, date / time it was taken (to the second), and it's duration as the key.
        /// Uses a v5 GUID to ensure it's the same per measurement.
        /// </summary>
        private Guid uniqueId;

        /// <summary>
        /// The measurement name.
        /// </summary>
        private string name;
        /// <summary>
        /// Gets the name of the measurement.
        /// </summary>
        public virtual string Name
        {
            get
            {
                // Never returns null; Description and the file name builders rely on that.
                return (name == null) ? "" : name;
            }
            set
            {
                name = value;
                // TabHeader and Description are derived from Name, so bindings to them are
                // notified too.
                InvokePropertyChanged("Name");
                InvokePropertyChanged("TabHeader");
                InvokePropertyChanged("Description");
            }
        }
        private string oldName;
        /// <summary>
        /// Gets the last stored name of this measurement.
        /// </summary>
        public virtual string OldName
        {
            get
            {
                return (oldName == null) ? "" : oldName;
            }
            set
            {
                oldName = value;
            }
        }
        /// <summary>
        /// Gets a filename for this measurement, for storage in .mtp files.
        /// </summary>
        public String MtpFileName
        {
            get
            {
                // Characters not allowed in file names become '_'. An empty name leaves out the
                // name part.
                String dateTime = StartTime.ToString("yyyy-MM-dd HHmm");
                String name = Name;
                if (name != null && name.Length > 0)
                {
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        name = name.Replace(c, '_');
                    }
                    return "Measurement " + name + " - " + dateTime + ".mtp";
                }
                else
                {
                    return "Measurement " + dateTime + ".mtp";
                }
            }
        }

        /// <summary>
        /// The measurement place.
        /// </summary>
        private Place place;
        /// <summary>
        /// Gets the place in which the measurement was taken.
        /// </summary>
        public virtual Place Place
        {
            get
            {
                return place;
            }
            set
            {
                place = value;
            }
        }
        /// <summary>
        /// The measurement group, if there is one (otherwise null).
        /// </summary>
        private List<GoldfishGroup> groups;
        /// <summary>
        /// Gets the measurement group, or null if there is no specified group in which this measurement has been taken.
        /// Sets or adds the measurement group.
        /// </summary>
        public virtual GoldfishGroup Group
        {
            get
            {
                // groups is created in the constructor and never replaced, so this never throws.
                // It returns null only when the list is empty.
                return (groups.Count > 0 ? groups[0] : null);
            }
            set
            {
                // Replaces the first group rather than appending. Storing null leaves Count at 1
                // while Group returns null.
                if (groups.Count > 0)
                {
                    groups[0] = value;
                }
                else
                {
                    groups.Add(value);
                }
            }
        }
        /// <summary>
        /// Gets all the groups for this measurement.
        /// Normally only one group is used, however when exporting multiple there can be multiple id entries for groups.
        /// </summary>
        public virtual List<GoldfishGroup> Groups { get { return groups; } }

        /// <summary>
        /// The measurement person, if there is one (otherwise null).
        /// </summary>
        private Person person;
        /// <summary>
        /// Gets the measurement person, or null if there is no specified person for this measurement.
        /// </summary>
        public virtual Person Person
        {
            get
            {
                return person;
            }
            set
            {
                person = value;
            }
        }
        /// <summary>
        /// The time at which this measuremnet started.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Gets the time at which this measuremnet started.
        /// </summary>
        public override DateTime StartTime
        {
            get
            {
                return startTime;
            }
            set
            {
                startTime = value;
            }
        }
        /// <summary>
        /// The time at which the measurement ended.
        /// </summary>
        private DateTime endTime;
        /// <summary>
        /// Gets the time at which the measurement ended.
        /// </summary>
        public override DateTime EndTime
        {
            get
            {
                return endTime;
            }
            set
            {
                endTime = value;
            }
        }
        /// <summary>
        /// Gets the date that the measurement started.
        /// </summary>
        public DateTime Date
        {
            get
            {
                return StartTime.Date;
            }
        }
        /// <summary>
        /// Gets the time of day that the measurement started.
        /// </summary>
        public TimeSpan TimeOfDay
        {
            get
            {
                return StartTime.TimeOfDay;
            }
        }
        /// <summary>
        /// Gets the length of this measurement in time.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                // For dose-badge-2 measurements with a non-zero integration duration, that
                // duration replaces the start-to-end span. Every exposure and dose value in
                // PreCalculateExtraValues uses this property.
                if (Type.HasFlag(GoldfishMeasurementType.doseBadge2Flag) && IntegrationDuration != TimeSpan.Zero)
                {
                    return IntegrationDuration;
                }
                return TotalDuration;
            }
        }
        /// <summary>
        /// Gets the total length of the measurement
        /// </summary>
        public TimeSpan TotalDuration { get { return EndTime.Subtract(StartTime); } }
        /// <summary>
        /// The time at which the integration ended
        /// If none is set, or a duration of zero is stored, this will return TimeSpan.Zero
        /// </summary>
        private TimeSpan integrationDuration;

        /// <summary>
        /// Gets the time at which the integration ended.
        /// </summary>
        public virtual TimeSpan IntegrationDuration
        {
            get
            {
                return integrationDuration;
            }
            set
            {
                integrationDuration = value;
            }
        }
        /// <summary>
        /// Whether or not the measurement has been marked as a favourite.
        /// </summary>
        private bool favourite;
        /// <summary>
        /// Gets whether this measurement has been marked as a favourite.
        /// </summary>
        public virtual bool Favourite
        {
            get
            {
                return favourite;
            }
            set
            {
                favourite = value;
            }
        }
        /// <summary>
        /// The measurement type.
        /// </summary>
        private GoldfishMeasurementType type;
        /// <summary>
        /// Gets the type of measurement.
        /// </summary>
        public virtual GoldfishMeasurementType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }
        private int sequenceNum;

        public virtual int SequenceNum
        {
            get
            {
                return sequenceNum;
            }
            set
            {
                sequenceNum = value;
            }
        }
        private string paramData;

        public virtual string ParameterData
        {
            get { return paramData; }
        }

        /// <summary>
        /// The project associated with this measurement /group, if there is one (otherwise null).
        /// </summary>
        private Project project;
        /// <summary>
        /// Gets the project associated with this measurement, or null if there is no specified project.
        /// </summary>
        public virtual Project Project
        {
            get
            {
                return project;
            }
            set
            {
                project = value;
            }
        }
        /// <summary>
        /// The instrument associated with this measurement, if there is one (otherwise null).
        /// </summary>
        private string instrument;
        /// <summary>
        /// Gets the serial number of the instrument of this measurement, or null if there is no specified instrument.
        /// </summary>
        public virtual string Instrument
        {
            get
            {
                return instrument;
            }
            set
            {
                instrument = value;
            }
        }

        private string instrument2;

        public virtual string Instrument2
        {
            get
            {
                return instrument2;
            }
            set
            {
                instrument2 = value;
            }
        }

        private string instrumentType;
        /// <summary>
        /// The model of the instrument and how it was used during this measurement, such as "Noise at Work",
        /// "Environmental", "Dose Badge" or "Noise Nuisance" 
        /// </summary>
        public virtual string InstrumentType
        {
            get
            {
                return instrumentType;
            }
            set
            {
                instrumentType = value;
            }
        }

        /// <param name="dict"></param>
        /// <returns>instrument, if available in dictionary, combined with the type from the goldfish instrument object.
        /// otherwise just returns instrument</returns>
        public string GetInstrumentWithType(Dictionary<string, GoldfishInstrument> dict)
        {
            if (Instrument != null)
            {
                if (dict.ContainsKey(Instrument))
                {
                    return Instrument + ", " + dict[Instrument].type;
                }
            }
            return Instrument;
        }

        /// <param name="dict"></param>
        /// <returns>instrument, if available in dictionary, combined with the type from the goldfish instrument object.
        /// otherwise just returns instrument</returns>
        public string GetInstrument2WithType(Dictionary<string, GoldfishInstrument> dict)
        {
            if (Instrument2 != null)
            {
                if (dict.ContainsKey(Instrument2))
                {
                    return Instrument2 + ", " + dict[Instrument2].type;
                }
            }
            return Instrument2;
        }
        /// <summary>
        /// The date at which the instrument was last factory calibrated.
        /// </summary>
        private DateTime lastFactoryCal;
        /// <summary>
        /// Gets the date at which the instrument was last factory calibrated.
        /// </summary>
        public virtual DateTime LastFactoryCalibration
        {
            get
            {
                return lastFactoryCal;
            }
        }
        /// <summary>
        /// Gets the calibration ID for the calibration before this measurement.
        /// </summary>
        private int calibrationBefore;
        /// <summary>
        /// Gets the calibration ID for the calibration before this measurement.
        /// </summary>
        public virtual Int32 CalibrationBefore
        {
            get
            {
                return calibrationBefore;
            }
        }
        /// <summary>
        /// Gets the calibration ID for the calibration after this measurement.
        /// </summary>
        private int calibrationAfter;
        /// <summary>
        /// Gets the calibration ID for the calibration after this measurement.
        /// </summary>
        public virtual Int32 CalibrationAfter
        {
            get
            {
                return calibrationAfter;
            }
        }
        /// <summary>
        /// The calibration object preceeding this measurement.
        /// </summary>
        private Calibration calibrationBeforeObject;
        /// <summary>
        /// The calibration object preceeding this measurement.
        /// </summary>
        public Calibration CalibrationBeforeObject { get { return calibrationBeforeObject; } set { calibrationBeforeObject = value; } }
        /// <summary>
        /// The calibration object following this measurement.
        /// </summary>
        private Calibration calibrationAfterObject;
        /// <summary>
        /// The calibration object following this measurement.
        /// </summary>
        public Calibration CalibrationAfterObject { get { return calibrationAfterObject; } set { calibrationAfterObject = value; } }

        /// <summary>
        /// Gets whether the measurement went overload.
        /// </summary>
        private bool overload;
        /// <summary>
        /// Gets whether the measurement went overload.
        /// </summary>
        public virtual bool Overload
        {
            get
            {
                return overload;
            }
        }
        /// <summary>
        /// Gets whether the measurement had a low battery.
        /// </summary>
        private bool lowBattery;
        /// <summary>
        /// Gets whether the measurement had a low battery.
        /// </summary>
        public virtual bool LowBattery
        {
            get
            {
                return lowBattery;
            }
        }

        /// <summary>
        /// True if the measurement had been already downloaded via usb/bluetooth
        /// </summary>
        private bool downloadFinalised;
        /// <summary>
        /// Gets whether the measurement had already been downloaded via usb/bluetooth.
        /// </summary>
        public virtual bool DownloadFinalised
        {
            get
            {
                return downloadFinalised;
            }
        }
        /// <summary>
        /// Stores any additional values for the measurement that have not been read into this.
        /// </summary>
        private SortedDictionary<string, AcousticValue> detail;
        /// <summary>
        /// Gets a dictionary of additional values for the measurement.
        /// </summary>
        public virtual IDictionary<String, AcousticValue> Detail
        {
            get
            {
                // Before loading, this returns a new empty dictionary on each read, so anything
                // added to it is discarded.
                return detail == null ? new Dictionary<string, AcousticValue>() : (IDictionary<string, AcousticValue>)detail;
            }
        }
        /// <summary>
        /// Gets whether or not the Detail dictionary has been loaded.
        /// </summary>
        public virtual bool IsDetailLoaded
        {
            get
            {
                return detail != null;
            }
        }

        /// <summary>
        /// An array of LNs
        /// </summary>
        private AcousticValue[] lns;
        /// <summary>
        /// Gets an array of percentile measurements taken, such as L90 and L10.
        /// </summary>
        public virtual AcousticValue[] Lns
        {
            get
            {
                return lns;
            }
        }

        /// <summary>
        /// An A-weighted Leq measurement
        /// </summary>
        public float LAeq { get { return this.GetValueNum("LAeq"); } }
        /// <summary>
        /// A C-weighted Leq measurement
        /// </summary>
        public float LCeq { get { return this.GetValueNum("LCeq"); } }
        /// <summary>
        /// A Z-weighted Leq measurement
        /// </summary>
        public float LZeq { get { return this.GetValueNum("LZeq"); } }
        /// <summary>
        /// The maximum AF value
        /// </summary>
        public float LAFMax { get { return this.GetValueNum("LAFMax"); } }
        /// <summary>
        /// The maximum CPeak value
        /// </summary>
        public float LCPeak { get { return this.GetValueNum("LCPeak"); } }

        /// <summary>
        /// Returns the associated numerical value of a type of measurement.
        /// </summary>
        /// <param name="type">The type of value to get.</param>
        /// <returns>The associated numerical value of the measurement type.</returns>
        public float this[string type]
        {
            get
            {
                return GetValueNum(type);
            }
        }


        /// <summary>
        /// A missing or unparsable value reads as 0. Unless Show2DecimalPlaces is set, the value is
        /// rounded to one decimal place, so 85.46 becomes 85.5.
        /// </summary>
        private float GetValueNum(String value)
        {
            if (GetValue(value) == null)
            {
                return 0f;
            }
            try
            {
              if (Show2DecimalPlaces)
              {
                return GetValue(value).ToSingle();
              } else
              {
                return (float) Math.Round(GetValue(value).ToSingle(), 1);
              }
              
            }
            catch (FormatException)
            {
                //The value is invalid
                return 0f;
            }
        }

        /// <summary>
        /// Whether or not to show values to two decimal places.
        /// </summary>
        private bool show2decimalPlaces = true;
        public virtual bool Show2DecimalPlaces
        {
          get
          {
            return this.show2decimalPlaces;
          }
          set
          {
            this.show2decimalPlaces = value;
          }
        }
        /// <summary>
        /// The notes associated with this measurement during recording.
        /// </summary>
        private string notes;
        /// <summary>
        /// Gets the saved notes for this measurement.
        /// </summary>
        public virtual string Notes
        {
            get
            {
                return notes;
            }
            set
            {
                notes = value;
            }
        }
        /// <summary>
        /// Stores a thumbnail of a picture taken during the measurement.
        /// </summary>
        private ImageSource preview;
        /// <summary>
        /// Gets a thumbnail of a picture taken during the measurement.
        /// </summary>
        public virtual ImageSource Preview
        {
            get
            {
                return preview;
            }
        }
        public string LinkFile
        {
            get
            {
                return GetLinkFileWithName(Name);
            }
        }
        public string OldLinkFile
        {
            get
            {
                return GetLinkFileWithName(OldName);
            }
        }
        /// <summary>
        /// Gets a string that can be displayed in a tab control...
        /// </summary>
        public string TabHeader
        {
            get
            {
                // Roughly 8 pixels per character, with a floor of 16 so that maxLength - 8 never
                // drops below 8. With the default width of 200, maxLength is 25, and a
                // 40-character description shows its first 17 characters, "…", then its last 5.
                int maxLength = (int) (MaxTabWidth / 8); // onscreen pixels per letter is around 8
                if (maxLength < 16) { maxLength = 16; } //we will allways have 2 * 8 letters on upper and lower end (excluding the ... breakup with *8 then)
                string desc = Description;
                if (desc.Length <= maxLength) {
                    return desc;
                }
                else {
                    return desc.Substring(0, maxLength - 8) + "…" + desc.Substring(desc.Length - 5);
                } 
            }
        }

        double maxTabWidth = 200;

        public virtual double MaxTabWidth
        {
            get { return maxTabWidth; }
            set { 
                maxTabWidth = value;
                // TabHeader length depends on this width, so its bindings are refreshed.
                InvokePropertyChanged("TabHeader");
            }
        }

        private bool hasVoiceTag;

        public virtual bool HasVoiceTag
        {
            get { return hasVoiceTag; }
            set { hasVoiceTag = value; }
        }

        /// <summary>
        /// Gets a description of the measurement (a combination of date, time and name).
        /// </summary>
        public String Description
        {
            get
            {
                String dateTime;
                // "Today" and "Yesterday" are computed against DateTime.Now at each read, and no
                // change notification is raised when the day rolls over.
                if (this.StartTime.Date == DateTime.Now.Date)
                {
                    dateTime = SolvoZo.Goldfish.Languages.Language.Today + " " + this.StartTime.ToShortTimeString();
                }
                else if (this.StartTime.Date == DateTime.Now.Date.AddDays(-1))
                {
                    dateTime = Language.Yesterday + " " + this.StartTime.ToShortTimeString();
                }
                else
                {
                    dateTime = this.StartTime.ToShortDateString() + " " + this.StartTime.ToShortTimeString();
                }
                if (this.Name.Length > 0)
                {
                    return this.Name + " - " + dateTime;
                }
                else
                {
                    return dateTime;
                }
            }
        }

        /// <summary>
        /// Gets the list of integrators that were used in the measurement.
        /// This stores the first integrator as well as any additional integrators stored along with the measurement.
        /// This (as opposed to GetAllIntegrators()) does not check the instrument to see orther integrator options.
        /// </summary>
        private List<Integrator> integrators;

        /// <returns>a list of the integrators used to measure this measurement</returns>
        public override IList<Integrator> Integrators
        {
            get { return this.integrators; }
        }

        private List<Marker> markers;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the picture data saved with the measurement. Use the PictureThumbnail and PictureFull properties to get a WPF image.
        /// </summary>
        private Byte[] picture;
        /// <summary>
        /// Gets or sets the stored raw picture data. This is in .jpeg file format. Use the PictureFull or PictureThumbnail properties to get a WPF image.
        /// </summary>
        public virtual Byte[] Picture {
            get { return picture; }
            set { picture = value; }
        }
        /// <summary>
        /// Gets a thumbnail (128px wide) image of the picture associated with this measurement.
        /// </summary>
        public BitmapImage PictureThumbnail { get { return GetPicture(true); } }
        /// <summary>
        /// Gets the full-sized image of the picture associated with this measurement.
        /// </summary>
        public BitmapImage PictureFull { get { return GetPicture(false); } }
        
        /// <summary>
        /// A new image is decoded on every call. OnLoad makes EndInit read the whole stream, so the
        /// using block can dispose it before the image is shown. With only the width set, the
        /// thumbnail keeps the aspect ratio.
        /// </summary>
        private BitmapImage GetPicture(bool thumbnail) {
            if (Picture != null && Picture.Length > 0) {
                using (MemoryStream ms = new MemoryStream(Picture)) {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    if (thumbnail) {
                        img.DecodePixelWidth = 128;
                    }
                    img.StreamSource = ms;
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                    return img;
                }
            }
            else {
                return null;
            }
        }

        private int? snippletCount;

        /// <summary>
        /// Gets the number of snipplets recorded for this measurement. You may need to call GetSnippetCount to get this non-zero if the Detail hasn't been loaded.
        /// </summary>
        public virtual int SnippletCount { get { return (this.snippletCount.HasValue ? this.snippletCount.Value : 0); } }

        /// <summary>
        /// Returns true if this measurement has audio snippets recorded, false if it does not or it's not known.
        /// </summary>
        public virtual bool HasAudio { get { return (this.snippletCount.HasValue && this.snippletCount.Value > 0); } }

        /// <summary>
        /// A positive count is stored. Zero or less is stored only for audio-flagged measurements.
        /// Otherwise the count stays unknown, HasAudio stays false, and GetSnippetCount can still
        /// query it.
        /// </summary>
        internal virtual void SetSnippletCount(int count)
        {
            if (count > 0)
            {
                this.snippletCount = count;
            }
            else if (this.Type.HasFlag(GoldfishMeasurementType.AudioFlag)) // presumably in this case count will be 0, as there should be a OctaveAudio instead.
            {
                this.snippletCount = 0;
            }
        }

        private GpsPosition position;
        /// <summary>
        /// Gets the position the measurement was taken at.
        /// </summary>
        public virtual GpsPosition Position
        {
            get
            {
                return position;
            }
            set
            {
                position = value;
            }
        }

        private HearingDefender selectedDefender;

        public virtual HearingDefender SelectedDefender
        {
            get
            {
                return selectedDefender;
            }

            set
            {
                selectedDefender = value;
            }
        }

        private String defenderString;

        internal virtual String DefenderString
        {
            get
            {
                return defenderString;
            }

            set
            {
                defenderString = value;
            }
        }

        private String attachedFile;

        public virtual String AttachedFileName { get { return attachedFile; } }

        private Nullable<DateTime> lastModified;

        public virtual Nullable<DateTime> LastModified
        {
            get
            {
                return lastModified;
            }

            set
            {
                lastModified = value;
            }
        }

        /// <summary>
        /// groups and integrators are created here so Group, Groups and Integrators never return
        /// null.
        /// </summary>
        public GoldfishMeasurement()
        {
            // default, empty values for a new measurement
            this.id = 0;
            this.name = "";
            this.place = null;
            groups = new List<GoldfishGroup>();
            this.person = null;
            this.startTime = new DateTime();
            this.favourite = false;
            this.type = GoldfishMeasurementType.BasicFlag;
            this.project = null;
            this.detail = null;
            this.notes = "";
            this.instrument2 = null;
            this.preview = null;
            this.oldName = "";
            this.hasVoiceTag = false;
            this.calibrationBefore = 0;
            this.calibrationAfter = 0;
            this.lastFactoryCal = new DateTime();
            this.sequenceNum = -1;
            this.integrators = new List<Integrator>();
        }

        /// <summary>
        /// Invalid file name characters in the name become spaces, unlike MtpFileName, which uses
        /// '_'. Instrument is inserted unchanged, and a null Instrument leaves the text starting
        /// with " - ".
        /// </summary>
        private string GetLinkFileWithName(string name)
        {
            var dateTime = this.StartTime.ToString("yyyy-MM-dd HHmm");
            if (name != null && name.Length > 0)
            {
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(c, ' ');
                }
                return Instrument + " - " + name + " - " + dateTime + ".ntlink";
            }
            else
            {
                return Instrument + " - " + dateTime + ".ntlink";
            }
        }
        /// <summary>
        /// Gets a value.
        /// </summary>
        /// <param name="name">The name of the value to get.</param>
        /// <returns>The value, or null if the name was not valid.</returns>
        public AcousticValue GetValue(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return null;
            }
            else if (name.StartsWith("Ln"))
            {
                // "Ln" names index Lns from 1, so "Ln1" is Lns[0]. Numbers beyond Lns.Length,
                // unparsable numbers, or a null Lns give null.
                int num;
                if (Lns != null && int.TryParse(name.Substring(2), out num) && Lns.Length >= num)
                {
                    return Lns[num - 1];
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Lets callers pass "kHz" and still match keys stored with "KHz", such as "1KHz3".
                name = name.Replace("kHz", "KHz");
                if (Detail.ContainsKey(name))
                {
                    return Detail[name];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets a string that can be used as a top-level identifier (name) for debugging.
        /// </summary>
        /// <returns>The name of the measurement</returns>
        public override string ToString()
        {
            return this.Description;
        }

        /// <summary>
        /// Get the lists of additional information that are important when displaying the measurement, and clear the list afterwards if needed.
        /// </summary>
        /// <param name="core">The GoldfishCore instance to use when load markers, must not be null of forceReload is true.</param>
        /// <param name="forceReload">Set this to true if you want to reload from the view model</param>
        /// <returns></returns>
        public override List<Marker> GetTHAudioMarkers(Core core, bool forceReload = false)
        {
            // The list is cached and the same instance is returned until forceReload is set. core
            // must be a GoldfishCore, or the cast throws.
            if (this.markers == null | forceReload)
            {
                Marker[] markers = new Marker[0];
                ((GoldfishCore) core).LoadMarkers(this, ref markers);
                this.markers = new List<Marker>(markers);
            }
            return this.markers;
        }

        /// <summary>
        /// Loads more information from the database into this instance.
        /// </summary>
        /// <param name="connection">The database connection to get the values from. This is not opened or closed.</param>
        public virtual void LoadDetails(DBConnection connection)
        {
            if (IsDetailLoaded)
            {
                return;
            }
            try
            {

                // The connection is opened here and closed and disposed in finally, so the caller
                // cannot reuse it afterwards. A DBException is swallowed and may leave Detail
                // partly filled.
                connection.Open();
                bool noOverload = false;
                DBCommand cmd = new DBCommand("SELECT ID, LastFactoryCal, CalibrationBefore, CalibrationAfter, Picture, ParameterData, Latitude, Longitude, Defender, AttachedFileName FROM Measurement WHERE ID = @ID");
                cmd.AddParameter("@ID", Id);
                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    if (reader.Read())
                    {
                        // Must run before LoadValues. The flag it returns, taken from the
                        // measurement ParameterData, decides whether a leading '-' on a value
                        // marks overload.
                        noOverload = this.ReadMeasurementValues(reader);
                    }
                }
                // If no value rows exist, detail stays null and IsDetailLoaded stays false, so the
                // next LoadDetails call queries again.
                LoadValues(connection, noOverload);
                // Runs while the connection is still open, before finally closes it.
                GetSnippetCount(connection);
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            return;
        }

        /// <summary>
        /// Gets the number of snippets for this measurement (if any) and stores it in this instance. Use SnippetCount to get the result.
        /// You should use a shared DBConnection instance for getting multiple results, otherwise you are likely to crash the app.
        /// </summary>
        /// <param name="connection">The DBConnection to use. Must not be closed.</param>
        public void GetSnippetCount(DBConnection connection)
        {
            // Runs the query at most once per instance.
            if (this.snippletCount.HasValue)
            {
                return;
            }

            // Set before the query, so the count counts as known (zero) even if the query throws,
            // and it is not queried again.
            this.snippletCount = 0;

            DBCommand cmd = new DBCommand("SELECT COUNT(StartTime) FROM Audio WHERE Measurement = @Measurement");
            cmd.AddParameter("@Measurement", this.Id);
            using (DBReader reader = connection.ExecuteReader(cmd))
            {
                if (reader.Read())
                {
                    this.snippletCount = reader.GetInt(0); 
                }
            }
        }

        /// <summary>
        /// Column indices follow the SELECT in LoadDetails; index 0 (ID) is not read. Returns true
        /// when ParameterData contains "NoOL". In that case overload comes only from the "Overload"
        /// text, and value signs are not treated as markers.
        /// </summary>
        internal virtual bool ReadMeasurementValues(DBReader reader)
        {
            this.lastFactoryCal = reader.GetDateTime(1);
            this.calibrationBefore = reader.GetInt(2);
            this.calibrationAfter = reader.GetInt(3);
            this.picture = (Byte[])reader[4];
            this.paramData = reader.GetString(5);
            bool noOverload = (this.paramData != null && this.paramData.Contains("NoOL"));
            if (noOverload)
            {
                this.overload = paramData.Contains("Overload");
            }
            if (this.paramData != null && this.paramData.Contains("DLFinalised"))
            {
                this.downloadFinalised = true;
            }
            if (this.paramData != null && this.paramData.Contains("LowBattery"))
            {
                this.lowBattery = true;
            }
            // A position is built only when both latitude and longitude are non-null.
            if (reader[6] != null && reader[7] != null)
            {

                float dilution = 0f;
                // DOP is the text between "DOP=" (4 characters) and the next ';'. For example,
                // "DOP=1.5;" gives 1.5. With no ';' after it, the length goes negative, and the
                // resulting ArgumentOutOfRangeException is caught as ArgumentException, giving 0.
                if (this.paramData != null && this.paramData.Contains("DOP="))
                {
                    try
                    {
                        int DOPIndex = this.paramData.IndexOf("DOP=");
                        dilution = float.Parse(this.paramData.Substring(DOPIndex + 4, this.paramData.IndexOf(';', DOPIndex) - (DOPIndex + 4)));
                    }
                    catch (FormatException)
                    {
                        dilution = 0f;
                    }
                    catch (ArgumentException)
                    {
                        dilution = 0f;
                    }
                }
                float altitude = 0f;
                // Same extraction as DOP, with the 9-character "Altitude=" prefix. An unparsable
                // or unterminated value gives 0.
                if (this.paramData != null && this.paramData.Contains("Altitude="))
                {
                    try
                    {
                        int altitudeIndex = this.paramData.IndexOf("Altitude=");
                        altitude = float.Parse(this.paramData.Substring(altitudeIndex + 9, this.paramData.IndexOf(';', altitudeIndex) - (altitudeIndex + 9)));
                    }
                    catch (FormatException)
                    {
                        altitude = 0f;
                    }
                    catch (ArgumentException)
                    {
                        altitude = 0f;
                    }
                }

                this.position = new GpsPosition((decimal)reader.GetDouble(6), (decimal)reader.GetDouble(7), (decimal)altitude, dilution);
            }
            this.defenderString = reader.GetString(8);
            this.attachedFile = reader.GetString(9);
            return noOverload;
        }


        private void LoadValues(DBConnection connection, bool noOverload)
        {
            DBCommand cmd = new DBCommand();
            cmd.CommandText = "SELECT Name, Value, Units, ParameterData FROM MeasurementValue WHERE Measurement=@Measurement";
            cmd.AddParameter("@Measurement", Id);
            using (DBReader reader = connection.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    string nameStr = reader.GetString(0);
                    string valueStr = reader.GetString(1);   // semi-colon delimited value
                    string units = reader.GetString(2);
                    string parameterData = reader.GetString(3);
                    ReadDetailValue(noOverload, nameStr, valueStr, units, parameterData);
                }
            }
            // Derived values need LAeq, LCeq and the integrators from all rows, so they are
            // computed only after every row is read.
            PreCalculateExtraValues();
        }

        /// <summary>
        /// One row may hold several values: names and values are split on ';' and paired by
        /// position. A name without a matching value throws IndexOutOfRangeException and is
        /// skipped. Empty names, such as after a trailing ';', are skipped too.
        /// </summary>
        internal virtual void ReadDetailValue(bool noOverload, string nameStr, string valueStr, String units, string parameterData)
        {
            if (this.detail == null)
            {
                // Key comparison and enumeration order come from SortHelper.ValueComparer, and
                // FindLns and display order depend on that order.
                this.detail = new SortedDictionary<string, AcousticValue>(new SortHelper.ValueComparer());
            }

            string[] names = nameStr.Split(';');
            string[] values = valueStr.Split(';');

            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    if (names[i].Length > 0)
                    {
                        if (names[i] == "31Hz" || names[i] == "32Hz")
                        { // some of them had a bug where 32Hz was written to the database
                            names[i] = "31.5Hz";
                        }
                        else if (names[i] == "32Hz3")
                        {
                            names[i] = "31.5Hz3";
                        }
                        // If this is an Leq time-based measurement, add in an integrator here.
                        if (names[i] == "LAeq" || names[i] == "LCeq" || names[i] == "LZeq" || names[i].StartsWith("Lavg"))
                        {
                            // Each distinct integrator, by CompleteEqualityComparer, is added once
                            // per measurement, built from the ParameterData of the row holding the
                            // Leq or Lavg value.
                            Integrator integrator = Integrator.FromDBParamData(parameterData);
                            if (!this.integrators.Contains(integrator, new Integrator.CompleteEqualityComparer()))
                            {
                                this.integrators.Add(integrator);
                            }
                        }

                        if (units == "Pa2h")
                        {
                            units = "Pa²h";
                        }
                        try
                        {
                            // A leading '-' marks overload for the whole measurement and is
                            // stripped from the value. When noOverload is true, negative values
                            // keep their sign.
                            if (!noOverload && values[i].StartsWith("-"))
                            {
                                this.overload = true;
                                values[i] = values[i].Remove(0, 1);
                            }
                            // LeqT1Max etc have extra information, which we need
                            if (names[i].StartsWith("LeqT"))
                            {
                                // Only LeqT* values and 1KHz3 keep the row ParameterData.
                                // DetectTone reads its criteria from the 1KHz3 one.
                                detail.Add(names[i], new AcousticValue(names[i], values[i], units, parameterData));
                            }
                            // 1kHz3 can also do this (for environmental color metric calc)
                            else if (names[i] == "1KHz3" && parameterData != null)
                            {
                                detail.Add(names[i], new AcousticValue(names[i], values[i], units, parameterData));
                            }
                            else
                            {
                                // Add throws on a duplicate key, so the first value read for a
                                // name wins.
                                detail.Add(names[i], new AcousticValue(names[i], values[i], units));
                            }
                        }
                        catch (ArgumentException)
                        {
                            // Duplicate key - ignore it
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Duplicate key - ignore it
                }
                catch (IndexOutOfRangeException)
                {
                    // Methods with no args
                }
            }
            // Sorted after every row, so the list is ordered whenever LoadValues reaches
            // PreCalculateExtraValues.
            this.integrators.Sort();
        }


        /// <summary>
        /// Each derived key is added only when absent, so values stored by the instrument take
        /// precedence and a repeated call adds nothing. The inputs come through GetValueNum, so
        /// they are rounded to one decimal place when Show2DecimalPlaces is false at this point.
        /// </summary>
        internal virtual void PreCalculateExtraValues()
        {
            // Projected Lex values
            if (Detail.ContainsKey("LAeq") && !Detail.ContainsKey("ProjLex30"))
            {
                // The whole projected set is gated on ProjLex30 alone. Seconds per key: 1800 is 30
                // minutes, 3600 is 1 hour, and so on up to 43200 for 12 hours. The key suffix is
                // hours, except ProjLex30, which is minutes.
                Detail.Add("ProjLex30", new AcousticValue("ProjLex30", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 1800, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex1", new AcousticValue("ProjLex1", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 3600, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex2", new AcousticValue("ProjLex2", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 7200, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex3", new AcousticValue("ProjLex3", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 10800, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex4", new AcousticValue("ProjLex4", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 14400, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex5", new AcousticValue("ProjLex5", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 18000, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex6", new AcousticValue("ProjLex6", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 21600, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex7", new AcousticValue("ProjLex7", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 25200, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex8", new AcousticValue("ProjLex8", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 28800, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex10", new AcousticValue("ProjLex10", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 36000, Integrator.ISO_LAEQ), 2), "dB"));
                Detail.Add("ProjLex12", new AcousticValue("ProjLex12", Math.Round(CalcHelper.GetLexFromLeq(LAeq, 43200, Integrator.ISO_LAEQ), 2), "dB"));
            }

            // C - A
            if (Detail.ContainsKey("LAeq") && Detail.ContainsKey("LCeq") && !Detail.ContainsKey("C-A"))
            {
                // For example, LCeq 92.3 and LAeq 85.1 give C-A 7.2.
                Detail.Add("C-A", new AcousticValue("C-A", Math.Round(LCeq - LAeq, 2), "dB"));
            }

            // Add LEPd / LEX8
            if (Detail.ContainsKey("LAeq") && !Detail.ContainsKey("LAE"))
            {
                // Duration is truncated to whole seconds, so 59.9 s counts as 59. For dose-badge-2
                // measurements, Duration is the integration duration.
                Detail.Add("LAE", new AcousticValue("LAE", Math.Round(CalcHelper.GetLeFromLeq(LAeq, (int)this.Duration.TotalSeconds), 2), "dB"));
            }
            if (Detail.ContainsKey("LCeq") && !Detail.ContainsKey("LCE"))
            {
                Detail.Add("LCE", new AcousticValue("LCE", Math.Round(CalcHelper.GetLeFromLeq(LCeq, (int)this.Duration.TotalSeconds), 2), "dB"));
            }
            if (Detail.ContainsKey("LZeq") && !Detail.ContainsKey("LZE"))
            {
                Detail.Add("LZE", new AcousticValue("LZE", Math.Round(CalcHelper.GetLeFromLeq(LZeq, (int)this.Duration.TotalSeconds), 2), "dB"));
            }
            if (Detail.ContainsKey("LAeq"))
            {
                if (!Detail.ContainsKey("LEPd"))
                {
                    // LEPd and LEX8 come from the same calculation and differ only by key.
                    Detail.Add("LEPd", new AcousticValue("LEPd", Math.Round(CalcHelper.GetLexFromLeq(LAeq, (int)this.Duration.TotalSeconds, Integrator.ISO_LAEQ), 2), "dB"));
                }
                if (!Detail.ContainsKey("LEX8"))
                {
                    Detail.Add("LEX8", new AcousticValue("LEX8", Math.Round(CalcHelper.GetLexFromLeq(LAeq, (int)this.Duration.TotalSeconds, Integrator.ISO_LAEQ), 2), "dB"));
                }

                // Dose
                if (!Detail.ContainsKey("Dose"))
                {
                    Detail.Add("Dose", new AcousticValue("Dose", Math.Round(CalcHelper.GetDoseFromLavg(LAeq, (int)this.Duration.TotalSeconds, Integrator.ISO_LAEQ), 3), "%"));
                }
            }

            // Do the above calc others
            foreach (Integrator integrator in this.integrators)
            {
                // We're only calculating the non-Leq version of the integrator, because we've already got Leq values in there.
                if (!integrator.IsLeqIntegrator && Detail.ContainsKey(integrator.LeqTypeString))
                {
                    float val = GetValue(integrator.LeqTypeString).ToSingle();
                    if (!Detail.ContainsKey("TWA" + integrator.AppendTypeString))
                    {
                        Detail.Add("TWA" + integrator.AppendTypeString, new AcousticValue("TWA" + integrator.AppendTypeString, Math.Round(CalcHelper.GetTwaFromLavg(val, (int)this.Duration.TotalSeconds, integrator), 2), "dB"));
                    }
                    if (!Detail.ContainsKey("Dose" + integrator.AppendTypeString))
                    {
                        Detail.Add("Dose" + integrator.AppendTypeString, new AcousticValue("Dose" + integrator.AppendTypeString, Math.Round(CalcHelper.GetDoseFromLavg(val, (int)this.Duration.TotalSeconds, integrator), 3), "%"));
                    }
                    if (!Detail.ContainsKey("EstDose" + integrator.AppendTypeString))
                    {
                        float dose = CalcHelper.GetDoseFromLavg(val, (int)this.Duration.TotalSeconds, integrator);
                        // The dose is scaled from the measured time to the criterion time. For
                        // example, 25 % over 7200 s with a criterionTime of 28800 gives 100 %.
                        Detail.Add("EstDose" + integrator.AppendTypeString, new AcousticValue("EstDose" + integrator.AppendTypeString, Math.Round((dose / this.Duration.TotalSeconds) * integrator.criterionTime, 3), "%"));
                    }
                }
            }

            // Runs last so Lns reflects the derived values as well.
            FindLns();
        }

        /// <summary>
        /// Computed once. If no prefix is found, lns stays null and the search is repeated on the
        /// next call.
        /// </summary>
        public void FindLns()
        {
            if (lns == null)
            {
                //Super-method for finding the LNs
                String prefix = "";
                // Preference order is Fast before Slow before Impulse before Leq, and A before C
                // before Z within each.
                if (Detail.ContainsKey("LAF1"))
                {
                    prefix = "LAF";
                }
                else if (Detail.ContainsKey("LCF1"))
                {
                    prefix = "LCF";
                }
                else if (Detail.ContainsKey("LZF1"))
                {
                    prefix = "LZF";
                }
                else if (Detail.ContainsKey("LAS1"))
                {
                    prefix = "LAS";
                }
                else if (Detail.ContainsKey("LCS1"))
                {
                    prefix = "LCS";
                }
                else if (Detail.ContainsKey("LZS1"))
                {
                    prefix = "LZS";
                }
                else if (Detail.ContainsKey("LAI1"))
                {
                    prefix = "LAI";
                }
                else if (Detail.ContainsKey("LCI1"))
                {
                    prefix = "LCI";
                }
                else if (Detail.ContainsKey("LZI1"))
                {
                    prefix = "LZI";
                }
                else if (Detail.ContainsKey("LAeq1"))
                {
                    prefix = "LAeq";
                }
                else if (Detail.ContainsKey("LCeq1"))
                {
                    prefix = "LCeq";
                }
                else if (Detail.ContainsKey("LZeq1"))
                {
                    prefix = "LZeq";
                }
                else
                {
                    //This could match things other than LAF/LCS etc. We want to find the most recommended type, so go strictly
                    foreach (var item in Detail)
                    {
                        if (item.Key.StartsWith("L"))
                        {
                            String weight;
                            if (item.Key[1] == 'A')
                            {
                                weight = "A";
                            }
                            else if (item.Key[1] == 'C')
                            {
                                weight = "C";
                            }
                            else if (item.Key[1] == 'Z')
                            {
                                weight = "Z";
                            }
                            else
                            {
                                continue;
                            }
                            String time = "";
                            if (item.Key[2] == 'F')
                            {
                                time = "F";
                            }
                            else if (item.Key[2] == 'S')
                            {
                                time = "S";
                            }
                            else if (item.Key[2] == 'I')
                            {
                                time = "I";
                            }
                            else
                            {
                                continue;
                            }
                            try
                            {
                                // Does it have a number after it?
                                float.Parse(item.Key.Substring(3));
                            }
                            catch (ArgumentNullException)
                            {
                                continue;
                            }
                            catch (FormatException)
                            {
                                continue;
                            }
                            // Success!
                            prefix = "L" + weight + time;
                        }
                    }
                    if (prefix == "")
                    {
                        return; // give up!
                    }
                }

                // The standard percentiles 1, 5, 10, 50, 90, 95 and 99 come first, then any other
                // Ln values with the prefix. "Ln1" in GetValue refers to position 0 of this order.
                List<AcousticValue> temp = new List<AcousticValue>();
                foreach (var item in Detail)
                {
                    if (item.Key == prefix + "1" || item.Key == prefix + "5" || item.Key == prefix + "10" || item.Key == prefix + "50" ||
                            item.Key == prefix + "90" || item.Key == prefix + "95" || item.Key == prefix + "99")
                    {
                        temp.Add(item.Value);
                    }
                }
                foreach (var item in Detail)
                {
                    if (item.Key.StartsWith(prefix) && CalcHelper.IsLnType(item.Key) &&
                            item.Key != prefix + "1" && item.Key != prefix + "5" && item.Key != prefix + "10" && item.Key != prefix + "50" &&
                            item.Key != prefix + "90" && item.Key != prefix + "95" && item.Key != prefix + "99")
                    {
                        temp.Add(item.Value);
                    }
                }
                lns = temp.ToArray();
            }
        }

        /// <summary>
        /// Gets the picture data for the measurement from the database.
        /// </summary>
        /// <param name="connection">The DBConnection to use to get the information.</param>
        public virtual void LoadPicture(DBConnection connection)
        {
            // LoadDetails already reads the Picture column, so nothing is queried once Detail is
            // loaded.
            if (detail != null)
            {
                // Return straight away, we've already got all we need
                return;
            }
            try
            {
                connection.Open();
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT Picture FROM Measurement WHERE ID=@ID";
                cmd.AddParameter("@ID", Id);
                DBReader reader = connection.ExecuteReader(cmd);
                if (reader.Read())
                {
                    this.picture = (Byte[])reader[0];
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return;
        }

        /// <summary>
        /// Gets the preview data for the measurement from the database.
        /// </summary>
        /// <param name="connection">The DBConnection to use to get the information.</param>
        public virtual void LoadPreview(DBConnection connection)
        {
            // Cleared first, so a failed or empty read leaves no preview. The decode happens after
            // the connection is closed.
            preview = null;
            byte[] image = null;
            try
            {
                connection.Open();
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT Preview FROM Measurement WHERE ID=@ID";
                cmd.AddParameter("@ID", Id);
                DBReader reader = connection.ExecuteReader(cmd);
                if (reader.Read())
                {
                    image = (Byte[])reader[0];
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            if (image != null && image.Length > 0)
            {
                using (MemoryStream ms = new MemoryStream(image))
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.StreamSource = ms;
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                    preview = img;
                }
            }
            return;
        }

        /// <summary>
        /// Gets the voice tag file for the measurement from the database.
        /// </summary>
        /// <param name="connection">The DBConnection to use to get the information.</param>
        /// <param name="parameterData">A string containing additional info from the database.</param>
        /// <returns>Any decompressed bytes stored.</returns>
        public byte[] LoadVoiceTag(DBConnection connection, out string parameterData)
        {
            parameterData = "";
            byte[] prows = null;
            try
            {
                connection.Open();
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT VoiceTag, ParameterData FROM Measurement WHERE ID=@ID";
                cmd.AddParameter("@ID", Id);
                DBReader reader = connection.ExecuteReader(cmd);
                if (reader.Read())
                {
                    prows = (Byte[])reader[0];
                    parameterData = reader.GetString(1);
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            // Bytes are decompressed only when the measurement ParameterData contains "GZIP";
            // otherwise they are returned as stored. The result is null when no row is read or a
            // DBException occurs.
            if (prows != null && parameterData != null && parameterData.Contains("GZIP"))
            {
                List<byte> prows2 = new List<byte>(prows.Length * 2);
                using (GZipStream compressionStream = new GZipStream(new MemoryStream(prows), CompressionMode.Decompress))
                {
                    byte[] buffer = new byte[65536];
                    // Reads in 64 KiB chunks until Read returns 0.
                    while (compressionStream.CanRead)
                    {
                        int count = compressionStream.Read(buffer, 0, buffer.Length);
                        if (count <= 0)
                        {
                            break;
                        }
                        for (int i = 0; i < count; i++)
                        {
                            prows2.Add(buffer[i]);
                        }
                    }
                }
                prows = prows2.ToArray();
            }
            return prows;
        }

        /// <returns>the file name for the image to display on the left side in the tab of the measurement. </returns>
        public string GetImageName()
        {
            String image = "measurement";
            // The exact doseBadge2 check comes first so it wins over the flag tests below. When
            // several flags are set, the order of the tests decides the icon.
            if (Type == GoldfishMeasurementType.doseBadge2)
            {
                image = "measurement_noisepen";
            }
            else if (Type.HasFlag(GoldfishMeasurementType.doseBadgeFlag))
            {
                image = "measurement_doseBadge";
            }
            else if (Type.HasFlag(GoldfishMeasurementType.doseBadge2Flag))
            {
                image = "measurement_doseBadge2";
            }
            else if (Type.HasFlag(GoldfishMeasurementType.AudioFlag))
            {
                image = "measurement_audio";
            }
            else if (Type.HasFlag(GoldfishMeasurementType.ThirdOctaveFlag))
            {
                image = "measurement_thirdoctave";
            }
            else if (Type.HasFlag(GoldfishMeasurementType.OctaveFlag))
            {
                image = "measurement_octave";
            }
            return image;
        }

        public string ImagePath
        {
            get
            {
                return ImageManager.GetPath(GetImageName());
            }
        }

        /// <summary>
        /// Equality and hash use Id only. Measurements that still have the constructor's Id of 0
        /// therefore all equal one another, and they collapse to one entry in hash-based
        /// collections.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is GoldfishMeasurement)
            {
                return this.Id.Equals((obj as GoldfishMeasurement).Id);
            }
            return false;
        }

        /// <summary>
        /// since we use IndexOf for deciding whether files have to be downloaded, we sometimes need equals with this exact behavior...
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool ExactEquals(object obj)
        {
            if (obj is GoldfishMeasurement)
            {
                return this.Id.Equals((obj as GoldfishMeasurement).Id);
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public Guid UniqueId
        {
            get
            {
                // Computed on first read and then cached, with Guid.Empty meaning not yet
                // computed. Later changes to Instrument, StartTime, EndTime or Type (which feeds
                // Duration) do not alter it.
                if (uniqueId == Guid.Empty)
                {
                    uniqueId = GenerateUniqueId(Instrument, StartTime, EndTime, Duration);
                }
                return uniqueId;
            }
        }

        /// <summary>
        /// The string built here is the only input besides MEASUREMENT_NAMESPACE. Changing the
        /// order of the parts, their formats or the namespace changes every id. "o" keeps full tick
        /// precision and the DateTimeKind marker, so the same instant held with a different Kind
        /// yields a different id. A null serial appends nothing.
        /// </summary>
        public static Guid GenerateUniqueId(string instrumentSerial, DateTime start, DateTime end, TimeSpan duration)
        {
            StringBuilder data = new StringBuilder();
            data.Append(start.ToString("o"));
            data.Append(end.ToString("o"));
            data.Append(instrumentSerial);
            data.Append(duration.ToString("c"));
            return GuidUtility.Create(MEASUREMENT_NAMESPACE, data.ToString());
        }

        public int CompareTo(object obj)
        {
            if (obj is GoldfishMeasurement)
            {
                // Orders by type, then start time, then Id. Anything that is not a measurement,
                // including null, throws.
                int cmp = this.Type.CompareTo((obj as GoldfishMeasurement).Type);
                if (cmp == 0)
                {
                    cmp = this.StartTime.CompareTo((obj as GoldfishMeasurement).StartTime);
                    if (cmp == 0)
                    {
                        return this.Id.CompareTo((obj as GoldfishMeasurement).Id);
                    }
                }
                return cmp;
            }
            throw new ArgumentException("Object is not a Measurement");
        }

        protected virtual void InvokePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// Flags tonal third-octave bands and returns one entry per band from
        /// OctaveHelper.GetThirdOctaveBands. All entries are false when the input length differs
        /// from that band count, or when Detail has no "1KHz3" value with ParameterData, because
        /// the criteria come from that ParameterData.
        /// </summary>
        public bool[] DetectTone(IList<float> thirdOctaveData, bool isDataAWeighted)
        {
            OctaveHelper.ThirdOctaveBand[] toctaves = OctaveHelper.GetThirdOctaveBands();
            if (thirdOctaveData.Count != toctaves.Length)
            {
                // Wrong size
                return new bool[toctaves.Length];
            }
            string[] data;
            if (Detail.ContainsKey("1KHz3") && Detail["1KHz3"].ParameterData != null)
            {
                data = Detail["1KHz3"].ParameterData.Split(';');
            }
            else
            {
                return new bool[toctaves.Length];
            }
            bool[] retVal = new bool[thirdOctaveData.Count];
            // "Improved" data carries five integer criteria in fields 1 to 5. int.Parse throws on
            // a malformed or absent field, and nothing here catches it.
            if (data[0] == "Improved")
            {
                int lowCriterion = int.Parse(data[1]);
                int midCriterion = int.Parse(data[2]);
                int high125Criterion = int.Parse(data[3]);
                int high2Criterion = int.Parse(data[4]);
                int ultraCriterion = int.Parse(data[5]);

                int minBin = 0;
                int mid1Min = 6; // 12.5Hz
                int mid2Min = 14; // 80 - 100Hz
                int high1Min = 19; // 1.25 - 2.5kHz
                int high2Min = 32; // 12.5 - 16KHz
                int maxBin = 35; // 25KHz is not audible

                for (int i = 0; i < thirdOctaveData.Count; i++)
                {
                    // For each third octave band:
                    float b0 = 0f;
                    float b1 = 0f;
                    float b2 = thirdOctaveData[i];
                    float b3 = 0f;
                    float b4 = 0f;

                    // Criterion by band index: above 32 uses ultraCriterion, 19 to 32
                    // high2Criterion, 14 to 18 high125Criterion, 6 to 13 midCriterion, and 0 to 5
                    // lowCriterion.
                    float localMin;
                    if (i > high2Min)
                    { // 12.5 - 16KHz use the ultra min
                        localMin = ultraCriterion;
                    }
                    else if (i >= high1Min)
                    { // 1.25 - 2.5kHz
                        localMin = high2Criterion;
                    }
                    else if (i >= mid2Min)
                    { // 80-100Hz 
                        localMin = high125Criterion;
                    }
                    else if (i >= mid1Min)
                    { // 12.5Hz
                        localMin = midCriterion;
                    }
                    else
                    { // The rest
                        localMin = lowCriterion;
                    }

                    // A criterion of zero turns detection off for its whole index range.
                    if (localMin == 0f)
                    {
                        retVal[i] = false;
                        continue;
                    }
                    // b0 and b1 are the two bands below, b3 and b4 the two above. A neighbour that
                    // would fall outside minBin..maxBin stays zero.
                    if (i > minBin + 1)
                    {
                        b0 = thirdOctaveData[i - 2];
                    }
                    if (i > minBin)
                    {
                        b1 = thirdOctaveData[i - 1];
                    }
                    if (i < maxBin)
                    {
                        b3 = thirdOctaveData[i + 1];
                    }
                    if (i < maxBin - 1)
                    {
                        b4 = thirdOctaveData[i + 2];
                    }
                    // The edge branches repeat the same tests using only the neighbours that exist
                    // at that end of the range.
                    if (i == minBin)
                    {
                        if (b2 - localMin >= b3)
                        {
                            retVal[i] = true;
                        }
                        else if (b3 - localMin >= b4 && (b2 - b3) >= 0 && (b2 - b3) <= 3)
                        {
                            retVal[i] = true;
                        }
                    }
                    else if (i == minBin + 1)
                    {
                        if (b2 - localMin >= b1 && b2 - localMin >= b3)
                        {
                            retVal[i] = true;
                        }
                        else if (b2 - localMin >= b3 && (b2 - b1) >= 0 && (b2 - b1) <= 3)
                        {
                            retVal[i] = true;
                        }
                        else if (b2 - localMin >= b1 && b3 - localMin >= b4 && (b2 - b3) >= 0 && (b2 - b3) <= 3)
                        {
                            retVal[i] = true;
                        }
                    }
                    else if (i == maxBin - 1)
                    {
                        if (b2 - localMin >= b1 && b2 - localMin >= b3)
                        {
                            retVal[i] = true;
                        }
                        else if (b2 - localMin >= b3 && b1 - localMin >= b0 && (b2 - b1) >= 0 && (b2 - b1) <= 3)
                        {
                            retVal[i] = true;
                        }
                        else if (b2 - localMin >= b1 && (b2 - b3) >= 0 && (b2 - b3) <= 3)
                        {
                            retVal[i] = true;
                        }
                    }
                    else if (i == maxBin)
                    {
                        if (b2 - localMin >= b1)
                        {
                            retVal[i] = true;
                        }
                        else if (b1 - localMin >= b0 && (b2 - b1) >= 0 && (b2 - b1) <= 3)
                        {
                            retVal[i] = true;
                        }
                    }
                    else
                    {
                        // A band is tonal when it beats both neighbours by localMin. It is also
                        // tonal when it forms a two-band tone: it beats one neighbour by localMin,
                        // the other neighbour lies 0 to 3 dB below it, and that neighbour beats
                        // its own outer neighbour by localMin. Example with localMin 5 and b0..b4
                        // = 50, 58, 60, 52, 50: 55 is below 58, but 55 ≥ 52, 53 ≥ 50 and 60 − 58 =
                        // 2, so the band is tonal.
                        if (b2 - localMin >= b1 && b2 - localMin >= b3)
                        {
                            retVal[i] = true;
                        }
                        else if (b2 - localMin >= b3 && b1 - localMin >= b0 && (b2 - b1) >= 0 && (b2 - b1) <= 3)
                        {
                            retVal[i] = true;
                        }
                        else if (b2 - localMin >= b1 && b3 - localMin >= b4 && (b2 - b3) >= 0 && (b2 - b3) <= 3)
                        {
                            retVal[i] = true;
                        }
                    }
                }
            }
            else
            {
                // Old check - only works for A-weighted readings
                if (!isDataAWeighted)
                {
                    // This branch ignores the criteria in ParameterData and uses fixed thresholds.
                    // It applies only to A-weighted data; other data gets all false.
                    return retVal;
                }

                int minBin = 6;    // SolvoZo.Betta.Data.Calculation.OctaveHelper.TOCTAVE_12500
                int mid1Min = 14; // 80 - 100Hz
                int mid2Min = 19; // 1.25 - 2.5kHz
                int maxBin = 32; // 12.5 - 16KHz

                // Only indices 6 to 32 can be flagged here. The band must beat both adjacent bands
                // by 15 dB for 6 to 13, 8 dB for 14 to 18, and 5 dB for 19 to 32.
                for (int i = 0; i < thirdOctaveData.Count; i++)
                {
                    if (i > maxBin)
                    {
                        retVal[i] = false;
                        continue;
                    }

                    // Adjust this number depending on range
                    float localMin;
                    if (i >= mid2Min)
                    {
                        // 12.5 - 16KHz
                        localMin = 5f;
                    }
                    else if (i >= mid1Min)
                    {
                        // 1.25 - 2.5kHz
                        localMin = 8f;
                    }
                    else if (i >= minBin)
                    {
                        // 80-100Hz
                        localMin = 15f;
                    }
                    else
                    {
                        retVal[i] = false;
                        continue;
                    }

                    // Index 32 reads index 33, so this branch needs at least 34 bands.
                    float target = thirdOctaveData[i];
                    float comparison1 = thirdOctaveData[i - 1];
                    float comparison2 = thirdOctaveData[i + 1];
                    if (target - localMin >= comparison1 && target - localMin >= comparison2)
                    {
                        retVal[i] = true;
                    }
                }
            }
            return retVal;
        }


        /// <returns>the defender.</returns>
        /// <param name="defenders">list of all defenders</param>
        public void LoadDefender(List<HearingDefender> defenders)
        {
            // An existing selection is kept.
            if (this.SelectedDefender != null)
            {
                // Already got it!
                return;
            }

            if (this.DefenderString != null && this.DefenderString.Length > 0)
            {
                foreach (HearingDefender defender in defenders)
                {
                    // Matches on Manufacturer followed directly by Name, the same text
                    // StoreDefender writes. The first match wins, and with no match
                    // SelectedDefender stays null.
                    if (this.DefenderString == defender.Manufacturer + defender.Name) {
                        this.SelectedDefender = defender;
                        return;
                    }
                }
            }
        }

        public void StoreDefender(DBConnection connection)
        {
            try
            {
                connection.Open();
                DBCommand cmd = new DBCommand("UPDATE Measurement SET Defender = @Defender WHERE ID = @ID");
                cmd.AddParameter("@ID", Id);
                // A null selection stores null in the Defender column. The connection is disposed
                // in finally.
                if (this.SelectedDefender != null) {
                    cmd.AddParameter("@Defender", this.SelectedDefender.Manufacturer + this.SelectedDefender.Name);
                } else
              {
                  cmd.AddParameter("@Defender", null);
              }
                connection.Execute(cmd);
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <param name="dict">instrument dictionary for serial numbers and types</param>
        /// <returns>the instrument family for iconography: doseMeter, noiseNuisance, environmental or noiseAtWork </returns>
        public string GetInstrumentFamily(Dictionary<string, GoldfishInstrument> dict)
        {
            if (Instrument != null)
            {
                // Unknown serials or a null type fall through to "NoiseAtWork", even for dose
                // badge measurement types. The type flags are checked only after a known,
                // non-environmental instrument.
                if (dict.ContainsKey(this.Instrument))
                {
                    string type = dict[Instrument].type;
                    if (type != null)
                    {
                        if (type.StartsWith("CR:199") || type.StartsWith("NNR"))
                        {
                            return "NoiseNuisance";
                        }
                        else if (type.StartsWith("CR:17") || type == "CR:191BE" || type == "CR:192BE" || type == "CR:193BE" || type == "CR:194BE" || type == "CR:191IC/TR" || type == "CR:191IT" || type == "CR:191TW" || type == "CR:191" || type == "CR:8161F" || type == "CR:8162F" || type == "CR:8161G" || type == "CR:8162G" || type == "CR:8161H" || type == "CR:8162H")
                        {
                            return "Environmental";
                        }
                        //do it by type
                        if (Type.HasFlag(GoldfishMeasurementType.doseBadgeFlag) || Type.HasFlag(GoldfishMeasurementType.doseBadge2Flag))
                        {
                            return "DoseMeter";
                        }
                        return "NoiseAtWork";
                    }
                }
            }
            return "NoiseAtWork";
        }

        /// <summary>
        /// One value of a measurement being placed in a comparison table: the converted value of
        /// the first (av1) or the other (av2) measurement and its detail category. AVEquals finds
        /// the table row (name, label, category) that the value belongs in.
        /// </summary>
        public class DetailCompareItem
        {
            public AcousticValue av1;
            public AcousticValue av2;
            public string category;

            public bool AVEquals(Tuple<string, string, string> row)
            {
                AcousticValue av = av1 ?? av2;
                return av != null && row.Item1 == av.Name && row.Item3 == category;
            }
        }

        /// <summary>
        /// Converts the acoustic value into readable human values: converts 'Hz' to 'Octave' for example
        /// Will look up the DisplayValue from the AcousticValue if this is present.
        /// </summary>
        /// <param name="av">The AcousticValue to convert</param>
        /// <param name="category">a out value</param>
        /// <param name="moveToInfo">a out value</param>
        /// <returns>acoustic value</returns>
        public static AcousticValue GetDetailCategoryAndConvertValue(AcousticValue av, out string category, out bool moveToInfo, IList<Integrator> integrators)
        {
            category = Language.Miscellaneous;
            moveToInfo = false;
            // Band names are checked first, so any value whose name ends in "Hz" or "Hz3" becomes
            // an octave entry under the band full name.
            if (av.Name.EndsWith("Hz", System.StringComparison.InvariantCulture))
            {
                category = Language._11Octave;
                return new AcousticValue(OctaveHelper.GetBand(x => x.StorageName == av.Name, OctaveHelper.GetOctaveBands()).FullName, av.Value, av.Units);
            }
            if (av.Name.EndsWith("Hz3", System.StringComparison.InvariantCulture))
            {
                category = Language._13Octave;
                return new AcousticValue(OctaveHelper.GetBand(x => x.StorageName == av.Name, OctaveHelper.GetThirdOctaveBands()).FullName, av.Value, av.Units);
            }
            if (av.Name.EndsWith("Peak"))
            {
                category = Language.Peak;
            }
            else if (av.Name == "LAIT3eq" || av.Name == "LAIT5eq" || av.Name == "LAFT3eq" || av.Name == "LAFT5eq")
            {
                category = "Takt-maximal";
            }
            else if (av.Name.EndsWith("eq") || av.Name.EndsWith("eqI") || av.Name.Contains("C-A"))
            {
                category = Language.Leq;
            }
            else if (av.Name == "LAFMax115Exceeded")
            {
                category = Language.Miscellaneous;
                // Only "True" or "true" shows as Yes; any other text shows as No.
                if (av.Value.ToString() == "True" || av.Value.ToString() == "true") 
                {
                    return new AcousticValue(av.Name, Language.Yes, "");
                } else
                {
                    return new AcousticValue(av.Name, Language.No, "");
                }               
            }
            else if (av.Name == "ResetTime")
            {
                category = Squid.Languages.Language.General;
                // Stored dates are parsed with Converter.INTERNAL_CULTURE and shown in the current
                // culture.
                return new AcousticValue(av.Name, DateTime.Parse(av.Value.ToString(), Converter.INTERNAL_CULTURE).ToLongTimeString(), "");
            }
            else if(av.Name == "ReaderLastFactoryCal")
            {
              category = Squid.Languages.Language.Calibration;
              moveToInfo = true; 
              return new AcousticValue(av.Name, DateTime.Parse(av.Value.ToString(), Converter.INTERNAL_CULTURE).ToShortDateString(), "");
            }
            else if (av.Name == "LeqT1Max" || av.Name == "LeqT2Max")
            {
                category = Language.MovingAverage;
                return new AcousticValue(MovingAverageHelper.GetTypeName_Display(av.Name, av.ParameterData), av.Value, av.Units);
            }
            else if (av.Name == "LeqT1MaxTime" || av.Name == "LeqT2MaxTime")
            {
                category = Language.MovingAverage;
                return new AcousticValue(MovingAverageHelper.GetTypeName_Display(av.Name, av.ParameterData), DateTime.Parse(av.Value.ToString(), Converter.INTERNAL_CULTURE).ToString(), "");
            }
            else if (av.Name.EndsWith("MaxTime"))
            {
                category = "SPL (" + Language.Max + ")";
                return new AcousticValue(av.Name, DateTime.Parse(av.Value.ToString(), Converter.INTERNAL_CULTURE).ToString(), "");
            }
            else if (av.Name.EndsWith("eqTime"))
            {
                category = Language.Leq;
                // For example, "LAeqTime" is shown as "Duration (LAeq)".
                return new AcousticValue(Squid.Languages.Language.Duration + " (" + av.Name.Replace("Time", ")"), av.Value, av.Units);
            }
            else if (av.Name.EndsWith("Time"))
            {
                category = Language._11Octave;
                // Remaining "...Time" names are treated as octave band durations. For example,
                // "1KTime" is shown as "Duration (1kHz)".
                return new AcousticValue(Squid.Languages.Language.Duration + " (" + av.Name.Replace("K", "k").Replace("Time", "Hz)"), av.Value, av.Units);
            }
            else if (av.Name.EndsWith("Time3"))
            {
                category = Language._13Octave;
                return new AcousticValue(Squid.Languages.Language.Duration + " (" + av.Name.Replace("K", "k").Replace("Time3", "Hz)"), av.Value, av.Units);
            }
            else if (av.Name == "Range")
            {
                category = Language.Storage;
                moveToInfo = true;
                return new AcousticValue(Language.Range, av.Value.ToString() + " dB", "");
            }
            else if (av.Name.Contains("Above"))
            {
                //With the Time or Duration (aboveULT)
                // Also got "aboveCeiling" (but not used anymore) and "above80" for Noise Nuisance
                category = Language.ULTExceedanceDuration;
            }
            else if (av.Name.Contains("ProjLex"))
            {
                category = Language.ProjectedExposure;
                // The value name doubles as the localisation key.
                return new AcousticValue(SolvoZo.Localisation.StringManager.GetString(av.Name), av.Value, av.Units);
            }
            else if (av.Name.Contains("LEPd") || av.Name.Contains("LEX8") || av.Name.Contains("LAE") || av.Name.Contains("LCE") || av.Name.Contains("LZE"))
            {
                category = Language.Exposure;
            }
            else if (av.Name.StartsWith("Lavg") || av.Name.Contains("Dose") || av.Name.Contains("Exp") || av.Name.StartsWith("TWA"))
            {
                // Values derived per integrator carry its AppendTypeString. The suffix is removed
                // here and the integrator name becomes the category.
                Integrator integrator = Integrator.GetIntegratorByTypeString(av.Name, integrators);
                if (integrator != default(Integrator))
                {
                    category = integrator.FriendlyName;
                    return new AcousticValue(av.Name.Replace(integrator.AppendTypeString, ""), av.Value, av.Units);
                }
                else
                {
                    category = Language.Dose; // Probably dose or something that wasn't found in the integrators above
                }                
            }
            else if (av.Name.EndsWith("Max"))
            {
                category = "SPL (" + Language.Max + ")";
            } 
            else if (av.Name.EndsWith("Min"))
            {
                category = "SPL (" + Language.Min + ")";
            }
            else if (CalcHelper.IsLnType(av.Name))
            {
                category = Language.StatisticalLevels_Ln;
            }
            return av;
        }

        /// <summary>
        /// Sets the attached file to the next process.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="connection">The connection.</param>
        public void SetAttachedFile(String file, DBConnection connection)
        {
            try
            {
                connection.Open();
                // LastModified changes in memory before the update runs, so it keeps the new time
                // even if the update fails.
                this.LastModified = DateTime.UtcNow;
                DBCommand cmd = new DBCommand("UPDATE Measurement SET AttachedFileName = @Name, AttachedFileData = @Data, LastModified = @Modified WHERE ID=@ID");
                cmd.AddParameter("@ID", Id);
                if (file == null)
                {
                    cmd.AddParameter("@Name", null);
                    cmd.AddParameter("@Data", null);
                }
                else
                {
                    // Only the file name is stored, not the path; the whole file is read into
                    // memory.
                    cmd.AddParameter("@Name", Path.GetFileName(file));
                    cmd.AddParameter("@Data", File.ReadAllBytes(file));
                }
                cmd.AddParameter("@Modified", this.LastModified);
                connection.Execute(cmd);
                // Set only after a successful update. Any caught failure leaves it null, and a
                // null file clears both columns.
                this.attachedFile = (file == null ? null : Path.GetFileName(file));
            }
            catch (DBException)
            {
                this.attachedFile = null;
            }
            catch (ArgumentException)
            {
                this.attachedFile = null;
            }
            catch (IOException)
            {
                this.attachedFile = null;
            }
            catch (UnauthorizedAccessException)
            {
                this.attachedFile = null;
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }
        /// <summary>
        /// Gets the attached file.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <returns></returns>
        public byte[] GetAttachedFile(DBConnection connection)
        {
            // Empty when no row is read or a DBException occurs.
            byte[] prows = new byte[0];
            try
            {

                connection.Open();
                DBCommand cmd = new DBCommand("SELECT AttachedFileData FROM Measurement WHERE ID=@ID");
                cmd.AddParameter("@ID", Id);
                using (DBReader reader = connection.ExecuteReader(cmd)) 
                {
                  if (reader.Read())
                  {
                    prows = (Byte[])reader[0];
                  }
                }                
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return prows;
        }
        /// <summary>
        /// Removes the voice tag.
        /// </summary>
        /// <param name="connection">The connection.</param>
        public void RemoveVoiceTag(DBConnection connection)
        {
            try
            {
                connection.Open();
                this.LastModified = DateTime.UtcNow;
                DBCommand cmd = new DBCommand("UPDATE Measurement SET VoiceTag = NULL, LastModified = @Modified WHERE ID=@ID");
                cmd.AddParameter("@ID", Id);
                cmd.AddParameter("@Modified", this.LastModified);
                connection.Execute(cmd);
                // Cleared only after the update succeeds.
                this.hasVoiceTag = false;
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
        }
    }
}
