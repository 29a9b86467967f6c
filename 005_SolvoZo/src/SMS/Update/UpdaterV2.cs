using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using AutoUpdateLanguage = SolvoZo.AutoUpdate.Languages.AutoUpdate;

namespace SolvoZo.SMS.Update
{
    /// <summary>
    /// Updates one program from the update server: the server keeps, under
    /// &lt;UpdateServer&gt;/&lt;Name&gt;/&lt;channel&gt;/, a version file installers.json (InstallerInfo) and
    /// the installers it names. The newest installer for this Windows version that is newer than
    /// the installed program is downloaded, checked against its SHA-256 hash and the maker's signature
    /// (CertificateChecker) and run quietly.
    /// </summary>
    public class UpdaterV2 : IDisposable
    {
        /// <summary>
        /// The installer's exit code when it needs Windows restarted to finish.
        /// </summary>
        private const int RESTART_REQUIRED_EXIT_CODE = 3010;

        public event EventHandler<SMSTaskClient.StatusChangedEventArgs> StatusChanged;

        private readonly SoftwareInfo software;
        private WebClient web = new WebClient();

        public UpdaterV2(SoftwareInfo software)
        {
            this.software = software;
        }

        /// <summary>
        /// Set by DoInstall when the installer asked for Windows to be restarted.
        /// </summary>
        public bool RestartRequired { get; private set; }

        /// <summary>
        /// The folder of the server's files for this program and channel, ending with '/'; null
        /// while no update server is set.
        /// </summary>
        private string ServerFolder
        {
            get
            {
                string server = SMSManager.UpdateServer;
                if (string.IsNullOrEmpty(server))
                    return null;
                string channel = string.IsNullOrEmpty(software.ChannelString) ? "release" : software.ChannelString;
                return server.TrimEnd('/') + "/" + Uri.EscapeDataString(software.Name) + "/" + Uri.EscapeDataString(channel) + "/";
            }
        }

        private string DownloadFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "QuanoVia", software.Id.ToString()); }
        }

        /// <summary>
        /// The version of the installed executable; 0.0 when it is not there, null when it is no
        /// .NET assembly.
        /// </summary>
        public Version InstalledVersion()
        {
            try
            {
                return AssemblyHelper.GetVersion(Path.Combine(software.InstallPath, software.Executable));
            }
            catch (FileNotFoundException)
            {
                return new Version(0, 0);
            }
            catch (ArgumentException ex)
            {
                Logger.Warning(ex, Const.LOGGER_CATEGORY, "Unable to read the installed version", software.Executable);
                return null;
            }
        }

        /// <summary>
        /// The server's newest installer for this Windows version when it is newer than current;
        /// else, or when the server cannot be read, null.
        /// </summary>
        public InstallerFile FindUpdate(Version current)
        {
            string folder = ServerFolder;
            if (folder == null || current == null)
                return null;
            try
            {
                InstallerInfo info = JsonConvert.DeserializeObject<InstallerInfo>(web.DownloadString(folder + "installers.json"));
                Version os = Environment.OSVersion.Version;
                InstallerFile newest = info?.Files?
                    .Where(x => x.Version != null && (x.MinOSVersion == null || os >= x.MinOSVersion) && (x.MaxOSVersion == null || os <= x.MaxOSVersion))
                    .OrderByDescending(x => x.Version)
                    .FirstOrDefault();
                return newest != null && newest.Version > current ? newest : null;
            }
            catch (Exception ex) when (ex is WebException || ex is JsonException)
            {
                Logger.Warning(ex, Const.LOGGER_CATEGORY, "Unable to read the update server's version file", folder);
                return null;
            }
        }

        /// <summary>
        /// Downloads the installer unless it is already there; true when the file's hash matches
        /// the version file's.
        /// </summary>
        public bool Download(InstallerFile file)
        {
            string path = InstallerPath(file);
            if (File.Exists(path) && HashMatches(path, file.Hash))
                return true;
            try
            {
                Directory.CreateDirectory(DownloadFolder);
                web.DownloadFile(ServerFolder + Uri.EscapeDataString(file.FileName), path);
            }
            catch (WebException ex)
            {
                Logger.Warning(ex, Const.LOGGER_CATEGORY, "Unable to download the installer", file.FileName);
                return false;
            }
            if (HashMatches(path, file.Hash))
                return true;
            Logger.Warning(Const.LOGGER_CATEGORY, "Downloaded installer does not match its hash", file.FileName);
            File.Delete(path);
            return false;
        }

        /// <summary>
        /// Finds, downloads and runs the update; true when the installer succeeded. An installer that
        /// CertificateChecker does not accept is not run (Failed). Reports each
        /// step through StatusChanged.
        /// </summary>
        public bool DoInstall()
        {
            RestartRequired = false;
            SetStatus(AutoUpdateLanguage.CheckingUpdatedFiles, 0);
            InstallerFile file = FindUpdate(InstalledVersion());
            if (file == null)
            {
                SetStatus(AutoUpdateLanguage.NoUpdatesFound, 100);
                return false;
            }

            SetStatus(AutoUpdateLanguage.DownloadingUpdatedFiles, 25);
            if (!Download(file))
            {
                SetStatus(AutoUpdateLanguage.ErrorDownloadingUpdates, 100);
                return false;
            }

            string path = InstallerPath(file);
            if (!CertificateChecker.CertificatesMatch(path))
            {
                Logger.Error(Const.LOGGER_CATEGORY, "Installer is not signed by the maker", file.FileName);
                SetStatus(AutoUpdateLanguage.Failed, 100);
                return false;
            }

            SetStatus(AutoUpdateLanguage.BeginUpdate, 60);
            ProcessStartInfo psi = Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("msiexec", "/i \"" + path + "\" /qn /norestart")
                : new ProcessStartInfo(path, "/quiet /norestart");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = DownloadFolder;
            int exitCode;
            try
            {
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                Logger.Error(ex, Const.LOGGER_CATEGORY, "Unable to start the installer", path);
                SetStatus(AutoUpdateLanguage.Failed, 100);
                return false;
            }

            RestartRequired = exitCode == RESTART_REQUIRED_EXIT_CODE;
            bool success = exitCode == 0 || RestartRequired;
            if (success)
            {
                Logger.Information(Const.LOGGER_CATEGORY, "Update installed", software.Name + " " + file.Version);
                try
                {
                    Directory.Delete(DownloadFolder, true);
                }
                catch (IOException)
                {
                }
            }
            else
            {
                Logger.Error(Const.LOGGER_CATEGORY, "Installer failed", software.Name + " " + file.Version + " exit code " + exitCode);
            }
            SetStatus(success ? AutoUpdateLanguage.Finished : AutoUpdateLanguage.Failed, 100);
            return success;
        }

        private string InstallerPath(InstallerFile file)
        {
            return Path.Combine(DownloadFolder, Path.GetFileName(file.FileName));
        }

        private static bool HashMatches(string path, string hash)
        {
            if (string.IsNullOrEmpty(hash))
                return true;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                return actual.Equals(hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void SetStatus(string status, int progress)
        {
            StatusChanged?.Invoke(this, new SMSTaskClient.StatusChangedEventArgs { Status = status, Progress = progress });
        }

        public void Dispose()
        {
            if (web != null)
            {
                web.Dispose();
                web = null;
            }
        }
    }
}
