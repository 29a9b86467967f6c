using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Telerik.Reporting;

namespace SolvoZo.Betta.Report
{
    /// <summary>
    /// Builds a report from its definition file (REPORTS_DIR + file name): the base of the
    /// measurement and group report generators and of the report wizard. The file's parameters
    /// are read when the generator is made, so the wizard can show and edit them before
    /// Generate; its object data sources name the report data classes (Sources) that a
    /// generator fills and registers under the report's ID.
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>The folder of the report definitions, beside the program, with a trailing separator.</summary>
        public static readonly string REPORTS_DIR = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports") + Path.DirectorySeparatorChar;

        protected Core core;
        protected string reportName;

        public ReportGenerator(string reportName, Core core)
        {
            this.reportName = reportName;
            this.core = core;
            Parameters = new ReportParameterCollection();
            string path = FullPath(reportName);
            if (File.Exists(path))
            {
                foreach (ReportParameter parameter in LoadReportFromFile(path).ReportParameters)
                {
                    Parameters.Add(parameter);
                }
            }
        }

        /// <summary>The report's parameters; Generate hands their values to the report.</summary>
        public ReportParameterCollection Parameters { get; private set; }

        /// <summary>The names of the report data classes the report reads.</summary>
        public IList<string> Sources
        {
            get { return GetDataSources(reportName); }
        }

        /// <summary>The ID under which the report's data was registered (0 before the first Generate).</summary>
        public int ReportId { get; set; }

        /// <summary>Whether a data source of the report got data.</summary>
        public bool HasData { get; set; }

        public string Notes { get; set; }
        /// <summary>The file of the user's logo, or null for none.</summary>
        public string CustomLogo { get; set; }
        public bool ShowPerson { get; set; }
        public bool ShowPlace { get; set; }
        public bool ShowProject { get; set; }
        public bool ShowQRCode { get; set; }
        public bool ShowLocation { get; set; }
        public bool HideHeaderFooter { get; set; }

        /// <summary>
        /// Loads the report and sets its parameters to the generator's values.
        /// </summary>
        public virtual Telerik.Reporting.Report Generate()
        {
            Telerik.Reporting.Report report = LoadReportFromFile(FullPath(reportName));
            foreach (ReportParameter parameter in Parameters)
            {
                ReportParameter target = report.ReportParameters[parameter.Name];
                if (target != null)
                {
                    target.Value = parameter.Value;
                }
            }
            return report;
        }

        /// <summary>
        /// Reads a report definition: its name, its parameters (ReportParameter elements) and its
        /// object data sources (ObjectDataSource elements, DataSource naming the data class and
        /// DataMember what gives the rows); the first data source is the report's.
        /// </summary>
        public static Telerik.Reporting.Report LoadReportFromFile(string path)
        {
            XDocument document = Read(path);
            Telerik.Reporting.Report report = new Telerik.Reporting.Report();
            report.Name = Attribute(document.Root, "Name") ?? Path.GetFileNameWithoutExtension(path);
            report.DocumentName = Attribute(document.Root, "DocumentName") ?? report.Name;
            foreach (XElement element in Elements(document, "ReportParameter"))
            {
                ReportParameterType type;
                Enum.TryParse(Attribute(element, "Type") ?? "String", true, out type);
                ReportParameter parameter = new ReportParameter(Attribute(element, "Name"), type, ParameterValue(element, type));
                parameter.Text = Attribute(element, "Text");
                parameter.Visible = string.Equals(Attribute(element, "Visible"), "True", StringComparison.OrdinalIgnoreCase);
                report.ReportParameters.Add(parameter);
            }
            ObjectDataSource source = Elements(document, "ObjectDataSource").Select(DataSource).FirstOrDefault();
            if (source != null)
            {
                report.DataSource = source;
            }
            return report;
        }

        /// <summary>
        /// The names of the data classes (without namespace) that the report file's object data
        /// sources read; none when the file is missing.
        /// </summary>
        public static IList<string> GetDataSources(string fileName)
        {
            string path = FullPath(fileName);
            if (!File.Exists(path))
            {
                return new List<string>();
            }
            return Elements(Read(path), "ObjectDataSource")
                .Select(x => ShortName(Attribute(x, "DataSource")))
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Points the report's object data sources at the data registered under reportId: each
        /// data class is made with its constructor that takes the report ID.
        /// </summary>
        public static void SetDataSourceReportId(Telerik.Reporting.Report report, int reportId)
        {
            ObjectDataSource source = report.DataSource as ObjectDataSource;
            if (source == null)
            {
                return;
            }
            Type type = source.DataSource as Type;
            if (type == null && source.DataSource is string)
            {
                type = FindType((string)source.DataSource);
            }
            if (type != null && type.GetConstructor(new[] { typeof(int) }) != null)
            {
                source.DataSource = Activator.CreateInstance(type, reportId);
            }
        }

        /// <summary>
        /// Reads a report definition; a file whose root is not a report is of a version (or kind)
        /// that is not read.
        /// </summary>
        private static XDocument Read(string path)
        {
            XDocument document = XDocument.Load(path);
            if (document.Root == null || document.Root.Name.LocalName != "Report")
            {
                throw new UnsupportedVersionException(path);
            }
            return document;
        }

        private static string FullPath(string fileName)
        {
            return Path.IsPathRooted(fileName) ? fileName : Path.Combine(REPORTS_DIR, fileName);
        }

        private static IEnumerable<XElement> Elements(XDocument document, string localName)
        {
            return document.Descendants().Where(x => x.Name.LocalName == localName);
        }

        private static string Attribute(XElement element, string name)
        {
            XAttribute attribute = element.Attributes().FirstOrDefault(x => x.Name.LocalName == name);
            return attribute == null ? null : attribute.Value;
        }

        private static object ParameterValue(XElement element, ReportParameterType type)
        {
            XElement valueElement = element.Descendants().FirstOrDefault(x => x.Name.LocalName == "Value");
            string value = Attribute(element, "Value") ?? (valueElement == null ? null : valueElement.Value.Trim());
            if (value == null)
            {
                return null;
            }
            switch (type)
            {
                case ReportParameterType.Boolean:
                    bool b;
                    return bool.TryParse(value, out b) ? (object)b : value;
                case ReportParameterType.Integer:
                    int i;
                    return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? (object)i : value;
                case ReportParameterType.Float:
                    double d;
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : value;
                case ReportParameterType.DateTime:
                    DateTime t;
                    return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? (object)t : value;
                default:
                    return value;
            }
        }

        private static ObjectDataSource DataSource(XElement element)
        {
            string typeName = Attribute(element, "DataSource");
            Type type = FindType(typeName);
            return new ObjectDataSource(type != null ? (object)type : typeName, Attribute(element, "DataMember")) { Name = Attribute(element, "Name") };
        }

        private static string ShortName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return typeName;
            }
            string name = typeName.Split(',')[0].Trim();
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        private static Type FindType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }
            string name = typeName.Split(',')[0].Trim();
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(name, false))
                .FirstOrDefault(t => t != null);
        }
    }
}
