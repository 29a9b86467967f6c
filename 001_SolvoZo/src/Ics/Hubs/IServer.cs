using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;
using SolvoZo.Ics.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolvoZo.Ics.Hubs
{
    /// <summary>
    /// Calls the service exposes to clients. Most instrument calls take the serial as the key and
    /// return false or a default value when the action cannot be completed.
    /// </summary>
    public interface ICommandServer
    {
        /// <summary>
        /// Adds the supplied instrument to the device list if it is not already.
        /// </summary>
        /// <param name="serial">Instrument serial.</param>
        /// <param name="iKey">Instrument allow key.</param>
        /// <param name="nKey">Network allow key.</param>
        /// <returns>True if the instrument is left allowed after the action, false if it is left rejected.</returns>
        Task<bool> AllowInstrument(string serial, string iKey, string nKey);

        /// <summary>
        /// Adds the supplied instrument to the device list using a single authorisation key.
        /// </summary>
        /// <param name="serial">Instrument serial.</param>
        /// <param name="authKey">Authorisation key.</param>
        /// <returns>True if the instrument is left allowed after the action, false if it is left rejected.</returns>
        Task<bool> AllowInstrument(string serial, string authKey);

        /// <summary>
        /// Retrieves an object containing the download schedule.
        /// </summary>
        /// <returns>Task containing the schedule object.</returns>
        Task<DownloadSchedule> GetDownloadSchedule(string serial);

        /// <summary>
        /// Sends an update to the download schedule.
        /// </summary>
        /// <param name="schedule">Updated schedule.</param>
        void SetDownloadSchedule(string serial, DownloadSchedule schedule);

        /// <summary>
        /// Retrieves the model string for the given serial from the database. 
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the model string.</returns>
        Task<string> GetModelNumber(string serial);

        /// <summary>
        /// Retrieves the firmware version string for the given serial from the database. 
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the firmware version string.</returns>
        Task<string> GetFirmwareVersion(string serial);

        /// <summary>
        /// Retrieves the description given serial from the database.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the description.</returns>
        Task<string> GetDescription(string serial);
        
        /// <summary>
        /// Retrieves the gps position most recently recorded by an instrument.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the gps coordinates and time.</returns>
        Task<GpsPosition> GetLocation(string serial);

        /// <summary>
        /// Retrieves the last day the factory calibration was performed.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the date of calibration if known.</returns>
        Task<DateTime> GetLastFactoryCalibration(string serial);

        /// <summary>
        /// Retrieves a list of the supported measurement types for an instrument.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the supported measurements if known.</returns>
        Task<string[]> GetSupportedMeasurements(string serial);

        /// <summary>
        /// Retrieves a list of the supported live data types for an instrument.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the supported measurements if known.</returns>
        Task<string[]> GetSupportedLiveData(string serial);

        /// <summary>
        /// Retrieves the instrument status (if measurement is running, etc.) for the last connection.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing an object describing the instrument status.</returns>
        Task<InstrumentStatus> GetInstrumentStatus(string serial);

        /// <summary>
        /// Retrieves the peripheral status for the last connection.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing an object describing the peripheral status.</returns>
        Task<PeripheralStatus> GetPeripheralStatus(string serial);
       
        /// <summary>
        /// Retrieves the clock on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to get the time from.</param>
        /// <returns>Task with the time, if it is available.</returns>
        Task<DateTime> GetClock(string serial);

        /// <summary>
        /// Sets the clock on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to set the clock on.</param>
        /// <param name="time">The time to set the clock to.</param>
        Task<bool> SetClock(string serial, DateTime time);

        /// <summary>
        /// Starts the measurement on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to start.</param>
        Task<bool> StartMeasurement(string serial);

        /// <summary>
        /// Stops the measurement on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to stop.</param>
        Task<bool> StopMeasurement(string serial);
        
        /// <summary>
        /// Starts the audio recording on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to start recording on.</param>
        Task<bool> StartAudio(string serial);

        /// <summary>
        /// Stops the audio recording on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to stop recording on.</param>
        Task<bool> StopAudio(string serial);

        /// <summary>
        /// Retrieves the settings for the given serial in the format understood by the instrument.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <returns>Task containing the settings blob.</returns>
        Task<byte[]> GetSettings(string serial);

        /// <summary>
        /// Updates the settings for the given serial.
        /// </summary>
        /// <param name="serial">Serial of the instrument.</param>
        /// <param name="settings">Updated settings.</param>
        Task<bool> SetSettings(string serial, byte[] settings);

        /// <summary>
        /// Starts the transmitting live data on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to start.</param>
        Task<bool> StartLiveData(string serial, IList<string> types);

        /// <summary>
        /// Stops the transmitting live data on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to stop.</param>
        Task<bool> StopLiveData(string serial);
        
        /// <summary>
        /// Starts the transmitting live audio on the remote instrument, will open and close a record port if necessary.
        /// </summary>
        /// <param name="serial">Serial of the instrument to start.</param>
        Task<bool> StartLiveAudio(string serial);

        /// <summary>
        /// Stops the transmitting live audio on the remote instrument, will load to the record port if HasAudio is false.
        /// </summary>
        /// <param name="serial">Serial of the instrument to stop.</param>
        Task<bool> StopLiveAudio(string serial);

        /// <summary>
        /// Finds the timed download that best represents the data requested.
        /// </summary>
        /// <param name="job">Job indicating the data being requested.</param>
        /// <returns>The GUID of the job that best matches the request.</returns>
        Task<Guid> FindTimedDownload(TimedDownloadJob job);

        /// <summary>
        /// Finds the limited download that best represents the data requested.
        /// </summary>
        /// <param name="job">Job indicating the data being requested.</param>
        /// <returns>The GUID of the job that best matches the request.</returns>
        Task<Guid> FindLimitedDownload(LimitedDownloadJob job);

        /// <summary>
        /// Finds the download that best represents the data requested.
        /// </summary>
        /// <param name="job">Job indicating the data being requested.</param>
        /// <returns>The GUID of the job that best matches the request.</returns>
        Task<Guid> FindDownload(DownloadJob job);

        /// <summary>
        /// Start a download specifically for one time period.
        /// </summary>
        /// <param name="job">Job indicating what type of download to perform.</param>
        Task<Guid> StartTimedDownload(TimedDownloadJob job);

        /// <summary>
        /// Start a download specifically for a limited amount of time.
        /// </summary>
        /// <param name="job">Job indicating what type of download to perform.</param>
        Task<Guid> StartLimitedDownload(LimitedDownloadJob job);

        /// <summary>
        /// Start a download.
        /// </summary>
        /// <param name="job">Job indicating what type of download to perform.</param>
        Task<Guid> StartDownload(DownloadJob job);

        /// <summary>
        /// Gets the status of the download indicated by the given job
        /// </summary>
        /// <param name="job">Job to get the status on.</param>
        /// <returns>Status and progress of the download.</returns>
        Task<Tuple<DownloadStatusEnum, float>> GetDownloadStatus(DownloadJob job);

        /// <summary>
        /// Determines if the download job has download results to view
        /// </summary>
        /// <param name="job">Job to check for results.</param>
        /// <returns>True if results are available for the job.</returns>
        Task<bool> HasDownloadResults(DownloadJob job);
        
        /// <summary>
        /// Gets a plain text string with the results of the download.
        /// </summary>
        /// <param name="job">Job to get results for.</param>
        /// <returns>Text file listing download summary.</returns>
        Task<string> GetDownloadResults(DownloadJob job);
        
        /// <summary>
        /// Gets a list of the most recent downloads for the given serial;
        /// </summary>
        /// <param name="serial">Serial of instrument to get downloads for.</param>
        /// <returns>Task containing the list of jobs and their status and progress if available.</returns>
        Task<IList<DownloadJobResult>> GetRecentDownloads(string serial);

        /// <summary>
        /// Initiates the calibration procedure on the instrument.
        /// </summary>
        /// <param name="serial">Serial of instrument to run calibration on.</param>
        /// <param name="type">Type of calibration to perform.</param>
        /// <param name="correctionType">Value of the calibrator.</param>
        Task<bool> StartCalibration(string serial, CalibrationType type, CalibrationCorrectionType correctionType);

        /// <summary>
        /// Starts a restart on the instrument with the give serial.
        /// </summary>
        /// <param name="serial">Serial of the instrument to restart</param>
        Task<bool> Restart(string serial);

        // The same calls for the instrument that AllowInstrument admitted on this connection: the
        // service takes the serial from the connection.

        Task<ModelDescriptionVersionAndStatus> GetModelDescriptionVersionAndStatus();
        Task<SupportedMeasurementsAndLiveData> GetSupportedMeasurementsAndLiveData();
        Task<GpsPosition> GetLocation();
        Task<DateTime> GetLastFactoryCalibration();
        Task<InstrumentStatus> GetInstrumentStatus();
        Task<PeripheralStatus> GetPeripheralStatus();
        Task<DateTime> GetClock();
        Task<bool> SetClock(DateTime time);
        Task<bool> StartMeasurement();
        Task<bool> StopMeasurement();
        Task<byte[]> GetSettings();
        Task<bool> SetSettings(byte[] settings);
        Task<bool> StartLiveData(IList<string> types);
        Task<bool> StopLiveData();
        Task<bool> StartLiveAudio();
        Task<bool> StopLiveAudio();
        Task<IList<DownloadJobResult>> GetRecentDownloads();
        Task<bool> StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType);
        Task<bool> Restart();
    }

    /// <summary>
    /// Callbacks the service pushes to connected clients. Each one carries the sender's serial so
    /// that a single client can follow several instruments.
    /// </summary>
    public interface ICommandClient
    {
        /// <summary>
        /// Indicates the sender has a new status string.
        /// </summary>
        /// <param name="serial">Serial of the sender.</param>
        /// <param name="status">The sender's new status.</param>
        void StatusChanged(string serial, string status);

        /// <summary>
        /// Indicates that there was an error on the device.
        /// </summary>
        /// <param name="serial">Serial of the sender.</param>
        /// <param name="status">Status or error message.</param>
        void Error(string serial, string status);

        /// <summary>
        /// Indicates the sender has live data.
        /// </summary>
        /// <param name="serial">Serial of the sender.</param>
        /// <param name="time">Time the values were read.</param>
        /// <param name="data">Data read fromthe device.</param>
        void LiveDataChanged(string serial, DateTime time, IList<AcousticValue> data);

        /// <summary>
        /// Indicates the sender has live audio
        /// </summary>
        /// <param name="serial">Serial of the sender.</param>
        /// <param name="data">data blob</param>
        void LiveAudioReceived(string serial, byte[] data);

        /// <summary>
        /// Indicates that a calibration procedure was completed.
        /// </summary>
        /// <param name="serial">Serial of the sender.</param>
        /// <param name="status">Status or error message.</param>
        /// <param name="success">True if the calibration was successful, false otherwise.</param>
        /// <param name="correction">If the calibration was successful, the correction in dB, otherwise NaN.</param>
        void CalibrationComplete(string serial, bool success, string status, float correction);
    }
}
