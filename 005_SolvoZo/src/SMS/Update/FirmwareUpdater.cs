using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolvoZo.SMS.Update
{
    /// <summary>
    /// Finds the firmware packs that the update program has fetched: zip files named
    /// "&lt;family&gt;_&lt;version&gt;.zip" (e.g. "Cirrus_2.5.1234.zip") in its "Firmware" folder, or in a
    /// folder the caller names instead.
    /// </summary>
    public static class FirmwareUpdater
    {
        /// <summary>The folder where the update program keeps firmware packs.</summary>
        public static readonly string FIRMWARE_PATH = Const.SMS_PATH + "Firmware" + Path.DirectorySeparatorChar;

        /// <summary>The packs of a family in the firmware folder that are newer than current.</summary>
        public static string[] GetAvailableUpdates(string family, Version current)
        {
            return GetAvailableUpdates(FIRMWARE_PATH, family, current);
        }

        /// <summary>The packs of a family in folder that are newer than current, oldest first.</summary>
        public static string[] GetAvailableUpdates(string folder, string family, Version current)
        {
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return Directory.GetFiles(folder, family + "_*.zip")
                .Select(pack => Tuple.Create(pack, GetVersion(pack)))
                .Where(x => x.Item2 != null && (current == null || x.Item2 > current))
                .OrderBy(x => x.Item2)
                .Select(x => x.Item1)
                .ToArray();
        }

        /// <summary>True when the firmware folder holds a pack of the family newer than current.</summary>
        public static bool UpdatesAvailable(string family, Version current)
        {
            return GetAvailableUpdates(family, current).Length > 0;
        }

        /// <summary>The version in a pack's file name; null when it names none.</summary>
        public static Version GetVersion(string pack)
        {
            string name = Path.GetFileNameWithoutExtension(pack);
            int separator = name.LastIndexOf('_');
            Version version;
            return separator >= 0 && Version.TryParse(name.Substring(separator + 1), out version) ? version : null;
        }
    }
}
