using System.ComponentModel;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// One line of a check box list: the list binds IsChecked two-way and shows the item itself, so
    /// ToString gives the text. Tag carries what the line stands for.
    /// </summary>
    public class CheckedListBoxItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public CheckedListBoxItem(bool isChecked, string text)
        {
            this.isChecked = isChecked;
            Text = text;
        }

        public string Text { get; set; }
        public object Tag { get; set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>
    /// A check box line for a time-history data type: Value is the type's name, the text shown
    /// defaults to it.
    /// </summary>
    public class THCheckedListBoxItem : CheckedListBoxItem
    {
        public THCheckedListBoxItem(bool isChecked, string value)
            : this(isChecked, value, value)
        {
        }

        public THCheckedListBoxItem(bool isChecked, string value, string text)
            : base(isChecked, text)
        {
            Value = value;
        }

        public string Value { get; set; }
    }
}
