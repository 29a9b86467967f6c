using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Data;
using System.Linq.Expressions;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Lets a Telerik grid aggregate TimeSpan columns by Sum, which resolves to Statistics.Sum
    /// instead of the numeric Enumerable.Sum.
    /// </summary>
    public class TimeSpanSumFunction : EnumerableSelectorAggregateFunction
    {
        /// <summary>
        /// Gets a name of the aggregate method.
        /// </summary>
        protected override string AggregateMethodName
        {
            get { return "Sum"; }
        }

        /// <summary>
        /// Gets the type of the class that contains extension methods for IEnumerable.
        /// </summary>
        protected override Type ExtensionMethodsType
        {
            // The statistics class is defined below
            get { return typeof(Statistics); }
        }
    }

  

    public static class Statistics
    {
        /// <summary>
        /// TTimeSpan is not used in the body but keeps the two-type-parameter form expected by the
        /// aggregate function. An empty source returns TimeSpan.Zero; a total beyond
        /// TimeSpan.MaxValue throws OverflowException.
        /// </summary>
        public static TimeSpan Sum<T, TTimeSpan>(this IEnumerable<T> source, Func<T, TimeSpan> selector)
        {
            return source.Select(selector).Aggregate(TimeSpan.Zero, (t1, t2) => t1 + t2);
        }
    }
}
