/*
 * Holds a named series of DateValuePoint entries; the constructor creates an empty collection, so
 * DataPoints is non-null until it is reassigned.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SolvoZo.GUILibrary.Graphs
{
    public class DateValueSeriesItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public ObservableCollection<DateValuePoint> DataPoints { get; set; }

        public DateValueSeriesItem()
        { DataPoints = new ObservableCollection<DateValuePoint>(); }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
