namespace SolvoZo.Ics.Data
{
    /// <summary>
    /// Represents a current stage of downloading information from a device.
    /// </summary>
    public enum DownloadStatusEnum
    {
        /// <summary>
        /// Default value indicating no download action.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Indicates the download job is still waiting to be started.
        /// </summary>
        Queued,

        /// <summary>
        /// Indicates job is currently downloading data from device.
        /// </summary>
        InProgressDownloading,

        /// <summary>
        /// Indicates job has finished downloading and is in the process of cleaning up.
        /// </summary>
        InProgressProcessing,

        /// <summary>
        /// Download is complete and has not encountered an error.
        /// </summary>
        FinishedComplete,

        /// <summary>
        /// There was an error with the download, but at least some data was downloaded.
        /// </summary>
        FinishedPartial,

        /// <summary>
        /// There was an error with the download, and no data was download
        /// </summary>
        FinishedError,

        /// <summary>
        /// The download was successful, but there was no data to download.
        /// </summary>
        FinishedNoData
    }

    /// <summary>
    /// Provides extension methods to assist with the manipulation of DownloadStatusEnum values.
    /// </summary>
    public static class DownloadStatusExtensions
    {
        /// <summary>
        /// Indicates if the download is queued or currently in progress.
        /// </summary>
        /// <param name="status">Download status value to test</param>
        /// <returns>True if the download has started already, false if it is complete, has an error or has not been started.</returns>
        public static bool IsQueuedOrInProgress(this DownloadStatusEnum status)
        {
            // Unknown counts as not started, and every Finished value counts as done, so only
            // these three states report a live job.
            return status == DownloadStatusEnum.Queued || status == DownloadStatusEnum.InProgressDownloading || status == DownloadStatusEnum.InProgressProcessing;
        }
    }
}
