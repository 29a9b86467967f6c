namespace SolvoZo.Betta.Json
{
    /// <summary>
    /// A value with its label, as one segment of a stacked bar (the cloud storage used and free).
    /// </summary>
    public class Item<TValue, TLabel>
    {
        public Item(TValue value, TLabel label)
        {
            Value = value;
            Label = label;
        }

        public TValue Value { get; set; }

        public TLabel Label { get; set; }

        public override string ToString()
        {
            return Label == null ? "" : Label.ToString();
        }
    }
}
