/*
 * Shows a window that unpacks each offered update pack archive into a folder next to it, reads the
 * update.xml inside, and lists only the packs that fit the instrument's subtype, board revision
 * and version limits. A pack that fails to unpack or parse is logged and left out, and the rest
 * are still checked. When loaded, the window closes on its own with false if no pack fits, showing
 * a message unless in auto mode, or with true and that pack selected if exactly one fits. Clicking
 * a release notes label opens the notes from the web or from the extracted folder. Closing the
 * window deletes the extracted folders of the listed packs.
 */
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary;
using SolvoZo.SMS;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using Telerik.Windows.Zip;

namespace SolvoZo.Goldfish.Client.Firmware
{
	/// <summary>
	/// Interaction logic for SelectFirmwareIbis.xaml
	/// </summary>
	public partial class SelectFirmwareIbis : Window
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.SelectFirmware";

        /// <summary>
        /// Pairs the archive path with its parsed info; the path is what SelectedPack returns and
        /// what the extraction folder is rebuilt from.
        /// </summary>
        private class UpdatePack
        {
            private string fileName;
            private updateInfo info;

            public string FileName
            {
                get { return fileName; }
                set { fileName = value; }
            }

            public updateInfo Info
            {
                get { return info; }
                set { info = value; }
            }
        }

        private List<UpdatePack> updatePackList;
        private String instrumentSubType;
        /// <summary>
        /// When true, an empty result closes the window without a message box.
        /// </summary>
        private bool autoMode;

        public SelectFirmwareIbis(bool auto, String[] availablePacks, String instrumentSubType, String boardRev, Version appVersion, Version bleVersion )
        {
            InitializeComponent();
            updatePackList = new List<UpdatePack>();
            this.instrumentSubType = instrumentSubType;
            autoMode = auto;

            foreach (String file in availablePacks)
            {
                try
                {
                    // The extraction folder is the archive name without extension, next to the
                    // archive, e.g. C:\p\pack1.zip gives C:\p\pack1\; any old copy is removed
                    // first so stale files are not read.
                    String foldername = Path.GetDirectoryName(file) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file) + Path.DirectorySeparatorChar;
                    if (System.IO.Directory.Exists(foldername)) System.IO.Directory.Delete(foldername, true);
                    System.IO.Directory.CreateDirectory(foldername);
                    ZipArchive tree = new ZipArchive(System.IO.File.OpenRead(file));
                    String fullFolderName = Path.GetFullPath(foldername);

                    foreach (var entry in tree.Entries)
                    {
                        // Each entry path is resolved to a full path, and an entry that lands
                        // outside the folder (for example through "..") aborts this pack with an
                        // IOException, which the catch below logs.
                        String entryPath = Path.GetFullPath(foldername + entry.FullName);
                        if (!entryPath.StartsWith(fullFolderName, StringComparison.OrdinalIgnoreCase))
                        {
                            tree.Dispose();
                            throw new IOException("Update pack entry '" + entry.FullName + "' lies outside the extraction folder.");
                        }

                        // Parent folders are created for every entry; entries ending in a slash
                        // are folders only, so nothing is written for them.
                        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;

                        using (FileStream fileStream = System.IO.File.Create(entryPath))
                        {
				            using (Stream stream = entry.Open())
				            {
					            stream.CopyTo(fileStream);
                            }
			            }
                    }

                    tree.Dispose();

                    // update.xml must sit at the archive root; a missing file raises an
                    // IOException and malformed XML an InvalidOperationException, and both are
                    // caught below.
                    XmlSerializer ser = new XmlSerializer(typeof(update));
				    StreamReader reader = new StreamReader(foldername + @"update.xml");
                    update p = (update)ser.Deserialize(reader);
                    reader.Close();
                    reader.Dispose();

                    if (IsTypeUpgradable(instrumentSubType, p.info.InstrumentType))
                    {
                        bool boardCompatible = false;

                        // Board revisions must match exactly, with case counting.
                        foreach (String rev in p.info.BoardRevision)
                        {
                            if (boardRev == rev)
                            {
                                boardCompatible = true;
                                break;
                            }
                        }

                        if (boardCompatible)
                        {
                            bool versionCompatible = true;

                            // Target "A" limits are checked against appVersion and target "B"
                            // against bleVersion, skipped when bleVersion is null; e.g. a minimum
                            // of 2.1 with appVersion 2.0 rejects the pack.
                            for (int i = 0; i < p.info.MinVersion.Length; i++)
                            {
                                if (p.info.MinVersion[i].target == "A"  && new Version(p.info.MinVersion[i].Value) > appVersion)
                                {
                                    versionCompatible = false;
                                    break;
                                }

                                if (p.info.MinVersion[i].target == "B"  && bleVersion != null && new Version(p.info.MinVersion[i].Value) > bleVersion )
                                {
                                    versionCompatible = false;
                                    break;
                                }
                            }

                            // The maximum applies only to appVersion and is inclusive: 2.9 against
                            // a maximum of 2.9 is kept, 3.0 is rejected.
                            if (p.info.MaxVersion != null && appVersion > new Version(p.info.MaxVersion)) versionCompatible = false;

                            if (versionCompatible) updatePackList.Add( new UpdatePack() { FileName = file, Info = p.info });
                        }
                    }
                }
                catch (InvalidOperationException exc)
                {
                    Logger.Exception(exc, LOGGER_CATEGORY_ERROR);
                }
                catch (IOException exc)
                {
                    Logger.Exception(exc, LOGGER_CATEGORY_ERROR);
                }
            }

