/*
 * Holds the settings state for an instrument of type "CR:100" as a partial class derived from
 * InstrumentSettings. The parameterless constructor fills in only the type string and two empty
 * CustomLn lists. Create is a factory that returns a new instance tied to a given core and an
 * instrument cast to SLM.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta;
using SolvoZo.Betta.GFData;
using SolvoZo.GUILibrary;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.Instrument
{
    [DesignTimeVisible(false)]
    public partial class CR100Settings : InstrumentSettings
    {
        /// <summary>
        /// Battery identifiers use the same "XX:nnn" form as the type string; the LIPO entry joins
        /// two identifiers with a slash.
        /// </summary>
        private const string BATTERY_NIMH_DEFAULT = "ZE:100";
        private const string BATTERY_LIPO = "CB:671/CB:672";
        private const string BATTERY_LEAD = "CB:673";

        private SolvoZo.Betta.Core core;
        private SLM instrument;
        private byte[] settingsData;
        private SettingsStream settings;
        private Version firmwareVersion;
        private TimeSpan timeOffset;
        private bool formatRequired;
        private bool needsGpsAssist;
        private OptimiseFileSystem ofs;
        private ushort[] quota;
        private double initialSliderValue;
        private List<CustomLn> customLnList1;
        private List<CustomLn> customLnList2;

        /// <summary>
        /// Capability flags start as false in the parameterless constructor, since it does not
        /// assign them.
        /// </summary>
        private bool hasAudio;
        private bool hasRepeatTimer;
        private bool hasSingleTimer;
        private bool isTmrRevC;
        private bool isTmrRevD;
        private bool hasLns;
        private bool hasLns2;
        private bool hasStorage;
        private bool hasVoiceTag;
        private bool hasIntegrating;
        private bool isNoiseNuisance;
        private bool hasOctave;
        private bool hasThirdOctave;
        private bool hasPrint;
        private bool hasModem;
        private bool isModRevB;
        private bool hasGps;
        private bool hasTriggers;
        private bool hasMovingAverage;
        private bool hasPause;
        private bool hasToneDetection;
        private bool isTrojanLite;
        private bool hasWindFarmMode;
        private bool hasBluetooth;

        private ProgressPopup progress;

        public CR100Settings()
        {
            type = "CR:100";
            // Both lists start empty rather than null, so code that adds to or reads them works on
            // this instance.
            customLnList1 = new List<CustomLn>();
            customLnList2 = new List<CustomLn>();
        }

        public override InstrumentSettings Create(SolvoZo.Betta.Core core, InstrumentBase instrument)
        {
            // The cast throws InvalidCastException when the instrument is not an SLM, so callers
            // must pass an SLM.
            return new CR100Settings(core, (SLM)instrument);
        }
    }
}
