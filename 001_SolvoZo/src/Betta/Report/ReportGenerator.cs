using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Telerik.Reporting;

namespace SolvoZo.Betta.Report
{
	/// <summary>
	/// Makes a report from a report definition file (.trdx): the file's parameters are offered for
	/// editing before generation, and its data sources name the report data classes a generator
	/// fills (Sources). Derived generators fill that data under a report id after Generate.
	/// A definition is XML: the root element Report, a DataSources element of ObjectDataSource
	/// elements (Name, DataSource = the data class's type name, DataMember, Parameters), then the
	/// report's properties and items, each element named as its Telerik.Reporting type or property
	/// and each attribute as a property; an item's DataSource attribute names one of the data sources.
	/// </summary>
	public class ReportGenerator
	{
		/// <summary>
		/// The folder of the reports installed with the program (ends with a separator).
		/// </summary>
		public static readonly string REPORTS_DIR = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reports") + Path.DirectorySeparatorChar;

		private const string REPORT_ID_PARAMETER = "reportId";

		protected Core core;

		private readonly string reportName;

		public ReportGenerator(string reportName, Core core)
		{
			this.reportName = reportName;
			this.core = core;
			Parameters = LoadReportFromFile(reportName).ReportParameters;
			Sources = GetDataSources(reportName);
		}

		/// <summary>
		/// The report's parameters; values set here are given to each generated report.
		/// </summary>
		public ReportParameterCollection Parameters { get; private set; }

		/// <summary>
		/// The names of the report data classes the report reads.
		/// </summary>
		public IList<string> Sources { get; private set; }

		/// <summary>
		/// The id the report's data is kept under in ReportDataManager once generated (0 before).
		/// </summary>
		public int ReportId { get; set; }

		public bool HasData { get; protected set; }

		public bool ShowPerson { get; set; }
		public bool ShowPlace { get; set; }
		public bool ShowProject { get; set; }
		public bool ShowQRCode { get; set; }
		public bool ShowLocation { get; set; }
		public bool HideHeaderFooter { get; set; }
		public string Notes { get; set; }

		/// <summary>
		/// Path of an image shown in place of the logo (null for none).
		/// </summary>
		public string CustomLogo { get; set; }

		/// <summary>
		/// Loads the report from its file and gives it the parameter values set on this generator.
		/// </summary>
		public virtual Telerik.Reporting.Report Generate()
		{
			Telerik.Reporting.Report report = LoadReportFromFile(reportName);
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
		/// Points every object data source of the report (and of its sub-reports) at the data kept
		/// under the id.
		/// </summary>
		public static void SetDataSourceReportId(Telerik.Reporting.Report report, int reportId)
		{
			var sources = new List<ObjectDataSource>();
			CollectDataSources(report, sources);
			foreach (ObjectDataSource source in sources)
			{
				Parameter parameter = source.Parameters.FirstOrDefault(p => p.Name == REPORT_ID_PARAMETER);
				if (parameter == null)
				{
					source.Parameters.Add(REPORT_ID_PARAMETER, reportId);
				}
				else
				{
					parameter.Value = reportId;
				}
			}
		}

		private static void CollectDataSources(Telerik.Reporting.Report report, List<ObjectDataSource> sources)
		{
			if (report.DataSource is ObjectDataSource own && !sources.Contains(own))
			{
				sources.Add(own);
			}
			foreach (DataItem item in report.Items.Find(typeof(DataItem), true))
			{
				if (item.DataSource is ObjectDataSource ods && !sources.Contains(ods))
				{
					sources.Add(ods);
				}
			}
			foreach (SubReport sub in report.Items.Find(typeof(SubReport), true))
			{
				if (sub.ReportSource is InstanceReportSource irs && irs.ReportDocument is Telerik.Reporting.Report subReport)
				{
					CollectDataSources(subReport, sources);
				}
			}
		}

		/// <summary>
		/// The names of the data classes the report file's data sources read (without namespace).
		/// </summary>
		/// <exception cref="IOException">The file cannot be read.</exception>
		/// <exception cref="UnsupportedVersionException">The file holds no report definition this version reads.</exception>
		public static IList<string> GetDataSources(string fileName)
		{
			XElement root = LoadDefinition(fileName);
			return DataSourceElements(root)
				.Select(e => TypeName((string)e.Attribute("DataSource")))
				.Where(n => !string.IsNullOrEmpty(n))
				.Distinct()
				.ToList();
		}

		/// <summary>
		/// Reads a report from its definition file.
		/// </summary>
		/// <exception cref="IOException">The file cannot be read.</exception>
		/// <exception cref="UnsupportedVersionException">The file holds no report definition this version reads.</exception>
		public static Telerik.Reporting.Report LoadReportFromFile(string fileName)
		{
			XElement root = LoadDefinition(fileName);
			var sources = new Dictionary<string, ObjectDataSource>();
			foreach (XElement e in DataSourceElements(root))
			{
				var source = new ObjectDataSource();
				Fill(source, e, sources);
				if (source.DataSource is string typeName)
				{
					source.DataSource = FindType(typeName) ?? (object)typeName;
				}
				sources[source.Name ?? string.Empty] = source;
			}
			var report = new Telerik.Reporting.Report();
			Fill(report, root, sources);
			return report;
		}

		private static XElement LoadDefinition(string fileName)
		{
			XDocument doc;
			try
			{
				doc = XDocument.Load(fileName);
			}
			catch (XmlException ex)
			{
				throw new UnsupportedVersionException(fileName, ex);
			}
			if (doc.Root == null || doc.Root.Name.LocalName != "Report")
			{
				throw new UnsupportedVersionException(fileName, null);
			}
			return doc.Root;
		}

		private static IEnumerable<XElement> DataSourceElements(XElement root)
		{
			return root.Elements().Where(e => e.Name.LocalName == "DataSources")
				.SelectMany(e => e.Elements()).Where(e => e.Name.LocalName == "ObjectDataSource");
		}

		private static string TypeName(string assemblyQualifiedName)
		{
			if (string.IsNullOrEmpty(assemblyQualifiedName))
			{
				return null;
			}
			string fullName = assemblyQualifiedName.Split(',')[0].Trim();
			return fullName.Substring(fullName.LastIndexOf('.') + 1);
		}

		private static Type FindType(string assemblyQualifiedName)
		{
			Type type = Type.GetType(assemblyQualifiedName, false);
			if (type != null)
			{
				return type;
			}
			string fullName = assemblyQualifiedName.Split(',')[0].Trim();
			return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null);
		}

