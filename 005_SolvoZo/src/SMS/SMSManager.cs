using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;

namespace SolvoZo.SMS
{
    /// <summary>
    /// Keeps the software registered for updates, the update server's address and each program's
    /// last update in one file (SMS.json) that the update service and the programs share. Every
    /// change reads the file again, changes it and writes it back, so registrations made by other
    /// processes are kept.
    /// </summary>
    public static class SMSManager
    {
        private class SMSInfo
        {
            /// <summary>
            /// Base address of the update server; empty until set, and then no update is found.
            /// </summary>
            public string UpdateServer { get; set; } = "";

            public List<SoftwareInfo> Software { get; set; } = new List<SoftwareInfo>();
        }

        private static readonly object sync = new object();
        private static SMSInfo info;

        /// <summary>
        /// The file the information is kept in.
        /// </summary>
        public static string InfoFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolvoZo", "SMS", "SMS.json");

        public static string UpdateServer
        {
            get
            {
                lock (sync)
                {
                    return Current.UpdateServer;
                }
            }
            set
            {
                Change(x => x.UpdateServer = value ?? "");
            }
        }

        /// <summary>
        /// Copies of every registered program.
        /// </summary>
        public static SoftwareInfo[] Software
        {
            get
            {
                lock (sync)
                {
                    return Current.Software.Select(Copy).ToArray();
                }
            }
        }

        /// <summary>
        /// Reads the file again.
        /// </summary>
        public static void LoadSMSInfo()
        {
            lock (sync)
            {
                info = Read();
            }
        }

        /// <summary>
        /// Registers a program, found again by its name: a new one gets an Id, a known one keeps
        /// its Id, channel and last update and takes the new paths and actions.
        /// </summary>
        public static void Register(SoftwareInfo software)
        {
            Change(x =>
            {
                SoftwareInfo known = Find(x, software);
                if (known == null)
                {
                    known = Copy(software);
                    if (known.Id == Guid.Empty)
                        known.Id = Guid.NewGuid();
                    x.Software.Add(known);
                }
                else
                {
                    known.Executable = software.Executable;
                    known.InstallPath = software.InstallPath;
                    known.HasExtraJobs = software.HasExtraJobs;
                    known.Actions = software.Actions;
                    if (software.ServiceName != null)
                        known.ServiceName = software.ServiceName;
                }
            });
        }

        public static void Unregister(SoftwareInfo software)
        {
            Change(x => x.Software.Remove(Find(x, software)));
        }

        /// <summary>
        /// The registered program of this Id, or null.
        /// </summary>
        public static SoftwareInfo GetSoftwareInfo(Guid id)
        {
            lock (sync)
            {
                SoftwareInfo known = Current.Software.FirstOrDefault(x => x.Id == id);
                return known == null ? null : Copy(known);
            }
        }

        /// <summary>
        /// The registered program of this one's Id, or of its name when it has no Id; null when it
        /// is not registered.
        /// </summary>
        public static SoftwareInfo GetSoftwareInfo(SoftwareInfo software)
        {
            lock (sync)
            {
                SoftwareInfo known = Find(Current, software);
                return known == null ? null : Copy(known);
            }
        }

        public static void SetLastUpdated(SoftwareInfo software, DateTime when)
        {
            Change(x =>
            {
                SoftwareInfo known = Find(x, software);
                if (known != null)
                    known.LastUpdated = when;
            });
        }

        /// <summary>
        /// Sets the path of a registered program's executable.
        /// </summary>
        public static void SetExecutable(SoftwareInfo software, string path)
        {
            Change(x =>
            {
                SoftwareInfo known = Find(x, software);
                if (known != null)
                {
                    known.InstallPath = Path.GetDirectoryName(path);
                    known.Executable = Path.GetFileName(path);
                }
            });
        }

        private static SMSInfo Current
        {
            get
            {
                if (info == null)
                    info = Read();
                return info;
            }
        }

        private static SoftwareInfo Find(SMSInfo from, SoftwareInfo software)
        {
            if (software.Id != Guid.Empty)
                return from.Software.FirstOrDefault(x => x.Id == software.Id);
            return from.Software.FirstOrDefault(x => string.Equals(x.Name, software.Name, StringComparison.OrdinalIgnoreCase));
        }

        private static SoftwareInfo Copy(SoftwareInfo software)
        {
            return JsonConvert.DeserializeObject<SoftwareInfo>(JsonConvert.SerializeObject(software));
        }

        private static void Change(Action<SMSInfo> change)
        {
            lock (sync)
            {
                info = Read();
                change(info);
                try
                {
                    string folder = Path.GetDirectoryName(InfoFile);
                    if (!Directory.Exists(folder))
                    {
                        // The programs write here as well as the service: every user may change it.
                        Directory.CreateDirectory(folder);
                        AdminHelper.GrantAccess(folder);
                    }
                    File.WriteAllText(InfoFile, JsonConvert.SerializeObject(info, Formatting.Indented));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Logger.Warning(ex, Const.LOGGER_CATEGORY, "Unable to save the update information", InfoFile);
                }
            }
        }

        private static SMSInfo Read()
        {
            try
            {
                if (File.Exists(InfoFile))
                    return JsonConvert.DeserializeObject<SMSInfo>(File.ReadAllText(InfoFile)) ?? new SMSInfo();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                Logger.Warning(ex, Const.LOGGER_CATEGORY, "Unable to read the update information", InfoFile);
            }
            return new SMSInfo();
        }
    }
}
