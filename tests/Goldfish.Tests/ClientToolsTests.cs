using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Client.Trigger;
using Xunit;
using WizardService = SolvoZo.Goldfish.Client.TransferWizard;

namespace Goldfish.Tests
{
    /// <summary>
    /// The client tools of 004 (issue 14): the trigger's level window and thresholds, the transfer
    /// service between computers. (The rule apps derive from the 008 rules, which carry WPF types.)
    /// </summary>
    public class ClientToolsTests
    {
        [Fact]
        public void RoCBufferKeepsOnePeriodOfSamples()
        {
            // two seconds at four samples a second: eight samples
            RoCBuffer buffer = new RoCBuffer(RuleData.OTHER_LAeq, 4f, 2);
            for (int i = 1; i <= 10; i++)
            {
                buffer.Add(60f + i);
            }

            Assert.Equal(8, buffer.Count);
            Assert.Equal(70f, buffer.GetNewValue());
            Assert.Equal(63f, buffer.GetOldValue());
        }

        [Fact]
        public void ThresholdPassingUpFiresOnTheCrossingAndHoldsWhileAbove()
        {
            ThresholdApp up = new ThresholdApp(80f, ThresholdCondition.PASSING_UP);
            float[] levels = { 75f, 79f, 82f, 85f, 78f, 81f };
            bool[] expected = { false, false, true, true, false, true };
            float prev = 0f;
            for (int i = 0; i < levels.Length; i++)
            {
                Assert.Equal(expected[i], up.Check(levels[i], prev));
                prev = levels[i];
            }

            // starting above the threshold is no crossing
            ThresholdApp already = new ThresholdApp(80f, ThresholdCondition.PASSING_UP);
            Assert.False(already.Check(85f, 85f));
        }

        [Fact]
        public void ThresholdPassingDownAndLevelConditions()
        {
            ThresholdApp down = new ThresholdApp(60f, ThresholdCondition.PASSING_DOWN);
            Assert.False(down.Check(65f, 70f));
            Assert.True(down.Check(58f, 65f));
            Assert.True(down.Check(55f, 58f));
            Assert.False(down.Check(61f, 55f));

            Assert.True(new ThresholdApp(60f, ThresholdCondition.ABOVE).Check(60f, 0f));
            Assert.False(new ThresholdApp(60f, ThresholdCondition.BELOW).Check(60.5f, 0f));
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The program hosts its transfer service (Main.StartHost) and another computer's transfer
        /// wizard asks it for access and waits while the user answers. (Its measurement lists load
        /// GoldfishMeasurement, whose members carry WPF types.)
        /// </summary>
        [Fact]
        public void TransferServiceAnswersTheWizardOverALocalEndpoint()
        {
            Uri address = new Uri("http://127.0.0.1:" + FreePort() + "/NoiseToolsMeasurementTransferWCF/");
            WizardService.Service1 service = new WizardService.Service1();
            ServiceHost host = new ServiceHost(service, address);
            host.AddServiceEndpoint(typeof(WizardService.IService1), new BasicHttpBinding(BasicHttpSecurityMode.None), "");
            host.Open();
            try
            {
                BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.None)
                {
                    SendTimeout = TimeSpan.FromSeconds(20),
                    OpenTimeout = TimeSpan.FromSeconds(20)
                };
                ChannelFactory<WizardService.IService1> factory = new ChannelFactory<WizardService.IService1>(binding, new EndpointAddress(address));
                WizardService.IService1 client = factory.CreateChannel();

                Assert.False(client.checkToSeeIfAlowedAccess("REMOTEPC"));
                client.addAttempingToConnect("REMOTEPC");
                Assert.True(client.checkToSeeIfStillWaitingOnResopnce("REMOTEPC"));

                // the host's user allows it (MessageBoxAllowAccess)
                Assert.Equal("REMOTEPC", service.getAttempingToConnect());
                service.addComputerToAllowedListIfNotAlreadyInThere("REMOTEPC");
                service.addComputerToAllowedListIfNotAlreadyInThere("REMOTEPC");
                service.removeAttempingToConnect("REMOTEPC");

                Assert.False(client.checkToSeeIfStillWaitingOnResopnce("REMOTEPC"));
                Assert.True(client.checkToSeeIfAlowedAccess("REMOTEPC"));
                Assert.Equal("", client.getAttempingToConnect());
                ((IClientChannel)client).Close();
                factory.Close();
            }
            finally
            {
                host.Close();
            }
        }
    }
}
