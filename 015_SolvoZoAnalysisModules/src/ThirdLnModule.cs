using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.AnalysisModules
{
    /// <summary>
    /// Written for the plug-in: the tab module of the third-octave Ln plug-in, through which
    /// ModuleController finds it; it opens the plug-in's WizardControl.
    /// </summary>
    class ThirdLnModule : IAnalysisModuleTab
    {
        private DataManager dataManager;

        public string Name { get { return "ThirdLn"; } }
        public ImageSource TabIcon { get { return new BitmapImage(new Uri(ImageManager.GetPath("thirdln"))); } }
        public string TabText { get { return Goldfish.Languages.Language.Ln; } }

        public bool AddTabToGroup(IList<GoldfishMeasurement> measurements, bool hasOctave, bool hasThirdOctave)
        {
            return hasOctave || hasThirdOctave;
        }

        public bool AddTabToMeasurement(GoldfishMeasurement measurement, bool hasOctave, bool hasThirdOctave, bool hasTimeHistory, bool hasOctaveTimeHistory, bool hasThirdOctaveTimeHistory, bool hasAudio)
        {
            // The Ln figures are taken from the band time history.
            return hasOctaveTimeHistory || hasThirdOctaveTimeHistory;
        }

        public void Initialise(DataManager dataManager)
        {
            this.dataManager = dataManager;
        }

        public TabContentControl GetTabContent(GoldfishMeasurement measurement)
        {
            return new WizardControl(this, dataManager, new GoldfishMeasurement[] { measurement }, null);
        }

        public TabContentControl GetTabContent(GoldfishGroup group, IList<GoldfishMeasurement> list)
        {
            return new WizardControl(this, dataManager, list, group);
        }
    }
}
