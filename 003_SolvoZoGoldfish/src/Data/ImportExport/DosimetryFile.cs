namespace SolvoZo.Goldfish.Data.ImportExport
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public partial class DATAPACKET
    {

        private DATAPACKETMETADATA mETADATAField;

        private DATAPACKETROW[] rOWDATAField;

        private decimal versionField;

        public DATAPACKETMETADATA METADATA
        {
            get { return mETADATAField; }
            set { mETADATAField = value; }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("ROW", IsNullable = false)]
        public DATAPACKETROW[] ROWDATA
        {
            get { return rOWDATAField; }
            set { rOWDATAField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal Version
        {
            get { return versionField; }
            set { versionField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public partial class DATAPACKETMETADATA
    {

        private DATAPACKETMETADATAFIELD[] fIELDSField;

        private object pARAMSField;

        [System.Xml.Serialization.XmlArrayItemAttribute("FIELD", IsNullable = false)]
        public DATAPACKETMETADATAFIELD[] FIELDS
        {
            get { return fIELDSField; }
            set { fIELDSField = value; }
        }

        public object PARAMS
        {
            get { return pARAMSField; }
            set { pARAMSField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public partial class DATAPACKETMETADATAFIELD
    {

        private string attrnameField;

        private string fieldtypeField;

        private ushort wIDTHField;

        private bool wIDTHFieldSpecified;

        private string sUBTYPEField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string attrname
        {
            get { return attrnameField; }
            set { attrnameField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string fieldtype
        {
            get { return fieldtypeField; }
            set { fieldtypeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ushort WIDTH
        {
            get { return wIDTHField; }
            set { wIDTHField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool WIDTHSpecified
        {
            get { return wIDTHFieldSpecified; }
            set { wIDTHFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string SUBTYPE
        {
            get { return sUBTYPEField; }
            set { sUBTYPEField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public partial class DATAPACKETROW
    {

        private string read_orderField;

        private string badgeField;

        private float expField;

        private bool expFieldSpecified;

        private string peakField;

        private string overloadField;

        private string lowbattField;

        private string resetTimeField;

        private string runTimeField;

        private string measTimeField;

        private string readerRecalField;

        private string badgeRecalField;

        private string cal1TimeField;

        private string cal2TimeField;

        private string readerField;

        private float cal1_offsetField;

        private string hasTimeHistoryField;

        private string settingsField;

        private string measDateField;

        private string measTimeTimeField;

        private string max115ExceededField;

        private string dataCheckField;

        private string hasMK4DataField;

        private string notesField;

        private string doseField;

        private float leqField;

        private bool leqFieldSpecified;

        private float est_doseField;

        private bool est_doseFieldSpecified;

        private float selField;

        private bool selFieldSpecified;

        private float lepdField;

        private bool lepdFieldSpecified;

        private float peak_levelField;

        private string cursor1TimeField;

        private string cursor2TimeField;

        private string cursor1TimeStringField;

        private string cursor2TimeStringField;

        private string betweenCursorsStringField;

        private string outsideCursorsStringField;

        private string cursor1ValStringField;

        private string cursor2ValStringField;

        private string betweenCursorsDurationStringField;

        private string outsideCursorsDurationStringField;

        private string hasDualDataField;

        private string timeHistoryCh1Field;

        private string timeHistoryPeakField;

        private string timeHistoryCh2Field;

        private string peak135Field;

        private string peak137Field;

        private string peak140Field;

        private string settings2Field;

        private string is112ADataField;

        private string peakWtgField;

        private string activityXMLField;

        private float cal2_offsetField;

        private bool cal2_offsetFieldSpecified;

        private float lavgField;

        private bool lavgFieldSpecified;

        private float twaField;

        private bool twaFieldSpecified;

        private float est_dose5Field;

        private bool est_dose5FieldSpecified;

        private string dose5Field;

        private float leq2Field;

        private bool leq2FieldSpecified;

        private float sel2Field;

        private bool sel2FieldSpecified;

        private float lepd2Field;

        private bool lepd2FieldSpecified;

        private string dose2Field;

        private string est_dose2Field;

        private float exp2Field;

        private bool exp2FieldSpecified;

        private float est_Exp1Field;

        private bool est_Exp1FieldSpecified;

        private float est_Exp2Field;

        private bool est_Exp2FieldSpecified;

        private string badgeFirmwareField;

        private float lavg2Field;

        private bool lavg2FieldSpecified;

        private float twa2Field;

        private bool twa2FieldSpecified;

        private string dose52Field;

        private float est_dose52Field;

        private bool est_dose52FieldSpecified;

        private string max115TimeField;

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string read_order
        {
            get { return read_orderField; }
            set { read_orderField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string badge
        {
            get { return badgeField; }
            set { badgeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float exp
        {
            get { return expField; }
            set { expField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool expSpecified
        {
            get { return expFieldSpecified; }
            set { expFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string peak
        {
            get { return peakField; }
            set { peakField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string overload
        {
            get { return overloadField; }
            set { overloadField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lowbatt
        {
            get { return lowbattField; }
            set { lowbattField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ResetTime
        {
            get { return resetTimeField; }
            set { resetTimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string RunTime
        {
            get { return runTimeField; }
            set { runTimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MeasTime
        {
            get { return measTimeField; }
            set { measTimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ReaderRecal
        {
            get { return readerRecalField; }
            set { readerRecalField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string BadgeRecal
        {
            get { return badgeRecalField; }
            set { badgeRecalField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Cal1Time
        {
            get { return cal1TimeField; }
            set { cal1TimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Cal2Time
        {
            get { return cal2TimeField; }
            set { cal2TimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string reader
        {
            get { return readerField; }
            set { readerField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float cal1_offset
        {
            get { return cal1_offsetField; }
            set { cal1_offsetField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string hasTimeHistory
        {
            get { return hasTimeHistoryField; }
            set { hasTimeHistoryField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string settings
        {
            get { return settingsField; }
            set { settingsField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MeasDate
        {
            get { return measDateField; }
            set { measDateField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string MeasTimeTime
        {
            get { return measTimeTimeField; }
            set { measTimeTimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string max115Exceeded
        {
            get { return max115ExceededField; }
            set { max115ExceededField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string dataCheck
        {
            get { return dataCheckField; }
            set { dataCheckField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string hasMK4Data
        {
            get { return hasMK4DataField; }
            set { hasMK4DataField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string notes
        {
            get { return notesField; }
            set { notesField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string dose
        {
            get { return doseField; }
            set { doseField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float leq
        {
            get { return leqField; }
            set { leqField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool leqSpecified
        {
            get { return leqFieldSpecified; }
            set { leqFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_dose
        {
            get { return est_doseField; }
            set { est_doseField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_doseSpecified
        {
            get { return est_doseFieldSpecified; }
            set { est_doseFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float sel
        {
            get { return selField; }
            set { selField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool selSpecified
        {
            get { return selFieldSpecified; }
            set { selFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lepd
        {
            get { return lepdField; }
            set { lepdField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lepdSpecified
        {
            get { return lepdFieldSpecified; }
            set { lepdFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float peak_level
        {
            get { return peak_levelField; }
            set { peak_levelField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor1Time
        {
            get { return cursor1TimeField; }
            set { cursor1TimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor2Time
        {
            get { return cursor2TimeField; }
            set { cursor2TimeField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor1TimeString
        {
            get { return cursor1TimeStringField; }
            set { cursor1TimeStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor2TimeString
        {
            get { return cursor2TimeStringField; }
            set { cursor2TimeStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string betweenCursorsString
        {
            get { return betweenCursorsStringField; }
            set { betweenCursorsStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string outsideCursorsString
        {
            get { return outsideCursorsStringField; }
            set { outsideCursorsStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor1ValString
        {
            get { return cursor1ValStringField; }
            set { cursor1ValStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string cursor2ValString
        {
            get { return cursor2ValStringField; }
            set { cursor2ValStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string betweenCursorsDurationString
        {
            get { return betweenCursorsDurationStringField; }
            set { betweenCursorsDurationStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string outsideCursorsDurationString
        {
            get { return outsideCursorsDurationStringField; }
            set { outsideCursorsDurationStringField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string hasDualData
        {
            get { return hasDualDataField; }
            set { hasDualDataField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TimeHistoryCh1
        {
            get { return timeHistoryCh1Field; }
            set { timeHistoryCh1Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TimeHistoryPeak
        {
            get { return timeHistoryPeakField; }
            set { timeHistoryPeakField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TimeHistoryCh2
        {
            get { return timeHistoryCh2Field; }
            set { timeHistoryCh2Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string peak135
        {
            get { return peak135Field; }
            set { peak135Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string peak137
        {
            get { return peak137Field; }
            set { peak137Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string peak140
        {
            get { return peak140Field; }
            set { peak140Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string settings2
        {
            get { return settings2Field; }
            set { settings2Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string is112AData
        {
            get { return is112ADataField; }
            set { is112ADataField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string peakWtg
        {
            get { return peakWtgField; }
            set { peakWtgField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ActivityXML
        {
            get { return activityXMLField; }
            set { activityXMLField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float cal2_offset
        {
            get { return cal2_offsetField; }
            set { cal2_offsetField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool cal2_offsetSpecified
        {
            get { return cal2_offsetFieldSpecified; }
            set { cal2_offsetFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lavg
        {
            get { return lavgField; }
            set { lavgField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lavgSpecified
        {
            get { return lavgFieldSpecified; }
            set { lavgFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float twa
        {
            get { return twaField; }
            set { twaField = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool twaSpecified
        {
            get { return twaFieldSpecified; }
            set { twaFieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_dose5
        {
            get { return est_dose5Field; }
            set { est_dose5Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_dose5Specified
        {
            get { return est_dose5FieldSpecified; }
            set { est_dose5FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string dose5
        {
            get { return dose5Field; }
            set { dose5Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float leq2
        {
            get { return leq2Field; }
            set { leq2Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool leq2Specified
        {
            get { return leq2FieldSpecified; }
            set { leq2FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float sel2
        {
            get { return sel2Field; }
            set { sel2Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool sel2Specified
        {
            get { return sel2FieldSpecified; }
            set { sel2FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lepd2
        {
            get { return lepd2Field; }
            set { lepd2Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lepd2Specified
        {
            get { return lepd2FieldSpecified; }
            set { lepd2FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string dose2
        {
            get { return dose2Field; }
            set { dose2Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string est_dose2
        {
            get { return est_dose2Field; }
            set { est_dose2Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float exp2
        {
            get { return exp2Field; }
            set { exp2Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool exp2Specified
        {
            get { return exp2FieldSpecified; }
            set { exp2FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_Exp1
        {
            get { return est_Exp1Field; }
            set { est_Exp1Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_Exp1Specified
        {
            get { return est_Exp1FieldSpecified; }
            set { est_Exp1FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_Exp2
        {
            get { return est_Exp2Field; }
            set { est_Exp2Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_Exp2Specified
        {
            get { return est_Exp2FieldSpecified; }
            set { est_Exp2FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string badgeFirmware
        {
            get { return badgeFirmwareField; }
            set { badgeFirmwareField = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float lavg2
        {
            get { return lavg2Field; }
            set { lavg2Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool lavg2Specified
        {
            get { return lavg2FieldSpecified; }
            set { lavg2FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float twa2
        {
            get { return twa2Field; }
            set { twa2Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool twa2Specified
        {
            get { return twa2FieldSpecified; }
            set { twa2FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string dose52
        {
            get { return dose52Field; }
            set { dose52Field = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public float est_dose52
        {
            get { return est_dose52Field; }
            set { est_dose52Field = value; }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool est_dose52Specified
        {
            get { return est_dose52FieldSpecified; }
            set { est_dose52FieldSpecified = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute(DataType = "integer")]
        public string max115Time
        {
            get { return max115TimeField; }
            set { max115TimeField = value; }
        }
    }
}
