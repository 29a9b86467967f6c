using System;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using Xunit;

namespace Goldfish.Tests
{
    public class DataTests
    {
        // A short time history: 10 samples, one second each.
        private static readonly float[] History = { 60, 62, 64, 66, 68, 70, 72, 74, 76, 90 };

        [Fact]
        public void TimeHistory_LeqIsTheEnergyMean_LmaxTheTop_LnTheLevelExceeded()
        {
            double expected = 10 * Math.Log10(History.Average(l => Math.Pow(10, l / 10.0)));
            Assert.Equal(expected, CalcHelper.Leq(History), 6);
            // The 90 dB second gives 1e9 of an energy sum of about 1.1e9, so the mean is 80.4 dB
            // against an arithmetic mean of 70.2.
            Assert.Equal(80.4, CalcHelper.Leq(History), 1);          // the 90 dB second dominates
            Assert.Equal(70, CalcHelper.Leq(new float[] { 70, 70, 70 }), 6);
            Assert.Equal(90, CalcHelper.Max(History));
            Assert.Equal(60, CalcHelper.Min(History));
            // In descending order the 10 samples give L10 as the 1st value (90), L50 as the 5th
            // (70) and L90 as the 9th (62).
            Assert.Equal(90, CalcHelper.Ln(History, 10));             // exceeded 10 % of the time
            Assert.Equal(70, CalcHelper.Ln(History, 50));
            Assert.Equal(62, CalcHelper.Ln(History, 90));
            // Empty input gives NaN rather than an exception.
            Assert.True(double.IsNaN(CalcHelper.Leq(new float[0])));
            Assert.True(double.IsNaN(CalcHelper.Ln(new float[0], 10)));
        }

        [Fact]
        public void Exposure_DoseAndTwa_FollowTheIntegratorsExchangeRateAndCriterion()
        {
            // ISO: 85 dB over 8 h is a 100 % dose; over 4 h the exposure is 3 dB lower.
            Assert.Equal(100, CalcHelper.GetDoseFromLavg(85, 28800, Integrator.ISO_LAEQ), 3);
            // Half of 8 h lowers the exposure by 10 log10(0.5) = -3.01 dB: 85 dB gives 81.99.
            Assert.Equal(81.99, CalcHelper.GetLexFromLeq(85, 14400, Integrator.ISO_LAEQ), 2);
            // The exposure level adds 10 log10(T): 85 + 35.56 for 3600 s.
            Assert.Equal(85 + 10 * Math.Log10(3600), CalcHelper.GetLeFromLeq(85, 3600), 6);
            // OSHA: 5 dB exchange rate, 90 dB criterion: 95 dB for 4 h is 100 %, 90 dB for 4 h is
            // 50 % and a TWA of 85 dB.
            Assert.Equal(100, CalcHelper.GetDoseFromLavg(95, 14400, Integrator.OSHA_PEL), 3);
            Assert.Equal(50, CalcHelper.GetDoseFromLavg(90, 14400, Integrator.OSHA_PEL), 3);
            // A TWA of 90 + 16.61 log10(50 / 100) = 85 dB.
            Assert.Equal(85, CalcHelper.GetTwaFromLavg(90, 14400, Integrator.OSHA_PEL), 2);
        }

        [Fact]
        public void Integrator_ParameterData_RoundTripsAndPresetsAreRecognised()
        {
            // The semicolon in the name must not reach the stored form, because the parameter data
            // is split on ';'.
            Integrator custom = new Integrator("Site;A", ExchangeRate.Four_dB, TimeWeighting.Slow, 75.5f, 88, 36000, FrequencyWeighting.C) { ultLevel = 120 };
            string pd = "ushort*100;NoOL;" + custom.ToDBParamData();
            // The integrator is found among the other parameter fields.
            Integrator back = Integrator.FromDBParamData(pd);
            Assert.Equal(ExchangeRate.Four_dB, back.exchangeRate);
            Assert.Equal(TimeWeighting.Slow, back.timeWeighting);
            Assert.Equal(75.5f, back.threshold);
            Assert.Equal(88f, back.criterionLevel);
            Assert.Equal(36000, back.criterionTime);
            Assert.Equal(FrequencyWeighting.C, back.freqWeighting);
            Assert.Equal(120, back.ultLevel);
            // 36000 s is 10 h.
            Assert.Equal(10, back.CriterionTimeHours);
            Assert.DoesNotContain(";", custom.ToDBParamData());

            // No integrator in the parameter data: ISO.
            Assert.Same(Integrator.ISO_LAEQ, Integrator.FromDBParamData("NoOL"));

            // Settings of a preset take its name, so the preset's equality then holds.
            Integrator loaded = new Integrator(Integrator.OSHA_HC) { name = "Unknown" };
            // Equality includes the name, so a renamed copy of a preset is not equal to it.
            Assert.NotEqual(Integrator.OSHA_HC, loaded);
            Assert.True(Integrator.CheckPredefinedIntegrators(loaded));
            Assert.Equal(Integrator.OSHA_HC, loaded);
            Assert.False(Integrator.CheckPredefinedIntegrators(custom));
            // The complete comparer also compares ultLevel.
            Assert.False(new Integrator.CompleteEqualityComparer().Equals(Integrator.OSHA_HC, new Integrator(Integrator.OSHA_HC) { ultLevel = 1 }));
        }

