using System;
using System.Collections.Generic;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Stage of a download from an instrument, shown to the user by its name (the names are
    /// looked up in the string tables). Names that the instruments use for the same stage share
    /// its value.
    /// </summary>
    public enum DownloadStatus
    {
        Started,
        Starting = Started,
        ProcessingStarted,
        Querying,
        Preparing,
        PreparingSend,
        Busy,
        IsDownloading,
        Downloading,
        DOWNLOADING = Downloading,
        DataDownloading,
        DownloadingMarkers,
        Receiving,
        Uploading,
        Working,
        InProgress,
        Progress,
        Processing,
        PROCESSING = Processing,
        OK,
        Ok = OK,
    }

    /// <summary>
    /// New live values from the instrument, taken at Time.
    /// </summary>
    public class LiveDataEventArgs : EventArgs
    {
        public LiveDataEventArgs(DateTime time, IList<AcousticValue> data)
        {
            Time = time;
            Data = data;
        }

        public DateTime Time { get; private set; }

        public IList<AcousticValue> Data { get; private set; }
    }

    /// <summary>
    /// How far a download of one measurement type ("Measurement", "TimeHistory", "Audio" ...)
    /// has got. Without a percentage the progress is indeterminate.
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        public DownloadProgressEventArgs(string measurementType, DownloadStatus status)
        {
            MeasurementType = measurementType;
            Status = status;
            IsProgressIndeterminate = true;
        }

        public DownloadProgressEventArgs(string measurementType, DownloadStatus status, float progress)
        {
            MeasurementType = measurementType;
            Status = status;
            Progress = progress;
        }

        public string MeasurementType { get; private set; }

        public DownloadStatus Status { get; private set; }

        /// <summary>Percent, 0 to 100.</summary>
        public float Progress { get; private set; }

        public bool IsProgressIndeterminate { get; private set; }
    }

    /// <summary>
    /// A download of one measurement type has ended; Measurements holds what it gave (null when
    /// it failed or gave nothing).
    /// </summary>
    public class DownloadCompletedEventArgs : EventArgs
    {
        public DownloadCompletedEventArgs(string measurementType, bool successful, IList<Measurement> measurements)
        {
            MeasurementType = measurementType;
            Successful = successful;
            Measurements = measurements;
        }

        public string MeasurementType { get; private set; }

        public bool Successful { get; private set; }

        public IList<Measurement> Measurements { get; private set; }
    }
}
