using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.Goldfish.Client.Trigger;
using Xunit;
using WizardService = SolvoZo.Goldfish.Client.TransferWizard;

namespace Goldfish.Tests
{
    /// <summary>
    /// The client tools of 004: the trigger's level window and thresholds, a trigger
    /// template's rules on level and third-octave sequences, the transfer service between computers.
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

        /// <summary>
        /// One sample a second for each rule of the template, as the trigger window hands them on:
        /// the level, and the third octaves flat at 60 dB with the band named raised to 70 dB.
        /// </summary>
        private static bool[] RunTemplate(TriggerTemplate template, float[] levels, string[] toneBands)
        {
            EventTemplateApp app = new EventTemplateApp(template, 1000f);
            string[] names = app.GetRulesDataTypeList();
            List<bool> states = new List<bool>();
            for (int i = 0; i < levels.Length; i++)
            {
                Dictionary<string, float> sample = names.ToDictionary(n => n, n => n == "LAeq" ? levels[i] : n == toneBands[i] ? 70f : 60f);
                app.DispatchData(sample);
                states.Add(app.Status);
            }
            return states.ToArray();
        }

        [Fact]
        public void ToneRulesFindATone_AndATemplateOfTwoRulesWaitsForBoth()
        {
            TriggerTemplate template = new TriggerTemplate { Tolerance = 2, SustainTime = 0 };
            template.TemplateRulesCollection.Add(new ToneRule(RuleData._TONE, false, ToneWeighting.A, 0));
            template.TemplateRulesCollection.Add(new LevelRule(RuleData.OTHER_LAeq, false, 0f, 80f, ThresholdCondition.ABOVE, 0));
            float[] levels = { 85f, 70f, 85f, 85f };
            string[] tones = { null, "1KHz3", "1KHz3", null };
            Assert.Equal(new[] { false, false, true, false }, RunTemplate(template, levels, tones));

            // a rule on the one band: a tone there, none beside it
            TriggerTemplate band = new TriggerTemplate { Tolerance = 1, SustainTime = 0 };
            band.TemplateRulesCollection.Add(new ToneRule(RuleData.OCT3_1KHz, false, ToneWeighting.ZWeight, 0));
            Assert.Equal(new[] { true, false, false }, RunTemplate(band, new float[3], new[] { "1KHz3", "800Hz3", null }));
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
        /// Main.StartHost (which nothing calls) hosts the transfer service and another computer's transfer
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
