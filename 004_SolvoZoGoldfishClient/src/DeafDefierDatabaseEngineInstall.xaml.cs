/*
 * Downloads an archive of installer files into the temp directory and extracts it. It then deletes
 * the archive and runs the extracted bdeinst.exe with elevation, waiting for it to exit. The work
 * runs synchronously in the click handler, so the window is unresponsive until the installer ends,
 * and it closes afterwards whatever the outcome. A failure in DownloadLibraries shows a download
 * error, while IO, access and argument errors during extraction pass silently.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Languages;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Diagnostics;
using System.IO;
using SolvoZo.AutoUpdate.Languages;
using System.Net;
using Telerik.Windows.Zip;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for DeafDefierDatabaseEngineInstall.xaml
    /// </summary>
    public partial class DeafDefierDatabaseEngineInstall : Window
    {
        private const string ZipFile = "https://update.solvozo.example/BDE.zip";

        public DeafDefierDatabaseEngineInstall()
        {
            InitializeComponent();
            lblText1.Text = Languages.Language.DdImport;
            btnInstall.Content = AutoUpdate.Languages.AutoUpdate.Install;
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            DownloadLibraries();
            this.Close();
        }

        private void DownloadLibraries()
        {
            try
            {
                // Appending ".zip" gives a download path distinct from the file GetTempFileName
                // creates.
                string tempLibsFile = System.IO.Path.GetTempFileName() + ".zip";
                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(new Uri(ZipFile), tempLibsFile);
                }

                InstallLibraries(tempLibsFile);

                // done
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Unable to download required files, please try later.", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void InstallLibraries(string tempLibsFile)
        {
            try
            {
                if (System.IO.File.Exists(tempLibsFile))
                {
                    // The trailing separator makes the prefix check below exact, so a sibling
                    // folder such as "Temp2" does not pass as inside "Temp".
                    string extractDir = Path.GetFullPath(Path.GetTempPath());
                    if (!extractDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        extractDir += Path.DirectorySeparatorChar;

                    ZipArchive archive = new ZipArchive(File.OpenRead(tempLibsFile));
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // An entry whose resolved path leaves the temp directory, e.g.
                        // "..\\x.dll", is skipped.
                        string targetPath = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
                        if (!targetPath.StartsWith(extractDir, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Creates any subfolders the entry path needs; File.Create then overwrites
                        // a file already there.
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        using (FileStream fs = File.Create(targetPath))
                        {
                            using (Stream es = entry.Open())
                                es.CopyTo(fs);
                        }
                    }
                    archive.Dispose();

                    // clean up download file as we have finished with it.
                    try
                    {
                        System.IO.File.Delete(tempLibsFile);
                    }
                    catch (Exception) { }

                    // The "runas" verb asks the shell to start the installer elevated. WaitForExit
                    // blocks until it finishes.
                    Process bdeinst = new Process() { StartInfo = { WorkingDirectory = Path.GetTempPath() } };
                    bdeinst.StartInfo.FileName = Path.GetTempPath() + Path.DirectorySeparatorChar + "bdeinst.exe";
                    bdeinst.StartInfo.Verb = "runas";
                    bdeinst.Start();
                    bdeinst.WaitForExit();
                }
            }
            catch (IOException)
            {
                // fail silently
            }
            catch (UnauthorizedAccessException)
            {
                // fail silently
            }
            catch (ArgumentException)
            {
                // fail silently
            }
        }
    }
}
