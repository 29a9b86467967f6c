// Stand-in for Telerik Reporting (Telerik.Reporting): the report object model the program builds in
// code (reports, sections, text boxes, panels, pictures, graphs, sub-reports, parameters, report
// sources and books). A report engine is not rebuilt: items keep what they are given, and
// ReportText lists a report's texts, parameters and data rows for the processor and the viewer; a text
// box's "=Fields.X" shows the field X of the report's data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
using Telerik.Reporting.Drawing;

namespace Telerik.Reporting
{
    public interface IReportDocument
    {
        string DocumentName { get; set; }
        ReportParameterCollection ReportParameters { get; }
    }

    /// <summary>The items inside a report item, each knowing its parent.</summary>
    public class ItemCollection : Collection<ReportItemBase>
    {
        private readonly ReportItemBase owner;
        public ItemCollection(ReportItemBase owner) { this.owner = owner; }

        protected override void InsertItem(int index, ReportItemBase item) { item.Parent = owner; base.InsertItem(index, item); }
        protected override void SetItem(int index, ReportItemBase item) { item.Parent = owner; base.SetItem(index, item); }

        public void AddRange(ReportItemBase[] items) { foreach (ReportItemBase i in items) Add(i); }

        /// <summary>The items of the given type, here (and, if recursive, at any depth below).</summary>
        public ReportItemBase[] Find(Type type, bool recursive)
        {
            return Walk(recursive).Where(type.IsInstanceOfType).ToArray();
        }

        /// <summary>The items with the given name, here (and, if recursive, at any depth below).</summary>
        public ReportItemBase[] Find(string name, bool recursive)
        {
            return Walk(recursive).Where(i => i.Name == name).ToArray();
        }

        private IEnumerable<ReportItemBase> Walk(bool recursive)
        {
            foreach (ReportItemBase i in this)
            {
                yield return i;
                if (recursive)
                    foreach (ReportItemBase c in i.Items.Walk(true)) yield return c;
            }
        }
    }

    public abstract class ReportItemBase
    {
        protected ReportItemBase() { Items = new ItemCollection(this); }
        public string Name { get; set; }
        public ReportItemBase Parent { get; internal set; }
        public ItemCollection Items { get; private set; }
        public Style Style { get; } = new Style();
        public bool Visible { get; set; } = true;
        public Report Report { get { ReportItemBase i = this; while (i != null && !(i is Report)) i = i.Parent; return (Report)i; } }
    }

    public abstract class ReportItem : ReportItemBase
    {
        public PointU Location { get; set; }
        public SizeU Size { get; set; }
        public Unit Left { get { return Location.X; } set { Location = new PointU(value, Location.Y); } }
        public Unit Top { get { return Location.Y; } set { Location = new PointU(Location.X, value); } }
        public Unit Width { get { return Size.Width; } set { Size = new SizeU(value, Size.Height); } }
        public Unit Height { get { return Size.Height; } set { Size = new SizeU(Size.Width, value); } }
        public DockingStyle Docking { get; set; }
        public BindingCollection Bindings { get; } = new BindingCollection();
    }

    public enum DockingStyle { None, Left, Top, Right, Bottom, Fill }

    public class Binding
    {
        public Binding() { }
        public Binding(string propertyPath, string expression) { PropertyPath = propertyPath; Expression = expression; }
        public string PropertyPath { get; set; }
        public string Expression { get; set; }
    }

    public class BindingCollection : Collection<Binding> { }

    public abstract class TextItemBase : ReportItem
    {
        public string Value { get; set; }
        public bool CanGrow { get; set; } = true;
        public bool CanShrink { get; set; }
        public bool Multiline { get; set; } = true;
        public string Format { get; set; }
    }

    public class TextBox : TextItemBase { }
    public class HtmlTextBox : TextItemBase { }

    public enum ImageSizeMode { AutoSize, Stretch, Center, Normal, ScaleProportional }

    public class PictureBox : ReportItem
    {
        public object Value { get; set; }
        public ImageSizeMode Sizing { get; set; }
        public string MimeType { get; set; }
    }

    public class Panel : ReportItem { }

    public abstract class DataItem : ReportItem
    {
        public object DataSource { get; set; }
    }

    public class Table : DataItem { }
    public class List : Table { }
    public class Crosstab : Table { }

    public class SubReport : ReportItem
    {
        public ReportSource ReportSource { get; set; }
    }

    public class ObjectDataSource
    {
        public ObjectDataSource() { }
        public ObjectDataSource(object dataSource, string dataMember) { DataSource = dataSource; DataMember = dataMember; }
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public string Name { get; set; }
        /// <summary>The values handed, by parameter name, to the data member (or to the constructor when no member is named).</summary>
        public ParameterCollection Parameters { get; } = new ParameterCollection();
    }

