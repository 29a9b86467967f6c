// Stand-in for Telerik Reporting's drawing types (Telerik.Reporting.Drawing): lengths, positions,
// sizes and the style of a report item.
using System;
using System.Drawing;

namespace Telerik.Reporting.Drawing
{
    public enum UnitType { Pixel, Point, Pica, Inch, Mm, Cm }

    /// <summary>A length with its unit; sums and differences are taken in the left operand's unit.</summary>
    public struct Unit
    {
        private static readonly double[] PerInch = { 96, 72, 6, 1, 25.4, 2.54 };

        public Unit(double value, UnitType type) : this() { Value = value; Type = type; }
        public double Value { get; private set; }
        public UnitType Type { get; private set; }

        public static Unit Cm(double value) { return new Unit(value, UnitType.Cm); }
        public static Unit Mm(double value) { return new Unit(value, UnitType.Mm); }
        public static Unit Inch(double value) { return new Unit(value, UnitType.Inch); }
        public static Unit Point(double value) { return new Unit(value, UnitType.Point); }
        public static Unit Pixel(double value) { return new Unit(value, UnitType.Pixel); }
        public static readonly Unit Zero = new Unit(0, UnitType.Cm);

        public Unit To(UnitType type) { return new Unit(Value / PerInch[(int)Type] * PerInch[(int)type], type); }

        public static Unit operator +(Unit a, Unit b) { return new Unit(a.Value + b.To(a.Type).Value, a.Type); }
        public static Unit operator -(Unit a, Unit b) { return new Unit(a.Value - b.To(a.Type).Value, a.Type); }
        public static bool operator <(Unit a, Unit b) { return a.Value < b.To(a.Type).Value; }
        public static bool operator >(Unit a, Unit b) { return a.Value > b.To(a.Type).Value; }
        public override string ToString() { return Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + Type.ToString().ToLowerInvariant(); }
    }

    public struct PointU
    {
        public PointU(Unit x, Unit y) : this() { X = x; Y = y; }
        public Unit X { get; set; }
        public Unit Y { get; set; }
    }

    public struct SizeU
    {
        public SizeU(Unit width, Unit height) : this() { Width = width; Height = height; }
        public Unit Width { get; set; }
        public Unit Height { get; set; }
    }

    public enum HorizontalAlign { Left, Center, Right, Justify }
    public enum VerticalAlign { Top, Middle, Bottom }
    public enum BorderType { None, Solid, Dashed, Dotted, Double, Groove, Ridge, Inset, Outset }

    public class Font
    {
        public string Name { get; set; } = "Arial";
        public Unit Size { get; set; } = Unit.Point(10);
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public bool Strikeout { get; set; }
    }

    public class BorderColor
    {
        public Color Default { get { return Left; } set { Left = Right = Top = Bottom = value; } }
        public Color Left { get; set; }
        public Color Right { get; set; }
        public Color Top { get; set; }
        public Color Bottom { get; set; }
    }

    public class BorderStyle
    {
        public BorderType Default { get { return Left; } set { Left = Right = Top = Bottom = value; } }
        public BorderType Left { get; set; }
        public BorderType Right { get; set; }
        public BorderType Top { get; set; }
        public BorderType Bottom { get; set; }
    }

    public class BorderWidth
    {
        public Unit Default { get { return Left; } set { Left = Right = Top = Bottom = value; } }
        public Unit Left { get; set; }
        public Unit Right { get; set; }
        public Unit Top { get; set; }
        public Unit Bottom { get; set; }
    }

    public class Padding
    {
        public Unit Left { get; set; }
        public Unit Right { get; set; }
        public Unit Top { get; set; }
        public Unit Bottom { get; set; }
    }

    public class Style
    {
        public Font Font { get; } = new Font();
        public HorizontalAlign TextAlign { get; set; }
        public VerticalAlign VerticalAlign { get; set; }
        public Color BackgroundColor { get; set; }
        public Color Color { get; set; } = Color.Black;
        public BorderColor BorderColor { get; } = new BorderColor();
        public BorderStyle BorderStyle { get; } = new BorderStyle();
        public BorderWidth BorderWidth { get; } = new BorderWidth();
        public Padding Padding { get; } = new Padding();
        public bool Visible { get; set; } = true;
    }
}
