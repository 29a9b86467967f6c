namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// Small class to retain information on the available time
    /// history data types, whether it has overall and/or time
    /// history data, and whether or not it is currently selected
    /// for display.
    /// </summary>
    internal class TimeHistoryGraphDataType
    {
        /// <summary>
        /// Gets or sets the type of the data.
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// The shorter constructor sets DisplayName to the same text as DataType.
        /// </summary>
        public string DisplayName { get; set; }

        public System.Windows.Media.Color Colour { get; set; }

        public bool HasTimeHistory { get; set; }

        public bool HasOverall { get; set; }

        /// <summary>
        /// The Show flags and IsApproximate are not set by either constructor and start false.
        /// Colour defaults to black.
        /// </summary>
        public bool ShowTimeHistory { get; set; }

        public bool ShowOverall { get; set; }

        public bool IsApproximate { get; set; }

        public TimeHistoryGraphDataType(string type, string display, bool timeHist, bool overall)
        {
            this.DataType = type;
            this.DisplayName = display;
            this.HasTimeHistory = timeHist;
            this.HasOverall = overall;
            
            this.Colour = System.Windows.Media.Colors.Black;
        }

        public TimeHistoryGraphDataType(string type, bool timeHist, bool overall) : this (type, type, timeHist, overall){  }
    }


}