		/// <summary>
		/// Sets the object's properties from the element's attributes and child elements: a child
		/// named as a list property adds one object per grand-child, one named as another property
		/// sets it to its first grand-child (or, when the property is read-only, fills it).
		/// </summary>
		private static void Fill(object target, XElement element, Dictionary<string, ObjectDataSource> sources)
		{
			Type type = target.GetType();
			foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
			{
				PropertyInfo property = type.GetProperty(attribute.Name.LocalName);
				if (property != null && property.CanWrite && property.GetSetMethod() != null)
				{
					property.SetValue(target, Convert(attribute.Value, property, target, sources), null);
				}
			}
			foreach (XElement child in element.Elements())
			{
				PropertyInfo property = type.GetProperty(child.Name.LocalName);
				if (property == null || child.Name.LocalName == "DataSources")
				{
					continue;
				}
				object current = property.GetValue(target, null);
				if (current is IList list)
				{
					foreach (XElement itemElement in child.Elements())
					{
						object item = Create(itemElement, sources);
						if (item != null)
						{
							list.Add(item);
						}
					}
				}
				else if (property.CanWrite && property.GetSetMethod() != null)
				{
					object value = child.Elements().Select(e => Create(e, sources)).FirstOrDefault(o => o != null);
					if (value != null)
					{
						property.SetValue(target, value, null);
					}
				}
				else if (current != null)
				{
					Fill(current, child, sources);
				}
			}
		}

		private static object Create(XElement element, Dictionary<string, ObjectDataSource> sources)
		{
			Type type = typeof(Telerik.Reporting.Report).Assembly.GetType("Telerik.Reporting." + element.Name.LocalName, false);
			if (type == null || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
			{
				return null;
			}
			object value = Activator.CreateInstance(type);
			Fill(value, element, sources);
			return value;
		}

		private static object Convert(string text, PropertyInfo property, object target, Dictionary<string, ObjectDataSource> sources)
		{
			Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
			if (property.Name == "DataSource" && !(target is ObjectDataSource))
			{
				return sources.TryGetValue(text, out ObjectDataSource source) ? source : (object)text;
			}
			if (type == typeof(string) || type == typeof(object))
			{
				return text;
			}
			if (type.IsEnum)
			{
				return Enum.Parse(type, text, true);
			}
			if (type == typeof(Telerik.Reporting.Drawing.Unit))
			{
				string number = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
				var unitType = (Telerik.Reporting.Drawing.UnitType)Enum.Parse(typeof(Telerik.Reporting.Drawing.UnitType), text.Substring(number.Length).Trim(), true);
				return new Telerik.Reporting.Drawing.Unit(double.Parse(number, CultureInfo.InvariantCulture), unitType);
			}
			if (type == typeof(System.Drawing.Color))
			{
				return System.Drawing.ColorTranslator.FromHtml(text);
			}
			return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// A report file that holds no report definition this version can read.
	/// </summary>
	public class UnsupportedVersionException : Exception
	{
		public UnsupportedVersionException(string fileName, Exception innerException)
			: base("Unsupported report definition: " + fileName, innerException)
		{
		}
	}
}
