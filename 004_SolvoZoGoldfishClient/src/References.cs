/*
 * Six Telerik aggregate functions that let grid columns aggregate values through static methods of
 * LeqSumCalculations. Each class supplies only a method name and the type that holds it. Telerik's
 * EnumerableSelectorAggregateFunction then builds the call to that method by name over the
 * selected values.
 */
using System;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Client;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Betta.Database;
using Telerik.Windows.Data;
using SolvoZo.Goldfish.Client.Helper;

namespace SolvoZo.Goldfish.Client
{
	#region Helper aggregates
	public class LAeqSumFunction : EnumerableSelectorAggregateFunction {
        /// <summary>
        /// The name is matched at run time, not compile time, so it must equal a method on
        /// LeqSumCalculations exactly; renaming that method breaks this aggregate without a build
        /// error.
        /// </summary>
        protected override string AggregateMethodName {
            get {
                return "SumLAeq";
            }
        }

        /// <summary>
        /// All six classes point at this same type and differ only in the method name they return.
        /// </summary>
        protected override Type ExtensionMethodsType {
            get {
                return typeof(LeqSumCalculations);
            }
        }
    }

    public class LCeqSumFunction : EnumerableSelectorAggregateFunction {
        protected override string AggregateMethodName {
            get {
                return "SumLCeq";
            }
        }

        protected override Type ExtensionMethodsType {
            get {
                return typeof(LeqSumCalculations);
            }
        }
    }

    public class LZeqSumFunction : EnumerableSelectorAggregateFunction {
        protected override string AggregateMethodName {
            get {
                return "SumLZeq";
            }
        }

        protected override Type ExtensionMethodsType {
            get {
                return typeof(LeqSumCalculations);
            }
        }
    }

    public class LAeq2SumFunction : EnumerableSelectorAggregateFunction {
        protected override string AggregateMethodName {
            get {
                return "SumLAeq2";
            }
        }

        protected override Type ExtensionMethodsType {
            get {
                return typeof(LeqSumCalculations);
            }
        }
    }

    public class Lavg1SumFunction : EnumerableSelectorAggregateFunction {
        protected override string AggregateMethodName {
            get {
                return "SumLavg1";
            }
        }

        protected override Type ExtensionMethodsType {
            get {
                return typeof(LeqSumCalculations);
            }
        }
    }

    public class Lavg2SumFunction : EnumerableSelectorAggregateFunction {
        protected override string AggregateMethodName {
            get {
                return "SumLavg2";
            }
        }

        protected override Type ExtensionMethodsType {
            get {
                return typeof(LeqSumCalculations);
            }
        }
    }
	#endregion
}
