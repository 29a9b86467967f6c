namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// Where one value stands in an instrument's fixed-layout record: its start and length, and
    /// how a number is turned into the value (multiplied by Scale, then Offset added) or that it
    /// is text.
    /// </summary>
    public class InformationElement
    {
        public enum Type
        {
            Number,
            String,
        }

        public int Start { get; private set; }
        public int Length { get; private set; }
        public float Scale { get; private set; }
        public float Offset { get; private set; }
        public Type ValueType { get; private set; }

        public InformationElement(int start, int length)
            : this(start, length, 1f)
        {
        }

        public InformationElement(int start, int length, float scale)
            : this(start, length, scale, 0f, Type.Number)
        {
        }

        public InformationElement(int start, int length, float scale, float offset, Type valueType)
        {
            Start = start;
            Length = length;
            Scale = scale;
            Offset = offset;
            ValueType = valueType;
        }
    }
}
