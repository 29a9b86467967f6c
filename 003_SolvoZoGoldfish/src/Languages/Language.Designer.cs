namespace SolvoZo.Goldfish.Languages
{
    public partial class Language
    {

        public static string CPTextDateDescription
        {
            get
            {
                return ResourceManager.GetString("CPTextDateDescription", resourceCulture);
            }
        }

        public static string CPUGPUComparison
        {
            get
            {
                return ResourceManager.GetString("CPUGPUComparison", resourceCulture);
            }
        }

        public static string CPUScore
        {
            get
            {
                return ResourceManager.GetString("CPUScore", resourceCulture);
            }
        }

        public static string CreateDesktopShortcut
        {
            get
            {
                return ResourceManager.GetString("CreateDesktopShortcut", resourceCulture);
            }
        }

        public static string CreateGroupFromSelected
        {
            get
            {
                return ResourceManager.GetString("CreateGroupFromSelected", resourceCulture);
            }
        }

        public static string CreateMarker
        {
            get
            {
                return ResourceManager.GetString("CreateMarker", resourceCulture);
            }
        }

        public static string CreateMeasurements
        {
            get
            {
                return ResourceManager.GetString("CreateMeasurements", resourceCulture);
            }
        }

        public static string CreateNew
        {
            get
            {
                return ResourceManager.GetString("CreateNew", resourceCulture);
            }
        }

        public static string CreatePerson
        {
            get
            {
                return ResourceManager.GetString("CreatePerson", resourceCulture);
            }
        }

        public static string CreatePlace
        {
            get
            {
                return ResourceManager.GetString("CreatePlace", resourceCulture);
            }
        }

        public static string CreateProject
        {
            get
            {
                return ResourceManager.GetString("CreateProject", resourceCulture);
            }
        }

        public static string CriterionLevel
        {
            get
            {
                return ResourceManager.GetString("CriterionLevel", resourceCulture);
            }
        }

        public static string CriterionLevelAbridged
        {
            get
            {
                return ResourceManager.GetString("CriterionLevelAbridged", resourceCulture);
            }
        }

        public static string CriterionTime
        {
            get
            {
                return ResourceManager.GetString("CriterionTime", resourceCulture);
            }
        }

        public static string CriticalBand
        {
            get
            {
                return ResourceManager.GetString("CriticalBand", resourceCulture);
            }
        }

        public static string CrntdFileFilter
        {
            get
            {
                return ResourceManager.GetString("CrntdFileFilter", resourceCulture);
            }
        }

        public static string Custom
        {
            get
            {
                return ResourceManager.GetString("Custom", resourceCulture);
            }
        }

        public static string CustomDuration
        {
            get
            {
                return ResourceManager.GetString("CustomDuration", resourceCulture);
            }
        }

        public static string CustomerDetails
        {
            get
            {
                return ResourceManager.GetString("CustomerDetails", resourceCulture);
            }
        }

        public static string CustomImage
        {
            get
            {
                return ResourceManager.GetString("CustomImage", resourceCulture);
            }
        }

        public static string CustomIntegrator
        {
            get
            {
                return ResourceManager.GetString("CustomIntegrator", resourceCulture);
            }
        }

        public static string CustomIntegrators
        {
            get
            {
                return ResourceManager.GetString("CustomIntegrators", resourceCulture);
            }
        }

        public static string CustomIntegratorsAvailable
        {
            get
            {
                return ResourceManager.GetString("CustomIntegratorsAvailable", resourceCulture);
            }
        }

        public static string CustomiseReport
        {
            get
            {
                return ResourceManager.GetString("CustomiseReport", resourceCulture);
            }
        }

        public static string CustomiseSummaryViews
        {
            get
            {
                return ResourceManager.GetString("CustomiseSummaryViews", resourceCulture);
            }
        }

        public static string CustomLogoSizeHint
        {
            get
            {
                return ResourceManager.GetString("CustomLogoSizeHint", resourceCulture);
            }
        }

        public static string CustomMarkerDescription
        {
            get
            {
                return ResourceManager.GetString("CustomMarkerDescription", resourceCulture);
            }
        }

        public static string CustomSummary_GroupGraphDescription
        {
            get
            {
                return ResourceManager.GetString("CustomSummary_GroupGraphDescription", resourceCulture);
            }
        }

        public static string CustomSummary_TableDescription
        {
            get
            {
                return ResourceManager.GetString("CustomSummary_TableDescription", resourceCulture);
            }
        }

        public static string CustomSummaryDescription
        {
            get
            {
                return ResourceManager.GetString("CustomSummaryDescription", resourceCulture);
            }
        }

        public static string CustomSummaryGroupDescription
        {
            get
            {
                return ResourceManager.GetString("CustomSummaryGroupDescription", resourceCulture);
            }
        }

        public static string CustomSummaryMeasurementDescription
        {
            get
            {
                return ResourceManager.GetString("CustomSummaryMeasurementDescription", resourceCulture);
            }
        }

        public static string CustomSummarySelectAcousticValues
        {
            get
            {
                return ResourceManager.GetString("CustomSummarySelectAcousticValues", resourceCulture);
            }
        }

        public static string CustomSummarySelectGraph
        {
            get
            {
                return ResourceManager.GetString("CustomSummarySelectGraph", resourceCulture);
            }
        }

        public static string CustomTimer
        {
            get
            {
                return ResourceManager.GetString("CustomTimer", resourceCulture);
            }
        }

        public static string CWeighted_dash
        {
            get
            {
                return ResourceManager.GetString("CWeighted_dash", resourceCulture);
            }
        }

        public static string DailyExposureReport
        {
            get
            {
                return ResourceManager.GetString("DailyExposureReport", resourceCulture);
            }
        }

        public static string Data
        {
            get
            {
                return ResourceManager.GetString("Data", resourceCulture);
            }
        }

        public static string DatabaseIncorrectPermissions
        {
            get
            {
                return ResourceManager.GetString("DatabaseIncorrectPermissions", resourceCulture);
            }
        }

        public static string DatabaseInUse
        {
            get
            {
                return ResourceManager.GetString("DatabaseInUse", resourceCulture);
            }
        }

        public static string DatabaseInvalidOrCorrupt
        {
            get
            {
                return ResourceManager.GetString("DatabaseInvalidOrCorrupt", resourceCulture);
            }
        }

        public static string DatabaseNotFound
        {
            get
            {
                return ResourceManager.GetString("DatabaseNotFound", resourceCulture);
            }
        }

        public static string DataBaseOutOfDate
        {
            get
            {
                return ResourceManager.GetString("DataBaseOutOfDate", resourceCulture);
            }
        }

        public static string Databases
        {
            get
            {
                return ResourceManager.GetString("Databases", resourceCulture);
            }
        }

        public static string DatabaseSettingsChangedRestart
        {
            get
            {
                return ResourceManager.GetString("DatabaseSettingsChangedRestart", resourceCulture);
            }
        }

        public static string DataRate
        {
            get
            {
                return ResourceManager.GetString("DataRate", resourceCulture);
            }
        }

        public static string DataType
        {
            get
            {
                return ResourceManager.GetString("DataType", resourceCulture);
            }
        }

        public static string Date_DDMMYY_Dot
        {
            get
            {
                return ResourceManager.GetString("Date_DDMMYY_Dot", resourceCulture);
            }
        }

        public static string Date_DDMMYY_Hyphen
        {
            get
            {
                return ResourceManager.GetString("Date_DDMMYY_Hyphen", resourceCulture);
            }
        }

        public static string Date_DDMMYY_Stroke
        {
            get
            {
                return ResourceManager.GetString("Date_DDMMYY_Stroke", resourceCulture);
            }
        }

        public static string Date_MMDDYY_Hyphen
        {
            get
            {
                return ResourceManager.GetString("Date_MMDDYY_Hyphen", resourceCulture);
            }
        }

        public static string Date_MMDDYY_Stroke
        {
            get
            {
                return ResourceManager.GetString("Date_MMDDYY_Stroke", resourceCulture);
            }
        }

        public static string Date_YYMMDD_Hyphen
        {
            get
            {
                return ResourceManager.GetString("Date_YYMMDD_Hyphen", resourceCulture);
            }
        }

        public static string DateAndTimeFormat
        {
            get
            {
                return ResourceManager.GetString("DateAndTimeFormat", resourceCulture);
            }
        }

        public static string DateFilter
        {
            get
            {
                return ResourceManager.GetString("DateFilter", resourceCulture);
            }
        }

        public static string DateFormat
        {
            get
            {
                return ResourceManager.GetString("DateFormat", resourceCulture);
            }
        }

        public static string DayEveningNight
        {
            get
            {
                return ResourceManager.GetString("DayEveningNight", resourceCulture);
            }
        }

        public static string DayEveningNightTimes
        {
            get
            {
                return ResourceManager.GetString("DayEveningNightTimes", resourceCulture);
            }
        }

        public static string Days
        {
            get
            {
                return ResourceManager.GetString("Days", resourceCulture);
            }
        }

        public static string DblinkImportErrorMessagePlural
        {
            get
            {
                return ResourceManager.GetString("DblinkImportErrorMessagePlural", resourceCulture);
            }
        }

        public static string DblinkImportErrorMessageSingular
        {
            get
            {
                return ResourceManager.GetString("DblinkImportErrorMessageSingular", resourceCulture);
            }
        }

        public static string DCOutSettings
        {
            get
            {
                return ResourceManager.GetString("DCOutSettings", resourceCulture);
            }
        }

        public static string DdImport
        {
            get
            {
                return ResourceManager.GetString("DdImport", resourceCulture);
            }
        }

        public static string DecreasePriority
        {
            get
            {
                return ResourceManager.GetString("DecreasePriority", resourceCulture);
            }
        }

        public static string Default
        {
            get
            {
                return ResourceManager.GetString("Default", resourceCulture);
            }
        }

        public static string DefaultMarkerDescription
        {
            get
            {
                return ResourceManager.GetString("DefaultMarkerDescription", resourceCulture);
            }
        }

        public static string Defender
        {
            get
            {
                return ResourceManager.GetString("Defender", resourceCulture);
            }
        }

        public static string Defenders
        {
            get
            {
                return ResourceManager.GetString("Defenders", resourceCulture);
            }
        }

        public static string DeleteAllMeasurements
        {
            get
            {
                return ResourceManager.GetString("DeleteAllMeasurements", resourceCulture);
            }
        }

        public static string DeleteDatabase
        {
            get
            {
                return ResourceManager.GetString("DeleteDatabase", resourceCulture);
            }
        }

        public static string DeletedMeasurements
        {
            get
            {
                return ResourceManager.GetString("DeletedMeasurements", resourceCulture);
            }
        }

        public static string DeleteMeasurement
        {
            get
            {
                return ResourceManager.GetString("DeleteMeasurement", resourceCulture);
            }
        }

        public static string DeleteMeasurementMenu
        {
            get
            {
                return ResourceManager.GetString("DeleteMeasurementMenu", resourceCulture);
            }
        }

        public static string DeleteMeasurements
        {
            get
            {
                return ResourceManager.GetString("DeleteMeasurements", resourceCulture);
            }
        }

        public static string DeleteMeasurementsWarning
        {
            get
            {
                return ResourceManager.GetString("DeleteMeasurementsWarning", resourceCulture);
            }
        }

        public static string DeletePerson
        {
            get
            {
                return ResourceManager.GetString("DeletePerson", resourceCulture);
            }
        }

        public static string DeletePlace
        {
            get
            {
                return ResourceManager.GetString("DeletePlace", resourceCulture);
            }
        }

        public static string DeleteProject
        {
            get
            {
                return ResourceManager.GetString("DeleteProject", resourceCulture);
            }
        }

        public static string DeleteSelected
        {
            get
            {
                return ResourceManager.GetString("DeleteSelected", resourceCulture);
            }
        }

        public static string DeleteTheseMeasurements
        {
            get
            {
                return ResourceManager.GetString("DeleteTheseMeasurements", resourceCulture);
            }
        }

        public static string DeleteThisMeasurement
        {
            get
            {
                return ResourceManager.GetString("DeleteThisMeasurement", resourceCulture);
            }
        }

        public static string DENextra
        {
            get
            {
                return ResourceManager.GetString("DENextra", resourceCulture);
            }
        }

        public static string Department
        {
            get
            {
                return ResourceManager.GetString("Department", resourceCulture);
            }
        }

        public static string DeratingFactor
        {
            get
            {
                return ResourceManager.GetString("DeratingFactor", resourceCulture);
            }
        }

        public static string DeratingFactorDescription
        {
            get
            {
                return ResourceManager.GetString("DeratingFactorDescription", resourceCulture);
            }
        }

        public static string DerTime
        {
            get
            {
                return ResourceManager.GetString("DerTime", resourceCulture);
            }
        }

        public static string DestinationDescription
        {
            get
            {
                return ResourceManager.GetString("DestinationDescription", resourceCulture);
            }
        }

        public static string Detail
        {
            get
            {
                return ResourceManager.GetString("Detail", resourceCulture);
            }
        }

        public static string DianosticMode
        {
            get
            {
                return ResourceManager.GetString("DianosticMode", resourceCulture);
            }
        }

        public static string Diff
        {
            get
            {
                return ResourceManager.GetString("Diff", resourceCulture);
            }
        }

        public static string DimScreenIfIdle
        {
            get
            {
                return ResourceManager.GetString("DimScreenIfIdle", resourceCulture);
            }
        }

        public static string Disabled
        {
            get
            {
                return ResourceManager.GetString("Disabled", resourceCulture);
            }
        }

        public static string DisconnectOtherDuringUpdate
        {
            get
            {
                return ResourceManager.GetString("DisconnectOtherDuringUpdate", resourceCulture);
            }
        }

        public static string DisplayOptions
        {
            get
            {
                return ResourceManager.GetString("DisplayOptions", resourceCulture);
            }
        }

        public static string DNSLookupIssues
        {
            get
            {
                return ResourceManager.GetString("DNSLookupIssues", resourceCulture);
            }
        }

        public static string DockX
        {
            get
            {
                return ResourceManager.GetString("DockX", resourceCulture);
            }
        }

        public static string DoNotShowReminder
        {
            get
            {
                return ResourceManager.GetString("DoNotShowReminder", resourceCulture);
            }
        }

        public static string Dose
        {
            get
            {
                return ResourceManager.GetString("Dose", resourceCulture);
            }
        }

        public static string doseBadge
        {
            get
            {
                return ResourceManager.GetString("doseBadge", resourceCulture);
            }
        }

        public static string DoseExceedanceWarning
        {
            get
            {
                return ResourceManager.GetString("DoseExceedanceWarning", resourceCulture);
            }
        }

        public static string DoubleClickToChange
        {
            get
            {
                return ResourceManager.GetString("DoubleClickToChange", resourceCulture);
            }
        }

        public static string DownloadAborted
        {
            get
            {
                return ResourceManager.GetString("DownloadAborted", resourceCulture);
            }
        }

        public static string DownloadAudio
        {
            get
            {
                return ResourceManager.GetString("DownloadAudio", resourceCulture);
            }
        }

        public static string DownloadCache
        {
            get
            {
                return ResourceManager.GetString("DownloadCache", resourceCulture);
            }
        }

        public static string DownloadFromInstrument
        {
            get
            {
                return ResourceManager.GetString("DownloadFromInstrument", resourceCulture);
            }
        }

        public static string Downloading
        {
            get
            {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }

        public static string DownloadingAudioPercent
        {
            get
            {
                return ResourceManager.GetString("DownloadingAudioPercent", resourceCulture);
            }
        }

        public static string DownloadMeasurements
        {
            get
            {
                return ResourceManager.GetString("DownloadMeasurements", resourceCulture);
            }
        }

        public static string DownloadNewMeasurements
        {
            get
            {
                return ResourceManager.GetString("DownloadNewMeasurements", resourceCulture);
            }
        }

        public static string DownloadSampleData
        {
            get
            {
                return ResourceManager.GetString("DownloadSampleData", resourceCulture);
            }
        }

        public static string DownloadTimeHistory
        {
            get
            {
                return ResourceManager.GetString("DownloadTimeHistory", resourceCulture);
            }
        }

        public static string DownloadTimeHistoryBroadband
        {
            get
            {
                return ResourceManager.GetString("DownloadTimeHistoryBroadband", resourceCulture);
            }
        }

        public static string DownloadTimeHistoryOctave
        {
            get
            {
                return ResourceManager.GetString("DownloadTimeHistoryOctave", resourceCulture);
            }
        }

        public static string DragMeasurementOrGroup
        {
            get
            {
                return ResourceManager.GetString("DragMeasurementOrGroup", resourceCulture);
            }
        }

        public static string DragMeasurementsHereToAdd
        {
            get
            {
                return ResourceManager.GetString("DragMeasurementsHereToAdd", resourceCulture);
            }
        }

        public static string DragMeasurementsHereToRemove
        {
            get
            {
                return ResourceManager.GetString("DragMeasurementsHereToRemove", resourceCulture);
            }
        }

        public static string Drift
        {
            get
            {
                return ResourceManager.GetString("Drift", resourceCulture);
            }
        }

        public static string DuplicateWarning
        {
            get
            {
                return ResourceManager.GetString("DuplicateWarning", resourceCulture);
            }
        }

        public static string DurationExcludingPause
        {
            get
            {
                return ResourceManager.GetString("DurationExcludingPause", resourceCulture);
            }
        }

        public static string DynamicServer
        {
            get
            {
                return ResourceManager.GetString("DynamicServer", resourceCulture);
            }
        }

        public static string EarliestDate
        {
            get
            {
                return ResourceManager.GetString("EarliestDate", resourceCulture);
            }
        }

        public static string Edit
        {
            get
            {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }

        public static string EditPerson
        {
            get
            {
                return ResourceManager.GetString("EditPerson", resourceCulture);
            }
        }

        public static string EditPlace
        {
            get
            {
                return ResourceManager.GetString("EditPlace", resourceCulture);
            }
        }

        public static string EditProject
        {
            get
            {
                return ResourceManager.GetString("EditProject", resourceCulture);
            }
        }

        public static string EditTemplate
        {
            get
            {
                return ResourceManager.GetString("EditTemplate", resourceCulture);
            }
        }

        public static string EditTriggers
        {
            get
            {
                return ResourceManager.GetString("EditTriggers", resourceCulture);
            }
        }

        public static string ElapsedTime
        {
            get
            {
                return ResourceManager.GetString("ElapsedTime", resourceCulture);
            }
        }

        public static string Email_
        {
            get
            {
                return ResourceManager.GetString("Email_", resourceCulture);
            }
        }

        public static string EmailMustBeVerified
        {
            get
            {
                return ResourceManager.GetString("EmailMustBeVerified", resourceCulture);
            }
        }

        public static string EmptyDatabaseDownload
        {
            get
            {
                return ResourceManager.GetString("EmptyDatabaseDownload", resourceCulture);
            }
        }

        public static string EmptyDatabaseSample
        {
            get
            {
                return ResourceManager.GetString("EmptyDatabaseSample", resourceCulture);
            }
        }

        public static string EnableCompression
        {
            get
            {
                return ResourceManager.GetString("EnableCompression", resourceCulture);
            }
        }

        public static string EnableCompressionDescription
        {
            get
            {
                return ResourceManager.GetString("EnableCompressionDescription", resourceCulture);
            }
        }

        public static string Enabled
        {
            get
            {
                return ResourceManager.GetString("Enabled", resourceCulture);
            }
        }

        public static string EnableGraphicsCard
        {
            get
            {
                return ResourceManager.GetString("EnableGraphicsCard", resourceCulture);
            }
        }

        public static string EnableOctaveMeasurement
        {
            get
            {
                return ResourceManager.GetString("EnableOctaveMeasurement", resourceCulture);
            }
        }

        public static string EnablePause
        {
            get
            {
                return ResourceManager.GetString("EnablePause", resourceCulture);
            }
        }

        public static string EnableTransportMode
        {
            get
            {
                return ResourceManager.GetString("EnableTransportMode", resourceCulture);
            }
        }

        public static string EnableVoiceTag
        {
            get
            {
                return ResourceManager.GetString("EnableVoiceTag", resourceCulture);
            }
        }

        public static string EnableWirelessConnection
        {
            get
            {
                return ResourceManager.GetString("EnableWirelessConnection", resourceCulture);
            }
        }

        public static string EnableWirelessDescription
        {
            get
            {
                return ResourceManager.GetString("EnableWirelessDescription", resourceCulture);
            }
        }

        public static string EncryptMeasurements
        {
            get
            {
                return ResourceManager.GetString("EncryptMeasurements", resourceCulture);
            }
        }

        public static string EnterCustomLn
        {
            get
            {
                return ResourceManager.GetString("EnterCustomLn", resourceCulture);
            }
        }

        public static string EnterDescription
        {
            get
            {
                return ResourceManager.GetString("EnterDescription", resourceCulture);
            }
        }

        public static string EnterEmailAddress
        {
            get
            {
                return ResourceManager.GetString("EnterEmailAddress", resourceCulture);
            }
        }

        public static string EnterLicenseMessage
        {
            get
            {
                return ResourceManager.GetString("EnterLicenseMessage", resourceCulture);
            }
        }

        public static string EnterLicenseMessage2
        {
            get
            {
                return ResourceManager.GetString("EnterLicenseMessage2", resourceCulture);
            }
        }

        public static string EnterPassword_
        {
            get
            {
                return ResourceManager.GetString("EnterPassword_", resourceCulture);
            }
        }

        public static string EnterSearchTermsHere
        {
            get
            {
                return ResourceManager.GetString("EnterSearchTermsHere", resourceCulture);
            }
        }

        public static string EnterValidEmail
        {
            get
            {
                return ResourceManager.GetString("EnterValidEmail", resourceCulture);
            }
        }

        public static string EnterValidEmailPassword
        {
            get
            {
                return ResourceManager.GetString("EnterValidEmailPassword", resourceCulture);
            }
        }

        public static string Environmental
        {
            get
            {
                return ResourceManager.GetString("Environmental", resourceCulture);
            }
        }

        public static string Environmental_Description
        {
            get
            {
                return ResourceManager.GetString("Environmental_Description", resourceCulture);
            }
        }

        public static string Environmental_Name
        {
            get
            {
                return ResourceManager.GetString("Environmental_Name", resourceCulture);
            }
        }

        public static string Equal
        {
            get
            {
                return ResourceManager.GetString("Equal", resourceCulture);
            }
        }

        public static string EstDose
        {
            get
            {
                return ResourceManager.GetString("EstDose", resourceCulture);
            }
        }

        public static string EstDoseFull
        {
            get
            {
                return ResourceManager.GetString("EstDoseFull", resourceCulture);
            }
        }

        public static string EstExposure
        {
            get
            {
                return ResourceManager.GetString("EstExposure", resourceCulture);
            }
        }

        public static string EstExposureFull
        {
            get
            {
                return ResourceManager.GetString("EstExposureFull", resourceCulture);
            }
        }

        public static string EventRule
        {
            get
            {
                return ResourceManager.GetString("EventRule", resourceCulture);
            }
        }

        public static string ExampleOnly
        {
            get
            {
                return ResourceManager.GetString("ExampleOnly", resourceCulture);
            }
        }

        public static string Exc_Rate
        {
            get
            {
                return ResourceManager.GetString("Exc_Rate", resourceCulture);
            }
        }

        public static string Exceeded_
        {
            get
            {
                return ResourceManager.GetString("Exceeded_", resourceCulture);
            }
        }

        public static string Excellent
        {
            get
            {
                return ResourceManager.GetString("Excellent", resourceCulture);
            }
        }

        public static string ExchangeRate
        {
            get
            {
                return ResourceManager.GetString("ExchangeRate", resourceCulture);
            }
        }

        public static string ExchangeRateAbridged
        {
            get
            {
                return ResourceManager.GetString("ExchangeRateAbridged", resourceCulture);
            }
        }

        public static string ExcludedMarkersNotInCalc
        {
            get
            {
                return ResourceManager.GetString("ExcludedMarkersNotInCalc", resourceCulture);
            }
        }

        public static string ExcludeUnmarked
        {
            get
            {
                return ResourceManager.GetString("ExcludeUnmarked", resourceCulture);
            }
        }

        public static string ExcludingPause
        {
            get
            {
                return ResourceManager.GetString("ExcludingPause", resourceCulture);
            }
        }

        public static string ExpandAll
        {
            get
            {
                return ResourceManager.GetString("ExpandAll", resourceCulture);
            }
        }

        public static string Expert
        {
            get
            {
                return ResourceManager.GetString("Expert", resourceCulture);
            }
        }

        public static string ExportAudio
        {
            get
            {
                return ResourceManager.GetString("ExportAudio", resourceCulture);
            }
        }

        public static string ExportData
        {
            get
            {
                return ResourceManager.GetString("ExportData", resourceCulture);
            }
        }

        public static string ExportFailedMeasurementTooLong
        {
            get
            {
                return ResourceManager.GetString("ExportFailedMeasurementTooLong", resourceCulture);
            }
        }

        public static string ExportGraph
        {
            get
            {
                return ResourceManager.GetString("ExportGraph", resourceCulture);
            }
        }

        public static string Exporting_
        {
            get
            {
                return ResourceManager.GetString("Exporting_", resourceCulture);
            }
        }

        public static string ExportingXTo
        {
            get
            {
                return ResourceManager.GetString("ExportingXTo", resourceCulture);
            }
        }

        public static string ExportMap
        {
            get
            {
                return ResourceManager.GetString("ExportMap", resourceCulture);
            }
        }

        public static string ExportOptions
        {
            get
            {
                return ResourceManager.GetString("ExportOptions", resourceCulture);
            }
        }

        public static string ExportTable
        {
            get
            {
                return ResourceManager.GetString("ExportTable", resourceCulture);
            }
        }

        public static string ExportTimeHistory
        {
            get
            {
                return ResourceManager.GetString("ExportTimeHistory", resourceCulture);
            }
        }

        public static string ExportToFile
        {
            get
            {
                return ResourceManager.GetString("ExportToFile", resourceCulture);
            }
        }

        public static string Exposure
        {
            get
            {
                return ResourceManager.GetString("Exposure", resourceCulture);
            }
        }

        public static string Exposure_LE
        {
            get
            {
                return ResourceManager.GetString("Exposure_LE", resourceCulture);
            }
        }

        public static string ExposureAbridged
        {
            get
            {
                return ResourceManager.GetString("ExposureAbridged", resourceCulture);
            }
        }

        public static string ExposureActionValues
        {
            get
            {
                return ResourceManager.GetString("ExposureActionValues", resourceCulture);
            }
        }

        public static string ExposureDuration
        {
            get
            {
                return ResourceManager.GetString("ExposureDuration", resourceCulture);
            }
        }

        public static string ExternalBattery
        {
            get
            {
                return ResourceManager.GetString("ExternalBattery", resourceCulture);
            }
        }

        public static string ExternalPower
        {
            get
            {
                return ResourceManager.GetString("ExternalPower", resourceCulture);
            }
        }

        public static string Fast
        {
            get
            {
                return ResourceManager.GetString("Fast", resourceCulture);
            }
        }

        public static string Favourites
        {
            get
            {
                return ResourceManager.GetString("Favourites", resourceCulture);
            }
        }

        public static string FetchingDownloadList_
        {
            get
            {
                return ResourceManager.GetString("FetchingDownloadList_", resourceCulture);
            }
        }

        public static string FetchingMeasurementList_
        {
            get
            {
                return ResourceManager.GetString("FetchingMeasurementList_", resourceCulture);
            }
        }

        public static string FetchingMeasurementListPercent
        {
            get
            {
                return ResourceManager.GetString("FetchingMeasurementListPercent", resourceCulture);
            }
        }

        public static string FetchingTimeHistoryList
        {
            get
            {
                return ResourceManager.GetString("FetchingTimeHistoryList", resourceCulture);
            }
        }

        public static string FFTOptions
        {
            get
            {
                return ResourceManager.GetString("FFTOptions", resourceCulture);
            }
        }

        public static string FFTUsing_
        {
            get
            {
                return ResourceManager.GetString("FFTUsing_", resourceCulture);
            }
        }

        public static string FileAssociationWarning
        {
            get
            {
                return ResourceManager.GetString("FileAssociationWarning", resourceCulture);
            }
        }

        public static string FileDescription_Import
        {
            get
            {
                return ResourceManager.GetString("FileDescription_Import", resourceCulture);
            }
        }

        public static string FileDescription_Link
        {
            get
            {
                return ResourceManager.GetString("FileDescription_Link", resourceCulture);
            }
        }

        public static string FileDescription_Open
        {
            get
            {
                return ResourceManager.GetString("FileDescription_Open", resourceCulture);
            }
        }

        public static string FileDescription_OpenA
        {
            get
            {
                return ResourceManager.GetString("FileDescription_OpenA", resourceCulture);
            }
        }

        public static string FileDescription_Trigger
        {
            get
            {
                return ResourceManager.GetString("FileDescription_Trigger", resourceCulture);
            }
        }

        public static string Filter
        {
            get
            {
                return ResourceManager.GetString("Filter", resourceCulture);
            }
        }

        public static string FilterAssumedLevelAbove
        {
            get
            {
                return ResourceManager.GetString("FilterAssumedLevelAbove", resourceCulture);
            }
        }

        public static string FilterByYear
        {
            get
            {
                return ResourceManager.GetString("FilterByYear", resourceCulture);
            }
        }

        public static string FilterMode
        {
            get
            {
                return ResourceManager.GetString("FilterMode", resourceCulture);
            }
        }

        public static string Find
        {
            get
            {
                return ResourceManager.GetString("Find", resourceCulture);
            }
        }

        public static string Finding
        {
            get
            {
                return ResourceManager.GetString("Finding", resourceCulture);
            }
        }

        public static string FindPictures
        {
            get
            {
                return ResourceManager.GetString("FindPictures", resourceCulture);
            }
        }

        public static string FindPlaceFromLocation
        {
            get
            {
                return ResourceManager.GetString("FindPlaceFromLocation", resourceCulture);
            }
        }

        public static string Finished
        {
            get
            {
                return ResourceManager.GetString("Finished", resourceCulture);
            }
        }

        public static string FirmwareSettingsCorruptPrompt
        {
            get
            {
                return ResourceManager.GetString("FirmwareSettingsCorruptPrompt", resourceCulture);
            }
        }

        public static string FirmwareUpdate
        {
            get
            {
                return ResourceManager.GetString("FirmwareUpdate", resourceCulture);
            }
        }

        public static string FirmwareUpdateBatteryLow
        {
            get
            {
                return ResourceManager.GetString("FirmwareUpdateBatteryLow", resourceCulture);
            }
        }

        public static string FirmwareUpdateDownloadWarning
        {
            get
            {
                return ResourceManager.GetString("FirmwareUpdateDownloadWarning", resourceCulture);
            }
        }

        public static string FirmwareUpdateManualRebootRequired
        {
            get
            {
                return ResourceManager.GetString("FirmwareUpdateManualRebootRequired", resourceCulture);
            }
        }

        public static string FirmwareUpdateWarning1
        {
            get
            {
                return ResourceManager.GetString("FirmwareUpdateWarning1", resourceCulture);
            }
        }

        public static string FirmwareUpdateWarning2
        {
            get
            {
                return ResourceManager.GetString("FirmwareUpdateWarning2", resourceCulture);
            }
        }

        public static string FirmwareUpdateWarning3
        {
            get
            {
                return ResourceManager.GetString("FirmwareUpdateWarning3", resourceCulture);
            }
        }

        public static string FirmwareVersion
        {
            get
            {
                return ResourceManager.GetString("FirmwareVersion", resourceCulture);
            }
        }

        public static string FirstNames
        {
            get
            {
                return ResourceManager.GetString("FirstNames", resourceCulture);
            }
        }

        public static string FixedTimes
        {
            get
            {
                return ResourceManager.GetString("FixedTimes", resourceCulture);
            }
        }

        public static string Fly
        {
            get
            {
                return ResourceManager.GetString("Fly", resourceCulture);
            }
        }

        public static string FolderSize
        {
            get
            {
                return ResourceManager.GetString("FolderSize", resourceCulture);
            }
        }

        public static string ForgotPassword
        {
            get
            {
                return ResourceManager.GetString("ForgotPassword", resourceCulture);
            }
        }

        public static string Format
        {
            get
            {
                return ResourceManager.GetString("Format", resourceCulture);
            }
        }

        public static string FormatFailed
        {
            get
            {
                return ResourceManager.GetString("FormatFailed", resourceCulture);
            }
        }

        public static string FormatPrompt
        {
            get
            {
                return ResourceManager.GetString("FormatPrompt", resourceCulture);
            }
        }

        public static string FoundXInstruments
        {
            get
            {
                return ResourceManager.GetString("FoundXInstruments", resourceCulture);
            }
        }

        public static string FracExposure
        {
            get
            {
                return ResourceManager.GetString("FracExposure", resourceCulture);
            }
        }

        public static string FractionalExposure
        {
            get
            {
                return ResourceManager.GetString("FractionalExposure", resourceCulture);
            }
        }

        public static string Frequency
        {
            get
            {
                return ResourceManager.GetString("Frequency", resourceCulture);
            }
        }

        public static string Frequency_Hz
        {
            get
            {
                return ResourceManager.GetString("Frequency_Hz", resourceCulture);
            }
        }

        public static string FrequencyAnalysis1
        {
            get
            {
                return ResourceManager.GetString("FrequencyAnalysis1", resourceCulture);
            }
        }

        public static string FrequencyAnalysis2
        {
            get
            {
                return ResourceManager.GetString("FrequencyAnalysis2", resourceCulture);
            }
        }

        public static string FrequencyBands
        {
            get
            {
                return ResourceManager.GetString("FrequencyBands", resourceCulture);
            }
        }

        public static string FrequencyBands1
        {
            get
            {
                return ResourceManager.GetString("FrequencyBands1", resourceCulture);
            }
        }

        public static string FrequencyBands2
        {
            get
            {
                return ResourceManager.GetString("FrequencyBands2", resourceCulture);
            }
        }

        public static string FrequencyFFT
        {
            get
            {
                return ResourceManager.GetString("FrequencyFFT", resourceCulture);
            }
        }

        public static string FrequencyResolution
        {
            get
            {
                return ResourceManager.GetString("FrequencyResolution", resourceCulture);
            }
        }

        public static string FrequencyWeighting
        {
            get
            {
                return ResourceManager.GetString("FrequencyWeighting", resourceCulture);
            }
        }

        public static string Gain_dB
        {
            get
            {
                return ResourceManager.GetString("Gain_dB", resourceCulture);
            }
        }
    }
}
