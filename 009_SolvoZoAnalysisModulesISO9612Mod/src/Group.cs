using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Written for the plug-in: a task (or the one job or full day) of the ISO 9612 wizard: its name,
    /// the measurements and markers sampled for it and the durations the user entered, in hours
    /// (and as the "hh:mm" text the task list shows).
    /// </summary>
    public class Group : INotifyPropertyChanged
    {
        private string groupName;

        public event PropertyChangedEventHandler PropertyChanged;

        public string GroupName
        {
            get { return groupName; }
            set
            {
                groupName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GroupName)));
            }
        }

        public ObservableCollection<GoldfishMeasurement> Measurements { get; private set; }
        public ObservableCollection<double> Durations { get; private set; }
        public ObservableCollection<string> DurationsStrings { get; private set; }
        public ObservableCollection<MarkerAndMeasurement> Markers { get; private set; }

        public Group(string groupName, ObservableCollection<GoldfishMeasurement> measurements, ObservableCollection<double> durations, ObservableCollection<MarkerAndMeasurement> markers)
        {
            this.groupName = groupName;
            Measurements = measurements;
            Durations = durations;
            DurationsStrings = new ObservableCollection<string>(durations.Select(x => TimeSpan.FromHours(x).ToString(@"hh\:mm")));
            Markers = markers;
        }
    }
}
