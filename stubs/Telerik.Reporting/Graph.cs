// Stand-in for Telerik Reporting's graph item (Telerik.Reporting.Graph): keeps its data source,
// coordinate systems and axis scales as the program sets them; no chart is drawn.
using System;
using System.Collections.Generic;

namespace Telerik.Reporting
{
    /// <summary>
    /// Only coordinate systems are kept; the Telerik graph also holds series, which this stub
    /// lacks.
    /// </summary>
    public class Graph : DataItem
    {
        public List<GraphCoordinateSystem> CoordinateSystems { get; } = new List<GraphCoordinateSystem>();
    }

    public abstract class GraphCoordinateSystem
    {
        public string Name { get; set; }
    }

    public class CartesianCoordinateSystem : GraphCoordinateSystem
    {
        public GraphAxis XAxis { get; set; } = new GraphAxis();
        public GraphAxis YAxis { get; set; } = new GraphAxis();
    }

    public class GraphAxis
    {
        public string Name { get; set; }
        public Scale Scale { get; set; }
    }

    public abstract class Scale { }

    public class NumericalScale : Scale
    {
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public double? MajorStep { get; set; }
    }

    public class CategoryScale : Scale { }

    public enum DateTimeScaleUnits { Auto, Milliseconds, Seconds, Minutes, Hours, Days, Weeks, Months, Years }

    public class DateTimeScale : Scale
    {
        public DateTime? Minimum { get; set; }
        public DateTime? Maximum { get; set; }
        public double MajorStep { get; set; }
        public DateTimeScaleUnits MajorUnit { get; set; }
    }
}
