/*
 * Shows a window that unpacks each offered firmware archive next to itself, reads its update.xml
 * and lists only the packs that suit the connected instrument. The constructor checks each pack's
 * instrument type, board revision, approvals and version bounds, and binds the packs that pass to
 * the list. On load the window closes by itself when zero or one pack is left. Release notes are
 * opened from a pack's extraction folder or a web address, and closing the window deletes the
 * folders of the listed packs. A value converter turns a non-empty approval string into a visible
 * element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Telerik.Windows.Zip;
using SolvoZo.Betta.Data;
using System.Xml.Serialization;
using System.IO;
using SolvoZo.Goldfish.Languages;
using System.Text.RegularExpressions;
using SolvoZo.SMS.Error;
using SolvoZo.GUILibrary;

namespace SolvoZo.Goldfish.Client.Firmware
{
  /// <summary>
  /// Interaction logic for SelectFirmware.xaml
  /// </summary>
  public partial class SelectFirmware : Window
  {
    private const string LOGGER_CATEGORY_ERROR = "Error.SelectFirmware";
    private class UpdatePack
    {
      private string fileName;

      public string FileName
      {
        get { return fileName; }
        set { fileName = value; }
      }
      private updateInfo info;

      public updateInfo Info
      {
        get { return info; }
        set { info = value; }
      }
    }

    /// <summary>
    /// Packs that passed every check; bound as the list's items and read again on load, by the
    /// release-notes handler and on close.
    /// </summary>
    private List<UpdatePack> updatePackList;

    private string instrumentSubType;

    private bool autoMode;
    /// <param name="auto">If true, dialog will automatically close if there is only one item</param>
    public SelectFirmware(bool auto, String[] availablePacks, string instrumentSubType, String boardRev, Version appVersion, Version sharcVersion, Version backupVersion, IList<string> approvals, int previousUpdateCount)
    {
      this.InitializeComponent();
      updatePackList = new List<UpdatePack>();
      this.instrumentSubType = instrumentSubType;
      autoMode = auto;
      foreach (String fileName in availablePacks)
      {
        try
        {
          // Each archive gets a folder of the same name beside it, so "C:\fw\pack1.zip" unpacks
          // into "C:\fw\pack1\"; an old folder is removed first so no files are left from a
          // previous extraction.
          String dirPath = System.IO.Path.GetDirectoryName(fileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(fileName) + "\\";
          if (System.IO.Directory.Exists(dirPath))
          {
            System.IO.Directory.Delete(dirPath, true);
          }
          System.IO.Directory.CreateDirectory(dirPath);
          ZipArchive archive = new ZipArchive(System.IO.File.OpenRead(fileName));
          foreach (ZipArchiveEntry entry in archive.Entries)
          {
            string entryPath = GetEntryPath(dirPath, entry.FullName);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(entryPath)); // we need to create sub-folders
            // Folder entries end in a slash and have no data; the line before has already created
            // them.
            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) continue;
            using (System.IO.FileStream fs = System.IO.File.Create(entryPath))
            {
              using (System.IO.Stream s = entry.Open())
              {
                s.CopyTo(fs);
              }
            }
          }
          archive.Dispose();
          XmlSerializer deserializer = new XmlSerializer(typeof(update));
          update updateInfo;
          using (StreamReader reader = new StreamReader(dirPath + "update.xml"))
          {
            updateInfo = (update)deserializer.Deserialize(reader);
          }
          // A pack is kept only if the type, board revision, approvals and version checks all
          // pass, in that order.
          if (IsTypeUpgradable(instrumentSubType, updateInfo.info.InstrumentType))
          {
            bool boardRevOk = false;
            foreach (String br in updateInfo.info.BoardRevision)
            {
              if (boardRev == br)
              {
                boardRevOk = true;
                break;
              }
            }
            // With no required approvals every pack passes; otherwise the pack must list each
            // required approval.
            bool approvalsOk = true;
            if (approvals.Count > 0)
            {
              List<String> updateApprovals = new List<string>(updateInfo.info.Approval);
              foreach (string approval in approvals)
              {
                if (!updateApprovals.Contains(approval))
                {
                  approvalsOk = false;
                  break;
                }
              }
              if (approvals.Contains("Applus"))
              {
                // With the "Applus" approval, a pack is refused once 20 or more updates have been
                // done, so a count of 19 still passes.
                if (previousUpdateCount >= 20)
                {
                  approvalsOk = false;
                }
              }
            }
            if (boardRevOk && approvalsOk)
            {
              bool appVersionOk = true;
              // Each minimum version applies to one part: "A" to appVersion, "S" to sharcVersion,
              // "B" to backupVersion; other targets are not checked. A minimum "A" of "2.1" with
              // appVersion 2.0 refuses the pack.
              for (int i = 0; i < updateInfo.info.MinVersion.Length; i++)
              {
                if (updateInfo.info.MinVersion[i].target == "A" && (new Version(updateInfo.info.MinVersion[i].Value) > appVersion))
                {
                  appVersionOk = false;
                  break;
                }
                else if (updateInfo.info.MinVersion[i].target == "S" && (new Version(updateInfo.info.MinVersion[i].Value) > sharcVersion))
                {
                  appVersionOk = false;
                  break;
                }
                else if (updateInfo.info.MinVersion[i].target == "B" && (new Version(updateInfo.info.MinVersion[i].Value) > backupVersion))
                {
                  appVersionOk = false;
                  break;
                }
              }
              // The maximum version is optional and is compared with appVersion only.
              if (updateInfo.info.MaxVersion != null && appVersion > new Version(updateInfo.info.MaxVersion))
              {
                appVersionOk = false;
              }
              if (appVersionOk)
              {
                updatePackList.Add(new UpdatePack { FileName = fileName, Info = updateInfo.info });
              }
            }
          }
        }
        catch (InvalidOperationException ioe)
        {
          Logger.Exception(ioe, LOGGER_CATEGORY_ERROR);
        }
        catch (IOException ioe)
        {
          Logger.Exception(ioe, LOGGER_CATEGORY_ERROR);
        }
      }
      lstFirmware.ItemsSource = updatePackList;
      this.Title = SolvoZo.Goldfish.Languages.Language.SelectFirmware;
      btnSelect.Content = SolvoZo.Goldfish.Languages.Language.Select;
    }

    /// <summary>
    /// Resolves an entry name under the extraction folder and throws IOException if it resolves
    /// elsewhere; "..\x.dll" resolves above the folder and is refused. The base path keeps its
    /// trailing separator, so a sibling folder such as "pack10" does not count as inside "pack1".
    /// </summary>
    private static string GetEntryPath(string dirPath, string entryName)
    {
      string basePath = System.IO.Path.GetFullPath(dirPath);
      string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, entryName));
      if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
      {
        throw new IOException("Archive entry is outside the extraction folder: " + entryName);
      }
      return fullPath;
    }

    /// <summary>
    /// Tests the dialog's instrumentSubType field against each allowed type, where "X" stands for
    /// any text. "GF-X" becomes "GF-.*" and matches "GF-200"; the match is not anchored, so a
    /// pattern also matches inside a longer subtype.
    /// </summary>
    private bool IsTypeUpgradable(string instrType, string[] upgradeTypes)
    {
      bool result = false;
      foreach (string upgradeType in upgradeTypes)
      {
        string upgradeRegex = upgradeType.Replace("X", ".*");
        if (Regex.IsMatch(instrumentSubType, upgradeRegex, RegexOptions.IgnoreCase))
        {
          result = true;
          break;
        }
      }
      return result;
    }


    /// <summary>
    /// Read after a true DialogResult; by then an item is selected, either by the user or by
    /// Window_Loaded.
    /// </summary>
    public string SelectedPack
    {
      get { return ((UpdatePack)this.lstFirmware.SelectedItem).FileName; }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // With no pack the window closes with false, and the message is shown only outside auto
      // mode.
      if (updatePackList.Count == 0)
      {
        if (!autoMode)
        {
          System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.NoUpdatesForInstrument, SolvoZo.Goldfish.Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }
        this.DialogResult = false;
      }
      else if (updatePackList.Count == 1)
      {
        this.lstFirmware.SelectedItem = updatePackList[0];
        this.DialogResult = true;
      }
    }

    private void button1_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = true;
    }

    private void lblRelNotes_MouseUp(object sender, MouseButtonEventArgs e)
    {
      // The clicked element's DataContext is the list item it was created for.
      UpdatePack up = (UpdatePack)((FrameworkElement)sender).DataContext;
      string relNote = up.Info.ReleaseNotes;
      // A note that is not a web address is a path inside the pack's extraction folder, which
      // stays in place until the window closes.
      if (!relNote.StartsWith("http"))
      {
        relNote = System.IO.Path.GetDirectoryName(up.FileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(up.FileName) + "\\" + relNote;
      }
      // Colons are removed from the subtype before it is added as the fragment, so "A:B" becomes
      // "#AB".
      WebPopup.ShowDialog(SolvoZo.Goldfish.Languages.Language.ReleaseNotes, relNote + "#" + instrumentSubType.Replace(":", ""));
    }

    private void Window_Closed(object sender, EventArgs e)
    {
      // Only folders of listed packs are deleted; folders of refused packs stay until the next
      // extraction replaces them.
      foreach (UpdatePack ap in updatePackList)
      {
        String dirPath = System.IO.Path.GetDirectoryName(ap.FileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(ap.FileName) + "\\";
        try
        {
          System.IO.Directory.Delete(dirPath, true);
        }
        catch (Exception)
        {
          //Ignore, if we fail to delete the directory, it will be recreated with the next extraction
        }
      }
    }

    private void lstFirmware_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // The select button is enabled only while an item is selected.
      this.btnSelect.IsEnabled = this.lstFirmware.SelectedItem != null;
    }

  }

  /// <summary>
  /// One-way converter: a non-empty string makes the element visible, while null, an empty string
  /// or a value that is not a string hides it and keeps its space in the layout.
  /// </summary>
  public class ApprovalStringToVisibility : System.Windows.Data.IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      if (value is string)
      {
        string v = (string)value;
        if (v != null && v.Length > 0)
        {
          return System.Windows.Visibility.Visible;
        }
      }
      return System.Windows.Visibility.Hidden;
      
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }

}
