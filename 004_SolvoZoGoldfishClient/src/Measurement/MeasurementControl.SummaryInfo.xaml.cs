/*
 * Code-behind for the measurement view's summary and side panels. CheckAuditStore compares the
 * shown measurement, and its pre-measurement calibration read from the database, against the
 * record AuditStore returns. It marks each checked field with a green or red underline and sets
 * one overall tick or cross. Other handlers switch the place, person and project (stored in the
 * database through the shared main connection) and attach or open a file. They also finish partial
 * downloads, switch time history views, open help searches and the map. Time history and audio
 * snippet graphs are refreshed after downloads.
 */
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Client.Organisation;
using SolvoZo.Goldfish.Client.Trigger;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Instrument;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Canvas = System.Windows.Controls.Canvas;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.Forms.MessageBox;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace SolvoZo.Goldfish.Client.Measurement
{
  public partial class MeasurementControl : UserControl, IComponentConnector
  {

    #region " Audit "

    /// <summary>
    /// Needs measurement, core and connection already set. A field is red only if its display
    /// exists and its comparison fails. The overall badge is green only when every comparison made
    /// succeeds.
    /// </summary>
    private void CheckAuditStore()
    {
      // Both indicators are hidden first, so when no audit record comes back the early return
      // leaves no badge showing.
      this.imgAudit.Visibility = Visibility.Collapsed;
      this.lblAudit.Visibility = Visibility.Collapsed;
      AuditStore.ASMeasurement? data = AuditStore.CheckMeasurement(this.core, this.measurement.Instrument, ((MeasurementBase)this.measurement).StartTime, this.measurement.Duration);
      if (!data.HasValue)
        return;
      // Starts true; each failed comparison below clears it, and the last block turns the result
      // into a tick or a cross.
      bool verified = true;
      // Time and instrument are the lookup keys passed to CheckMeasurement, so once a record is
      // returned they are marked green without a separate comparison.
      this.txtTime.ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
      this.txtTime.TextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
      this.txtInstrument.ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
      this.txtInstrument.TextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
      // Both durations are cut to whole seconds, so fractions are ignored: 3600.7 s and 3600.2 s
      // both give 3600 and match, while 3600.9 s and 3601.0 s give 3600 and 3601 and fail.
      if ((int)this.measurement.Duration.TotalSeconds == (int)data.Value.Duration.TotalSeconds)
      {
        this.txtDuration.ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
        this.txtDuration.TextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
      }
      else
      {
        this.txtDuration.ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailedValue;
        this.txtDuration.TextDecorations = this.SetTextBoxUnderline((Brush)Brushes.Red);
        verified = false;
      }
      // A value whose display is not found is skipped entirely and cannot clear verified.
      ValueDisplay laeqDisplay = this.FindValueDisplay("LAeq");
      ValueDisplay peakDisplay = this.FindValueDisplay("LCPeak");
      ValueDisplay maxDisplay = this.FindValueDisplay("LAFMax");
      ValueDisplay l10Display = (ValueDisplay)null;
      ValueDisplay l90Display = (ValueDisplay)null;
      // Ln3 and Ln5 are looked up only when the measurement holds them, and their displays are
      // found by the value's Name rather than by the key. They are later compared with the
      // record's L10 and L90 fields.
      if ((AcousticValue)this.measurement.GetValue("Ln3") != (AcousticValue)null)
        l10Display = this.FindValueDisplay(this.measurement.GetValue("Ln3").Name);
      if ((AcousticValue)this.measurement.GetValue("Ln5") != (AcousticValue)null)
        l90Display = this.FindValueDisplay(this.measurement.GetValue("Ln5").Name);
      if (laeqDisplay != null)
      {
        // The measured value is turned into a float and checked against the stored one with
        // AuditStore.AlmostEqual; the same pattern repeats for each value below.
        if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("LAeq")), data.Value.LAeq))
        {
          laeqDisplay.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
          ((FrameworkElement)laeqDisplay).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
        }
        else
        {
          laeqDisplay.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.Red);
          ((FrameworkElement)laeqDisplay).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailedValue;
          verified = false;
        }
      }
      if (peakDisplay != null)
      {
        if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("LCPeak")), data.Value.LCPeak))
        {
          peakDisplay.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
          ((FrameworkElement)peakDisplay).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
        }
        else
        {
          peakDisplay.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.Red);
          ((FrameworkElement)peakDisplay).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailedValue;
          verified = false;
        }
      }
      if (maxDisplay != null)
      {
        if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("LAFMax")), data.Value.LAFMax))
        {
          maxDisplay.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
          ((FrameworkElement)maxDisplay).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
        }
        else
        {
          maxDisplay.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.Red);
          ((FrameworkElement)maxDisplay).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailedValue;
          verified = false;
        }
      }
      if (l10Display != null)
      {
        if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("Ln3")), data.Value.L10))
        {
          l10Display.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
          ((FrameworkElement)l10Display).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
        }
        else
        {
          l10Display.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.Red);
          ((FrameworkElement)l10Display).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailedValue;
          verified = false;
        }
      }
      if (l90Display != null)
      {
        if (AuditStore.AlmostEqual(ValueHelper.ToSingle(this.measurement.GetValue("Ln5")), data.Value.L90))
        {
          l90Display.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
          ((FrameworkElement)l90Display).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifiedValue;
        }
        else
        {
          l90Display.ValueTextDecorations = this.SetTextBoxUnderline((Brush)Brushes.Red);
          ((FrameworkElement)l90Display).ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailedValue;
          verified = false;
        }
      }
      // The calibration check runs only when the measurement refers to a positive calibration ID;
      // otherwise it cannot affect the overall result.
      if (this.measurement.CalibrationBefore > 0)
      {
        // These defaults stay in place when the query returns no rows or fails, so the audit
        // lookup then uses the default DateTime and the levels compare as 0.
        DateTime time = new DateTime();
        float level = 0.0f;
        float offset = 0.0f;
        try
        {
          // The connection is opened here and closed in the finally block, so it is released even
          // when the query throws.
          this.connection.Open();
          DBCommand dbCommand = new DBCommand();
          // The left join returns one row per calibration value, each carrying the calibration
          // time. Only the rows named Level and Offset are used.
          dbCommand.CommandText = "SELECT [Time], Name, Value FROM Calibration LEFT JOIN CalibrationValue ON Calibration.ID = CalibrationValue.Measurement WHERE Calibration.ID = @ID";
          dbCommand.AddParameter("@ID", (object)this.measurement.CalibrationBefore);
          DBReader dbReader = this.connection.ExecuteReader(dbCommand);
          while (dbReader.Read())
          {
            DateTime dateTime = dbReader.GetDateTime(0);
            string name = dbReader.GetString(1);
            string value = dbReader.GetString(2);
            // Every row overwrites time, so the time from the last row read is the one passed to
            // CheckCalibration.
            time = dateTime;
            if (name == "Level")
            {
              try
              {
                // Level is rounded to two decimals before comparison, for example a stored 94.004
                // becomes 94.0. A value that cannot be converted leaves the previous level in
                // place.
                level = (float)System.Math.Round((double)Converter.StringToFloat(value), 2);
                continue;
              }
              catch (ConversionException ex)
              {
                continue;
              }
            }
            else if (name == "Offset")
            {
              try
              {
                // Offset is rounded to three decimals, for example 0.1234 becomes 0.123.
                // Conversion failures are ignored the same way.
                offset = (float)System.Math.Round((double)Converter.StringToFloat(value), 3);
              }
              catch (ConversionException ex)
              {
              }
            }
          }
          dbReader.Close();
          dbReader.Dispose();
        }
        catch (DBException ex)
        {
        }
        finally
        {
          this.connection.Close();
        }
        // The calibration record is looked up by instrument and calibration time, separately from
        // the measurement record.
        AuditStore.ASCalibration? asCalibration = AuditStore.CheckCalibration(this.core, this.measurement.Instrument, time);
        // Fails when no calibration record is returned or when either level or offset differs.
        if (asCalibration.HasValue && AuditStore.AlmostEqual(level, asCalibration.Value.Level) && AuditStore.AlmostEqual(offset, asCalibration.Value.Offset))
        {
          this.lblCalibration1.ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerified;
          this.lblCalibration1.TextDecorations = this.SetTextBoxUnderline((Brush)Brushes.LimeGreen);
        }
        else
        {
          this.lblCalibration1.ToolTip = (object)global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailed;
          this.lblCalibration1.TextDecorations = this.SetTextBoxUnderline((Brush)Brushes.Red);
          verified = false;
        }
      }
      // Both branches make the image and label visible; they differ only in icon and text.
      if (verified)
      {
        this.imgAudit.Source = (ImageSource)new BitmapImage(new Uri(ImageManager.GetPath("greentick_big")));
        this.lblAudit.Text = global::SolvoZo.Goldfish.Languages.Language.AuditVerified;
        this.imgAudit.Visibility = Visibility.Visible;
        this.lblAudit.Visibility = Visibility.Visible;
      }
      else
      {
        this.imgAudit.Source = (ImageSource)new BitmapImage(new Uri(ImageManager.GetPath("redcross_big")));
        this.lblAudit.Text = global::SolvoZo.Goldfish.Languages.Language.AuditVerifyFailed;
        this.imgAudit.Visibility = Visibility.Visible;
        this.lblAudit.Visibility = Visibility.Visible;
      }
    }

    /// <summary>
    /// Builds a new collection with one underline on each call, so no decoration object is shared
    /// between controls.
    /// </summary>
    private TextDecorationCollection SetTextBoxUnderline(Brush brush)
    {
      TextDecoration textDecoration = new TextDecoration();
      textDecoration.Location = TextDecorationLocation.Underline;
      textDecoration.Pen = new Pen(brush, 2.0);
      // With FontRecommended units, the 2.0 thickness and 2.0 offset are scaled to the font's
      // recommended underline metrics rather than read as device-independent pixels.
      textDecoration.PenThicknessUnit = TextDecorationUnit.FontRecommended;
      textDecoration.PenOffset = 2.0;
      TextDecorationCollection decorationCollection = new TextDecorationCollection();
      decorationCollection.Add(textDecoration);
      return decorationCollection;
    }

    /// <summary>
    /// Searches the six summary panels in order, pnlSummary1 to pnlSummary6, and returns the first
    /// child whose Tag string equals name. If tags repeat, the earliest panel wins. Returns null
    /// when nothing matches.
    /// </summary>
    private ValueDisplay FindValueDisplay(string name)
    {
      foreach (FrameworkElement child in ((Panel)this.pnlSummary1).Children)
      {
        if ((string)child.Tag == name)
          return (ValueDisplay)child;
      }
      foreach (FrameworkElement child in ((Panel)this.pnlSummary2).Children)
      {
        if ((string)child.Tag == name)
          return (ValueDisplay)child;
      }
      foreach (FrameworkElement child in ((Panel)this.pnlSummary3).Children)
      {
        if ((string)child.Tag == name)
          return (ValueDisplay)child;
      }
      foreach (FrameworkElement child in ((Panel)this.pnlSummary4).Children)
      {
        if ((string)child.Tag == name)
          return (ValueDisplay)child;
      }
      foreach (FrameworkElement child in ((Panel)this.pnlSummary5).Children)
      {
        if ((string)child.Tag == name)
          return (ValueDisplay)child;
      }
      foreach (FrameworkElement child in ((Panel)this.pnlSummary6).Children)
      {
        if ((string)child.Tag == name)
          return (ValueDisplay)child;
      }
      return (ValueDisplay)null;
    }

    #endregion

    #region " Help "

    /// <summary>
    /// Builds a help query from the word for measurement plus the current tab's name.
    /// </summary>
    private void mnuHelp_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // The summary tab uses its fixed language string. Other tabs use the ToolTip of their
        // header element, which may give a query ending in a trailing space.
        if (this.tabMain.SelectedItem == this.tabSummary)
          this.SearchHelp(global::SolvoZo.Squid.Languages.Language.Measurement + " " + global::SolvoZo.Goldfish.Languages.Language.SummaryTab);
        else
          this.SearchHelp(global::SolvoZo.Squid.Languages.Language.Measurement + " " + ((FrameworkElement)((TabItem)this.tabMain.SelectedItem).Header).ToolTip?.ToString());
      }
      catch (NullReferenceException ex)
      {
      }
    }

    /// <summary>
    /// Starts the default handler for a fixed search address with query appended. Any exception is
    /// swallowed, so a failed launch does nothing.
    /// </summary>
    private void SearchHelp(string query)
    {
      try
      {
        Process.Start("https://support.example/support/knowledge-base/knowledge-centre/search/" + query);
      }
      catch (System.Exception ex)
      {
      }
    }

    #endregion

    #region " Partial Download "

    /// <summary>
    /// Opens the partial download window for third-octave time history, with
    /// DownloadTimeHistFinished as the completion callback.
    /// </summary>
    private void btnDownloadTimeHist_Click(object sender, RoutedEventArgs e)
    {
      PartialDownload.ShowWindow(this.core, this.measurement, "TimeHistoryThirdOctave", new PartialDownload.DownloadFinishedDelegate(this.DownloadTimeHistFinished));
    }

    private void DownloadTimeHistFinished(bool successful)
    {
      // The work runs through the control's Dispatcher, so the UI elements are touched on their
      // own thread whichever thread raised the callback.
      this.Dispatcher.Invoke((System.Action) (() =>
      {
        // The main graph shows only when at least one third-octave entry is checked.
        this.graphMainTimeHistory.Visibility = this.thThirdOctavesList.Count(s => (bool)s.IsChecked) > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The view list goes back to its first entry even after a failed download; only a
        // successful one redraws the time history.
        this.lstTimeHistoryView.SelectedIndex = 0;
        if (!successful)
          return;
        this.ShowTimeHistory(true);
      }));
    }

    /// <summary>
    /// Starts a partial download of one audio snippet; DownloadAudioFinished runs when it ends.
    /// </summary>
    private void graphAudioSnippets_DownloadClicked(AudioSnippet snippet)
    {
      PartialDownload.ShowWindow(this.core, this.measurement, snippet, new PartialDownload.DownloadFinishedDelegate(this.DownloadAudioFinished));
    }

    private void DownloadAudioFinished(bool successful)
    {
      if (successful)
      {
        // On success the snippet list is reloaded from core and the markers are checked before the
        // three graphs get the new list.
        this.snippets = this.core.GetAudioSnippets(this.measurement);
        this.CheckMarkers();
        // Each graph first gets null snippets and manager, then the reloaded list with the shared
        // audioManager.
        this.graphAudioSnippets.SetSnippets((IList<AudioSnippet>)null, (AudioManager)null);
        this.graphAudioSnippets2.SetSnippets((IList<AudioSnippet>)null, (AudioManager)null);
        this.graphAudioSnippets3.SetSnippets((IList<AudioSnippet>)null, (AudioManager)null);
        // Only the first graph's return value is kept and passed to StoreThumbnails.
        bool snippetsSet = this.graphAudioSnippets.SetSnippets((IList<AudioSnippet>)this.snippets, this.audioManager);
        this.graphAudioSnippets2.SetSnippets((IList<AudioSnippet>)this.snippets, this.audioManager);
        this.graphAudioSnippets3.SetSnippets((IList<AudioSnippet>)this.snippets, this.audioManager);
        this.graphAudioSnippets.ShowIfAudioDownloaded();
        this.graphAudioSnippets2.ShowIfAudioDownloaded();
        this.graphAudioSnippets3.ShowIfAudioDownloaded();
        this.StoreThumbnails(snippetsSet);
      }
      // Drawing is sent through the Dispatcher and runs only after success.
      this.Dispatcher.Invoke((System.Action) (() =>
      {
        if (!successful)
          return;
        this.graphAudioSnippets.Draw();
        this.graphAudioSnippets2.Draw();
        this.graphAudioSnippets3.Draw();
      }));
    }

    #endregion

    #region " Right Side Info "

    /// <summary>
    /// Clicking the additional info border switches to the detail tab.
    /// </summary>
    private void bdrAdditionalInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      this.tabMain.SelectedItem = (object)this.tabDetail;
    }

    #endregion

    #region " Triggers "

    /// <summary>
    /// Opens the trigger test dialog modally for the current measurement.
    /// </summary>
    private void mnuTriggers_Click(object sender, RoutedEventArgs e)
    {
      new TriggerTest(this.core, this.measurement).ShowDialog();
    }

    #endregion

    #region " Place, Person, Project "

    /// <summary>
    /// Each org border opens its own context menu on mouse up. From the edit handlers below,
    /// bdrOrg1 is the person, bdrOrg2 the place and bdrOrg3 the project.
    /// </summary>
    private void bdrOrg2_MouseUp(object sender, MouseButtonEventArgs e) => this.bdrOrg2.ContextMenu.IsOpen = true;

    private void bdrOrg1_MouseUp(object sender, MouseButtonEventArgs e) => this.bdrOrg1.ContextMenu.IsOpen = true;

    private void bdrOrg3_MouseUp(object sender, MouseButtonEventArgs e) => this.bdrOrg3.ContextMenu.IsOpen = true;

    /// <summary>
    /// Fills and preselects all three selectors, then shows only the place editor.
    /// </summary>
    private void mnuChangePlace_Click(object sender, RoutedEventArgs e)
    {
      this.StartEditPPP();
      ((UIElement)this.bdrOrg2Edit).Visibility = Visibility.Visible;
    }

    private void mnuChangePerson_Click(object sender, RoutedEventArgs e)
    {
      this.StartEditPPP();
      ((UIElement)this.bdrOrg1Edit).Visibility = Visibility.Visible;
    }

    private void mnuChangeProject_Click(object sender, RoutedEventArgs e)
    {
      this.StartEditPPP();
      ((UIElement)this.bdrOrg3Edit).Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The edit dialog result is nullable. Only an explicit true refreshes the panel and the
    /// organisation trees; false or null leaves them as they are.
    /// </summary>
    private void mnuEditPlace_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Place == null)
        return;
      bool? nullable = new EditPlace(this.core, this.measurement.Place).ShowDialog();
      if (!(nullable.GetValueOrDefault() & nullable.HasValue))
        return;
      this.ShowPPP();
      this.mainWindow.RefreshOrganisationTrees();
    }

    private void mnuEditPerson_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Person == null)
        return;
      bool? nullable = new EditPerson(this.core, this.measurement.Person).ShowDialog();
      if (!(nullable.GetValueOrDefault() & nullable.HasValue))
        return;
      this.ShowPPP();
      this.mainWindow.RefreshOrganisationTrees();
    }

    private void mnuEditProject_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Project == null)
        return;
      bool? nullable = new EditProject(this.core, this.measurement.Project).ShowDialog();
      if (!(nullable.GetValueOrDefault() & nullable.HasValue))
        return;
      this.ShowPPP();
      this.mainWindow.RefreshOrganisationTrees();
    }

    /// <summary>
    /// Shows all measurements for the same place; does nothing when no place is set.
    /// </summary>
    private void mnuViewMorePlace_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Place == null)
        return;
      this.mainWindow.ShowPlaceMeasurements(this.measurement.Place);
    }

    private void mnuViewMorePerson_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Person == null)
        return;
      this.mainWindow.ShowPersonMeasurements(this.measurement.Person);
    }

    private void mnuViewMoreProject_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Project == null)
        return;
      this.mainWindow.ShowProjectMeasurements(this.measurement.Project);
    }

    /// <summary>
    /// Needs a recorded position. The place found from it is stored on the measurement, and only
    /// the Place column of the row is updated.
    /// </summary>
    private void mnuFindPlace_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Position == null)
        return;
      Place place = this.core.FindPlaceByLocation(this.measurement.Position);
      if (place != null)
      {
        this.measurement.Place = place;
        // The using block disposes the connection. A DBException is swallowed, but the panel and
        // trees still refresh from the in-memory Place.
        using (DBConnection mainDatabase = ((SolvoZo.Betta.Core) this.core).MainDatabase)
        {
          DBCommand cmd = new DBCommand("UPDATE Measurement SET Place = @Place WHERE ID = @ID");
          cmd.AddParameter("@ID", (object) this.measurement.Id);
          cmd.AddParameter("@Place", (object) this.measurement.Place.Id);
          try
          {
            mainDatabase.Open();
            mainDatabase.Execute(cmd);
            mainDatabase.Close();
          }
          catch (DBException ex)
          {
          }
        }
        this.ShowPPP();
        this.mainWindow.RefreshOrganisationTrees();
      }
      else
        MessageBox.Show(global::SolvoZo.Goldfish.Languages.Language.CannotFindPlaceFromLocation, global::SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// The add borders behave like the matching change menu items.
    /// </summary>
    private void bdrOrg2Add_MouseUp(object sender, MouseButtonEventArgs e)
    {
      this.StartEditPPP();
      ((UIElement)this.bdrOrg2Edit).Visibility = Visibility.Visible;
    }

    private void bdrOrg1Add_MouseUp(object sender, MouseButtonEventArgs e)
    {
      this.StartEditPPP();
      ((UIElement)this.bdrOrg1Edit).Visibility = Visibility.Visible;
    }

    private void bdrOrg3Add_MouseUp(object sender, MouseButtonEventArgs e)
    {
      this.StartEditPPP();
      ((UIElement)this.bdrOrg3Edit).Visibility = Visibility.Visible;
    }

    /// <summary>
    /// All three selectors go through ChangePPP, which writes all three fields at once.
    /// </summary>
    private void cmbPlaces_SelectionChanged(object sender, SelectionChangedEventArgs e) => this.ChangePPP();

    private void cmbPeople_SelectionChanged(object sender, SelectionChangedEventArgs e) => this.ChangePPP();

    private void cmbProjects_SelectionChanged(object sender, SelectionChangedEventArgs e) => this.ChangePPP();

    /// <summary>
    /// Each selector's list has a BLANK entry first. The current values are then preselected with
    /// noPppChangeEvent set, so the SelectionChanged handlers return early and nothing is written
    /// back. Clearing the flag afterwards lets later user choices through.
    /// </summary>
    private void StartEditPPP()
    {
      this.cmbPlaces.ItemsSource = (IEnumerable)this.GetList(this.core.Places, (object)Place.BLANK);
      this.cmbPeople.ItemsSource = (IEnumerable)this.GetList(this.core.People, (object)Person.BLANK);
      ((ItemsControl)this.cmbProjects).ItemsSource = (IEnumerable)this.GetList(this.core.Projects, (object)Project.BLANK);
      this.noPppChangeEvent = true;
      this.cmbPlaces.SelectedItem = (object)this.measurement.Place;
      this.cmbPeople.SelectedItem = (object)this.measurement.Person;
      this.cmbProjects.SelectedItem = (object)this.measurement.Project;
      this.noPppChangeEvent = false;
    }

    /// <summary>
    /// Returns a new list with toAdd first, followed by the items of list in their order. For
    /// example BLANK with [A, B] gives [BLANK, A, B]; the source list is not changed.
    /// </summary>
    private List<object> GetList(IList<object> list, object toAdd)
    {
      List<object> objectList = new List<object>() { toAdd };
      objectList.AddRange((IEnumerable<object>)list);
      return objectList;
    }

    /// <summary>
    /// Does nothing while StartEditPPP is preselecting. It takes the current item of each selector
    /// and updates the row's Place, Person, Project and LastModified.
    /// </summary>
    private void ChangePPP()
    {
      if (this.noPppChangeEvent)
        return;
      this.measurement.Place = (Place)this.cmbPlaces.SelectedItem;
      this.measurement.Person = (Person)this.cmbPeople.SelectedItem;
      this.measurement.Project = (Project) this.cmbProjects.SelectedItem;
      // LastModified is set in UTC at the moment of the change, before the BLANK checks.
      this.measurement.LastModified = new DateTime?(DateTime.UtcNow);
      // BLANK stands for 'none' and is stored as null, so a null parameter is written for it.
      if (this.measurement.Place == Place.BLANK)
        this.measurement.Place = (Place)null;
      if (this.measurement.Person == Person.BLANK)
        this.measurement.Person = (Person)null;
      if (this.measurement.Project == Project.BLANK)
        this.measurement.Project = (Project)null;
      // Opened in the try block; the finally block closes and disposes this connection whether or
      // not the update succeeds.
      DBConnection mainDatabase = ((SolvoZo.Betta.Core) this.core).MainDatabase;
      try
      {
        DBCommand cmd = new DBCommand();
        cmd.CommandText = "UPDATE Measurement SET Place = @Place, Person = @Person, Project = @Project, LastModified = @Modified WHERE ID = @ID";
        cmd.AddParameter("@ID", (object)this.measurement.Id);
        if (this.measurement.Place != null)
          cmd.AddParameter("@Place", (object)this.measurement.Place.Id);
        else
          cmd.AddParameter("@Place", (object)null);
        if (this.measurement.Person != null)
          cmd.AddParameter("@Person", (object)this.measurement.Person.Id);
        else
          cmd.AddParameter("@Person", (object)null);
        if (this.measurement.Project != null)
          cmd.AddParameter("@Project", (object)this.measurement.Project.Id);
        else
          cmd.AddParameter("@Project", (object)null);
        cmd.AddParameter("@Modified", (object)this.measurement.LastModified);
        mainDatabase.Open();
        mainDatabase.Execute(cmd);
      }
      catch (DBException ex)
      {
      }
      finally
      {
        mainDatabase.Close();
        mainDatabase.Dispose();
      }
      // Runs even after a swallowed DBException, so the display reflects the in-memory values.
      this.ShowPPP();
      this.mainWindow.RefreshOrganisationTrees();
    }

    #endregion

    #region " Time History Views "

    /// <summary>
    /// Ignored while the main tab control has no selection.
    /// </summary>
    private void lstTimeHistoryView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (this.tabMain.SelectedIndex == -1)
        return;
      // The second view cannot be chosen until the time history has loaded; the selection is
      // pushed back to the first entry.
      if (!this.timeHistoryLoaded && this.lstTimeHistoryView.SelectedIndex == 1)
      {
        this.lstTimeHistoryView.SelectedIndex = 0;
      }
      else
      {
        // The edit border is hidden for the second view and shown for the others.
        this.bdrTHEdit.Visibility = ((ListBox)sender).SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
        // Every entry in this list is a TextBox; its text becomes the label of the view button.
        this.lblTimeHistoryView.Text = ((TextBox)this.lstTimeHistoryView.SelectedItem).Text;
        this.popTimeHistoryView.IsOpen = false;
        // Selecting -1 and then 1 forces a real selection change, so the time history tab reloads
        // even when it was already selected.
        this.tabMain.SelectedIndex = -1;
        this.tabMain.SelectedIndex = 1;
      }
    }

    #endregion

    #region " Map "

    /// <summary>
    /// Shows a popup map anchored to the button; does nothing without a position.
    /// </summary>
    private void btnMap_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.Position == null)
        return;
      Main.ShowPopupMap(this.measurement.ToString(), this.measurement.Position, (FrameworkElement) this.btnMap);
    }

    #endregion

    #region " Calibration "

    /// <summary>
    /// Appends three rows, calibration time, level and offset, under category for the given
    /// calibration ID. Nothing is added when calId is zero or negative. It neither opens nor closes
    /// connection, so the caller passes it ready to run the reader.
    /// </summary>
    private void DisplayCalibration(
      string instrument,
      int calId,
      DBConnection connection,
      GoldfishCore core,
      List<MeasurementControl.SimpleListItem> list,
      string category)
    {
      if (calId <= 0)
        return;
      // On a failed or empty query these defaults are shown: the default DateTime, 0.0 dB and 0.00
      // dB.
      DateTime time = new DateTime();
      float level = 0.0f;
      float offset = 0.0f;
      try
      {
        DBCommand dbCommand = new DBCommand();
        dbCommand.CommandText = "SELECT [Time], Name, Value FROM Calibration LEFT JOIN CalibrationValue ON Calibration.ID = CalibrationValue.Measurement WHERE Calibration.ID = @ID";
        dbCommand.AddParameter("@ID", (object)calId);
        DBReader dbReader = connection.ExecuteReader(dbCommand);
        while (dbReader.Read())
        {
          DateTime dateTime = dbReader.GetDateTime(0);
          string name = dbReader.GetString(1);
          string value = dbReader.GetString(2);
          // As in CheckAuditStore, the last row's time wins.
          time = dateTime;
          if (name == "Level")
          {
            try
            {
              // Stored rounded to two decimals, then formatted with one: 93.996 becomes 94.0 and
              // is shown as 94.0 dB.
              level = (float) System.Math.Round((double) Converter.StringToFloat(value), 2);
              continue;
            }
            catch (ConversionException ex)
            {
              continue;
            }
          }
          else if (name == "Offset")
          {
            try
            {
              // Stored rounded to three decimals, then formatted with two: 1.234 is shown as 1.23
              // dB.
              offset = (float) System.Math.Round((double) Converter.StringToFloat(value), 3);
            }
            catch (ConversionException ex)
            {
            }
          }
        }
        dbReader.Close();
        dbReader.Dispose();
      }
      catch (DBException ex)
      {
      }
      list.Add(this.AcousticValueToSimpleListItem(new AcousticValue(global::SolvoZo.Squid.Languages.Language.Time, (object)time.ToString(), ""), category));
      list.Add(this.AcousticValueToSimpleListItem(new AcousticValue(global::SolvoZo.Squid.Languages.Language.Level, (object)(level.ToString("0.0") + " dB"), ""), category));
      list.Add(this.AcousticValueToSimpleListItem(new AcousticValue(global::SolvoZo.Goldfish.Languages.Language.Offset, (object)(offset.ToString("0.00") + " dB"), ""), category));
    }

    #endregion

    #region " Loaded "

    /// <summary>
    /// Keeps the snippet graph's left margin equal to the selection border's width plus the time
    /// history graph's left offset.
    /// </summary>
    private void bdrTHSelected_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      this.graphAudioSnippets.SetLeftMarginWidth(((FrameworkElement)this.bdrTHSelected).ActualWidth + this.graphMainTimeHistory.GraphAreaLeft);
    }

    #endregion

    #region " Attach "

    /// <summary>
    /// With a file attached, it writes the bytes to the temp folder under the file's own name and
    /// opens it with its associated program. The listed exceptions are swallowed. Otherwise it asks
    /// for a file to attach.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      if (this.measurement.AttachedFileName != null)
      {
        try
        {
          byte[] attachedFile = this.measurement.GetAttachedFile(this.connection);
          // The temp path uses only the file name part, so a file already there with that name is
          // overwritten.
          string str = Path.GetTempPath() + Path.GetFileName(this.measurement.AttachedFileName);
          System.IO.File.WriteAllBytes(str, attachedFile);
          Process.Start(str);
        }
        catch (ArgumentException ex)
        {
        }
        catch (IOException ex)
        {
        }
        catch (UnauthorizedAccessException ex)
        {
        }
        catch (Win32Exception ex)
        {
        }
      }
      else
      {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        if (openFileDialog.ShowDialog() != DialogResult.OK)
          return;
        string fileName = openFileDialog.FileName;
        if (!System.IO.File.Exists(fileName))
          return;
        FileInfo fileInfo = new FileInfo(fileName);
        // The limit is 20971520 bytes, that is 20 × 1024 × 1024. Larger files only show a warning
        // and nothing is stored.
        if (fileInfo.Length > 20971520L)
        {
          MessageBox.Show(global::SolvoZo.Goldfish.Languages.Language.AttachFileTooLarge, global::SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        else
        {
          // Stores the file through the main database, then updates the button.
          this.measurement.SetAttachedFile(fileName, ((SolvoZo.Betta.Core) this.core).MainDatabase);
          this.ShowAttachedFile();
        }
      }
    }

    /// <summary>
    /// Shows the file name without its extension and the icon associated with the file. With no
    /// file it shows the attach prompt. The button's tooltip always matches the label text.
    /// </summary>
    private void ShowAttachedFile()
    {
      if (this.measurement.AttachedFileName != null)
      {
        this.lblAttachName.Text = Path.GetFileNameWithoutExtension(this.measurement.AttachedFileName);
        this.imgAttachIcon.Source = (ImageSource) ImageManager.GetAssociatedIcon(this.measurement.AttachedFileName);
      }
      else
      {
        this.lblAttachName.Text = global::SolvoZo.Goldfish.Languages.Language.AttachFile;
        this.imgAttachIcon.Source = (ImageSource) null;
      }
      ((FrameworkElement)this.btnAttachFile).ToolTip = (object)this.lblAttachName.Text;
      // The attach image is used whenever no icon was set, both when no file is attached and when
      // the associated icon came back null.
      if (this.imgAttachIcon.Source != null)
        return;
      this.imgAttachIcon.Source = (ImageSource)new BitmapImage(new Uri(ImageManager.GetPath("attach")));
    }

    private void mnuRemoveAttach_Click(object sender, RoutedEventArgs e)
    {
      // Passing a null name removes the attachment; ShowAttachedFile then goes back to the attach
      // prompt.
      this.measurement.SetAttachedFile((string)null, ((SolvoZo.Betta.Core) this.core).MainDatabase);
      this.ShowAttachedFile();
    }

    #endregion

    /// <summary>
    /// Switches to the detail tab, like the additional info border.
    /// </summary>
    private void Polygon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      this.tabMain.SelectedItem = (object)this.tabDetail;
    }

    /// <summary>
    /// Sets the shared inThCheckboxListSection flag; this handler only sets it to true.
    /// </summary>
    private void pnlTHEditList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      this.inThCheckboxListSection = true;
    }
  }
}