        [Fact]
        public void Integrator_NamesItsValues_AndIsFoundAgainFromThem()
        {
            Assert.True(Integrator.ISO_LAEQ.IsLeqIntegrator);
            Assert.Equal("LAeq", Integrator.ISO_LAEQ.LeqTypeString);
            Assert.Equal("LCeq", Integrator.ISO_LCEQ.LeqTypeString);
            Assert.True(Integrator.OSHA_HC.IsLavgIntegrator);
            Assert.Equal("Lavg" + Integrator.OSHA_HC.AppendTypeString, Integrator.OSHA_HC.LeqTypeString);

            var list = new[] { Integrator.ISO_LAEQ, Integrator.OSHA_HC, Integrator.OSHA_HC_C, Integrator.OSHA_PEL };
            Assert.Same(Integrator.OSHA_HC_C, Integrator.GetIntegratorByTypeString("TWA" + Integrator.OSHA_HC_C.AppendTypeString, list));
            Assert.Same(Integrator.OSHA_PEL, Integrator.GetIntegratorByTypeString("Dose" + Integrator.OSHA_PEL.AppendTypeString, list));
            // "Dose" alone lacks the preset's suffix, so it matches nothing.
            Assert.Null(Integrator.GetIntegratorByTypeString("Dose", list));
            Assert.Same(Integrator.OSHA_HC, Integrator.GetIntegratorByNumber(2, list));
            Assert.Null(Integrator.GetIntegratorByNumber(5, list));
        }

        [Fact]
        public void LnAndTaktNames_AreReadBackIntoTypeAndNumber()
        {
            string type;
            Assert.True(CalcHelper.IsLnType("LAF90"));
            Assert.Equal(0.5f, CalcHelper.GetLnIndexAndType("LAS0.5", out type));
            Assert.Equal("LAS", type);
            // GetLnIndex reads the number off the end of the name, even though IsLnType rejects
            // "LAeq" without a number.
            Assert.Equal(10f, CalcHelper.GetLnIndex("LAeq10"));
            Assert.False(CalcHelper.IsLnType("LAFMax"));
            Assert.False(CalcHelper.IsLnType("LAeq"));

            int seconds;
            Assert.True(CalcHelper.IsTaktMaxType("LAFT3"));
            Assert.Equal("LAF", CalcHelper.GetTaktMaxTypeAndTime("LAFT3", out seconds));
            Assert.Equal(3, seconds);
            Assert.Equal("LAI", CalcHelper.GetTaktMaxTypeAndTime("LAITeq", out seconds));
            // Without a number of seconds the time comes back as 5.
            Assert.Equal(5, seconds);
            Assert.False(CalcHelper.IsTaktMaxType("LAFMax"));
        }