    public enum PageBreak { None, Before, After, BeforeAndAfter }

    public abstract class ReportSectionBase : ReportItemBase
    {
        public Unit Height { get; set; }
        public PageBreak PageBreak { get; set; }
    }

    public class DetailSection : ReportSectionBase { }
    public class ReportHeaderSection : ReportSectionBase { }
    public class ReportFooterSection : ReportSectionBase { }
    public class GroupHeaderSection : ReportSectionBase { }
    public class GroupFooterSection : ReportSectionBase { }
    public abstract class PageSection : ReportSectionBase
    {
        public bool PrintOnFirstPage { get; set; } = true;
        public bool PrintOnLastPage { get; set; } = true;
    }
    public class PageHeaderSection : PageSection { }
    public class PageFooterSection : PageSection { }

    public class PageSettings
    {
        public bool Landscape { get; set; }
        public PaperKind PaperKind { get; set; } = PaperKind.A4;
        public MarginsU Margins { get; set; } = new MarginsU(Unit.Cm(1), Unit.Cm(1), Unit.Cm(1), Unit.Cm(1));
    }

    public class MarginsU
    {
        public MarginsU(Unit left, Unit right, Unit top, Unit bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
        public Unit Left { get; set; }
        public Unit Right { get; set; }
        public Unit Top { get; set; }
        public Unit Bottom { get; set; }
    }

    public enum ReportParameterType { String, Boolean, DateTime, Integer, Float }

    public class ReportParameter
    {
        public ReportParameter() { }
        public ReportParameter(string name, ReportParameterType type, object value) { Name = name; Type = type; Value = value; }
        public string Name { get; set; }
        public string Text { get; set; }
        public ReportParameterType Type { get; set; }
        public object Value { get; set; }
        public bool Visible { get; set; }
        public bool AllowNull { get; set; }
        public bool AllowBlank { get; set; } = true;
    }

    public class ReportParameterCollection : Collection<ReportParameter>
    {
        public bool Contains(string name) { return this.Any(p => p.Name == name); }
        public ReportParameter this[string name] { get { return this.FirstOrDefault(p => p.Name == name); } }
    }

    /// <summary>A report: its sections are its items; the parameters are read by name.</summary>
    public class Report : ReportItemBase, IReportDocument
    {
        public string DocumentName { get; set; }
        public ReportParameterCollection ReportParameters { get; } = new ReportParameterCollection();
        public object DataSource { get; set; }
        public Unit Width { get; set; } = Unit.Cm(17);
        public PageSettings PageSettings { get; set; } = new PageSettings();

        /// <summary>The report's texts in order: document name, parameters, the report's data, then each text item,
        /// sub-report and data item (graph, table) with its data.</summary>
        public IEnumerable<string> ReportText()
        {
            if (!string.IsNullOrEmpty(DocumentName)) yield return DocumentName;
            foreach (ReportParameter p in ReportParameters)
                yield return (p.Text ?? p.Name) + ": " + Convert.ToString(p.Value, System.Globalization.CultureInfo.CurrentCulture);
            foreach (string line in DataText(DataSource)) yield return line;
            foreach (ReportItemBase i in Items.Find(typeof(ReportItemBase), true))
            {
                // Only the item's own Visible is checked, so items inside a hidden panel or
                // section still give text; Telerik leaves out the contents of a hidden item.
                if (i is TextItemBase t && i.Visible && !string.IsNullOrEmpty(t.Value))
                    yield return t.Value.StartsWith(FieldPrefix) ? FieldText(DataSource, t.Value.Substring(FieldPrefix.Length)) : t.Value;
                else if (i is SubReport s && s.ReportSource is InstanceReportSource irs && irs.ReportDocument != null)
                    foreach (string line in ReportSource.TextOf(irs.ReportDocument)) yield return line;
                else if (i is DataItem d && i.Visible)
                    foreach (string line in DataText(d.DataSource)) yield return line;
            }
        }

        private const string FieldPrefix = "=Fields.";

        /// <summary>A text box's "=Fields.X": the property X of the first row of the report's data ("" if none).</summary>
        private static string FieldText(object source, string field)
        {
            object row = Rows(source).FirstOrDefault();
            PropertyInfo property = row == null ? null : row.GetType().GetProperty(field);
            try { return property == null ? "" : Convert.ToString(property.GetValue(row, null), System.Globalization.CultureInfo.CurrentCulture); }
            catch (Exception) { return ""; }
        }

        private static IEnumerable<string> DataText(object source)
        {
            return Rows(source).Select(RowText).Where(l => l.Length > 0).ToList();
        }

