/*
 * Represents the Nova instrument on top of TALNERIA: it finds devices by scanning USB mass-storage
 * connections for a matching volume label, and it creates one instance per match, each bound to
 * its own connection. Settings are read and written through NovaSettingsStream, either from a file
 * or from memory.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using System;
using System.IO;
using System.Collections.Generic;

using SolvoZo.Betta.GFData;

namespace SolvoZo.Betta.Instrument
{
    class Nova : TALNERIA
    {
        /// <summary>
        /// The logger category used to identify messages sent to the logger.
        /// </summary>
        private const string LOGGER_CATEGORY_ERROR = "Error.Nova";

        #region Public Methods
       
        /// <summary>
        /// Passes a null connection and core; Create then yields instances bound to real ones.
        /// </summary>
        public Nova()
            : this(null, null)
        { }

        public Nova(Connection conn, Core core)
            : base(conn, core)
        {
            // This runs after the base constructor, so this type name is the one left in place.
            type = "Nova";
        }

        public override InstrumentBase Create(Connection conn, Core core)
        {
            return new Nova(conn, core);
        }

        public override IList<SLM> ListInstruments(Core core, IList<Connection> connectionPlugins)
        {
            var list = new List<SLM>();

            foreach (var plugin in connectionPlugins)
            {
                if (plugin.Type == "USB-MSD")
                {
                    foreach (var connection in plugin.ListDevices())
                    {
                        DriveInfo info = new DriveInfo(connection.DeviceName);
                        // The label comparison is exact and case-sensitive; the plugin builds a
                        // fresh connection from the customised connection info.
                        if (info.VolumeLabel == "PULSARRS")
                            list.Add((SLM)Create(plugin.Create(CustomiseConnectionInfo(connection)), core));
                    }
                }
            }

            return list;
        }

        #endregion



        protected override SettingsStream CreateSettingsStream(string filename, FileAccess access)
        {
            return new NovaSettingsStream(filename, access);
        }

        protected override SettingsStream CreateSettingsStream(MemoryStream stream)
        {
            return new NovaSettingsStream(stream);
        }
    }
}
