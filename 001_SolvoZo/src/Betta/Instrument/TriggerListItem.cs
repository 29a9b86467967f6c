/*
 * Holds one list entry for a trigger: its identifier, display name and enabled flag, plus the
 * commands a view can bind for editing or removing it.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace SolvoZo.Betta.Instrument
{
    class TriggerListItem : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public ICommand EditCommand { get; set; }
        public ICommand RemoveCommand { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;
    }
}
