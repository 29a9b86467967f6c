/*
 * Runs the main window's startup and its runtime event handling. Window_Loaded restores the saved
 * window state and small-screen mode, then starts two one-shot timers. loadPrevious_Elapsed
 * reopens the saved groups and measurements on the UI thread and sets loadComplete.
 * loadComplete_Elapsed polls that flag every second and then runs LoadComplete, which raises
 * startup tasks, starts the recurring task timer and handles command-line arguments. StartHost
 * opens a WCF service, calls it once as a client, then starts a background loop that asks the user
 * whether each connecting computer may have access. All of these share formState.State, core,
 * loadComplete and wcfhost.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Drawing.Imaging;
using System.Windows.Resources;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using SolvoZo.AutoUpdate.Languages;
using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.GUILibrary;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Client;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish.Client.Settings;
using SolvoZo.Goldfish.Client.TransferWizard;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;
using NAudio;
using NAudio.Wave;
using Telerik.Windows.Controls;
using Telerik.Windows.Zip;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Size = System.Windows.Size;
using StatusBar = System.Windows.Controls.Primitives.StatusBar;
using StatusBarItem = System.Windows.Controls.Primitives.StatusBarItem;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Main.xaml の相互作用ロジック
    /// </summary>
    public partial class Main : Window
    {
        /// <summary>
        /// Runs the action of an analysis module whose menu item holds an IAnalysisModuleMenu in
        /// its Tag; items with any other Tag are ignored. If the module throws, the error is logged
        /// under "MODULE." plus the module name, the item is removed from the Tools menu so it
        /// cannot be run again from there, and a warning names the module.
        /// </summary>
        void AnalysisModuleMenu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem m && m.Tag != null && m.Tag is IAnalysisModuleMenu)
            {
                try
                {
                    ((IAnalysisModuleMenu)m.Tag).DoMenuAction();
                } catch (Exception ex)
                {
                    string name = ((IAnalysisModuleMenu)m.Tag).Name;
                    Logger.Exception(ex, "MODULE." + name);
                    mnuTools.Items.Remove(m);
                    System.Windows.Forms.MessageBox.Show(String.Format("The {0} module caused an error and has been disabled.\nIf this problem persists contact the author.", name), SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Registers the default common tasks. The first argument is the name that blc_Click
        /// matches on. "TaskConfigureInstruments" and the Download type name have their own
        /// branches there. The Databases type name has no branch, so it falls through to the
        /// reflection lookup that builds the window from its type.
        /// </summary>
        private void PopulateDefaultCommonTasks()
        {
            SolvoZo.Betta.Extra.CommonTasks.AddDefaultTask(typeof(SolvoZo.Goldfish.Client.Settings.Databases).Name, "mainWindow", SolvoZo.Goldfish.Languages.Language.TaskManageDatabase, "", "database", 2);
            SolvoZo.Betta.Extra.CommonTasks.AddDefaultTask("TaskConfigureInstruments", "", SolvoZo.Goldfish.Languages.Language.ConfigureInstrument, "", "configure", 5);
            SolvoZo.Betta.Extra.CommonTasks.AddDefaultTask(typeof(Download).Name, "", SolvoZo.Goldfish.Languages.Language.DownloadMeasurements, "", "download", 6);
        }

        /// <summary>
        /// The order matters: window state and small-screen mode are settled before the two timers
        /// start. The 1000 ms completion timer fires first and finds loadComplete false, so it
        /// restarts itself. At 1500 ms the previous-state load runs. At about 2000 ms the
        /// completion check fires again and, if loading has finished, runs LoadComplete.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs e)
        {

            CreateWindows7Taskbar();

            tabMeasurements.SelectedIndex = 0;

            try
            {
                // WindowState is saved as the enum name. A missing key, an unknown name or bad
                // text leaves the XAML default. A saved Minimized is turned into Normal so the
                // window does not open hidden.
                WindowState = (WindowState)Enum.Parse(typeof(WindowState), formState.State["WindowState"]);
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
            }
            catch (KeyNotFoundException)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (FormatException)
            {
            }

            double width = SystemParameters.PrimaryScreenWidth;
            double height = SystemParameters.PrimaryScreenHeight;

            // Screens of 640x480 or smaller always get small-screen mode and a maximized window.
            // Setting IsChecked first and then calling the click handler with null arguments
            // applies the mode as if the user had ticked the menu item.
            if (width <= 640 || height <= 480)
            {
                mnuSmallScreen.IsChecked = true;
                mnuSmallScreen_Click(null, null);
                WindowState = WindowState.Maximized;
            }

            try
            {
                // A saved "True" also switches on small-screen mode. bool.Parse throws
                // FormatException on any other text except "False", and that exception is ignored.
                if (formState.State.ContainsKey("SmallScreenMode") && bool.Parse(formState.State["SmallScreenMode"]))
                {
                    mnuSmallScreen.IsChecked = true;
                    mnuSmallScreen_Click(null, null);
                }
            }
            catch (FormatException)
            {
            }

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so each handler must
            // marshal to the Dispatcher before it touches UI. AutoReset false makes each timer
            // fire once unless its handler restarts it.
            System.Timers.Timer loadTimer = new System.Timers.Timer(1500);
            loadTimer.Elapsed += new System.Timers.ElapsedEventHandler(loadPrevious_Elapsed);
            loadTimer.AutoReset = false;
            loadTimer.Start();

            System.Timers.Timer completeTimer = new System.Timers.Timer(1000);
            completeTimer.Elapsed += new System.Timers.ElapsedEventHandler(loadComplete_Elapsed);
            completeTimer.AutoReset = false;
            completeTimer.Start();
        }

        /// <summary>
        /// Without this attribute, .NET Framework 4 and later do not deliver
        /// AccessViolationException to managed catch blocks. With it, the catches below can see
        /// such an exception and return before the background worker is started.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void StartHost()
        {
            try
            {
                // Passing a Service1 instance makes the host a singleton.
                // workerClientConnetionCheck_DoWork later reads that same object back through
                // host.SingletonInstance. The base address is built from the machine's DNS host
                // name and port 7015.
                host = new ServiceHost(new Service1(), new Uri("http://" + Dns.GetHostName() + ":" + 7015.ToString() + "/NoiseToolsMeasurementTransferWCF/"));
                ServiceMetadataBehavior smb = host.Description.Behaviors.Find<ServiceMetadataBehavior>();

                // Find returns null when no metadata behavior is configured, so a new one is
                // created here and added to Behaviors further down.
                if (smb == null)
                    smb = new ServiceMetadataBehavior();

                // All four timeouts are 1 hour 1 minute. The size limits are set just below
                // int.MaxValue so that large messages are not rejected by the 65536-byte default
                // of MaxReceivedMessageSize.
                BasicHttpBinding bindings = new BasicHttpBinding(BasicHttpSecurityMode.None)
                {
                    CloseTimeout = new TimeSpan(1, 1, 0),
                    OpenTimeout = new TimeSpan(1, 1, 0),
                    ReceiveTimeout = new TimeSpan(1, 1, 0),
                    SendTimeout = new TimeSpan(1, 1, 0),
                    AllowCookies = false,
                    BypassProxyOnLocal = false,
                    MaxBufferSize = (int.MaxValue - 1),
                    MaxBufferPoolSize = (int.MaxValue - 1),
                    MaxReceivedMessageSize = (int.MaxValue - 1)
                };

                // Reader quotas limit XML deserialization separately from the message size, so
                // they are raised as well. Without this, large arrays or strings would still fail
                // even though the message size is accepted.
                bindings.ReaderQuotas.MaxArrayLength = int.MaxValue - 1;
                bindings.ReaderQuotas.MaxBytesPerRead = int.MaxValue - 1;
                bindings.ReaderQuotas.MaxDepth = int.MaxValue - 1;
                bindings.ReaderQuotas.MaxNameTableCharCount = int.MaxValue - 1;
                bindings.ReaderQuotas.MaxStringContentLength = int.MaxValue - 1;

                // An empty relative address places the IService1 endpoint at the base address
                // itself.
                host.AddServiceEndpoint(typeof(IService1), bindings, "");

                // HttpGetEnabled publishes the service metadata (WSDL) through HTTP GET on the
                // base address.
                smb.HttpGetEnabled = true;
                smb.MetadataExporter.PolicyVersion = PolicyVersion.Default;
                host.Description.Behaviors.Add(smb);

                // The discovery behavior together with the UDP discovery endpoint answers
                // WS-Discovery probes sent over UDP multicast. This lets other machines find this
                // service without knowing its address.
                host.Description.Behaviors.Add(new ServiceDiscoveryBehavior());

                host.AddServiceEndpoint(new UdpDiscoveryEndpoint());

                host.Open();

                // wcfhost controls the polling loop in workerClientConnetionCheck_DoWork; while it
                // stays true, that loop keeps running.
                wcfhost = true;
            }
            catch (AddressAlreadyInUseException ex)
            {
                // A failure to open the host is logged and StartHost goes on to the client call
                // below. Only the access-violation catch leaves the method early.
                Logger.Exception(ex, "wcf host");
            }
            catch (AddressAccessDeniedException ex)
            {
                Logger.Exception(ex, "wcf host");
            }
            catch (AccessViolationException ex)
            {
                Logger.Exception(ex, "wcf host");
                return;
            }
            catch (Exception ex) {
                Logger.Exception(ex, "wcf host");
            }
            try
            {
                // The second phase connects as a client to the same URL the host listens on, so it
                // succeeds only if some service answers at that address.
                string str_URL = "http://" + Dns.GetHostName() + ":" + 7015.ToString() + "/NoiseToolsMeasurementTransferWCF/";
                ChannelFactory<IService1> channelFactory = new ChannelFactory<IService1>(new BasicHttpBinding() { Security = { Mode = BasicHttpSecurityMode.None }, SendTimeout = new TimeSpan(0, 1, 30), MaxReceivedMessageSize = 2147483647, MaxBufferSize = int.MaxValue, MaxBufferPoolSize = 2147483647 }, new EndpointAddress(str_URL));
                IService1 proxy = channelFactory.CreateChannel();

                // ServicePointManager.DefaultConnectionLimit is process-wide. This raises the
                // number of concurrent HTTP connections per endpoint for every HTTP client in the
                // process, not only this proxy.
                System.Net.ServicePointManager.DefaultConnectionLimit = 200;

                // This passes the current database's path to the service. An invalid
                // CurrentDatabase index throws here and is handled by the catch blocks below.
                proxy.generateId(core.Databases[core.CurrentDatabase].Path);

                // This sets wcfhost from the outcome of the client call. Even if opening the host
                // above failed, a successful call here turns the polling loop on.
                wcfhost = true;
            }
            catch (AccessViolationException ex)
            {
                wcfhost = false;
                Logger.Exception(ex, "wcf host");
                return;
            }
            catch (Exception ex)
            {
                // Any failure of the client call clears wcfhost, so the worker started below sees
                // false and exits at once.
                wcfhost = false;
                Logger.Exception(ex, "wcf host");
            }

            // The worker starts on every path except the two access-violation returns.
            BackgroundWorker workerClientConnetionCheck = new BackgroundWorker();
            workerClientConnetionCheck.DoWork += workerClientConnetionCheck_DoWork;
            workerClientConnetionCheck.RunWorkerAsync();
        }
        /// <summary>
        /// This loop runs on the BackgroundWorker thread until wcfhost becomes false, checking
        /// every 5 seconds. getAttempingToConnect returns "" when nothing is pending. Otherwise the
        /// inner loop handles the pending computers one at a time, asking the user about each.
        /// </summary>
        public void workerClientConnetionCheck_DoWork(object sender, DoWorkEventArgs e)
        {
            IService1 Listner = (Service1)(host.SingletonInstance);
            while (wcfhost)
            {
                try
                {
                    string Client = Listner.getAttempingToConnect();
                    while (Client != "")
                    {
                        try
                        {
                            MessageBoxAllowAccess messageBoxAllowAccess = null;
                            // The dialog is a UI element, so it is created and shown on the
                            // Dispatcher thread. Invoke is synchronous, so messageBoxAllowAccess
                            // is assigned before the next line reads it.
                            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                messageBoxAllowAccess = new MessageBoxAllowAccess(Client);
                                messageBoxAllowAccess.Show();
                            }));

                            // This blocks only the background thread until the user answers. The
                            // UI thread stays free to run the dialog.
                            bool allowAccess = messageBoxAllowAccess.WaitForResopnce();

                            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(() =>
                            {
                                messageBoxAllowAccess.Close();
                            }));

                            if (allowAccess)
                            {
                                // An accepted computer is added to the allowed list, followed by a
                                // 100 ms pause before it is removed from the pending list.
                                Listner.addComputerToAllowedListIfNotAlreadyInThere(Client);
                                Thread.Sleep(100);
                            }
                            // The computer is removed from the pending list whether access was
                            // granted or refused. After that, the next pending computer is
                            // fetched.
                            Listner.removeAttempingToConnect(Client);
                            Client = Listner.getAttempingToConnect();
                        }
                        catch (Exception ex)
                        {
                            // An error clears Client to leave the inner loop. Any computers still
                            // pending are handled on the next 5-second poll.
                            Client = "";
                            Logger.Exception(ex, "wcf host");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "wcf host");
                }
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// Display changes are ignored until the previous state has been loaded. The handler can
        /// only switch small-screen mode on; it never switches it off when the screen grows.
        /// </summary>
        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (!loadComplete)
                return;

            double width = SystemParameters.PrimaryScreenWidth;
            double height = SystemParameters.PrimaryScreenHeight;

            if (width <= 640 || height <= 480)
            {
                mnuSmallScreen.IsChecked = true;
                mnuSmallScreen_Click(null, null);
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// On suspend, the core stops searching for instruments, disconnects and pauses. On resume,
        /// it disconnects first, then unpauses and restarts, so Restart begins with no open
        /// connection.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Suspend)
            {
                core.PauseInstrumentSearch();
                core.Disconnect();

                core.Pause(true);
                Logger.Information("Info.Core", "Power: Core Paused");
            }
            else if (e.Mode == PowerModes.Resume)
            {
                core.Disconnect();

                core.Pause(false);
                core.Restart();
                Logger.Information("Info.Core", "Power: Core Restarted");
            }
        }

        /// <summary>
        /// Loads formState from storage and applies each saved value on its own. A missing key or
        /// bad text leaves that control at its current value.
        /// </summary>
        private void LoadPreviousState()
        {
            formState.Load();

            try
            {
                //If you reload a saved window position it causes a problem with the CenterScreen position mode
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                // The four values are applied in order, and one exception skips the rest. For
                // example, if Top and Left parse but the Width key is missing, the window keeps
                // the new position with its default size.
                Top = double.Parse(formState.State["Top"]);
                Left = double.Parse(formState.State["Left"]);
                Width = double.Parse(formState.State["Width"]);
                Height = double.Parse(formState.State["Height"]);
            }
            catch (KeyNotFoundException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }

            // These are saved combo-box indexes. If parsing fails or no item ends up selected, the
            // -1 check that follows selects the first entry.
            if (formState.State.ContainsKey("DateGroupView"))
            {
                try
                {
                    cmbAllView.SelectedIndex = int.Parse(formState.State["DateGroupView"]);
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }
            if (cmbAllView.SelectedIndex == -1)
            {
                cmbAllView.SelectedIndex = 0;
            }

            if (formState.State.ContainsKey("RecentView"))
            {
                try
                {
                    cmbRecentView.SelectedIndex = int.Parse(formState.State["RecentView"]);
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }
            if (cmbRecentView.SelectedIndex == -1)
            {
                cmbRecentView.SelectedIndex = 0;
            }

            // CurrentTree2 holds the Name of the panel-bar item to select and expand. If no item
            // matches, the Recent item is used instead.
            if (formState.State.ContainsKey("CurrentTree2"))
            {
                foreach (RadPanelBarItem item in expandBar.Items)
                {
                    if (item.Name == formState.State["CurrentTree2"])
                    {
                        expandBar.SelectedItem = item;
                        item.IsExpanded = true;
                        break;
                    }
                }
            }

            //go to recent if nothing found
            if (expandBar.SelectedItem == null)
            {
                expandBar.SelectedItem = expRecent;
                expRecent.IsExpanded = true;
            }

            // This keeps the saved news URL. If the key is absent, currentNewsUrl keeps its
            // existing value.
            if (formState.State.ContainsKey("NewsFeed2"))
            {
                try
                {
                    currentNewsUrl = formState.State["NewsFeed2"];
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }

            if (formState.State.ContainsKey("Show2DecimalPlaces"))
            {
                try
                {
                    Show2DecimalPlaces = bool.Parse(formState.State["Show2DecimalPlaces"]);
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }

            if (formState.State.ContainsKey("TreeWidth2"))
            {
                try
                {
                    // TreeWidth2 is a width in pixels. A value such as -5 makes GridLength throw
                    // ArgumentException, and the current width is kept.
                    gridMain.ColumnDefinitions[0].Width = new GridLength(int.Parse(formState.State["TreeWidth2"]));
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }
            // The two start-page columns are restored only as a pair, as star ratios. For example,
            // 2 and 1 give the first column twice the share of the third.
            if (formState.State.ContainsKey("StartWidth0") && formState.State.ContainsKey("StartWidth2"))
            {
                try
                {
                    gridStart.ColumnDefinitions[0].Width = new GridLength(int.Parse(formState.State["StartWidth0"]), GridUnitType.Star);
                    gridStart.ColumnDefinitions[2].Width = new GridLength(int.Parse(formState.State["StartWidth2"]), GridUnitType.Star);
                }
                catch (ArgumentException) { }
                catch (FormatException) { }
            }
        }

        /// <summary>
        /// This runs first on a timer thread and re-invokes itself synchronously through the
        /// Dispatcher. The second call passes CheckAccess and does the actual work on the UI
        /// thread.
        /// </summary>
        void loadPrevious_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!CheckAccess())
            {
                System.Timers.ElapsedEventHandler d = new System.Timers.ElapsedEventHandler(loadPrevious_Elapsed);
                Dispatcher.Invoke(d, new object[] { sender, e });
                return;
            }

            // This timer fires only once, so it is stopped and disposed here.
            if (sender is System.Timers.Timer)
            {
                ((System.Timers.Timer)sender).Stop();
                ((System.Timers.Timer)sender).Dispose();
            }

            Mouse.SetCursor(Cursors.Wait);
            BusyPopup.Show(SolvoZo.Goldfish.Languages.Language.OpeningMeasurements, this);

            // The saved lists are comma-separated ids, and empty entries are dropped. For example,
            // "3,,7" gives ["3", "7"].
            string[] openGroups = new string[0];
            if (formState.State.ContainsKey("OpenGroups"))
                openGroups = formState.State["OpenGroups"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            string[] openMeasurements = new string[0];
            if (formState.State.ContainsKey("OpenMeasurements"))
                openMeasurements = formState.State["OpenMeasurements"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            int progress = 0;
            // The progress bar counts both lists together. With 2 groups and 3 measurements, max
            // is 5 and progress runs from 1 to 5. progress goes up before parsing, so an id that
            // cannot be parsed still moves the bar forward.
            int max = (openGroups.Length + openMeasurements.Length);
            foreach (string str in openGroups)
            {
                progress++;
                try
                {
                    BusyPopup.SetProgress(progress, max);
                    int groupId = int.Parse(str);
                    OpenGroup(groupId, false, false);
                }
                catch (FormatException) { }
                catch (Exception ex)
                {
                    // Errors while opening one item are logged and do not stop the remaining items
                    // from opening.
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }
            }
            foreach (string str in openMeasurements)
            {
                progress++;
                try
                {
                    BusyPopup.SetProgress(progress, max);
                    int measurementId = int.Parse(str);
                    OpenMeasurement(measurementId, false, false);
                }
                catch (FormatException) { }
                catch (Exception ex)
                {
                    Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }
            }
            BusyPopup.Hide();
            Mouse.SetCursor(Cursors.Arrow);

            // Setting this flag releases loadComplete_Elapsed and lets
            // SystemEvents_DisplaySettingsChanged act.
            loadComplete = true;

            try
            {
                // The status bar shows the current database's path. It is left blank when
                // CurrentDatabase is outside the array's bounds.
                status.Text = core.Databases[core.CurrentDatabase].Path;
            }
            catch (IndexOutOfRangeException)
            {
                status.Text = "";
            }
        }

        /// <summary>
        /// The timer is stopped before the flag is checked. If loading is still running, the timer
        /// is restarted, so the check repeats every second until loadComplete is true.
        /// </summary>
        void loadComplete_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();

            if (loadComplete)
            {
                Action a = new Action(LoadComplete);
                // Invoke blocks the timer thread until LoadComplete has finished on the UI thread.
                Dispatcher.Invoke(DispatcherPriority.Normal, a);
            }
            else
            {
                ((System.Timers.Timer)sender).Start();
            }
        }

        private void LoadComplete()
        {
            bool showTaskPane = false;
            bool oldSummerTime;
            // This compares daylight-saving status with the value saved on the previous run. For
            // example, a saved "False" and a current true adds the clock-change task. With no
            // saved value, the two are equal and no task is added. The new value is stored right
            // away.
            bool summerTime = DateTime.Now.IsDaylightSavingTime();
            if (formState.State.ContainsKey("SummerTime"))
            {
                oldSummerTime = bool.Parse(formState.State["SummerTime"]);
            }
            else
            {
                oldSummerTime = summerTime;
            }
            formState.State["SummerTime"] = summerTime.ToString();

            if (oldSummerTime != summerTime)
            {
                CommonTasks.AddSpecialTask("TaskClockChange", null, SolvoZo.Goldfish.Languages.Language.CheckInstrumentClock, null, "warning");
                showTaskPane = true;
            }

            if (firstRun || databaseEmpty)
            {
                CommonTasks.AddSpecialTask("TaskEmptyDatabase", null, SolvoZo.Goldfish.Languages.Language.EmptyDatabaseSample, null, "warning");
                showTaskPane = true;
            }

            if (cloudAccountInvalid)
            {
                CommonTasks.AddSpecialTask("TaskCloudLogin", null, SolvoZo.Goldfish.Languages.Language.OptimusCloudRelogin, null, "warning");
                showTaskPane = true;
            }

            // LastStart is stored as yyyyMMdd. When it is missing, DateTime.MinValue makes any
            // recorded update count as newer.
            DateTime lastStart;
            if (formState.State.ContainsKey("LastStart"))
            {
                lastStart = DateTime.ParseExact(formState.State["LastStart"], "yyyyMMdd", CultureInfo.CurrentCulture);
            }
            else
            {
                lastStart = DateTime.MinValue;
            }
            using (SMSTaskClient client = new SMSTaskClient())
            {
                if (client.Connect())
                {
                    // lastUpdate is nullable. In C#, comparing null with a DateTime gives false,
                    // so no update task is added when the date is unknown. If Connect fails, the
                    // check is skipped entirely.
                    DateTime? lastUpdate = client.LastUpdated(softwareInfo);
                    if (lastUpdate > lastStart)
                    {
                        CommonTasks.AddSpecialTask("TaskUpdateInstalled", null, SolvoZo.Goldfish.Languages.Language.UpdatesHaveBeenInstalled, null, "info");
                        showTaskPane = true;
                    }
                }
            }

            if (showTaskPane)
            {
                // This makes the tasks brush pulse from white to yellow and back. Each pulse takes
                // 0.8 s each way and repeats 3 times, about 4.8 s in total.
                ColorAnimation animation = new ColorAnimation(Colors.White, Colors.Yellow, new Duration(TimeSpan.FromSeconds(0.8)));
                animation.RepeatBehavior = new RepeatBehavior(3);
                animation.AutoReverse = true;
                brushTasks.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }

            //start task poll here to ensure that it starts after core has finished opening.
            timer = new System.Timers.Timer(1000);
            timer.AutoReset = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
            timer.Start();

            // The first element of GetCommandLineArgs is the executable path, so a count above 1
            // means at least one real argument was given.
            List<string> args = new List<string>(Environment.GetCommandLineArgs());
            if (args.Count > 1)
            {
                //Gets past the whole path
                args.RemoveAt(0);
                ProcessCommandLineArguments(args.ToArray());
            }

            // The CUDA status item is shown, with the device name, only when CudaHelper reports a
            // supported device. Otherwise it is hidden.
            if (CudaHelper.HasSupportedDevices)
            {
                sbiCuda.Visibility = Visibility.Visible;
                lblCuda.Text = "NVIDIA " + CudaHelper.DeviceName;
            }
            else
            {
                sbiCuda.Visibility = Visibility.Hidden;
            }

            // Shows the audio-path warning when the core reports that it used the fallback path.
            if (core.AudioPathFallback)
            {
                System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.AudioPathWarning, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Picks an action from the clicked link's task name. The named tasks are checked first.
        /// Any other name is looked up by reflection as a Window or Form type and opened without
        /// blocking. The link's Tag must hold a CommonTasks.Task.
        /// </summary>
        private void blc_Click(object sender, RoutedEventArgs e)
        {
            if (sender is BulletLinkControl)
            {
                SolvoZo.Betta.Extra.CommonTasks.Task task = (SolvoZo.Betta.Extra.CommonTasks.Task)((BulletLinkControl)sender).Tag;
                if (task.Name == typeof(TriggerTemplateLibrary).Name)
                {
                    TriggerTemplateLibrary.Show(core, NoiseSystem.Unknown);
                }
                else if (task.Name == "TaskClockChange")
                {
                    System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.ClockChangedMessage, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else if (task.Name == "TaskUpdateInstalled")
                {
                    SolvoZo.GUILibrary.WebPopup.ShowDialog(AutoUpdate.Languages.AutoUpdate.NewTitle, GoldfishCore.INSTALL_PATH + "relnotes.html");
                }
                else if (task.Name == "TaskEmptyDatabase")
                {
                    // The example-data task is removed only when the user answers Yes. Answering
                    // No keeps the link in the list.
                    if (System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.EmptyDatabaseDownload, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button1) == System.Windows.Forms.DialogResult.Yes)
                    {
                        ExampleData exampleData = new ExampleData(this);
                        exampleData.ShowDialog();
                        SolvoZo.Betta.Extra.CommonTasks.RemoveTask(task);
                    }
                }
                else if (task.Name == "TaskSharedAudio")
                {
                    // The audio prompt is marked as seen before the storage manager opens, so it
                    // is recorded even if the dialog is cancelled.
                    formState.State["SeenAudioPrompt"] = bool.TrueString;
                    SolvoZo.Goldfish.Client.Settings.StorageManager storageManager = new SolvoZo.Goldfish.Client.Settings.StorageManager(core, this);
                    storageManager.ShowDialog();
                    SolvoZo.Betta.Extra.CommonTasks.RemoveTask(task);
                }
                else if (task.Name == "TaskGoToOptimusCloudWebsite")
                {
                    try
                    {
                        // Any failure to launch the browser is ignored.
                        System.Diagnostics.Process.Start("https://cloud-portal.example");
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (task.Name == "TaskCloudLogin")
                {
                    OptimusCloudSettings optimusCloudSettings = new OptimusCloudSettings(core);
                    optimusCloudSettings.ShowDialog();
                    SolvoZo.Betta.Extra.CommonTasks.RemoveTask(task);
                }
                else if (task.Name == "TaskConfigureInstruments")
                {
                    DoConfigureTask();
                }
                else if (task.Name == typeof(Download).Name)
                {
                    DoDownloadTask();
                }
                else if (task.Name == "TaskCalibrationReminder")
                {
                    // The calibration reminder task stays in the list after its dialog closes,
                    // unlike the dialog tasks above it.
                    CalibrationReminder dialog = new CalibrationReminder(core.ConnectedInstrumentsList, this.formState);
                    dialog.ShowDialog();
                }
                else if (task.Name == "CalibrationTab")
                {
                    ShowCalibrationTab();
                }
                else if (task.Name == "OrganisationTab")
                {
                    ShowOrganisationTab();
                }
                else if (task.Name == "AdvancedSearchTab")
                {
                    ShowAdvancedSearchTab();
                }
                else
                {
                    // This takes the first type in the running assembly whose simple name equals
                    // the task name and that derives from a WPF Window or a WinForms Form. A new
                    // instance is created on each click. If no type qualifies, nothing is shown.
                    foreach (Type type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
                    {
                        if (type.Name == task.Name)
                        {
                            if (type.IsSubclassOf(typeof(System.Windows.Window)))
                            {
                                ((System.Windows.Window)FindTaskWindowOrForm(type, task)).Show();
                                break;
                            }
                            else if (type.IsSubclassOf(typeof(System.Windows.Forms.Form)))
                            {
                                ((System.Windows.Forms.Form)FindTaskWindowOrForm(type, task)).Show();
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks a public constructor and calls it with matching arguments. By default the first
        /// constructor is used. When task.Extra is non-empty, a constructor whose last parameter is
        /// a Main named "mainWindow" is preferred. Parameters named "core" whose type is named
        /// GoldfishCore or Core receive core, and a Main named "mainWindow" receives this. All
        /// other parameters are left null. For example, (GoldfishCore core, Main mainWindow) is
        /// called with [core, this].
        /// </summary>
        private object FindTaskWindowOrForm(Type type, CommonTasks.Task task)
        {
            ConstructorInfo constructor = null;
            foreach (ConstructorInfo item in type.GetConstructors())
            {
                if (constructor == null)
                    constructor = item;

                ParameterInfo[] pis = item.GetParameters();
                if (task.Extra.Length > 0 && pis.Length != 0 && pis[pis.Length - 1].ParameterType.Name == typeof(Main).Name && pis[pis.Length - 1].Name == "mainWindow")
                {
                    constructor = item;
                    break;
                }
            }

            ParameterInfo[] parameters = constructor.GetParameters();
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // Types are compared by simple Name only, so a type called Core from any namespace
                // also matches.
                if (parameters[i].ParameterType.Name == typeof(GoldfishCore).Name || parameters[i].ParameterType.Name == typeof(Core).Name)
                {
                    if (parameters[i].Name == "core")
                    {
                        arguments[i] = core;
                        continue;
                    }
                }
                else if (parameters[i].ParameterType.Name == typeof(Main).Name && parameters[i].Name == "mainWindow")
                {
                    arguments[i] = this;
                }
            }

            return constructor.Invoke(arguments);
        }

        /// <summary>
        /// If the download succeeded and a .tmp file exists, it replaces news.xml. After that,
        /// whatever news.xml is present is bound to the news panel. A failed or cancelled download
        /// therefore still shows the news from the previous download.
        /// </summary>
        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            string newsXmlPath = GoldfishCore.MAIN_PATH + "news.xml";

            if (!e.Cancelled && e.Error == null)
            {
                if (File.Exists(newsXmlPath + ".tmp"))
                {
                    try
                    {
                        // File.Delete does nothing when the file does not exist. If Move fails,
                        // the .tmp file stays in place and the old news.xml is shown.
                        File.Delete(newsXmlPath);
                        File.Move(newsXmlPath + ".tmp", newsXmlPath);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }

            // This completion event may arrive on another thread, so the bindings are created on
            // the Dispatcher.
            this.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    XmlReader reader = XmlReader.Create(newsXmlPath);
                    // The reader stops at the first element named "rss" or "feed". RSS is bound as
                    // rss/channel, with its title and item elements. Atom requires a namespace
                    // manager that maps the "atom" prefix to the Atom namespace before its feed,
                    // title and entry elements can be matched. A missing or malformed file is
                    // swallowed and leaves the panel unchanged.
                    while (reader.Read())
                    {
                        if (reader.Name == "rss")
                        {
                            XmlDataProvider provider = new XmlDataProvider()
                            {
                                Source = new Uri(newsXmlPath),
                                XPath = "rss/channel"
                            };
                            grpNews.DataContext = provider;

                            lblNews.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding()
                            {
                                XPath = "title"
                            });

                            lstNews.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding()
                            {
                                XPath = "item"
                            });

                            lstNews.ItemTemplate = (DataTemplate)Resources["rssTemplate"];

                            break;
                        }
                        else if (reader.Name == "feed")
                        {
                            var mgr = new XmlNamespaceManager(new NameTable());
                            mgr.AddNamespace("atom", "http://www.w3.org/2005/Atom");
                            XmlDataProvider provider = new XmlDataProvider()
                            {
                                Source = new Uri(newsXmlPath),
                                XPath = "atom:feed",
                                XmlNamespaceManager = mgr
                            };
                            grpNews.DataContext = provider;

                            lblNews.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding()
                            {
                                XPath = "atom:title"
                            });

                            lstNews.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding()
                            {
                                XPath = "atom:entry"
                            });

                            lstNews.ItemTemplate = (DataTemplate)Resources["atomTemplate"];

                            break;
                        }
                    }

                    reader.Close();
                }
                catch (Exception) { }

            }));
        }

        /// <summary>
        /// This delegate lets ProcessCommandLineArguments call itself again through
        /// Dispatcher.Invoke from a thread other than the UI thread.
        /// </summary>
        delegate void ProcessCommandLineArgumentsDelegate(string[] args);

        /// <summary>
        /// Processes the given command line arguments
        /// </summary>
        /// <param name="args"></param>
        private void ProcessCommandLineArguments(string[] args)
        {
            if (!CheckAccess())
            {
                ProcessCommandLineArgumentsDelegate d = new ProcessCommandLineArgumentsDelegate(ProcessCommandLineArguments);
                Dispatcher.Invoke(d, new object[] { args });
                return;
            }

            // Brings the window to the front and restores it from minimized before acting on the
            // arguments.
            Activate();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            // A single argument is either the restart marker, which is ignored, or a file path
            // that is routed by its extension. Extensions are compared in upper case, so "a.mtp"
            // and "a.MTP" both import. An unknown extension does nothing.
            if (args.Length == 1)
            {
                if (args[0] == "/WindowsRestart")
                {
                    return;
                }
                else
                {
                    string file = args[0];
                    string ext = Path.GetExtension(file).ToUpperInvariant();
                    if (ext == ".NTLINK")
                    {
                        OpenFromNTLink(file);
                    }
                    else if (ext == ".MTP")
                    {
                        DoMTPImport(file, false);
                    }
                    else if (ext == "." + "piapd".ToUpperInvariant())
                    {
                        OpenDatabaseFile(file);
                    }
                    //For Optimus Cloud database
                    else if (ext == ".CRNTA")
                    {
                        // The path is rewritten to the file name with the .piapd extension and
                        // that file is opened. For example, "C:\x\a.crnta" becomes "C:\x\a.piapd".
                        OpenDatabaseFile(file.Replace(".crnta", ".piapd").Replace(".CRNTA", ".piapd"));
                    }
                }
            }
            else if (args.Length == 2)
            {
                // Two arguments are read as a switch followed by its value. An unknown switch, or
                // an unknown name after /task, does nothing, and argument counts other than 1 or 2
                // are ignored.
                if (args[0] == "/task")
                {
                    if (args[1] == "Download")
                    {
                        DoDownloadTask();
                    }
                    else if (args[1] == "Configure")
                    {
                        DoConfigureTask();
                    }
                    else if (args[1] == "Report")
                    {
                        DoReportTask();
                    }
                }
                else if (args[0] == "/link")
                {
                    OpenFromNTLink(args[1]);
                }
                else if (args[0] == "/open")
                {
                    if (Path.GetExtension(args[1]).ToUpperInvariant() == "." + "piapd".ToUpperInvariant())
                    {
                        OpenDatabaseFile(args[1]);
                    }
                    else if (Path.GetExtension(args[1]).ToUpperInvariant() == ".CRNTA")
                    {
                        OpenDatabaseFile(args[1].Replace(".crnta", ".piapd").Replace(".CRNTA", ".piapd"));
                    }
                }
                else if (args[0] == "/import")
                {
                    DoMTPImport(args[1], false);
                }
                else if (args[0] == "/trigger")
                {
                    TriggerTemplateLibrary.ImportTriggerTemplate(args[1], core);
                }
                else if (args[0] == "/cloud")
                {
                    ProcessCloudUrl(args[1]);
                }
            }
        }
    }
}
