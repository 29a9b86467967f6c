using System;
using System.Collections.Generic;
using SolvoZo.Betta.Communication.Live;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;

namespace SolvoZo.API
{
    /// <summary>
    /// An instrument as the programming interface offers it: its events and state, calibration,
    /// measurement download and settings.
    /// </summary>
    public interface IInstrument
    {
        event EventHandler<LiveDataEventArgs> LiveDataReceived;
        event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;
        event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;
        event EventHandler Disconnected;

        string InstrumentTypeName { get; }
        string ConnectionTypeName { get; }
        bool IsConnected { get; }
        IList<string> SupportedMeasurementTypes { get; }

        bool Calibrate(CalibrationType type, CalibrationCorrectionType correctionType);
        void DownloadMeasurements(string measurementType, DateTime startTime, DateTime endTime);
        Settings GetSettings();
    }
}