        [Fact]
        public void Bands_AreNamedAsStored_AndWeightedAndSummedEnergetically()
        {
            var thirds = OctaveHelper.GetThirdOctaveBands();
            var octaves = OctaveHelper.GetOctaveBands();
            // 36 thirds from 6.3 Hz to 20 kHz. Third-octave storage names end in "3" and spell
            // kilohertz "KHz".
            Assert.Equal(36, thirds.Length);
            Assert.Equal("6.3Hz3", thirds[0].StorageName);
            Assert.Equal("1.25KHz3", thirds[23].StorageName);
            Assert.Equal("20KHz3", thirds[35].StorageName);
            Assert.Equal("31.5Hz", octaves[0].StorageName);
            Assert.Equal("1KHz", octaves[5].StorageName);
            Assert.Equal("1 kHz", octaves[5].FullName);
            Assert.Equal(22, OctaveHelper.GetBandIndex(x => x.StorageName == "1KHz3", thirds));
            // -1 when no band matches.
            Assert.Equal(-1, OctaveHelper.GetBandIndex(x => x.StorageName == "3Hz3", thirds));

            // A time history names the bands it holds.
            var stored = OctaveHelper.GetOctaveBands("octave;Band:63+8;ushort*100;NoOL");
            // "Band:63+8" is eight bands from 63 Hz; the other fields are ignored.
            Assert.Equal(new[] { "63Hz", "125Hz", "250Hz", "500Hz", "1KHz", "2KHz", "4KHz", "8KHz" }, stored.Select(b => b.StorageName));
            Assert.Equal(new[] { "1KHz3", "1.25KHz3" }, OctaveHelper.GetThirdOctaveBands("Band:1K+2").Select(b => b.StorageName));
            // With no Band field, all 36 bands are held.
            Assert.Equal(36, OctaveHelper.GetThirdOctaveBands("thirdoctave;ushort*100").Length);

            // A weighting (IEC 61672) per third-octave band, in band order.
            Assert.Equal(thirds.Length, OctaveHelper.A_WEIGHTING_THIRD.Length);
            Assert.Equal(-19.1, OctaveHelper.A_WEIGHTING_THIRD[12], 1);  // 100 Hz
            Assert.Equal(0.0, OctaveHelper.A_WEIGHTING_THIRD[22], 1);    // 1 kHz
            Assert.Equal(1.2, OctaveHelper.A_WEIGHTING_THIRD[25], 1);    // 2 kHz
            Assert.Equal(-3.0, OctaveHelper.GetWeightingOffset(FrequencyWeighting.C, octaves[0]), 1);
            // octaves[2] is 125 Hz.
            Assert.Equal(-16.1, OctaveHelper.GetWeightingOffset(FrequencyWeighting.A, octaves[2]), 1);
            Assert.Equal(0.0, OctaveHelper.GetWeightingOffset(FrequencyWeighting.Z, octaves[2]), 6);

            // Three thirds of 60 dB make an octave of 64.8 dB.
            Assert.Equal(60 + 10 * Math.Log10(3), CalcHelper.EnergySum(new double[] { 60, 60, 60 }), 6);
        }

        [Fact]
        public void NrAndNc_AreSetByTheWorstBand()
        {
            var octaves = OctaveHelper.GetOctaveBands();
            // The NR 40 curve: a + b·40 in each band, 31.5 Hz to 8 kHz.
            float[] nr40 = { 82.6f, 67.1f, 56.8f, 49.2f, 43.7f, 40f, 37.1f, 34.9f, 33.2f, 0 };
            OctaveHelper.OctaveBand top;
            // Levels exactly on the NR 40 curve rate 40.
            Assert.Equal(40, OctaveHelper.FindNR(nr40, octaves));
            nr40[5] = 45;
            // 45 dB at 1 kHz, where the NR 40 curve is 40, raises the rating to 45 and makes that
            // band the worst.
            Assert.Equal(45, OctaveHelper.FindNR(out top, nr40, octaves));
            Assert.Same(octaves[5], top);

            // The NC 35 curve at 63 Hz to 8 kHz; one band halfway to NC 40 rates 37.5.
            float[] nc = { 0, 60, 52, 45, 40, 36, 34, 33, 32, 0 };
            Assert.Equal(35, OctaveHelper.FindNC(nc, octaves), 1);
            nc[4] = 42.5f;
            // The rating is interpolated between curves, not rounded up to 40.
            Assert.Equal(37.5, OctaveHelper.FindNC(out top, nc, octaves), 1);
            Assert.Same(octaves[4], top);
        }
            [Fact]
        public void Marker_StoredTypeString_ComesBackAsTheSameKind()
        {
            var overload = new Marker(DateTime.Today, DateTime.Today.AddSeconds(5), "Overload", Marker.Type.Label, Marker.SubType.Overload);
            var loaded = new Marker { StoredTypeString = overload.StoredTypeString };
            Assert.Equal("Data:Overload", overload.StoredTypeString);
            // The stored string keeps the kind: Overload comes back as TypeOverload.
            Assert.Equal(Marker.SubType.TypeOverload, loaded.MarkerSubType);
            // The instruments' other spellings of a pause are stored as one.
            Assert.Equal("Data:Pause", new Marker(DateTime.Today, DateTime.Today, "", Marker.Type.MISC, Marker.SubType.MISC_PAUSE).StoredTypeString);
            Assert.Equal(Marker.Type.MarkerTrigger, new Marker { StoredTypeString = new Marker(DateTime.Today, DateTime.Today, "", Marker.Type.Trigger, Marker.SubType.None).StoredTypeString }.MarkerType);
            // A stored string that is not recognised is read as a user marker.
            Assert.Equal(Marker.Type.UserMarker, new Marker { StoredTypeString = "Whatever" }.MarkerType);
            Assert.Equal(Marker.Type.Flag, new Marker { StoredTypeString = new Marker(DateTime.Today, DateTime.Today, "", Marker.Type.Flag, Marker.SubType.None).StoredTypeString }.MarkerType);
        }

