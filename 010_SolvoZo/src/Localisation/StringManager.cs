using System;
using System.Globalization;
using System.Resources;

namespace SolvoZo.Localisation
{
    /// <summary>
    /// Provides convenience methods for retrieving string resources from the running application.
    /// </summary>
    public static class StringManager
    {
        #region Methods

        /// <summary>
        /// Returns the value of the specified string resource.
        /// </summary>
        /// <param name="name">Name of the resource to retrieve.</param>
        /// <returns>The value of the resource localized for the current language settings, or the name itself if the resource key does not exist in the Squid language file or the Goldfish language file.</returns>
        public static string GetString(string name)
        {
            // Uses the culture set on the Squid language class rather than the thread's current
            // culture.
            return GetString(name, Squid.Languages.Language.Culture);
        }

        /// <summary>
        /// Returns the value of the specified string resource.
        /// </summary>
        /// <param name="name">Name of the resource to retrieve.</param>
        /// <param name="culture">An object that represents the culture to use for the resource lookup.</param>
        /// <returns>The value of the resource localized for the specified culture, or the name itself if the resource key does not exist in the Squid language file or the Goldfish language file.</returns>
        public static string GetString(string name, CultureInfo culture)
        {
            string obj = null;
            // A failing Squid lookup is treated the same as a missing key, so the shared Goldfish
            // file still gets a chance.
            try
            {
                obj = Squid.Languages.Language.ResourceManager.GetString(name, culture);
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (MissingManifestResourceException) { }
            // Goldfish is only consulted when Squid returned no text or its lookup failed.
            if (obj == null)
            {
                try
                {
                    obj = SolvoZo.Goldfish.Languages.Language.ResourceManager.GetString(name, culture);
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (MissingManifestResourceException) { }
            }
            if (obj != null)
            {
                return obj;
            }
            // A missing key in both sources returns the key itself, so callers never receive null.
            return name;
        }

        /// <summary>
        /// Converts an array of localisation codes to an array of localized strings.
        /// </summary>
        /// <param name="array">The input array.</param>
        /// <returns>The output array.</returns>
        public static string[] GetStrings(string[] array)
        {
            // Keeps the input order and length. An unknown code maps to itself, and a null array
            // throws.
            var output = new string[array.Length];
            for (int i = 0; i < output.Length; i++)
            {
                output[i] = GetString(array[i]);
            }
            return output;
        }

        /// <summary>
        /// Returns the localized message for a status.
        /// </summary>
        /// <param name="status">Status code.</param>
        /// <returns>The value of the localisation code, localized for the current language settings.</returns>
        public static string GetStringFromStatus(string status)
        {
            // A null status throws here. A status without ';' is treated as a plain key.
            if (status.Contains(";"))
            {
                string[] splitstatus = status.Split(';');
                string[] newstrArs = new string[splitstatus.Length - 1];
                Array.Copy(splitstatus, 1, newstrArs, 0, newstrArs.Length);
                // Index 0 is the format key and the rest are its arguments. For example,
                // "Saved;3;x" formats GetString("Saved") with {"3","x"}. A format with more
                // placeholders than arguments throws FormatException.
                return string.Format(GetString(splitstatus[0]), newstrArs);
            }
            return GetString(status);
        }
        #endregion
    }
}
