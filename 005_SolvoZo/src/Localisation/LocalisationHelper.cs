/*
 * Resolves a path to a culture-specific variant beside it, trying the full culture name, then the
 * two-letter language code, and otherwise falling back to the given path.
 */
using System.Globalization;
using System.IO;

namespace SolvoZo.Localisation
{
    public static class LocalisationHelper
    {
        public static string GetLocalisedFile(string file)
        {
            string path = Path.GetDirectoryName(file);
            string name = Path.GetFileNameWithoutExtension(file);
            string ext = Path.GetExtension(file);
                    
            // For "docs/help.txt" under en-GB, this tries "docs/help.en-GB.txt" first.
            string localisedFile = path + Path.DirectorySeparatorChar + name + "." + GetCurrentCulture().Name + ext;
                    
            if (File.Exists(localisedFile))
            {
                return localisedFile;
            }
            else
            {
                // Continuing the example, this tries "docs/help.en.txt".
                localisedFile = path + Path.DirectorySeparatorChar + name + "." + GetCurrentCulture().TwoLetterISOLanguageName + ext;
                if (File.Exists(localisedFile))
                {
                    return localisedFile;
                }
                else
                {
                    // The original path is returned without checking that it exists.
                    return file;
                }
            }
        }
               
        public static CultureInfo GetCurrentCulture()
        {
            return CultureInfo.CurrentCulture;
        }
               
    }
}
