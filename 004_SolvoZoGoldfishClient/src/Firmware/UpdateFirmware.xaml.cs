/*
 * Installs a firmware package on a connected instrument and walks the user through it in a WPF
 * window with one expander per stage. The constructor picks a pack, either the newest available
 * for the special model numbers or one chosen in SelectFirmware, then unzips it to a folder beside
 * the pack, reads update.xml and approval.xml, and builds the stage list and time estimate. Start
 * work runs on a BackgroundWorker that reports a shared UpdateState to the UI. DoUpload streams
 * ':' records over the instrument connection, waits for text replies and retries after
 * reconnecting. The static UpdateInProgress flag stops a second window from running at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using System.ComponentModel;
using Telerik.Windows.Zip;
using System.Xml.Serialization;
using SolvoZo.Betta.Audio;
using SolvoZo.SMS.Update;
using SolvoZo.Localisation;

namespace SolvoZo.Goldfish.Client.Firmware
{
    public partial class UpdateFirmware : Window
    {
        #region logger

        /// <summary>
        /// Logger categories for this window's messages; the info category is also used for the
        /// warning written when an update fails.
        /// </summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.UpdateFirmware";
        private const string LOGGER_CATEGORY_INFO = "Information.UpdateFirmware";
        private const string LOGGER_CATEGORY_WARNING = "Warning.UpdateFirmware";

        #endregion

        /// <summary>
        /// Process-wide guard set once the constructor gets past its first check. It is cleared on
        /// every early return and exception in the constructor, and in Window_Closing when the
        /// close is allowed.
        /// </summary>
        public static bool UpdateInProgress;

        private GoldfishCore core;
        private SLM instrument;

        private bool autoStart;
        private bool standaloneMode;
        private bool skipUserAgreement;

        /// <summary>
        /// Version of the pack to install: the newest pack found for special model numbers, then
        /// overwritten by the Version in update.xml.
        /// </summary>
        private Version version;
        private Version currentVersion;
        /// <summary>
        /// Versions of the other processors, read from the settings stream and used only to fill
        /// the SelectFirmware dialog; both default to the main firmware version unless the
        /// instrument chunk is an IdCChunk.
        /// </summary>
        private Version sharcVersion;
        private Version backupVersion;

        private IList<string> approvals;

        /// <summary>
        /// Update count from the "app" chunk of the settings stream, or 0 when that chunk is
        /// absent; passed to SelectFirmware.
        /// </summary>
        private int previousUpdateCount;

        /// <summary>
        /// Link used by DoUpload, WaitForResponse, Upload and UploadBlock. DoUpload swaps in the
        /// reconnected instrument's connection after a failed attempt.
        /// </summary>
        private Connection connection;
        private BackgroundWorker bw;
        /// <summary>
        /// Set at the start of each Upload so UploadBlock can estimate time left from the elapsed
        /// time.
        /// </summary>
        private DateTime startTime;
        /// <summary>
        /// Becomes true when the worker completes; after that the upload button closes the window
        /// and Window_Closing lets the close go ahead.
        /// </summary>
        private bool finished;
        private bool failed;

        /// <summary>
        /// Full path of the chosen zip package; null means nothing to install and the constructor
        /// reports okToUpdate false.
        /// </summary>
        private string firmwarePack;
        private updateInfo updateInfo;
        private updateStages updateStages;
        private approval approvalTable;

        /// <summary>
        /// Extraction folder for the package, ending in a separator so that file names from
        /// update.xml can be appended directly.
        /// </summary>
        private string firmwarePath;

        /// <summary>
        /// Settings-file command and status codes passed to SettingsStream.CommandResponse and
        /// SettingsStream.Command; Format uses the card status, factory status and format codes.
        /// </summary>
        public const int CMD_STATUS_CFCARD = 0x163;

        public const int CMD_STATUS_FILE_SYSTEM = 0x171;

        public const int CMD_FILE_SYSTEM_FORMAT = 0x21;

        public const int CMD_STATUS_FACTORY_SETTINGS = 0x190;

        public const int CMD_STATUS_APPLICATION_SETTINGS = 0x191;

        public const int CMD_WRITE_FACTORY = 0x23;

        public const int CMD_RESOURCE_RESTART = 0x5;

        /// <summary>
        /// Status values compared with SettingsStream.CommandResponse results in Format.
        /// </summary>
        public const int RESOURCE_STATE_CONNECTED_AND_IDLE = 200000;

        public const int RESOURCE_STATE_FAILED = 100000;

        public const int RESOURCE_STATE_DISCONNECTED = 100004;

        /// <summary>
        /// Milliseconds per round of WaitForInstrument (three minutes). With INSTRUMENT_WAIT_COUNT
        /// rounds it waits up to nine minutes before timing out.
        /// </summary>
        public const int INSTRUMENT_WAIT_TIME = 180000;

        public const int INSTRUMENT_WAIT_COUNT = 3;

        /// <summary>
        /// Attempts DoUpload used for each target letter (A, S, B, M); target C is not recorded.
        /// </summary>
        private int countApp;

        private int countSharc;

        private int countBackup;

        private int countManager;

        /// <summary>
        /// Progress snapshot passed as the UserState of ReportProgress and set as Content of the
        /// current stage expander, so the stage templates bind to its properties.
        /// </summary>
        private class UpdateState
        {
            /// <summary>
            /// Index into pnlStages.Children; must be at least 1 because bw_ProgressChanged also
            /// touches the expander and tick just before it.
            /// </summary>
            public int stage;

            private int progress;

            private string progressText;

            private TimeSpan timeLeft;

            public int Progress
            {
                get
                {
                    return progress;
                }
                set
                {
                    progress = value;
                }
            }

            /// <summary>
            /// A negative Progress (DoUpload uses -1) marks progress as unknown, for phases such as
            /// connecting or waiting for a reply.
            /// </summary>
            public bool ProgressUnknown
            {
                get
                {
                    return progress < 0;
                }
            }

            public string ProgressText
            {
                get
                {
                    return progressText;
                }
                set
                {
                    progressText = value;
                }
            }

            public TimeSpan TimeLeft
            {
                get
                {
                    return timeLeft;
                }
                set
                {
                    timeLeft = value;
                }
            }
        }

        /// <summary>
        /// Last reported state; bw_RunWorkerCompleted logs its stage and text when the update
        /// failed.
        /// </summary>
        private UpdateState currentState;

        /// <summary>
        /// Prepares the update but does not start it. okToUpdate tells the caller whether to show
        /// the window; every path that sets it false after the first check also clears
        /// UpdateInProgress.
        /// </summary>
        public UpdateFirmware(GoldfishCore core, SLM instrument, string overridePath, string instrumentFamily, bool standaloneMode, bool autoStart, bool skipUserAgreement, out bool okToUpdate)
        {
            try
            {
                // A second window returns before InitializeComponent and leaves the flag of the
                // running update untouched.
                if (UpdateInProgress)
                {
                    okToUpdate = false;
                    return;
                }

                InitializeComponent();
                UpdateInProgress = true;

                this.core = core;
                this.instrument = instrument;

                this.autoStart = autoStart;
                this.standaloneMode = standaloneMode;
                this.skipUserAgreement = skipUserAgreement;

                currentVersion = instrument.FirmwareVersion;

                string[] packs;
                // An override path searches that location instead of the default one; in both
                // cases the list is filtered against the instrument's current firmware version.
                if (overridePath != null)
                {
                    packs = FirmwareUpdater.GetAvailableUpdates(overridePath, instrumentFamily, currentVersion);
                }
                else
                {
                    packs = FirmwareUpdater.GetAvailableUpdates(instrumentFamily, currentVersion);
                }

                firmwarePack = null;

                // decide what to do about it...

                if (instrument.ModelNumber == "BOOT" || instrument.ModelNumber == "UPGRADER" || instrument.ModelNumber == "------")
                {
                    // For the special model numbers, updates are queried against an empty Version
                    // so that every pack counts, and the one with the highest version wins without
                    // asking the user. For example, packs 2.1 and 2.3 leave 2.3 selected.
                    packs = FirmwareUpdater.GetAvailableUpdates(instrumentFamily, new Version());

                    foreach (string pack in packs)
                    {
                        Version v = FirmwareUpdater.GetVersion(pack);

                        if (version == null || v > version)
                        {
                            version = v;
                            firmwarePack = pack;
                        }
                    }
                }
                else
                {
                    // The connection's device name is used as a drive root; GetSettingsStream
                    // appends "setting" to it, so it must end with a separator.
                    string drive = instrument.Connection.ConnectionInfo.DeviceName;

                    SettingsStream test;

                    try
                    {
                        // Opening the settings file only checks that it can be read and collects
                        // its data; an IOException ends the constructor quietly with okToUpdate
                        // false.
                        test = GetSettingsStream(drive, "setting", FileAccess.Read);
                        test.Dispose();
                    }
                    catch (IOException)
                    {
                        okToUpdate = false;
                        UpdateInProgress = false;
                        return;
                    }

                    sharcVersion = test.Instrument.FirmwareVersion;
                    backupVersion = test.Instrument.FirmwareVersion;

                    // Only an IdCChunk carries separate SHARC and backup versions; other chunk
                    // types keep the main firmware version for both.
                    if (test.Instrument is IdCChunk)
                    {
                        sharcVersion = ((IdCChunk)test.Instrument).SharcFirmwareVersion;
                        backupVersion = ((IdCChunk)test.Instrument).BackupFirmwareVersion;
                    }

                    approvals = instrument.GetApproval();

                    previousUpdateCount = 0;

                    if (test.Chunks.ContainsKey("app"))
                    {
                        AppAChunk appa = (AppAChunk)test.Chunks["app"];
                        previousUpdateCount = appa.FirmwareUpdateCount;
                    }

                    SelectFirmware sel = new SelectFirmware(autoStart, packs, instrument.ModelNumber, test.Instrument.boardRevision, test.Instrument.FirmwareVersion, sharcVersion, backupVersion, approvals, previousUpdateCount);
                    bool? result = sel.ShowDialog();

                    // A cancelled or closed dialog returns false or null, and both end the setup
                    // without updating.
                    if (result.HasValue && result.Value)
                    {
                        firmwarePack = sel.SelectedPack;
                    }
                    else
                    {
                        okToUpdate = false;
                        UpdateInProgress = false;
                        return;
                    }
                }

                if (firmwarePack == null)
                {
                    // don't update

                    okToUpdate = false;
                    UpdateInProgress = false;
                    return;
                }

                // lets unpackage it

                firmwarePath = Path.GetDirectoryName(firmwarePack) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(firmwarePack) + Path.DirectorySeparatorChar;

                // Deletes any earlier extraction of the same pack so that no leftover files mix
                // with this one. For dir/pack.zip the folder is dir/pack/.
                if (Directory.Exists(firmwarePath))
                {
                    Directory.Delete(firmwarePath, true);
                }

                Directory.CreateDirectory(firmwarePath);

                // Unpacks every archive entry into firmwarePath.
                ZipArchive za = new ZipArchive(File.OpenRead(firmwarePack));

                string extractRoot = Path.GetFullPath(firmwarePath);

                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    // Each entry is resolved to a full path and must stay under the extraction
                    // root; an entry such as "../x" throws, and the outer catch turns that into
                    // okToUpdate false.
                    string entryPath = Path.GetFullPath(firmwarePath + entry.FullName);

                    if (!entryPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        za.Dispose();
                        throw new InvalidDataException("Firmware package entry is outside the extraction folder: " + entry.FullName);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                    // Directory entries (names ending in a slash) only need their folder, which
                    // the previous line has already created.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;

                    using (FileStream fs = File.Create(entryPath))
                    using (Stream file = entry.Open())
                    {
                        file.CopyTo(fs);
                    }
                }

                za.Dispose();

                // read update details...

                XmlSerializer ser = new XmlSerializer(typeof(update));
                // update.xml is required: if it is missing the reader throws and the setup fails.
                // approval.xml is optional and leaves approvalTable null when absent.
                StreamReader r = new StreamReader(firmwarePath + "update.xml");
                update u = (update)ser.Deserialize(r);
                r.Close();
                r.Dispose();

                if (File.Exists(firmwarePath + "approval.xml"))
                {
                    ser = new XmlSerializer(typeof(approval));
                    r = new StreamReader(firmwarePath + "approval.xml");
                    approvalTable = (approval)ser.Deserialize(r);
                    r.Close();
                    r.Dispose();
                }

                // The version text in update.xml replaces any version chosen earlier, so the start
                // message shows the version declared by the pack itself.
                version = new Version(u.info.Version);
                updateInfo = u.info;
                updateStages = u.stages;

                // initialise ui

                finished = false;
                failed = false;
                this.Title = SolvoZo.Goldfish.Languages.Language.FirmwareUpdate;
                this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
                btnUpload.Content = SolvoZo.Goldfish.Languages.Language.StartUpdate;
                btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
                btnAccept.Content = SolvoZo.Goldfish.Languages.Language.IAccept;
                expStart.Header = "1 - " + SolvoZo.Squid.Languages.Language.StartAction;
                lblStartWarning.Text = SolvoZo.Goldfish.Languages.Language.FirmwareUpdateDownloadWarning;
                lblRelNotes.Text = SolvoZo.Goldfish.Languages.Language.ReleaseNotes + "…";
                lblWarning1.Text = SolvoZo.Goldfish.Languages.Language.FirmwareUpdateWarning1;
                lblWarning2.Text = SolvoZo.Goldfish.Languages.Language.FirmwareUpdateWarning2;
                lblWarning3.Text = SolvoZo.Goldfish.Languages.Language.FirmwareUpdateWarning3;

                // Builds one expander per stage element. ItemsElementName and Items are parallel
                // arrays, so index i gives both the stage kind and its settings object.
                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    ItemsChoiceType type = updateStages.ItemsElementName[i];

                    Expander e = new Expander();
                    e.Template = (ControlTemplate)Resources["SimpleExpanderTemplate"];

                    switch (type)
                    {
                        case ItemsChoiceType.transfer:
                            // Headers are numbered from 2 because the start expander is step 1.
                            // With three stages the headers read 2, 3 and 4, and the finish step
                            // becomes 5.
                            e.Header = (i + 2) + " - " + StringManager.GetString(((updateStagesCommand)updateStages.Items[i]).label);
                            e.ContentTemplate = (DataTemplate)Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.ClearMemory:
                            e.Header = (i + 2) + " - " + SolvoZo.Goldfish.Languages.Language.ClearMemory;
                            e.ContentTemplate = (DataTemplate)Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.restart:
                            e.Header = (i + 2) + " - " + Squid.Languages.Language.Restart;
                            e.ContentTemplate = (DataTemplate)Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.runcheck:
                            e.Header = (i + 2) + " - " + StringManager.GetString(((updateStagesRun)updateStages.Items[i]).label);
                            e.ContentTemplate = (DataTemplate)Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.upload:
                            e.Header = (i + 2) + " - " + SolvoZo.Goldfish.Languages.Language.UploadFirmware;
                            e.ContentTemplate = (DataTemplate)Resources["ProgressTimeLeftStage"];
                            break;

                        case ItemsChoiceType.format:
                            e.Header = (i + 2) + " - " + SolvoZo.Goldfish.Languages.Language.OptimiseStorage;
                            e.ContentTemplate = (DataTemplate)Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.wait:
                            e.Header = (i + 2) + " - " + SolvoZo.Goldfish.Languages.Language.PleaseWait;
                            e.ContentTemplate = (DataTemplate)Resources["ProgressStage"];
                            break;
                    }

                    // Inserting at i + 1 keeps the start expander at index 0 and the stages after
                    // it, so pnlStages.Children[n] matches UpdateState.stage n; the finish
                    // expander follows the stages.
                    pnlStages.Children.Insert(i + 1, e);
                }

                expFinish.Header = (updateStages.ItemsElementName.Length + 2) + " - " + SolvoZo.Goldfish.Languages.Language.Finished;
                lblFinish.Text = SolvoZo.Goldfish.Languages.Language.InstrumentUpdateFinished;

                imgFinish.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick_big")));

                // One tick image per stage plus one, so bw_ProgressChanged can mark the tick at
                // stage - 1 for every stage index it receives.
                for (int i = 0; i < updateStages.ItemsElementName.Length + 1; i++)
                {
                    Image img = new Image();
                    img.Width = 16;
                    img.Height = 16;
                    img.Margin = new Thickness(0, 7, 0, 0);

                    pnlTicks.Children.Add(img);
                }

                // Adds up a rough duration for the start message from fixed times per stage kind;
                // format stages add nothing. For example, upload A (3 min) + restart (30 s) + wait
                // delay 60 (1 min) gives 4.5 min, shown as 4 because TotalMinutes is truncated to
                // int.
                TimeSpan total = TimeSpan.Zero;

                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    ItemsChoiceType type = updateStages.ItemsElementName[i];

                    switch (type)
                    {
                        case ItemsChoiceType.transfer:
                            total = total.Add(TimeSpan.FromSeconds(30));
                            break;

                        case ItemsChoiceType.ClearMemory:
                            total = total.Add(TimeSpan.FromMinutes(2));
                            break;

                        case ItemsChoiceType.restart:
                            total = total.Add(TimeSpan.FromSeconds(30));
                            break;

                        case ItemsChoiceType.runcheck:
                            total = total.Add(TimeSpan.FromMinutes(1));
                            break;

                        case ItemsChoiceType.upload:
                            // Upload time depends on the target letter, and unknown letters are
                            // counted like A.
                            string target = ((updateStagesUpload)updateStages.Items[i]).target;

                            if (target == "A")
                            {
                                total = total.Add(TimeSpan.FromMinutes(3));
                            }
                            else if (target == "B")
                            {
                                total = total.Add(TimeSpan.FromMinutes(1.5));
                            }
                            else if (target == "S")
                            {
                                total = total.Add(TimeSpan.FromMinutes(1));
                            }
                            else if (target == "M")
                            {
                                total = total.Add(TimeSpan.FromMinutes(1));
                            }
                            else if (target == "C")
                            {
                                total = total.Add(TimeSpan.FromMinutes(5));
                            }
                            else
                             {
                                // fallback

                                total = total.Add(TimeSpan.FromMinutes(3));
                            }
                            break;

                        case ItemsChoiceType.wait:
                            // Wait stages carry their delay in seconds.
                            int delay = ((updateStagesWait)updateStages.Items[i]).delay;
                            total = total.Add(TimeSpan.FromSeconds(delay));
                            break;
                    }
                }

                lblStart.Text = string.Format(SolvoZo.Goldfish.Languages.Language.PressStartToUpdate, version, (int)total.TotalMinutes);

                okToUpdate = true;
            }
            catch (Exception ex)
            {
                // On any exception okToUpdate is false and UpdateInProgress is cleared.
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);

                // The exception is also written to the console, besides the logger.
                Console.WriteLine(ex);
                Console.WriteLine("Firmware update failed.");

                okToUpdate = false;
                UpdateInProgress = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Auto start and the special model numbers skip the agreement step and start straight
            // away. This path returns before the measurement is stopped and the auto start is
            // reset below.
            if (autoStart || instrument.ModelNumber == "BOOT" || instrument.ModelNumber == "UPGRADER" || instrument.ModelNumber == "------")
            {
                btnUpload_Click(sender, e);

                return;
            }

            // Otherwise the user must accept first: the start text stays hidden and the upload
            // button disabled until btnAccept_Click enables them.
            expStart.IsExpanded = true;
            lblStart.Visibility = Visibility.Hidden;

            btnUpload.IsEnabled = false;

            // skipUserAgreement runs the accept step at once, so the button is enabled with no
            // click.
            if (skipUserAgreement)
            {
                btnAccept_Click(sender, e);
            }

            // disable auto start before upload

            instrument.StopMeasurement();
            // Stops any running measurement and sends the ResetAutoStart custom command before the
            // upload.
            instrument.CustomCommand("ResetAutoStart");
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // After the worker completes, the same button reads Close and shuts the window instead
            // of starting again.
            if (finished)
            {
                Close();

                return;
            }

            try
            {
                // don't attempt update if battery level is below wanted level
                if (instrument.ModelNumber != "BOOT" && instrument.ModelNumber != "UPGRADER" && instrument.ModelNumber != "------" && instrument.GetPeripheralStatus().Power.BatteryLevel < 50)
                {
                    System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.FirmwareUpdateBatteryLow, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);

                    Close();

                    return;
                }
            }
            catch (CommunicationException ex)
            {
                // If the battery level cannot be read, the window closes without updating and only
                // a log entry remains.
                Logger.Information(ex, LOGGER_CATEGORY_WARNING, "Failed to get PeripheralStatus");
                
                Close();
                return;
            }

            btnUpload.Content = SolvoZo.Goldfish.Languages.Language.PleaseWait;
            btnUpload.IsEnabled = false;

            // press start

            bw = new BackgroundWorker();
            // Progress is reported on the UI thread through bw_ProgressChanged; cancellation is
            // checked by Upload between lines.
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            // Starting the worker leaves the start step, so Window_Closing now rejects closes
            // until finished is set.
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Uploads one firmware file to one target with up to five attempts and returns whether the
        /// last attempt succeeded. It runs on the worker thread and reports through bw. A failed
        /// attempt may replace instrument and connection with the reconnected instrument's.
        /// </summary>
        private bool DoUpload(UpdateState state, string target, string firmwareFile, string settingsFile)
        {
            // Live data and normal communication are stopped so that only the upload protocol uses
            // the connection; StartCommunication restores it after the loop.
            instrument.StopLiveData();
            instrument.StopFastLiveData();

            instrument.StopCommunication();

            // firmwareFile and settingsFile come from the stage data; the firmware file is read
            // from the extraction folder.
            string fileName = firmwarePath + firmwareFile;

            bool success = false;
            int tries = 0;

            while (!success && tries < 5)
            {
                // Each attempt first shows "Connecting" as unknown progress, then waits 2 s before
                // reading the file.
                state.Progress = -1;
                state.ProgressText = Squid.Languages.Language.Connecting;
                bw.ReportProgress(0, state);

                System.Threading.Thread.Sleep(2000);

                try
                {
                    // The file is scanned to count ':' records and to read an optional SUMCHECK
                    // line. Lines before the first SUMCHECK or ':' line are skipped.
                    uint sumCheck = 0;
                    int lines = 0;

                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        string line = sr.ReadLine();

                        while (!line.StartsWith("SUMCHECK") && !line.StartsWith(":"))
                        {
                            line = sr.ReadLine();
                        }

                        // A hex SUMCHECK value is sent in decimal; for example "SUMCHECK=1A2B"
                        // gives 6699. If it cannot be parsed, the value stays 0.
                        if (line.StartsWith("SUMCHECK"))
                        {
                            try
                            {
                                sumCheck = UInt32.Parse(line.Substring(line.IndexOf("=") + 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                            }
                            catch (ArgumentException)
                            {
                            }
                            catch (FormatException)
                            {
                            }
                        }
                        else
                        {
                            // When the first relevant line is already a record, it is counted here
                            // because the loop below starts after it.
                            lines++;
                        }

                        while (!sr.EndOfStream)
                        {
                            string file = sr.ReadLine();

                            if (file.Length > 0 && file[0] == ':')
                            {
                                lines++;
                            }
                        }
                    }

                    string tgt;

                    // Maps the target letter from the stage to the name in the upload command;
                    // unknown letters fall back to APPLICATION.
                    if (target == "A")
                    {
                        tgt = "APPLICATION";
                    }
                    else if (target == "S")
                    {
                        tgt = "SHARK";
                    }
                    else if (target == "B")
                    {
                        tgt = "BACKUP";
                    }
                    else if (target == "M")
                    {
                        tgt = "MANAGER";
                    }
                    else if (target == "C")
                    {
                        tgt = "ALL";
                    }
                    else
                    {
                        // fallback

                        tgt = "APPLICATION";
                    }

                    // The upload header gives target, a 0, the record count and the checksum; for
                    // 1200 records and checksum 6699 on target A it reads "###UPLOAD APPLICATION 0
                    // 1200 6699".
                    connection.Send("###UPLOAD " + tgt + " 0 " + lines + " " + sumCheck + "\r\n");

                    // Replies that do not contain "UPLOAD <target>" are discarded; no echo within
                    // 40 s throws TimeoutException and leads to the recovery below.
                    WaitForResponse("UPLOAD " + tgt, 40000);

                    state.Progress = -1;
                    state.ProgressText = SolvoZo.Goldfish.Languages.Language.Uploading;
                    bw.ReportProgress(0, state);

                    System.Threading.Thread.Sleep(2000);

                    // Upload returns early without error when the worker is cancelled, so this
                    // wait for the final result still runs.
                    Upload(fileName, lines, state);

                    string response = WaitForResponse("UPLOAD FIRMWARE", 60000);

                    // Any final reply without "FAILED" counts as success.
                    if (!response.Contains("FAILED"))
                    {
                        success = true;
                    }
                    else
                    {
                        success = false;
                    }
                }
                catch (Exception exc)
                {
                    // Any failure (timeout, NEG reply, file or comms error) leads here: the
                    // attempt is marked failed and the instrument is brought back before the next
                    // try.
                    success = false;

                    // catches comms failures

                    Logger.Exception(exc, LOGGER_CATEGORY_ERROR);

                    if (instrument.IsConnected)
                    {
                        try
                        {
                            // If the instrument still reports a connection, command 5 is sent
                            // through its settings file, and any error from it is ignored.
                            SettingsStream.Command(settingsFile, 5);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    try
                    {
                        // Waits for the same instrument, matched by serial number, to reappear in
                        // the core's list. On timeout the catch below leaves instrument and
                        // connection as they were and the loop tries again.
                        instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME, INSTRUMENT_WAIT_COUNT);

                        // restart communication, sometimes doesn't work immediately

                        System.Threading.Thread.Sleep(5000);

                        // Stops normal communication again on the new instance before its
                        // connection is taken for the next attempt.
                        instrument.StopCommunication();

                        connection = instrument.Connection;
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                if (success)
                {
                    // fake a verification

                    state.Progress = -1;
                    state.ProgressText = SolvoZo.Goldfish.Languages.Language.Verifying;
                    bw.ReportProgress(0, state);

                    // Counts progress up to 100 in ten one-second steps after a successful upload.
                    for (int i = 1; i <= 10; i++)
                    {
                        state.Progress = i * 10;
                        bw.ReportProgress(0, state);

                        System.Threading.Thread.Sleep(1000);
                    }
                }

                // Counts each attempt, successful or not, so a success on the first attempt leaves
                // tries at 1.
                tries++;
            }

            // Restarts communication on whichever instrument instance is current, which may be the
            // reconnected one.
            instrument.StartCommunication();

            if (target == "A")
            {
                countApp = tries;
            }
            else if (target == "S")
            {
                countSharc = tries;
            }
            else if (target == "B")
            {
                countBackup = tries;
            }
            else if (target == "M")
            {
                countManager = tries;
            }

            return success;
        }

        /// <summary>
        /// Polls the core's connected instruments once a second for up to timeout milliseconds per
        /// round. After each round without a match it shows a manual reboot message, and after
        /// count rounds it throws TimeoutException.
        /// </summary>
        private SLM WaitForInstrument(int timeout, int count)
        {
            // wait for instrument to respawn

            int tries = 0;
            int elapsed = 0;

            // The serial number is taken from the instrument held before the wait, which may be an
            // instance that has already disconnected.
            string serialNumber = instrument.SerialNumber;

            while (tries < count)
            {
                while (elapsed < timeout)
                {
                    System.Threading.Thread.Sleep(1000);
                    elapsed += 1000;

                    foreach (SLM i in core.ConnectedInstrumentsList)
                    {
                        // An all-zero serial number on either side matches any listed instrument,
                        // so the first such entry is returned; otherwise the serial numbers must
                        // be equal.
                        if (serialNumber == "00000000" || serialNumber == "000000" || i.SerialNumber == "00000000" || i.SerialNumber == "000000" || i.SerialNumber == serialNumber)
                        {
                            return i;
                        }
                    }
                }

                tries++;
                elapsed = 0;

                // The message box is shown through the Dispatcher because this runs on the worker
                // thread; Invoke blocks until the user dismisses it, which pauses the wait.
                Dispatcher.Invoke(() => System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.FirmwareUpdateManualRebootRequired, "Firmware Update", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation));
            }

            throw new TimeoutException("waiting for instrument");
        }

        /// <summary>
        /// Formats the instrument's storage through its settings file and returns whether the
        /// format command was sent. It returns false, without formatting, when the card is
        /// disconnected or failed, when factory settings are failed, or on any exception.
        /// </summary>
        private bool Format(string settingsFile)
        {
            try
            {
                // Only RESOURCE_STATE_DISCONNECTED and RESOURCE_STATE_FAILED stop the format; any
                // other card status lets it continue.
                uint value1 = SettingsStream.CommandResponse(settingsFile, CMD_STATUS_CFCARD);

                if (value1 == RESOURCE_STATE_DISCONNECTED || value1 == RESOURCE_STATE_FAILED)
                {
                    Logger.Information(LOGGER_CATEGORY_INFO, "Format", "Card not connected.");

                    return false;
                }

                System.Threading.Thread.Sleep(1000);

                uint value2 = SettingsStream.CommandResponse(settingsFile, CMD_STATUS_FACTORY_SETTINGS);

                if (value2 == RESOURCE_STATE_FAILED)
                {
                    Logger.Information(LOGGER_CATEGORY_INFO, "Format", "Factory settings are corrupt or not set.");

                    return false;
                }

                System.Threading.Thread.Sleep(1000);

                // After the format command the method waits 5 s before reporting success; it does
                // not check the result of the format.
                SettingsStream.Command(settingsFile, CMD_FILE_SYSTEM_FORMAT);

                System.Threading.Thread.Sleep(5 * 1000);

                return true;
            }
            catch (Exception exc)
            {
                Logger.Exception(exc, LOGGER_CATEGORY_ERROR);

                Console.WriteLine("Format");
            }

            return false;
        }

        /// <summary>
        /// Reads replies until one contains the expected text and returns it; other replies are
        /// dropped. Only time spent with no data counts toward the timeout, in 10 ms steps, so
        /// 40000 allows about 4000 empty polls.
        /// </summary>
        private string WaitForResponse(string expected, int timeout)
        {
            int count = 0;

            string response;

            while (true)
            {
                while (!connection.HasData)
                {
                    System.Threading.Thread.Sleep(10);
                    count += 10;

                    if (count >= timeout)
                    {
                        throw new TimeoutException("comms timeout, waiting for: " + expected);
                    }
                }

                response = connection.GetData();

                if (response.Contains(expected))
                {
                    return response;
                }
            }
        }
        
        /// <summary>
        /// Sends every ':' record of the file in order and lets UploadBlock handle replies.
        /// totalLines should be the record count that DoUpload announced, since progress and time
        /// left are computed against it.
        /// </summary>
        private void Upload(string fileName, int totalLines, UpdateState state)
        {
            // Leftover replies are drained and printed first, so the POS/NEG checks in UploadBlock
            // are not confused by earlier text.
            while (connection.HasData)
            {
                Console.WriteLine(connection.GetData().Trim());
            }

            System.Threading.Thread.Sleep(100);

            startTime = DateTime.Now;

            using (StreamReader sr = new StreamReader(fileName))
            {
                int currentLine = 0;

                while (!sr.EndOfStream)
                {
                    // Cancellation ends the upload early without an exception.
                    if (bw.CancellationPending)
                    {
                        return;
                    }
                    
                    string file = sr.ReadLine();

                    // Only lines starting with ':' are sent, trimmed and terminated with CR LF;
                    // other lines are skipped and do not count.
                    if (file.Length > 0 && file[0] == ':')
                    {
                        UploadBlock(file.Trim(), currentLine, totalLines, state);

                        currentLine++;
                    }
                }

                sr.Close();
            }
        }

        /// <summary>
        /// Sends one record and checks, without waiting for one, whatever reply has arrived about 1
        /// ms later, so the reply may belong to an earlier record.
        /// </summary>
        private void UploadBlock(string line, int currentLine, int totalLines, UpdateState state)
        {
            connection.Send(line + "\r\n");

            System.Threading.Thread.Sleep(1);

            if (connection.HasData)
            {
                string response = connection.GetData();

                // A NEG reply aborts the whole upload; the exception reaches the catch in
                // DoUpload, which counts it as a failed attempt and retries.
                if (response.StartsWith("NEG"))
                {

                    throw new Exception("upload failed with neg");
                }

                if (response.StartsWith("POS"))
                {
                    try
                    {
                        // A POS reply carries a six-character line count starting after the fourth
                        // character. A reply too short for that throws
                        // ArgumentOutOfRangeException, which the ArgumentException catch ignores.
                        int lineCount = Int32.Parse(response.Substring(4, 6));

                        // Time left is the average time per acknowledged line multiplied by the
                        // lines still to send. For example, 50 s elapsed at lineCount 99 of 1000
                        // gives 50 / 100 × 901 = 450.5, which Math.Round turns into 450 s.
                        double timeLeft = (DateTime.Now.Subtract(startTime).TotalSeconds / (double)(lineCount + 1)) * (double)(totalLines - lineCount);

                        // Progress uses the line count from the instrument's reply; 99 of 1000
                        // gives 9.9, truncated to 9 percent.
                        state.Progress = (int)((float)lineCount / (float)totalLines * 100f);
                        state.TimeLeft = TimeSpan.FromSeconds(Math.Round(timeLeft, 0));
                        bw.ReportProgress(0, state);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                else
                {
                    Console.WriteLine("Not POS or NEG");
                }
            }
        }

        /// <summary>
        /// Handler for error output of a child process: each non-empty line is logged as a warning.
        /// </summary>
        private void p_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                Logger.Warning(LOGGER_CATEGORY_ERROR, "Convert settings error", e.Data);
            }
        }

        /// <summary>
        /// Handler for standard output of a child process: each non-empty line goes to the console.
        /// </summary>
        private void p_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                Console.WriteLine(e.Data);
            }
        }

        /// <summary>
        /// Runs on the UI thread when the worker ends. It turns the button into Close, reports a
        /// failure if one was flagged, deletes the extraction folder and closes on its own when
        /// autoStart is set.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // need to get into foreground so messagebox on top

            this.Activate();

            // Setting finished here lets btnUpload_Click and Window_Closing close the window from
            // now on.
            btnUpload.Content = SolvoZo.Squid.Languages.Language.Close;
            btnUpload.IsEnabled = true;

            finished = true;

            // failed is checked here to log the package and the last reported stage. currentState
            // must then be set, or building that message throws.
            if (failed)
            {
                Logger.Warning(LOGGER_CATEGORY_INFO, "Firmware update failed", 
                    "Firmware package: " + firmwarePack + 
                    "\nStage " + currentState.stage + " : " + currentState.ProgressText
                    );

                System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.UpdateFailedMessage, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

                // In standalone mode a failure ends the process with exit code 1, before the
                // cleanup below.
                if (standaloneMode)
                {
                    Environment.Exit(1);
                }
            }

            // Rebuilds the same folder path as the constructor; deletion errors are ignored
            // because Window_Closing tries again.
            string firmwarePath = Path.GetDirectoryName(firmwarePack) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(firmwarePack) + Path.DirectorySeparatorChar;

            try
            {
                Directory.Delete(firmwarePath, true);
            }
            catch
            {
            }

            // finished was set above, so auto start mode always closes the window once the worker
            // completes.
            if (finished && autoStart)
            {
                Close();
            }
        }

        /// <summary>
        /// Moves the display to the reported stage: it collapses the previous expander, expands and
        /// refreshes the current one, and ticks the previous step.
        /// </summary>
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateState state = e.UserState as UpdateState;

            if (state != null)
            {
                // state.stage indexes pnlStages.Children directly, with the start expander at 0
                // and stages from 1.
                Expander prev = (Expander)pnlStages.Children[state.stage - 1];
                Expander current = (Expander)pnlStages.Children[state.stage];

                prev.IsExpanded = false;
                current.IsExpanded = true;

                // The last child (the finish expander) keeps its own content and is not given the
                // state.
                if (state.stage < pnlStages.Children.Count - 1)
                {
                    // without this first the updates are not displayed properly

                    current.Content = null;
                    current.Content = state;
                }
                
                // Marks the step before the current one as done; the image is created only the
                // first time, since the same stage is reported many times.
                Image img = (Image)pnlTicks.Children[state.stage - 1];

                if (img.Source == null)
                {
                    img.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick")));
                }

                current.BringIntoView();
            }
        }

        /// <summary>
        /// Closes the window; Window_Closing still decides whether the close goes ahead.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing is allowed only before the start, while the start expander is open, or after the
        /// worker has finished. Only then is the flag cleared and the extraction folder deleted.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // ignore close event until safe to do so

            if (expStart.IsExpanded || finished)
            {
                UpdateInProgress = false;

                try
                {
                    // make sure we don't leave temp files around...

                    if (firmwarePath != null && Directory.Exists(firmwarePath))
                    {
                        Directory.Delete(firmwarePath, true);
                    }
                }
                catch
                {
                }
            }
            else
            {
                // During the update every close request is refused, so the user cannot stop the
                // window halfway.
                e.Cancel = true;
            }
        }
        
        /// <summary>
        /// Accepting the agreement enables start, shows the start text with version and time, and
        /// hides the accept button and the release notes link.
        /// </summary>
        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            // Also called from Window_Loaded when skipUserAgreement is set.
            btnUpload.IsEnabled = true;

            lblStart.Visibility = Visibility.Visible;
            btnAccept.Visibility = Visibility.Hidden;
            lblRelNotes.Visibility = Visibility.Hidden;

            btnUpload.Focus();
        }

        private void lblRelNotes_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string url = updateInfo.ReleaseNotes;

            // A release notes entry that does not start with "http" is taken as a path inside the
            // extracted package.
            if (!url.StartsWith("http"))
            {
                // look in physical folder

                url = firmwarePath + url;
            }
            
            // The model number, with colons removed, is appended as a fragment so the notes page
            // can jump to that model's section.
            WebPopup.ShowDialog(SolvoZo.Goldfish.Languages.Language.ReleaseNotes, url + "#" + instrument.ModelNumber.Replace(":", ""));
        }

        /// <summary>
        /// Both checks read the volume label of the given drive, so the drive must exist and have a
        /// readable label.
        /// </summary>
        public static bool IsCirrus(string drive)
        {
            DriveInfo di = new DriveInfo(drive);

            return di.VolumeLabel.StartsWith("CIRRUS");
        }

        public static bool IsPulsar(string drive)
        {
            DriveInfo di = new DriveInfo(drive);

            return di.VolumeLabel.StartsWith("PULSAR");
        }

        /// <summary>
        /// Chooses the settings stream class from the drive's volume label: a CIRRUS label gives
        /// SettingsStream and a PULSAR label gives NovaSettingsStream. The file name is appended
        /// directly to the drive string.
        /// </summary>
        internal static SettingsStream GetSettingsStream(string drive, string file, FileAccess fileAccess)
        {
            if (IsCirrus(drive))
            {
                return new SettingsStream(drive + file, fileAccess);
            }

            if (IsPulsar(drive))
            {
                return new NovaSettingsStream(drive + file, fileAccess);
            }

            // Any other volume label throws; the constructor catches only IOException around this
            // call, so this ends in its general catch.
            throw new InvalidOperationException("Unknown Instrument");
        }
    }
}
