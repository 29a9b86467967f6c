// Stand-in for Gibraltar.Agent.Metrics (EventMetricDefinition, EventMetric, EventMetricSample,
// SummaryFunction) of the Gibraltar (Loupe) logging agent, which no registry serves. Written from its
// callers (the Goldfish program's window counters): definitions, metrics and their samples are kept
// in memory.
using System;
using System.Collections.Generic;

namespace Gibraltar.Agent.Metrics
{
    public enum SummaryFunction
    {
        RunningSum
    }

    /// <summary>
    /// Names an event metric (system, category, counter) and the values its samples carry.
    /// Registered definitions are kept for the process and found again by TryGetValue.
    /// </summary>
    public class EventMetricDefinition
    {
        private static readonly Dictionary<string, EventMetricDefinition> registered = new Dictionary<string, EventMetricDefinition>();

        internal readonly Dictionary<string, Type> values = new Dictionary<string, Type>();
        internal readonly Dictionary<string, EventMetric> metrics = new Dictionary<string, EventMetric>();

        public EventMetricDefinition(string metricsSystem, string categoryName, string counterName)
        {
            MetricsSystem = metricsSystem;
            CategoryName = categoryName;
            CounterName = counterName;
        }

        public string MetricsSystem { get; }
        public string CategoryName { get; }
        public string CounterName { get; }

        /// <summary>
        /// Adds a value that the samples carry; only its name and type are kept.
        /// </summary>
        public void AddValue(string name, Type type, SummaryFunction summaryFunction, string unitCaption, string caption, string description)
        {
            lock (values)
            {
                values[name] = type;
            }
        }

        public static bool TryGetValue(string metricsSystem, string categoryName, string counterName, out EventMetricDefinition definition)
        {
            lock (registered)
            {
                return registered.TryGetValue(Key(metricsSystem, categoryName, counterName), out definition);
            }
        }

        /// <summary>
        /// Registers the definition; when one of the same names is already registered, that one is
        /// handed back in its place.
        /// </summary>
        public static void Register(ref EventMetricDefinition definition)
        {
            lock (registered)
            {
                string key = Key(definition.MetricsSystem, definition.CategoryName, definition.CounterName);
                EventMetricDefinition existing;
                if (registered.TryGetValue(key, out existing))
                    definition = existing;
                else
                    registered.Add(key, definition);
            }
        }

        private static string Key(string metricsSystem, string categoryName, string counterName)
        {
            return metricsSystem + "\u0001" + categoryName + "\u0001" + counterName;
        }
    }

    /// <summary>
    /// One instance of an event metric; its written samples are kept in memory.
    /// </summary>
    public class EventMetric
    {
        private readonly List<EventMetricSample> samples = new List<EventMetricSample>();

        private EventMetric(EventMetricDefinition definition, string instanceName)
        {
            Definition = definition;
            InstanceName = instanceName;
        }

        internal EventMetricDefinition Definition { get; }
        internal string InstanceName { get; }

        public IList<EventMetricSample> Samples
        {
            get
            {
                lock (samples)
                {
                    return samples.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns the metric of this definition and instance name (null for the default
        /// instance), making it on first use.
        /// </summary>
        public static EventMetric Register(EventMetricDefinition definition, string instanceName)
        {
            lock (definition.metrics)
            {
                string key = instanceName ?? string.Empty;
                EventMetric metric;
                if (!definition.metrics.TryGetValue(key, out metric))
                {
                    metric = new EventMetric(definition, instanceName);
                    definition.metrics.Add(key, metric);
                }
                return metric;
            }
        }

        public EventMetricSample CreateSample()
        {
            return new EventMetricSample(this);
        }

        internal void Add(EventMetricSample sample)
        {
            lock (samples)
            {
                samples.Add(sample);
            }
        }
    }

    /// <summary>
    /// The values of one event; Write adds it to its metric.
    /// </summary>
    public class EventMetricSample
    {
        private readonly EventMetric metric;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal EventMetricSample(EventMetric metric)
        {
            this.metric = metric;
            Timestamp = DateTime.Now;
        }

        public DateTime Timestamp { get; private set; }

        public void SetValue(string name, object value)
        {
            lock (metric.Definition.values)
            {
                if (!metric.Definition.values.ContainsKey(name))
                    throw new ArgumentException("The metric has no value named " + name, nameof(name));
            }
            values[name] = value;
        }

        public void Write()
        {
            Timestamp = DateTime.Now;
            metric.Add(this);
        }
    }
}
