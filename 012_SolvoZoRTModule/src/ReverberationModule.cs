/*
 * Adds a reverberation-time tab to the host's analysis view: the host checks which band data a
 * group or a single measurement has to decide whether the tab appears, supplies a DataManager
 * through Initialise, then asks for tab content. Initialise must run before GetTabContent, or the
 * content receives a null manager.
 */
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SolvoZo.RTModule
{
    internal class ReverberationModule : IAnalysisModuleTab
    {
        private DataManager dataManager;

        public string Name { get { return "ReverberationTime"; } }

        /// <summary>
        /// Each read builds a new BitmapImage from the embedded pack resource.
        /// </summary>
        public System.Windows.Media.ImageSource TabIcon { get { return new BitmapImage(new Uri("pack://application:,,,/ReverberationModule;component/rt.png")); } }

        public string TabText { get { return Language.Reverberation; } }

        public bool AddTabToGroup(IList<GoldfishMeasurement> measurements, bool hasOctave, bool hasThirdOctave)
        {
            // The group tab appears when either octave or third-octave spectra exist.
            return hasOctave | hasThirdOctave;
        }

        public bool AddTabToMeasurement(GoldfishMeasurement measurement, bool hasOctave, bool hasThirdOctave, bool hasTimeHistory, bool hasOctaveTimeHistory, bool hasThirdOctaveTimeHistory, bool hasAudio)
        {
            // A band only counts when its time history is also present; octave data without octave
            // time history qualifies only through a complete third-octave pair.
            return (hasOctave & hasOctaveTimeHistory) || (hasThirdOctave & hasThirdOctaveTimeHistory);
        }

        public void Initialise(DataManager dataManager)
        {
            this.dataManager = dataManager;
        }

        public TabContentControl GetTabContent(GoldfishMeasurement measurement)
        {
            return new MeasurementTabContent(this, dataManager, measurement);
        }

        public TabContentControl GetTabContent(GoldfishGroup group, IList<GoldfishMeasurement> list)
        {
            return new GroupTabContent(this, dataManager, group, list);
        }
    }
}
