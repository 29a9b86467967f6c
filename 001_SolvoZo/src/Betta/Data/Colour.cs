using System;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A colour with alpha (a marker's, a series'), convertible to and from System.Drawing.Color and
    /// the WPF System.Windows.Media.Color.
    /// </summary>
    [Serializable]
    public struct Colour : IEquatable<Colour>
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        /// <summary>
        /// this() zeroes the fields first. A struct constructor must do this before it may call the
        /// auto-property setters.
        /// </summary>
        public Colour(byte a, byte r, byte g, byte b)
            : this()
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public static implicit operator Colour(System.Drawing.Color c)
        {
            return new Colour(c.A, c.R, c.G, c.B);
        }

        public static implicit operator System.Drawing.Color(Colour c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public static implicit operator Colour(System.Windows.Media.Color c)
        {
            return new Colour(c.A, c.R, c.G, c.B);
        }

        public static implicit operator System.Windows.Media.Color(Colour c)
        {
            return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public bool Equals(Colour other)
        {
            return A == other.A && R == other.R && G == other.G && B == other.B;
        }

        public override bool Equals(object obj)
        {
            return obj is Colour && Equals((Colour)obj);
        }

        public override int GetHashCode()
        {
            // This packs ARGB into one int, so distinct colours always have distinct hashes. Alpha
            // from 128 up sets the sign bit, which gives a negative hash.
            return (A << 24) | (R << 16) | (G << 8) | B;
        }

        public static bool operator ==(Colour a, Colour b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Colour a, Colour b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // Alpha comes first, as #AARRGGBB. For example, opaque red is "#FFFF0000".
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }
}
