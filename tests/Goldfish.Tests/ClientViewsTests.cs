using System;
using System.Collections.Generic;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Client;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The rules under the client's data views that need no WPF type. (The grid's
    /// Leq and Lavg sums run over GoldfishMeasurement, which holds WPF images, so they are not
    /// run here; the integrator equality their Lavg sum rests on is.)
    /// </summary>
    public class ClientViewsTests
    {
        private class Row
        {
            public TimeSpan Duration { get; set; }
        }

        [Fact]
        public void TimeSpanSum_AddsTheDurationsOfTheRows()
        {
            var rows = new List<Row>
            {
                new Row { Duration = TimeSpan.FromSeconds(90) },
                new Row { Duration = TimeSpan.FromHours(1) },
                new Row { Duration = TimeSpan.FromSeconds(30) },
            };
            var sum = new TimeSpanSumFunction { SourceField = "Duration" };
            Assert.Equal(TimeSpan.FromSeconds(3720), sum.Compute(rows));
            Assert.Equal(TimeSpan.Zero, new List<Row>().Sum<Row, TimeSpan>(x => x.Duration));
        }

        [Fact]
        public void LavgSum_IntegratorsReadForTwoMeasurementsAreTheSameWhenMeasuredAlike()
        {
            // Each measurement reads its own integrator from its rows' parameter data; the Lavg
            // sum of a list combines them only when they are the same (integ != integrator).
            string hc = Integrator.OSHA_HC.ToDBParamData();
            Integrator first = Integrator.GetIntegratorByTypeString("Lavg_OSHAHC", new List<Integrator> { Integrator.FromDBParamData(hc) });
            Integrator second = Integrator.GetIntegratorByTypeString("Lavg_OSHAHC", new List<Integrator> { Integrator.FromDBParamData(hc) });
            Assert.NotNull(first);
            Assert.False(first != second);

            var otherThreshold = new Integrator(Integrator.OSHA_HC) { threshold = 85 };
            Assert.True(first != Integrator.FromDBParamData(otherThreshold.ToDBParamData()));
            Assert.True(first != null);
            Assert.False((Integrator)null != null);
        }
    }
}
