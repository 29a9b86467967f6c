/*
 * Runs a firmware update on a connected instrument from a zipped update package, inside a WPF
 * window that shows one expander per stage. The constructor picks the package: the newest one for
 * instruments in boot mode, or the one chosen in a selection dialog. It then unpacks the package
 * beside itself, reads update.xml and builds the stage list and a time estimate. Pressing start
 * (or loading with auto start) runs bw_DoWork on a BackgroundWorker, which carries out each stage
 * in order and reports an UpdateState that bw_ProgressChanged uses to move the expanders and ticks
 * along. The static UpdateInProgress flag lets only one window run at a time, and Window_Closing
 * clears it. The fields instrument, connection and failed are shared between the worker and the UI
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.ComponentModel;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Communication;
using System.Reflection;
using System.Diagnostics;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using Telerik.Windows.Zip;
using SolvoZo.SMS.Update;
using System.Xml.Serialization;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Localisation;

namespace SolvoZo.Goldfish.Client.Firmware
{
    /// <summary>
    /// Interaction logic for UpdateFirmwareIbis.xaml
    /// </summary>
    public partial class UpdateFirmwareIbis : Window
    {
        const string LOGGER_CATEGORY_ERROR = "Error.UpdateFirmware";
        const string LOGGER_CATEGORY_INFO = "Information.UpdateFirmware";
        const string LOGGER_CATEGORY_WARNING = "Warning.UpdateFirmware";

        /// <summary>
        /// Timeout in milliseconds (60 s) for waiting on a rebooted instrument or for a command
        /// response. WaitForInstrument polls every 5 s, so this allows 12 polls.
        /// </summary>
        public const int INSTRUMENT_WAIT_TIME = 60 * 1000;

        /// <summary>
        /// Set when a window takes ownership of an update. A second constructor call sees it and
        /// returns with okToUpdate false without initialising its window. Every other failure path
        /// in the constructor resets it, and only Window_Closing resets it after a successful
        /// construction.
        /// </summary>
        public static bool UpdateInProgress = false;

        /// <summary>
        /// Progress snapshot passed through BackgroundWorker.ReportProgress. The worker keeps
        /// reusing one instance and mutates it, so the UI reads whatever values it holds when the
        /// event is handled.
        /// </summary>
        private class UpdateState
        {
            /// <summary>
            /// Index of the running stage: 1..N for the package stages and N+1 for the finish step.
            /// It is also the index of the expander to open in pnlStages.
            /// </summary>
            public int stage;

            private int progress;

            public int Progress { get { return progress; } set { progress = value; } }

            /// <summary>
            /// A negative Progress (the worker uses -1) marks a step whose percentage is not known,
            /// such as connecting or rebooting.
            /// </summary>
            public bool ProgressUnknown { get { return progress < 0; } }

            private string progressText;

            public string ProgressText { get { return progressText; } set { progressText = value; } }

            private TimeSpan timeLeft;

            public TimeSpan TimeLeft { get { return timeLeft; } set { timeLeft = value; } }
        }

        GoldfishCore core;
        SolvoZo.Betta.Instrument.SLM instrument;
        bool autoStart;
        bool standaloneMode;
        bool skipUserAgreement;

        Version version;
        /// <summary>
        /// Firmware version read before anything changes. It is passed as the last argument to
        /// programs started by Run stages.
        /// </summary>
        Version currentVersion;
        Version bleVersion;

        Connection connection;
        BackgroundWorker bw;
        DateTime startTime;
        bool finished;
        bool failed;

        /// <summary>
        /// Single 512-byte transfer buffer shared by PrepareBlock and Upload. It always holds the
        /// block that was prepared most recently.
        /// </summary>
        byte[] block = new byte[BLOCK_SIZE];

        string firmwarePack;
        updateInfo updateInfo;
        updateStages updateStages;
        /// <summary>
        /// Folder named after the package file, next to it, into which the package is unpacked. It
        /// ends with a separator, so file names from update.xml are appended directly.
        /// </summary>
        string firmwarePath;

        UpdateState currentState;

        const int BLOCK_SIZE = 512;

        public UpdateFirmwareIbis(GoldfishCore core, SolvoZo.Betta.Instrument.SLM instrument, string overridePath, string instrumentFamily, bool standaloneMode, bool autoStart, bool skipUserAgreement, out bool okToUpdate)
        {
            try
            {
                // Another window owns the update, so leave without touching the shared flag.
                if (UpdateFirmwareIbis.UpdateInProgress)
                {
                    okToUpdate = false;
                    return;
                }

                this.InitializeComponent();

                UpdateFirmwareIbis.UpdateInProgress = true;

                this.core = core;
                this.instrument = instrument;
                this.autoStart = autoStart;
                this.standaloneMode = standaloneMode;
                this.skipUserAgreement = skipUserAgreement;

                currentVersion = instrument.FirmwareVersion;

                string[] files;

                // FORCE OVERRIDE
                if (overridePath != null)
                {
                    // An override folder replaces the default package location. Both calls filter
                    // by the instrument family and the current firmware version.
                    files = FirmwareUpdater.GetAvailableUpdates(overridePath, instrumentFamily, currentVersion);
                }
                else
                {
                    files = FirmwareUpdater.GetAvailableUpdates(instrumentFamily, currentVersion);
                }

                firmwarePack = null;

                // These model numbers mark an instrument without usable application firmware.
                // Instead of asking the user, it lists the family's packs against a zero version
                // and keeps the highest. For example, packs 1.2 and 1.10 give 1.10, because
                // Version compares numerically.
                if (instrument.ModelNumber == "BOOT" || instrument.ModelNumber == "UPGRADER" || instrument.ModelNumber == "------")
                {
                    files = FirmwareUpdater.GetAvailableUpdates(instrumentFamily, new Version());

                    foreach (string s in files)
                    {
                        Version v = FirmwareUpdater.GetVersion(s);

                        // version is still null on the first pack, so the first pack always wins
                        // until a higher one appears. The value is overwritten later from
                        // update.xml.
                        if (version == null || v > version)
                        {
                            version = v;
                            firmwarePack = s;
                        }
                    }
                }
                else
                {
                    string boardRevision = instrument.GetSettings("BoardRevision");

                    try
                    {
                        // If the setting is null or rejected with an ArgumentException, bleVersion
                        // stays null and the dialog receives null.
                        bleVersion = Version.Parse(instrument.GetSettings("BleFirmware"));
                    }
                    catch (ArgumentException) { }

                    SelectFirmwareIbis form = new SelectFirmwareIbis(autoStart, files, instrument.ModelNumber, boardRevision, instrument.FirmwareVersion, bleVersion);

                    if (form.ShowDialog() == true)
                    {
                        firmwarePack = form.SelectedPack;
                    }
                    else
                    {
                        okToUpdate = false;
                        UpdateFirmwareIbis.UpdateInProgress = false;
                        return;
                    }
                }

                // Reached when a boot-mode instrument has no pack available, or the dialog
                // returned without a selection.
                if (firmwarePack == null)
                {
                    okToUpdate = false;
                    UpdateFirmwareIbis.UpdateInProgress = false;
                    return;
                }

                // For example, C:\fw\pack.zip becomes C:\fw\pack\. The same path is rebuilt in
                // bw_RunWorkerCompleted for cleanup.
                firmwarePath = Path.GetDirectoryName(firmwarePack) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(firmwarePack) + Path.DirectorySeparatorChar;

                // Delete any earlier extraction first, so leftover files from another package
                // cannot be picked up by Run or Upload stages.
                if (Directory.Exists(firmwarePath))
                {
                    Directory.Delete(firmwarePath, true);
                }

                Directory.CreateDirectory(firmwarePath);

                // Unzip update files to subdir
                ZipArchive za = new ZipArchive(File.OpenRead(firmwarePack));

                foreach (ZipArchiveEntry entry in za.Entries)
                {
                    // GetEntryPath throws for an entry that resolves outside firmwarePath. The
                    // outer catch then aborts construction with okToUpdate false.
                    string entryPath = GetEntryPath(firmwarePath, entry.FullName);
                    // Runs before the directory-entry check, so a folder entry such as "tools/"
                    // still creates its folder even though no file is written for it.
                    Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;
                    using (FileStream writer = File.Create(entryPath))
                    {
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.CopyTo(writer);
                        }
                    }
                }

                // The archive is only disposed on the normal path. An exception in the loop leaves
                // it to the outer catch, which does not dispose it.
                za.Dispose();

                XmlSerializer serializer = new XmlSerializer(typeof(update));
                // update.xml must sit at the root of the package. Without it the read throws and
                // the constructor fails.
                StreamReader reader = new StreamReader(firmwarePath + "update.xml");
                update update = (update)serializer.Deserialize(reader);
                reader.Close();
                reader.Dispose();

                // The version shown to the user comes from update.xml, not from the pack's file
                // name.
                version = new Version(update.info.Version);

                updateInfo = update.info;
                updateStages = update.stages;

                finished = false;
                failed = false;

                Title = SolvoZo.Goldfish.Languages.Language.FirmwareUpdate;
                Icon = BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
                this.btnUpload.Content = SolvoZo.Goldfish.Languages.Language.StartUpdate;
                this.btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
                this.btnAccept.Content = SolvoZo.Goldfish.Languages.Language.IAccept;

                this.expStart.Header = "1 - " + SolvoZo.Squid.Languages.Language.StartAction;
                this.lblStartWarning.Text = SolvoZo.Goldfish.Languages.Language.FirmwareUpdateDownloadWarning;
                this.lblRelNotes.Text = SolvoZo.Goldfish.Languages.Language.ReleaseNotes + "…";

                this.lblWarning1.Text = SolvoZo.Goldfish.Languages.Language.FirmwareUpdateWarning1;
                this.lblWarning2.Text = SolvoZo.Goldfish.Languages.Language.FirmwareUpdateWarning2;

                // One expander per stage, numbered from 2 because step 1 is the start panel. Each
                // is inserted at i + 1, after the start expander at index 0 and before the finish
                // expander. bw_ProgressChanged relies on this layout when it indexes children by
                // stage.
                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    ItemsChoiceType type = updateStages.ItemsElementName[i];

                    Expander expander = new Expander();
                    expander.Template = (ControlTemplate)this.Resources["SimpleExpanderTemplate"];

                    switch (type)
                    {
                        case ItemsChoiceType.Command:

                            // Command and Run labels are resource keys from update.xml, looked up
                            // through StringManager. The other stage types use fixed texts.
                            expander.Header = (i + 2).ToString() + " - " + StringManager.GetString(((updateStagesCommand)updateStages.Items[i]).label);
                            expander.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];

                            break;

                        case ItemsChoiceType.ClearMemory:

                            expander.Header = (i + 2).ToString() + " - " + SolvoZo.Goldfish.Languages.Language.ClearMemory;
                            expander.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];

                            break;

                        case ItemsChoiceType.Reboot:

                            expander.Header = (i + 2).ToString() + " - " + SolvoZo.Squid.Languages.Language.Restart;
                            expander.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];

                            break;

                        case ItemsChoiceType.Run:

                            expander.Header = (i + 2).ToString() + " - " + StringManager.GetString(((updateStagesRun)updateStages.Items[i]).label);
                            expander.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];

                            break;

                        case ItemsChoiceType.Upload:

                            expander.Header = (i + 2).ToString() + " - " + SolvoZo.Goldfish.Languages.Language.UploadFirmware;
                            // Only upload stages use the template with a time-left display,
                            // because only Upload sets TimeLeft.
                            expander.ContentTemplate = (DataTemplate)this.Resources["ProgressTimeLeftStage"];

                            break;

                        case ItemsChoiceType.Wait:

                            expander.Header = (i + 2).ToString() + " - " + SolvoZo.Goldfish.Languages.Language.PleaseWait;
                            expander.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];

                            break;
                    }

                    pnlStages.Children.Insert(i + 1, expander);
                }

                // The finish step is numbered N + 2 for N package stages.
                expFinish.Header = (updateStages.ItemsElementName.Length + 2).ToString() + " - " + SolvoZo.Goldfish.Languages.Language.Finished;
                lblFinish.Text = SolvoZo.Goldfish.Languages.Language.InstrumentUpdateFinished;
                imgFinish.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("greentick_big")));

                // One tick image per stage plus one for the start step. bw_ProgressChanged fills
                // tick stage-1 when stage `stage` begins, so the start tick appears as stage 1
                // starts and the last one at completion.
                for (int i = 0; i < updateStages.ItemsElementName.Length + 1; i++)
                {
                    Image image = new Image();
                    image.Width = 16;
                    image.Height = 16;
                    image.Margin = new Thickness(0, 7, 0, 0);
                    pnlTicks.Children.Add(image);
                }

                // Rough duration estimate from fixed times per stage type. For example, Command,
                // Upload "A", Reboot and Wait 20 give 30+60+30+20 = 140 s, which is shown as 2
                // minutes because TotalMinutes is truncated.
                TimeSpan ts = TimeSpan.Zero;
                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    ItemsChoiceType type = updateStages.ItemsElementName[i];

                    switch (type)
                    {
                        case ItemsChoiceType.Command:

                            ts = ts.Add(TimeSpan.FromSeconds(30));
                            break;

                        case ItemsChoiceType.ClearMemory:

                            ts = ts.Add(TimeSpan.FromMinutes(1));
                            break;

                        case ItemsChoiceType.Reboot:

                            ts = ts.Add(TimeSpan.FromSeconds(30));
                            break;

                        case ItemsChoiceType.Run:

                            ts = ts.Add(TimeSpan.FromMinutes(1));
                            break;

                        case ItemsChoiceType.Upload:

                            string target = ((updateStagesUpload)updateStages.Items[i]).target;

                            if (target == "A")
                            {
                                ts = ts.Add(TimeSpan.FromMinutes(1));
                            }
                            else if (target == "B")
                            {
                                ts = ts.Add(TimeSpan.FromSeconds(30));
                            }
                            else
                            {
                                ts = ts.Add(TimeSpan.FromMinutes(1));
                            }

                            break;

                        case ItemsChoiceType.Wait:

                            // A Wait stage adds exactly its configured delay in seconds, the same
                            // amount bw_DoWork sleeps.
                            int delay = ((updateStagesWait)updateStages.Items[i]).delay;
                            ts = ts.Add(TimeSpan.FromSeconds(delay));
                            break;
                    }
                }

                lblStart.Text = string.Format(SolvoZo.Goldfish.Languages.Language.PressStartToUpdate, version, (int)ts.TotalMinutes);

                okToUpdate = true;
            }
            catch (Exception ex)
            {
                // Any failure during selection, unpacking or parsing ends up here. The shared flag
                // is released so another update can be tried.
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                Console.WriteLine(ex);
                Console.WriteLine("Firmware update failed.");

                UpdateFirmwareIbis.UpdateInProgress = false;
                okToUpdate = false;
            }
        }

        /// <summary>
        /// Resolves a zip entry name against the extraction folder and refuses any name whose full
        /// path does not start with that folder. For example, "../x.bin" resolves above the base
        /// and throws an IOException.
        /// </summary>
        private static string GetEntryPath(string basePath, string entryName)
        {
            string fullBase = Path.GetFullPath(basePath);
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, entryName));

            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Package entry outside of extraction folder: " + entryName);
            }

            return fullPath;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Boot-mode instruments and auto-start runs skip the agreement step and start at once.
            if (autoStart || instrument.ModelNumber == "BOOT" || instrument.ModelNumber == "UPGRADER" || instrument.ModelNumber == "------")
            {
                btnUpload_Click(sender, e);
            }
            else
            {
                // Shows the start panel with the upload button disabled until the user accepts.
                // lblStart is hidden until then.
                expStart.IsExpanded = true;
                lblStart.Visibility = Visibility.Hidden;
                btnUpload.IsEnabled = false;

                if (skipUserAgreement)
                    btnAccept_Click(sender, e);

                // Halts any running measurement before the update can begin. This happens only on
                // the manual path.
                instrument.StopMeasurement();
            }
        }

        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // After the worker completes, the same button reads Close and closes the window.
            if (finished)
            {
                this.Close();
            }
            else
            {
                btnUpload.Content = SolvoZo.Goldfish.Languages.Language.PleaseWait;
                btnUpload.IsEnabled = false;

                // A new worker is made for each run. bw_DoWork performs the stages and reports
                // through bw_ProgressChanged on the UI thread.
                bw = new BackgroundWorker();
                bw.WorkerReportsProgress = true;
                bw.WorkerSupportsCancellation = true;

                bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

                bw.DoWork += new DoWorkEventHandler(bw_DoWork);
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Puts the instrument into its bootloader if needed, then tries the transfer up to 5
        /// times. It returns true once the device answers "UPLOAD OK". The instrument and
        /// connection fields may be replaced here, because the device reappears as a new entry
        /// after switching mode.
        /// </summary>
        private bool DoUpload(UpdateState state, string target, string firmwareFile)
        {
            if (instrument.ModelNumber != "BOOT")
            {
                // The instrument restarts into its bootloader, so the old object is dropped and
                // the matching entry is found again through WaitForInstrument.
                connection.Send("BOOTLOADER\r");

                instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME);
                connection = instrument.Connection;
            }

            // Halts the instrument's own communication so that WaitForResponse alone reads the
            // connection during the raw upload exchange.
            instrument.StopCommunication();

            string updateLocation = firmwarePath + firmwareFile;

            bool result = false;
            for (int attempts = 0; !result && attempts < 5; attempts++)
            {
                state.Progress = -1;
                state.ProgressText = SolvoZo.Squid.Languages.Language.Connecting;
                bw.ReportProgress(0, state);

                Thread.Sleep(2000);

                try
                {
                    string location;

                    // Target "B" goes to the BLE location. "A" and any other value go to the
                    // application location.
                    if (target == "A")
                        location = "APP";
                    else if (target == "B")
                        location = "BLE";
                    else
                        location = "APP";

                    state.Progress = -1;
                    state.ProgressText = SolvoZo.Goldfish.Languages.Language.Uploading;
                    bw.ReportProgress(0, state);

                    Upload(updateLocation, location, state);

                    // Upload returns after sending the last block without waiting for its
                    // acknowledgement. The final result is this "UPLOAD OK" line.
                    if (WaitForResponse("UPLOAD", 5000) == "UPLOAD OK")
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    // A timeout or protocol error only counts as a failed attempt. The loop
                    // retries while attempts remain.
                    result = false;

                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }

                if (result)
                {
                    state.Progress = -1;
                    state.ProgressText = SolvoZo.Goldfish.Languages.Language.Verifying;
                    bw.ReportProgress(0, state);

                    Thread.Sleep(1000);
                }
            }

            // After a successful application upload the device restarts. The old object is not
            // restarted; the code waits 10 s and looks the instrument up again. In every other
            // case communication is restarted on the current object.
            if (target == "A" & result)
            {
                Thread.Sleep(1000 * 10);
                instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME);

            }
            else
            {
                instrument.StartCommunication();
            }

            return result;
        }

        /// <summary>
        /// Every 5 s, looks through the core's connected instruments for one that matches. A match
        /// is a BADGE or WAND bootloader, or the same serial number, or an all-zero serial. If the
        /// previous instrument was itself a BADGE or WAND bootloader, the first listed instrument
        /// matches. Throws TimeoutException once timeout milliseconds of polling have passed.
        /// </summary>
        private SolvoZo.Betta.Instrument.SLM WaitForInstrument(int timeout)
        {
            int count = 0;

            // Serial and model are taken from the instrument as it was before the reboot, since
            // the instrument field is replaced only when this method returns.
            string serial = instrument.SerialNumber;
            string model = instrument.ModelNumber;

            while (count < timeout)
            {
                Thread.Sleep(1000 * 5);
                count += (1000 * 5);

                foreach (SolvoZo.Betta.Instrument.SLM i in core.ConnectedInstrumentsList)
                {
                    if ((i.ModelNumber == "BOOT" && (i.SerialNumber == "BADGE" || i.SerialNumber == "WAND")) ||
                        (model == "BOOT" && (serial == "BADGE" || serial == "WAND")) || (i.SerialNumber == "00000000" || i.SerialNumber == "000000" || i.SerialNumber == serial))
                    {
                        return i;
                    }
                }
            }

            throw new TimeoutException("waiting for instrument");
        }

        /// <summary>
        /// Reads lines from the connection until one contains expected and returns it trimmed.
        /// Lines that don't match are discarded. Only the 10 ms waits with no data count toward
        /// timeout, so 5000 ms allows 500 empty polls, and time spent reading other lines is not
        /// counted.
        /// </summary>
        private string WaitForResponse(string expected, int timeout)
        {
            int count = 0;

            while (true)
            {
                if (!connection.HasData)
                {
                    Thread.Sleep(10);
                    count += 10;

                    if (count >= timeout)
                    {
                        throw new TimeoutException("comms timeout, waiting for: " + expected);
                    }

                    continue;
                }

                string data = connection.GetData();

                if (data.Contains(expected))
                {
                    return data.Trim();
                }
            }
        }

        /// <summary>
        /// Transfers a file in 512-byte blocks. It first sends "&lt;location&gt;UPLOAD
        /// &lt;length&gt; &lt;checksum of block 0&gt;" and requires "&lt;location&gt;UPLOAD READY".
        /// Each later block is preceded by its checksum, which must get "CHK OK". Each block except
        /// the last must get "BLOCK OK". A cancellation request returns quietly in the middle of
        /// the transfer.
        /// </summary>
        private void Upload(string fileName, string location, UpdateState state)
        {
            using (Stream stream = File.OpenRead(fileName))
            {
                string command = location + "UPLOAD ";

                // Loads block 0 into the buffer and leaves the stream positioned after it. The
                // loop's first pass therefore sends this block without preparing it again.
                uint checksum = PrepareBlock(0, stream);

                command += stream.Length.ToString() + " " + checksum.ToString() + "\r";
                connection.Send(command);

                if (WaitForResponse(location + "UPLOAD", 10000) != location + "UPLOAD READY")
                {
                    throw new Exception("Not ready for upload");
                }

                startTime = DateTime.Now;
                int i = 0;
                // The loop ends because PrepareBlock leaves stream.Position at the end of the
                // block it read. For example, a 1300-byte file is sent as blocks 0, 1 and 2, and
                // the last one holds 276 bytes.
                while (stream.Position < stream.Length)
                {
                    if (bw.CancellationPending)
                    {
                        return;
                    }

                    if (i > 0)
                    {
                        uint sum = PrepareBlock(i, stream);
                        connection.Send(sum.ToString() + "\r");

                        if (WaitForResponse("CHK", 5000) != "CHK OK")
                        {
                            throw new Exception("Checksum error");
                        }
                    }

                    // Always sends the full 512-byte buffer. A short last block is padded with
                    // zeros, while its checksum covers only the bytes read, and the real length
                    // was announced in the first command.
                    connection.Send(block);

                    if (stream.Position < stream.Length)
                    {
                        if (WaitForResponse("BLOCK", 5000) != "BLOCK OK")
                        {
                            throw new Exception("Block error");
                        }
                    }

                    i++;

                    // Update progress bar
                    try
                    {
                        // Estimates time left from the average rate so far. For example, 4 s
                        // elapsed after 2560 of 10240 bytes gives 4/2560*7680 = 12 s and 25 %.
                        double secondsLeft = DateTime.Now.Subtract(startTime).TotalSeconds / stream.Position * (stream.Length - stream.Position);

                        state.Progress = (int)(((float)stream.Position / (float)stream.Length) * 100);
                        state.TimeLeft = TimeSpan.FromSeconds(Math.Round(secondsLeft, 0));
                        bw.ReportProgress(0, state);
                    }
                    catch (ArgumentException) { }
                }
            }
        }

        /// <summary>
        /// Clears the shared buffer, seeks to blockId*512 and reads up to one block. It returns the
        /// checksum of the bytes actually read and leaves the stream after that block.
        /// </summary>
        private uint PrepareBlock(int blockId, Stream stream)
        {
            Array.Clear(block, 0, block.Length);

            stream.Position = BLOCK_SIZE * blockId;
            int length = stream.Read(block, 0, block.Length);

            return GetChecksum(block, length);
        }

        /// <summary>
        /// Fletcher-16 style checksum with both sums taken modulo 255. The second sum is in the
        /// high byte and the first in the low byte. For example, bytes {1, 2} give sum1 3 and sum2
        /// 4, so the result is 0x0403 = 1027.
        /// </summary>
        private ushort GetChecksum(byte[] data, int length)
        {
            int sum1 = 0x00;
            int sum2 = 0x00;

            for (int i = 0; i < length; i++)
            {
                sum1 = (sum1 + data[i]) % 0xFF;
                sum2 = (sum2 + sum1) % 0xFF;
            }

            return (ushort)(sum2 << 8 | sum1);
        }

        /// <summary>
        /// Runs on the worker thread and carries out the stages of update.xml in order. Any stage
        /// that fails sets failed and returns, leaving currentState at that stage so
        /// bw_RunWorkerCompleted can log it. After the last stage it reports stage N+1 so the
        /// finish panel opens.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            currentState = new UpdateState();

            // Clear and create firmware temporary directory
            string path = Path.GetTempPath() + "SolvoZo_FW_Update" + Path.DirectorySeparatorChar + instrument.SerialNumber + Path.DirectorySeparatorChar;

            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                Thread.Sleep(1000);
            }

            Directory.CreateDirectory(path);
            Thread.Sleep(1000);

            try
            {
                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    // Taken again for every stage, because Reboot, Run and Upload can replace the
                    // instrument object and with it its connection.
                    this.connection = instrument.Connection;

                    ItemsChoiceType type = updateStages.ItemsElementName[i];

                    // Stage numbers start at 1 because index 0 of the panel is the start expander.
                    currentState.stage = i + 1;
                    currentState.Progress = -1;
                    currentState.ProgressText = "";
                    bw.ReportProgress(0, currentState);

                    switch (type)
                    {
                        case ItemsChoiceType.Command:

                            string command = ((updateStagesCommand)updateStages.Items[i]).Value;
                            string message = ((updateStagesCommand)updateStages.Items[i]).message;
                            string response = ((updateStagesCommand)updateStages.Items[i]).response;

                            currentState.ProgressText = StringManager.GetString(message);
                            bw.ReportProgress(0, currentState);

                            try
                            {
                                // "BackupSettings" is handled locally: the hex setting and system
                                // blocks are saved to setting.bin and system.bin in the scratch
                                // folder. Any other value is sent raw as a command line.
                                if (command == "BackupSettings")
                                {
                                    // Backup current settings
                                    string setting = instrument.GetSettings("setting");
                                    string system = instrument.GetSettings("system");

                                    File.WriteAllBytes(path + "setting.bin", Converter.HexToBytes(setting));
                                    File.WriteAllBytes(path + "system.bin", Converter.HexToBytes(system));

                                    Thread.Sleep(5000);
                                }
                                else
                                {
                                    instrument.StopCommunication();

                                    connection.Send(command + '\r');

                                    // With a response text configured, waits up to 60 s for it,
                                    // and a timeout fails the stage. Otherwise it waits a fixed 5
                                    // s.
                                    if (response != null && response.Length > 0)
                                    {
                                        WaitForResponse(response, INSTRUMENT_WAIT_TIME);
                                    }
                                    else
                                    {
                                        Thread.Sleep(5000);
                                    }

                                    instrument.StartCommunication();
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);

                                failed = true;
                                return;
                            }

                            break;

                        case ItemsChoiceType.ClearMemory:

                            currentState.ProgressText = SolvoZo.Goldfish.Languages.Language.ClearingMemory;
                            bw.ReportProgress(0, currentState);

                            int attempts = 0;

                            bool result = false;

                            try
                            {
                                // Up to 5 tries, with 5 s after each false result. A
                                // TimeoutException stops the tries at once and fails the stage.
                                for (; !result && attempts < 5; attempts++)
                                {
                                    result = instrument.ClearMemory();

                                    if (!result)
                                    {
                                        Thread.Sleep(5000);
                                    }
                                }
                            }
                            catch (TimeoutException tex)
                            {
                                Logger.Exception(tex, LOGGER_CATEGORY_ERROR);

                                result = false;
                            }

                            if (!result)
                            {
                                failed = true;
                                return;
                            }

                            break;

                        case ItemsChoiceType.Reboot:

                            currentState.ProgressText = SolvoZo.Goldfish.Languages.Language.RestartingInstrument;
                            bw.ReportProgress(0, currentState);

                            instrument.StopCommunication();

                            bool rebooted = false;

                            // Up to 3 tries, each allowing 5 s for "REBOOT OK" and pausing 1 s
                            // after a failure.
                            for (int attempt = 0; !rebooted && attempt < 3; attempt++)
                            {
                                try
                                {
                                    connection.Send("REBOOT\r");
                                    WaitForResponse("REBOOT OK", 5000);

                                    rebooted = true;
                                }
                                catch (Exception)
                                {
                                    Thread.Sleep(1000);

                                    rebooted = false;
                                }
                            }

                            if (!rebooted)
                            {
                                failed = true;
                                return;
                            }

                            try
                            {
                                // Wait for instrument to reboot

                                Thread.Sleep(15000);
                                instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME);
                                Thread.Sleep(5000);
                            }
                            catch (Exception)
                            {
                                failed = true;
                                return;
                            }

                            break;

                        case ItemsChoiceType.Run:

                            // Run a program (such as fw tool)
                            string program = ((updateStagesRun)updateStages.Items[i]).Value;
                            string runMessage = ((updateStagesRun)updateStages.Items[i]).message;

                            string arguments = "";

                            if (((updateStagesRun)updateStages.Items[i]).arguments != null)
                            {
                                arguments = ((updateStagesRun)updateStages.Items[i]).arguments;
                            }

                            // Appends the scratch folder in quotes and the pre-update version. The
                            // folder already ends with a separator, and the extra backslash
                            // doubles it, so under the usual Windows argument parsing the closing
                            // quote is not escaped. For example, a folder ending in ...\SERIAL\ is
                            // passed as "...\SERIAL\\".
                            arguments = arguments + " \"" + path + "\\\" " + currentVersion;

                            currentState.ProgressText = StringManager.GetString(runMessage);
                            bw.ReportProgress(0, currentState);

                            // A program shipped inside the package takes precedence over one
                            // beside the running application.
                            if (File.Exists(firmwarePath + program))
                            {
                                program = firmwarePath + program;
                            }
                            else
                            {
                                program = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar + program;
                            }

                            try
                            {
                                // Backup current settings
                                string setting = instrument.GetSettings("setting");
                                string system = instrument.GetSettings("system");

                                // Saves the current settings as setting_new.bin and system_new.bin
                                // for the program to read.
                                File.WriteAllBytes(path + "setting_new.bin", Converter.HexToBytes(setting));
                                File.WriteAllBytes(path + "system_new.bin", Converter.HexToBytes(system));

                                Thread.Sleep(5000);

                                Console.WriteLine("Run: " + program + " " + arguments);

                                var p = Process.Start(new ProcessStartInfo(program, arguments)
                                {
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    RedirectStandardError = true,
                                    RedirectStandardOutput = true,
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                });

                                // Output is read asynchronously. Standard error is logged as a
                                // warning and standard output goes to the console.
                                p.ErrorDataReceived += p_ErrorDataReceived;
                                p.OutputDataReceived += p_OutputDataReceived;
                                p.BeginErrorReadLine();
                                p.BeginOutputReadLine();
                                
                                p.WaitForExit();

                                Thread.Sleep(5000);

                                // Exit code 0 means success: if the program left
                                // setting_update.bin in the scratch folder, its contents are
                                // written back as the "setting" block. Code 1 fails the update
                                // without writing anything. Code 2 waits for the instrument to
                                // reconnect. Any other code is treated as success without action.
                                if (p.ExitCode == 0)
                                {
                                    if (File.Exists(path + "setting_update.bin"))
                                    {
                                        Console.WriteLine("upload settings");

                                        string newSettings = Converter.BytesToHex(File.ReadAllBytes(path + "setting_update.bin"));
                                        instrument.SetSettings("setting", newSettings);

                                        Console.WriteLine("upload settings done");

                                        Thread.Sleep(5000);
                                    }
                                }
                                else if (p.ExitCode == 1)// failure, do not write changes to instrument
                                {
                                    failed = true;
                                    return;
                                }
                                else if (p.ExitCode == 2) // reconnect needed
                                {
                                    Console.WriteLine("needs reconnect");

                                    instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME);
                                    Thread.Sleep(5000);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                                Console.WriteLine("Run");
                                failed = true;
                                return;
                            }

                            break;

                        case ItemsChoiceType.Upload:

                            string target = ((updateStagesUpload)updateStages.Items[i]).target;
                            string name = ((updateStagesUpload)updateStages.Items[i]).Value;

                            // DoUpload handles bootloader entry, retries and the reconnect. Its
                            // false result fails the stage.
                            if (!DoUpload(currentState, target, name))
                            {
                                failed = true;
                                return;
                            }

                            break;

                        case ItemsChoiceType.Wait:

                            currentState.ProgressText = SolvoZo.Goldfish.Languages.Language.PleaseWait;
                            bw.ReportProgress(0, currentState);

                            int delay = ((updateStagesWait)updateStages.Items[i]).delay;
                            Thread.Sleep(delay * 1000);

                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, LOGGER_CATEGORY_INFO, "Exception during firmware update: " + ex.Message, "");
                failed = true;
                return;
            }

            // Reporting N+1 opens the finish expander and ticks the last stage.
            currentState.stage = updateStages.ItemsElementName.Length + 1;
            currentState.Progress = -1;
            currentState.ProgressText = "";
            bw.ReportProgress(0, currentState);
        }

        private void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                Logger.Warning(LOGGER_CATEGORY_ERROR, "run program error", e.Data);
        }

        private void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                Console.WriteLine(e.Data);
        }

        /// <summary>
        /// Runs on the UI thread after the worker ends, whether it succeeded or failed. finished is
        /// set in both cases so that the button closes the window and Window_Closing allows it.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Activate();

            btnUpload.Content = SolvoZo.Squid.Languages.Language.Close;
            btnUpload.IsEnabled = true;

            finished = true;

            if (failed)
            {
                Logger.Warning(LOGGER_CATEGORY_INFO, "Firmware update failed", "Firmware package: " + firmwarePack + "\nStage " + currentState.stage + " : " + currentState.ProgressText);
                System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.UpdateFailedMessage, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);

                // In standalone mode a failed update ends the whole process with exit code 1 once
                // the message box is dismissed.
                if (standaloneMode)
                    Environment.Exit(1);
            }

            // Same folder as firmwarePath. Deletion errors are ignored, and Window_Closing tries
            // again.
            string updateDir = Path.GetDirectoryName(firmwarePack) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(firmwarePack) + Path.DirectorySeparatorChar;

            try
            {
                Directory.Delete(updateDir, true);
            }
            catch (Exception) { }

            if (finished && autoStart)
                this.Close();
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Opens expander `stage` and collapses the one before it. For example, stage 1
            // collapses the start panel at index 0 and opens the first package stage. Stage N+1
            // collapses the last stage and opens the finish panel.
            UpdateState state = (e.UserState as UpdateState);

            if (state != null)
            {
                // Select next expander panel
                Expander e1 = (Expander)pnlStages.Children[state.stage - 1];
                Expander e2 = (Expander)pnlStages.Children[state.stage];

                e1.IsExpanded = false;
                e2.IsExpanded = true;

                // If update complete, last expander wont have associated ProgressBar control

                if (state.stage < pnlStages.Children.Count - 1)
                {
                    // Force update data context
                    e2.Content = null;
                    // Clearing Content and setting it again makes the template re-read the state
                    // object, which is the same instance mutated in place. The finish expander at
                    // the end of the panel is skipped.
                    e2.Content = state;
                }

                // Display green tick
                Image image = (Image)pnlTicks.Children[state.stage - 1];

                // A tick is loaded only once, although the same stage can be reported several
                // times.
                if (image.Source == null)
                {
                    image.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("greentick")));
                }

                e2.BringIntoView();
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is allowed only before the update starts (while the start panel is open) or
            // after the worker has finished. Closing in the middle of an update is cancelled.
            // Closing in either allowed state releases the shared flag and removes the extracted
            // package.
            if (expStart.IsExpanded || finished)
            {
                UpdateFirmwareIbis.UpdateInProgress = false;

                // Try to remove temporary firmware directory

                if (firmwarePath != null && Directory.Exists(firmwarePath))
                {
                    try
                    {
                        Directory.Delete(firmwarePath, true);
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            // Enables start only after the agreement, and hides the accept button and the release
            // notes link.
            btnUpload.IsEnabled = true;
            lblStart.Visibility = Visibility.Visible;
            btnAccept.Visibility = Visibility.Hidden;
            lblRelNotes.Visibility = Visibility.Hidden;
            btnUpload.Focus();
        }

        private void lblRelNotes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A value starting with "http" is used as it is. Any other value is treated as a file
            // inside the extracted package. The model number without colons is added as a
            // fragment.
            string location = updateInfo.ReleaseNotes;

            if (!location.StartsWith("http"))
            {
                location = firmwarePath + location;
            }

            WebPopup.ShowDialog(SolvoZo.Goldfish.Languages.Language.ReleaseNotes, location + "#" + instrument.ModelNumber.Replace(":", ""));
        }
    }
}
