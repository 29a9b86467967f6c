namespace SolvoZo.Goldfish.Languages {
    using System;
    
    #pragma warning disable 1591
    
    
    public partial class Language {
        
        public static string TotalX {
            get {
                return ResourceManager.GetString("TotalX", resourceCulture);
            }
        }
        
        public static string TotalXDatabases {
            get {
                return ResourceManager.GetString("TotalXDatabases", resourceCulture);
            }
        }
        
        public static string TransferComplete {
            get {
                return ResourceManager.GetString("TransferComplete", resourceCulture);
            }
        }
        
        public static string TransferFailed {
            get {
                return ResourceManager.GetString("TransferFailed", resourceCulture);
            }
        }
        
        public static string TransferingMeasurementDescription {
            get {
                return ResourceManager.GetString("TransferingMeasurementDescription", resourceCulture);
            }
        }
        
        public static string TransferMeasurements {
            get {
                return ResourceManager.GetString("TransferMeasurements", resourceCulture);
            }
        }
        
        public static string Transferring {
            get {
                return ResourceManager.GetString("Transferring", resourceCulture);
            }
        }
        
        public static string TransferSettings {
            get {
                return ResourceManager.GetString("TransferSettings", resourceCulture);
            }
        }
        
        public static string TransferSettingsFromFile {
            get {
                return ResourceManager.GetString("TransferSettingsFromFile", resourceCulture);
            }
        }
        
        public static string TransferSettingsFromSelectedInstrument {
            get {
                return ResourceManager.GetString("TransferSettingsFromSelectedInstrument", resourceCulture);
            }
        }
        
        public static string TransferSettingsWarning {
            get {
                return ResourceManager.GetString("TransferSettingsWarning", resourceCulture);
            }
        }
        
        public static string TransportMode {
            get {
                return ResourceManager.GetString("TransportMode", resourceCulture);
            }
        }
        
        public static string TransportModeWarning {
            get {
                return ResourceManager.GetString("TransportModeWarning", resourceCulture);
            }
        }
        
        public static string Triangular {
            get {
                return ResourceManager.GetString("Triangular", resourceCulture);
            }
        }
        
        public static string Trigger {
            get {
                return ResourceManager.GetString("Trigger", resourceCulture);
            }
        }
        
        public static string TriggerActionsInfo {
            get {
                return ResourceManager.GetString("TriggerActionsInfo", resourceCulture);
            }
        }
        
        public static string TriggerDescriptionNewInstrWizard {
            get {
                return ResourceManager.GetString("TriggerDescriptionNewInstrWizard", resourceCulture);
            }
        }
        
        public static string TriggerEnabled {
            get {
                return ResourceManager.GetString("TriggerEnabled", resourceCulture);
            }
        }
        
        public static string TriggerEnableNewInstrWizard {
            get {
                return ResourceManager.GetString("TriggerEnableNewInstrWizard", resourceCulture);
            }
        }
        
        public static string TriggerLevelNewInstrWizard {
            get {
                return ResourceManager.GetString("TriggerLevelNewInstrWizard", resourceCulture);
            }
        }
        
        public static string TriggerMoreOptionsAvailableNewInstrWizard {
            get {
                return ResourceManager.GetString("TriggerMoreOptionsAvailableNewInstrWizard", resourceCulture);
            }
        }
        
        public static string TriggersNotSupported {
            get {
                return ResourceManager.GetString("TriggersNotSupported", resourceCulture);
            }
        }
        
        public static string TriggerTemplateEditor {
            get {
                return ResourceManager.GetString("TriggerTemplateEditor", resourceCulture);
            }
        }
        
        public static string TrojanHelp {
            get {
                return ResourceManager.GetString("TrojanHelp", resourceCulture);
            }
        }
        
        public static string TrojanMaxAudioHelp {
            get {
                return ResourceManager.GetString("TrojanMaxAudioHelp", resourceCulture);
            }
        }
        
        public static string TrojanPrePostTriggerHelp {
            get {
                return ResourceManager.GetString("TrojanPrePostTriggerHelp", resourceCulture);
            }
        }
        
        public static string TWA {
            get {
                return ResourceManager.GetString("TWA", resourceCulture);
            }
        }
        
        public static string Twitter {
            get {
                return ResourceManager.GetString("Twitter", resourceCulture);
            }
        }
        
        public static string Twitter_ {
            get {
                return ResourceManager.GetString("Twitter_", resourceCulture);
            }
        }
        
        public static string ULTExceedanceDuration {
            get {
                return ResourceManager.GetString("ULTExceedanceDuration", resourceCulture);
            }
        }
        
        public static string ULTLevel {
            get {
                return ResourceManager.GetString("ULTLevel", resourceCulture);
            }
        }
        
        public static string UnableToCommuicateWithDynamic {
            get {
                return ResourceManager.GetString("UnableToCommuicateWithDynamic", resourceCulture);
            }
        }
        
        public static string UnableToCommuicateWithDynamicOrCloud {
            get {
                return ResourceManager.GetString("UnableToCommuicateWithDynamicOrCloud", resourceCulture);
            }
        }
        
        public static string UnableToCommunicateWithCloud {
            get {
                return ResourceManager.GetString("UnableToCommunicateWithCloud", resourceCulture);
            }
        }
        
        public static string UnableToConnectOptimusCloud {
            get {
                return ResourceManager.GetString("UnableToConnectOptimusCloud", resourceCulture);
            }
        }
        
        public static string UnableToFindValidDatabase {
            get {
                return ResourceManager.GetString("UnableToFindValidDatabase", resourceCulture);
            }
        }
        
        public static string UnderProtection {
            get {
                return ResourceManager.GetString("UnderProtection", resourceCulture);
            }
        }
        
        public static string UnderProtectionDescription {
            get {
                return ResourceManager.GetString("UnderProtectionDescription", resourceCulture);
            }
        }
        
        public static string Units {
            get {
                return ResourceManager.GetString("Units", resourceCulture);
            }
        }
        
        public static string Unlimited {
            get {
                return ResourceManager.GetString("Unlimited", resourceCulture);
            }
        }
        
        public static string Unweighted {
            get {
                return ResourceManager.GetString("Unweighted", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string UpdateFailedMessage {
            get {
                return ResourceManager.GetString("UpdateFailedMessage", resourceCulture);
            }
        }
        
        public static string UpdatePPP {
            get {
                return ResourceManager.GetString("UpdatePPP", resourceCulture);
            }
        }
        
        public static string UpdateRequiredForDatabase {
            get {
                return ResourceManager.GetString("UpdateRequiredForDatabase", resourceCulture);
            }
        }
        
        public static string UpdatesAreAvailable {
            get {
                return ResourceManager.GetString("UpdatesAreAvailable", resourceCulture);
            }
        }
        
        public static string UpdateSettings {
            get {
                return ResourceManager.GetString("UpdateSettings", resourceCulture);
            }
        }
        
        public static string UpdatesHaveBeenInstalled {
            get {
                return ResourceManager.GetString("UpdatesHaveBeenInstalled", resourceCulture);
            }
        }
        
        public static string UpdateToLatestFirmware {
            get {
                return ResourceManager.GetString("UpdateToLatestFirmware", resourceCulture);
            }
        }
        
        public static string UpdatingSettings {
            get {
                return ResourceManager.GetString("UpdatingSettings", resourceCulture);
            }
        }
        
        public static string UpgradeAudioStorage {
            get {
                return ResourceManager.GetString("UpgradeAudioStorage", resourceCulture);
            }
        }
        
        public static string UploadFirmware {
            get {
                return ResourceManager.GetString("UploadFirmware", resourceCulture);
            }
        }
        
        public static string Uploading {
            get {
                return ResourceManager.GetString("Uploading", resourceCulture);
            }
        }
        
        public static string UploadToOnlineAcousticFingerprintLibrary {
            get {
                return ResourceManager.GetString("UploadToOnlineAcousticFingerprintLibrary", resourceCulture);
            }
        }
        
        public static string UpperActionLevel {
            get {
                return ResourceManager.GetString("UpperActionLevel", resourceCulture);
            }
        }
        
        public static string UpperExposureActionLevel {
            get {
                return ResourceManager.GetString("UpperExposureActionLevel", resourceCulture);
            }
        }
        
        public static string UpperPeakActionLevel {
            get {
                return ResourceManager.GetString("UpperPeakActionLevel", resourceCulture);
            }
        }
        
        public static string UseAssumedLevel {
            get {
                return ResourceManager.GetString("UseAssumedLevel", resourceCulture);
            }
        }
        
        public static string UseAutoBrightness {
            get {
                return ResourceManager.GetString("UseAutoBrightness", resourceCulture);
            }
        }
        
        public static string Used {
            get {
                return ResourceManager.GetString("Used", resourceCulture);
            }
        }
        
        public static string UseDefenders {
            get {
                return ResourceManager.GetString("UseDefenders", resourceCulture);
            }
        }
        
        public static string UseFixedTimes {
            get {
                return ResourceManager.GetString("UseFixedTimes", resourceCulture);
            }
        }
        
        public static string UsePeriods {
            get {
                return ResourceManager.GetString("UsePeriods", resourceCulture);
            }
        }
        
        public static string UserCalibration {
            get {
                return ResourceManager.GetString("UserCalibration", resourceCulture);
            }
        }
        
        public static string UserIntegratorA {
            get {
                return ResourceManager.GetString("UserIntegratorA", resourceCulture);
            }
        }
        
        public static string UserIntegratorB {
            get {
                return ResourceManager.GetString("UserIntegratorB", resourceCulture);
            }
        }
        
        public static string UserMetric {
            get {
                return ResourceManager.GetString("UserMetric", resourceCulture);
            }
        }
        
        public static string UseSetupWizardToCustomise {
            get {
                return ResourceManager.GetString("UseSetupWizardToCustomise", resourceCulture);
            }
        }
        
        public static string UseSinglePeriod {
            get {
                return ResourceManager.GetString("UseSinglePeriod", resourceCulture);
            }
        }
        
        public static string UseXdBDeratingFactor {
            get {
                return ResourceManager.GetString("UseXdBDeratingFactor", resourceCulture);
            }
        }
        
        public static string UsingMarker_ {
            get {
                return ResourceManager.GetString("UsingMarker_", resourceCulture);
            }
        }
        
        public static string ValueX {
            get {
                return ResourceManager.GetString("ValueX", resourceCulture);
            }
        }
        
        public static string VdBCorrection {
            get {
                return ResourceManager.GetString("VdBCorrection", resourceCulture);
            }
        }
        
        public static string Verifying {
            get {
                return ResourceManager.GetString("Verifying", resourceCulture);
            }
        }
        
        public static string Version {
            get {
                return ResourceManager.GetString("Version", resourceCulture);
            }
        }
        
        public static string Version_ {
            get {
                return ResourceManager.GetString("Version_", resourceCulture);
            }
        }
        
        public static string Via {
            get {
                return ResourceManager.GetString("Via", resourceCulture);
            }
        }
        
        public static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }
        
        public static string ViewEnd {
            get {
                return ResourceManager.GetString("ViewEnd", resourceCulture);
            }
        }
        
        public static string ViewFront {
            get {
                return ResourceManager.GetString("ViewFront", resourceCulture);
            }
        }
        
        public static string ViewMap {
            get {
                return ResourceManager.GetString("ViewMap", resourceCulture);
            }
        }
        
        public static string ViewReports {
            get {
                return ResourceManager.GetString("ViewReports", resourceCulture);
            }
        }
        
        public static string ViewReset {
            get {
                return ResourceManager.GetString("ViewReset", resourceCulture);
            }
        }
        
        public static string ViewTop {
            get {
                return ResourceManager.GetString("ViewTop", resourceCulture);
            }
        }
        
        public static string VoiceTag {
            get {
                return ResourceManager.GetString("VoiceTag", resourceCulture);
            }
        }
        
        public static string Volume {
            get {
                return ResourceManager.GetString("Volume", resourceCulture);
            }
        }
        
        public static string WaitinfForPermission {
            get {
                return ResourceManager.GetString("WaitinfForPermission", resourceCulture);
            }
        }
        
        public static string WandInterface {
            get {
                return ResourceManager.GetString("WandInterface", resourceCulture);
            }
        }
        
        public static string WandPagesDescription {
            get {
                return ResourceManager.GetString("WandPagesDescription", resourceCulture);
            }
        }
        
        public static string WandSPLMaxTime {
            get {
                return ResourceManager.GetString("WandSPLMaxTime", resourceCulture);
            }
        }
        
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        public static string WarningDifferentIntegrators {
            get {
                return ResourceManager.GetString("WarningDifferentIntegrators", resourceCulture);
            }
        }
        
        public static string WarningPictureTooLarge {
            get {
                return ResourceManager.GetString("WarningPictureTooLarge", resourceCulture);
            }
        }
        
        public static string WarnRuleCount {
            get {
                return ResourceManager.GetString("WarnRuleCount", resourceCulture);
            }
        }
        
        public static string WarnRuleCountNew {
            get {
                return ResourceManager.GetString("WarnRuleCountNew", resourceCulture);
            }
        }
        
        public static string WarnTriggerCount {
            get {
                return ResourceManager.GetString("WarnTriggerCount", resourceCulture);
            }
        }
        
        public static string Weekly {
            get {
                return ResourceManager.GetString("Weekly", resourceCulture);
            }
        }
        
        public static string WeeklyExposureReport {
            get {
                return ResourceManager.GetString("WeeklyExposureReport", resourceCulture);
            }
        }
        
        public static string WelcomeLinks {
            get {
                return ResourceManager.GetString("WelcomeLinks", resourceCulture);
            }
        }
        
        public static string WelcomeMessage {
            get {
                return ResourceManager.GetString("WelcomeMessage", resourceCulture);
            }
        }
        
        public static string WelcomeToNoiseTools {
            get {
                return ResourceManager.GetString("WelcomeToNoiseTools", resourceCulture);
            }
        }
        
        public static string WelcomeToNoiseTools_Short {
            get {
                return ResourceManager.GetString("WelcomeToNoiseTools_Short", resourceCulture);
            }
        }
        
        public static string WindFarmOptions {
            get {
                return ResourceManager.GetString("WindFarmOptions", resourceCulture);
            }
        }
        
        public static string WindowFunction {
            get {
                return ResourceManager.GetString("WindowFunction", resourceCulture);
            }
        }
        
        public static string WirelessConnectionSettings {
            get {
                return ResourceManager.GetString("WirelessConnectionSettings", resourceCulture);
            }
        }
        
        public static string XDay {
            get {
                return ResourceManager.GetString("XDay", resourceCulture);
            }
        }
        
        public static string XDays {
            get {
                return ResourceManager.GetString("XDays", resourceCulture);
            }
        }
        
        public static string XFreqWeightingAbridged {
            get {
                return ResourceManager.GetString("XFreqWeightingAbridged", resourceCulture);
            }
        }
        
        public static string XGroup {
            get {
                return ResourceManager.GetString("XGroup", resourceCulture);
            }
        }
        
        public static string XHour {
            get {
                return ResourceManager.GetString("XHour", resourceCulture);
            }
        }
        
        public static string XHours {
            get {
                return ResourceManager.GetString("XHours", resourceCulture);
            }
        }
        
        public static string XMins {
            get {
                return ResourceManager.GetString("XMins", resourceCulture);
            }
        }
        
        public static string XMinute {
            get {
                return ResourceManager.GetString("XMinute", resourceCulture);
            }
        }
        
        public static string XMinutes {
            get {
                return ResourceManager.GetString("XMinutes", resourceCulture);
            }
        }
        
        public static string XofXRules {
            get {
                return ResourceManager.GetString("XofXRules", resourceCulture);
            }
        }
        
        public static string XOfXSpaceUsed {
            get {
                return ResourceManager.GetString("XOfXSpaceUsed", resourceCulture);
            }
        }
        
        public static string XSecond {
            get {
                return ResourceManager.GetString("XSecond", resourceCulture);
            }
        }
        
        public static string XSeconds {
            get {
                return ResourceManager.GetString("XSeconds", resourceCulture);
            }
        }
        
        public static string XSpaceUsed {
            get {
                return ResourceManager.GetString("XSpaceUsed", resourceCulture);
            }
        }
        
        public static string XWeighted {
            get {
                return ResourceManager.GetString("XWeighted", resourceCulture);
            }
        }
        
        public static string Year {
            get {
                return ResourceManager.GetString("Year", resourceCulture);
            }
        }
        
        public static string Yellow {
            get {
                return ResourceManager.GetString("Yellow", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        public static string Yesterday {
            get {
                return ResourceManager.GetString("Yesterday", resourceCulture);
            }
        }
        
        public static string ZoomAll {
            get {
                return ResourceManager.GetString("ZoomAll", resourceCulture);
            }
        }
        
        public static string ZWeighted {
            get {
                return ResourceManager.GetString("ZWeighted", resourceCulture);
            }
        }
    }
}
#pragma warning restore 1591
