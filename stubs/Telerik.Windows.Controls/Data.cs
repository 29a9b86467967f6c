// Stand-in for Telerik.Windows.Data (grid sort/group descriptors and column aggregate functions):
// the aggregates compute their result over the given rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Telerik.Windows.Data
{
    public class SortDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    public class GroupDescriptor
    {
        public string Member { get; set; }
        public ListSortDirection? SortDirection { get; set; }
        public object DisplayContent { get; set; }
    }

    public class SortDescriptorCollection : ObservableCollection<SortDescriptor> { }
    public class GroupDescriptorCollection : ObservableCollection<GroupDescriptor> { }

    /// <summary>An aggregate of a grid column over its rows.</summary>
    public abstract class AggregateFunction
    {
        public string Caption { get; set; }
        public string SourceField { get; set; }
        public string ResultFormatString { get; set; }
        public string FunctionName { get; set; }

        /// <summary>The aggregate of the given rows.</summary>
        public abstract object Compute(IEnumerable items);
    }

    /// <summary>An aggregate written as an expression over the typed rows.</summary>
    public class AggregateFunction<TElement, TResult> : AggregateFunction
    {
        public Expression<Func<IEnumerable<TElement>, TResult>> AggregationExpression { get; set; }

        public override object Compute(IEnumerable items)
        {
            return AggregationExpression == null ? null : (object)AggregationExpression.Compile()(items.OfType<TElement>());
        }
    }

    /// <summary>An aggregate that calls the static method AggregateMethodName of ExtensionMethodsType with
    /// the rows and a selector of SourceField (the form of Enumerable.Sum(source, selector)).</summary>
    public abstract class EnumerableSelectorAggregateFunction : AggregateFunction
    {
        protected abstract string AggregateMethodName { get; }
        protected virtual Type ExtensionMethodsType { get { return typeof(Enumerable); } }

        public override object Compute(IEnumerable items)
        {
            List<object> rows = items.Cast<object>().ToList();
            Type elementType = rows.Count > 0 ? rows[0].GetType() : typeof(object);
            PropertyInfo field = elementType.GetProperty(SourceField);
            if (field == null)
                return null;
            Type resultType = field.PropertyType;

            foreach (MethodInfo m in ExtensionMethodsType.GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != AggregateMethodName || m.GetParameters().Length != 2)
                    continue;
                MethodInfo method = m;
                if (m.IsGenericMethodDefinition)
                {
                    Type[] args = m.GetGenericArguments();
                    if (args.Length == 1) method = m.MakeGenericMethod(elementType);
                    else if (args.Length == 2) method = m.MakeGenericMethod(elementType, resultType);
                    else continue;
                }
                ParameterInfo[] ps = method.GetParameters();
                Type selectorType = typeof(Func<,>).MakeGenericType(elementType, resultType);
                if (!ps[1].ParameterType.IsAssignableFrom(selectorType))
                    continue;
                ParameterExpression row = Expression.Parameter(elementType, "row");
                Delegate selector = Expression.Lambda(selectorType, Expression.Property(row, field), row).Compile();
                IList typed = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (object r in rows) typed.Add(r);
                return method.Invoke(null, new object[] { typed, selector });
            }
            return null;
        }
    }

}

namespace Telerik.Windows.Controls
{
    public class AggregateFunctionCollection : ObservableCollection<Telerik.Windows.Data.AggregateFunction> { }
}
