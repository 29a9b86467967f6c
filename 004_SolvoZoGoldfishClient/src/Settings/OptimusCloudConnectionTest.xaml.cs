/*
 * Runs a staged connectivity test and shows each stage as a text result and a coloured ellipse.
 * The stages are local network, internet, cloud service, and then communication with the cloud and
 * with a second service. LaunchTest resets the display and starts ConnectionCheck on a thread-pool
 * task, so the checks and their pauses run off the UI thread, and each stage posts its result back
 * through Dispatcher.Invoke. A stage runs only if every earlier stage passed. The closed flag, set
 * when the window starts closing, stops further stages and suppresses UI updates. The test runs
 * once on load and again each time Run is pressed, and Run stays disabled until a pass ends.
 */
using SolvoZo.Betta.Cloud;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace SolvoZo.Goldfish.Client.Settings
{
    public partial class OptimusCloudConnectionTest : Window
    {
        /// <summary>
        /// This pause is added to each stage so the user can watch the progress. A run where every
        /// stage passes adds four pauses, 2000 ms in total, on top of the checks' own time.
        /// </summary>
        private int viewingDelayMilliSeconds = 500;
        /// <summary>
        /// The Closing handler writes it on the UI thread. The worker reads it between stages and
        /// inside each dispatched update, so a run that outlives the window stops touching its
        /// controls.
        /// </summary>
        private bool closed;

        private OptimusCloudAccount oca;
        
        public OptimusCloudConnectionTest(OptimusCloudAccount oca)
        {
            InitializeComponent();
            // "---" marks a stage that has not run or was skipped because an earlier stage failed.
            this.txtNetworkResult.Text = "---";
            this.txtInternetResult.Text = "---";
            this.txtCloudResult.Text = "---";
            this.txtCredentialsResult.Text = "---";

            this.oca = oca;
            this.closed = false;
            // Loaded starts the first run as soon as the window is shown, with no click needed.
            this.Closing += OptimusCloudConnectionTest_Closing;
            this.Loaded += OptimusCloudConnectionTest_Loaded;

            this.btnClose.Content = SolvoZo.Squid.Languages.Language.Close;
            this.btnRunTest.Content = SolvoZo.Squid.Languages.Language.Run;

            txtNetwork.Text = SolvoZo.Squid.Languages.Language.Network;
            txtInternet.Text = Goldfish.Languages.Language.Internet;
            txtCloud.Text = Goldfish.Languages.Language.OptimusCloud;
            txtResultNetwork.Text = SolvoZo.Squid.Languages.Language.Network;
            txtResultInternet.Text = Goldfish.Languages.Language.Internet;
            txtResultCloud.Text = Goldfish.Languages.Language.OptimusCloud;
            // All four indicators start light grey until a run recolours them.
            Internet.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            Cloud.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            Credentials.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            Network.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 200, 200));
            txtResultCredentials.Text = Goldfish.Languages.Language.CloudCommunication;
            txtCredentials.Text = Goldfish.Languages.Language.CloudCommunication;
            
            this.Title = Goldfish.Languages.Language.OptimusCloudConnectionTest;
            
        }

        private void OptimusCloudConnectionTest_Loaded(object sender, RoutedEventArgs e)
        {
            LaunchTest();
        }

        private void OptimusCloudConnectionTest_Closing(object sender, CancelEventArgs e)
        {
            this.closed = true;
        }

        #region Gui controll

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Connection Test

        private void btnRunTest_Click(object sender, RoutedEventArgs e)
        {
            LaunchTest();
        }

        /// <summary>
        /// This runs on the UI thread. It marks the first stage Checking and the rest Pending,
        /// disables Run so a second click cannot start an overlapping run, and resets the ellipses.
        /// Only then does it hand the slow work to a background task.
        /// </summary>
        private void LaunchTest()
        {
            
            this.txtNetworkResult.Text = Goldfish.Languages.Language.Checking;
            this.txtInternetResult.Text = Goldfish.Languages.Language.Pending;
            this.txtCloudResult.Text = Goldfish.Languages.Language.Pending;
            this.txtCredentialsResult.Text = Goldfish.Languages.Language.Pending;
            this.btnRunTest.IsEnabled = false;

            ResetTestColour(ref Internet);
            ResetTestColour(ref Cloud);
            ResetTestColour(ref Credentials);
            ResetTestColour(ref Network);

            System.Threading.Tasks.Task.Run(() =>
            {
                ConnectionCheck();
            });
        }

        private void ConnectionCheck()
        {
            // && short-circuits from left to right, so after a network failure only NetworkPart
            // has run. closed is tested again before each stage, so closing mid-run skips the
            // rest. CommunicationPart's Boolean is not needed here because it updates the display
            // itself.
            if (!closed && NetworkPart() && !closed && InternetPart() && !closed && CloudPart())
            {
                CommunicationPart();
            }
            
                // This step is reached however the chain ended, passed or stopped early, so Run
                // comes back unless the window is closing.
                this.Dispatcher.Invoke(()=>
                {
                    if (!closed)
                    {
                      this.btnRunTest.IsEnabled = true;
                    }
                     
                });
            
        }

        /// <summary>
        /// Each of these three is called only from Dispatcher.Invoke delegates or from LaunchTest,
        /// so Fill is always set on the UI thread. The closed test repeats the guard for every
        /// caller.
        /// </summary>
        private void TestPassedRecolour(ref System.Windows.Shapes.Ellipse c)
        {
            if (!closed)
            {
                c.Fill = Brushes.Lime;
            }
        }

        private void TestFailedRecolour(ref System.Windows.Shapes.Ellipse c)
        {
            if (!closed)
            {
                c.Fill = Brushes.Red;
            }
        }

        private void ResetTestColour(ref System.Windows.Shapes.Ellipse c)
        {
            if (!closed)
            {
                c.Fill = Brushes.Silver;
            }
        }

        /// <summary>
        /// The pause comes after the check here, while later stages pause before theirs.
        /// Dispatcher.Invoke blocks the worker until the UI update has run, so stages appear in
        /// order. The check's message is shown either way. On success the internet stage is marked
        /// Checking; on failure every later result is reset to "---".
        /// </summary>
        private bool NetworkPart()
        {
            Tuple<bool, String> ret = new Tuple<bool, string>(false, "");
            ret = CheckCloudConnection.NetworkCheck();
            System.Threading.Thread.Sleep(viewingDelayMilliSeconds);
            this.Dispatcher.Invoke(new Action(() => 
            {
                if (!closed)
                {
                    this.txtNetworkResult.Text = ret.Item2;
                    if (ret.Item1)
                    {
                        this.txtInternetResult.Text = Goldfish.Languages.Language.Checking;
                        TestPassedRecolour(ref Network);
                    }
                    else
                    {
                        TestFailedRecolour(ref Network);
                        this.txtInternetResult.Text = "---";
                        this.txtCloudResult.Text = "---";
                        this.txtCredentialsResult.Text = "---";
                    }
                }
            }));

            return ret.Item1;
        }

        /// <summary>
        /// Same pattern as NetworkPart, one stage later. On success it passes Checking on to the
        /// cloud stage; otherwise it blanks the cloud and communication results.
        /// </summary>
        private bool InternetPart()
        {
            Tuple<bool, String> ret = new Tuple<bool, string>(false, "");
            System.Threading.Thread.Sleep(viewingDelayMilliSeconds);
            ret = CheckCloudConnection.InternetCheck();


            this.Dispatcher.Invoke(new Action(() =>
            {
                if (!closed)
                {
                    this.txtInternetResult.Text = ret.Item2;
                    if (ret.Item1)
                    {
                        TestPassedRecolour(ref Internet);
                        this.txtCloudResult.Text = Goldfish.Languages.Language.Checking;
                    }
                    else
                    {
                        TestFailedRecolour(ref Internet);
                        this.txtCloudResult.Text = "---";
                        this.txtCredentialsResult.Text = "---";
                    }
                }

            }));
            return ret.Item1;
        }

        /// <summary>
        /// On success only the communication stage is marked Checking, because it is the last one.
        /// </summary>
        private bool CloudPart()
        {
            Tuple<bool, String> ret = new Tuple<bool, string>(false, "");
            System.Threading.Thread.Sleep(viewingDelayMilliSeconds);
            ret = CheckCloudConnection.IsConnectedAbleToOptimusCloud();

            this.Dispatcher.Invoke(new Action(() =>
            {
                if (!closed)
                {
                    this.txtCloudResult.Text = ret.Item2;
                    if (ret.Item1)
                    {
                        TestPassedRecolour(ref Cloud);
                        this.txtCredentialsResult.Text = Goldfish.Languages.Language.Checking;
                    }
                    else
                    {
                        TestFailedRecolour(ref Cloud);
                        this.txtCredentialsResult.Text = "---";
                    }
                }
            }));
            return ret.Item1;
        }

        /// <summary>
        /// Both checks run one after the other, even when the first fails, so the message can say
        /// which side failed. When only one side fails, its detail text is shown after the prefix.
        /// When both fail, only the cloud check's detail appears, and on success the cloud check's
        /// message is shown.
        /// </summary>
        private bool CommunicationPart()
        {
            System.Threading.Thread.Sleep(viewingDelayMilliSeconds);
            Tuple<bool, String> cloud = CloudCommuncationPart();
            Tuple<bool, String> dynamic = DynamicCommuncationPart();
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (!closed)
                {
                    if (cloud.Item1 && dynamic.Item1)
                    {
                        this.txtCredentialsResult.Text = cloud.Item2;
                        TestPassedRecolour(ref Credentials);
                    }
                    else if (cloud.Item1)
                    {
                        this.txtCredentialsResult.Text
                            = Goldfish.Languages.Language.UnableToCommuicateWithDynamic + "  " + dynamic.Item2;
                        TestFailedRecolour(ref Credentials);
                    }
                    else if (dynamic.Item1)
                    {
                        this.txtCredentialsResult.Text
                            = Goldfish.Languages.Language.UnableToCommunicateWithCloud + "  " + cloud.Item2;
                        TestFailedRecolour(ref Credentials);
                    }
                    else
                    {
                        this.txtCredentialsResult.Text =
                            Goldfish.Languages.Language.UnableToCommuicateWithDynamicOrCloud + "  " + cloud.Item2;
                        TestFailedRecolour(ref Credentials);
                    }
                }
            }));
            return cloud.Item1 && dynamic.Item1;
        }

        /// <summary>
        /// The starting tuple is replaced by the check's result before it is returned, so callers
        /// always get that result.
        /// </summary>
        private Tuple<bool, String> CloudCommuncationPart()
        {
            Tuple<bool, String> ret = new Tuple<bool, string>(false, "");

            ret = CheckCloudConnection.CloudCommunicationCheck();
            
            return ret;

        }

        private Tuple<bool, String> DynamicCommuncationPart()
        {
            Tuple<bool, String> ret = new Tuple<bool, string>(false, "");


            ret = CheckCloudConnection.DynamicCommunicationCheck();
            
            return ret;
        }

        #endregion


    }
}
