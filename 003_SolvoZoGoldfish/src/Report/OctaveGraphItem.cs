namespace SolvoZo.Goldfish.Report
{
    /// <summary>
    /// Plain bindable point for an octave or third-octave band chart series.
    /// </summary>
    public class OctaveGraphItem
    {
        public string Series { get; set; }

        public string Band { get; set; }

        public double Value { get; set; }
    }
}
