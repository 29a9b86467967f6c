using System;
using System.Collections.Generic;
using SolvoZo.Localisation;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A summary view of a group of measurements (kept as a .group.json file): the values its
    /// table lists and its graph shows for each measurement, for the instrument families named.
    /// </summary>
    [Serializable]
    public class GroupSummaryViewInfo : IComparable<GroupSummaryViewInfo>
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Order { get; set; }
        public List<string> InstrumentFamily { get; set; }
        public List<SummaryViewInfo.Panel.OptionalDataType> Table { get; set; }
        public List<SummaryViewInfo.Panel.OptionalDataType> Graph { get; set; }

        /// <summary>
        /// The description in the current language (the description is its key).
        /// </summary>
        public string DescriptionLocal
        {
            get { return Description == null ? null : StringManager.GetString(Description); }
        }

        /// <summary>
        /// The name in the current language (a shipped view's name is its key, a custom view's
        /// name is kept as it is).
        /// </summary>
        public override string ToString()
        {
            return Name == null ? null : StringManager.GetString(Name);
        }

        /// <summary>
        /// Views sort by Order, so the shipped views come before the user's (Order 100 and more).
        /// </summary>
        public int CompareTo(GroupSummaryViewInfo other)
        {
            return Order.CompareTo(other.Order);
        }
    }
}
