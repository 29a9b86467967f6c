/*
 * Computes combined sound levels over a set of measurements and exposes them as two aggregate
 * functions. Each calculation collects level and duration pairs for one value type, passes them to
 * Converter.CombineLeq and rounds the result to two decimals. LavgSum also requires every
 * measurement to share one integrator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using Telerik.Windows.Data;
using SolvoZo.Betta.Data.Calculation;
using System.Linq.Expressions;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Goldfish.Client
{
	public class LeqSumFunction : AggregateFunction<GoldfishMeasurement, float>
	{
		public string TypeName { get; set; }

		public LeqSumFunction()
		{
			// The lambda reads TypeName when the aggregate is evaluated, so setting TypeName after
			// construction still takes effect.
			this.AggregationExpression = items => LeqSumCalculations.LeqSum( this.TypeName, items );
		}
	}

	public class LavgSumFunction : AggregateFunction<GoldfishMeasurement, float>
	{
		public string TypeName { get; set; }

		public LavgSumFunction()
		{
			this.AggregationExpression = items => LeqSumCalculations.LavgSum( this.TypeName, items );
		}
	}

	public static class LeqSumCalculations
	{
		public static float LeqSum( string type, IEnumerable<GoldfishMeasurement> list )
		{
			// Measurements lacking the value type are skipped. Each kept pair is (level, duration
			// in seconds); for example, a 30-minute measurement contributes 1800.
			List<Tuple<float, float>> values = new List<Tuple<float, float>>();
			foreach ( GoldfishMeasurement measurement in list )
			{
				AcousticValue value = measurement.GetValue( type );
				if ( value != null )
				{
					values.Add( new Tuple<float, float>( value.ToSingle(), (float)measurement.Duration.TotalSeconds ) );
				}
			}

			if ( values.Count == 0 )
			{
				return 0;
			}
			else
			{
				// Rounds the combined level, so 65.456 becomes 65.46.
				return (float)Math.Round( Converter.CombineLeq( values ), 2 );
			}
		}

		public static float LavgSum( string type, IEnumerable<GoldfishMeasurement> list )
		{
			if ( list.Count() == 0 )
				return 0;

			// Check the integrator is the same for all measurements
			Integrator integrator = null;
			List<Tuple<float, float>> values = new List<Tuple<float, float>>();
			foreach ( GoldfishMeasurement measurement in list )
			{
				AcousticValue value = measurement.GetValue( type );
				if ( value != null )
				{
					Integrator integ = Integrator.GetIntegratorByTypeString( type, measurement.Integrators );
					// The check starts once an integrator has been recorded; any later different
					// one makes the whole result 0.
					if ( integrator != null && integ != integrator )
					{
						// If the integrators aren't all the same we can't return a LAVG
						return 0;
					}

					values.Add( new Tuple<float, float>( value.ToSingle(), (float)measurement.Duration.TotalSeconds ) );
					integrator = integ;
				}
			}

			// Also returns 0 when no measurement had the value.
			if ( values.Count == 0 || integrator == null )
			{
				return 0;
			}
			else
			{
				return (float)Math.Round( Converter.CombineLeq( values, integrator ), 2 );
			}
		}
	}
}
