/*
 * Chooses a culture-specific copy of a file by probing the disk. It tries the full culture name
 * first, then the two-letter language code, and otherwise keeps the given path.
 */
using System.Globalization;
using System.IO;

namespace SolvoZo.Localisation
{
    public static class LocalisationHelper
    {
        /// <summary>
        /// Returns the localised path of a file.
        /// </summary>
        /// <param name="file">File path.</param>
        /// <returns>File path matching the current localisation.</returns>
        public static string GetLocalisedFile(string file)
        {
            string dirname = Path.GetDirectoryName(file);
            string name = Path.GetFileNameWithoutExtension(file);
            string extension = Path.GetExtension(file);
            // For example, C:\docs\help.html under en-GB is tried first as
            // C:\docs\help.en-GB.html.
            string localisedfile = dirname + Path.DirectorySeparatorChar + name + "." + GetCurrentCulture().Name + extension;
            if (File.Exists(localisedfile))
            {
                return localisedfile;
            }
            // This is the fallback to the language alone, which in the same example is
            // C:\docs\help.en.html.
            localisedfile = dirname + Path.DirectorySeparatorChar + name + "." + GetCurrentCulture().TwoLetterISOLanguageName + extension;
            if (File.Exists(localisedfile))
            {
                return localisedfile;
            }
            // The original path is returned unchanged, even if that file itself does not exist.
            return file;
        }

        public static CultureInfo GetCurrentCulture()
        {
            // The current thread's formatting culture is used rather than its UI culture.
            return CultureInfo.CurrentCulture;
        }
    }
}
