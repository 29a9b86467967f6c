using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A record made of named values: acoustic values (with units) and basic values (times, tags,
    /// flags). A name stands once: adding a value under a name that is there replaces it.
    /// </summary>
    [Serializable]
    public class BasicMeasurement : Measurement
    {
        public List<AcousticValue> AcousticValues { get; private set; }
        public List<BasicValue> BasicValues { get; private set; }

        public BasicMeasurement()
        {
            AcousticValues = new List<AcousticValue>();
            BasicValues = new List<BasicValue>();
            ParameterData = "";
        }

        /// <summary>
        /// Adds the value, replacing one of the same name.
        /// </summary>
        public void Add(BasicValue value)
        {
            Remove(value.Name);
            AcousticValue av = value as AcousticValue;
            if (av != null)
            {
                AcousticValues.Add(av);
            }
            else
            {
                BasicValues.Add(value);
            }
        }

        public void AddRange(IEnumerable<BasicValue> values)
        {
            foreach (BasicValue value in values)
            {
                Add(value);
            }
        }

        /// <summary>
        /// Removes the value of that name, if there is one.
        /// </summary>
        public void Remove(string name)
        {
            AcousticValues.RemoveAll(x => x.Name == name);
            BasicValues.RemoveAll(x => x.Name == name);
        }

        public bool Has(string name)
        {
            return AcousticValues.Any(x => x.Name == name) || BasicValues.Any(x => x.Name == name);
        }

        /// <summary>
        /// The value of that name, or null if there is none.
        /// </summary>
        public BasicValue Get(string name)
        {
            return Get<BasicValue>(name);
        }

        /// <summary>
        /// The value of that name as T, or null if there is none (or it is no T).
        /// </summary>
        public T Get<T>(string name) where T : BasicValue
        {
            BasicValue value = (BasicValue)AcousticValues.FirstOrDefault(x => x.Name == name) ??
                BasicValues.FirstOrDefault(x => x.Name == name);
            return value as T;
        }
    }
}
