using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolvoZo.Betta.Data.ImportExport.Zip;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// A measurement package: a zip archive holding the measurement records (values, time
    /// histories, audio), the instruments, groups and organisation objects they refer to, a
    /// preview of the measurements, and the audio files. With AES256 encryption every part but
    /// the package description is encrypted with a key made from the password; when a package
    /// needs a password that is not set (or is wrong), RequestPassword is raised once to get it.
    /// </summary>
    public class MtpXFile
    {
        /// <summary>
        /// The gzip stream signature. Two bytes are enough to tell MTP.
        /// </summary>
        private static readonly byte[] GZIP_MAGIC = { 0x1F, 0x8B };
        /// <summary>
        /// The zip local file header signature. A match is only a hint, so Detect also opens the
        /// archive.
        /// </summary>
        private static readonly byte[] ZIP_MAGIC = { 0x50, 0x4B, 0x03, 0x04 };

        /// <summary>
        /// The one entry never encrypted. ReadEntry picks it out by this name.
        /// </summary>
        private const string PACKAGE = "package.json";
        private const string MEASUREMENTS = "measurements.json";
        private const string INSTRUMENTS = "instruments.json";
        private const string GROUPS = "groups.json";
        private const string ORGANISATION = "organisation.json";
        private const string PREVIEW = "preview.json";
        private const string AUDIO_FOLDER = "audio/";
        /// <summary>Text encrypted into the package description to check a password against.</summary>
        private const string PASSWORD_CHECK = "MTPX";
        /// <summary>
        /// Not stored in the package. A reader must use the same count, or no key fits the packages
        /// already written.
        /// </summary>
        private const int KEY_ITERATIONS = 10000;

        /// <summary>The application named as the maker of the packages written.</summary>
        private readonly string applicationName;
        private readonly WindowsZipFactory zipFactory;
        /// <summary>
        /// Non-null exactly while the current package is encrypted. ReadEntry decrypts whenever it
        /// is set.
        /// </summary>
        private byte[] salt;

        public IList<Measurement> Measurements { get; set; }
        public List<MtpInfo.Instrument> Instruments { get; set; }
        public List<MtpInfo.Group> Groups { get; set; }
        public List<MtpInfo.OrganisationObject> OrganisationObjects { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public string Password { get; set; }
        /// <summary>How far the import or export is, 0 to 100.</summary>
        public int Progress { get; private set; }
        public string Status { get; private set; }

        /// <summary>Raised when the package is encrypted and Password is not set or is wrong.</summary>
        public event EventHandler RequestPassword;

        public MtpXFile(string applicationName, WindowsZipFactory zipFactory)
        {
            this.applicationName = applicationName;
            this.zipFactory = zipFactory;
            Measurements = new List<Measurement>();
            Instruments = new List<MtpInfo.Instrument>();
            Groups = new List<MtpInfo.Group>();
            OrganisationObjects = new List<MtpInfo.OrganisationObject>();
        }

        #region Detect
        /// <summary>
        /// The kind of package in the stream, read from its start: a gzip stream is MTP, a zip
        /// archive that opens is MTPXLEGACY (the package, also named Xml); anything else (a plain
        /// XML file too, which no reader reads) is Unknown. The stream's position is put back.
        /// </summary>
        public static MtpInfo.Format Detect(Stream stream, WindowsZipFactory zipFactory)
        {
            // The stream must be seekable, since its position is set back here.
            long start = stream.Position;
            try
            {
                byte[] head = new byte[4];
                int read = 0, n;
                // Read may return fewer bytes than asked for, so it loops. On a stream shorter
                // than 4 bytes, read stays below 4.
                while (read < head.Length && (n = stream.Read(head, read, head.Length - read)) > 0)
                {
                    read += n;
                }
                if (StartsWith(head, read, GZIP_MAGIC))
                {
                    return MtpInfo.Format.MTP;
                }
                if (StartsWith(head, read, ZIP_MAGIC))
                {
                    // Rewound so the archive is read from the start. It is opened only to confirm
                    // that it is a zip.
                    stream.Position = start;
                    try
                    {
                        using (zipFactory.OpenRead(stream))
                        {
                            return MtpInfo.Format.MTPXLEGACY;
                        }
                    }
                    catch (InvalidDataException)
                    {
                        // The zip signature is there, but the archive does not open.
                        return MtpInfo.Format.Unknown;
                    }
                }
                return MtpInfo.Format.Unknown;
            }
            finally
            {
                // Runs on every return, so the caller reads the stream from where it stood.
                stream.Position = start;
            }
        }

        private static bool StartsWith(byte[] head, int length, byte[] magic)
        {
            // Without this, the unread zero bytes of head could be compared against the magic.
            if (length < magic.Length)
            {
                return false;
            }
            for (int i = 0; i < magic.Length; i++)
            {
                if (head[i] != magic[i])
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region Export
        /// <summary>
        /// Writes the package: the measurements, instruments, groups and organisation objects,
        /// and the audio files of the audio records (whose WaveFileName is a file that exists).
        /// </summary>
        public void Export(Stream stream)
        {
            Progress = 0;
            Status = "Exporting";
            bool encrypt = EncryptionType == EncryptionType.AES256;
            // Checked before the zip is started, so nothing is written without a password.
            if (encrypt && string.IsNullOrEmpty(Password))
            {
                throw new InvalidOperationException("An encrypted package needs a password.");
            }
            // Cleared so that an unencrypted export keeps no salt from an earlier package.
            salt = null;
            JObject package = new JObject
            {
                ["Application"] = applicationName,
                ["Version"] = 1,
                ["Encryption"] = EncryptionType.ToString(),
            };
            if (encrypt)
            {
                // A new random salt for each package, so the same password gives a different key
                // in each one.
                salt = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(salt);
                }
                package["Salt"] = Convert.ToBase64String(salt);
                package["Check"] = Convert.ToBase64String(Encrypt(Encoding.UTF8.GetBytes(PASSWORD_CHECK)));
            }

            using (ZipArchive zip = zipFactory.Create(stream))
            {
                // Left unencrypted, because a reader needs Encryption, Salt and Check before it
                // can make a key.
                WriteEntry(zip, PACKAGE, Encoding.UTF8.GetBytes(package.ToString()), false);
                // A null list is written as [], which reads back as an empty list.
                WritePart(zip, INSTRUMENTS, JsonConvert.SerializeObject(Instruments ?? new List<MtpInfo.Instrument>()));
                WritePart(zip, GROUPS, JsonConvert.SerializeObject(Groups ?? new List<MtpInfo.Group>()));
                WritePart(zip, ORGANISATION, JsonConvert.SerializeObject(OrganisationObjects ?? new List<MtpInfo.OrganisationObject>()));
                // The small parts count as 10%. The measurements fill 10 to 90.
                Progress = 10;

                IList<Measurement> measurements = Measurements ?? new List<Measurement>();
                JArray records = new JArray();
                HashSet<string> audioNames = new HashSet<string>();
                for (int i = 0; i < measurements.Count; i++)
                {
                    JObject record = MeasurementToJson(measurements[i]);
                    AudioMeasurement audio = measurements[i] as AudioMeasurement;
                    if (audio != null && audio.WaveFileName != null && File.Exists(audio.WaveFileName))
                    {
                        // Stored by file name only. Two records whose files share a name share one
                        // entry, holding the first file's bytes.
                        string name = Path.GetFileName(audio.WaveFileName);
                        if (audioNames.Add(name))
                        {
                            WriteEntry(zip, AUDIO_FOLDER + name, File.ReadAllBytes(audio.WaveFileName), encrypt);
                        }
                        // The record names the entry, not the local path. A file that does not
                        // exist keeps its path as written.
                        record["WaveFileName"] = name;
                    }
                    records.Add(record);
                    // With 3 measurements: 10 + 80/3 = 36, then 63, then 90. With none, the loop
                    // never runs, so there is no division by zero.
                    Progress = 10 + 80 * (i + 1) / measurements.Count;
                }
                WritePart(zip, MEASUREMENTS, records.ToString(Formatting.None));
                WritePart(zip, PREVIEW, JsonConvert.SerializeObject(Preview(measurements)));
            }
            Progress = 100;
            Status = "Complete";
        }

        /// <summary>
        /// The preview of each measurement record (TypeName "Measurement"): its Name, StartTime,
        /// EndTime and Instrument values.
        /// </summary>
        private static List<MeasurementPreview> Preview(IList<Measurement> measurements)
        {
            List<MeasurementPreview> previews = new List<MeasurementPreview>();
            // Only basic records with TypeName "Measurement" get a preview, so there can be fewer
            // previews than records.
            foreach (BasicMeasurement m in measurements.OfType<BasicMeasurement>().Where(x => x.TypeName == "Measurement"))
            {
                MeasurementPreview preview = new MeasurementPreview();
                BasicValue v;
                // A value of the wrong type leaves the field null, or at DateTime's default for
                // Start and End.
                if ((v = m.Get<BasicValue>("Name")) != null) preview.Name = v.Value as string;
                if ((v = m.Get<BasicValue>("StartTime")) != null && v.Value is DateTime) preview.Start = (DateTime)v.Value;
                if ((v = m.Get<BasicValue>("EndTime")) != null && v.Value is DateTime) preview.End = (DateTime)v.Value;
                if ((v = m.Get<BasicValue>("Instrument")) != null) preview.Instrument = v.Value as string;
                previews.Add(preview);
            }
            return previews;
        }

        private void WritePart(ZipArchive zip, string name, string json)
        {
            WriteEntry(zip, name, Encoding.UTF8.GetBytes(json), EncryptionType == EncryptionType.AES256);
        }

        private void WriteEntry(ZipArchive zip, string name, byte[] data, bool encrypt)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name);
            using (Stream s = entry.Open())
            {
                // Each entry is encrypted on its own, with its own IV.
                byte[] bytes = encrypt ? Encrypt(data) : data;
                s.Write(bytes, 0, bytes.Length);
            }
        }
        #endregion

        #region Import
        /// <summary>
        /// The previews of the package's measurements.
        /// </summary>
        public IList<MeasurementPreview> ReadPreview(Stream stream)
        {
            using (ZipArchive zip = zipFactory.OpenRead(stream))
            {
                OpenPackage(zip);
                // A missing preview part, or a JSON null, gives an empty list.
                return JsonConvert.DeserializeObject<List<MeasurementPreview>>(ReadPart(zip, PREVIEW)) ?? new List<MeasurementPreview>();
            }
        }

        /// <summary>
        /// Reads the whole package.
        /// </summary>
        public void Import(Stream stream)
        {
            // Passes the mode explicitly. A call with only a stream resolves to this overload, not
            // to the default parameter.
            Import(stream, MtpInfo.ImportMode.Complete);
        }

        /// <summary>
        /// Reads the package: with Measurements its measurement records (audio files are
        /// unpacked to the temporary folder and the records point at them), with
        /// ModifyMeasurementManagement those and its instruments, groups and organisation objects.
        /// </summary>
        public void Import(Stream stream, MtpInfo.ImportMode mode = MtpInfo.ImportMode.Complete)
        {
            Progress = 0;
            Status = "Importing";
            using (ZipArchive zip = zipFactory.OpenRead(stream))
            {
                // Must come before any part is read: it sets salt and checks the password.
                OpenPackage(zip);
                // With Format alone, only the description is read.
                if (mode.HasFlag(MtpInfo.ImportMode.ModifyMeasurementManagement))
                {
                    // A missing part reads as [], and a JSON null gives an empty list, so these
                    // are never null.
                    Instruments = JsonConvert.DeserializeObject<List<MtpInfo.Instrument>>(ReadPart(zip, INSTRUMENTS)) ?? new List<MtpInfo.Instrument>();
                    Groups = JsonConvert.DeserializeObject<List<MtpInfo.Group>>(ReadPart(zip, GROUPS)) ?? new List<MtpInfo.Group>();
                    OrganisationObjects = JsonConvert.DeserializeObject<List<MtpInfo.OrganisationObject>>(ReadPart(zip, ORGANISATION)) ?? new List<MtpInfo.OrganisationObject>();
                }
                Progress = 10;
                if ((mode & (MtpInfo.ImportMode.Measurements | MtpInfo.ImportMode.ModifyMeasurementManagement)) != 0)
                {
                    // Dates stay text here: they are read back in their own round-trip form.
                    JArray records;
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(ReadPart(zip, MEASUREMENTS))) { DateParseHandling = DateParseHandling.None })
                    {
                        records = JArray.Load(reader);
                    }
                    List<Measurement> measurements = new List<Measurement>();
                    // One temporary folder per import, made only when the first audio entry is
                    // found, for example "mtpx-" plus 32 hex digits.
                    string audioFolder = null;
                    for (int i = 0; i < records.Count; i++)
                    {
                        Measurement m = MeasurementFromJson((JObject)records[i]);
                        AudioMeasurement audio = m as AudioMeasurement;
                        if (audio != null && audio.WaveFileName != null)
                        {
                            // When no entry has this name, WaveFileName stays as stored in the
                            // record.
                            ZipArchiveEntry entry = zip.GetEntry(AUDIO_FOLDER + audio.WaveFileName);
                            if (entry != null)
                            {
                                if (audioFolder == null)
                                {
                                    audioFolder = Path.Combine(Path.GetTempPath(), "mtpx-" + Guid.NewGuid().ToString("N"));
                                    Directory.CreateDirectory(audioFolder);
                                }
                                // Only the file-name part is used, so the file is written directly
                                // in audioFolder.
                                string path = Path.Combine(audioFolder, Path.GetFileName(audio.WaveFileName));
                                File.WriteAllBytes(path, ReadEntry(entry));
                                audio.WaveFileName = path;
                            }
                        }
                        measurements.Add(m);
                        // Runs 10 to 100. With 4 records: 32, 55, 77, 100.
                        Progress = 10 + 90 * (i + 1) / records.Count;
                    }
                    // Replaced only after every record is read. An exception leaves the earlier
                    // list in place.
                    Measurements = measurements;
                }
            }
            Progress = 100;
            Status = "Complete";
        }

        /// <summary>
        /// Reads the package description; for an encrypted package, gets the password (through
        /// RequestPassword if it is not set or wrong) and checks it.
        /// </summary>
        private void OpenPackage(ZipArchive zip)
        {
            ZipArchiveEntry entry = zip.GetEntry(PACKAGE);
            if (entry == null)
            {
                throw new InvalidDataException("Not a measurement package.");
            }
            JObject package = JObject.Parse(Encoding.UTF8.GetString(ReadEntry(entry)));
            EncryptionType encryption;
            // A missing Encryption value fails TryParse and is reported as unknown.
            if (!Enum.TryParse((string)package["Encryption"], out encryption))
            {
                throw new InvalidDataException("Unknown package encryption.");
            }
            EncryptionType = encryption;
            // Cleared so that an unencrypted package is not decrypted with an earlier package's
            // salt.
            salt = null;
            if (encryption == EncryptionType.None)
            {
                return;
            }
            // An encrypted description must carry Salt and Check, both in base64.
            salt = Convert.FromBase64String((string)package["Salt"]);
            byte[] check = Convert.FromBase64String((string)package["Check"]);
            if (!PasswordFits(check))
            {
                // The handler is raised once, on the calling thread, and is expected to set
                // Password. A second miss throws.
                RequestPassword?.Invoke(this, EventArgs.Empty);
                if (!PasswordFits(check))
                {
                    throw new UnauthorizedAccessException("The package's password is missing or wrong.");
                }
            }
        }

        private bool PasswordFits(byte[] check)
        {
            // An empty password counts as not set.
            if (string.IsNullOrEmpty(Password))
            {
                return false;
            }
            try
            {
                // A wrong key usually fails on the padding and throws. If the padding happens to
                // pass, the text comparison still rejects it.
                return Encoding.UTF8.GetString(Decrypt(check)) == PASSWORD_CHECK;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        private string ReadPart(ZipArchive zip, string name)
        {
            ZipArchiveEntry entry = zip.GetEntry(name);
            if (entry == null)
            {
                // A missing part reads as an empty JSON array.
                return "[]";
            }
            return Encoding.UTF8.GetString(ReadEntry(entry));
        }

        private byte[] ReadEntry(ZipArchiveEntry entry)
        {
            using (Stream s = entry.Open())
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                byte[] data = ms.ToArray();
                // salt must already be set by OpenPackage or Export. The description entry is
                // never decrypted.
                return salt != null && entry.Name != PACKAGE ? Decrypt(data) : data;
            }
        }
        #endregion

        #region Encryption
        private byte[] Key()
        {
            // PBKDF2 with 10000 iterations, giving 32 bytes for AES-256. It is derived anew for
            // every entry.
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Password, salt, KEY_ITERATIONS))
            {
                return kdf.GetBytes(32);
            }
        }

        /// <summary>
        /// AES-256-CBC: a random IV, then the ciphertext.
        /// </summary>
        private byte[] Encrypt(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = Key();
                // A fresh IV on every call, written as the first 16 bytes. With PKCS7 padding, 100
                // bytes of data become 16 + 112 = 128.
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    return aes.IV.Concat(cipher).ToArray();
                }
            }
        }

        private byte[] Decrypt(byte[] data)
        {
            // Too short to hold the IV. A CryptographicException here makes PasswordFits answer
            // false.
            if (data.Length < 16)
            {
                throw new CryptographicException("Too short.");
            }
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = Key();
                aes.IV = data.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }
        #endregion

        #region Records
        private static JObject MeasurementToJson(Measurement m)
        {
            JObject o = new JObject
            {
                ["TypeName"] = m.TypeName,
                ["MeasurementID"] = m.MeasurementID,
                ["InstrumentID"] = m.InstrumentID,
                ["ParameterData"] = m.ParameterData,
            };
            BasicMeasurement basic = m as BasicMeasurement;
            TimeHistoryMeasurement th = m as TimeHistoryMeasurement;
            AudioMeasurement audio = m as AudioMeasurement;
            // A measurement that is none of the three kinds is refused.
            if (basic != null)
            {
                o["Kind"] = "Basic";
                JArray values = new JArray();
                // Acoustic values are written first and marked Acoustic, with their extra fields,
                // and they come back in this order.
                foreach (AcousticValue av in basic.AcousticValues)
                {
                    JObject v = ValueToJson(av);
                    v["Units"] = av.Units;
                    v["ValueParameterData"] = av.ParameterData;
                    v["GroupId"] = av.GroupId;
                    v["Acoustic"] = true;
                    values.Add(v);
                }
                foreach (BasicValue bv in basic.BasicValues)
                {
                    values.Add(ValueToJson(bv));
                }
                o["Values"] = values;
            }
            else if (th != null)
            {
                o["Kind"] = "TimeHistory";
                o["Name"] = th.Name;
                o["Units"] = th.Units;
                o["Start"] = Tag(th.Start);
                o["End"] = Tag(th.End);
                o["Interval"] = th.Interval;
                o["Data"] = th.Data == null ? null : Convert.ToBase64String(th.Data);
            }
            else if (audio != null)
            {
                o["Kind"] = "Audio";
                o["Start"] = Tag(audio.Start);
                o["End"] = Tag(audio.End);
                o["WaveFileName"] = audio.WaveFileName;
            }
            else
            {
                throw new NotSupportedException("No package form for " + m.GetType().Name);
            }
            return o;
        }

        private static Measurement MeasurementFromJson(JObject o)
        {
            Measurement m;
            switch ((string)o["Kind"])
            {
                case "Basic":
                    BasicMeasurement basic = new BasicMeasurement();
                    foreach (JObject v in (JArray)o["Values"])
                    {
                        string name = (string)v["Name"];
                        object value = ValueFromJson(v);
                        // Read as bool?, so a value without Acoustic is a plain BasicValue.
                        if ((bool?)v["Acoustic"] == true)
                        {
                            // An acoustic value must carry GroupId. The int cast fails when it is
                            // missing.
                            basic.Add(new AcousticValue(name, value, (string)v["Units"], (string)v["ValueParameterData"], (int)v["GroupId"]));
                        }
                        else
                        {
                            basic.Add(new BasicValue(name, value));
                        }
                    }
                    m = basic;
                    break;
                case "TimeHistory":
                    TimeHistoryMeasurement th = new TimeHistoryMeasurement((string)o["Name"], (string)o["Units"],
                        Untag<DateTime>((string)o["Start"]), Untag<DateTime>((string)o["End"]), (double)o["Interval"]);
                    string data = (string)o["Data"];
                    th.SetData(data == null ? null : Convert.FromBase64String(data));
                    m = th;
                    break;
                case "Audio":
                    m = new AudioMeasurement(Untag<DateTime>((string)o["Start"]), Untag<DateTime>((string)o["End"]), (string)o["WaveFileName"]);
                    break;
                default:
                    throw new InvalidDataException("Unknown measurement record.");
            }
            m.TypeName = (string)o["TypeName"];
            // Every record must carry MeasurementID and InstrumentID.
            m.MeasurementID = (int)o["MeasurementID"];
            m.InstrumentID = (int)o["InstrumentID"];
            m.ParameterData = (string)o["ParameterData"];
            return m;
        }

        /// <summary>
        /// A value with its type, so that it comes back as the same type.
        /// </summary>
        private static JObject ValueToJson(BasicValue v)
        {
            JObject o = new JObject { ["Name"] = v.Name };
            object value = v.Value;
            // A null value is written without Type and reads back as null.
            if (value != null)
            {
                // The type's full name picks the parser. A type Parse does not list comes back as
                // its text.
                o["Type"] = value.GetType().FullName;
                o["Value"] = TagText(value);
            }
            return o;
        }

        private static object ValueFromJson(JObject o)
        {
            string type = (string)o["Type"];
            string text = (string)o["Value"];
            return type == null ? null : Parse(type, text);
        }

        private static string Tag(DateTime value)
        {
            // The round-trip form keeps the ticks and the Kind (Z, an offset, or none).
            return value.ToString("o", CultureInfo.InvariantCulture);
        }

        private static T Untag<T>(string text)
        {
            return (T)Parse(typeof(T).FullName, text);
        }

        private static string TagText(object value)
        {
            if (value is DateTime) return Tag((DateTime)value);
            // The constant form, for example 1.02:03:04.5000000.
            if (value is TimeSpan) return ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture);
            if (value is byte[]) return Convert.ToBase64String((byte[])value);
            // "R" writes enough digits for the value to parse back identical.
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            IFormattable f = value as IFormattable;
            // Invariant culture, so the number text is the same on every machine.
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private static object Parse(string type, string text)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "System.String": return text;
                case "System.Double": return double.Parse(text, c);
                case "System.Single": return float.Parse(text, c);
                case "System.Int32": return int.Parse(text, c);
                case "System.Int64": return long.Parse(text, c);
                case "System.Int16": return short.Parse(text, c);
                case "System.UInt16": return ushort.Parse(text, c);
                case "System.UInt32": return uint.Parse(text, c);
                case "System.Byte": return byte.Parse(text, c);
                case "System.Decimal": return decimal.Parse(text, c);
                // Reads the "True"/"False" that bool.ToString writes.
                case "System.Boolean": return bool.Parse(text);
                // RoundtripKind keeps the Kind that Tag wrote.
                case "System.DateTime": return DateTime.ParseExact(text, "o", c, DateTimeStyles.RoundtripKind);
                case "System.TimeSpan": return TimeSpan.ParseExact(text, "c", c);
                case "System.Byte[]": return Convert.FromBase64String(text);
                // An unknown type is returned as text, not as its first type.
                default: return text;
            }
        }
        #endregion
    }
}
