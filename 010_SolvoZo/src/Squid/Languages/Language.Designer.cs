namespace SolvoZo.Squid.Languages {
    public class Language {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new SolvoZo.Localisation.CustomResourceManager("SolvoZo.Squid.Languages.Language", typeof(Language).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string APN {
            get {
                return ResourceManager.GetString("APN", resourceCulture);
            }
        }

        public static string APNPassword {
            get {
                return ResourceManager.GetString("APNPassword", resourceCulture);
            }
        }

        public static string APNSettings {
            get {
                return ResourceManager.GetString("APNSettings", resourceCulture);
            }
        }

        public static string APNUser {
            get {
                return ResourceManager.GetString("APNUser", resourceCulture);
            }
        }

        public static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }

        public static string AboutAndSupportInformation {
            get {
                return ResourceManager.GetString("AboutAndSupportInformation", resourceCulture);
            }
        }

        public static string Accuracy {
            get {
                return ResourceManager.GetString("Accuracy", resourceCulture);
            }
        }

        public static string AcousticCalibration {
            get {
                return ResourceManager.GetString("AcousticCalibration", resourceCulture);
            }
        }

        public static string Add {
            get {
                return ResourceManager.GetString("Add", resourceCulture);
            }
        }

        public static string AddMarker {
            get {
                return ResourceManager.GetString("AddMarker", resourceCulture);
            }
        }

        public static string AddReport {
            get {
                return ResourceManager.GetString("AddReport", resourceCulture);
            }
        }

        public static string AddTemplateFromLibrary {
            get {
                return ResourceManager.GetString("AddTemplateFromLibrary", resourceCulture);
            }
        }

        public static string AddToInstrument {
            get {
                return ResourceManager.GetString("AddToInstrument", resourceCulture);
            }
        }

        public static string AdditionalOptions {
            get {
                return ResourceManager.GetString("AdditionalOptions", resourceCulture);
            }
        }

        public static string AdjustMarkerTime {
            get {
                return ResourceManager.GetString("AdjustMarkerTime", resourceCulture);
            }
        }

        public static string Advanced {
            get {
                return ResourceManager.GetString("Advanced", resourceCulture);
            }
        }

        public static string All {
            get {
                return ResourceManager.GetString("All", resourceCulture);
            }
        }

        public static string Altitude {
            get {
                return ResourceManager.GetString("Altitude", resourceCulture);
            }
        }

        public static string Annotations {
            get {
                return ResourceManager.GetString("Annotations", resourceCulture);
            }
        }

        public static string AutomaticCalibration {
            get {
                return ResourceManager.GetString("AutomaticCalibration", resourceCulture);
            }
        }

        public static string Backup {
            get {
                return ResourceManager.GetString("Backup", resourceCulture);
            }
        }

        public static string BackupRestore {
            get {
                return ResourceManager.GetString("BackupRestore", resourceCulture);
            }
        }

        public static string BackupSettings {
            get {
                return ResourceManager.GetString("BackupSettings", resourceCulture);
            }
        }

        public static string BaudRate {
            get {
                return ResourceManager.GetString("BaudRate", resourceCulture);
            }
        }

        public static string Browse {
            get {
                return ResourceManager.GetString("Browse", resourceCulture);
            }
        }

        public static string COMPort {
            get {
                return ResourceManager.GetString("COMPort", resourceCulture);
            }
        }

        public static string CalFailed {
            get {
                return ResourceManager.GetString("CalFailed", resourceCulture);
            }
        }

        public static string Calendar {
            get {
                return ResourceManager.GetString("Calendar", resourceCulture);
            }
        }

        public static string CalendarSettings {
            get {
                return ResourceManager.GetString("CalendarSettings", resourceCulture);
            }
        }

        public static string CalendarsEditDay {
            get {
                return ResourceManager.GetString("CalendarsEditDay", resourceCulture);
            }
        }

        public static string CalendarsErrorFullDay {
            get {
                return ResourceManager.GetString("CalendarsErrorFullDay", resourceCulture);
            }
        }

        public static string CalendarsErrorRange {
            get {
                return ResourceManager.GetString("CalendarsErrorRange", resourceCulture);
            }
        }

        public static string Calibrate {
            get {
                return ResourceManager.GetString("Calibrate", resourceCulture);
            }
        }

        public static string Calibrating {
            get {
                return ResourceManager.GetString("Calibrating", resourceCulture);
            }
        }

        public static string Calibration {
            get {
                return ResourceManager.GetString("Calibration", resourceCulture);
            }
        }

        public static string CalibrationOffset {
            get {
                return ResourceManager.GetString("CalibrationOffset", resourceCulture);
            }
        }

        public static string Calibrations {
            get {
                return ResourceManager.GetString("Calibrations", resourceCulture);
            }
        }

        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }

        public static string Cancelling {
            get {
                return ResourceManager.GetString("Cancelling", resourceCulture);
            }
        }

        public static string CannotLoadInstrumentSettings {
            get {
                return ResourceManager.GetString("CannotLoadInstrumentSettings", resourceCulture);
            }
        }

        public static string CaseOpen {
            get {
                return ResourceManager.GetString("CaseOpen", resourceCulture);
            }
        }

        public static string Category {
            get {
                return ResourceManager.GetString("Category", resourceCulture);
            }
        }

        public static string Centre {
            get {
                return ResourceManager.GetString("Centre", resourceCulture);
            }
        }

        public static string CheckForUpdates {
            get {
                return ResourceManager.GetString("CheckForUpdates", resourceCulture);
            }
        }

        public static string CheckMicrophone {
            get {
                return ResourceManager.GetString("CheckMicrophone", resourceCulture);
            }
        }

        public static string CheckingInstrumentConfiguration {
            get {
                return ResourceManager.GetString("CheckingInstrumentConfiguration", resourceCulture);
            }
        }

        public static string ChooseAReport {
            get {
                return ResourceManager.GetString("ChooseAReport", resourceCulture);
            }
        }

        public static string ChooseSettingsInclude {
            get {
                return ResourceManager.GetString("ChooseSettingsInclude", resourceCulture);
            }
        }

        public static string Close {
            get {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }

        public static string Complete {
            get {
                return ResourceManager.GetString("Complete", resourceCulture);
            }
        }

        public static string Configure {
            get {
                return ResourceManager.GetString("Configure", resourceCulture);
            }
        }

        public static string Connect {
            get {
                return ResourceManager.GetString("Connect", resourceCulture);
            }
        }

        public static string ConnectInstrument {
            get {
                return ResourceManager.GetString("ConnectInstrument", resourceCulture);
            }
        }

        public static string Connected {
            get {
                return ResourceManager.GetString("Connected", resourceCulture);
            }
        }

        public static string Connecting {
            get {
                return ResourceManager.GetString("Connecting", resourceCulture);
            }
        }

        public static string ConnectionStatus {
            get {
                return ResourceManager.GetString("ConnectionStatus", resourceCulture);
            }
        }

        public static string Count {
            get {
                return ResourceManager.GetString("Count", resourceCulture);
            }
        }

        public static string CreateEvent {
            get {
                return ResourceManager.GetString("CreateEvent", resourceCulture);
            }
        }

        public static string CreateReport {
            get {
                return ResourceManager.GetString("CreateReport", resourceCulture);
            }
        }

        public static string Current {
            get {
                return ResourceManager.GetString("Current", resourceCulture);
            }
        }

        public static string CurrentPage {
            get {
                return ResourceManager.GetString("CurrentPage", resourceCulture);
            }
        }

        public static string CurrentTime {
            get {
                return ResourceManager.GetString("CurrentTime", resourceCulture);
            }
        }

        public static string CustomColour {
            get {
                return ResourceManager.GetString("CustomColour", resourceCulture);
            }
        }

        public static string CustomLns {
            get {
                return ResourceManager.GetString("CustomLns", resourceCulture);
            }
        }

        public static string Daily {
            get {
                return ResourceManager.GetString("Daily", resourceCulture);
            }
        }

        public static string Database {
            get {
                return ResourceManager.GetString("Database", resourceCulture);
            }
        }

        public static string Date {
            get {
                return ResourceManager.GetString("Date", resourceCulture);
            }
        }

        public static string Day {
            get {
                return ResourceManager.GetString("Day", resourceCulture);
            }
        }

        public static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }

        public static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }

        public static string Destination {
            get {
                return ResourceManager.GetString("Destination", resourceCulture);
            }
        }

        public static string DetailedInformation {
            get {
                return ResourceManager.GetString("DetailedInformation", resourceCulture);
            }
        }

        public static string Dialing {
            get {
                return ResourceManager.GetString("Dialing", resourceCulture);
            }
        }

        public static string Disconnect {
            get {
                return ResourceManager.GetString("Disconnect", resourceCulture);
            }
        }

        public static string Disconnected {
            get {
                return ResourceManager.GetString("Disconnected", resourceCulture);
            }
        }

        public static string Display {
            get {
                return ResourceManager.GetString("Display", resourceCulture);
            }
        }

        public static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }

        public static string Down2 {
            get {
                return ResourceManager.GetString("Down2", resourceCulture);
            }
        }

        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }

        public static string DownloadCompleted {
            get {
                return ResourceManager.GetString("DownloadCompleted", resourceCulture);
            }
        }

        public static string DownloadingTimeHistoryPercent {
            get {
                return ResourceManager.GetString("DownloadingTimeHistoryPercent", resourceCulture);
            }
        }

        public static string Duration {
            get {
                return ResourceManager.GetString("Duration", resourceCulture);
            }
        }

        public static string Duration_seconds {
            get {
                return ResourceManager.GetString("Duration_seconds", resourceCulture);
            }
        }

        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }

        public static string End {
            get {
                return ResourceManager.GetString("End", resourceCulture);
            }
        }

        public static string EndDate {
            get {
                return ResourceManager.GetString("EndDate", resourceCulture);
            }
        }

        public static string EndTime {
            get {
                return ResourceManager.GetString("EndTime", resourceCulture);
            }
        }

        public static string EnterMarkerDescription {
            get {
                return ResourceManager.GetString("EnterMarkerDescription", resourceCulture);
            }
        }

        public static string Environment {
            get {
                return ResourceManager.GetString("Environment", resourceCulture);
            }
        }

        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }

        public static string ErrorSavingSettings {
            get {
                return ResourceManager.GetString("ErrorSavingSettings", resourceCulture);
            }
        }

        public static string Evening {
            get {
                return ResourceManager.GetString("Evening", resourceCulture);
            }
        }

        public static string Exit {
            get {
                return ResourceManager.GetString("Exit", resourceCulture);
            }
        }

        public static string Export {
            get {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }

        public static string ExportFile {
            get {
                return ResourceManager.GetString("ExportFile", resourceCulture);
            }
        }

        public static string ExportFilter {
            get {
                return ResourceManager.GetString("ExportFilter", resourceCulture);
            }
        }

        public static string ExportToCSV {
            get {
                return ResourceManager.GetString("ExportToCSV", resourceCulture);
            }
        }

        public static string ExternalPowerDisconnected {
            get {
                return ResourceManager.GetString("ExternalPowerDisconnected", resourceCulture);
            }
        }

        public static string ExtraX {
            get {
                return ResourceManager.GetString("ExtraX", resourceCulture);
            }
        }

        public static string Failed {
            get {
                return ResourceManager.GetString("Failed", resourceCulture);
            }
        }

        public static string File {
            get {
                return ResourceManager.GetString("File", resourceCulture);
            }
        }

        public static string Finish {
            get {
                return ResourceManager.GetString("Finish", resourceCulture);
            }
        }

        public static string FirewallIP {
            get {
                return ResourceManager.GetString("FirewallIP", resourceCulture);
            }
        }

        public static string FirewallNetmask {
            get {
                return ResourceManager.GetString("FirewallNetmask", resourceCulture);
            }
        }

        public static string FirstAlertAt {
            get {
                return ResourceManager.GetString("FirstAlertAt", resourceCulture);
            }
        }

        public static string FirstPage {
            get {
                return ResourceManager.GetString("FirstPage", resourceCulture);
            }
        }

        public static string Fitted {
            get {
                return ResourceManager.GetString("Fitted", resourceCulture);
            }
        }

        public static string GPSStatus {
            get {
                return ResourceManager.GetString("GPSStatus", resourceCulture);
            }
        }

        public static string Gateway {
            get {
                return ResourceManager.GetString("Gateway", resourceCulture);
            }
        }

        public static string General {
            get {
                return ResourceManager.GetString("General", resourceCulture);
            }
        }

        public static string GenerateReport {
            get {
                return ResourceManager.GetString("GenerateReport", resourceCulture);
            }
        }

        public static string GoToOptimusCloudWebsite {
            get {
                return ResourceManager.GetString("GoToOptimusCloudWebsite", resourceCulture);
            }
        }

        public static string GotoFreqView {
            get {
                return ResourceManager.GetString("GotoFreqView", resourceCulture);
            }
        }

        public static string GotoTime {
            get {
                return ResourceManager.GetString("GotoTime", resourceCulture);
            }
        }

        public static string GotoTimeDescription {
            get {
                return ResourceManager.GetString("GotoTimeDescription", resourceCulture);
            }
        }

        public static string Graph {
            get {
                return ResourceManager.GetString("Graph", resourceCulture);
            }
        }

        public static string Group {
            get {
                return ResourceManager.GetString("Group", resourceCulture);
            }
        }

        public static string Groups {
            get {
                return ResourceManager.GetString("Groups", resourceCulture);
            }
        }

        public static string Handshake {
            get {
                return ResourceManager.GetString("Handshake", resourceCulture);
            }
        }

        public static string Height {
            get {
                return ResourceManager.GetString("Height", resourceCulture);
            }
        }

        public static string Help {
            get {
                return ResourceManager.GetString("Help", resourceCulture);
            }
        }

        public static string Home {
            get {
                return ResourceManager.GetString("Home", resourceCulture);
            }
        }

        public static string Hour {
            get {
                return ResourceManager.GetString("Hour", resourceCulture);
            }
        }

        public static string Hours {
            get {
                return ResourceManager.GetString("Hours", resourceCulture);
            }
        }

        public static string IPAddress {
            get {
                return ResourceManager.GetString("IPAddress", resourceCulture);
            }
        }

        public static string Import {
            get {
                return ResourceManager.GetString("Import", resourceCulture);
            }
        }

        public static string ImportFile {
            get {
                return ResourceManager.GetString("ImportFile", resourceCulture);
            }
        }

        public static string IncludeValues {
            get {
                return ResourceManager.GetString("IncludeValues", resourceCulture);
            }
        }

        public static string Information {
            get {
                return ResourceManager.GetString("Information", resourceCulture);
            }
        }

        public static string Input_NotBlank {
            get {
                return ResourceManager.GetString("Input_NotBlank", resourceCulture);
            }
        }

        public static string InstalledAddOns_ {
            get {
                return ResourceManager.GetString("InstalledAddOns_", resourceCulture);
            }
        }

        public static string Instrument {
            get {
                return ResourceManager.GetString("Instrument", resourceCulture);
            }
        }

        public static string InstrumentBusyMessage {
            get {
                return ResourceManager.GetString("InstrumentBusyMessage", resourceCulture);
            }
        }

        public static string Instruments {
            get {
                return ResourceManager.GetString("Instruments", resourceCulture);
            }
        }

        public static string InvalidReportFile {
            get {
                return ResourceManager.GetString("InvalidReportFile", resourceCulture);
            }
        }

        public static string InvictusAcousticCalStart {
            get {
                return ResourceManager.GetString("InvictusAcousticCalStart", resourceCulture);
            }
        }

        public static string InvictusAcousticCalWait {
            get {
                return ResourceManager.GetString("InvictusAcousticCalWait", resourceCulture);
            }
        }

        public static string LAeq {
            get {
                return ResourceManager.GetString("LAeq", resourceCulture);
            }
        }

        public static string Label {
            get {
                return ResourceManager.GetString("Label", resourceCulture);
            }
        }

        public static string LastPage {
            get {
                return ResourceManager.GetString("LastPage", resourceCulture);
            }
        }

        public static string Latitude {
            get {
                return ResourceManager.GetString("Latitude", resourceCulture);
            }
        }

        public static string Level {
            get {
                return ResourceManager.GetString("Level", resourceCulture);
            }
        }

        public static string Level_dB {
            get {
                return ResourceManager.GetString("Level_dB", resourceCulture);
            }
        }

        public static string License {
            get {
                return ResourceManager.GetString("License", resourceCulture);
            }
        }

        public static string LoadFromFile {
            get {
                return ResourceManager.GetString("LoadFromFile", resourceCulture);
            }
        }

        public static string LoadFromInstrument {
            get {
                return ResourceManager.GetString("LoadFromInstrument", resourceCulture);
            }
        }

        public static string LoadSettings {
            get {
                return ResourceManager.GetString("LoadSettings", resourceCulture);
            }
        }

        public static string Loading {
            get {
                return ResourceManager.GetString("Loading", resourceCulture);
            }
        }

        public static string LoadingSettings {
            get {
                return ResourceManager.GetString("LoadingSettings", resourceCulture);
            }
        }

        public static string LoadingTimeHistory {
            get {
                return ResourceManager.GetString("LoadingTimeHistory", resourceCulture);
            }
        }

        public static string Location {
            get {
                return ResourceManager.GetString("Location", resourceCulture);
            }
        }

        public static string Longitude {
            get {
                return ResourceManager.GetString("Longitude", resourceCulture);
            }
        }

        public static string LowBatteries {
            get {
                return ResourceManager.GetString("LowBatteries", resourceCulture);
            }
        }

        public static string Mark {
            get {
                return ResourceManager.GetString("Mark", resourceCulture);
            }
        }

        public static string Marker {
            get {
                return ResourceManager.GetString("Marker", resourceCulture);
            }
        }

        public static string MarkerType {
            get {
                return ResourceManager.GetString("MarkerType", resourceCulture);
            }
        }

        public static string MarkersList {
            get {
                return ResourceManager.GetString("MarkersList", resourceCulture);
            }
        }

        public static string Measurement {
            get {
                return ResourceManager.GetString("Measurement", resourceCulture);
            }
        }

        public static string MeasurementAndStorage {
            get {
                return ResourceManager.GetString("MeasurementAndStorage", resourceCulture);
            }
        }

        public static string MeasurementType {
            get {
                return ResourceManager.GetString("MeasurementType", resourceCulture);
            }
        }

        public static string Measurements {
            get {
                return ResourceManager.GetString("Measurements", resourceCulture);
            }
        }

        public static string MeasurementsNotStored {
            get {
                return ResourceManager.GetString("MeasurementsNotStored", resourceCulture);
            }
        }

        public static string MicSerial {
            get {
                return ResourceManager.GetString("MicSerial", resourceCulture);
            }
        }

        public static string MicType {
            get {
                return ResourceManager.GetString("MicType", resourceCulture);
            }
        }

        public static string MinimumDuration {
            get {
                return ResourceManager.GetString("MinimumDuration", resourceCulture);
            }
        }

        public static string Minute {
            get {
                return ResourceManager.GetString("Minute", resourceCulture);
            }
        }

        public static string MinuteLowercase {
            get {
                return ResourceManager.GetString("MinuteLowercase", resourceCulture);
            }
        }

        public static string Minutes {
            get {
                return ResourceManager.GetString("Minutes", resourceCulture);
            }
        }

        public static string MinutesLowercase {
            get {
                return ResourceManager.GetString("MinutesLowercase", resourceCulture);
            }
        }

        public static string ModemSettings {
            get {
                return ResourceManager.GetString("ModemSettings", resourceCulture);
            }
        }

        public static string Modules_ {
            get {
                return ResourceManager.GetString("Modules_", resourceCulture);
            }
        }

        public static string Name {
            get {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }

        public static string NameOrIPAddress {
            get {
                return ResourceManager.GetString("NameOrIPAddress", resourceCulture);
            }
        }

        public static string Netmask {
            get {
                return ResourceManager.GetString("Netmask", resourceCulture);
            }
        }

        public static string Network {
            get {
                return ResourceManager.GetString("Network", resourceCulture);
            }
        }

        public static string NewX {
            get {
                return ResourceManager.GetString("NewX", resourceCulture);
            }
        }

        public static string Next {
            get {
                return ResourceManager.GetString("Next", resourceCulture);
            }
        }

        public static string NextPage {
            get {
                return ResourceManager.GetString("NextPage", resourceCulture);
            }
        }

        public static string Night {
            get {
                return ResourceManager.GetString("Night", resourceCulture);
            }
        }

        public static string NoAdditionalOptions {
            get {
                return ResourceManager.GetString("NoAdditionalOptions", resourceCulture);
            }
        }

        public static string NoiseHub {
            get {
                return ResourceManager.GetString("NoiseHub", resourceCulture);
            }
        }

        public static string None {
            get {
                return ResourceManager.GetString("None", resourceCulture);
            }
        }

        public static string NotFitted {
            get {
                return ResourceManager.GetString("NotFitted", resourceCulture);
            }
        }

        public static string NotMeasuring {
            get {
                return ResourceManager.GetString("NotMeasuring", resourceCulture);
            }
        }

        public static string Notes {
            get {
                return ResourceManager.GetString("Notes", resourceCulture);
            }
        }

        public static string NotifSendVia {
            get {
                return ResourceManager.GetString("NotifSendVia", resourceCulture);
            }
        }

        public static string Notifications {
            get {
                return ResourceManager.GetString("Notifications", resourceCulture);
            }
        }

        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }

        public static string Of {
            get {
                return ResourceManager.GetString("Of", resourceCulture);
            }
        }

        public static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }

        public static string Options {
            get {
                return ResourceManager.GetString("Options", resourceCulture);
            }
        }

        public static string OrCreateNewMarkerType {
            get {
                return ResourceManager.GetString("OrCreateNewMarkerType", resourceCulture);
            }
        }

        public static string Other {
            get {
                return ResourceManager.GetString("Other", resourceCulture);
            }
        }

        public static string Overload {
            get {
                return ResourceManager.GetString("Overload", resourceCulture);
            }
        }

        public static string PackDatabase {
            get {
                return ResourceManager.GetString("PackDatabase", resourceCulture);
            }
        }

        public static string PageSetup {
            get {
                return ResourceManager.GetString("PageSetup", resourceCulture);
            }
        }

        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }

        public static string Percentage {
            get {
                return ResourceManager.GetString("Percentage", resourceCulture);
            }
        }

        public static string Period {
            get {
                return ResourceManager.GetString("Period", resourceCulture);
            }
        }

        public static string PhoneNumber {
            get {
                return ResourceManager.GetString("PhoneNumber", resourceCulture);
            }
        }

        public static string PleaseSelect7Days {
            get {
                return ResourceManager.GetString("PleaseSelect7Days", resourceCulture);
            }
        }

        public static string Port {
            get {
                return ResourceManager.GetString("Port", resourceCulture);
            }
        }

        public static string PortNumber {
            get {
                return ResourceManager.GetString("PortNumber", resourceCulture);
            }
        }

        public static string PowerStatus {
            get {
                return ResourceManager.GetString("PowerStatus", resourceCulture);
            }
        }

        public static string PreAmpStatus {
            get {
                return ResourceManager.GetString("PreAmpStatus", resourceCulture);
            }
        }

        public static string PreAmplifier {
            get {
                return ResourceManager.GetString("PreAmplifier", resourceCulture);
            }
        }

        public static string PreampDisconnected {
            get {
                return ResourceManager.GetString("PreampDisconnected", resourceCulture);
            }
        }

        public static string PreampSerial {
            get {
                return ResourceManager.GetString("PreampSerial", resourceCulture);
            }
        }

        public static string PreampTilted {
            get {
                return ResourceManager.GetString("PreampTilted", resourceCulture);
            }
        }

        public static string PreampType {
            get {
                return ResourceManager.GetString("PreampType", resourceCulture);
            }
        }

        public static string PreparingTimeHistoryDownload {
            get {
                return ResourceManager.GetString("PreparingTimeHistoryDownload", resourceCulture);
            }
        }

        public static string Preview {
            get {
                return ResourceManager.GetString("Preview", resourceCulture);
            }
        }

        public static string Previous {
            get {
                return ResourceManager.GetString("Previous", resourceCulture);
            }
        }

        public static string PreviousPage {
            get {
                return ResourceManager.GetString("PreviousPage", resourceCulture);
            }
        }

        public static string Print {
            get {
                return ResourceManager.GetString("Print", resourceCulture);
            }
        }

        public static string RecordEvent {
            get {
                return ResourceManager.GetString("RecordEvent", resourceCulture);
            }
        }

        public static string Refresh {
            get {
                return ResourceManager.GetString("Refresh", resourceCulture);
            }
        }

        public static string RemoveMarker {
            get {
                return ResourceManager.GetString("RemoveMarker", resourceCulture);
            }
        }

        public static string RemoveReport {
            get {
                return ResourceManager.GetString("RemoveReport", resourceCulture);
            }
        }

        public static string RemoveTemplate {
            get {
                return ResourceManager.GetString("RemoveTemplate", resourceCulture);
            }
        }

        public static string RepeatEveryPercent {
            get {
                return ResourceManager.GetString("RepeatEveryPercent", resourceCulture);
            }
        }

        public static string RepeatOnDays {
            get {
                return ResourceManager.GetString("RepeatOnDays", resourceCulture);
            }
        }

        public static string RepeatTimer {
            get {
                return ResourceManager.GetString("RepeatTimer", resourceCulture);
            }
        }

        public static string Report {
            get {
                return ResourceManager.GetString("Report", resourceCulture);
            }
        }

        public static string ReportOptions {
            get {
                return ResourceManager.GetString("ReportOptions", resourceCulture);
            }
        }

        public static string Reports {
            get {
                return ResourceManager.GetString("Reports", resourceCulture);
            }
        }

        public static string Restart {
            get {
                return ResourceManager.GetString("Restart", resourceCulture);
            }
        }

        public static string RestoreFromBackup {
            get {
                return ResourceManager.GetString("RestoreFromBackup", resourceCulture);
            }
        }

        public static string RestoreSettingsCloud {
            get {
                return ResourceManager.GetString("RestoreSettingsCloud", resourceCulture);
            }
        }

        public static string RestoreTransferSettings {
            get {
                return ResourceManager.GetString("RestoreTransferSettings", resourceCulture);
            }
        }

        public static string Run {
            get {
                return ResourceManager.GetString("Run", resourceCulture);
            }
        }

        public static string SMS {
            get {
                return ResourceManager.GetString("SMS", resourceCulture);
            }
        }

        public static string SSID {
            get {
                return ResourceManager.GetString("SSID", resourceCulture);
            }
        }

        public static string SSIDAndPassword {
            get {
                return ResourceManager.GetString("SSIDAndPassword", resourceCulture);
            }
        }

        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }

        public static string SaveImage {
            get {
                return ResourceManager.GetString("SaveImage", resourceCulture);
            }
        }

        public static string SaveImageFilter {
            get {
                return ResourceManager.GetString("SaveImageFilter", resourceCulture);
            }
        }

        public static string SaveSettings {
            get {
                return ResourceManager.GetString("SaveSettings", resourceCulture);
            }
        }

        public static string SaveToFile {
            get {
                return ResourceManager.GetString("SaveToFile", resourceCulture);
            }
        }

        public static string SaveToInstrument {
            get {
                return ResourceManager.GetString("SaveToInstrument", resourceCulture);
            }
        }

        public static string SavingChanges {
            get {
                return ResourceManager.GetString("SavingChanges", resourceCulture);
            }
        }

        public static string SecondLowercase {
            get {
                return ResourceManager.GetString("SecondLowercase", resourceCulture);
            }
        }

        public static string Seconds {
            get {
                return ResourceManager.GetString("Seconds", resourceCulture);
            }
        }

        public static string SecondsLowercase {
            get {
                return ResourceManager.GetString("SecondsLowercase", resourceCulture);
            }
        }

        public static string SelectAll {
            get {
                return ResourceManager.GetString("SelectAll", resourceCulture);
            }
        }

        public static string SelectExistingMarker {
            get {
                return ResourceManager.GetString("SelectExistingMarker", resourceCulture);
            }
        }

        public static string SelectInstrument {
            get {
                return ResourceManager.GetString("SelectInstrument", resourceCulture);
            }
        }

        public static string SerialNumber {
            get {
                return ResourceManager.GetString("SerialNumber", resourceCulture);
            }
        }

        public static string Settings {
            get {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }

        public static string Share {
            get {
                return ResourceManager.GetString("Share", resourceCulture);
            }
        }

        public static string ShowAudioMarkers {
            get {
                return ResourceManager.GetString("ShowAudioMarkers", resourceCulture);
            }
        }

        public static string ShowEventMarkers {
            get {
                return ResourceManager.GetString("ShowEventMarkers", resourceCulture);
            }
        }

        public static string ShowFlightMarkers {
            get {
                return ResourceManager.GetString("ShowFlightMarkers", resourceCulture);
            }
        }

        public static string ShowInstruments {
            get {
                return ResourceManager.GetString("ShowInstruments", resourceCulture);
            }
        }

        public static string ShowTriggerMarkers {
            get {
                return ResourceManager.GetString("ShowTriggerMarkers", resourceCulture);
            }
        }

        public static string ShowUserMarkers {
            get {
                return ResourceManager.GetString("ShowUserMarkers", resourceCulture);
            }
        }

        public static string SignalQuality {
            get {
                return ResourceManager.GetString("SignalQuality", resourceCulture);
            }
        }

        public static string SingleMeasurement {
            get {
                return ResourceManager.GetString("SingleMeasurement", resourceCulture);
            }
        }

        public static string Skip {
            get {
                return ResourceManager.GetString("Skip", resourceCulture);
            }
        }

        public static string Slots {
            get {
                return ResourceManager.GetString("Slots", resourceCulture);
            }
        }

        public static string Source {
            get {
                return ResourceManager.GetString("Source", resourceCulture);
            }
        }

        public static string SpecialTemplates {
            get {
                return ResourceManager.GetString("SpecialTemplates", resourceCulture);
            }
        }

        public static string SpecialX {
            get {
                return ResourceManager.GetString("SpecialX", resourceCulture);
            }
        }

        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }

        public static string StartAction {
            get {
                return ResourceManager.GetString("StartAction", resourceCulture);
            }
        }

        public static string StartDate {
            get {
                return ResourceManager.GetString("StartDate", resourceCulture);
            }
        }

        public static string StartTime {
            get {
                return ResourceManager.GetString("StartTime", resourceCulture);
            }
        }

        public static string Status {
            get {
                return ResourceManager.GetString("Status", resourceCulture);
            }
        }

        public static string StoringMeasurements {
            get {
                return ResourceManager.GetString("StoringMeasurements", resourceCulture);
            }
        }

        public static string StoringTimeHistory {
            get {
                return ResourceManager.GetString("StoringTimeHistory", resourceCulture);
            }
        }

        public static string Support {
            get {
                return ResourceManager.GetString("Support", resourceCulture);
            }
        }

        public static string SynchroniseTime {
            get {
                return ResourceManager.GetString("SynchroniseTime", resourceCulture);
            }
        }

        public static string Table {
            get {
                return ResourceManager.GetString("Table", resourceCulture);
            }
        }

        public static string TaskAcousticFingerprintLibrary {
            get {
                return ResourceManager.GetString("TaskAcousticFingerprintLibrary", resourceCulture);
            }
        }

        public static string TemplateDoseMenuDescription {
            get {
                return ResourceManager.GetString("TemplateDoseMenuDescription", resourceCulture);
            }
        }

        public static string TemplateDoseMenuTitle {
            get {
                return ResourceManager.GetString("TemplateDoseMenuTitle", resourceCulture);
            }
        }

        public static string TemplateStandardMenuDescription {
            get {
                return ResourceManager.GetString("TemplateStandardMenuDescription", resourceCulture);
            }
        }

        public static string TemplateStandardMenuTitle {
            get {
                return ResourceManager.GetString("TemplateStandardMenuTitle", resourceCulture);
            }
        }

        public static string ThirdOctave {
            get {
                return ResourceManager.GetString("ThirdOctave", resourceCulture);
            }
        }

        public static string Threshold {
            get {
                return ResourceManager.GetString("Threshold", resourceCulture);
            }
        }

        public static string Threshold1 {
            get {
                return ResourceManager.GetString("Threshold1", resourceCulture);
            }
        }

        public static string Threshold2 {
            get {
                return ResourceManager.GetString("Threshold2", resourceCulture);
            }
        }

        public static string Threshold3 {
            get {
                return ResourceManager.GetString("Threshold3", resourceCulture);
            }
        }

        public static string Tilted {
            get {
                return ResourceManager.GetString("Tilted", resourceCulture);
            }
        }

        public static string Time {
            get {
                return ResourceManager.GetString("Time", resourceCulture);
            }
        }

        public static string TimeHistory {
            get {
                return ResourceManager.GetString("TimeHistory", resourceCulture);
            }
        }

        public static string TimeNoun {
            get {
                return ResourceManager.GetString("TimeNoun", resourceCulture);
            }
        }

        public static string Time_ {
            get {
                return ResourceManager.GetString("Time_", resourceCulture);
            }
        }

        public static string ToTime {
            get {
                return ResourceManager.GetString("ToTime", resourceCulture);
            }
        }

        public static string Tools {
            get {
                return ResourceManager.GetString("Tools", resourceCulture);
            }
        }

        public static string Total {
            get {
                return ResourceManager.GetString("Total", resourceCulture);
            }
        }

        public static string TotalPages {
            get {
                return ResourceManager.GetString("TotalPages", resourceCulture);
            }
        }

        public static string TransferFromInstrument {
            get {
                return ResourceManager.GetString("TransferFromInstrument", resourceCulture);
            }
        }

        public static string TriggerActionsInfo {
            get {
                return ResourceManager.GetString("TriggerActionsInfo", resourceCulture);
            }
        }

        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }

        public static string Up {
            get {
                return ResourceManager.GetString("Up", resourceCulture);
            }
        }

        public static string UpdatingDatabases {
            get {
                return ResourceManager.GetString("UpdatingDatabases", resourceCulture);
            }
        }

        public static string Value {
            get {
                return ResourceManager.GetString("Value", resourceCulture);
            }
        }

        public static string ViewMeasurements {
            get {
                return ResourceManager.GetString("ViewMeasurements", resourceCulture);
            }
        }

        public static string ViewMenu {
            get {
                return ResourceManager.GetString("ViewMenu", resourceCulture);
            }
        }

        public static string ViewSettings {
            get {
                return ResourceManager.GetString("ViewSettings", resourceCulture);
            }
        }

        public static string Week {
            get {
                return ResourceManager.GetString("Week", resourceCulture);
            }
        }

        public static string Weekday {
            get {
                return ResourceManager.GetString("Weekday", resourceCulture);
            }
        }

        public static string Weekend {
            get {
                return ResourceManager.GetString("Weekend", resourceCulture);
            }
        }

        public static string WeeklyTemplates {
            get {
                return ResourceManager.GetString("WeeklyTemplates", resourceCulture);
            }
        }

        public static string Welcome {
            get {
                return ResourceManager.GetString("Welcome", resourceCulture);
            }
        }

        public static string Width {
            get {
                return ResourceManager.GetString("Width", resourceCulture);
            }
        }

        public static string WifiSettings {
            get {
                return ResourceManager.GetString("WifiSettings", resourceCulture);
            }
        }

        public static string Window {
            get {
                return ResourceManager.GetString("Window", resourceCulture);
            }
        }

        public static string Windshield {
            get {
                return ResourceManager.GetString("Windshield", resourceCulture);
            }
        }

        public static string WindshieldRemoved {
            get {
                return ResourceManager.GetString("WindshieldRemoved", resourceCulture);
            }
        }

        public static string Zoom {
            get {
                return ResourceManager.GetString("Zoom", resourceCulture);
            }
        }

        public static string ZoomAll {
            get {
                return ResourceManager.GetString("ZoomAll", resourceCulture);
            }
        }

        public static string ZoomPrevious {
            get {
                return ResourceManager.GetString("ZoomPrevious", resourceCulture);
            }
        }

        public static string _10Minutes {
            get {
                return ResourceManager.GetString("_10Minutes", resourceCulture);
            }
        }

        public static string dB {
            get {
                return ResourceManager.GetString("dB", resourceCulture);
            }
        }
    }
}