            lstFirmware.ItemsSource = updatePackList;

            Title = Languages.Language.SelectFirmware;
			btnSelect.Content = Languages.Language.Select;
		}

        /// <summary>
        /// Each listed type becomes a case-insensitive regex with X replaced by ".*", and it is
        /// matched against the instrumentSubType field. The match is not anchored, so "X1" matches
        /// any subtype containing "1".
        /// </summary>
        private bool IsTypeUpgradable(String instrType, String[] upgradeTypes)
        {
            bool ret = false;

            foreach (String ut in upgradeTypes)
            {
                String regex = ut.Replace("X", ".*");
                if (Regex.IsMatch(instrumentSubType, regex, RegexOptions.IgnoreCase))
                {
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// File name of the selected update pack
        /// </summary>
        public String SelectedPack
        {
            // Throws if nothing is selected; the select button is enabled only while an item is
            // selected.
            get { return ((UpdatePack)lstFirmware.SelectedItem).FileName; }
        }

        /// <summary>
        /// Setting DialogResult closes a window opened with ShowDialog, so zero or one fitting pack
        /// never waits for the user.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (updatePackList.Count == 0)
            {
                if (autoMode == false)
                {
					System.Windows.Forms.MessageBox.Show(Languages.Language.NoUpdatesForInstrument, Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				}

                DialogResult = false;
            }
            else if (updatePackList.Count == 1)
            {
                lstFirmware.SelectedItem = updatePackList[0];
                DialogResult = true;
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void lblRelNotes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The clicked label's DataContext is the UpdatePack of its list row.
            UpdatePack pack = (UpdatePack)((System.Windows.FrameworkElement)sender).DataContext;

            String filename = pack.Info.ReleaseNotes;

            // A value not starting with "http" is taken as a path relative to the pack's
            // extraction folder, built the same way as in the constructor.
            if (filename.StartsWith("http") == false)
            {
                filename = Path.GetDirectoryName(pack.FileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(pack.FileName) + Path.DirectorySeparatorChar + filename;
            }

            // The subtype with colons removed is appended as a fragment, e.g. "AB:12" gives
            // "#AB12".
            SolvoZo.GUILibrary.WebPopup.ShowDialog(Languages.Language.ReleaseNotes, filename + "#" + this.instrumentSubType.Replace(":", "" ));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            foreach (UpdatePack pack in updatePackList)
            {
                // This rebuilds the constructor's extraction folder for each listed pack; delete
                // failures are ignored so closing always completes.
                String foldername = Path.GetDirectoryName(pack.FileName) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(pack.FileName) + Path.DirectorySeparatorChar;

                try
                {
                    System.IO.Directory.Delete(foldername, true);
                }
                catch (Exception)
                {

                }
            }
        }

        private void lstFirmware_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            btnSelect.IsEnabled = (lstFirmware.SelectedItem != null);
        }
    }
}
