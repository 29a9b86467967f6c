using System;

namespace SolvoZo.SMS.Data
{
    /// <summary>
    /// A program that the update service keeps up to date: where it is installed and started from,
    /// the Windows service it runs as (if any), its update channel, its extra jobs and when it was
    /// last updated. SMSManager keeps the registered ones; the Id names one on the pipe and the
    /// command line.
    /// </summary>
    public class SoftwareInfo
    {
        public Guid Id { get; set; }

        /// <summary>
        /// The product's name; the update server keeps its version file under this name.
        /// </summary>
        public string Name { get; set; }

        public string Executable { get; set; }

        public string InstallPath { get; set; }

        /// <summary>
        /// The Windows service the product runs as, restarted after a service-mode install; null
        /// when it has none.
        /// </summary>
        public string ServiceName { get; set; }

        public bool HasExtraJobs { get; set; }

        public ExtraAction[] Actions { get; set; } = new ExtraAction[0];

        /// <summary>
        /// The update channel ("" is the release channel); shown after the version number.
        /// </summary>
        public string ChannelString { get; set; } = "";

        /// <summary>
        /// When an update was last installed; MinValue when never.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// An extra job of a product: its executable started with these arguments.
    /// </summary>
    public class ExtraAction
    {
        public string Name { get; set; }

        public string Arguments { get; set; }
    }
}
