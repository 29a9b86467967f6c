namespace SolvoZo.Squid.Languages {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public class CommandLine {
        
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new SolvoZo.Localisation.CustomResourceManager("SolvoZo.Squid.Languages.CommandLine", typeof(CommandLine).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string CmdBackupErrorFilesExist {
            get {
                return ResourceManager.GetString("CmdBackupErrorFilesExist", resourceCulture);
            }
        }
        
        public static string CmdBackupErrorInvalidDestinationFolder {
            get {
                return ResourceManager.GetString("CmdBackupErrorInvalidDestinationFolder", resourceCulture);
            }
        }
        
        public static string CmdBackupErrorMissingDestination {
            get {
                return ResourceManager.GetString("CmdBackupErrorMissingDestination", resourceCulture);
            }
        }
        
        public static string CmdBackupHelp {
            get {
                return ResourceManager.GetString("CmdBackupHelp", resourceCulture);
            }
        }
        
        public static string CmdBackupSuccessful {
            get {
                return ResourceManager.GetString("CmdBackupSuccessful", resourceCulture);
            }
        }
        
        public static string CmdDownloadErrorMissingArguments {
            get {
                return ResourceManager.GetString("CmdDownloadErrorMissingArguments", resourceCulture);
            }
        }
        
        public static string CmdDownloadFromMissing {
            get {
                return ResourceManager.GetString("CmdDownloadFromMissing", resourceCulture);
            }
        }
        
        public static string CmdDownloadHelp {
            get {
                return ResourceManager.GetString("CmdDownloadHelp", resourceCulture);
            }
        }
        
        public static string CmdDownloadNoInstrument {
            get {
                return ResourceManager.GetString("CmdDownloadNoInstrument", resourceCulture);
            }
        }
        
        public static string CmdDownloadSuccessful {
            get {
                return ResourceManager.GetString("CmdDownloadSuccessful", resourceCulture);
            }
        }
        
        public static string CmdDownloadUnrecognisedType {
            get {
                return ResourceManager.GetString("CmdDownloadUnrecognisedType", resourceCulture);
            }
        }
        
        public static string CmdErrorUnrecognised {
            get {
                return ResourceManager.GetString("CmdErrorUnrecognised", resourceCulture);
            }
        }
        
        public static string CmdExportErrorEndDateFormat {
            get {
                return ResourceManager.GetString("CmdExportErrorEndDateFormat", resourceCulture);
            }
        }
        
        public static string CmdExportErrorExpectedEnding {
            get {
                return ResourceManager.GetString("CmdExportErrorExpectedEnding", resourceCulture);
            }
        }
        
        public static string CmdExportErrorExpectedFrom {
            get {
                return ResourceManager.GetString("CmdExportErrorExpectedFrom", resourceCulture);
            }
        }
        
        public static string CmdExportErrorExpectedStarting {
            get {
                return ResourceManager.GetString("CmdExportErrorExpectedStarting", resourceCulture);
            }
        }
        
        public static string CmdExportErrorExpectedTo {
            get {
                return ResourceManager.GetString("CmdExportErrorExpectedTo", resourceCulture);
            }
        }
        
        public static string CmdExportErrorExpectedTypeof {
            get {
                return ResourceManager.GetString("CmdExportErrorExpectedTypeof", resourceCulture);
            }
        }
        
        public static string CmdExportErrorInvalidExportType {
            get {
                return ResourceManager.GetString("CmdExportErrorInvalidExportType", resourceCulture);
            }
        }
        
        public static string CmdExportErrorInvalidFilePath {
            get {
                return ResourceManager.GetString("CmdExportErrorInvalidFilePath", resourceCulture);
            }
        }
        
        public static string CmdExportErrorInvalidMeasurementType {
            get {
                return ResourceManager.GetString("CmdExportErrorInvalidMeasurementType", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingArguments {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingArguments", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingEndDate {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingEndDate", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingEnding {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingEnding", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingFileName {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingFileName", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingFilePath {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingFilePath", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingFrom {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingFrom", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingInstrument {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingInstrument", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingMeasurementType {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingMeasurementType", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingStartDate {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingStartDate", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingStarting {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingStarting", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingTo {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingTo", resourceCulture);
            }
        }
        
        public static string CmdExportErrorMissingTypeof {
            get {
                return ResourceManager.GetString("CmdExportErrorMissingTypeof", resourceCulture);
            }
        }
        
        public static string CmdExportErrorStartDateFormat {
            get {
                return ResourceManager.GetString("CmdExportErrorStartDateFormat", resourceCulture);
            }
        }
        
        public static string CmdExportHelp {
            get {
                return ResourceManager.GetString("CmdExportHelp", resourceCulture);
            }
        }
        
        public static string CmdExportSuccessful {
            get {
                return ResourceManager.GetString("CmdExportSuccessful", resourceCulture);
            }
        }
        
        public static string CmdFlightCorrelationHelp {
            get {
                return ResourceManager.GetString("CmdFlightCorrelationHelp", resourceCulture);
            }
        }
        
        public static string CmdImportErrorExpectedFrom {
            get {
                return ResourceManager.GetString("CmdImportErrorExpectedFrom", resourceCulture);
            }
        }
        
        public static string CmdImportErrorExpectedTo {
            get {
                return ResourceManager.GetString("CmdImportErrorExpectedTo", resourceCulture);
            }
        }
        
        public static string CmdImportErrorExpectedTypeof {
            get {
                return ResourceManager.GetString("CmdImportErrorExpectedTypeof", resourceCulture);
            }
        }
        
        public static string CmdImportErrorInvalidImportType {
            get {
                return ResourceManager.GetString("CmdImportErrorInvalidImportType", resourceCulture);
            }
        }
        
        public static string CmdImportErrorInvalidMeasurementType {
            get {
                return ResourceManager.GetString("CmdImportErrorInvalidMeasurementType", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingArguments {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingArguments", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingFileExtension {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingFileExtension", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingFilePath {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingFilePath", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingFrom {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingFrom", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingInstrument {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingInstrument", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingMeasurementType {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingMeasurementType", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingTo {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingTo", resourceCulture);
            }
        }
        
        public static string CmdImportErrorMissingTypeof {
            get {
                return ResourceManager.GetString("CmdImportErrorMissingTypeof", resourceCulture);
            }
        }
        
        public static string CmdImportHelp {
            get {
                return ResourceManager.GetString("CmdImportHelp", resourceCulture);
            }
        }
        
        public static string CmdImportSuccessful {
            get {
                return ResourceManager.GetString("CmdImportSuccessful", resourceCulture);
            }
        }
        
        public static string CmdLineHelp {
            get {
                return ResourceManager.GetString("CmdLineHelp", resourceCulture);
            }
        }
        
        public static string CmdNTPSyncHelp {
            get {
                return ResourceManager.GetString("CmdNTPSyncHelp", resourceCulture);
            }
        }
        
        public static string CmdReportErrorEndDateFormat {
            get {
                return ResourceManager.GetString("CmdReportErrorEndDateFormat", resourceCulture);
            }
        }
        
        public static string CmdReportErrorExpectedAircraft {
            get {
                return ResourceManager.GetString("CmdReportErrorExpectedAircraft", resourceCulture);
            }
        }
        
        public static string CmdReportErrorExpectedEnding {
            get {
                return ResourceManager.GetString("CmdReportErrorExpectedEnding", resourceCulture);
            }
        }
        
        public static string CmdReportErrorExpectedFrom {
            get {
                return ResourceManager.GetString("CmdReportErrorExpectedFrom", resourceCulture);
            }
        }
        
        public static string CmdReportErrorExpectedGroup {
            get {
                return ResourceManager.GetString("CmdReportErrorExpectedGroup", resourceCulture);
            }
        }
        
        public static string CmdReportErrorExpectedStarting {
            get {
                return ResourceManager.GetString("CmdReportErrorExpectedStarting", resourceCulture);
            }
        }
        
        public static string CmdReportErrorExpectedTo {
            get {
                return ResourceManager.GetString("CmdReportErrorExpectedTo", resourceCulture);
            }
        }
        
        public static string CmdReportErrorIncorrectReportType {
            get {
                return ResourceManager.GetString("CmdReportErrorIncorrectReportType", resourceCulture);
            }
        }
        
        public static string CmdReportErrorInvalidAircraftType {
            get {
                return ResourceManager.GetString("CmdReportErrorInvalidAircraftType", resourceCulture);
            }
        }
        
        public static string CmdReportErrorInvalidFilePath {
            get {
                return ResourceManager.GetString("CmdReportErrorInvalidFilePath", resourceCulture);
            }
        }
        
        public static string CmdReportErrorInvalidGroupNumber {
            get {
                return ResourceManager.GetString("CmdReportErrorInvalidGroupNumber", resourceCulture);
            }
        }
        
        public static string CmdReportErrorInvalidInstrument {
            get {
                return ResourceManager.GetString("CmdReportErrorInvalidInstrument", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingAircraft {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingAircraft", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingAircraftType {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingAircraftType", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingArguments {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingArguments", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingEndDate {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingEndDate", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingEnding {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingEnding", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingFileName {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingFileName", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingFilePath {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingFilePath", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingFrom {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingFrom", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingGroupNumber {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingGroupNumber", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingInstrument {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingInstrument", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingStartDate {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingStartDate", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingStarting {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingStarting", resourceCulture);
            }
        }
        
        public static string CmdReportErrorMissingTo {
            get {
                return ResourceManager.GetString("CmdReportErrorMissingTo", resourceCulture);
            }
        }
        
        public static string CmdReportErrorStartDateFormat {
            get {
                return ResourceManager.GetString("CmdReportErrorStartDateFormat", resourceCulture);
            }
        }
        
        public static string CmdReportHelp {
            get {
                return ResourceManager.GetString("CmdReportHelp", resourceCulture);
            }
        }
        
        public static string CmdRestoreErrorMissingSource {
            get {
                return ResourceManager.GetString("CmdRestoreErrorMissingSource", resourceCulture);
            }
        }
        
        public static string CmdRestoreFailInvalidSourcePath {
            get {
                return ResourceManager.GetString("CmdRestoreFailInvalidSourcePath", resourceCulture);
            }
        }
        
        public static string CmdRestoreHelp {
            get {
                return ResourceManager.GetString("CmdRestoreHelp", resourceCulture);
            }
        }
        
        public static string CmdRestoreSuccessful {
            get {
                return ResourceManager.GetString("CmdRestoreSuccessful", resourceCulture);
            }
        }
        
        public static string CmdStatusHelp {
            get {
                return ResourceManager.GetString("CmdStatusHelp", resourceCulture);
            }
        }
        
        public static string CmdTooLong {
            get {
                return ResourceManager.GetString("CmdTooLong", resourceCulture);
            }
        }
        
        public static string ExportHelp {
            get {
                return ResourceManager.GetString("ExportHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns an array of keys.
        /// </summary>
        public static string[] Keys {
            get {
                return new string[] {
                        "CmdBackupErrorFilesExist",
                        "CmdBackupErrorInvalidDestinationFolder",
                        "CmdBackupErrorMissingDestination",
                        "CmdBackupHelp",
                        "CmdBackupSuccessful",
                        "CmdDownloadErrorMissingArguments",
                        "CmdDownloadFromMissing",
                        "CmdDownloadHelp",
                        "CmdDownloadNoInstrument",
                        "CmdDownloadSuccessful",
                        "CmdDownloadUnrecognisedType",
                        "CmdErrorUnrecognised",
                        "CmdExportErrorEndDateFormat",
                        "CmdExportErrorExpectedEnding",
                        "CmdExportErrorExpectedFrom",
                        "CmdExportErrorExpectedStarting",
                        "CmdExportErrorExpectedTo",
                        "CmdExportErrorExpectedTypeof",
                        "CmdExportErrorInvalidExportType",
                        "CmdExportErrorInvalidFilePath",
                        "CmdExportErrorInvalidMeasurementType",
                        "CmdExportErrorMissingArguments",
                        "CmdExportErrorMissingEndDate",
                        "CmdExportErrorMissingEnding",
                        "CmdExportErrorMissingFileName",
                        "CmdExportErrorMissingFilePath",
                        "CmdExportErrorMissingFrom",
                        "CmdExportErrorMissingInstrument",
                        "CmdExportErrorMissingMeasurementType",
                        "CmdExportErrorMissingStartDate",
                        "CmdExportErrorMissingStarting",
                        "CmdExportErrorMissingTo",
                        "CmdExportErrorMissingTypeof",
                        "CmdExportErrorStartDateFormat",
                        "CmdExportHelp",
                        "CmdExportSuccessful",
                        "CmdFlightCorrelationHelp",
                        "CmdImportErrorExpectedFrom",
                        "CmdImportErrorExpectedTo",
                        "CmdImportErrorExpectedTypeof",
                        "CmdImportErrorInvalidImportType",
                        "CmdImportErrorInvalidMeasurementType",
                        "CmdImportErrorMissingArguments",
                        "CmdImportErrorMissingFileExtension",
                        "CmdImportErrorMissingFilePath",
                        "CmdImportErrorMissingFrom",
                        "CmdImportErrorMissingInstrument",
                        "CmdImportErrorMissingMeasurementType",
                        "CmdImportErrorMissingTo",
                        "CmdImportErrorMissingTypeof",
                        "CmdImportHelp",
                        "CmdImportSuccessful",
                        "CmdLineHelp",
                        "CmdNTPSyncHelp",
                        "CmdReportErrorEndDateFormat",
                        "CmdReportErrorExpectedAircraft",
                        "CmdReportErrorExpectedEnding",
                        "CmdReportErrorExpectedFrom",
                        "CmdReportErrorExpectedGroup",
                        "CmdReportErrorExpectedStarting",
                        "CmdReportErrorExpectedTo",
                        "CmdReportErrorIncorrectReportType",
                        "CmdReportErrorInvalidAircraftType",
                        "CmdReportErrorInvalidFilePath",
                        "CmdReportErrorInvalidGroupNumber",
                        "CmdReportErrorInvalidInstrument",
                        "CmdReportErrorMissingAircraft",
                        "CmdReportErrorMissingAircraftType",
                        "CmdReportErrorMissingArguments",
                        "CmdReportErrorMissingEndDate",
                        "CmdReportErrorMissingEnding",
                        "CmdReportErrorMissingFileName",
                        "CmdReportErrorMissingFilePath",
                        "CmdReportErrorMissingFrom",
                        "CmdReportErrorMissingGroupNumber",
                        "CmdReportErrorMissingInstrument",
                        "CmdReportErrorMissingStartDate",
                        "CmdReportErrorMissingStarting",
                        "CmdReportErrorMissingTo",
                        "CmdReportErrorStartDateFormat",
                        "CmdReportHelp",
                        "CmdRestoreErrorMissingSource",
                        "CmdRestoreFailInvalidSourcePath",
                        "CmdRestoreHelp",
                        "CmdRestoreSuccessful",
                        "CmdStatusHelp",
                        "CmdTooLong",
                        "ExportHelp"};
            }
        }
    }
}
