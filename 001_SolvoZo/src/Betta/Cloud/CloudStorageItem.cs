using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace SolvoZo.Betta.Cloud
{
    /// <summary>
    /// One file in the account's cloud storage. Name is its path within the folder of its type,
    /// Key the full path; LocalFile is the file on this machine that is uploaded from or
    /// downloaded to. The rest travels as the file's metadata.
    /// </summary>
    public class CloudStorageItem
    {
        public string Name { get; set; }
        public OptimusCloud.FileType Type { get; set; }
        public string LocalFile { get; set; }
        public long Size { get; set; }
        public DateTime? LastModified { get; set; }
        public OptimusCloud.FileReason Reason { get; set; }

        /// <summary>Set while the file is locked by LockFile.</summary>
        internal string LeaseId { get; set; }

        public string Key
        {
            get { return OptimusCloud.Folder(Type) + Name; }
        }

        public CloudStorageItem()
        {
        }

        public CloudStorageItem(string name, OptimusCloud.FileType type) : this(null, name, type)
        {
        }

        public CloudStorageItem(string localFile, string name, OptimusCloud.FileType type)
        {
            LocalFile = localFile;
            Name = name;
            Type = type;
        }

        /// <summary>Writes the item's details into the file's metadata.</summary>
        internal virtual void WriteMetadata(IDictionary<string, string> metadata)
        {
            metadata["Reason"] = Reason.ToString();
            if (LastModified != null)
            {
                metadata["LastModified"] = LastModified.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Takes the item's details from the file's metadata.</summary>
        internal virtual void ReadMetadata(IDictionary<string, string> metadata)
        {
            string value;
            OptimusCloud.FileReason reason;
            if (metadata.TryGetValue("Reason", out value) && Enum.TryParse(value, out reason))
            {
                Reason = reason;
            }
            LastModified = ReadTime(metadata, "LastModified") ?? LastModified;
        }

        protected static DateTime? ReadTime(IDictionary<string, string> metadata, string name)
        {
            string value;
            DateTime time;
            if (metadata.TryGetValue(name, out value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time))
            {
                return time;
            }
            return null;
        }

        protected static int ReadInt(IDictionary<string, string> metadata, string name)
        {
            string value;
            int number;
            return metadata.TryGetValue(name, out value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }

    /// <summary>
    /// A measurement stored as "&lt;UniqueId&gt;.mtp", with what the other machines need to know of
    /// it without downloading it: name, time, instrument, groups, audio and expiry.
    /// </summary>
    public class CloudMeasurementItem : CloudStorageItem
    {
        /// <summary>A group the measurement belongs to, recreated on the machines that download it.</summary>
        public class Group
        {
            public string Name { get; set; }
            public string Notes { get; set; }
            public Guid UniqueId { get; set; }
        }

        public string MtpFileName { get; set; }
        public string MeasName { get; set; }
        public DateTime MeasTime { get; set; }
        public string MeasInstrument { get; set; }
        public DateTime? Expires { get; set; }
        public bool IncludeAudio { get; set; }
        public IList<Group> Groups { get; set; } = new List<Group>();

        /// <summary>Set by the sync when the cloud copy is newer than the local one (LocalId).</summary>
        public bool IsModified { get; set; }
        public int LocalId { get; set; }

        /// <summary>The measurement's UniqueId, read from the file name.</summary>
        public Guid UniqueId
        {
            get
            {
                Guid id;
                return Guid.TryParse(Path.GetFileNameWithoutExtension(Name ?? string.Empty), out id) ? id : Guid.Empty;
            }
        }

        public CloudMeasurementItem()
        {
        }

        /// <summary>
        /// Records the groups of a measurement package as the measurement's groups.
        /// </summary>
        public void SetGroups(IEnumerable<SolvoZo.Betta.Data.ImportExport.MtpInfo.Group> groups)
        {
            Groups = new List<Group>();
            foreach (SolvoZo.Betta.Data.ImportExport.MtpInfo.Group group in groups ?? new SolvoZo.Betta.Data.ImportExport.MtpInfo.Group[0])
                Groups.Add(new Group { Name = group.Name, Notes = group.Notes });
        }

        public CloudMeasurementItem(string name, OptimusCloud.FileType type) : base(null, name, type)
        {
        }

        public CloudMeasurementItem(string localFile, string name, OptimusCloud.FileType type) : base(localFile, name, type)
        {
        }

        public CloudMeasurementItem(string localFile, string name, OptimusCloud.FileType type, OptimusCloud.FileReason reason, DateTime? lastModified, string mtpFileName) : base(localFile, name, type)
        {
            Reason = reason;
            LastModified = lastModified;
            MtpFileName = mtpFileName;
        }

        internal override void WriteMetadata(IDictionary<string, string> metadata)
        {
            base.WriteMetadata(metadata);
            metadata["MtpFileName"] = Uri.EscapeDataString(MtpFileName ?? string.Empty);
            metadata["MeasName"] = Uri.EscapeDataString(MeasName ?? string.Empty);
            metadata["MeasTime"] = MeasTime.ToString("o", CultureInfo.InvariantCulture);
            metadata["MeasInstrument"] = Uri.EscapeDataString(MeasInstrument ?? string.Empty);
            metadata["IncludeAudio"] = IncludeAudio.ToString();
            metadata["Groups"] = Uri.EscapeDataString(JsonConvert.SerializeObject(Groups));
            if (Expires != null)
            {
                metadata["Expires"] = Expires.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
        }

        internal override void ReadMetadata(IDictionary<string, string> metadata)
        {
            base.ReadMetadata(metadata);
            string value;
            if (metadata.TryGetValue("MtpFileName", out value))
            {
                MtpFileName = Uri.UnescapeDataString(value);
            }
            if (metadata.TryGetValue("MeasName", out value))
            {
                MeasName = Uri.UnescapeDataString(value);
            }
            MeasTime = ReadTime(metadata, "MeasTime") ?? MeasTime;
            if (metadata.TryGetValue("MeasInstrument", out value))
            {
                MeasInstrument = Uri.UnescapeDataString(value);
            }
            bool audio;
            if (metadata.TryGetValue("IncludeAudio", out value) && bool.TryParse(value, out audio))
            {
                IncludeAudio = audio;
            }
            if (metadata.TryGetValue("Groups", out value))
            {
                Groups = JsonConvert.DeserializeObject<List<Group>>(Uri.UnescapeDataString(value)) ?? new List<Group>();
            }
            Expires = ReadTime(metadata, "Expires") ?? Expires;
        }
    }

    /// <summary>
    /// One month of an instrument's audit store ("&lt;serial&gt;/&lt;yyyy-MM&gt;.json.gz"), with how many
    /// measurements and calibrations it holds.
    /// </summary>
    public class CloudAuditStoreItem : CloudStorageItem
    {
        public int MeasCount { get; set; }
        public int CalCount { get; set; }

        public CloudAuditStoreItem()
        {
        }

        public CloudAuditStoreItem(string name, OptimusCloud.FileType type) : base(null, name, type)
        {
        }

        public CloudAuditStoreItem(string localFile, string name, OptimusCloud.FileType type) : base(localFile, name, type)
        {
        }

        internal override void WriteMetadata(IDictionary<string, string> metadata)
        {
            base.WriteMetadata(metadata);
            metadata["MeasCount"] = MeasCount.ToString(CultureInfo.InvariantCulture);
            metadata["CalCount"] = CalCount.ToString(CultureInfo.InvariantCulture);
        }

        internal override void ReadMetadata(IDictionary<string, string> metadata)
        {
            base.ReadMetadata(metadata);
            MeasCount = ReadInt(metadata, "MeasCount");
            CalCount = ReadInt(metadata, "CalCount");
        }
    }
}
