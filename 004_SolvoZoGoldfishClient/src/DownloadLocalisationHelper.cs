using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Client {
    /// <summary>
    /// Wrapper exposing language resource strings as properties.
    /// </summary>
    class DownloadLocalisationHelper {
        #region GetAll Accessor
        /// <summary>
        /// Passes the language string straight through for binding.
        /// </summary>
        public string GetOlderMeasurements {
            get { return Language.GetOlderMeasurements; }
        }
        #endregion
    }
}