        /// <summary>The rows of a data source (DataText gives one line each with the row's simple property values). An object
        /// data source whose DataSource is a type is made with the constructor its parameters fill (with no
        /// data member) or that type's parameterless constructor; its parameters are handed to the data member, and
        /// DataMember names the property or method that gives the rows; a source that cannot be read gives no lines.</summary>
        private static IEnumerable<object> Rows(object source)
        {
            object data = source;
            try
            {
                if (source is ObjectDataSource ods)
                {
                    Type type = ods.DataSource as Type;
                    object[] args = new object[0];
                    ConstructorInfo ctor = type != null && string.IsNullOrEmpty(ods.DataMember) ? Match(type.GetConstructors(), ods.Parameters, out args) : null;
                    if (ctor == null && type != null)
                    {
                        ctor = type.GetConstructor(Type.EmptyTypes);
                        args = new object[0];
                    }
                    data = type == null ? ods.DataSource : ctor != null ? ctor.Invoke(args) : null;
                    if (data != null && !string.IsNullOrEmpty(ods.DataMember))
                    {
                        var property = data.GetType().GetProperty(ods.DataMember);
                        var method = property == null ? Match(data.GetType().GetMethods().Where(m => m.Name == ods.DataMember), ods.Parameters, out args) : null;
                        data = property != null ? property.GetValue(data, null) : method != null ? method.Invoke(data, args) : null;
                    }
                }
            }
            catch (Exception)
            {
                data = null;
            }
            if (data == null || data is string)
                return Enumerable.Empty<object>();
            IEnumerable rows = data as IEnumerable ?? new[] { data };
            return rows.Cast<object>().Where(r => r != null);
        }

        /// <summary>The method whose parameters are all given by name (the one taking most of them), with its arguments.</summary>
        private static T Match<T>(IEnumerable<T> methods, ParameterCollection parameters, out object[] args) where T : MethodBase
        {
            args = new object[0];
            T best = null;
            foreach (T m in methods)
            {
                ParameterInfo[] ps = m.GetParameters();
                if (!ps.All(pi => parameters.Any(p => p.Name == pi.Name)) || (best != null && ps.Length <= best.GetParameters().Length))
                    continue;
                best = m;
                args = ps.Select(pi => Convert.ChangeType(parameters.First(p => p.Name == pi.Name).Value, Nullable.GetUnderlyingType(pi.ParameterType) ?? pi.ParameterType, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            }
            return best;
        }

        private static string RowText(object row)
        {
            Type t = row.GetType();
            if (t.IsPrimitive || row is string || row is DateTime || row is decimal || t.IsEnum)
                return Convert.ToString(row, System.Globalization.CultureInfo.CurrentCulture);
            var parts = new List<string>();
            foreach (var p in t.GetProperties())
            {
                Type pt = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (!p.CanRead || p.GetIndexParameters().Length > 0 || !(pt.IsPrimitive || pt == typeof(string) || pt == typeof(DateTime) || pt == typeof(decimal) || pt == typeof(TimeSpan) || pt.IsEnum))
                    continue;
                object v;
                try { v = p.GetValue(row, null); } catch (Exception) { continue; }
                parts.Add(p.Name + ": " + Convert.ToString(v, System.Globalization.CultureInfo.CurrentCulture));
            }
            return string.Join("; ", parts);
        }
    }

    public abstract class ReportSource
    {
        public ParameterCollection Parameters { get; } = new ParameterCollection();

        internal static IEnumerable<string> TextOf(IReportDocument document)
        {
            if (document is Report r) return r.ReportText();
            if (document is ReportBook b) return b.ReportSources.OfType<InstanceReportSource>().Where(s => s.ReportDocument != null).SelectMany(s => TextOf(s.ReportDocument));
            return Enumerable.Empty<string>();
        }

        /// <summary>The texts of the document this source gives.</summary>
        public IEnumerable<string> Text()
        {
            InstanceReportSource i = this as InstanceReportSource;
            // The source's Parameters are not applied here; Telerik sets the report parameters of
            // the same name from them before processing.
            return i == null || i.ReportDocument == null ? Enumerable.Empty<string>() : TextOf(i.ReportDocument);
        }
    }

    public class Parameter
    {
        public Parameter() { }
        public Parameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ParameterCollection : Collection<Parameter>
    {
        public void Add(string name, object value) { Add(new Parameter(name, value)); }
    }

    public class InstanceReportSource : ReportSource
    {
        public IReportDocument ReportDocument { get; set; }
    }

    /// <summary>Several reports shown and printed one after the other.</summary>
    public class ReportBook : IReportDocument
    {
        public string DocumentName { get; set; }
        public List<ReportSource> ReportSources { get; } = new List<ReportSource>();
        public ReportParameterCollection ReportParameters { get; } = new ReportParameterCollection();
    }
}
