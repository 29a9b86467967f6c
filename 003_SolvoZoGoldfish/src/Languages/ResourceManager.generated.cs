/*
 * Exposes localized text as static string properties, and each property looks up one fixed key
 * through a single shared ResourceManager. The manager is built on the first read of
 * ResourceManager. It is a CustomResourceManager over the base name
 * "SolvoZo.Goldfish.Languages.Language" in the assembly that defines Language, and every property
 * reaches it through that getter. The static Culture value is passed to every lookup, so setting
 * it once changes the language of all later reads, on every thread. No property keeps a copy of
 * its text: each read goes back to the manager.
 */
namespace SolvoZo.Goldfish.Languages {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Language {
        

        /// <summary>
        /// Shared cache for the manager. It stays null until the first read of ResourceManager and
        /// then holds the instance that property lookups go through. Nothing in this class resets
        /// it, so the base name and assembly fixed at construction apply for the rest of the
        /// process.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Culture handed to every GetString call. It starts null because static reference fields
        /// default to null. With the standard ResourceManager.GetString, a null culture means the
        /// calling thread's CurrentUICulture is used, so until Culture is set the text follows each
        /// thread's own UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        /// Both attributes only affect tooling. The SuppressMessage entry silences code-analysis
        /// rule CA1811 for this member, and EditorBrowsable Advanced lets editors leave it out of
        /// default completion lists. Neither changes what the getter does at run time.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            // Creates the manager on first use and returns the cached one afterwards. There is no
            // lock. If two threads read this while the field is still null, each may build its own
            // instance, and the later assignment is the one that stays.
            get {
                // ReferenceEquals makes the null test a plain reference comparison, so no equality
                // operator defined on a manager type can change the outcome of the check.
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The local is typed as ResourceManager, so CustomResourceManager must derive
                    // from it, and the GetString calls below dispatch to any override it has. The
                    // base name must equal the manifest name of the neutral resources embedded in
                    // the assembly of typeof(Language). Culture-specific text is looked up from
                    // that base name, normally in satellite assemblies in culture-named subfolders
                    // such as de.
                    global::System.Resources.ResourceManager temp = new SolvoZo.Localisation.CustomResourceManager("SolvoZo.Goldfish.Languages.Language", typeof(Language).Assembly);
                    // The field is written only after the constructor returns. If construction
                    // throws, the field stays null and the next read of ResourceManager tries
                    // again, rather than caching a broken instance.
                    resourceMan = temp;
                }
                // Returns the field, not the local. A thread that built an instance during a
                // simultaneous first read still returns whatever is stored when it reaches this
                // line, so its later reads agree with other callers.
                return resourceMan;
            }
        }

        /// <summary>
        /// Read/write override for the lookup culture. Because the field is static it is shared by
        /// every property of this class and is not per thread. Example: after setting it to new
        /// CultureInfo("de-AT"), the standard manager tries de-AT resources, then de, then the
        /// neutral ones in this assembly, for every later read on any thread.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            // Returns exactly what was last stored, including null, rather than the culture
            // actually in force. A caller who needs the effective culture while this is null has
            // to read CultureInfo.CurrentUICulture instead.
            get {
                return resourceCulture;
            }
            // No validation and no notification. A new value takes effect on the next property
            // read, and strings read earlier keep the language they were fetched in, so displayed
            // text only changes once it is read again. Assigning null hands the choice back to
            // each thread's CurrentUICulture.
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Every property below follows this pattern: one GetString call with a fixed key and the
        /// shared culture, and nothing cached here, so a Culture change shows on the very next
        /// read. The key literal keeps the leading underscore, so the resource entry must carry it
        /// too. A C# identifier cannot begin with a digit, and the key is spelled the same as the
        /// property.
        /// </summary>
        public static string _11Octave {
            get {
                // With the standard ResourceManager, a key absent from every culture in the
                // fallback chain yields null rather than an exception, so a missing entry shows up
                // as null text. MissingManifestResourceException is raised instead when no neutral
                // resources can be found under the base name at all.
                return ResourceManager.GetString("_11Octave", resourceCulture);
            }
        }

        public static string _13Octave {
            get {
                // This key differs from the one above by a single character, and lookups match
                // whole keys only. A missing entry here never falls back to a similar name;
                // fallback moves only across cultures for the same key.
                return ResourceManager.GetString("_13Octave", resourceCulture);
            }
        }

        public static string _3D_OpenAfterSave {
            get {
                // The standard ResourceManager starts with IgnoreCase false, so key matching is
                // case-sensitive. "_3D_OpenAfterSave" does not match an entry spelled with
                // different letter case, and such a mismatch compiles cleanly but returns null at
                // run time.
                return ResourceManager.GetString("_3D_OpenAfterSave", resourceCulture);
            }
        }

        public static string _Maximum {
            get {
                // The standard ResourceManager keeps loaded resource sets per culture. After the
                // first lookup in a given culture, later reads such as this one are in-memory
                // lookups rather than fresh loads from the assembly.
                return ResourceManager.GetString("_Maximum", resourceCulture);
            }
        }

        public static string _Recalculated {
            get {
                // The key is a string literal, so the compiler cannot check it against the
                // resources. Keeping property name and key identical, as every getter here does,
                // is the only thing that ties the two together when entries are renamed.
                return ResourceManager.GetString("_Recalculated", resourceCulture);
            }
        }

        public static string Above {
            get {
                return ResourceManager.GetString("Above", resourceCulture);
            }
        }

        public static string AccessDenied {
            get {
                return ResourceManager.GetString("AccessDenied", resourceCulture);
            }
        }

        public static string AccessEngineMessage1 {
            get {
                // Independent entry. Nothing here orders this text with the entry below or joins
                // the two, and each read fetches only its own key.
                return ResourceManager.GetString("AccessEngineMessage1", resourceCulture);
            }
        }

        public static string AccessEngineMessage2 {
            get {
                // Reading this property does not read the entry above. A caller that needs both
                // makes two separate lookups, each against the culture current at the moment of
                // its own read.
                return ResourceManager.GetString("AccessEngineMessage2", resourceCulture);
            }
        }

        public static string AccountType {
            get {
                return ResourceManager.GetString("AccountType", resourceCulture);
            }
        }

        public static string AcousticFingerprintEditor {
            get {
                return ResourceManager.GetString("AcousticFingerprintEditor", resourceCulture);
            }
        }

        public static string AcousticFingerprintLibrary {
            get {
                return ResourceManager.GetString("AcousticFingerprintLibrary", resourceCulture);
            }
        }

        public static string ACOutSettings {
            get {
                return ResourceManager.GetString("ACOutSettings", resourceCulture);
            }
        }

        public static string ActionLevelHelp {
            get {
                // GetString returns the stored text unchanged. Any placeholders or line breaks
                // held in the entry reach the caller as is, and nothing in this class formats or
                // trims the value.
                return ResourceManager.GetString("ActionLevelHelp", resourceCulture);
            }
        }

        public static string ActionLevels {
            get {
                return ResourceManager.GetString("ActionLevels", resourceCulture);
            }
        }

        public static string Actions {
            get {
                return ResourceManager.GetString("Actions", resourceCulture);
            }
        }

        public static string Active {
            get {
                return ResourceManager.GetString("Active", resourceCulture);
            }
        }

        public static string AddCombineReport {
            get {
                // A property read does a full lookup every time. Code that reads the same property
                // many times in a loop can keep the result in a local, unless it must pick up a
                // Culture change during the loop.
                return ResourceManager.GetString("AddCombineReport", resourceCulture);
            }
        }

        public static string AddCustomFeed {
            get {
                return ResourceManager.GetString("AddCustomFeed", resourceCulture);
            }
        }

        public static string AddEditPicture {
            get {
                return ResourceManager.GetString("AddEditPicture", resourceCulture);
            }
        }

        public static string AddExisting {
            get {
                return ResourceManager.GetString("AddExisting", resourceCulture);
            }
        }

        public static string AddFixedTime {
            get {
                return ResourceManager.GetString("AddFixedTime", resourceCulture);
            }
        }

        public static string AdditionalInformation {
            get {
                return ResourceManager.GetString("AdditionalInformation", resourceCulture);
            }
        }

        public static string AdditionalNotesHere {
            get {
                return ResourceManager.GetString("AdditionalNotesHere", resourceCulture);
            }
        }

        public static string AddMeasurementMessage {
            get {
                return ResourceManager.GetString("AddMeasurementMessage", resourceCulture);
            }
        }

        public static string AddNewLn {
            get {
                return ResourceManager.GetString("AddNewLn", resourceCulture);
            }
        }

        public static string AddPauseMessage {
            get {
                return ResourceManager.GetString("AddPauseMessage", resourceCulture);
            }
        }

        public static string AddPeakMessage {
            get {
                return ResourceManager.GetString("AddPeakMessage", resourceCulture);
            }
        }

        public static string AddPicture {
            get {
                return ResourceManager.GetString("AddPicture", resourceCulture);
            }
        }

        public static string AddSPLMaxMessage {
            get {
                return ResourceManager.GetString("AddSPLMaxMessage", resourceCulture);
            }
        }

        public static string AddToFavourites {
            get {
                return ResourceManager.GetString("AddToFavourites", resourceCulture);
            }
        }

        public static string AddValueFilter {
            get {
                return ResourceManager.GetString("AddValueFilter", resourceCulture);
            }
        }

        public static string AddWandPage {
            get {
                return ResourceManager.GetString("AddWandPage", resourceCulture);
            }
        }

        public static string AddXdBToAssumedLevel {
            get {
                // The value is returned as stored. If the entry contains composite-format
                // placeholders, they are filled later by the caller's own formatting call, and
                // this getter supplies no arguments.
                return ResourceManager.GetString("AddXdBToAssumedLevel", resourceCulture);
            }
        }

        public static string AdjustSpeakerVolume {
            get {
                return ResourceManager.GetString("AdjustSpeakerVolume", resourceCulture);
            }
        }

        public static string AdjustVolume100 {
            get {
                // Properties are laid out in ordinal key order, not numeric order.
                // "AdjustVolume100" sorts before "AdjustVolume50" because '1' comes before '5'.
                // The order of declarations has no effect at run time.
                return ResourceManager.GetString("AdjustVolume100", resourceCulture);
            }
        }

        public static string AdjustVolume50 {
            get {
                // Separate key from the 100 and 75 variants. The number is only part of the key
                // text and is never parsed or used as a value by this getter.
                return ResourceManager.GetString("AdjustVolume50", resourceCulture);
            }
        }

        public static string AdjustVolume75 {
            get {
                // Completes the set of three keys. Each of them resolves on its own through the
                // culture fallback chain, so one can come from a culture-specific resource while
                // another falls back to the neutral text.
                return ResourceManager.GetString("AdjustVolume75", resourceCulture);
            }
        }

        public static string AdjustVolumeTooHigh {
            get {
                return ResourceManager.GetString("AdjustVolumeTooHigh", resourceCulture);
            }
        }

        public static string AdjustWindowsVolume {
            get {
                return ResourceManager.GetString("AdjustWindowsVolume", resourceCulture);
            }
        }

        public static string AdjustWindowsVolume100 {
            get {
                return ResourceManager.GetString("AdjustWindowsVolume100", resourceCulture);
            }
        }

        public static string AdvancedSearch {
            get {
                return ResourceManager.GetString("AdvancedSearch", resourceCulture);
            }
        }

        public static string AdvancedSettings {
            get {
                return ResourceManager.GetString("AdvancedSettings", resourceCulture);
            }
        }

        public static string AdvancedView {
            get {
                return ResourceManager.GetString("AdvancedView", resourceCulture);
            }
        }

        public static string AFPDownloadReady {
            get {
                // Standard ResourceManager.GetString throws InvalidOperationException when the
                // entry under the key exists but is not a string. Every getter in this class
                // therefore relies on its entry being stored as text.
                return ResourceManager.GetString("AFPDownloadReady", resourceCulture);
            }
        }

        public static string AFPFailed {
            get {
                return ResourceManager.GetString("AFPFailed", resourceCulture);
            }
        }

        public static string AFPImportReady {
            get {
                return ResourceManager.GetString("AFPImportReady", resourceCulture);
            }
        }

        public static string After {
            get {
                return ResourceManager.GetString("After", resourceCulture);
            }
        }

        public static string AllDefendersReport {
            get {
                return ResourceManager.GetString("AllDefendersReport", resourceCulture);
            }
        }

        public static string AllFrequencies {
            get {
                return ResourceManager.GetString("AllFrequencies", resourceCulture);
            }
        }

        public static string AllMarkers {
            get {
                return ResourceManager.GetString("AllMarkers", resourceCulture);
            }
        }

        public static string AllMeasurementsHeader {
            get {
                return ResourceManager.GetString("AllMeasurementsHeader", resourceCulture);
            }
        }

        public static string AllowAccessToComputer {
            get {
                return ResourceManager.GetString("AllowAccessToComputer", resourceCulture);
            }
        }

        public static string AllowRemoteAccess {
            get {
                return ResourceManager.GetString("AllowRemoteAccess", resourceCulture);
            }
        }

        public static string AllSettingsHaveDefaults {
            get {
                return ResourceManager.GetString("AllSettingsHaveDefaults", resourceCulture);
            }
        }

        public static string AlreadyConfigured {
            get {
                return ResourceManager.GetString("AlreadyConfigured", resourceCulture);
            }
        }

        public static string AnalysisMode {
            get {
                return ResourceManager.GetString("AnalysisMode", resourceCulture);
            }
        }

        public static string And {
            get {
                return ResourceManager.GetString("And", resourceCulture);
            }
        }

        public static string AnotherComputer {
            get {
                return ResourceManager.GetString("AnotherComputer", resourceCulture);
            }
        }

        public static string AnotherNoisetoolsDatabase {
            get {
                return ResourceManager.GetString("AnotherNoisetoolsDatabase", resourceCulture);
            }
        }

        public static string Any {
            get {
                return ResourceManager.GetString("Any", resourceCulture);
            }
        }

        public static string ApplyToSingleTimer {
            get {
                return ResourceManager.GetString("ApplyToSingleTimer", resourceCulture);
            }
        }

        public static string Approval {
            get {
                return ResourceManager.GetString("Approval", resourceCulture);
            }
        }

        public static string Approximately {
            get {
                return ResourceManager.GetString("Approximately", resourceCulture);
            }
        }

        public static string ApproxTimeHistoryTooltip1 {
            get {
                return ResourceManager.GetString("ApproxTimeHistoryTooltip1", resourceCulture);
            }
        }

        public static string ApproxTimeHistoryTooltip2 {
            get {
                return ResourceManager.GetString("ApproxTimeHistoryTooltip2", resourceCulture);
            }
        }

        public static string APV {
            get {
                // Distinct key from the "_dB" variant that follows. A lookup for one name never
                // returns the other's text, even when only one of them has a translation in the
                // current culture.
                return ResourceManager.GetString("APV", resourceCulture);
            }
        }

        public static string APV_dB {
            get {
                // The "_dB" suffix is part of the key literal, underscore included. The resource
                // entry must be spelled the same way for the lookup to succeed.
                return ResourceManager.GetString("APV_dB", resourceCulture);
            }
        }

        public static string ASChooseInstrument {
            get {
                return ResourceManager.GetString("ASChooseInstrument", resourceCulture);
            }
        }

        public static string ASDownloadDescription {
            get {
                return ResourceManager.GetString("ASDownloadDescription", resourceCulture);
            }
        }

        public static string AssumedLevel {
            get {
                return ResourceManager.GetString("AssumedLevel", resourceCulture);
            }
        }

        public static string AssumedLevel_dB {
            get {
                return ResourceManager.GetString("AssumedLevel_dB", resourceCulture);
            }
        }

        public static string AttachFile {
            get {
                return ResourceManager.GetString("AttachFile", resourceCulture);
            }
        }

        public static string AttachFileTooLarge {
            get {
                // When Culture is set to CultureInfo.InvariantCulture, the standard manager goes
                // straight to the neutral resources embedded with this class, skipping any
                // satellite lookup for this and every other key.
                return ResourceManager.GetString("AttachFileTooLarge", resourceCulture);
            }
        }

        public static string AttachSelectedPicture {
            get {
                return ResourceManager.GetString("AttachSelectedPicture", resourceCulture);
            }
        }

        public static string Audio {
            get {
                return ResourceManager.GetString("Audio", resourceCulture);
            }
        }

        public static string AudioDiskSpaceWarning {
            get {
                return ResourceManager.GetString("AudioDiskSpaceWarning", resourceCulture);
            }
        }

        public static string AudioDuration {
            get {
                return ResourceManager.GetString("AudioDuration", resourceCulture);
            }
        }

        public static string AudioFolder {
            get {
                return ResourceManager.GetString("AudioFolder", resourceCulture);
            }
        }

        public static string AudioLocation {
            get {
                return ResourceManager.GetString("AudioLocation", resourceCulture);
            }
        }

        public static string AudioNetworkDriveWarning {
            get {
                return ResourceManager.GetString("AudioNetworkDriveWarning", resourceCulture);
            }
        }

        public static string AudioOutputDevice {
            get {
                return ResourceManager.GetString("AudioOutputDevice", resourceCulture);
            }
        }

        public static string AudioPathWarning {
            get {
                return ResourceManager.GetString("AudioPathWarning", resourceCulture);
            }
        }

        public static string AudioPlaybackNotSupported {
            get {
                return ResourceManager.GetString("AudioPlaybackNotSupported", resourceCulture);
            }
        }

        public static string AudioPostTriggerTime {
            get {
                return ResourceManager.GetString("AudioPostTriggerTime", resourceCulture);
            }
        }

        public static string AudioPreTriggerTime {
            get {
                return ResourceManager.GetString("AudioPreTriggerTime", resourceCulture);
            }
        }

        public static string AudioQuality {
            get {
                return ResourceManager.GetString("AudioQuality", resourceCulture);
            }
        }

        public static string AudioSettings {
            get {
                return ResourceManager.GetString("AudioSettings", resourceCulture);
            }
        }

        public static string AudioStorage {
            get {
                return ResourceManager.GetString("AudioStorage", resourceCulture);
            }
        }

        public static string AudioStorageConversionMessage {
            get {
                return ResourceManager.GetString("AudioStorageConversionMessage", resourceCulture);
            }
        }

        public static string AudioTriggers {
            get {
                return ResourceManager.GetString("AudioTriggers", resourceCulture);
            }
        }

        public static string AudioUpgradeWelcome {
            get {
                return ResourceManager.GetString("AudioUpgradeWelcome", resourceCulture);
            }
        }

        public static string Audit {
            get {
                return ResourceManager.GetString("Audit", resourceCulture);
            }
        }

        public static string AuditMeasurementNotFound {
            get {
                return ResourceManager.GetString("AuditMeasurementNotFound", resourceCulture);
            }
        }

        public static string AuditStore {
            get {
                return ResourceManager.GetString("AuditStore", resourceCulture);
            }
        }

        public static string AuditVerified {
            get {
                return ResourceManager.GetString("AuditVerified", resourceCulture);
            }
        }

        public static string AuditVerifiedValue {
            get {
                return ResourceManager.GetString("AuditVerifiedValue", resourceCulture);
            }
        }

        public static string AuditVerifyFailed {
            get {
                return ResourceManager.GetString("AuditVerifyFailed", resourceCulture);
            }
        }

        public static string AuditVerifyFailedValue {
            get {
                return ResourceManager.GetString("AuditVerifyFailedValue", resourceCulture);
            }
        }

        public static string AutoBrightnessHelp {
            get {
                return ResourceManager.GetString("AutoBrightnessHelp", resourceCulture);
            }
        }

        public static string AutoFillUsingVoiceTag {
            get {
                return ResourceManager.GetString("AutoFillUsingVoiceTag", resourceCulture);
            }
        }

        public static string Automatic {
            get {
                return ResourceManager.GetString("Automatic", resourceCulture);
            }
        }

        public static string AutomaticallyRecordAudio {
            get {
                return ResourceManager.GetString("AutomaticallyRecordAudio", resourceCulture);
            }
        }

        public static string AutomaticMarkerDescription {
            get {
                return ResourceManager.GetString("AutomaticMarkerDescription", resourceCulture);
            }
        }

        public static string AutoRepeat {
            get {
                return ResourceManager.GetString("AutoRepeat", resourceCulture);
            }
        }

        public static string AvailableDataTypes {
            get {
                return ResourceManager.GetString("AvailableDataTypes", resourceCulture);
            }
        }

        public static string AvailableSpace {
            get {
                return ResourceManager.GetString("AvailableSpace", resourceCulture);
            }
        }

        public static string AWeighted {
            get {
                // First of three keys that share a prefix. Matching is on the full key, so adding
                // or removing one of these entries does not affect lookups of the others.
                return ResourceManager.GetString("AWeighted", resourceCulture);
            }
        }

        public static string AWeighted_dash {
            get {
                // The "_dash" suffix is part of the key text and must match the resource entry
                // exactly, including the underscore.
                return ResourceManager.GetString("AWeighted_dash", resourceCulture);
            }
        }

        public static string AWeighting {
            get {
                // Separate entry from the two above. Each of the three properties performs its own
                // lookup, and none of them derives its text from another.
                return ResourceManager.GetString("AWeighting", resourceCulture);
            }
        }

        public static string BackErase {
            get {
                return ResourceManager.GetString("BackErase", resourceCulture);
            }
        }

        public static string BackEraseTime {
            get {
                return ResourceManager.GetString("BackEraseTime", resourceCulture);
            }
        }

        public static string BackupSettings {
            get {
                return ResourceManager.GetString("BackupSettings", resourceCulture);
            }
        }

        public static string BackupToCloud {
            get {
                return ResourceManager.GetString("BackupToCloud", resourceCulture);
            }
        }

        public static string Band {
            get {
                return ResourceManager.GetString("Band", resourceCulture);
            }
        }

        public static string Bars {
            get {
                return ResourceManager.GetString("Bars", resourceCulture);
            }
        }

        public static string Basic {
            get {
                return ResourceManager.GetString("Basic", resourceCulture);
            }
        }

        public static string BasicSettings {
            get {
                return ResourceManager.GetString("BasicSettings", resourceCulture);
            }
        }

        public static string BasicValues {
            get {
                return ResourceManager.GetString("BasicValues", resourceCulture);
            }
        }

        public static string Battery {
            get {
                return ResourceManager.GetString("Battery", resourceCulture);
            }
        }

        public static string BatteryStatus {
            get {
                return ResourceManager.GetString("BatteryStatus", resourceCulture);
            }
        }

        public static string Before {
            get {
                return ResourceManager.GetString("Before", resourceCulture);
            }
        }

        public static string Below {
            get {
                return ResourceManager.GetString("Below", resourceCulture);
            }
        }

        public static string BigNumber {
            get {
                return ResourceManager.GetString("BigNumber", resourceCulture);
            }
        }

        public static string Blank {
            get {
                return ResourceManager.GetString("Blank", resourceCulture);
            }
        }

        public static string Broadband {
            get {
                return ResourceManager.GetString("Broadband", resourceCulture);
            }
        }

        public static string BrowseForPicture {
            get {
                return ResourceManager.GetString("BrowseForPicture", resourceCulture);
            }
        }

        public static string BrowseOnlineAcousticFingerprintLibrary {
            get {
                return ResourceManager.GetString("BrowseOnlineAcousticFingerprintLibrary", resourceCulture);
            }
        }

        public static string Building {
            get {
                return ResourceManager.GetString("Building", resourceCulture);
            }
        }

        public static string CA {
            get {
                return ResourceManager.GetString("CA", resourceCulture);
            }
        }

        public static string Calculation {
            get {
                return ResourceManager.GetString("Calculation", resourceCulture);
            }
        }

        public static string CalculationOptions {
            get {
                return ResourceManager.GetString("CalculationOptions", resourceCulture);
            }
        }

        public static string Calibrated {
            get {
                return ResourceManager.GetString("Calibrated", resourceCulture);
            }
        }

        public static string CalibrationAfter {
            get {
                // Independent of the entry below. A translation present for only one of the pair
                // leaves the other on the fallback text, so the two may appear in different
                // languages at the same time.
                return ResourceManager.GetString("CalibrationAfter", resourceCulture);
            }
        }

        public static string CalibrationBefore {
            get {
                return ResourceManager.GetString("CalibrationBefore", resourceCulture);
            }
        }

        public static string CalibrationDetails {
            get {
                return ResourceManager.GetString("CalibrationDetails", resourceCulture);
            }
        }

        public static string CalibrationInformation {
            get {
                return ResourceManager.GetString("CalibrationInformation", resourceCulture);
            }
        }

        public static string CalibrationLevel {
            get {
                return ResourceManager.GetString("CalibrationLevel", resourceCulture);
            }
        }

        public static string CalibrationReminder1 {
            get {
                // First of two numbered keys. The digit is only part of the key, and nothing here
                // picks between the two or combines them.
                return ResourceManager.GetString("CalibrationReminder1", resourceCulture);
            }
        }

        public static string CalibrationReminder2 {
            get {
                return ResourceManager.GetString("CalibrationReminder2", resourceCulture);
            }
        }

        public static string CannotFindPlaceFromLocation {
            get {
                return ResourceManager.GetString("CannotFindPlaceFromLocation", resourceCulture);
            }
        }

        public static string CantConnectToInternet {
            get {
                return ResourceManager.GetString("CantConnectToInternet", resourceCulture);
            }
        }

        public static string Change {
            get {
                return ResourceManager.GetString("Change", resourceCulture);
            }
        }

        public static string ChangeAfterRestart {
            get {
                return ResourceManager.GetString("ChangeAfterRestart", resourceCulture);
            }
        }

        public static string ChangeAudioLocation {
            get {
                return ResourceManager.GetString("ChangeAudioLocation", resourceCulture);
            }
        }

        public static string ChangeDataTypes {
            get {
                return ResourceManager.GetString("ChangeDataTypes", resourceCulture);
            }
        }

        public static string ChangeLiveDataTypes {
            get {
                return ResourceManager.GetString("ChangeLiveDataTypes", resourceCulture);
            }
        }

        public static string ChangePerson {
            get {
                return ResourceManager.GetString("ChangePerson", resourceCulture);
            }
        }

        public static string ChangePicture {
            get {
                return ResourceManager.GetString("ChangePicture", resourceCulture);
            }
        }

        public static string ChangePlace {
            get {
                return ResourceManager.GetString("ChangePlace", resourceCulture);
            }
        }

        public static string ChangeProject {
            get {
                return ResourceManager.GetString("ChangeProject", resourceCulture);
            }
        }

        public static string ChangeSummaryView {
            get {
                return ResourceManager.GetString("ChangeSummaryView", resourceCulture);
            }
        }

        public static string ChangeTimeHistoryView {
            get {
                return ResourceManager.GetString("ChangeTimeHistoryView", resourceCulture);
            }
        }

        public static string ChangeTimes {
            get {
                return ResourceManager.GetString("ChangeTimes", resourceCulture);
            }
        }

        public static string CheckAuditStore {
            get {
                return ResourceManager.GetString("CheckAuditStore", resourceCulture);
            }
        }

        public static string Checking {
            get {
                return ResourceManager.GetString("Checking", resourceCulture);
            }
        }

        /// <summary>
        /// The culture used is read from the static field at the moment of the call. A Culture
        /// change made by another thread between two property reads can make consecutive reads
        /// return text in different languages.
        /// </summary>
        public static string CheckInstrumentClock {
            get {
                return ResourceManager.GetString("CheckInstrumentClock", resourceCulture);
            }
        }

        public static string ChooseDataandCalculation {
            get {
                return ResourceManager.GetString("ChooseDataandCalculation", resourceCulture);
            }
        }

        public static string ChooseLowerColourLevel {
            get {
                return ResourceManager.GetString("ChooseLowerColourLevel", resourceCulture);
            }
        }

        public static string ChooseUpperColourLevel {
            get {
                return ResourceManager.GetString("ChooseUpperColourLevel", resourceCulture);
            }
        }

        public static string RenriTecNoiseTools {
            get {
                return ResourceManager.GetString("RenriTecNoiseTools", resourceCulture);
            }
        }

        public static string Clear {
            get {
                // Short keys like this one are still resolved through the full fallback chain. A
                // specific culture such as fr-BE is tried first, then fr, then the neutral
                // resources, until an entry for the key is found.
                return ResourceManager.GetString("Clear", resourceCulture);
            }
        }

        public static string ClearAudio {
            get {
                return ResourceManager.GetString("ClearAudio", resourceCulture);
            }
        }

        public static string ClearCache {
            get {
                return ResourceManager.GetString("ClearCache", resourceCulture);
            }
        }

        public static string ClearingMemory {
            get {
                return ResourceManager.GetString("ClearingMemory", resourceCulture);
            }
        }

        public static string ClearMemory {
            get {
                return ResourceManager.GetString("ClearMemory", resourceCulture);
            }
        }

        public static string ClearMemoryPrompt {
            get {
                return ResourceManager.GetString("ClearMemoryPrompt", resourceCulture);
            }
        }

        public static string ClearUnused {
            get {
                return ResourceManager.GetString("ClearUnused", resourceCulture);
            }
        }

        public static string ClickToConfigure {
            get {
                return ResourceManager.GetString("ClickToConfigure", resourceCulture);
            }
        }

        public static string ClickToEnlarge {
            get {
                return ResourceManager.GetString("ClickToEnlarge", resourceCulture);
            }
        }

        public static string ClickToLoad_ {
            get {
                // The trailing underscore is part of the key literal. An entry named without it
                // will not be found, and the getter returns null under the standard manager.
                return ResourceManager.GetString("ClickToLoad_", resourceCulture);
            }
        }

        public static string ClickToSelectTimeHistory {
            get {
                return ResourceManager.GetString("ClickToSelectTimeHistory", resourceCulture);
            }
        }

        public static string ClockChangedMessage {
            get {
                return ResourceManager.GetString("ClockChangedMessage", resourceCulture);
            }
        }

        public static string CloseAllTabs {
            get {
                return ResourceManager.GetString("CloseAllTabs", resourceCulture);
            }
        }

        public static string ClosePreview {
            get {
                return ResourceManager.GetString("ClosePreview", resourceCulture);
            }
        }

        public static string CloudAccount {
            get {
                return ResourceManager.GetString("CloudAccount", resourceCulture);
            }
        }

        public static string CloudAccountNotActive {
            get {
                return ResourceManager.GetString("CloudAccountNotActive", resourceCulture);
            }
        }

        public static string CloudBackupDescription {
            get {
                return ResourceManager.GetString("CloudBackupDescription", resourceCulture);
            }
        }

        public static string CloudCommunication {
            get {
                return ResourceManager.GetString("CloudCommunication", resourceCulture);
            }
        }

        public static string CloudConnectionType {
            get {
                return ResourceManager.GetString("CloudConnectionType", resourceCulture);
            }
        }

        public static string CloudLogin {
            get {
                return ResourceManager.GetString("CloudLogin", resourceCulture);
            }
        }

        public static string CloudLoginOrRegister {
            get {
                // Differs from the next key only by "Or". Lookups need an exact match, so the two
                // are entirely separate entries with no fallback between them.
                return ResourceManager.GetString("CloudLoginOrRegister", resourceCulture);
            }
        }

        public static string CloudLoginRegister {
            get {
                // Separate entry from the one above. Editing the text of one leaves the other
                // untouched, because each property names its own key.
                return ResourceManager.GetString("CloudLoginRegister", resourceCulture);
            }
        }

        public static string CloudLoginRegisterFailed {
            get {
                return ResourceManager.GetString("CloudLoginRegisterFailed", resourceCulture);
            }
        }

        public static string CloudPasswordReset {
            get {
                return ResourceManager.GetString("CloudPasswordReset", resourceCulture);
            }
        }

        public static string CloudRegister {
            get {
                return ResourceManager.GetString("CloudRegister", resourceCulture);
            }
        }

        public static string CloudShareLinkDescription {
            get {
                return ResourceManager.GetString("CloudShareLinkDescription", resourceCulture);
            }
        }

        public static string CloudShareLinkExpiry {
            get {
                return ResourceManager.GetString("CloudShareLinkExpiry", resourceCulture);
            }
        }

        public static string CollapseAll {
            get {
                return ResourceManager.GetString("CollapseAll", resourceCulture);
            }
        }

        public static string CombinedReport {
            get {
                return ResourceManager.GetString("CombinedReport", resourceCulture);
            }
        }

        public static string CombinePopOutWindows {
            get {
                return ResourceManager.GetString("CombinePopOutWindows", resourceCulture);
            }
        }

        public static string CombineRules {
            get {
                return ResourceManager.GetString("CombineRules", resourceCulture);
            }
        }

        public static string CombineSimilarMarkers {
            get {
                return ResourceManager.GetString("CombineSimilarMarkers", resourceCulture);
            }
        }

        public static string CommonTasks {
            get {
                return ResourceManager.GetString("CommonTasks", resourceCulture);
            }
        }

        public static string Communications {
            get {
                return ResourceManager.GetString("Communications", resourceCulture);
            }
        }

        public static string Compare {
            get {
                return ResourceManager.GetString("Compare", resourceCulture);
            }
        }

        public static string CompareAll {
            get {
                return ResourceManager.GetString("CompareAll", resourceCulture);
            }
        }

        public static string CompareAllDescription {
            get {
                return ResourceManager.GetString("CompareAllDescription", resourceCulture);
            }
        }

        public static string CompareDifference {
            get {
                return ResourceManager.GetString("CompareDifference", resourceCulture);
            }
        }

        public static string CompareDifferenceRL {
            get {
                // Keys with a suffix are matched as complete strings, so this entry is unrelated
                // to "CompareDifference" above as far as lookup is concerned.
                return ResourceManager.GetString("CompareDifferenceRL", resourceCulture);
            }
        }

        public static string CompareSpectrumSelection {
            get {
                return ResourceManager.GetString("CompareSpectrumSelection", resourceCulture);
            }
        }

        public static string CompareTHSelection {
            get {
                return ResourceManager.GetString("CompareTHSelection", resourceCulture);
            }
        }

        public static string CompareTwo {
            get {
                return ResourceManager.GetString("CompareTwo", resourceCulture);
            }
        }

        public static string CompareTwoDescription {
            get {
                return ResourceManager.GetString("CompareTwoDescription", resourceCulture);
            }
        }

        public static string Comparison {
            get {
                return ResourceManager.GetString("Comparison", resourceCulture);
            }
        }

        public static string ComparisonReport {
            get {
                return ResourceManager.GetString("ComparisonReport", resourceCulture);
            }
        }

        public static string ComparisonType {
            get {
                return ResourceManager.GetString("ComparisonType", resourceCulture);
            }
        }

        public static string Compressed {
            get {
                return ResourceManager.GetString("Compressed", resourceCulture);
            }
        }

        public static string Computer {
            get {
                return ResourceManager.GetString("Computer", resourceCulture);
            }
        }

        public static string ComputerName {
            get {
                return ResourceManager.GetString("ComputerName", resourceCulture);
            }
        }

        public static string ConfigureCoverPage {
            get {
                return ResourceManager.GetString("ConfigureCoverPage", resourceCulture);
            }
        }

        public static string ConfigureEmailTwitter {
            get {
                return ResourceManager.GetString("ConfigureEmailTwitter", resourceCulture);
            }
        }

        public static string ConfigureInstrument {
            get {
                return ResourceManager.GetString("ConfigureInstrument", resourceCulture);
            }
        }

        public static string ConfigureNotifications {
            get {
                return ResourceManager.GetString("ConfigureNotifications", resourceCulture);
            }
        }

        public static string ConfigureOutdoorKit {
            get {
                return ResourceManager.GetString("ConfigureOutdoorKit", resourceCulture);
            }
        }

        public static string Confirm {
            get {
                return ResourceManager.GetString("Confirm", resourceCulture);
            }
        }

        public static string ConfirmPassword {
            get {
                return ResourceManager.GetString("ConfirmPassword", resourceCulture);
            }
        }

        public static string ConnectedTo {
            get {
                return ResourceManager.GetString("ConnectedTo", resourceCulture);
            }
        }

        public static string ConnectionClosed {
            get {
                return ResourceManager.GetString("ConnectionClosed", resourceCulture);
            }
        }

        public static string ConnectionCloud {
            get {
                return ResourceManager.GetString("ConnectionCloud", resourceCulture);
            }
        }

        public static string ConnectionDirect {
            get {
                return ResourceManager.GetString("ConnectionDirect", resourceCulture);
            }
        }

        public static string ConnectionFailurePleaseCheckFirewall {
            get {
                return ResourceManager.GetString("ConnectionFailurePleaseCheckFirewall", resourceCulture);
            }
        }

        public static string ConnectionTimeout {
            get {
                return ResourceManager.GetString("ConnectionTimeout", resourceCulture);
            }
        }

        public static string Connectivity {
            get {
                return ResourceManager.GetString("Connectivity", resourceCulture);
            }
        }

        public static string ConnectRemoteInstrument {
            get {
                return ResourceManager.GetString("ConnectRemoteInstrument", resourceCulture);
            }
        }

        public static string Contains {
            get {
                return ResourceManager.GetString("Contains", resourceCulture);
            }
        }

        public static string Convert {
            get {
                // Inside Language, the simple name Convert binds to this string property and hides
                // the System.Convert class. Code in this class that needs conversions must write
                // System.Convert or global::System.Convert. The global:: prefixes used throughout
                // keep the generated type references unambiguous in the same way.
                return ResourceManager.GetString("Convert", resourceCulture);
            }
        }

        public static string CopyFromTemplate {
            get {
                return ResourceManager.GetString("CopyFromTemplate", resourceCulture);
            }
        }

        public static string CopyingSettings {
            get {
                return ResourceManager.GetString("CopyingSettings", resourceCulture);
            }
        }

        public static string Copyright {
            get {
                // Returned through the same culture lookup as every other entry. Its text can
                // therefore differ per culture if a satellite resource supplies its own version.
                return ResourceManager.GetString("Copyright", resourceCulture);
            }
        }

        public static string CopyTemplate {
            get {
                return ResourceManager.GetString("CopyTemplate", resourceCulture);
            }
        }

        public static string CopyToX {
            get {
                // The text comes back exactly as stored. Filling in any part of it is left to the
                // code that reads this property.
                return ResourceManager.GetString("CopyToX", resourceCulture);
            }
        }

        public static string Cosine {
            get {
                return ResourceManager.GetString("Cosine", resourceCulture);
            }
        }

        public static string CouldNotSendCompleteRequest {
            get {
                return ResourceManager.GetString("CouldNotSendCompleteRequest", resourceCulture);
            }
        }

        public static string CPHelpDescription {
            get {
                // Keys sharing the "CP" prefix are not grouped or treated specially at run time.
                // Each is looked up by its full name like every other property.
                return ResourceManager.GetString("CPHelpDescription", resourceCulture);
            }
        }

        public static string CPLongDateDescription {
            get {
                return ResourceManager.GetString("CPLongDateDescription", resourceCulture);
            }
        }

        public static string CPNoiseToolsDescription {
            get {
                return ResourceManager.GetString("CPNoiseToolsDescription", resourceCulture);
            }
        }

        public static string CPReportDescDescription {
            get {
                return ResourceManager.GetString("CPReportDescDescription", resourceCulture);
            }
        }

        public static string CPReportNameDescription {
            get {
                return ResourceManager.GetString("CPReportNameDescription", resourceCulture);
            }
        }

        public static string CPReportTitleDescription {
            get {
                return ResourceManager.GetString("CPReportTitleDescription", resourceCulture);
            }
        }

        public static string CPShortDateDescription {
            get {
                // Last property of the class. Adding a string means adding a getter whose
                // GetString key equals the resource entry name exactly. A mismatched key still
                // compiles and, under the standard manager, returns null when read.
                return ResourceManager.GetString("CPShortDateDescription", resourceCulture);
            }
        }
    }
}
