using System;
using System.Linq;
using SolvoZo.RTModule;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The analysis plug-ins. Reverberation time: decays made for the test, 60 dB a second
    /// (T60 = 1 s) sampled 1000 times a second, go the way the measurement tab takes them: the T20
    /// slice from ReverberationHelper, its length in seconds (points - 1 over the rate) times 3.
    /// By hand: the slice starts at the first sample 5 dB down (0.084 s) and ends at the first
    /// 25 dB down (0.418 s, its last point), 334 intervals: T20 = 0.334 s, T60 = 1.002 s.
    /// </summary>
    public class PluginTests
    {
        private const int Rate = 1000;
        private const float DecayPerSample = 60f / Rate;

        private static double T60From20(float[] slice)
        {
            return (slice.Length - 1) / (double)Rate * 3;
        }

        [Fact]
        public void Reverberation_InterruptedNoise_T60FromTheDecayAfterTheSource()
        {
            // 80 dB for one second, then the decay down to a 20 dB background.
            float[] levels = Enumerable.Range(0, 3 * Rate)
                .Select(i => i < Rate ? 80f : Math.Max(20f, 80f - (i - Rate) * DecayPerSample)).ToArray();

            float[] t20 = ReverberationHelper.GetT20Data(levels, Rate * 1, 0);

            Assert.Equal(80f - 84 * DecayPerSample, t20[0], 3);
            Assert.InRange(T60From20(t20), 0.999, 1.005);
            // A decay that never falls 25 dB below its start gives no T20.
            Assert.Null(ReverberationHelper.GetT20Data(levels.Select(l => Math.Max(l, 60f)).ToArray(), Rate, 0));
        }

        [Fact]
        public void Reverberation_Impulse_T60FromTheBackwardIntegratedResponse()
        {
            // An impulse response decaying 60 dB a second from 80 dB, two seconds long.
            float[] response = Enumerable.Range(0, 2 * Rate).Select(i => 80f - i * DecayPerSample).ToArray();

            float[] decay = ReverberationHelper.IntegerationOfTheImpulseResponce(response);
            float[] t20 = ReverberationHelper.GetT20Data(decay, 0, 0);

            Assert.InRange(T60From20(t20), 0.999, 1.005);
            // B·T above 16 counts as reliable: the 1 kHz octave (B = 710) is, the 63 Hz third octave
            // (B = 14.5) is not.
            Assert.True(ReverberationHelper.ReliableCheck("1KHz", (float)T60From20(t20), true));
            Assert.False(ReverberationHelper.ReliableCheck("63Hz3", (float)T60From20(t20), true));
        }

        [Fact]
        public void Reverberation_Impulse_BackwardIntegrationEndsAtZeroNotNaN()
        {
            // 70 dB decaying 120 dB a second for half a second: near the end the float running sum
            // passes the total, and the energy left there reads 0 dB, not NaN.
            float[] response = Enumerable.Range(0, Rate / 2).Select(i => 70f - i * 2 * DecayPerSample).ToArray();

            float[] decay = ReverberationHelper.IntegerationOfTheImpulseResponce(response);

            Assert.DoesNotContain(decay, float.IsNaN);
            Assert.Equal(0f, decay[decay.Length - 1]);
        }
    }
}