        [Fact]
        public void InvertMarkers_GivesTheUnmarkedPeriods()
        {
            DateTime t0 = new DateTime(2020, 1, 1, 10, 0, 0);
            var markers = new[]
            {
                new Marker(t0.AddSeconds(40), t0.AddSeconds(50), "b", Marker.Type.UserMarker, Marker.SubType.None),
                new Marker(t0.AddSeconds(10), t0.AddSeconds(20), "a", Marker.Type.UserMarker, Marker.SubType.None),
                new Marker(t0.AddSeconds(15), t0.AddSeconds(30), "c", Marker.Type.UserMarker, Marker.SubType.None),
            };
            // The markers are unsorted and a overlaps c, so together they cover 10 s to 30 s.
            var gaps = Marker.InvertMarkers(markers, t0, t0.AddSeconds(60));
            Assert.Equal(new[] { 0, 30, 50 }, gaps.Select(g => (int)(g.Start - t0).TotalSeconds));
            Assert.Equal(new[] { 10, 40, 60 }, gaps.Select(g => (int)(g.End - t0).TotalSeconds));
            // A window that the markers cover completely has no gaps.
            Assert.Empty(Marker.InvertMarkers(markers, t0.AddSeconds(10), t0.AddSeconds(30)));
        }
            [Fact]
        public void GpsPosition_ReadsDegreesMinutesSeconds_AndMeasuresDistance()
        {
            // Symbols or plain spaces are both read. 51 + 30/60 + 36/3600 = 51.51; W makes the
            // longitude negative: -(7/60 + 12/3600) = -0.12.
            GpsPosition p = GpsPosition.FromDegMinSec("51° 30' 36\" N", "0 7 12 W");
            Assert.Equal(51.51m, Math.Round(p.Latitude, 6));
            Assert.Equal(-0.12m, Math.Round(p.Longitude, 6));
            Assert.Equal("51° 30' 36.0\" N", p.LatitudeDegMinSec);
            Assert.Equal("0° 7' 12.0\" W", p.LongitudeDegMinSec);
            // 33 + 30/60 = 33.5, negative for S.
            Assert.Equal(-33.5m, GpsPosition.FromDegMin("33° 30' S", "151 12.6 E").Latitude);
            // A seconds field is rejected by FromDegMin.
            Assert.Throws<FormatException>(() => GpsPosition.FromDegMin("51° 30' 36\" N", "0 7 12 W"));
            // A latitude above 90 is rejected.
            Assert.Throws<FormatException>(() => GpsPosition.FromDegMinSec("95 0 0 N", "0 0 0 E"));

            // London to Paris is about 344 km; a tenth of a degree of latitude about 11.1 km.
            var paris = new GpsPosition(48.8566m, 2.3522m);
            Assert.InRange(p.DistanceBetween(paris), 340000, 348000);
            // 0.1° of arc on a radius of about 6371 km is 6371000 · π / 1800 ≈ 11119 m.
            Assert.InRange(new GpsPosition(10m, 20m).DistanceBetween(new GpsPosition(10.1m, 20m)), 11115, 11125);

            Assert.True(new GpsPosition(51m, 0m, 0, 1.5f).IsAccuracyOK);
            Assert.False(new GpsPosition(51m, 0m, 0, 12f).IsAccuracyOK);
            // A position of exactly 0, 0 with no other values counts as no fix.
            Assert.Equal(GpsPosition.SignalQualityEnum.No_Fix, new GpsPosition(0m, 0m).Accuracy);
        }
    }
}
