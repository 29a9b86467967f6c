/*
 * Adds an ISO 9612 exposure tab to the analysis host and opens a wizard for it. A measurement
 * qualifies only when both its LAeq and its LCPeak are non-zero, and the group path filters its
 * list by that same test. Initialise must run before GetTabContent, or the wizard receives a null
 * DataManager. Two small holder classes pair a measurement with a marker, or with a group name and
 * average duration, for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SolvoZo.Betta.Data;


using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;

using SolvoZo.Squid;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Windows.Controls;

using Telerik.Windows.Controls;

using Telerik.Windows.Controls.ChartView;
using System.Windows.Media.Animation;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    class ISO9612Module : IAnalysisModuleTab
    {
        #region Properties
        public String Name { get { return "ISO9612 Exposure"; } }
        /// <summary>
        /// Builds a new BitmapImage from the assembly's pack URI on every read, so no image
        /// instance is shared between reads.
        /// </summary>
        public ImageSource TabIcon { get { return new BitmapImage(new Uri("pack://application:,,,/ISO9612Module;component/New-ISO9612-Icon.png")); } }
        public String TabText { get { return "ISO9612"; } }
        #endregion Properties

        #region Private Datamembers
        private DataManager dataManager;
        #endregion Private Datamembers

        #region Public methods
        public bool AddTabToGroup(IList<GoldfishMeasurement> measurements, bool hasOctave, bool hasThirdOctave)
        {
            // True when at least one measurement has both a non-zero LAeq and a non-zero LCPeak. A
            // zero in either field counts as missing data.
            return measurements.Where(x => x.LAeq != 0f && x.LCPeak != 0f).Count() >= 1;
        }

        public bool AddTabToMeasurement(GoldfishMeasurement measurement, bool hasOctave, bool hasThirdOctave, bool hasTimeHistory, bool hasOctaveTimeHistory, bool hasThirdOctaveTimeHistory, bool hasAudio)
        {
            return measurement.LAeq != 0f && measurement.LCPeak != 0f;
        }

        public void Initialise(SolvoZo.Goldfish.Client.Analysis.DataManager dataManager)
        {
            this.dataManager = dataManager;
        }

        public TabContentControl GetTabContent(GoldfishMeasurement measurement)
        {
            // A single measurement goes in as a one-element array with a null group and is not
            // re-checked here.
            return new WizardControl(this, dataManager, new GoldfishMeasurement[] { measurement }, null);
        }

        public TabContentControl GetTabContent(GoldfishGroup group, IList<GoldfishMeasurement> list)
        {
            return new WizardControl(this, dataManager, list.Where(x => x.LAeq != 0f && x.LCPeak != 0f).ToList(), group);
        }

        public static string Localise(string key)
        {
            return Languages.Language.ResourceManager.GetString(key);
        }
        public static string Localise(string key, params object[] args)
        {
            // The key must resolve to a format string whose placeholders match args.
            return string.Format(Languages.Language.ResourceManager.GetString(key), args);
        }
        #endregion Public methods

    }
    /// <summary>
    /// Pairs a user marker with the measurement it belongs to. LAeq, LCPeak and
    /// FormattedGroupHeader keep their defaults until a caller sets them.
    /// </summary>
    public class MarkerAndMeasurement
    {
        public Marker Marker { get; set; }
        public GoldfishMeasurement Measurement { get; set; }
        public float LAeq { get; set; }
        public float LCPeak { get; set; }
        public string FormattedGroupHeader { get; set; }

        public MarkerAndMeasurement(Marker marker, GoldfishMeasurement measurement) 
        {
            Marker = marker;
            Measurement = measurement;
        }
    }

    public class MeasurementAndGroup
    {
        public GoldfishMeasurement Measurement { get; set; }
        public string GroupName { get; set; }
        public double AverageDuration { get; set; }

        /// <summary>
        /// AverageDuration is in hours. For example, 8.5 gives "Name : 08:30:00 ", with a trailing
        /// space.
        /// </summary>
        public string FormattedGroupInfo { get { return string.Format("{0} : {1} ", GroupName, TimeSpan.FromHours(AverageDuration).ToString("hh\\:mm\\:ss")); } }
        public MeasurementAndGroup(GoldfishMeasurement measurement, string groupName, double avgDur)
        {
            Measurement = measurement;
            GroupName = groupName;
            AverageDuration = avgDur;
        }
    }

}
