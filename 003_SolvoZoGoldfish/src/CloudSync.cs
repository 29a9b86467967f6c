/*
 * Runs a background thread that keeps local measurement, favourite, audit-store and
 * instrument-settings data in step with a cloud blob account. Start reads feature switches from
 * the settings database, bumps a generation counter and starts Run, which calls SyncNow once per
 * pass and then waits up to SYNC_INTERVAL one-second ticks. SetFavourite, AddManual and
 * RemoveManual only enqueue CloudSyncTask entries under a lock on the queue and force an early
 * pass. SyncNow drains that queue, compares local and cloud modification times to build upload and
 * download lists, and merges audit-store months by comparing per-month row counts on every
 * AUDIT_SYNC_INTERVAL-th pass. Listeners learn what changed through SyncFinished, which is raised
 * partway through each pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SolvoZo.Betta;
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Data.ImportExport;
using static SolvoZo.Betta.Data.ImportExport.MtpInfo;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Data;
using SolvoZo.SMS;
using SolvoZo.SMS.Error;
using Ionic.Zlib;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static SolvoZo.Goldfish.Instrument.AuditStore;

namespace SolvoZo.Goldfish
{
    /// <summary>
    /// One instance owns one task queue and, normally, one live worker thread. The generation
    /// counter retires older threads. Status properties are written by the worker and read by other
    /// threads without locking.
    /// </summary>
    public class CloudSync
    {
        /// <summary>
        /// Number of one-second sleeps between passes in Run. With no ForceCheck, the next pass
        /// starts about 300 seconds after the previous pass ended, so the time spent syncing is
        /// added on top.
        /// </summary>
        private const int SYNC_INTERVAL = 300;
        /// <summary>
        /// The audit store is synced only when the pass count is a multiple of this value, so on
        /// passes 0, 6, 12 and so on. With the 300-second wait, that is roughly every 30 minutes
        /// plus the time spent syncing.
        /// </summary>
        private const int AUDIT_SYNC_INTERVAL = 6;

        private GoldfishCore core;
        private bool running;
        /// <summary>
        /// Set from any thread by ForceCheck and cleared by Run after each wait. A request made
        /// while a pass is running makes the next wait end at once. A request made during a wait
        /// ends it within about a second.
        /// </summary>
        private bool forceCheck;
        /// <summary>
        /// Incremented by each Start. Each Run thread keeps the value it saw when it began and
        /// leaves its loop once the field differs. After Stop and Start in quick succession, the
        /// older thread therefore exits at its next check instead of running alongside the new one.
        /// </summary>
        private int generation;
        /// <summary>
        /// Filled by public methods on caller threads and drained by SyncNow on the sync thread.
        /// Every access locks on the queue object itself.
        /// </summary>
        private Queue<CloudSyncTask> tasks;

        public CloudSync(GoldfishCore core)
        {
            this.core = core;
            this.tasks = new Queue<CloudSyncTask>();
        }

        /// <summary>
        /// Written by the sync thread for the UI to poll. IsUploading and IsDownloading are true
        /// only while their list is being processed. IsSyncing covers the whole pass.
        /// </summary>
        public bool IsUploading { get; set; }
        public bool IsDownloading { get; set; }
        public bool IsSyncing { get; set; }
        public bool HasError { get; set; }
        /// <summary>
        /// Human-readable state such as "Syncing...", "Synced", "Uploading 40%", "Login Failed" or
        /// "Sync Error". It is empty after Run stops for lack of an account.
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Feature switches loaded from the Settings table on each Start. Each stays false when its
        /// row is missing or the settings read fails with a DBException, so the matching part of
        /// SyncNow is skipped.
        /// </summary>
        private bool UseInstrumentSettings { get; set; }
        private bool UseNoiseToolsSettings { get; set; }
        private bool UseAuditStore { get; set; }
        private bool UseFavourites { get; set; }
        private bool UseFavouritesAudio { get; set; }

        /// <summary>
        /// True from Start until Stop is called, or until Run finds no cloud account and ends
        /// itself.
        /// </summary>
        public bool IsRunning
        {
            get { return this.running; }
        }

        /// <summary>
        /// Raised on the sync thread after the measurement and favourite phase of each pass, before
        /// audit-store and settings work. Handlers run on that thread and delay the rest of the
        /// pass.
        /// </summary>
        public event EventHandler<SyncFinishedEventArgs> SyncFinished;

        /// <summary>
        /// Loads the feature switches and starts a new worker thread. Calling it while already
        /// running has no effect, so the switches are not reloaded until Stop and Start again.
        /// </summary>
        public void Start()
        {
            if (this.running) return;

            var db = core.SettingsDatabase;
            try
            {
                db.Open();

                var cmd = new DBCommand("SELECT Name, Value FROM Settings");
                using (var reader = db.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        // Rows with other names are ignored. bool.Parse accepts only "True" or
                        // "False" in any case, and anything else throws FormatException. That
                        // exception is not a DBException, so it leaves Start before the thread is
                        // created.
                        switch (reader.GetString(0))
                        {
                            case "CloudSettings":
                                this.UseInstrumentSettings = bool.Parse(reader.GetString(1));
                                break;
                            case "CloudNTSettings":
                                this.UseNoiseToolsSettings = bool.Parse(reader.GetString(1));
                                break;
                            case "CloudAuditStore":
                                this.UseAuditStore = bool.Parse(reader.GetString(1));
                                break;
                            case "CloudFavourites":
                                this.UseFavourites = bool.Parse(reader.GetString(1));
                                break;
                            case "CloudFavAudio":
                                this.UseFavouritesAudio = bool.Parse(reader.GetString(1));
                                break;
                        }
                    }
                    reader.Close();
                }
            }
            catch (DBException ex)
            {
            }
            finally
            {
                // Closed and disposed whether or not the read succeeded, so a failed read still
                // starts the sync with all switches false.
                db.Close();
                db.Dispose();
            }

            // running is set before the generation is incremented and the thread is started, so
            // the new thread's loop condition holds when it first checks.
            this.running = true;
            Interlocked.Increment(ref this.generation);

            // A thread created this way is a foreground thread by default, so it keeps the process
            // alive until Run returns.
            var thread = new Thread(Run)
            {
                Name = "Cloud Sync"
            };
            thread.Start();
        }

        /// <summary>
        /// Only clears the flag; nothing is interrupted. The worker notices within a second while
        /// waiting, after the current SyncNow finishes, or after the initial 30-second delay, where
        /// it then exits without syncing.
        /// </summary>
        public void Stop()
        {
            this.running = false;
        }

        /// <summary>
        /// Ends the current wait early, or skips the next one if a pass is in progress. The flag is
        /// cleared once Run has acted on it.
        /// </summary>
        public void ForceCheck()
        {
            this.forceCheck = true;
        }

        /// <summary>
        /// Body of the worker thread started by Start. It loops pass by pass until running is
        /// cleared, the generation changes or no cloud account exists. Every exception from a pass
        /// is caught and turned into HasError and Status text.
        /// </summary>
        public void Run()
        {
            // Captured before the delay so a Start made during the first 30 seconds already
            // retires this thread.
            int gen = Volatile.Read(ref this.generation);
            // Waits 30 seconds before the first pass.
            Thread.Sleep(30000);

            // Pass number handed to SyncNow to decide when to run the audit-store phase. It starts
            // at 0, so the first pass always includes it.
            int count = 0;
            while (this.running && gen == Volatile.Read(ref this.generation))
            {
                this.HasError = false;
                this.IsSyncing = true;
                this.Status = "Syncing...";

                // Without an account the thread ends itself and clears running, so IsRunning
                // reports false and Start must be called again once an account exists.
                if (core.CloudAccount == null)
                {
                    this.running = false;
                    this.IsSyncing = false;
                    this.Status = "";
                    return;
                }

                try
                {
                    OptimusCloudAccount account = core.CloudAccount;
                    // Re-checks a stale account synchronously before syncing. The result is tested
                    // again below because Check may leave it invalid.
                    if (!account.IsValid || !account.IsConnected)
                    {
                        account.Check().Wait();
                    }

                    if (account.IsValid && account.IsConnected)
                    {
                        // Blocks this thread until the whole asynchronous pass has finished, so
                        // passes never overlap within one thread.
                        SyncNow(account, count).Wait();
                        this.Status = "Synced";
                    }
                    else
                    {
                        // Credentials or connection are still not usable after Check. The pass is
                        // skipped and the normal wait follows.
                        this.HasError = true;
                        this.Status = "Login Failed";
                    }
                }
                catch (System.Net.WebException webEx)
                {
                    Logger.Information(webEx, "CloudSync.Information", "Unable to sync, no internet connection.");
                    this.HasError = true;
                    this.Status = "No Internet Connection";
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "CloudSync.Error", "Error during sync");
                    this.HasError = true;
                    this.Status = "Sync Error";
                }

                // IsSyncing is cleared before the wait, so it stays true for the whole pass even
                // when the pass failed.
                this.IsSyncing = false;
                // i++ < SYNC_INTERVAL compares first and then increments, so without interruptions
                // the body runs exactly 300 times, once per second. The loop also ends on Stop, on
                // a newer Start, or when forceCheck is set.
                for (int i = 0; this.running && gen == Volatile.Read(ref this.generation) && i++ < SYNC_INTERVAL && !this.forceCheck;)
                {
                    Thread.Sleep(1000);
                }

                // Consumes the request that ended the wait, so the same ForceCheck does not also
                // cut short the following wait.
                this.forceCheck = false;
                // Counted for failed passes too, so the audit-store cadence follows attempts, not
                // successes.
                count++;
            }
        }

        /// <summary>
        /// Runs one pass in a fixed order. It drains the task queue, reconciles favourites,
        /// reconciles manual uploads, uploads and then downloads, raises SyncFinished, syncs the
        /// audit store when due, and finally uploads pending settings files. The eventArgs flags
        /// record what changed locally for listeners.
        /// </summary>
        private async Task SyncNow(OptimusCloudAccount account, int count = 0)
        {
            SyncFinishedEventArgs eventArgs = new SyncFinishedEventArgs();

            // Measurements to upload, with the file reason and whether to include audio.
            // Dictionary.Add throws if the same key is added twice. That exception ends the pass
            // and reaches Run's general handler.
            var toUpload = new Dictionary<GoldfishMeasurement, Tuple<OptimusCloud.FileReason, bool>>();
            // Cloud items to fetch. Items with IsModified set replace an existing local row
            // identified by LocalId.
            var toDownload = new List<CloudMeasurementItem>();

            Logger.Information("CloudSync.Verbose", "Syncing Measurements");
            // Handle local task queue

            while(true)
            {
                CloudSyncTask task;
                // The lock is held only for the dequeue, so callers can keep enqueueing during the
                // awaits below. Tasks added while the queue drains are handled in this same pass.
                lock (this.tasks)
                {
                    if (this.tasks.Count == 0) break;
                    task = this.tasks.Dequeue();
                }
                switch(task.Task)
                {
                    // Instead of deleting the blob, this rewrites its Reason metadata to User. The
                    // file stays in the cloud as a manual upload, and CheckStatus then reports it
                    // as Manual instead of Favourite.
                    case CloudSyncTask.TaskType.UnsetFavourite:
                        {
                            if (task.Data == CloudSyncTask.DataType.Measurement) //measurement
                            {
                                Logger.Information("CloudSync.Verbose", "Unset Favourite Measurement",
                                    string.Format("{0}\n{1}", task.Measurement.Description, task.Measurement.UniqueId));

                                Guid id = task.Measurement.UniqueId;
                                // Cloud measurement blobs are named by the measurement's unique id
                                // plus ".mtp", the same naming that UploadMeasurement uses.
                                string filename = id.ToString() + ".mtp";

                                // Built with no local file only to derive the blob key under the
                                // Manual area.
                                CloudMeasurementItem cloudFile = new CloudMeasurementItem(null, filename, OptimusCloud.FileType.Manual);
                                try
                                {
                                    CloudBlockBlob blob = account.StorageContainer.GetBlockBlobReference(cloudFile.Key);
                                    // A missing blob is left alone, so unsetting something that
                                    // was never uploaded costs only this existence check.
                                    if (await blob.ExistsAsync())
                                    {
                                        blob.Metadata["Reason"] = OptimusCloud.FileReason.User.ToString();
                                        await blob.SetMetadataAsync();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warning(ex, "CloudSync.Warning", "Failed to change favourite to manual", cloudFile.Name);
                                }
                            }
                            else if (task.Data == CloudSyncTask.DataType.Group) //group
                            {
                                Logger.Information("CloudSync.Verbose", "Unset Favourite Group", task.Group.Name ?? "");
                                // Every measurement currently in the group gets the same metadata
                                // rewrite, each with its own try block so one failure does not
                                // stop the rest.
                                IList<GoldfishMeasurement> measurements = core.LoadMeasurements(task.Group);
                                foreach (GoldfishMeasurement measurement in measurements)
                                {
                                    Guid id = measurement.UniqueId;
                                    string filename = id.ToString() + ".mtp";

                                    CloudMeasurementItem cloudFile = new CloudMeasurementItem(null, filename, OptimusCloud.FileType.Manual);
                                    try
                                    {
                                        CloudBlockBlob blob = account.StorageContainer.GetBlockBlobReference(cloudFile.Key);
                                        if (await blob.ExistsAsync())
                                        {
                                            blob.Metadata["Reason"] = OptimusCloud.FileReason.User.ToString();
                                            await blob.SetMetadataAsync();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Warning(ex, "CloudSync.Warning", "Failed to change favourite to manual", cloudFile.Name);
                                    }
                                }
                            }
                        }
                        break;
                    // Only queued for upload here; the upload happens later in this pass with
                    // reason User and the caller's audio choice.
                    case CloudSyncTask.TaskType.AddManual:
                        {
                            if (task.Data == CloudSyncTask.DataType.Measurement) //measurement
                            {
                                Logger.Information("CloudSync.Verbose", "Add Manual Measurement",
                                    string.Format("{0}\n{1}", task.Measurement.Description, task.Measurement.UniqueId));
                                toUpload.Add(task.Measurement, Tuple.Create(OptimusCloud.FileReason.User, task.IncludeAudio));
                            }
                            else if (task.Data == CloudSyncTask.DataType.Group) //group
                            {
                            }
                        }
                        break;
                    // Deletes the measurement's blob from the Manual area. A failed delete is only
                    // logged, and the task is not retried.
                    case CloudSyncTask.TaskType.RemoveManual:
                        {
                            if (task.Data == CloudSyncTask.DataType.Measurement) // Measurement
                            {
                                Logger.Information("CloudSync.Verbose", "Remove Manual Measurement",
                                    string.Format("{0}\n{1}", task.Measurement.Description, task.Measurement.UniqueId));
                                Guid id = task.Measurement.UniqueId;
                                string filename = id.ToString() + ".mtp";
                                // This constructor takes the blob name and type without a local
                                // path, unlike the calls above that pass null first.
                                CloudMeasurementItem cloudFile = new CloudMeasurementItem(filename, OptimusCloud.FileType.Manual);

                                bool success = await OptimusCloud.DeleteFile(account, cloudFile);
                                if (!success)
                                {
                                    Logger.Information("CloudSync.Information", "Failed to delete favourite", filename);
                                }

                                // Set even when the delete failed, so listeners refresh either
                                // way.
                                eventArgs.MeasurementsChanged = true;
                            }
                            else if (task.Data == CloudSyncTask.DataType.Group) // Group
                            {
                            }
                        }
                        break;
                }
            }

            // Snapshot of every Manual-area cloud measurement, taken after the queue is drained so
            // deletions above are already reflected. The favourite steps remove matched entries,
            // so what is left afterwards is treated as cloud-only or manual.
            var cloudItems = OptimusCloud.ListFiles<CloudMeasurementItem>(account, OptimusCloud.FileType.Manual);
            // Map from measurement UniqueId to local row ID. It is loaded lazily and shared by the
            // missing-favourite step and the manual step, so it is read at most once per pass.
            Dictionary<Guid, int> uids = null;
            if (this.UseFavourites)
            {
                Logger.Information("CloudSync.Verbose", "Syncing Favourites");
                IList<GoldfishMeasurement> favourites = core.LoadMeasurementsFavouriteAll();
                DBConnection connection = core.MainDatabase;
                foreach (var item in favourites)
                {
                    // Matches by UniqueId with a linear scan over the cloud list for each
                    // favourite.
                    var cloudItem = cloudItems.FirstOrDefault(x => x.UniqueId == item.UniqueId);
                    if (cloudItem != null)
                    {
                        // Local wins if it has a time and the cloud has none, or if its time is
                        // later. For example, local last modified 10:05 against cloud 10:00 queues
                        // an upload. Equal times, or both null, move nothing in either direction.
                        if (item.LastModified != null && cloudItem.LastModified == null ||
                            item.LastModified != null && cloudItem.LastModified != null && item.LastModified > cloudItem.LastModified)
                        {
                            Logger.Information("CloudSync.Verbose", "Favourite - Local is newer",
                                string.Format("{0}\n{1}", item.Description, item.UniqueId));
                            // Keeps the cloud file's existing reason and audio flag, so a file
                            // first uploaded by the user keeps reason User.
                            toUpload.Add(item, Tuple.Create(cloudItem.Reason, cloudItem.IncludeAudio));
                        }
                        else if (cloudItem.LastModified != null && item.LastModified == null ||
                                 cloudItem.LastModified != null && item.LastModified != null && cloudItem.LastModified > item.LastModified)
                        {
                            Logger.Information("CloudSync.Verbose", "Favourite - Remote is newer",
                                string.Format("{0}\n{1}", item.Description, item.UniqueId));
                            // IsModified and LocalId make DownloadMeasurement delete the local row
                            // before importing the cloud copy.
                            cloudItem.IsModified = true;
                            cloudItem.LocalId = item.Id;
                            toDownload.Add(cloudItem);
                        }

                        // Removed whether or not anything changed, so the later steps do not treat
                        // this item as cloud-only.
                        cloudItems.Remove(cloudItem);
                    }
                    else
                    {
                        Logger.Information("CloudSync.Verbose", "Favourite - Local not on cloud",
                            string.Format("{0}\n{1}", item.Description, item.UniqueId));
                        // A local favourite that is absent from the cloud is uploaded as
                        // LocalFavourite, with audio controlled by the global CloudFavAudio
                        // switch.
                        toUpload.Add(item, Tuple.Create(OptimusCloud.FileReason.LocalFavourite, this.UseFavouritesAudio));
                    }
                }

                // Every measurement in a favourite group is synced too. List.Contains removes
                // duplicates when a measurement belongs to several favourite groups.
                List<GoldfishGroup> groups = LoadFavouriteGroups();
                List<GoldfishMeasurement> groupMeasurements = new List<GoldfishMeasurement>();

                foreach (GoldfishGroup group in groups)
                {
                    foreach (GoldfishMeasurement mtpx in core.LoadMeasurements(group))
                    {
                        if (!groupMeasurements.Contains(mtpx))
                        {
                            groupMeasurements.Add(mtpx);
                        }
                    }
                }

                Logger.Information("CloudSync.Verbose", "Syncing Favourites - Group");
                foreach (GoldfishMeasurement item in groupMeasurements)
                {
                    var cloudItem = cloudItems.FirstOrDefault(x => x.UniqueId == item.UniqueId);
                    if (cloudItem != null)
                    {
                        if (item.LastModified != null && cloudItem.LastModified == null ||
                            item.LastModified != null && cloudItem.LastModified != null && item.LastModified > cloudItem.LastModified)
                        {
                            Logger.Information("CloudSync.Verbose", "Favourite - Local is newer",
                                string.Format("{0}\n{1}", item.Description, item.UniqueId));
                            toUpload.Add(item, Tuple.Create(cloudItem.Reason, cloudItem.IncludeAudio));
                        }
                        else if (cloudItem.LastModified != null && item.LastModified == null ||
                                 cloudItem.LastModified != null && item.LastModified != null && cloudItem.LastModified > item.LastModified)
                        {
                            Logger.Information("CloudSync.Verbose", "Favourite - Remote is newer",
                                string.Format("{0}\n{1}", item.Description, item.UniqueId));
                            cloudItem.IsModified = true;
                            cloudItem.LocalId = item.Id;
                            toDownload.Add(cloudItem);
                        }

                        cloudItems.Remove(cloudItem);
                    }
                    else
                    {
                        Logger.Information("CloudSync.Verbose", "Favourite - Local not on cloud",
                            string.Format("{0}\n{1}", item.Description, item.UniqueId));
                        // Group members missing from the cloud are uploaded as GroupFavourite,
                        // using the same audio switch as single favourites.
                        toUpload.Add(item, Tuple.Create(OptimusCloud.FileReason.GroupFavourite, this.UseFavouritesAudio));
                    }
                }

                // Remaining Cloud Items not uploaded locally, mark them as favourite.
                if (cloudItems.Count > 0)
                {
                    // Cloud items still unmatched here were made favourite elsewhere. Each one
                    // either flags an existing local measurement or is downloaded.
                    Logger.Information("CloudSync.Verbose", "Syncing Favourites - Missing");

                    uids = core.GetMeasurementUniqueIDList();
                    // Map from group UniqueId to local group ID. Groups created below are added to
                    // it, so later items that name the same group reuse the new row.
                    var groupUids = this.GetGroups_UniqueId();

                    foreach (var item in cloudItems)
                    {
                        // Items with other reasons are left for the manual step, which only
                        // handles User.
                        if(item.Reason == OptimusCloud.FileReason.LocalFavourite)
                        {
                            if(uids.ContainsKey(item.UniqueId))
                            {
                                GoldfishMeasurement mtpx = core.LoadMeasurement(uids[item.UniqueId]);
                                // The favourite flag is set on the loaded copy, and
                                // SetMeasurementFavourite writes that flag back by row ID.
                                mtpx.Favourite = true;
                                Logger.Information("CloudSync.Verbose", "Favourite - Set Measurement favourite",
                                    string.Format("{0}\n{1}", mtpx.Description, mtpx.UniqueId));
                                SetMeasurementFavourite(connection, mtpx);

                                eventArgs.FavouritesChanged = true;
                            }
                            else
                            {
                                Logger.Information("CloudSync.Verbose", "Favourite - Measurement doesnt exist",
                                    string.Format("{0}", item.UniqueId));
                                toDownload.Add(item);
                            }
                        }
                        else if (item.Reason == OptimusCloud.FileReason.GroupFavourite)
                        {
                            if(uids.ContainsKey(item.UniqueId))
                            {
                                Logger.Information("CloudSync.Verbose", "Favourite - Set measurement favourite - group",
                                    string.Format("{0}", item.UniqueId));

                                // Recreates each group recorded on the cloud item: an existing
                                // local group is marked favourite, and an unknown one is inserted
                                // as a new favourite group.
                                foreach (var group in item.Groups)
                                {
                                    int groupId = 0;
                                    if (groupUids.ContainsKey(group.UniqueId))
                                    {
                                        groupId = groupUids[group.UniqueId];
                                        this.SetGroupFavourite(connection, groupId);
                                    }
                                    else
                                    {
                                        groupId = this.CreateGroupFavourite(connection, group);
                                        groupUids.Add(group.UniqueId, groupId);
                                    }

                                    var cmd = new DBCommand();
                                    // Inserts the group link only when it is not already present,
                                    // so repeated passes do not create duplicate GroupLink rows.
                                    cmd.CommandText = "IF (SELECT COUNT(GroupID) FROM GroupLink WHERE GroupID = @GID AND Measurement = @MID) = 0 INSERT INTO GroupLink (GroupID, Measurement) VALUES (@GID, @MID)";
                                    cmd.AddParameter("@GID", groupId);
                                    cmd.AddParameter("@MID", uids[item.UniqueId]);

                                    try
                                    {
                                        // The same connection object is opened and closed around
                                        // each command and disposed once the favourites work is
                                        // done.
                                        connection.Open();
                                        connection.Execute(cmd);
                                    }
                                    catch (DBException ex)
                                    {
                                    }
                                    finally
                                    {
                                        connection.Close();
                                    }
                                }

                                eventArgs.FavouritesChanged = true;
                            }
                            else
                            {
                                Logger.Information("CloudSync.Verbose", "Favourite - Measurement doesnt exist - group",
                                    string.Format("{0}", item.UniqueId));
                                toDownload.Add(item);
                            }
                        }
                    }
                }

                // Disposed only inside this branch, because nothing after it uses this connection.
                connection.Dispose();
            }



            // Sync Manual Measurements
            Logger.Information("CloudSync.Verbose", "Syncing Manual");

            // Cloud files with reason User that no favourite step matched. When favourites are
            // off, that means every User file in the listing. The query runs lazily inside the
            // foreach.
            var manualItems = cloudItems.Where(x => x.Reason == OptimusCloud.FileReason.User);
            foreach (var item in manualItems)
            {
                // Loaded only when at least one manual item exists and the favourites step did not
                // already load it.
                if (uids == null) uids = core.GetMeasurementUniqueIDList();

                if (uids.ContainsKey(item.UniqueId))
                {
                    GoldfishMeasurement mtpx = core.LoadMeasurement(uids[item.UniqueId]);
                    // Same newer-wins rule as for favourites, here comparing against the local
                    // record loaded by ID.
                    if (mtpx.LastModified != null && item.LastModified == null ||
                        mtpx.LastModified != null && item.LastModified != null && mtpx.LastModified > item.LastModified)
                    {
                        Logger.Information("CloudSync.Verbose", "Manual - Local is newer",
                            string.Format("{0}\n{1}", mtpx.Description, mtpx.UniqueId));
                        // Re-uploaded with the cloud item's own reason and audio flag.
                        toUpload.Add(mtpx, Tuple.Create(item.Reason, item.IncludeAudio));
                    }
                    else if (item.LastModified != null && mtpx.LastModified == null ||
                             item.LastModified != null && mtpx.LastModified != null && item.LastModified > mtpx.LastModified)
                    {
                        Logger.Information("CloudSync.Verbose", "Manual - Remote is newer",
                            string.Format("{0}\n{1}", mtpx.Description, mtpx.UniqueId));
                        item.IsModified = true;
                        item.LocalId = mtpx.Id;
                        toDownload.Add(item);
                    }
                }
                else
                {
                    Logger.Information("CloudSync.Verbose", "Manual - Measurement doesnt exist",
                        string.Format("{0}", item.UniqueId));
                    // A manual cloud file with no local copy is always downloaded, so measurements
                    // uploaded from another machine appear here.
                    toDownload.Add(item);
                }
            }

            // Uploads run one after another. The percentage is truncated: with 3 items it shows
            // 33%, 66% and then 100%.
            if (toUpload.Count > 0)
            {
                this.IsUploading = true;
                this.Status = "Uploading 0%";

                int progress = 0;
                Logger.Information("CloudSync.Verbose", "Uploading", string.Format("{0} measurements", toUpload.Count));
                foreach (var item in toUpload)
                {
                    // UploadMeasurement logs and swallows its own failures, so one bad measurement
                    // does not stop the rest.
                    await this.UploadMeasurement(account, item.Key, item.Value.Item1, item.Value.Item2);
                    this.Status = "Uploading " + ((int) ((double) (++progress) / toUpload.Count * 100)) + "%";
                    // Waits 10 ms between items.
                    await Task.Delay(10);
                }
                this.Status = "Syncing...";
                this.IsUploading = false;
            }

            if (toDownload.Count > 0)
            {
                this.IsDownloading = true;
                this.Status = "Downloading 0%";

                int progress = 0;
                Logger.Information("CloudSync.Verbose", "Downloading", string.Format("{0} measurements", toDownload.Count));
                foreach (var item in toDownload)
                {
                    // The return value is ignored; a failed download is logged inside
                    // DownloadMeasurement and the loop continues.
                    await this.DownloadMeasurement(account, item);
                    this.Status = "Downloading " + ((int) ((double) (++progress) / toDownload.Count * 100)) + "%";
                    await Task.Delay(10);
                }
                this.Status = "Syncing...";
                this.IsDownloading = false;

                // Set whenever anything was queued for download, whether or not each download
                // succeeded.
                eventArgs.MeasurementsChanged = true;
            }

            Logger.Information("CloudSync.Verbose", "Finished Measurements", string.Format("{0}  {1}", eventArgs.MeasurementsChanged, eventArgs.FavouritesChanged));
            // Raised before the audit-store and settings phases, so listeners can refresh
            // measurements without waiting for them.
            SyncFinished?.Invoke(this, eventArgs);


            // The count % 6 check makes only every sixth pass, starting with pass 0, run this
            // phase.
            if (this.UseAuditStore && count % AUDIT_SYNC_INTERVAL == 0)
            {
                Logger.Information("CloudSync.Verbose", "Syncing AuditStore");

                // Each static loader below opens and closes this connection itself. It is disposed
                // at the end of the phase.
                DBConnection connection = core.AuditStoreDatabase;
                // Instruments are keyed by serial number, which is also the folder prefix for
                // their cloud files.
                var instruments = LoadASInstruments(connection);
                foreach (var inst in instruments)
                {
                    // Both maps are keyed by the first day of each month at midnight, with
                    // distinct-timestamp counts as values.
                    var measCount = LoadASMeasurementMonths(connection, inst.Value.Id);
                    var calCount = LoadASCalibrationMonths(connection, inst.Value.Id);

                    // Union of months that have either measurements or calibrations, in ascending
                    // order.
                    var months = measCount.Keys.Concat(calCount.Keys).Distinct().OrderBy(x => x);
                    var cloudMonths = OptimusCloud.ListFiles<CloudAuditStoreItem>(account, OptimusCloud.FileType.AuditStore, inst.Key + "/");

                    foreach (var m in months)
                    {
                        var start = m;
                        // The last second of the month. For a month starting at midnight on the
                        // 1st, end is 23:59:59 on its final day. The loaders use an inclusive
                        // BETWEEN, so the whole month is covered.
                        var end = m.AddMonths(1).AddSeconds(-1);

                        // TryGetValue leaves 0 for a month missing on one side, so the comparisons
                        // below treat that side as empty.
                        var hasMeas = measCount.TryGetValue(m, out int meas);
                        var hasCal = calCount.TryGetValue(m, out int cal);

                        // Monthly blob key has the form "<serial>/yyyy-MM.json.gz". It is compared
                        // against the listing instead of asking the server for each month.
                        var cloudFile = new CloudAuditStoreItem(inst.Key + "/" + m.ToString("yyyy-MM") + ".json.gz", OptimusCloud.FileType.AuditStore);
                        if (cloudMonths.Any(x => x.Key == cloudFile.Key))
                        {
                            cloudFile = cloudMonths.First(x => x.Key == cloudFile.Key);
                            // Merges only when the cloud has fewer measurements or calibrations
                            // than local. A cloud file holding more is handled later by the
                            // download loop.
                            if (cloudFile.MeasCount < meas || cloudFile.CalCount < cal)
                            {
                                Logger.Information("CloudSync.Verbose", $"Remote incomplete (meas:{cloudFile.MeasCount}<{meas}, cal:{cloudFile.CalCount}<{cal}) - Merging and Uploading", cloudFile.Key);
                                // The file is locked before download so the merge, rewrite and
                                // upload happen as one step. UnlockFile is called afterwards even
                                // when locking or downloading failed.
                                bool success = await OptimusCloud.LockFile(account, cloudFile);
                                if (success)
                                {
                                    success = await OptimusCloud.DownloadFile(account, cloudFile);
                                }

                                if (success)
                                {
                                    var minList = new List<ASMeasurement>();
                                    var calList = new List<ASCalibration>();

                                    // Monthly files are gzip-compressed JSON holding a
                                    // Measurements array and a Calibrations array.
                                    var cloudContents = JObject.Parse(GZipStream.UncompressString(File.ReadAllBytes(cloudFile.LocalFile)));
                                    minList.AddRange(cloudContents["Measurements"].ToObject<ASMeasurement[]>());
                                    calList.AddRange(cloudContents["Calibrations"].ToObject<ASCalibration[]>());

                                    if (hasMeas)
                                    {
                                        var measList = LoadASMeasurements(connection, inst.Value.Id, start, end);
                                        foreach (var meast in measList)
                                        {
                                            // List.Contains relies on the equality defined by
                                            // ASMeasurement, so only local rows not already
                                            // present are appended.
                                            if (!minList.Contains(meast)) minList.Add(meast);
                                        }
                                    }

                                    if (hasCal)
                                    {
                                        var calsList = LoadASCalibrations(connection, inst.Value.Id, start, end);
                                        foreach (var calt in calsList)
                                        {
                                            if (!calList.Contains(calt)) calList.Add(calt);
                                        }
                                    }

                                    // The downloaded local file is overwritten with the merged
                                    // data, and the counts stored with the blob are updated before
                                    // upload.
                                    string json = JsonConvert.SerializeObject(new {Measurements = minList, Calibrations = calList});
                                    File.WriteAllBytes(cloudFile.LocalFile, GZipStream.CompressString(json));

                                    cloudFile.MeasCount = minList.Count;
                                    cloudFile.CalCount = calList.Count;

                                    await OptimusCloud.UploadFile(account, cloudFile);
                                }
                                else
                                {
                                    Logger.Warning("CloudSync.Error", "Failed to download");
                                }

                                OptimusCloud.UnlockFile(account, cloudFile);
                            }
                        }
                        else
                        {
                            // No cloud file exists for this month, so one is built from local rows
                            // only.
                            Logger.Information("CloudSync.Verbose", "Remote missing - Uploading", cloudFile.Key);
                            var measList = new List<ASMeasurement>();
                            var calList = new List<ASCalibration>();

                            if (hasMeas)
                            {
                                measList = LoadASMeasurements(connection, inst.Value.Id, start, end);
                            }

                            if (hasCal)
                            {
                                calList = LoadASCalibrations(connection, inst.Value.Id, start, end);
                            }

                            string json = JsonConvert.SerializeObject(new {Measurements = measList, Calibrations = calList});
                            // GetTempFileName creates an empty file, which is then overwritten
                            // with the compressed JSON.
                            string tempFile = Path.GetTempFileName();
                            File.WriteAllBytes(tempFile, GZipStream.CompressString(json));

                            CloudAuditStoreItem upload = new CloudAuditStoreItem(tempFile, inst.Key + "/" + m.ToString("yyyy-MM") + ".json.gz", OptimusCloud.FileType.AuditStore)
                            {
                                MeasCount = measList.Count,
                                CalCount = calList.Count
                            };
                            await OptimusCloud.UploadFile(account, upload);
                        }
                    }

                    // Instrument details and capability history are uploaded only when CheckFile
                    // reports the file absent. An existing file is left as it is.
                    var instFile = new CloudStorageItem(inst.Key + "/instrument.json.gz", OptimusCloud.FileType.AuditStore);
                    if (!await OptimusCloud.CheckFile(account, instFile))
                    {
                        // New instrument, upload instrument data.
                        Logger.Information("CloudSync.Verbose", "Uploading Instrument", instFile.Key);
                        var capChanges = LoadCapabilitiesChange(connection, inst.Value.Id);
                        string instJson = JsonConvert.SerializeObject(new
                                                              {
                                                                  Instrument = inst.Value,
                                                                  Capabilities = capChanges
                                                              });

                        string tempFile = Path.GetTempFileName();
                        var gzipData = GZipStream.CompressString(instJson);
                        File.WriteAllBytes(tempFile, gzipData);

                        instFile.Reason = default(OptimusCloud.FileReason);
                        instFile.LocalFile = tempFile;
                        instFile.Size = gzipData.Length;

                        await OptimusCloud.UploadFile(account, instFile);
                    }
                }

                // Each cloud directory under the audit-store area is named by an instrument
                // serial, matching the keys of the instruments map.
                var cloudInstruments = OptimusCloud.ListDirectories(account, OptimusCloud.FileType.AuditStore);
                foreach (var data in cloudInstruments)
                {
                    var instKey = data;
                    if (instruments.ContainsKey(instKey))
                    {
                        var cloudItems2 = OptimusCloud.ListFiles<CloudAuditStoreItem>(account, OptimusCloud.FileType.AuditStore, instKey + "/");
                        var measCount = LoadASMeasurementMonths(connection, instruments[instKey].Id);
                        var calCount = LoadASCalibrationMonths(connection, instruments[instKey].Id);

                        foreach (var item in cloudItems2)
                        {
                            // Only monthly files are counted; instrument and analytics files in
                            // the same folder are skipped.
                            if (item.Name.EndsWith("instrument.json.gz") || item.Name.EndsWith("analytics.json.gz")) continue;

                            // Strips the folder prefix and extension to get the "yyyy-MM" part. A
                            // name that does not parse throws FormatException, which ends the
                            // pass.
                            var date = DateTime.ParseExact(item.Name
                                                              .Replace(instKey + "/", "")
                                                              .Replace(".json.gz", ""),
                                "yyyy-MM", CultureInfo.InvariantCulture);

                            int meas = 0, cal = 0;
                            measCount.TryGetValue(date, out meas);
                            calCount.TryGetValue(date, out cal);
                            // Downloads when the cloud file holds more rows of either kind than
                            // local. ImportAuditStoreData then imports the file and deletes it.
                            if (meas < item.MeasCount || cal < item.CalCount)
                            {
                                Logger.Information("CloudSync.Verbose", $"Local incomplete (meas:{meas}<{item.MeasCount}, cal:{cal}<{item.CalCount}) - Downloading", item.Key);
                                var success = await OptimusCloud.DownloadFile(account, item);
                                if (success)
                                {
                                    this.ImportAuditStoreData(connection, instruments[instKey], null, item.LocalFile);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Download Everything.
                        Logger.Information("CloudSync.Verbose", "Local missing - Downloading all", instKey);
                        // The instrument has no local record, so every monthly file is fetched.
                        // They are imported together only after instrument.json.gz has been read.
                        var cloudItems2 = OptimusCloud.ListFiles<CloudAuditStoreItem>(account, OptimusCloud.FileType.AuditStore, instKey + "/");
                        List<string> files = new List<string>();

                        foreach (var item in cloudItems2)
                        {
                            if (item.Name.EndsWith("instrument.json.gz") || item.Name.EndsWith("analytics.json.gz")) continue;
                            var success = await OptimusCloud.DownloadFile(account, item);
                            if (success)
                            {
                                files.Add(item.LocalFile);
                            }
                        }

                        var instFile = new CloudStorageItem(instKey + "/instrument.json.gz", OptimusCloud.FileType.AuditStore);
                        if (await OptimusCloud.DownloadFile(account, instFile))
                        {
                            // The instrument file supplies the instrument row and capability
                            // history needed to create the instrument locally.
                            var instInfo = JObject.Parse(GZipStream.UncompressString(File.ReadAllBytes(instFile.LocalFile)));
                            var inst = instInfo["Instrument"].ToObject<ASInstrument>();
                            var cap = instInfo["Capabilities"].ToObject<ASCapabilitiesChange[]>();
                            try { File.Delete(instFile.LocalFile); }
                            catch (Exception) { }

                            // All downloaded monthly files go to one import call, which reads,
                            // deletes and sorts their contents by time.
                            this.ImportAuditStoreData(connection, inst, cap, files.ToArray());
                        }
                    }
                }

                Logger.Information("CloudSync.Verbose", "Syncing AuditStore Analytics");
                foreach (var kvp in instruments)
                {
                    // DateTime.MinValue as the cutoff makes the loaders return every shutdown and
                    // exception when no earlier analytics upload is known.
                    DateTime lastUpload = DateTime.MinValue;
                    var instFile = new CloudStorageItem(kvp.Key + "/analytics.json.gz", OptimusCloud.FileType.AuditStore);
                    if (await OptimusCloud.CheckFile(account, instFile))
                    {
                        // When CheckFile finds the file with a positive size, this instrument is
                        // skipped. Otherwise a known LastModified becomes the cutoff for new rows.
                        if (instFile.Size > 0) continue;
                        if (instFile.LastModified != null) lastUpload = (DateTime) instFile.LastModified;
                    }

                    var shutdowns = LoadShutdowns(connection, kvp.Value.Id, lastUpload);
                    var exceptions = LoadExceptions(connection, kvp.Value.Id, lastUpload);

                    if (shutdowns.Count > 0 || exceptions.Count > 0)
                    {
                        Logger.Information("CloudSync.Verbose", $"Uploading Analytics (shutdowns:{shutdowns.Count}, exceptions:{exceptions.Count})", instFile.Key);

                        string json = JsonConvert.SerializeObject(new {Shutdowns = shutdowns, Exceptions = exceptions});
                        string tempFile = Path.GetTempFileName();
                        byte[] data = GZipStream.CompressString(json);
                        File.WriteAllBytes(tempFile, data);

                        instFile.Reason = default(OptimusCloud.FileReason);
                        instFile.LocalFile = tempFile;
                        instFile.Size = data.Length;
                        // Stamped with the latest event time, which a later CheckFile reads back
                        // as the cutoff. Max is safe here because at least one list is non-empty.
                        instFile.LastModified = shutdowns.Select(x => x.Time).Concat(exceptions.Select(x => x.Time)).Max();

                        await OptimusCloud.UploadFile(account, instFile);
                    }
                }

                Logger.Information("CloudSync.Verbose", "Finished AuditStore");
                connection.Dispose();
            }


            if (this.UseInstrumentSettings)
            {
                // Settings files are read from Const.TEMP_PATH and named
                // "<accountId>_<instrument>_<timestamp>.instset". For example "12_ABC_99.instset"
                // becomes sid 12 and is uploaded as "ABC/99.zip".
                String[] files = Directory.GetFiles(Const.TEMP_PATH);
                for (int i = 0; i < files.Length; i++)
                {
                    string file = files[i];
                    if (Path.GetExtension(file) != ".instset") continue;

                    // Fewer than three parts makes the indexing throw, and a non-numeric account
                    // part makes int.Parse throw. Either one ends the pass through Run's general
                    // handler.
                    string[] ida = Path.GetFileNameWithoutExtension(file).Split(new char[] {'_'});
                    string sid = ida[0];
                    string instrument = ida[1];
                    string timestamp = ida[2];

                    // Only files whose account number matches the signed-in account are uploaded;
                    // others stay untouched.
                    if (account.Id == int.Parse(sid))
                    {
                        Logger.Information("CloudSync.Verbose", "Uploading Settings", instrument + " " + timestamp);
                        string filename = instrument + "/" + timestamp + ".zip";
                        bool success = await OptimusCloud.UploadFile(account, new CloudStorageItem(file, filename, OptimusCloud.FileType.Settings));
                        if (!success)
                        {
                            Logger.Information("CloudSync.Information", "Failed to upload settings", filename);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the Favourite value held by the item to its row by ID. Database errors are
        /// ignored, and the connection is closed either way.
        /// </summary>
        private static void SetMeasurementFavourite(DBConnection connection, GoldfishMeasurement item)
        {
            var cmd = new DBCommand("UPDATE Measurement SET Favourite = @Favourite WHERE ID = @ID");
            cmd.AddParameter("@ID", item.Id);
            cmd.AddParameter("@Favourite", item.Favourite);

            try
            {
                connection.Open();
                connection.Execute(cmd);
            }
            catch (DBException) { }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Exports one measurement with its instruments, groups and organisation objects to an .mtp
        /// file in the system temp folder, then uploads it with metadata for name, time,
        /// instrument, groups, reason and audio. Every exception is logged and swallowed, so
        /// callers cannot tell whether it succeeded.
        /// </summary>
        private async Task UploadMeasurement(OptimusCloudAccount account, GoldfishMeasurement measurement, OptimusCloud.FileReason reason, bool includeAudio, OptimusCloud.FileType fileType = OptimusCloud.FileType.Manual)
        {
            try
            {
                Guid id = measurement.UniqueId;
                string filename = id.ToString() + ".mtp";
                // The temp file name matches the blob name, so exporting the same measurement
                // again reuses the same path.
                string tempFile = Path.Combine(Path.GetTempPath(), filename);

                // Reads a single measurement by row ID from the read-only connection. The out
                // lists collect the related rows that the export file needs.
                IList<SolvoZo.Betta.Data.Measurement> mtpx = MtpDatabaseHelper.GetFromDatabase(new int[] {measurement.Id}, out List<MtpInfo.Instrument> instruments, out List<Group> groups, out List<OrganisationObject> organisationObjects, core.MainDatabaseReadOnly, includeAudio, true, true, core.AudioPath);
                await Task.Delay(10);

                MtpXFile mtpxExport = new MtpXFile("NoiseTools", new WindowsZipFactory())
                {
                    Instruments = instruments,
                    Groups = groups,
                    OrganisationObjects = organisationObjects,
                    Measurements = mtpx
                };

                // File.Create truncates any existing file at this path before the export writes
                // into it.
                using (FileStream fs = File.Create(tempFile))
                {
                    mtpxExport.Export(fs);
                }
                await Task.Delay(10);

                CloudMeasurementItem cloudFile = new CloudMeasurementItem(tempFile, filename, fileType, reason, measurement.LastModified, measurement.MtpFileName)
                {
                    MeasName = measurement.Name,
                    MeasTime = measurement.StartTime,
                    MeasInstrument = measurement.Instrument
                };
                cloudFile.SetGroups(groups);
                cloudFile.IncludeAudio = includeAudio;
                // Only Temp uploads get an expiry, set 25 hours after the current UTC time.
                if (fileType == OptimusCloud.FileType.Temp)
                {
                    cloudFile.Expires = DateTime.UtcNow.AddHours(25);
                }

                bool success = await OptimusCloud.UploadFile(account, cloudFile);
                if (!success)
                {
                    Logger.Information("CloudSync.Information", "Failed to upload favourite", filename);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "CloudSync.Information");
            }
        }

        /// <summary>
        /// Returns true only when the download, the import and the database write all succeed.
        /// Whenever the download succeeded, the local copy is deleted in the finally block,
        /// whatever the outcome.
        /// </summary>
        private async Task<bool> DownloadMeasurement(OptimusCloudAccount account, CloudMeasurementItem cloudFile)
        {
            var success = await OptimusCloud.DownloadFile(account, cloudFile);
            if (success)
            {
                await Task.Delay(10);
                try
                {
                    var mtpxImport = new MtpXFile("NoiseTools", new WindowsZipFactory());

                    using (var file = File.OpenRead(cloudFile.LocalFile))
                    {
                        mtpxImport.Import(file);
                    }
                    await Task.Delay(10);

                    // For a newer cloud copy, the old local row is deleted before SendToDatabase
                    // runs, so the import replaces the row instead of adding a second one.
                    if (cloudFile.IsModified)
                    {
                        using (var database = core.MainDatabase)
                        {
                            database.Open();
                            var cmd = new DBCommand();
                            cmd.CommandText = "DELETE FROM Measurement WHERE ID = @ID";
                            cmd.AddParameter("@ID", cloudFile.LocalId);
                            database.Execute(cmd);
                            database.Close();
                        }

                        await Task.Delay(10);
                    }

                    // Writes all parsed instruments, groups, organisation objects and measurements
                    // to the main database.
                    MtpDatabaseHelper.SendToDatabase(mtpxImport.Instruments, mtpxImport.Groups, mtpxImport.OrganisationObjects, mtpxImport.Measurements, core.MainDatabase, core, null);

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "CloudSync.Information");
                    return false;
                }
                finally
                {
                    try
                    {
                        File.Delete(cloudFile.LocalFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Reached only when the download itself failed.
            Logger.Information("CloudSync.Information", "Unable download favourite", cloudFile.UniqueId.ToString());
            return false;
        }

        /// <summary>
        /// Queues a favourite change for the next pass and wakes the worker. It does nothing while
        /// the favourites switch is off, which includes any time before Start has loaded the
        /// switches.
        /// </summary>
        public void SetFavourite(GoldfishMeasurement measurement, bool isFavourite)
        {
            if (!this.UseFavourites)
                return;

            lock (this.tasks)
            tasks.Enqueue(new CloudSyncTask()
            {
                Task = isFavourite ? CloudSyncTask.TaskType.SetFavourite : CloudSyncTask.TaskType.UnsetFavourite,
                Data = CloudSyncTask.DataType.Measurement,
                Measurement = measurement
            });
            this.ForceCheck();
        }

        /// <summary>
        /// Queues one task per measurement and forces one early pass at the end. Unlike
        /// SetFavourite, it is not gated by a feature switch.
        /// </summary>
        public void AddManual(IList<GoldfishMeasurement> measurements, bool includeAudio)
        {
            foreach (GoldfishMeasurement measurement in measurements)
            {
                lock (this.tasks)
                tasks.Enqueue(new CloudSyncTask()
                {
                    Task = CloudSyncTask.TaskType.AddManual,
                    Data = CloudSyncTask.DataType.Measurement,
                    Measurement = measurement,
                    IncludeAudio = includeAudio
                });
            }
            this.ForceCheck();
        }

        /// <summary>
        /// Queues deletion of each measurement's Manual-area blob for the next pass. Local data is
        /// not touched.
        /// </summary>
        public void RemoveManual(IList<GoldfishMeasurement> measurements)
        {
            foreach (GoldfishMeasurement measurement in measurements)
            {
                lock (this.tasks)
                tasks.Enqueue(new CloudSyncTask()
                {
                    Task = CloudSyncTask.TaskType.RemoveManual,
                    Data = CloudSyncTask.DataType.Measurement,
                    Measurement = measurement
                });
            }
            this.ForceCheck();
        }

        /// <summary>
        /// Uploads immediately on the caller's context instead of through the queue, one
        /// measurement at a time. It uses core.CloudAccount without the validity check that Run
        /// performs.
        /// </summary>
        public async Task AddTemporary(IList<GoldfishMeasurement> measurements, bool includeAudio)
        {
            foreach (GoldfishMeasurement measurement in measurements)
            {
                await this.UploadMeasurement(core.CloudAccount, measurement,
                    OptimusCloud.FileReason.Temporary, includeAudio, OptimusCloud.FileType.Temp);
            }
        }

        /// <summary>
        /// Returns one status per input measurement, in the same order. Temporary takes priority
        /// over Manual and Favourite. Up to 10 items are checked one by one, with up to two
        /// requests each; 11 or more use two full listings instead, so 10 items can cost 20
        /// requests while 11 cost 2.
        /// </summary>
        public async Task<IList<FileStatus>> CheckStatus(List<GoldfishMeasurement> list)
        {
            List<FileStatus> status = new List<FileStatus>(list.Count);
            if (list.Count <= 10)
            {
                foreach (var item in list)
                {
                    var cloudFile = new CloudMeasurementItem(null, item.UniqueId + ".mtp", OptimusCloud.FileType.Temp);
                    if (await OptimusCloud.CheckFile(core.CloudAccount, cloudFile))
                    {
                        status.Add(FileStatus.Temporary);
                        continue;
                    }

                    cloudFile = new CloudMeasurementItem(null, item.UniqueId + ".mtp", OptimusCloud.FileType.Manual);
                    if (await OptimusCloud.CheckFile(core.CloudAccount, cloudFile))
                    {
                        // Reads the Reason that CheckFile leaves on cloudFile. Either favourite
                        // reason counts as Favourite, and any other reason counts as Manual.
                        if (cloudFile.Reason == OptimusCloud.FileReason.LocalFavourite
                            || cloudFile.Reason == OptimusCloud.FileReason.GroupFavourite)
                        {
                            status.Add(FileStatus.Favourite);
                        }
                        else
                        {
                            status.Add(FileStatus.Manual);
                        }

                        continue;
                    }

                    status.Add(FileStatus.NotFound);
                }
            }
            else
            {
                // One listing of each area, searched in memory for every measurement.
                var manItems = OptimusCloud.ListFiles<CloudMeasurementItem>(core.CloudAccount, OptimusCloud.FileType.Manual);
                var tempItems = OptimusCloud.ListFiles<CloudMeasurementItem>(core.CloudAccount, OptimusCloud.FileType.Temp);
                foreach (var item in list)
                {
                    if (tempItems.Any(x => x.UniqueId == item.UniqueId))
                    {
                        status.Add(FileStatus.Temporary);
                        continue;
                    }

                    if (manItems.Any(x => x.UniqueId == item.UniqueId))
                    {
                        var manItem = manItems.First(x => x.UniqueId == item.UniqueId);
                        if (manItem.Reason == OptimusCloud.FileReason.LocalFavourite
                            || manItem.Reason == OptimusCloud.FileReason.GroupFavourite)
                        {
                            status.Add(FileStatus.Favourite);
                        }
                        else
                        {
                            status.Add(FileStatus.Manual);
                        }

                        continue;
                    }

                    status.Add(FileStatus.NotFound);
                }
            }

            return status;
        }

        /// <summary>
        /// Where a measurement's cloud copy was found by CheckStatus; NotFound means neither the
        /// Temp nor the Manual area holds it.
        /// </summary>
        public enum FileStatus
        {
            NotFound,
            Temporary,
            Manual,
            Favourite
        }

        /// <summary>
        /// FavouritesChanged reports local favourite flags or group links written from cloud data.
        /// MeasurementsChanged reports a manual deletion or at least one attempted download.
        /// </summary>
        public class SyncFinishedEventArgs : EventArgs
        {
            public bool FavouritesChanged { get; set; }
            public bool MeasurementsChanged { get; set; }
        }

        #region Favourites

        /// <summary>
        /// Unit of work passed from the public methods to SyncNow. Measurement is filled for
        /// DataType.Measurement and Group for DataType.Group.
        /// </summary>
        private class CloudSyncTask
        {
            public enum TaskType { SetFavourite, UnsetFavourite, AddManual, RemoveManual }
            public enum DataType { Measurement, Group }

            public TaskType Task { get; set; }
            public DataType Data { get; set; }
            public GoldfishMeasurement Measurement { get; set; }
            public GoldfishGroup Group { get; set; }

            public bool IncludeAudio { get; set; }
        }

        /// <summary>
        /// Sets the favourite flag on an existing group row. Database errors are ignored.
        /// </summary>
        private void SetGroupFavourite(DBConnection connection, int groupId)
        {
            var cmd = new DBCommand();
            cmd.CommandText = "UPDATE GroupTab SET Favourite = @Favourite WHERE ID = @ID";
            cmd.AddParameter("@ID", groupId);
            cmd.AddParameter("@Favourite", true);

            try
            {
                connection.Open();
                connection.Execute(cmd);
            }
            catch (DBException) { }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Inserts a favourite group carrying the cloud group's name, notes and unique id. It
        /// returns the new row ID, or 0 if the insert failed; the finally block closes the
        /// connection before either return takes effect.
        /// </summary>
        private int CreateGroupFavourite(DBConnection connection, CloudMeasurementItem.Group group)
        {
            var cmd = new DBCommand();
            cmd.CommandText = "INSERT INTO GroupTab (Name, Notes, UniqueId, Favourite) VALUES (@Name, @Notes, @UID, @Favourite)";
            cmd.AddParameter("@Name", group.Name);
            cmd.AddParameter("@Notes", group.Notes);
            cmd.AddParameter("@UID", group.UniqueId);
            cmd.AddParameter("@Favourite", true);

            try
            {
                connection.Open();
                connection.Execute(cmd);
                return connection.GetLastIdentifier();
            }
            catch (DBException) { }
            finally
            {
                connection.Close();
            }

            return 0;
        }

        public void SetFavourite(GoldfishGroup group, bool isFavourite)
        {
            if (!this.UseFavourites)
                return;

            lock (this.tasks)
            tasks.Enqueue(new CloudSyncTask()
            {
                Task = isFavourite ? CloudSyncTask.TaskType.SetFavourite : CloudSyncTask.TaskType.UnsetFavourite,
                Data = CloudSyncTask.DataType.Group,
                Group = group
            });
            this.ForceCheck();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns the cached group objects for every group flagged favourite, sorted using
        /// GoldfishGroup's own ordering.
        /// </summary>
        private List<GoldfishGroup> LoadFavouriteGroups()
        {
            using (var connection = core.MainDatabaseReadOnly)
            {
                connection.Open();

                var cmd = new DBCommand();
                cmd.CommandText = "SELECT ID FROM GroupTab WHERE GroupTab.Favourite = @Favourite";
                cmd.AddParameter("@Favourite", true);

                var reader = connection.ExecuteReader(cmd);
                var groups = this.ReadGroups(reader);
                groups.Sort();

                connection.Close();
                return groups;
            }
        }

        /// <summary>
        /// Takes ownership of the reader and disposes it. IDs with no group known to core.FindGroup
        /// are skipped.
        /// </summary>
        private List<GoldfishGroup> ReadGroups(DBReader reader)
        {
            using (reader)
            {
                List<GoldfishGroup> list = new List<GoldfishGroup>();
                while (reader.Read())
                {
                    int id = reader.GetInt(0);
                    GoldfishGroup group = core.FindGroup(id);
                    if (group != null)
                    {
                        list.Add(group);
                    }
                }
                reader.Close();
                return list;
            }
        }

        /// <summary>
        /// Maps every group's UniqueId to its row ID. Dictionary.Add throws if two rows share a
        /// UniqueId.
        /// </summary>
        private Dictionary<Guid, int> GetGroups_UniqueId()
        {
            using (var connection = core.MainDatabaseReadOnly)
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT UniqueId, ID FROM GroupTab";

                var list = new Dictionary<Guid, int>();
                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        Guid id = reader.GetGuid(0);
                        int groupid = reader.GetInt(1);
                        list.Add(id, groupid);
                    }

                    reader.Close();
                }

                connection.Close();
                return list;
            }
        }

        #endregion

        #region Audit Store

        /// <summary>
        /// Counts distinct measurement start times per month for one instrument. The SQL builds
        /// unpadded "year-month" keys, so a March row ends in "-3", and these are parsed with
        /// "yyyy-M". Rows at or before 2000-01-01 are excluded. A DBException returns whatever was
        /// read so far.
        /// </summary>
        private static Dictionary<DateTime, int> LoadASMeasurementMonths(DBConnection connection, int instrumentId)
        {
            Dictionary<DateTime, int> list = new Dictionary<DateTime, int>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT CAST(YEAR(StartTime) AS VARCHAR) + '-' + CAST(MONTH(StartTime) AS VARCHAR), COUNT(DISTINCT StartTime) " +
                                  "FROM Measurement " +
                                  "WHERE Instrument = @Instrument AND StartTime > '2000-01-01' " +
                                  "GROUP BY CAST(YEAR(StartTime) AS VARCHAR) + '-' + CAST(MONTH(StartTime) AS VARCHAR)";
                cmd.AddParameter("@Instrument", instrumentId);

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        string ym = reader.GetString(0);
                        int count = reader.GetInt(1);
                        if (!string.IsNullOrEmpty(ym) && count != 0)
                        {
                            DateTime date = DateTime.ParseExact(ym, "yyyy-M", CultureInfo.InvariantCulture);
                            list.Add(date, count);
                        }
                    }
                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Same month counting as for measurements, applied to calibration times.
        /// </summary>
        private static Dictionary<DateTime, int> LoadASCalibrationMonths(DBConnection connection, int instrumentId)
        {
            Dictionary<DateTime, int> list = new Dictionary<DateTime, int>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT CAST(YEAR([Time]) AS VARCHAR) + '-' + CAST(MONTH([Time]) AS VARCHAR), COUNT(DISTINCT [Time]) " +
                                  "FROM Calibration " +
                                  "WHERE Instrument = @Instrument AND [Time] > '2000-01-01' " +
                                  "GROUP BY CAST(YEAR([Time]) AS VARCHAR) + '-' + CAST(MONTH([Time]) AS VARCHAR)";
                cmd.AddParameter("@Instrument", instrumentId);

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        string ym = reader.GetString(0);
                        int count = reader.GetInt(1);
                        if (!string.IsNullOrEmpty(ym) && count != 0)
                        {
                            DateTime date = DateTime.ParseExact(ym, "yyyy-M", CultureInfo.InvariantCulture);
                            list.Add(date, count);
                        }
                    }
                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Loads distinct measurement summaries between start and end, both inclusive. The
        /// summaries are what the monthly cloud files hold.
        /// </summary>
        private static List<ASMeasurement> LoadASMeasurements(DBConnection connection, int instrumentId, DateTime start, DateTime end)
        {
            List<ASMeasurement> list = new List<ASMeasurement>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT DISTINCT StartTime, Duration, LAeq, LCPeak, LAFMax, L10, L90, Flags FROM Measurement " +
                                  "WHERE Instrument = @Instrument AND StartTime BETWEEN @Start AND @End";
                cmd.AddParameter("@Start", start);
                cmd.AddParameter("@End", end);
                cmd.AddParameter("@Instrument", instrumentId);

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        ASMeasurement meas = new ASMeasurement(
                            reader.GetDateTime(0),
                            reader.GetInt(1),
                            reader.GetFloat(2), reader.GetFloat(3), reader.GetFloat(4), reader.GetFloat(5), reader.GetFloat(6), reader.GetByte(7));
                        list.Add(meas);
                    }

                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Loads distinct calibration rows in the inclusive range for the monthly cloud files.
        /// </summary>
        private static List<ASCalibration> LoadASCalibrations(DBConnection connection, int instrumentId, DateTime start, DateTime end)
        {
            List<ASCalibration> list = new List<ASCalibration>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT DISTINCT [Time], Level, Offset FROM Calibration " +
                                  "WHERE Instrument = @Instrument AND [Time] BETWEEN @Start AND @End";
                cmd.AddParameter("@Start", start);
                cmd.AddParameter("@End", end);
                cmd.AddParameter("@Instrument", instrumentId);

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        ASCalibration meas = new ASCalibration(
                            reader.GetDateTime(0),
                            reader.GetFloat(1), reader.GetFloat(2));
                        list.Add(meas);
                    }

                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Loads every instrument keyed by serial. Capabilities is null when the column is not a
        /// byte array. A repeated serial makes Dictionary.Add throw ArgumentException, which the
        /// DBException handler does not catch.
        /// </summary>
        public static Dictionary<string, ASInstrument> LoadASInstruments(DBConnection connection)
        {
            var list = new Dictionary<string, ASInstrument>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT ID, Serial, Type, CPU, OriginalSerial, OriginalType, CreationDate, BoardRevision, Version, Capabilities, Start, [End] FROM Instrument";

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        var inst = new ASInstrument();
                        inst.Id = reader.GetInt(0);
                        inst.Serial = reader.GetString(1);
                        inst.Type = reader.GetString(2);
                        inst.CpuId = reader.GetString(3);
                        inst.OriginalSerial = reader.GetString(4);
                        inst.OriginalType = reader.GetString(5);
                        inst.CreationDate = reader.GetDateTime(6);
                        inst.BoardRevision = reader.GetString(7);
                        inst.Version = reader.GetString(8);
                        inst.Capabilities = reader[9] as byte[];
                        inst.Start = reader.GetDateTime(10);
                        inst.End = reader.GetDateTime(11);

                        list.Add(inst.Serial, inst);
                    }

                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Capability history for one instrument, uploaded once inside instrument.json.gz.
        /// </summary>
        private static List<ASCapabilitiesChange> LoadCapabilitiesChange(DBConnection connection, int instrumentId)
        {
            var list = new List<ASCapabilitiesChange>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT [Time], Serial, Type, Capabilities FROM CapabilitiesChange WHERE Instrument = @Instrument";
                cmd.AddParameter("@Instrument", instrumentId);

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        var meas = new ASCapabilitiesChange(
                            reader.GetDateTime(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader[3] as byte[]);
                        list.Add(meas);
                    }

                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Shutdown records strictly later than lastUpload, so the record stamped as the previous
        /// upload's time is not sent again.
        /// </summary>
        private static List<ASShutdown> LoadShutdowns(DBConnection connection, int instrumentId, DateTime lastUpload)
        {
            var list = new List<ASShutdown>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT [Time], UpTime, Reason, MinTemp, MaxTemp, MenuUsage, ViewUsage FROM [Shutdown] " +
                                  "WHERE Instrument = @Instrument AND [Time] > @LastTime";
                cmd.AddParameter("@Instrument", instrumentId);
                cmd.AddParameter("@LastTime", lastUpload);

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        var meas = new ASShutdown(
                            reader.GetDateTime(0),
                            reader.GetInt(1),
                            reader.GetInt(2),
                            reader.GetFloat(3), reader.GetFloat(4),
                            reader.GetInt(5), reader.GetInt(6));
                        list.Add(meas);
                    }

                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Exception records strictly later than lastUpload, with the same cutoff rule as
        /// shutdowns.
        /// </summary>
        private static List<ASException> LoadExceptions(DBConnection connection, int instrumentId, DateTime lastUpload)
        {
            var list = new List<ASException>();
            try
            {
                connection.Open();

                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT [Time], Message, Address FROM Exception " +
                                  "WHERE Instrument = @Instrument AND [Time] > @LastTime";
                cmd.AddParameter("@Instrument", instrumentId);
                cmd.AddParameter("@LastTime", lastUpload);

                using (DBReader reader = connection.ExecuteReader(cmd))
                {
                    while (reader.Read())
                    {
                        var meas = new ASException(
                            reader.GetDateTime(0),
                            reader.GetString(1),
                            reader.GetString(2));
                        list.Add(meas);
                    }

                    reader.Close();
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }

            return list;
        }

        /// <summary>
        /// Reads each gzip JSON monthly file and deletes it after reading, then sorts all rows by
        /// time before handing them to AuditStore.Import. Capabilities is null when the instrument
        /// already exists locally and non-null when it is being created from the cloud.
        /// </summary>
        private void ImportAuditStoreData(DBConnection connection, ASInstrument instrument, IList<ASCapabilitiesChange> capabilities, params string[] files)
        {
            var meas = new List<ASMeasurement>();
            var cal = new List<ASCalibration>();
            foreach (var file in files)
            {
                var cloudContents = JObject.Parse(GZipStream.UncompressString(File.ReadAllBytes(file)));
                meas.AddRange(cloudContents["Measurements"].ToObject<ASMeasurement[]>());
                cal.AddRange(cloudContents["Calibrations"].ToObject<ASCalibration[]>());

                try { File.Delete(file); }
                catch (Exception) { }
            }

            meas = meas.OrderBy(x => x.Time).ToList();
            cal = cal.OrderBy(x => x.Time).ToList();
            SolvoZo.Goldfish.Instrument.AuditStore.Import(connection, instrument, capabilities, meas, cal);
        }

        #endregion
    }
}
