/*
 * Supplies one noise measurement's data to a Telerik report. Scalar properties look up named
 * acoustic values on Measurement and return NaN when a value is absent. Integrator properties find
 * integrator 1 to 4 by number and read that integrator's suffixed values. The constructor that
 * takes an id rebuilds a stored instance from ReportDataManager; every bound property then reads
 * through Measurement, so Measurement must be set before any of them is read. SummarySubReport
 * builds a sub-report on first use by laying out summary panels side by side in an 18 cm detail
 * section, each panel being a title over name/value rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;

using Telerik.Reporting;
using Telerik.Reporting.Drawing;

using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Data.Calculation;

using SolvoZo.Localisation;


namespace SolvoZo.Goldfish.Report
{
	public class MeasurementBasicReportData : SolvoZo.Betta.Report.ReportData
	{
        /// <summary>
        /// Cached summary sub-report. It stays null until SummarySubReport is first read, and the
        /// id constructor does not copy it, so each rebuilt instance lays it out again.
        /// </summary>
        private InstanceReportSource summarySubReport;       

		public Goldfish.Data.GoldfishMeasurement Measurement { get; set; }
		public bool HasOctave { get; set; }
		public bool HasThirdOctave { get; set; }
		public Calibration CalibrationBefore { get; set; }
		public Calibration CalibrationAfter { get; set; }

        public SolvoZo.Betta.Data.SummaryViewInfo SummaryView { get; set; }

        public string QRCodeData { get; set; }

        public byte[] LocationImage { get; set; }
        public string LocationAddress { get; set; }

		public MeasurementBasicReportData()
		{
		}
	
		/// <summary>
		/// Loads the stored instance for reportId and copies it field by field. CopyFrom covers the
		/// base ReportData fields, and this class's own properties are copied one by one. A
		/// property added to this class must also be copied here, or it is lost for reports built
		/// from an id.
		/// </summary>
		public MeasurementBasicReportData(int reportId)
		{
			MeasurementBasicReportData data = Betta.Report.ReportDataManager.Get<MeasurementBasicReportData>(reportId);

			this.CopyFrom(data);
			this.Measurement = data.Measurement;
			this.HasOctave = data.HasOctave;
			this.HasThirdOctave = data.HasThirdOctave;
			this.CalibrationBefore = data.CalibrationBefore;
			this.CalibrationAfter = data.CalibrationAfter;
            this.SummaryView = data.SummaryView;
            this.QRCodeData = data.QRCodeData;
            this.LocationImage = data.LocationImage;
            this.LocationAddress = data.LocationAddress;

		}

		public string Name
		{
			get { return Measurement.Name; }
		}

		public override TimeSpan Duration
		{
			get { return Measurement.Duration; }
		}

		/// <summary>
		/// Person, Place and Project read from the stored instance for reportId, not from this
		/// instance's Measurement, so they can be called even on an instance built with the
		/// parameterless constructor.
		/// </summary>
		public Person Person(int reportId)
		{
            Betta.Report.ReportData data = Betta.Report.ReportDataManager.Get<MeasurementBasicReportData>(reportId);
			
			return ((MeasurementBasicReportData)data).Measurement.Person;
		}

		public Place Place(int reportId)
		{
			MeasurementBasicReportData data = Betta.Report.ReportDataManager.Get<MeasurementBasicReportData>(reportId);
			
			return data.Measurement.Place;
		}

		public Project Project(int reportId)
		{
			MeasurementBasicReportData data = Betta.Report.ReportDataManager.Get<MeasurementBasicReportData>(reportId);
			
			return data.Measurement.Project;
		}

        /// <summary>
        /// Built once: SummaryView is read on the first access, so later changes to SummaryView do
        /// not reach the cached sub-report. The fonts are overridden only after the layout has
        /// created all its items.
        /// </summary>
        public InstanceReportSource SummarySubReport
        {
            get
            {
                if (summarySubReport == null)
                {
                    Telerik.Reporting.Report r = new Telerik.Reporting.Report();

                    CreateSummaryReport(r, this.SummaryView);

                    Betta.Report.Helper.OverrideFonts(r);
                    
                    summarySubReport = new Telerik.Reporting.InstanceReportSource();
                    summarySubReport.ReportDocument = r;
                }
                return summarySubReport;
            }
        }

		/// <summary>
		/// PadRight pads to at least 100 characters with spaces; longer strings come back
		/// unchanged. For example, a 20-character code gets 80 trailing spaces.
		/// </summary>
		public string MeasurementCodeQR
		{
			get { return QRCodeData.PadRight(100, ' '); }
		}

        /// <summary>
        /// Panels are placed left to right, and width tracks the next free left edge in cm. Panels
        /// 1 to 4 are always tried; 5 and 6 are added only while width is below the 18 cm report
        /// width. Each filled panel adds 4.5 cm, so four filled panels reach 18 and panels 5 and 6
        /// are skipped. If one of the first four is empty, width is 13.5, panel 5 fits, and the
        /// width then reaches 18, so panel 6 is skipped.
        /// </summary>
        private void CreateSummaryReport(Telerik.Reporting.Report report, SolvoZo.Betta.Data.SummaryViewInfo summary)
        {
            report.Width = Unit.Cm(18);

            DetailSection detail = new DetailSection();
            detail.Style.Font.Name = "Tahoma"; 

            double width = 0;

            AddSummaryPanel(summary.Panel1, detail, ref width);
            AddSummaryPanel(summary.Panel2, detail, ref width);
            AddSummaryPanel(summary.Panel3, detail, ref width);
            AddSummaryPanel(summary.Panel4, detail, ref width);
            if (width < report.Width.Value)
                AddSummaryPanel(summary.Panel5, detail, ref width);
            if (width < report.Width.Value)
                AddSummaryPanel(summary.Panel6, detail, ref width);

            report.Items.Add(detail);
        }

        /// <summary>
        /// Adds a title box and one row per available value at leftPos. leftPos advances only when
        /// at least one row was added, so an empty panel leaves its slot to the next one. A null
        /// panel adds nothing.
        /// </summary>
        private void AddSummaryPanel(SolvoZo.Betta.Data.SummaryViewInfo.Panel panelInfo, DetailSection detail, ref double leftPos)
        {
            if (panelInfo != null)
            {
                TextBox titleBox = null;
                Integrator integrator = null;

                if (!string.IsNullOrEmpty(panelInfo.Title))
                {
                    string panelTitle;
                    // A title of the form "Integrator<n>" binds the panel to integrator n, and
                    // only the last character is read, so "Integrator2" gives 2. If the
                    // measurement has no such integrator, the whole panel is left out and leftPos
                    // does not move.
                    if (panelInfo.Title.StartsWith("Integrator") && char.IsDigit(panelInfo.Title.Last()))
                    {
                        integrator = Integrator.GetIntegratorByNumber((int)Char.GetNumericValue(panelInfo.Title.Last()), Measurement.Integrators);
                        if (integrator == null)
                            return;
                        panelTitle = integrator.FriendlyName;
                        // An integrator whose friendly name is the custom label gets the formatted
                        // integrator-summary title instead of the bare label.
                        if (panelTitle == SolvoZo.Goldfish.Languages.Language.Custom)
                            panelTitle = string.Format(SolvoZo.Goldfish.Languages.Language.IntegratorSummary, SolvoZo.Goldfish.Languages.Language.Custom);
                    }
                    else
                        panelTitle = StringManager.GetString(panelInfo.Title);

                    titleBox = new TextBox();
                    titleBox.Location = new PointU(Unit.Cm(0 + leftPos), Unit.Cm(0));
                    titleBox.Size = new SizeU(Unit.Cm(4.3), Unit.Cm(0.6));
                    titleBox.Style.Font.Bold = true;
                    titleBox.Style.TextAlign = HorizontalAlign.Center;
                    titleBox.Style.VerticalAlign = VerticalAlign.Middle;
                    titleBox.Style.BackgroundColor = Color.Gainsboro;
                    titleBox.Style.BorderColor.Default = Color.Black;
                    titleBox.Style.BorderStyle.Default = BorderType.Dashed;
                    titleBox.Value = panelTitle;
                    detail.Items.Add(titleBox);
                }

                // Rows start 0.6 cm down, just under the 0.6 cm-high title box, and each added row
                // moves the next one down by another 0.6 cm.
                double topPos = 0.6;
                bool hasAddedItems = false;
                foreach (Betta.Data.SummaryViewInfo.Panel.OptionalDataType dataType in panelInfo.DataTypes)
                {
                    // A data type with a culture condition is shown only when
                    // CheckCultureCondition passes; one with no condition is always shown.
                    if (string.IsNullOrEmpty(dataType.CultureCondition) || dataType.CheckCultureCondition())
                    {
                        bool hasAddedItem = AddSummaryValue(dataType.Primary, dataType.Secondary, detail, leftPos, topPos, integrator);
                        hasAddedItems |= hasAddedItem;
                        if (hasAddedItem)
                            topPos += 0.6;
                    }
                }

                // A filled panel takes 4.5 cm: its boxes are 4.3 cm wide (a 2.5 cm name plus a 1.8
                // cm value), leaving a 0.2 cm gap. If no row was added, the title box is removed
                // so an empty panel leaves nothing behind.
                if (hasAddedItems)
                {
                    leftPos += 4.5;
                    // The last two items are the name and value boxes of this panel's final row; a
                    // dashed bottom border on them closes off the panel.
                    if (detail.Items.Count > 2)
                    {
                        detail.Items[detail.Items.Count - 2].Style.BorderStyle.Bottom = BorderType.Dashed;
                        detail.Items[detail.Items.Count - 1].Style.BorderStyle.Bottom = BorderType.Dashed;
                    }
                }
                else if (titleBox != null)
                    detail.Items.Remove(titleBox);
            }
        }

        /// <summary>
        /// Adds one name/value row for the first of the two value names the measurement has.
        /// Returns whether a row was added, and the caller moves topPos down only on true.
        /// </summary>
        private bool AddSummaryValue(string name1, string name2, DetailSection detail, double leftPos, double topPos, Integrator integrator)
        {
            // In an integrator panel, "LAeq" is swapped for the integrator's Leq type name and
            // every other name gets the integrator's suffix, for example "Dose" plus the suffix.
            // The "LAeq" check runs on the unsuffixed name.
            if (integrator != null)
            {
                if (name1 == "LAeq")
                    name1 = integrator.LeqTypeString;
                else
                    name1 += integrator.AppendTypeString;
                if (name2 == "LAeq")
                    name2 = integrator.LeqTypeString;
                else
                    name2 += integrator.AppendTypeString;
            }
            // The primary name is tried first and the secondary one is the fallback. If neither
            // exists, nothing is added and false is returned.
            AcousticValue value = Measurement.GetValue(name1);
            if (value == null)
                value = Measurement.GetValue(name2);
            if (value != null)
            {
                // The integrator suffix is stripped from the display label before localisation, so
                // integrator rows share their labels with the plain measurement rows.
                string name_it = value.Name;
                if (integrator != null && integrator.AppendTypeString != "")
                    name_it = name_it.Replace(integrator.AppendTypeString, "");
                name_it = StringManager.GetString(name_it);
                TextBox nameTextBox = new TextBox()
                {
                    Location = new PointU(Unit.Cm(0 + leftPos), Unit.Cm(0 + topPos)),
                        Size = new SizeU(Unit.Cm(2.5), Unit.Cm(0.6)),
                        CanGrow = false,
                        Value = name_it
                };
                nameTextBox.Style.VerticalAlign = VerticalAlign.Middle;
                nameTextBox.Style.Padding.Left = Unit.Cm(0.2);
                nameTextBox.Style.BorderColor.Left = Color.Black;
                nameTextBox.Style.BorderStyle.Left = BorderType.Dashed;
                detail.Items.Add(nameTextBox);

                String valueString = "";
                // A dB value shows one decimal, so 85.24 becomes "85.2 dB". A name ending in
                // "MaxTime" holds date/time text, which is parsed in the internal culture and
                // shown as a short time. Any other value shows up to three decimals, so 0.12345
                // becomes "0.123" and 2 becomes "2.0", followed by its units.
                if (value.Units == "dB")
                {
                    valueString = ValueHelper.ToSingle(value).ToString("0.0") + " " + value.Units;
                }
                else if (value.Name.EndsWith("MaxTime"))
                {
                    valueString = DateTime.Parse(value.Value.ToString(), Converter.INTERNAL_CULTURE).ToShortTimeString();
                }
                else
                {
                    valueString = ValueHelper.ToSingle(value).ToString("0.0##") + " " + value.Units;
                }

                // The value box starts at 2.5 cm, immediately right of the name box, and is
                // right-aligned so the numbers line up within the panel.
                TextBox valueTextBox = new TextBox()
                {
                    Location = new PointU(Unit.Cm(2.5 + leftPos), Unit.Cm(0 + topPos)),
                        Size = new SizeU(Unit.Cm(1.8), Unit.Cm(0.6)),
                        Value = valueString
                };
                valueTextBox.Style.TextAlign = HorizontalAlign.Right;
                valueTextBox.Style.VerticalAlign = VerticalAlign.Middle;
                valueTextBox.Style.Padding.Right = Unit.Cm(0.2);
                valueTextBox.Style.BorderColor.Right = Color.Black;
                valueTextBox.Style.BorderStyle.Right = BorderType.Dashed;
                detail.Items.Add(valueTextBox);

                return true;
            }
            return false;
        }

		public string Instrument2
		{
			get{ return Measurement.Instrument2; }
		}

		public float LAeq
		{
			get { return GetDetailsValue("LAeq"); }
		}
		public float LCeq
		{
			get { return GetDetailsValue("LCeq"); }
		}
		public float LZeq
		{
			get { return GetDetailsValue("LZeq"); }
		}

        public float LAeqI
        {
            get { return GetDetailsValue("LAeqI"); }
        }

		public float LAE
		{
			get { return GetDetailsValue("LAE"); }
		}
		public float LCE
		{
			get { return GetDetailsValue("LCE"); }
		}
		public float LZE
		{
			get { return GetDetailsValue("LZE"); }
		}

		public float LAPeak
		{
			get { return GetDetailsValue("LAPeak"); }
		}
		public float LCPeak
		{
			get { return GetDetailsValue("LCPeak"); }
		}
		public float LZPeak
		{
			get { return GetDetailsValue("LZPeak"); }
		}

		public float LASMax
		{
			get { return GetDetailsValue("LASMax"); }
		}
		public float LAFMax
		{
			get { return GetDetailsValue("LAFMax"); }
		}
		public float LAIMax
		{
			get { return GetDetailsValue("LAIMax"); }
		}

		public float LCSMax
		{
			get { return GetDetailsValue("LCSMax"); }
		}
		public float LCFMax
		{
			get { return GetDetailsValue("LCFMax"); }
		}
		public float LCIMax
		{
			get { return GetDetailsValue("LCIMax"); }
		}

		public float LZSMax
		{
			get { return GetDetailsValue("LZSMax"); }
		}
		public float LZFMax
		{
			get { return GetDetailsValue("LZFMax"); }
		}
		public float LZIMax
		{
			get { return GetDetailsValue("LZIMax"); }
		}
		
		public float LASMin
		{
			get { return GetDetailsValue("LASMin"); }
		}
		public float LAFMin
		{
			get { return GetDetailsValue("LAFMin"); }
		}
		public float LAIMin
		{
			get { return GetDetailsValue("LAIMin"); }
		}
		
		public float LCSMin
		{
			get { return GetDetailsValue("LCSMin"); }
		}
		public float LCFMin
		{
			get { return GetDetailsValue("LCFMin"); }
		}
		public float LCIMin
		{
			get { return GetDetailsValue("LCIMin"); }
		}
		
		public float LZSMin
		{
			get { return GetDetailsValue("LZSMin"); }
		}
		public float LZFMin
		{
			get { return GetDetailsValue("LZFMin"); }
		}
		public float LZIMin
		{
			get { return GetDetailsValue("LZIMin"); }
		}

		public float LAFT3eq
		{
			get { return GetDetailsValue("LAFT3eq"); }
		}
		public float LAFT5eq
		{
			get { return GetDetailsValue("LAFT5eq"); }
		}
		
		public float LAIT3eq
		{
			get { return GetDetailsValue("LAIT3eq"); }
		}
		public float LAIT5eq
		{
			get { return GetDetailsValue("LAIT5eq"); }
		}

		public float Ln1
		{
			get { return GetDetailsValue("Ln1"); }
		}
		public float Ln2
		{
			get { return GetDetailsValue("Ln2"); }
		}
		public float Ln3
		{
			get { return GetDetailsValue("Ln3"); }
		}
		public float Ln4
		{
			get { return GetDetailsValue("Ln4"); }
		}
		public float Ln5
		{
			get { return GetDetailsValue("Ln5"); }
		}
		public float Ln6
		{
			get { return GetDetailsValue("Ln6"); }
		}
		public float Ln7
		{
			get { return GetDetailsValue("Ln7"); }
		}
		public float Ln8
		{
			get { return GetDetailsValue("Ln8"); }
		}
		public float Ln9
		{
			get { return GetDetailsValue("Ln9"); }
		}
		public float Ln10
		{
			get { return GetDetailsValue("Ln10"); }
		}
		public float Ln11
		{
			get { return GetDetailsValue("Ln11"); }
		}
		public float Ln12
		{
			get { return GetDetailsValue("Ln12"); }
		}
		public float Ln13
		{
			get { return GetDetailsValue("Ln13"); }
		}
		public float Ln14
		{
			get { return GetDetailsValue("Ln14"); }
		}

		/// <summary>
		/// The numbered properties here and below delegate to GetIntegratorValue, which gives NaN
		/// when the measurement has no integrator with that number.
		/// </summary>
		public float Lavg1
		{
			get { return GetIntegratorValue("Lavg", 1); }
		}
		public float Lavg2
		{
			get { return GetIntegratorValue("Lavg", 2); }
		}
		public float Lavg3
		{
			get { return GetIntegratorValue("Lavg", 3); }
		}
		public float Lavg4
		{
			get { return GetIntegratorValue("Lavg", 4); }
		}

		public float TWA1
		{
			get { return GetIntegratorValue("TWA", 1); }
		}
		public float TWA2
		{
			get { return GetIntegratorValue("TWA", 2); }
		}
		public float TWA3
		{
			get { return GetIntegratorValue("TWA", 3); }
		}
		public float TWA4
		{
			get { return GetIntegratorValue("TWA", 4); }
		}

		public float Dose1
		{
			get { return GetIntegratorValue("Dose", 1); }
		}
		public float Dose2
		{
			get { return GetIntegratorValue("Dose", 2); }
		}
		public float Dose3
		{
			get { return GetIntegratorValue("Dose", 3); }
		}
		public float Dose4
		{
			get { return GetIntegratorValue("Dose", 4); }
		}

		public float EstDose1
		{
            get { return GetIntegratorValue("EstDose", 1); }
		}
		public float EstDose2
		{
            get { return GetIntegratorValue("EstDose", 2); }
		}
		public float EstDose3
		{
            get { return GetIntegratorValue("EstDose", 3); }
		}
		public float EstDose4
		{
            get { return GetIntegratorValue("EstDose", 4); }
		}

		public float Exposure1
		{
			get { return GetIntegratorValue("Exposure", 1); }
		}
		public float Exposure2
		{
			get { return GetIntegratorValue("Exposure", 2); }
		}
		public float Exposure3
		{
			get { return GetIntegratorValue("Exposure", 3); }
		}
		public float Exposure4
		{
			get { return GetIntegratorValue("Exposure", 4); }
		}

		public float EstExposure1
		{
			get { return GetIntegratorValue("EstExposure", 1); }
		}
		public float EstExposure2
		{
			get { return GetIntegratorValue("EstExposure", 2); }
		}
		public float EstExposure3
		{
			get { return GetIntegratorValue("EstExposure", 3); }
		}
		public float EstExposure4
		{
			get { return GetIntegratorValue("EstExposure", 4); }
		}
		/// <summary>
		/// A new IntegratorData is created on every read; the result is null when the measurement
		/// has no integrator 1. Integrator2 to Integrator4 follow the same pattern.
		/// </summary>
		public IntegratorData Integrator1
		{
			get
			{
				Integrator integrator = Integrator.GetIntegratorByNumber(1, Measurement.Integrators);
				if (integrator != null)
				{
					return new IntegratorData(Measurement, 1, integrator);
				}
				return null;
			}
		}
		public IntegratorData Integrator2
		{
			get
			{
				Integrator integrator =  Integrator.GetIntegratorByNumber(2, Measurement.Integrators);
				if (integrator != null)
				{
					return new IntegratorData(Measurement, 2, integrator);
				}
				return null;
			}
		}
		public IntegratorData Integrator3
		{
			get
			{
				Integrator integrator =  Integrator.GetIntegratorByNumber(3, Measurement.Integrators);
				if (integrator != null)
				{
					return new IntegratorData(Measurement, 3, integrator);
				}
				return null;
			}
		}
		public IntegratorData Integrator4
		{
			get
			{
				Integrator integrator =  Integrator.GetIntegratorByNumber(4, Measurement.Integrators);
				if (integrator != null)
				{
					return new IntegratorData(Measurement, 4, integrator);
				}
				return null;
			}
		}

		/// <summary>
		/// Never null: BuildIntegratorList returns the default LAeq rows even when integrator 1
		/// does not exist.
		/// </summary>
		public List<IntegratorItem> Integrator1List
		{
			get 
			{
				Integrator integrator = Integrator.GetIntegratorByNumber(1, Measurement.Integrators);
				return BuildIntegratorList(integrator); 
			}
		}

		public List<IntegratorItem> Integrator2List
		{
			get 
			{
				Integrator integrator = Integrator.GetIntegratorByNumber(2, Measurement.Integrators);
				return BuildIntegratorList(integrator); 
			}
		}

		public List<IntegratorItem> Integrator3List
		{
			get 
			{
				Integrator integrator = Integrator.GetIntegratorByNumber(3, Measurement.Integrators);
				return BuildIntegratorList(integrator); 
			}
		}

		public List<IntegratorItem> Integrator4List
		{
			get 
			{
				Integrator integrator = Integrator.GetIntegratorByNumber(4, Measurement.Integrators);
				return BuildIntegratorList(integrator); 
			}
		}
        
		/// <summary>
		/// Chooses the rows by integrator kind. Lavg integrators read suffixed values; other
		/// C-weighted integrators show LCeq and C-A. Everything else, including a null integrator,
		/// gets the measurement-wide LAeq, LEPd, Dose and LAE. Values are formatted "0.0", so a
		/// missing one shows as the culture's NaN symbol, for example "NaN dB".
		/// </summary>
		private List<IntegratorItem> BuildIntegratorList(Integrator integrator)
		{
			List<IntegratorItem> list = new List<IntegratorItem>();

			if (integrator != null && integrator.IsLavgIntegrator)
			{
				list.Add(new IntegratorItem(){ Name = SolvoZo.Goldfish.Languages.Language.Lavg, Value = GetDetailsValue("Lavg" + integrator.AppendTypeString).ToString("0.0") + " dB" });
				list.Add(new IntegratorItem(){ Name = SolvoZo.Goldfish.Languages.Language.TWA, Value = GetDetailsValue("TWA" + integrator.AppendTypeString).ToString("0.0") + " dB" });
				list.Add(new IntegratorItem(){ Name = SolvoZo.Goldfish.Languages.Language.Dose, Value = GetDetailsValue("Dose" + integrator.AppendTypeString).ToString("0.0") + " %" });
				list.Add(new IntegratorItem(){ Name = SolvoZo.Goldfish.Languages.Language.EstDose, Value = GetDetailsValue("EstDose" + integrator.AppendTypeString).ToString("0.0") + " %" });
			}
            else if (integrator != null && integrator.freqWeighting == FrequencyWeighting.C)
            {
                // These C-weighted rows read the unsuffixed measurement values, not values tied to
                // this integrator.
                list.Add(new IntegratorItem() { Name = "LCeq", Value = GetDetailsValue("LCeq").ToString("0.0") + " dB" });
                list.Add(new IntegratorItem() { Name = "C-A", Value = GetDetailsValue("C-A").ToString("0.0") + " dB" });
            }
            else
			{
				list.Add(new IntegratorItem(){ Name = "LAeq", Value = GetDetailsValue("LAeq").ToString("0.0") + " dB" });
				list.Add(new IntegratorItem(){ Name = SolvoZo.Goldfish.Languages.Language.LEPd, Value = GetDetailsValue("LEPd").ToString("0.0") + " dB" });
				list.Add(new IntegratorItem(){ Name = SolvoZo.Goldfish.Languages.Language.Dose, Value = GetDetailsValue("Dose").ToString("0.0") + " %" });
				list.Add(new IntegratorItem(){ Name = "LAE", Value = GetDetailsValue("LAE").ToString("0.0") + " dB" });
			}

			return list;
		}

		/// <summary>
		/// Returns NaN rather than 0 when the measurement lacks the named value, so the report can
		/// show a missing reading as missing.
		/// </summary>
		private float GetDetailsValue(string name)
		{
			AcousticValue value = Measurement.GetValue(name);
			if (value != null)
			{
				return ValueHelper.ToSingle(value);
			}
			return float.NaN;
		}

		/// <summary>
		/// Builds the key from the integrator's suffix: "TWA" with number 2 looks up "TWA" plus
		/// integrator 2's suffix. If there is no integrator with that number, the result is NaN
		/// without any lookup.
		/// </summary>
		private float GetIntegratorValue(string name, int number)
		{
			Integrator integrator = Integrator.GetIntegratorByNumber(number, Measurement.Integrators);
			if (integrator != null)
			{
                return GetDetailsValue(name + integrator.AppendTypeString);
			}
			return float.NaN;
		}
	}
}
