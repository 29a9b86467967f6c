// Written for the plug-in: the language class that 015 (SetupPage, DisplayPage, Helper) reads is missing; its keys are the ones those read.
namespace SolvoZo.AnalysisModules.Languages {
    public class Language {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new SolvoZo.Localisation.CustomResourceManager("SolvoZo.AnalysisModules.Languages.Language", typeof(Language).Assembly);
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

        public static string BackToSetup {
            get {
                return ResourceManager.GetString("BackToSetup", resourceCulture);
            }
        }

        public static string Calculate {
            get {
                return ResourceManager.GetString("Calculate", resourceCulture);
            }
        }

        public static string CreateReport {
            get {
                return ResourceManager.GetString("CreateReport", resourceCulture);
            }
        }

        public static string EndTime {
            get {
                return ResourceManager.GetString("EndTime", resourceCulture);
            }
        }

        public static string HighestSampleInPeriod {
            get {
                return ResourceManager.GetString("HighestSampleInPeriod", resourceCulture);
            }
        }

        public static string InvalidMeasurementSampleRates {
            get {
                return ResourceManager.GetString("InvalidMeasurementSampleRates", resourceCulture);
            }
        }

        public static string NoFreqWeighting {
            get {
                return ResourceManager.GetString("NoFreqWeighting", resourceCulture);
            }
        }

        public static string OverallLeq {
            get {
                return ResourceManager.GetString("OverallLeq", resourceCulture);
            }
        }

        public static string Select11or13OctaveBands {
            get {
                return ResourceManager.GetString("Select11or13OctaveBands", resourceCulture);
            }
        }

        public static string SelectAtLeastOneLnValue {
            get {
                return ResourceManager.GetString("SelectAtLeastOneLnValue", resourceCulture);
            }
        }

        public static string SelectFrequencyWeightingForSpectrum {
            get {
                return ResourceManager.GetString("SelectFrequencyWeightingForSpectrum", resourceCulture);
            }
        }

        public static string SelectLeq {
            get {
                return ResourceManager.GetString("SelectLeq", resourceCulture);
            }
        }

        public static string SelectLfmax {
            get {
                return ResourceManager.GetString("SelectLfmax", resourceCulture);
            }
        }

        public static string SelectLnValues {
            get {
                return ResourceManager.GetString("SelectLnValues", resourceCulture);
            }
        }

        public static string ShowHighestSampleForPeriod {
            get {
                return ResourceManager.GetString("ShowHighestSampleForPeriod", resourceCulture);
            }
        }

        public static string ShowOverallLeq {
            get {
                return ResourceManager.GetString("ShowOverallLeq", resourceCulture);
            }
        }

        public static string StartTime {
            get {
                return ResourceManager.GetString("StartTime", resourceCulture);
            }
        }

        public static string XWeightedOctaveBands {
            get {
                return ResourceManager.GetString("XWeightedOctaveBands", resourceCulture);
            }
        }

        public static string XWeightedThirdOctaveBands {
            get {
                return ResourceManager.GetString("XWeightedThirdOctaveBands", resourceCulture);
            }
        }

        public static string _11OctaveBands {
            get {
                return ResourceManager.GetString("_11OctaveBands", resourceCulture);
            }
        }

        public static string _13OctaveBands {
            get {
                return ResourceManager.GetString("_13OctaveBands", resourceCulture);
            }
        }
    }
}
