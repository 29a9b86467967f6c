/*
 * Holds localized strings that each name a kind of transfer, from a database, the main database,
 * an MTP device or the computer, to the main database, a database or an MTP device. Every property
 * passes its own name as the key to the class's ResourceManager, using resourceCulture.
 * StringManager asks this class's ResourceManager when the Squid language manager returns null for
 * a name.
 */
namespace SolvoZo.Goldfish.Languages
{
    public partial class Language
    {
        /// <summary>
        /// The resource key string matches the property name exactly. Renaming one without the
        /// other makes the getter look up a different key.
        /// </summary>
        public static string TransferFromDatabaseToMainDatabase
        {
            // The lookup runs on every read and nothing is cached, so a change to resourceCulture
            // takes effect on the next read.
            get
            {
                return ResourceManager.GetString("TransferFromDatabaseToMainDatabase", resourceCulture);
            }
        }

        public static string TransferFromMtpToMainDatabase
        {
            get
            {
                return ResourceManager.GetString("TransferFromMtpToMainDatabase", resourceCulture);
            }
        }

        public static string TransferFromComputerToMainDatabase
        {
            get
            {
                return ResourceManager.GetString("TransferFromComputerToMainDatabase", resourceCulture);
            }
        }

        public static string TransferFromDatabaseToDatabase
        {
            get
            {
                return ResourceManager.GetString("TransferFromDatabaseToDatabase", resourceCulture);
            }
        }

        /// <summary>
        /// The properties from here down to TransferFromComputerToDatabase share the target
        /// Database and differ only by source, which is encoded in the key.
        /// </summary>
        public static string TransferFromMainDatabaseToDatabase
        {
            get
            {
                return ResourceManager.GetString("TransferFromMainDatabaseToDatabase", resourceCulture);
            }
        }

        public static string TransferFromMtpToDatabase
        {
            get
            {
                return ResourceManager.GetString("TransferFromMtpToDatabase", resourceCulture);
            }
        }

        public static string TransferFromComputerToDatabase
        {
            get
            {
                return ResourceManager.GetString("TransferFromComputerToDatabase", resourceCulture);
            }
        }

        /// <summary>
        /// The properties from here to the end share the target Mtp. The source list matches the
        /// Database group, and TransferFromMtpToMtp covers a transfer between two devices.
        /// </summary>
        public static string TransferFromDatabaseToMtp
        {
            get
            {
                return ResourceManager.GetString("TransferFromDatabaseToMtp", resourceCulture);
            }
        }

        public static string TransferFromMainDatabaseToMtp
        {
            get
            {
                return ResourceManager.GetString("TransferFromMainDatabaseToMtp", resourceCulture);
            }
        }

        public static string TransferFromMtpToMtp
        {
            get
            {
                return ResourceManager.GetString("TransferFromMtpToMtp", resourceCulture);
            }
        }

        public static string TransferFromComputerToMtp
        {
            get
            {
                return ResourceManager.GetString("TransferFromComputerToMtp", resourceCulture);
            }
        }
    }
}
