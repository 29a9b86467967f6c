namespace SolvoZo.Goldfish.Languages {
    using System;
    
    
    public partial class Language {

        public static string Gaussian {
            get {
                return ResourceManager.GetString("Gaussian", resourceCulture);
            }
        }

        public static string GenerateFullFFT {
            get {
                return ResourceManager.GetString("GenerateFullFFT", resourceCulture);
            }
        }

        public static string GetOlderMeasurements {
            get {
                return ResourceManager.GetString("GetOlderMeasurements", resourceCulture);
            }
        }

        public static string GigaByte {
            get {
                return ResourceManager.GetString("GigaByte", resourceCulture);
            }
        }

        public static string GoesAbove {
            get {
                return ResourceManager.GetString("GoesAbove", resourceCulture);
            }
        }

        public static string GoesBelow {
            get {
                return ResourceManager.GetString("GoesBelow", resourceCulture);
            }
        }

        public static string GoToAudioView {
            get {
                return ResourceManager.GetString("GoToAudioView", resourceCulture);
            }
        }

        public static string GoToFrequencyBandsView {
            get {
                return ResourceManager.GetString("GoToFrequencyBandsView", resourceCulture);
            }
        }

        public static string GotoMeasurement {
            get {
                return ResourceManager.GetString("GotoMeasurement", resourceCulture);
            }
        }

        public static string GoToTimeHistoryView {
            get {
                return ResourceManager.GetString("GoToTimeHistoryView", resourceCulture);
            }
        }

        public static string GpsAssistDataUpdated {
            get {
                return ResourceManager.GetString("GpsAssistDataUpdated", resourceCulture);
            }
        }

        public static string GpsAssistDataUpdating {
            get {
                return ResourceManager.GetString("GpsAssistDataUpdating", resourceCulture);
            }
        }

        public static string GPSQuality {
            get {
                return ResourceManager.GetString("GPSQuality", resourceCulture);
            }
        }

        public static string GPUScore {
            get {
                return ResourceManager.GetString("GPUScore", resourceCulture);
            }
        }

        public static string GraphicsCardFaster {
            get {
                return ResourceManager.GetString("GraphicsCardFaster", resourceCulture);
            }
        }

        public static string GraphicsCardOptions {
            get {
                return ResourceManager.GetString("GraphicsCardOptions", resourceCulture);
            }
        }

        public static string GraphicsCardSlower {
            get {
                return ResourceManager.GetString("GraphicsCardSlower", resourceCulture);
            }
        }

        public static string GraphNotEnoughData {
            get {
                return ResourceManager.GetString("GraphNotEnoughData", resourceCulture);
            }
        }

        public static string GraphTypes {
            get {
                return ResourceManager.GetString("GraphTypes", resourceCulture);
            }
        }

        public static string GreaterThan {
            get {
                return ResourceManager.GetString("GreaterThan", resourceCulture);
            }
        }

        public static string GroupActions {
            get {
                return ResourceManager.GetString("GroupActions", resourceCulture);
            }
        }

        public static string GroupDoseBadge5Report {
            get {
                return ResourceManager.GetString("GroupDoseBadge5Report", resourceCulture);
            }
        }

        public static string GroupDoseBadgeReport {
            get {
                return ResourceManager.GetString("GroupDoseBadgeReport", resourceCulture);
            }
        }

        public static string GroupDownloadedMeasurements {
            get {
                return ResourceManager.GetString("GroupDownloadedMeasurements", resourceCulture);
            }
        }

        public static string GroupSummaryReport {
            get {
                return ResourceManager.GetString("GroupSummaryReport", resourceCulture);
            }
        }

        public static string GroupSummaryViewFileType {
            get {
                return ResourceManager.GetString("GroupSummaryViewFileType", resourceCulture);
            }
        }

        public static string HasAudio {
            get {
                return ResourceManager.GetString("HasAudio", resourceCulture);
            }
        }

        public static string HasVoiceTag {
            get {
                return ResourceManager.GetString("HasVoiceTag", resourceCulture);
            }
        }

        public static string Hearing {
            get {
                return ResourceManager.GetString("Hearing", resourceCulture);
            }
        }

        public static string HearingDefenderListReport {
            get {
                return ResourceManager.GetString("HearingDefenderListReport", resourceCulture);
            }
        }

        public static string HearingDefenderReport {
            get {
                return ResourceManager.GetString("HearingDefenderReport", resourceCulture);
            }
        }

        public static string HearingDefenderZeroPrompt {
            get {
                return ResourceManager.GetString("HearingDefenderZeroPrompt", resourceCulture);
            }
        }

        public static string HideFeed {
            get {
                return ResourceManager.GetString("HideFeed", resourceCulture);
            }
        }

        public static string HidePageFooter {
            get {
                return ResourceManager.GetString("HidePageFooter", resourceCulture);
            }
        }

        public static string HighChannel {
            get {
                return ResourceManager.GetString("HighChannel", resourceCulture);
            }
        }

        public static string Highest {
            get {
                return ResourceManager.GetString("Highest", resourceCulture);
            }
        }

        public static string HighestBand {
            get {
                return ResourceManager.GetString("HighestBand", resourceCulture);
            }
        }

        public static string HighestLAFMax {
            get {
                return ResourceManager.GetString("HighestLAFMax", resourceCulture);
            }
        }

        public static string HighestLCPeak {
            get {
                return ResourceManager.GetString("HighestLCPeak", resourceCulture);
            }
        }

        public static string HighestX {
            get {
                return ResourceManager.GetString("HighestX", resourceCulture);
            }
        }

        public static string HighLevelTooltip {
            get {
                return ResourceManager.GetString("HighLevelTooltip", resourceCulture);
            }
        }

        public static string HighlightedMarkers {
            get {
                return ResourceManager.GetString("HighlightedMarkers", resourceCulture);
            }
        }

        public static string HighlightedValues {
            get {
                return ResourceManager.GetString("HighlightedValues", resourceCulture);
            }
        }

        public static string HighQuality {
            get {
                return ResourceManager.GetString("HighQuality", resourceCulture);
            }
        }

        public static string IAccept {
            get {
                return ResourceManager.GetString("IAccept", resourceCulture);
            }
        }

        public static string IDNumber {
            get {
                return ResourceManager.GetString("IDNumber", resourceCulture);
            }
        }

        public static string Images {
            get {
                return ResourceManager.GetString("Images", resourceCulture);
            }
        }

        public static string ImageSize {
            get {
                return ResourceManager.GetString("ImageSize", resourceCulture);
            }
        }

        public static string Imported {
            get {
                return ResourceManager.GetString("Imported", resourceCulture);
            }
        }

        public static string ImportFromInstrument {
            get {
                return ResourceManager.GetString("ImportFromInstrument", resourceCulture);
            }
        }

        public static string Importing_ {
            get {
                return ResourceManager.GetString("Importing_", resourceCulture);
            }
        }

        public static string ImportingMeasurements {
            get {
                return ResourceManager.GetString("ImportingMeasurements", resourceCulture);
            }
        }

        public static string ImportingXFrom {
            get {
                return ResourceManager.GetString("ImportingXFrom", resourceCulture);
            }
        }

        public static string Improved {
            get {
                return ResourceManager.GetString("Improved", resourceCulture);
            }
        }

        public static string Impulse {
            get {
                return ResourceManager.GetString("Impulse", resourceCulture);
            }
        }

        public static string IncludeAudio {
            get {
                return ResourceManager.GetString("IncludeAudio", resourceCulture);
            }
        }

        public static string IncludeGroups {
            get {
                return ResourceManager.GetString("IncludeGroups", resourceCulture);
            }
        }

        public static string IncludePeoplePlacesProjects {
            get {
                return ResourceManager.GetString("IncludePeoplePlacesProjects", resourceCulture);
            }
        }

        public static string IncludeUnmarked {
            get {
                return ResourceManager.GetString("IncludeUnmarked", resourceCulture);
            }
        }

        public static string IncorrectNumberOfTemplates {
            get {
                return ResourceManager.GetString("IncorrectNumberOfTemplates", resourceCulture);
            }
        }

        public static string IncreasePriority {
            get {
                return ResourceManager.GetString("IncreasePriority", resourceCulture);
            }
        }

        public static string InLibrary {
            get {
                return ResourceManager.GetString("InLibrary", resourceCulture);
            }
        }

        public static string Input_UniqueIdentifier {
            get {
                return ResourceManager.GetString("Input_UniqueIdentifier", resourceCulture);
            }
        }

        public static string InstrumentCalibrationInformation {
            get {
                return ResourceManager.GetString("InstrumentCalibrationInformation", resourceCulture);
            }
        }

        public static string InstrumentDetails {
            get {
                return ResourceManager.GetString("InstrumentDetails", resourceCulture);
            }
        }

        public static string InstrumentInformation {
            get {
                return ResourceManager.GetString("InstrumentInformation", resourceCulture);
            }
        }

        public static string InstrumentRemoteControl {
            get {
                return ResourceManager.GetString("InstrumentRemoteControl", resourceCulture);
            }
        }

        public static string InstrumentSettings {
            get {
                return ResourceManager.GetString("InstrumentSettings", resourceCulture);
            }
        }

        public static string InstrumentSetupComplete {
            get {
                return ResourceManager.GetString("InstrumentSetupComplete", resourceCulture);
            }
        }

        public static string InstrumentSetupCompleteIbis {
            get {
                return ResourceManager.GetString("InstrumentSetupCompleteIbis", resourceCulture);
            }
        }

        public static string InstrumentTemplates {
            get {
                return ResourceManager.GetString("InstrumentTemplates", resourceCulture);
            }
        }

        public static string InstrumentUpdateFinished {
            get {
                return ResourceManager.GetString("InstrumentUpdateFinished", resourceCulture);
            }
        }

        public static string Integrating {
            get {
                return ResourceManager.GetString("Integrating", resourceCulture);
            }
        }

        public static string IntegratingSettings {
            get {
                return ResourceManager.GetString("IntegratingSettings", resourceCulture);
            }
        }

        public static string Integrator {
            get {
                return ResourceManager.GetString("Integrator", resourceCulture);
            }
        }

        public static string Integrators {
            get {
                return ResourceManager.GetString("Integrators", resourceCulture);
            }
        }

        public static string IntegratorsPeakAndWandPages {
            get {
                return ResourceManager.GetString("IntegratorsPeakAndWandPages", resourceCulture);
            }
        }

        public static string IntegratorSummary {
            get {
                return ResourceManager.GetString("IntegratorSummary", resourceCulture);
            }
        }

        public static string IntegratorX {
            get {
                return ResourceManager.GetString("IntegratorX", resourceCulture);
            }
        }

        public static string Interface {
            get {
                return ResourceManager.GetString("Interface", resourceCulture);
            }
        }

        public static string InterfaceOptions {
            get {
                return ResourceManager.GetString("InterfaceOptions", resourceCulture);
            }
        }

        public static string InternalAlkaline {
            get {
                return ResourceManager.GetString("InternalAlkaline", resourceCulture);
            }
        }

        public static string InternalBattery {
            get {
                return ResourceManager.GetString("InternalBattery", resourceCulture);
            }
        }

        public static string InternalLithium {
            get {
                return ResourceManager.GetString("InternalLithium", resourceCulture);
            }
        }

        public static string Internet {
            get {
                return ResourceManager.GetString("Internet", resourceCulture);
            }
        }

        public static string InternetFirewallissue {
            get {
                return ResourceManager.GetString("InternetFirewallissue", resourceCulture);
            }
        }

        public static string InvalidCredentials {
            get {
                return ResourceManager.GetString("InvalidCredentials", resourceCulture);
            }
        }

        public static string InvalidDatabases {
            get {
                return ResourceManager.GetString("InvalidDatabases", resourceCulture);
            }
        }

        public static string Invert {
            get {
                return ResourceManager.GetString("Invert", resourceCulture);
            }
        }

        public static string JobTitle {
            get {
                return ResourceManager.GetString("JobTitle", resourceCulture);
            }
        }

        public static string KeepTheseMeasurementsAndClose {
            get {
                return ResourceManager.GetString("KeepTheseMeasurementsAndClose", resourceCulture);
            }
        }

        public static string KeepThisMeasurementAndClose {
            get {
                return ResourceManager.GetString("KeepThisMeasurementAndClose", resourceCulture);
            }
        }

        public static string KiloByte {
            get {
                return ResourceManager.GetString("KiloByte", resourceCulture);
            }
        }

        public static string Knowledgebase {
            get {
                return ResourceManager.GetString("Knowledgebase", resourceCulture);
            }
        }

        public static string LAFMax {
            get {
                return ResourceManager.GetString("LAFMax", resourceCulture);
            }
        }

        public static string LAFMax115Exceeded {
            get {
                return ResourceManager.GetString("LAFMax115Exceeded", resourceCulture);
            }
        }

        public static string Language_ {
            get {
                return ResourceManager.GetString("Language_", resourceCulture);
            }
        }

        public static string LanguageAndRegionalSettings {
            get {
                return ResourceManager.GetString("LanguageAndRegionalSettings", resourceCulture);
            }
        }

        public static string Large {
            get {
                return ResourceManager.GetString("Large", resourceCulture);
            }
        }

        public static string LastCalibration {
            get {
                return ResourceManager.GetString("LastCalibration", resourceCulture);
            }
        }

        public static string LastCalibrationDate {
            get {
                return ResourceManager.GetString("LastCalibrationDate", resourceCulture);
            }
        }

        public static string LastConnectedAgo {
            get {
                return ResourceManager.GetString("LastConnectedAgo", resourceCulture);
            }
        }

        public static string LastConnectedAgo2 {
            get {
                return ResourceManager.GetString("LastConnectedAgo2", resourceCulture);
            }
        }

        public static string LastFactoryCalibration {
            get {
                return ResourceManager.GetString("LastFactoryCalibration", resourceCulture);
            }
        }

        public static string LastName {
            get {
                return ResourceManager.GetString("LastName", resourceCulture);
            }
        }

        public static string LastRecalibration {
            get {
                return ResourceManager.GetString("LastRecalibration", resourceCulture);
            }
        }

        public static string Lavg {
            get {
                return ResourceManager.GetString("Lavg", resourceCulture);
            }
        }

        public static string LayoutX {
            get {
                return ResourceManager.GetString("LayoutX", resourceCulture);
            }
        }

        public static string LCPeak {
            get {
                return ResourceManager.GetString("LCPeak", resourceCulture);
            }
        }

        public static string LeftHand {
            get {
                return ResourceManager.GetString("LeftHand", resourceCulture);
            }
        }

        public static string LegalExposureLimit {
            get {
                return ResourceManager.GetString("LegalExposureLimit", resourceCulture);
            }
        }

        public static string LegalLimit {
            get {
                return ResourceManager.GetString("LegalLimit", resourceCulture);
            }
        }

        public static string LegalPeakLimit {
            get {
                return ResourceManager.GetString("LegalPeakLimit", resourceCulture);
            }
        }

        public static string Legend {
            get {
                return ResourceManager.GetString("Legend", resourceCulture);
            }
        }

        public static string LEPd {
            get {
                return ResourceManager.GetString("LEPd", resourceCulture);
            }
        }

        public static string LEPw {
            get {
                return ResourceManager.GetString("LEPw", resourceCulture);
            }
        }

        public static string Leq {
            get {
                return ResourceManager.GetString("Leq", resourceCulture);
            }
        }

        public static string LessThan {
            get {
                return ResourceManager.GetString("LessThan", resourceCulture);
            }
        }

        public static string Level {
            get {
                return ResourceManager.GetString("Level", resourceCulture);
            }
        }

        public static string LevelAnnotationsDescription {
            get {
                return ResourceManager.GetString("LevelAnnotationsDescription", resourceCulture);
            }
        }

        public static string LevelColours {
            get {
                return ResourceManager.GetString("LevelColours", resourceCulture);
            }
        }

        public static string LevelRange {
            get {
                return ResourceManager.GetString("LevelRange", resourceCulture);
            }
        }

        public static string LevelRule {
            get {
                return ResourceManager.GetString("LevelRule", resourceCulture);
            }
        }

        public static string LevelWithout {
            get {
                return ResourceManager.GetString("LevelWithout", resourceCulture);
            }
        }

        public static string LimitAndActionValues {
            get {
                return ResourceManager.GetString("LimitAndActionValues", resourceCulture);
            }
        }

        public static string Linear {
            get {
                return ResourceManager.GetString("Linear", resourceCulture);
            }
        }

        public static string LinkedToDatabase {
            get {
                return ResourceManager.GetString("LinkedToDatabase", resourceCulture);
            }
        }

        public static string LinkedToDatabaseDescription {
            get {
                return ResourceManager.GetString("LinkedToDatabaseDescription", resourceCulture);
            }
        }

        public static string LinkedToDatabaseWarning {
            get {
                return ResourceManager.GetString("LinkedToDatabaseWarning", resourceCulture);
            }
        }

        public static string LinkToOptimusCloud {
            get {
                return ResourceManager.GetString("LinkToOptimusCloud", resourceCulture);
            }
        }

        public static string LiveData {
            get {
                return ResourceManager.GetString("LiveData", resourceCulture);
            }
        }

        public static string LiveDataBasic {
            get {
                return ResourceManager.GetString("LiveDataBasic", resourceCulture);
            }
        }

        public static string LiveDataHistory {
            get {
                return ResourceManager.GetString("LiveDataHistory", resourceCulture);
            }
        }

        public static string LLinPeak {
            get {
                return ResourceManager.GetString("LLinPeak", resourceCulture);
            }
        }

        public static string Ln {
            get {
                return ResourceManager.GetString("Ln", resourceCulture);
            }
        }

        public static string Ln1 {
            get {
                return ResourceManager.GetString("Ln1", resourceCulture);
            }
        }

        public static string Ln2 {
            get {
                return ResourceManager.GetString("Ln2", resourceCulture);
            }
        }

        public static string Ln3 {
            get {
                return ResourceManager.GetString("Ln3", resourceCulture);
            }
        }

        public static string Ln4 {
            get {
                return ResourceManager.GetString("Ln4", resourceCulture);
            }
        }

        public static string Ln5 {
            get {
                return ResourceManager.GetString("Ln5", resourceCulture);
            }
        }

        public static string Ln6 {
            get {
                return ResourceManager.GetString("Ln6", resourceCulture);
            }
        }

        public static string Ln7 {
            get {
                return ResourceManager.GetString("Ln7", resourceCulture);
            }
        }

        public static string LnAccuracyWarning {
            get {
                return ResourceManager.GetString("LnAccuracyWarning", resourceCulture);
            }
        }

        public static string LnAccuracyWarningDescription {
            get {
                return ResourceManager.GetString("LnAccuracyWarningDescription", resourceCulture);
            }
        }

        public static string LnOptions {
            get {
                return ResourceManager.GetString("LnOptions", resourceCulture);
            }
        }

        public static string LnSettings {
            get {
                return ResourceManager.GetString("LnSettings", resourceCulture);
            }
        }

        public static string LoadOctaveTimeHistory {
            get {
                return ResourceManager.GetString("LoadOctaveTimeHistory", resourceCulture);
            }
        }

        public static string LoadThirdOctaveTimeHistory {
            get {
                return ResourceManager.GetString("LoadThirdOctaveTimeHistory", resourceCulture);
            }
        }

        public static string LoadTimeHistory {
            get {
                return ResourceManager.GetString("LoadTimeHistory", resourceCulture);
            }
        }

        public static string LoginBrowserPrompt {
            get {
                return ResourceManager.GetString("LoginBrowserPrompt", resourceCulture);
            }
        }

        public static string Logo {
            get {
                return ResourceManager.GetString("Logo", resourceCulture);
            }
        }

        public static string LowBattery {
            get {
                return ResourceManager.GetString("LowBattery", resourceCulture);
            }
        }

        public static string LowChannel {
            get {
                return ResourceManager.GetString("LowChannel", resourceCulture);
            }
        }

        public static string LowerActionLevel {
            get {
                return ResourceManager.GetString("LowerActionLevel", resourceCulture);
            }
        }

        public static string LowerExposureActionLevel {
            get {
                return ResourceManager.GetString("LowerExposureActionLevel", resourceCulture);
            }
        }

        public static string LowerPeakActionLevel {
            get {
                return ResourceManager.GetString("LowerPeakActionLevel", resourceCulture);
            }
        }

        public static string Lowest {
            get {
                return ResourceManager.GetString("Lowest", resourceCulture);
            }
        }

        public static string LowestBand {
            get {
                return ResourceManager.GetString("LowestBand", resourceCulture);
            }
        }

        public static string LowestX {
            get {
                return ResourceManager.GetString("LowestX", resourceCulture);
            }
        }

        public static string LowLevelTooltip {
            get {
                return ResourceManager.GetString("LowLevelTooltip", resourceCulture);
            }
        }

        public static string LZPeak {
            get {
                return ResourceManager.GetString("LZPeak", resourceCulture);
            }
        }

        public static string MainDatabase {
            get {
                return ResourceManager.GetString("MainDatabase", resourceCulture);
            }
        }

        public static string MainNoisetoolsDatabase {
            get {
                return ResourceManager.GetString("MainNoisetoolsDatabase", resourceCulture);
            }
        }

        public static string MakeTopLevel {
            get {
                return ResourceManager.GetString("MakeTopLevel", resourceCulture);
            }
        }

        public static string Manual {
            get {
                return ResourceManager.GetString("Manual", resourceCulture);
            }
        }

        public static string Manufacturer {
            get {
                return ResourceManager.GetString("Manufacturer", resourceCulture);
            }
        }

        public static string Map {
            get {
                return ResourceManager.GetString("Map", resourceCulture);
            }
        }

        public static string MapsLicenseApproved {
            get {
                return ResourceManager.GetString("MapsLicenseApproved", resourceCulture);
            }
        }

        public static string MapsLicenseFailed {
            get {
                return ResourceManager.GetString("MapsLicenseFailed", resourceCulture);
            }
        }

        public static string MapsLicenseMessage1 {
            get {
                return ResourceManager.GetString("MapsLicenseMessage1", resourceCulture);
            }
        }

        public static string MapsLicenseMessage2 {
            get {
                return ResourceManager.GetString("MapsLicenseMessage2", resourceCulture);
            }
        }

        public static string MapsLicenseRequest {
            get {
                return ResourceManager.GetString("MapsLicenseRequest", resourceCulture);
            }
        }

        public static string MapsLicenseRequestMessage {
            get {
                return ResourceManager.GetString("MapsLicenseRequestMessage", resourceCulture);
            }
        }

        public static string MapView {
            get {
                return ResourceManager.GetString("MapView", resourceCulture);
            }
        }

        public static string MarkerDetailsFooterTooltip {
            get {
                return ResourceManager.GetString("MarkerDetailsFooterTooltip", resourceCulture);
            }
        }

        public static string MarkerExcluded {
            get {
                return ResourceManager.GetString("MarkerExcluded", resourceCulture);
            }
        }

        public static string MarkerGroups {
            get {
                return ResourceManager.GetString("MarkerGroups", resourceCulture);
            }
        }

        public static string MarkerIncluded {
            get {
                return ResourceManager.GetString("MarkerIncluded", resourceCulture);
            }
        }

        public static string MarkerPartial {
            get {
                return ResourceManager.GetString("MarkerPartial", resourceCulture);
            }
        }

        public static string Markers {
            get {
                return ResourceManager.GetString("Markers", resourceCulture);
            }
        }

        public static string Max {
            get {
                return ResourceManager.GetString("Max", resourceCulture);
            }
        }

        public static string MaxAudioDuration {
            get {
                return ResourceManager.GetString("MaxAudioDuration", resourceCulture);
            }
        }

        public static string MaxEvents {
            get {
                return ResourceManager.GetString("MaxEvents", resourceCulture);
            }
        }

        public static string Maximum {
            get {
                return ResourceManager.GetString("Maximum", resourceCulture);
            }
        }

        public static string Measured {
            get {
                return ResourceManager.GetString("Measured", resourceCulture);
            }
        }

        public static string Measured_dB {
            get {
                return ResourceManager.GetString("Measured_dB", resourceCulture);
            }
        }

        public static string Measurement_ {
            get {
                return ResourceManager.GetString("Measurement_", resourceCulture);
            }
        }

        public static string Measurement11OctaveNCReport {
            get {
                return ResourceManager.GetString("Measurement11OctaveNCReport", resourceCulture);
            }
        }

        public static string Measurement11OctaveNRReport {
            get {
                return ResourceManager.GetString("Measurement11OctaveNRReport", resourceCulture);
            }
        }

        public static string Measurement11OctaveReport {
            get {
                return ResourceManager.GetString("Measurement11OctaveReport", resourceCulture);
            }
        }

        public static string Measurement13OctaveReport {
            get {
                return ResourceManager.GetString("Measurement13OctaveReport", resourceCulture);
            }
        }

        public static string MeasurementActions {
            get {
                return ResourceManager.GetString("MeasurementActions", resourceCulture);
            }
        }

        public static string MeasurementDatabase {
            get {
                return ResourceManager.GetString("MeasurementDatabase", resourceCulture);
            }
        }

        public static string MeasurementDoseBadge5ExtendedReport {
            get {
                return ResourceManager.GetString("MeasurementDoseBadge5ExtendedReport", resourceCulture);
            }
        }

        public static string MeasurementDoseBadge5Report {
            get {
                return ResourceManager.GetString("MeasurementDoseBadge5Report", resourceCulture);
            }
        }

        public static string MeasurementDoseBadgeReport {
            get {
                return ResourceManager.GetString("MeasurementDoseBadgeReport", resourceCulture);
            }
        }

        public static string MeasurementInfo {
            get {
                return ResourceManager.GetString("MeasurementInfo", resourceCulture);
            }
        }

        public static string MeasurementNotFound {
            get {
                return ResourceManager.GetString("MeasurementNotFound", resourceCulture);
            }
        }

        public static string MeasurementOptions {
            get {
                return ResourceManager.GetString("MeasurementOptions", resourceCulture);
            }
        }

        public static string MeasurementOrGroup {
            get {
                return ResourceManager.GetString("MeasurementOrGroup", resourceCulture);
            }
        }

        public static string MeasurementsAndCalibrations {
            get {
                return ResourceManager.GetString("MeasurementsAndCalibrations", resourceCulture);
            }
        }

        public static string MeasurementStatus {
            get {
                return ResourceManager.GetString("MeasurementStatus", resourceCulture);
            }
        }

        public static string MeasurementSummaryReport {
            get {
                return ResourceManager.GetString("MeasurementSummaryReport", resourceCulture);
            }
        }

        public static string MeasurementSummaryViewFileType {
            get {
                return ResourceManager.GetString("MeasurementSummaryViewFileType", resourceCulture);
            }
        }

        public static string MeasurementTimeHistoryReport {
            get {
                return ResourceManager.GetString("MeasurementTimeHistoryReport", resourceCulture);
            }
        }

        public static string MeasurementTimer {
            get {
                return ResourceManager.GetString("MeasurementTimer", resourceCulture);
            }
        }

        public static string MeasurementTransferWizard {
            get {
                return ResourceManager.GetString("MeasurementTransferWizard", resourceCulture);
            }
        }

        public static string MeasurementValues {
            get {
                return ResourceManager.GetString("MeasurementValues", resourceCulture);
            }
        }

        public static string MegaByte {
            get {
                return ResourceManager.GetString("MegaByte", resourceCulture);
            }
        }

        public static string Memory {
            get {
                return ResourceManager.GetString("Memory", resourceCulture);
            }
        }

        public static string MemoryCleared {
            get {
                return ResourceManager.GetString("MemoryCleared", resourceCulture);
            }
        }

        public static string MemoryFree {
            get {
                return ResourceManager.GetString("MemoryFree", resourceCulture);
            }
        }

        public static string Menu {
            get {
                return ResourceManager.GetString("Menu", resourceCulture);
            }
        }

        public static string Method {
            get {
                return ResourceManager.GetString("Method", resourceCulture);
            }
        }

        public static string MicPreamp {
            get {
                return ResourceManager.GetString("MicPreamp", resourceCulture);
            }
        }

        public static string Min {
            get {
                return ResourceManager.GetString("Min", resourceCulture);
            }
        }

        public static string Minimum {
            get {
                return ResourceManager.GetString("Minimum", resourceCulture);
            }
        }

        public static string Miscellaneous {
            get {
                return ResourceManager.GetString("Miscellaneous", resourceCulture);
            }
        }

        public static string Monitor {
            get {
                return ResourceManager.GetString("Monitor", resourceCulture);
            }
        }

        public static string MouseDataPanningMode {
            get {
                return ResourceManager.GetString("MouseDataPanningMode", resourceCulture);
            }
        }

        public static string MousePanningMode {
            get {
                return ResourceManager.GetString("MousePanningMode", resourceCulture);
            }
        }

        public static string MouseRotationMode {
            get {
                return ResourceManager.GetString("MouseRotationMode", resourceCulture);
            }
        }

        public static string MouseSelectionMode {
            get {
                return ResourceManager.GetString("MouseSelectionMode", resourceCulture);
            }
        }

        public static string MoveAudioPopup {
            get {
                return ResourceManager.GetString("MoveAudioPopup", resourceCulture);
            }
        }

        public static string MoveRename {
            get {
                return ResourceManager.GetString("MoveRename", resourceCulture);
            }
        }

        public static string MoveToX {
            get {
                return ResourceManager.GetString("MoveToX", resourceCulture);
            }
        }

        public static string MovingAudioFiles {
            get {
                return ResourceManager.GetString("MovingAudioFiles", resourceCulture);
            }
        }

        public static string MovingAverage {
            get {
                return ResourceManager.GetString("MovingAverage", resourceCulture);
            }
        }

        public static string MTPFile {
            get {
                return ResourceManager.GetString("MTPFile", resourceCulture);
            }
        }

        public static string MTPFileCannotBeImported {
            get {
                return ResourceManager.GetString("MTPFileCannotBeImported", resourceCulture);
            }
        }

        public static string MTPFileCannotBeImported_Password {
            get {
                return ResourceManager.GetString("MTPFileCannotBeImported_Password", resourceCulture);
            }
        }

        public static string MtpFileFilter {
            get {
                return ResourceManager.GetString("MtpFileFilter", resourceCulture);
            }
        }

        public static string MultipleFiles {
            get {
                return ResourceManager.GetString("MultipleFiles", resourceCulture);
            }
        }

        public static string Name_Notes {
            get {
                return ResourceManager.GetString("Name_Notes", resourceCulture);
            }
        }

        public static string Never {
            get {
                return ResourceManager.GetString("Never", resourceCulture);
            }
        }

        public static string NEW_ {
            get {
                return ResourceManager.GetString("NEW_", resourceCulture);
            }
        }

        public static string NewEventRule {
            get {
                return ResourceManager.GetString("NewEventRule", resourceCulture);
            }
        }

        public static string NewEventRuleTooltip {
            get {
                return ResourceManager.GetString("NewEventRuleTooltip", resourceCulture);
            }
        }

        public static string NewInstrumentWizard {
            get {
                return ResourceManager.GetString("NewInstrumentWizard", resourceCulture);
            }
        }

        public static string NewLevelRule {
            get {
                return ResourceManager.GetString("NewLevelRule", resourceCulture);
            }
        }

        public static string NewLevelRuleTooltip {
            get {
                return ResourceManager.GetString("NewLevelRuleTooltip", resourceCulture);
            }
        }

        public static string NewPageLayout {
            get {
                return ResourceManager.GetString("NewPageLayout", resourceCulture);
            }
        }

        public static string NewRule {
            get {
                return ResourceManager.GetString("NewRule", resourceCulture);
            }
        }

        public static string NewTemplate {
            get {
                return ResourceManager.GetString("NewTemplate", resourceCulture);
            }
        }

        public static string NewToneRule {
            get {
                return ResourceManager.GetString("NewToneRule", resourceCulture);
            }
        }

        public static string NewToneRuleTooltip {
            get {
                return ResourceManager.GetString("NewToneRuleTooltip", resourceCulture);
            }
        }

        public static string NextSnippet {
            get {
                return ResourceManager.GetString("NextSnippet", resourceCulture);
            }
        }

        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }

        public static string NoAudioOutput {
            get {
                return ResourceManager.GetString("NoAudioOutput", resourceCulture);
            }
        }
    }
}
