using System;
using System.Collections.Generic;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A measurement as the views and calculations see it: its period, the integrators its
    /// averages were taken with, and the markers on its time history and audio (which the
    /// program's Core loads).
    /// </summary>
    [Serializable]
    public abstract class MeasurementBase
    {
        public abstract DateTime StartTime { get; set; }
        public abstract DateTime EndTime { get; set; }

        /// <summary>
        /// The integrators the measurement's averages were taken with.
        /// </summary>
        public abstract IList<Integrator> Integrators { get; }

        /// <summary>
        /// The markers on the measurement's time history and audio, loaded through the core;
        /// forceReload loads them again instead of giving the ones loaded before.
        /// </summary>
        public abstract List<Marker> GetTHAudioMarkers(Core core, bool forceReload = false);
    }
}
