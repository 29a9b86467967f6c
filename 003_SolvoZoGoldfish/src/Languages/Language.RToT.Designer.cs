namespace SolvoZo.Goldfish.Languages {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Language {
        
        public static string Replace
        {
            get {
                return ResourceManager.GetString("Replace", resourceCulture);
            }
        }
        
        public static string ReplaceTemplate
        {
            get {
                return ResourceManager.GetString("ReplaceTemplate", resourceCulture);
            }
        }
        
        public static string Report_doseBadge_Measurement_List
        {
            get {
                return ResourceManager.GetString("Report_doseBadge_Measurement_List", resourceCulture);
            }
        }
        
        public static string Report_doseBadge_Summary
        {
            get {
                return ResourceManager.GetString("Report_doseBadge_Summary", resourceCulture);
            }
        }
        
        public static string Report_Exposure
        {
            get {
                return ResourceManager.GetString("Report_Exposure", resourceCulture);
            }
        }
        
        public static string Report_HearingDefender
        {
            get {
                return ResourceManager.GetString("Report_HearingDefender", resourceCulture);
            }
        }
        
        public static string Report_HearingDefenderList
        {
            get {
                return ResourceManager.GetString("Report_HearingDefenderList", resourceCulture);
            }
        }
        
        public static string Report_MeasurementList
        {
            get {
                return ResourceManager.GetString("Report_MeasurementList", resourceCulture);
            }
        }
        
        public static string Report_Octave
        {
            get {
                return ResourceManager.GetString("Report_Octave", resourceCulture);
            }
        }
        
        public static string Report_Summary
        {
            get {
                return ResourceManager.GetString("Report_Summary", resourceCulture);
            }
        }
        
        public static string Report_ThirdOctave
        {
            get {
                return ResourceManager.GetString("Report_ThirdOctave", resourceCulture);
            }
        }
        
        public static string Report_TimeHistory
        {
            get {
                return ResourceManager.GetString("Report_TimeHistory", resourceCulture);
            }
        }
        
        public static string ReportID
        {
            get {
                return ResourceManager.GetString("ReportID", resourceCulture);
            }
        }
        
        public static string RequestingAccessTimedOut
        {
            get {
                return ResourceManager.GetString("RequestingAccessTimedOut", resourceCulture);
            }
        }
        
        public static string RequestLicense
        {
            get {
                return ResourceManager.GetString("RequestLicense", resourceCulture);
            }
        }
        
        public static string RequestProhibitedByProxy
        {
            get {
                return ResourceManager.GetString("RequestProhibitedByProxy", resourceCulture);
            }
        }
        
        public static string ResetTime
        {
            get {
                return ResourceManager.GetString("ResetTime", resourceCulture);
            }
        }
        
        public static string Resolution
        {
            get {
                return ResourceManager.GetString("Resolution", resourceCulture);
            }
        }
        
        public static string RestartingInstrument
        {
            get {
                return ResourceManager.GetString("RestartingInstrument", resourceCulture);
            }
        }

        public static string RestartToApplySettings
        {
            get {
                return ResourceManager.GetString("RestartToApplySettings", resourceCulture);
            }
        }

        public static string RestoreSelected
        {
            get {
                return ResourceManager.GetString("RestoreSelected", resourceCulture);
            }
        }
        
        public static string Resultant
        {
            get {
                return ResourceManager.GetString("Resultant", resourceCulture);
            }
        }

        public static string Resultant_dB
        {
            get {
                return ResourceManager.GetString("Resultant_dB", resourceCulture);
            }
        }

        public static string Results
        {
            get {
                return ResourceManager.GetString("Results", resourceCulture);
            }
        }
        
        public static string ResumeAtX
        {
            get {
                return ResourceManager.GetString("ResumeAtX", resourceCulture);
            }
        }
        
        public static string RightHand
        {
            get {
                return ResourceManager.GetString("RightHand", resourceCulture);
            }
        }
        
        public static string RSSFeedURL
        {
            get {
                return ResourceManager.GetString("RSSFeedURL", resourceCulture);
            }
        }

        public static string Rules
        {
            get {
                return ResourceManager.GetString("Rules", resourceCulture);
            }
        }
        
        public static string RulesForSelectedTemplate
        {
            get {
                return ResourceManager.GetString("RulesForSelectedTemplate", resourceCulture);
            }
        }

        public static string RunBenchmark
        {
            get {
                return ResourceManager.GetString("RunBenchmark", resourceCulture);
            }
        }
        
        public static string Running
        {
            get {
                return ResourceManager.GetString("Running", resourceCulture);
            }
        }
        
        public static string SampleDownloadError
        {
            get {
                return ResourceManager.GetString("SampleDownloadError", resourceCulture);
            }
        }
        
        public static string SaveAudioSnippletToFile
        {
            get {
                return ResourceManager.GetString("SaveAudioSnippletToFile", resourceCulture);
            }
        }
        
        public static string SavedTemplates
        {
            get {
                return ResourceManager.GetString("SavedTemplates", resourceCulture);
            }
        }
        
        public static string SaveGroup
        {
            get {
                return ResourceManager.GetString("SaveGroup", resourceCulture);
            }
        }
        
        public static string SaveInstrumentClose
        {
            get {
                return ResourceManager.GetString("SaveInstrumentClose", resourceCulture);
            }
        }
        
        public static string SaveRunningPrompt
        {
            get {
                return ResourceManager.GetString("SaveRunningPrompt", resourceCulture);
            }
        }
        
        public static string SavingFile
        {
            get {
                return ResourceManager.GetString("SavingFile", resourceCulture);
            }
        }
        
        public static string ScheduledMeasurements
        {
            get {
                return ResourceManager.GetString("ScheduledMeasurements", resourceCulture);
            }
        }

        public static string Screen
        {
            get {
                return ResourceManager.GetString("Screen", resourceCulture);
            }
        }

        public static string ScreenBrightness
        {
            get {
                return ResourceManager.GetString("ScreenBrightness", resourceCulture);
            }
        }

        public static string ScreenDim
        {
            get {
                return ResourceManager.GetString("ScreenDim", resourceCulture);
            }
        }

        public static string ScreenSaver
        {
            get {
                return ResourceManager.GetString("ScreenSaver", resourceCulture);
            }
        }
        
        public static string Search
        {
            get {
                return ResourceManager.GetString("Search", resourceCulture);
            }
        }
        
        public static string SearchComputersRunningNT
        {
            get {
                return ResourceManager.GetString("SearchComputersRunningNT", resourceCulture);
            }
        }
        
        public static string SearchFilter
        {
            get {
                return ResourceManager.GetString("SearchFilter", resourceCulture);
            }
        }

        public static string Searching_
        {
            get {
                return ResourceManager.GetString("Searching_", resourceCulture);
            }
        }
        
        public static string SearchingForInstruments
        {
            get {
                return ResourceManager.GetString("SearchingForInstruments", resourceCulture);
            }
        }
        
        public static string SearchingX
        {
            get {
                return ResourceManager.GetString("SearchingX", resourceCulture);
            }
        }

        public static string SearchParameters
        {
            get {
                return ResourceManager.GetString("SearchParameters", resourceCulture);
            }
        }

        public static string SearchResults
        {
            get {
                return ResourceManager.GetString("SearchResults", resourceCulture);
            }
        }
        
        public static string Select
        {
            get {
                return ResourceManager.GetString("Select", resourceCulture);
            }
        }
        
        public static string SelectAll
        {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }
        
        public static string SelectAudioLocation
        {
            get {
                return ResourceManager.GetString("SelectAudioLocation", resourceCulture);
            }
        }
        
        public static string SelectBrightness
        {
            get {
                return ResourceManager.GetString("SelectBrightness", resourceCulture);
            }
        }

        public static string SelectCoverPage
        {
            get {
                return ResourceManager.GetString("SelectCoverPage", resourceCulture);
            }
        }

        public static string SelectCustomSummaryView
        {
            get {
                return ResourceManager.GetString("SelectCustomSummaryView", resourceCulture);
            }
        }

        public static string SelectDateFormat
        {
            get {
                return ResourceManager.GetString("SelectDateFormat", resourceCulture);
            }
        }

        public static string SelectDeafDefierDatabase
        {
            get {
                return ResourceManager.GetString("SelectDeafDefierDatabase", resourceCulture);
            }
        }

        public static string SelectedCalculations
        {
            get {
                return ResourceManager.GetString("SelectedCalculations", resourceCulture);
            }
        }

        public static string SelectedDataTypes
        {
            get {
                return ResourceManager.GetString("SelectedDataTypes", resourceCulture);
            }
        }
        
        public static string SelectedDefender
        {
            get {
                return ResourceManager.GetString("SelectedDefender", resourceCulture);
            }
        }

        public static string SelectedDefenderReport
        {
            get {
                return ResourceManager.GetString("SelectedDefenderReport", resourceCulture);
            }
        }

        public static string SelectedIntegrator
        {
            get {
                return ResourceManager.GetString("SelectedIntegrator", resourceCulture);
            }
        }
        
        public static string SelectedMarkers
        {
            get {
                return ResourceManager.GetString("SelectedMarkers", resourceCulture);
            }
        }
        
        public static string SelectFirmware
        {
            get {
                return ResourceManager.GetString("SelectFirmware", resourceCulture);
            }
        }
        
        public static string SelectFlagToBegin
        {
            get {
                return ResourceManager.GetString("SelectFlagToBegin", resourceCulture);
            }
        }
        
        public static string SelectFolderAudioExport
        {
            get {
                return ResourceManager.GetString("SelectFolderAudioExport", resourceCulture);
            }
        }

        public static string SelectFreqWeighting
        {
            get {
                return ResourceManager.GetString("SelectFreqWeighting", resourceCulture);
            }
        }

        public static string SelectHearingDefenders
        {
            get {
                return ResourceManager.GetString("SelectHearingDefenders", resourceCulture);
            }
        }
        
        public static string SelectingMeasurementsForTransfer
        {
            get {
                return ResourceManager.GetString("SelectingMeasurementsForTransfer", resourceCulture);
            }
        }

        public static string SelectIntegrators
        {
            get {
                return ResourceManager.GetString("SelectIntegrators", resourceCulture);
            }
        }

        public static string SelectIntegratorSettings
        {
            get {
                return ResourceManager.GetString("SelectIntegratorSettings", resourceCulture);
            }
        }
        
        public static string Selection
        {
            get {
                return ResourceManager.GetString("Selection", resourceCulture);
            }
        }
        
        public static string SelectionTooLarge
        {
            get {
                return ResourceManager.GetString("SelectionTooLarge", resourceCulture);
            }
        }
        
        public static string SelectionTooSmall
        {
            get {
                return ResourceManager.GetString("SelectionTooSmall", resourceCulture);
            }
        }
        
        public static string SelectLanguage
        {
            get {
                return ResourceManager.GetString("SelectLanguage", resourceCulture);
            }
        }

        public static string SelectNoiseToolsLanguage
        {
            get {
                return ResourceManager.GetString("SelectNoiseToolsLanguage", resourceCulture);
            }
        }

        public static string SelectOverallCalc
        {
            get {
                return ResourceManager.GetString("SelectOverallCalc", resourceCulture);
            }
        }
        
        public static string SelectPresetColumns
        {
            get {
                return ResourceManager.GetString("SelectPresetColumns", resourceCulture);
            }
        }
        
        public static string SelectRemoteExport
        {
            get {
                return ResourceManager.GetString("SelectRemoteExport", resourceCulture);
            }
        }

        public static string SelectReportDescription
        {
            get {
                return ResourceManager.GetString("SelectReportDescription", resourceCulture);
            }
        }

        public static string SelectSourceTHData
        {
            get {
                return ResourceManager.GetString("SelectSourceTHData", resourceCulture);
            }
        }

        public static string SelectStandardLn
        {
            get {
                return ResourceManager.GetString("SelectStandardLn", resourceCulture);
            }
        }
        
        public static string SelectStorageRate
        {
            get {
                return ResourceManager.GetString("SelectStorageRate", resourceCulture);
            }
        }
        
        public static string SelectTemplateToReplace
        {
            get {
                return ResourceManager.GetString("SelectTemplateToReplace", resourceCulture);
            }
        }

        public static string SelectTimeFormat
        {
            get {
                return ResourceManager.GetString("SelectTimeFormat", resourceCulture);
            }
        }

        public static string SelectTimeWeighting
        {
            get {
                return ResourceManager.GetString("SelectTimeWeighting", resourceCulture);
            }
        }
        
        public static string SendNotification_
        {
            get {
                return ResourceManager.GetString("SendNotification_", resourceCulture);
            }
        }

        public static string SendToInstrument
        {
            get {
                return ResourceManager.GetString("SendToInstrument", resourceCulture);
            }
        }
        
        public static string SerialPortModes
        {
            get {
                return ResourceManager.GetString("SerialPortModes", resourceCulture);
            }
        }
        
        public static string Server
        {
            get {
                return ResourceManager.GetString("Server", resourceCulture);
            }
        }
        
        public static string ServerResponseNotValidHTTPResponse
        {
            get {
                return ResourceManager.GetString("ServerResponseNotValidHTTPResponse", resourceCulture);
            }
        }
        
        public static string Set
        {
            get {
                return ResourceManager.GetString("Set", resourceCulture);
            }
        }
        
        public static string Set1
        {
            get {
                return ResourceManager.GetString("Set1", resourceCulture);
            }
        }
        
        public static string Set2
        {
            get {
                return ResourceManager.GetString("Set2", resourceCulture);
            }
        }
        
        public static string SetClockToCurrentTime
        {
            get {
                return ResourceManager.GetString("SetClockToCurrentTime", resourceCulture);
            }
        }
        
        public static string SetPerson
        {
            get {
                return ResourceManager.GetString("SetPerson", resourceCulture);
            }
        }
        
        public static string SetPlace
        {
            get {
                return ResourceManager.GetString("SetPlace", resourceCulture);
            }
        }
        
        public static string SetProject
        {
            get {
                return ResourceManager.GetString("SetProject", resourceCulture);
            }
        }
        
        public static string SettingsAndRemoteControl
        {
            get {
                return ResourceManager.GetString("SettingsAndRemoteControl", resourceCulture);
            }
        }

        public static string SettingsChangeFormatPrompt
        {
            get {
                return ResourceManager.GetString("SettingsChangeFormatPrompt", resourceCulture);
            }
        }
        
        public static string Shared
        {
            get {
                return ResourceManager.GetString("Shared", resourceCulture);
            }
        }
        
        public static string SharedFolder
        {
            get {
                return ResourceManager.GetString("SharedFolder", resourceCulture);
            }
        }
        
        public static string SharedFolderDescription
        {
            get {
                return ResourceManager.GetString("SharedFolderDescription", resourceCulture);
            }
        }
        
        public static string ShareWithCloud
        {
            get {
                return ResourceManager.GetString("ShareWithCloud", resourceCulture);
            }
        }

        public static string Show2DecimalPlaces
        {
            get {
                return ResourceManager.GetString("Show2DecimalPlaces", resourceCulture);
            }
        }
        
        public static string ShowA
        {
            get {
                return ResourceManager.GetString("ShowA", resourceCulture);
            }
        }
        
        public static string ShowAllMeasurements
        {
            get {
                return ResourceManager.GetString("ShowAllMeasurements", resourceCulture);
            }
        }
        
        public static string ShowAllValues
        {
            get {
                return ResourceManager.GetString("ShowAllValues", resourceCulture);
            }
        }
        
        public static string ShowAudio
        {
            get {
                return ResourceManager.GetString("ShowAudio", resourceCulture);
            }
        }

        public static string ShowAudioPreview
        {
            get {
                return ResourceManager.GetString("ShowAudioPreview", resourceCulture);
            }
        }

        public static string ShowC
        {
            get {
                return ResourceManager.GetString("ShowC", resourceCulture);
            }
        }

        public static string ShowCalibrations
        {
            get {
                return ResourceManager.GetString("ShowCalibrations", resourceCulture);
            }
        }
        
        public static string ShowCustomLogo
        {
            get {
                return ResourceManager.GetString("ShowCustomLogo", resourceCulture);
            }
        }
        
        public static string ShowDose
        {
            get {
                return ResourceManager.GetString("ShowDose", resourceCulture);
            }
        }
        
        public static string ShowEstDose
        {
            get {
                return ResourceManager.GetString("ShowEstDose", resourceCulture);
            }
        }

        public static string ShowEstExposure
        {
            get {
                return ResourceManager.GetString("ShowEstExposure", resourceCulture);
            }
        }

        public static string ShowExistingRecords
        {
            get {
                return ResourceManager.GetString("ShowExistingRecords", resourceCulture);
            }
        }
        
        public static string ShowExposure
        {
            get {
                return ResourceManager.GetString("ShowExposure", resourceCulture);
            }
        }
        
        public static string ShowExtraBands
        {
            get {
                return ResourceManager.GetString("ShowExtraBands", resourceCulture);
            }
        }
        
        public static string ShowFrequency
        {
            get {
                return ResourceManager.GetString("ShowFrequency", resourceCulture);
            }
        }
        
        public static string ShowLAE
        {
            get {
                return ResourceManager.GetString("ShowLAE", resourceCulture);
            }
        }
        
        public static string ShowLocation
        {
            get {
                return ResourceManager.GetString("ShowLocation", resourceCulture);
            }
        }
        
        public static string ShowNewMeasurements
        {
            get {
                return ResourceManager.GetString("ShowNewMeasurements", resourceCulture);
            }
        }
        
        public static string ShowOctaveBands
        {
            get {
                return ResourceManager.GetString("ShowOctaveBands", resourceCulture);
            }
        }
        
        public static string ShowOrganisationView
        {
            get {
                return ResourceManager.GetString("ShowOrganisationView", resourceCulture);
            }
        }
        
        public static string ShowPerson
        {
            get {
                return ResourceManager.GetString("ShowPerson", resourceCulture);
            }
        }
        
        public static string ShowPlace
        {
            get {
                return ResourceManager.GetString("ShowPlace", resourceCulture);
            }
        }
        
        public static string ShowPreview
        {
            get {
                return ResourceManager.GetString("ShowPreview", resourceCulture);
            }
        }
        
        public static string ShowProject
        {
            get {
                return ResourceManager.GetString("ShowProject", resourceCulture);
            }
        }
        
        public static string ShowReportID
        {
            get {
                return ResourceManager.GetString("ShowReportID", resourceCulture);
            }
        }
        
        public static string ShowTabs
        {
            get {
                return ResourceManager.GetString("ShowTabs", resourceCulture);
            }
        }
        
        public static string ShowTitleOnImage
        {
            get {
                return ResourceManager.GetString("ShowTitleOnImage", resourceCulture);
            }
        }
        
        public static string Signal
        {
            get {
                return ResourceManager.GetString("Signal", resourceCulture);
            }
        }

        public static string SignalStrength
        {
            get {
                return ResourceManager.GetString("SignalStrength", resourceCulture);
            }
        }

        public static string SignalType
        {
            get {
                return ResourceManager.GetString("SignalType", resourceCulture);
            }
        }

        public static string SingleFile
        {
            get {
                return ResourceManager.GetString("SingleFile", resourceCulture);
            }
        }
        
        public static string Site
        {
            get {
                return ResourceManager.GetString("Site", resourceCulture);
            }
        }
        
        public static string Size
        {
            get {
                return ResourceManager.GetString("Size", resourceCulture);
            }
        }
        
        public static string SlotX
        {
            get {
                return ResourceManager.GetString("SlotX", resourceCulture);
            }
        }

        public static string Slow
        {
            get {
                return ResourceManager.GetString("Slow", resourceCulture);
            }
        }

        public static string Small
        {
            get {
                return ResourceManager.GetString("Small", resourceCulture);
            }
        }

        public static string SmallScreenMode
        {
            get {
                return ResourceManager.GetString("SmallScreenMode", resourceCulture);
            }
        }

        public static string SMS_
        {
            get {
                return ResourceManager.GetString("SMS_", resourceCulture);
            }
        }
        
        public static string SMSAlertNumbers
        {
            get {
                return ResourceManager.GetString("SMSAlertNumbers", resourceCulture);
            }
        }
        
        public static string SMSExampleNumber
        {
            get {
                return ResourceManager.GetString("SMSExampleNumber", resourceCulture);
            }
        }
        
        public static string Snippet
        {
            get {
                return ResourceManager.GetString("Snippet", resourceCulture);
            }
        }
        
        public static string SnippetList
        {
            get {
                return ResourceManager.GetString("SnippetList", resourceCulture);
            }
        }
        
        public static string SoftwareUpdateRequired
        {
            get {
                return ResourceManager.GetString("SoftwareUpdateRequired", resourceCulture);
            }
        }
        
        public static string SoftwareUpdateRequired_Simple
        {
            get {
                return ResourceManager.GetString("SoftwareUpdateRequired_Simple", resourceCulture);
            }
        }
        
        public static string SortBy
        {
            get {
                return ResourceManager.GetString("SortBy", resourceCulture);
            }
        }
        
        public static string SoundLevelMeter
        {
            get {
                return ResourceManager.GetString("SoundLevelMeter", resourceCulture);
            }
        }
        
        public static string SourceDescription
        {
            get {
                return ResourceManager.GetString("SourceDescription", resourceCulture);
            }
        }

        public static string SpeakerCalibration
        {
            get {
                return ResourceManager.GetString("SpeakerCalibration", resourceCulture);
            }
        }

        public static string SpeakerCalibrationFailed
        {
            get {
                return ResourceManager.GetString("SpeakerCalibrationFailed", resourceCulture);
            }
        }

        public static string SpeakerCalibrationSuccessful
        {
            get {
                return ResourceManager.GetString("SpeakerCalibrationSuccessful", resourceCulture);
            }
        }

        public static string SpeakerCalibrationWizard
        {
            get {
                return ResourceManager.GetString("SpeakerCalibrationWizard", resourceCulture);
            }
        }

        public static string SplMaxDataTypes
        {
            get {
                return ResourceManager.GetString("SplMaxDataTypes", resourceCulture);
            }
        }
        
        public static string SPLXMaxTime
        {
            get {
                return ResourceManager.GetString("SPLXMaxTime", resourceCulture);
            }
        }
        
        public static string SSLError
        {
            get {
                return ResourceManager.GetString("SSLError", resourceCulture);
            }
        }
        
        public static string StandardQuality
        {
            get {
                return ResourceManager.GetString("StandardQuality", resourceCulture);
            }
        }
        
        public static string StartAtX
        {
            get {
                return ResourceManager.GetString("StartAtX", resourceCulture);
            }
        }
        
        public static string StartingDownload
        {
            get {
                return ResourceManager.GetString("StartingDownload", resourceCulture);
            }
        }

        public static string StartMeasurement
        {
            get {
                return ResourceManager.GetString("StartMeasurement", resourceCulture);
            }
        }

        public static string StartUpdate
        {
            get {
                return ResourceManager.GetString("StartUpdate", resourceCulture);
            }
        }

        public static string StatisticalLevel
        {
            get {
                return ResourceManager.GetString("StatisticalLevel", resourceCulture);
            }
        }
        
        public static string StatisticalLevels_Ln
        {
            get {
                return ResourceManager.GetString("StatisticalLevels_Ln", resourceCulture);
            }
        }
        
        public static string Stop
        {
            get {
                return ResourceManager.GetString("Stop", resourceCulture);
            }
        }

        public static string StopAtX
        {
            get {
                return ResourceManager.GetString("StopAtX", resourceCulture);
            }
        }

        public static string StopMeasurement
        {
            get {
                return ResourceManager.GetString("StopMeasurement", resourceCulture);
            }
        }
        
        public static string Stopped
        {
            get {
                return ResourceManager.GetString("Stopped", resourceCulture);
            }
        }
        
        public static string Storage
        {
            get {
                return ResourceManager.GetString("Storage", resourceCulture);
            }
        }
        
        public static string StorageManager
        {
            get {
                return ResourceManager.GetString("StorageManager", resourceCulture);
            }
        }

        public static string StorageSettings
        {
            get {
                return ResourceManager.GetString("StorageSettings", resourceCulture);
            }
        }
        
        public static string StoringAudio
        {
            get {
                return ResourceManager.GetString("StoringAudio", resourceCulture);
            }
        }
        
        public static string StoringAuditRecords
        {
            get {
                return ResourceManager.GetString("StoringAuditRecords", resourceCulture);
            }
        }
        
        public static string StudioQuality
        {
            get {
                return ResourceManager.GetString("StudioQuality", resourceCulture);
            }
        }
        
        public static string SubProjectOf
        {
            get {
                return ResourceManager.GetString("SubProjectOf", resourceCulture);
            }
        }
        
        public static string SuitableHearingDefenders
        {
            get {
                return ResourceManager.GetString("SuitableHearingDefenders", resourceCulture);
            }
        }
        
        public static string SummaryTab
        {
            get {
                return ResourceManager.GetString("SummaryTab", resourceCulture);
            }
        }
        
        public static string Surface
        {
            get {
                return ResourceManager.GetString("Surface", resourceCulture);
            }
        }
        
        public static string Sustain
        {
            get {
                return ResourceManager.GetString("Sustain", resourceCulture);
            }
        }
        
        public static string SustainDuration
        {
            get {
                return ResourceManager.GetString("SustainDuration", resourceCulture);
            }
        }

        public static string SwitchDatabase
        {
            get {
                return ResourceManager.GetString("SwitchDatabase", resourceCulture);
            }
        }

        public static string SwitchTemplates
        {
            get {
                return ResourceManager.GetString("SwitchTemplates", resourceCulture);
            }
        }

        public static string SynchroniseTimes
        {
            get {
                return ResourceManager.GetString("SynchroniseTimes", resourceCulture);
            }
        }
        
        public static string TableTypes
        {
            get {
                return ResourceManager.GetString("TableTypes", resourceCulture);
            }
        }
        
        public static string TableView
        {
            get {
                return ResourceManager.GetString("TableView", resourceCulture);
            }
        }
        
        public static string Tamper
        {
            get {
                return ResourceManager.GetString("Tamper", resourceCulture);
            }
        }
        
        public static string TamperDetectionThreshold
        {
            get {
                return ResourceManager.GetString("TamperDetectionThreshold", resourceCulture);
            }
        }
        
        public static string TamperDoseWarnings
        {
            get {
                return ResourceManager.GetString("TamperDoseWarnings", resourceCulture);
            }
        }
        
        public static string TaskAuditStoreDownload
        {
            get {
                return ResourceManager.GetString("TaskAuditStoreDownload", resourceCulture);
            }
        }
        
        public static string TaskAuditStoreView
        {
            get {
                return ResourceManager.GetString("TaskAuditStoreView", resourceCulture);
            }
        }
        
        public static string TaskCalibrateSpeakers
        {
            get {
                return ResourceManager.GetString("TaskCalibrateSpeakers", resourceCulture);
            }
        }

        public static string TaskCalibrations
        {
            get {
                return ResourceManager.GetString("TaskCalibrations", resourceCulture);
            }
        }
        
        public static string TaskManageDatabase
        {
            get {
                return ResourceManager.GetString("TaskManageDatabase", resourceCulture);
            }
        }
        
        public static string TaskOptimusCloudSettings
        {
            get {
                return ResourceManager.GetString("TaskOptimusCloudSettings", resourceCulture);
            }
        }
        
        public static string TaskTransferWizard
        {
            get {
                return ResourceManager.GetString("TaskTransferWizard", resourceCulture);
            }
        }
        
        public static string TempGroupDescription
        {
            get {
                return ResourceManager.GetString("TempGroupDescription", resourceCulture);
            }
        }
        
        public static string TemplateDuplicateError
        {
            get {
                return ResourceManager.GetString("TemplateDuplicateError", resourceCulture);
            }
        }
        
        public static string Temporary
        {
            get {
                return ResourceManager.GetString("Temporary", resourceCulture);
            }
        }
        
        public static string TemporaryGroup
        {
            get {
                return ResourceManager.GetString("TemporaryGroup", resourceCulture);
            }
        }

        public static string Text
        {
            get {
                return ResourceManager.GetString("Text", resourceCulture);
            }
        }

        public static string Thankyou
        {
            get {
                return ResourceManager.GetString("Thankyou", resourceCulture);
            }
        }

        public static string ThankyoudoseBadge5
        {
            get {
                return ResourceManager.GetString("ThankyoudoseBadge5", resourceCulture);
            }
        }

        public static string ThankyouOptimus
        {
            get {
                return ResourceManager.GetString("ThankyouOptimus", resourceCulture);
            }
        }

        public static string ThankyouTrojan
        {
            get {
                return ResourceManager.GetString("ThankyouTrojan", resourceCulture);
            }
        }

        public static string ThenChooseExactOptions
        {
            get {
                return ResourceManager.GetString("ThenChooseExactOptions", resourceCulture);
            }
        }

        public static string Threshold_dB
        {
            get {
                return ResourceManager.GetString("Threshold_dB", resourceCulture);
            }
        }

        public static string Threshold_dBs
        {
            get {
                return ResourceManager.GetString("Threshold_dBs", resourceCulture);
            }
        }

        public static string Threshold_High
        {
            get {
                return ResourceManager.GetString("Threshold_High", resourceCulture);
            }
        }

        public static string Threshold_Low
        {
            get {
                return ResourceManager.GetString("Threshold_Low", resourceCulture);
            }
        }

        public static string Threshold_Medium
        {
            get {
                return ResourceManager.GetString("Threshold_Medium", resourceCulture);
            }
        }

        public static string ThresholdAbridged
        {
            get {
                return ResourceManager.GetString("ThresholdAbridged", resourceCulture);
            }
        }
        
        public static string ThresholdLow
        {
            get {
                return ResourceManager.GetString("ThresholdLow", resourceCulture);
            }
        }
        
        public static string THTabMarkerTooltip
        {
            get {
                return ResourceManager.GetString("THTabMarkerTooltip", resourceCulture);
            }
        }
        
        public static string THTabTimeHistoryTooltip
        {
            get {
                return ResourceManager.GetString("THTabTimeHistoryTooltip", resourceCulture);
            }
        }
        
        public static string Time_HHMMSS_12
        {
            get {
                return ResourceManager.GetString("Time_HHMMSS_12", resourceCulture);
            }
        }

        public static string Time_HHMMSS_24
        {
            get {
                return ResourceManager.GetString("Time_HHMMSS_24", resourceCulture);
            }
        }

        public static string TimeConstant
        {
            get {
                return ResourceManager.GetString("TimeConstant", resourceCulture);
            }
        }

        public static string TimeFormat
        {
            get {
                return ResourceManager.GetString("TimeFormat", resourceCulture);
            }
        }

        public static string TimeHistory1
        {
            get {
                return ResourceManager.GetString("TimeHistory1", resourceCulture);
            }
        }

        public static string TimeHistory2
        {
            get {
                return ResourceManager.GetString("TimeHistory2", resourceCulture);
            }
        }

        public static string TimeHistoryGraph
        {
            get {
                return ResourceManager.GetString("TimeHistoryGraph", resourceCulture);
            }
        }

        public static string TimeHistoryOverlapWarning
        {
            get {
                return ResourceManager.GetString("TimeHistoryOverlapWarning", resourceCulture);
            }
        }
        
        public static string TimeHistoryRate
        {
            get {
                return ResourceManager.GetString("TimeHistoryRate", resourceCulture);
            }
        }
        
        public static string TimeHistoryRate_Octave
        {
            get {
                return ResourceManager.GetString("TimeHistoryRate_Octave", resourceCulture);
            }
        }
        
        public static string Timer
        {
            get {
                return ResourceManager.GetString("Timer", resourceCulture);
            }
        }
        
        public static string TimeResolution
        {
            get {
                return ResourceManager.GetString("TimeResolution", resourceCulture);
            }
        }

        public static string TimerMeasurementOverlapWarning
        {
            get {
                return ResourceManager.GetString("TimerMeasurementOverlapWarning", resourceCulture);
            }
        }

        public static string TimerPauseOverlapWarning
        {
            get {
                return ResourceManager.GetString("TimerPauseOverlapWarning", resourceCulture);
            }
        }
        
        public static string TimeSpanTooGreatForCalcError
        {
            get {
                return ResourceManager.GetString("TimeSpanTooGreatForCalcError", resourceCulture);
            }
        }
        
        public static string TimeToExceedance
        {
            get {
                return ResourceManager.GetString("TimeToExceedance", resourceCulture);
            }
        }
        
        public static string TimeToExceedanceAbridged
        {
            get {
                return ResourceManager.GetString("TimeToExceedanceAbridged", resourceCulture);
            }
        }
        
        public static string TimeWeighting
        {
            get {
                return ResourceManager.GetString("TimeWeighting", resourceCulture);
            }
        }
        
        public static string Today
        {
            get {
                return ResourceManager.GetString("Today", resourceCulture);
            }
        }
        
        public static string ToggleOutputLine
        {
            get {
                return ResourceManager.GetString("ToggleOutputLine", resourceCulture);
            }
        }
        
        public static string Tolerance
        {
            get {
                return ResourceManager.GetString("Tolerance", resourceCulture);
            }
        }
        
        public static string TonalNoiseReport
        {
            get {
                return ResourceManager.GetString("TonalNoiseReport", resourceCulture);
            }
        }
        
        public static string Tone
        {
            get {
                return ResourceManager.GetString("Tone", resourceCulture);
            }
        }
        
        public static string ToneDetection
        {
            get {
                return ResourceManager.GetString("ToneDetection", resourceCulture);
            }
        }
        
        public static string ToneNotSupported
        {
            get {
                return ResourceManager.GetString("ToneNotSupported", resourceCulture);
            }
        }

        public static string ToneRule
        {
            get {
                return ResourceManager.GetString("ToneRule", resourceCulture);
            }
        }

        public static string TotalAssumedLevel
        {
            get {
                return ResourceManager.GetString("TotalAssumedLevel", resourceCulture);
            }
        }
        
        public static string TotalDuration
        {
            get {
                return ResourceManager.GetString("TotalDuration", resourceCulture);
            }
        }
        
        public static string TotalExposureDuration
        {
            get {
                return ResourceManager.GetString("TotalExposureDuration", resourceCulture);
            }
        }
        
        public static string TotalLAeq
        {
            get {
                return ResourceManager.GetString("TotalLAeq", resourceCulture);
            }
        }
    }
}
