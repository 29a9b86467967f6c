namespace SolvoZo.Pulsar.Languages {
    using System.Globalization;
    public class Language {
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        public Language() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new SolvoZo.Localisation.CustomResourceManager("SolvoZo.Pulsar.Languages.Language", typeof(Language).Assembly);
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
        
        public static string CalibrationReminder2 {
            get {
                return ResourceManager.GetString("CalibrationReminder2", resourceCulture);
            }
        }
        
        public static string RenriTecNoiseTools {
            get {
                return ResourceManager.GetString("RenriTecNoiseTools", resourceCulture);
            }
        }
        
        public static string Copyright {
            get {
                return ResourceManager.GetString("Copyright", resourceCulture);
            }
        }
        
        public static string CrntdFileFilter {
            get {
                return ResourceManager.GetString("CrntdFileFilter", resourceCulture);
            }
        }
        
        public static string DatabaseInvalidOrCorrupt {
            get {
                return ResourceManager.GetString("DatabaseInvalidOrCorrupt", resourceCulture);
            }
        }
        
        public static string DatabaseSettingsChangedRestart {
            get {
                return ResourceManager.GetString("DatabaseSettingsChangedRestart", resourceCulture);
            }
        }
        
        public static string EnableVoiceTag {
            get {
                return ResourceManager.GetString("EnableVoiceTag", resourceCulture);
            }
        }
        
        public static string FileAssociationWarning {
            get {
                return ResourceManager.GetString("FileAssociationWarning", resourceCulture);
            }
        }
        
        public static string FileDescription_Import {
            get {
                return ResourceManager.GetString("FileDescription_Import", resourceCulture);
            }
        }
        
        public static string FileDescription_Open {
            get {
                return ResourceManager.GetString("FileDescription_Open", resourceCulture);
            }
        }
        
        public static string FirmwareSettingsCorruptPrompt {
            get {
                return ResourceManager.GetString("FirmwareSettingsCorruptPrompt", resourceCulture);
            }
        }
        
        public static string FirmwareUpdateManualRebootRequired {
            get {
                return ResourceManager.GetString("FirmwareUpdateManualRebootRequired", resourceCulture);
            }
        }
        
        public static string Knowledgebase {
            get {
                return ResourceManager.GetString("Knowledgebase", resourceCulture);
            }
        }
        
        public static string MtpFileFilter {
            get {
                return ResourceManager.GetString("MtpFileFilter", resourceCulture);
            }
        }
        
        public static string NoiseTools {
            get {
                return ResourceManager.GetString("NoiseTools", resourceCulture);
            }
        }
        
        public static string NoiseToolsLanguageDescription {
            get {
                return ResourceManager.GetString("NoiseToolsLanguageDescription", resourceCulture);
            }
        }
        
        public static string PlayVoiceTag {
            get {
                return ResourceManager.GetString("PlayVoiceTag", resourceCulture);
            }
        }
        
        public static string RemoveVoiceTag {
            get {
                return ResourceManager.GetString("RemoveVoiceTag", resourceCulture);
            }
        }
        
        public static string SoftwareUpdateRequired {
            get {
                return ResourceManager.GetString("SoftwareUpdateRequired", resourceCulture);
            }
        }
        
        public static string UnableToFindValidDatabase {
            get {
                return ResourceManager.GetString("UnableToFindValidDatabase", resourceCulture);
            }
        }
        
        public static string UnknownErrorDescription {
            get {
                return ResourceManager.GetString("UnknownErrorDescription", resourceCulture);
            }
        }
        
        public static string UpdateFailedMessage {
            get {
                return ResourceManager.GetString("UpdateFailedMessage", resourceCulture);
            }
        }
        
        public static string UpdateRequiredForDatabase {
            get {
                return ResourceManager.GetString("UpdateRequiredForDatabase", resourceCulture);
            }
        }
        
        public static string VoiceTag {
            get {
                return ResourceManager.GetString("VoiceTag", resourceCulture);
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

        public static string[] Keys
        {
            get
            {
                return new string[] { "CalibrationReminder2", "RenriTecNoiseTools", "Copyright", "CrntdFileFilter", "DatabaseInvalidOrCorrupt", "DatabaseSettingsChangedRestart", "EnableVoiceTag", "FileAssociationWarning", "FileDescription_Import", "FileDescription_Open", "FirmwareSettingsCorruptPrompt", "FirmwareUpdateManualRebootRequired", "Knowledgebase", "MtpFileFilter", "NoiseTools", "NoiseToolsLanguageDescription", "PlayVoiceTag", "RemoveVoiceTag", "SoftwareUpdateRequired", "UnableToFindValidDatabase", "UnknownErrorDescription", "UpdateFailedMessage", "UpdateRequiredForDatabase", "VoiceTag", "WelcomeMessage", "WelcomeToNoiseTools", "WelcomeToNoiseTools_Short" };
            }
        }
    }
}
