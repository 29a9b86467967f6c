/*
 * Part of a measurement view control. It adds summary values from the current measurement to a
 * panel, lets the user attach or remove a picture (removal is also saved to the database), and
 * switches the side menu and tab headers between a compact and a full layout. Close tears the
 * control down: it stops timers, detaches event handlers, then disposes and clears graphs, charts
 * and data. Everything works on fields of the control, mainly `measurement`, `core`, the timers
 * and the graph controls. Close must run before those objects are dropped, because it releases
 * them in a set order.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.ChartView;
using System.Windows.Controls.Primitives;
using SolvoZo.SMS.Error;
using System.Windows.Forms.Integration;
using SolvoZo.Betta.Data;
using Point = System.Windows.Point;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Windows.Forms.Integration;
using SolvoZo.Betta.GUI.PeriodicCalculation;
using SolvoZo.Localisation;

using SolvoZo.GUILibrary.Graphs;
using System.IO;

namespace SolvoZo.Goldfish.Client.Measurement {
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl {

        /// <summary>
        /// Looks up `name1` and falls back to `name2`; when either is found, adds one ValueDisplay
        /// to `panel` and returns true, otherwise adds nothing and returns false. With an
        /// integrator, the names are rewritten first: "LAeq" becomes the integrator's
        /// LeqTypeString, and any other name gets AppendTypeString added. For example, with a
        /// suffix "_1", "Lmax" becomes "Lmax_1".
        /// </summary>
        private bool ShowSummaryValue(StackPanel panel, string name1, string name2, Betta.Data.Calculation.Integrator integrator) {
            if (integrator != null) {
                if (name1=="LAeq") {
                    name1 = integrator.LeqTypeString;
                } else {
                    name1 += integrator.AppendTypeString;
                }
                if (name2 == "LAeq") {
                    name2 = integrator.LeqTypeString;
                } else {
                    name2 += integrator.AppendTypeString;
                }
            }
            Betta.Data.AcousticValue av;
            av = measurement.GetValue(name1);
            // `name2` is read only when `name1` gives no value, so `name1` wins when both exist.
            if (av==null) {
                av = measurement.GetValue(name2);
            }
            if (av!=null) {
                string an;
                an = av.Name;
                // The suffix is stripped so the localisation lookup uses the base name. The
                // empty-suffix check matters because String.Replace throws ArgumentException when
                // the old value is empty.
                if (integrator != null && integrator.AppendTypeString != "") {
                    an = an.Replace(integrator.AppendTypeString, "");
                }
                an = StringManager.GetString(an);
                string value = "";
                // There are three formats. dB values use the decimal places from `core`. MaxTime
                // values (with or without the suffix) hold a date/time string that is shown as a
                // short time. Anything else uses "0.0##", so 3.14159 shows as "3.142" and 2 shows
                // as "2.0".
                if (av.Units == "dB") {
                    value = core.ShowDecimalPlaces(av.ToSingle());
                } else if (av.Name.EndsWith("MaxTime") || (integrator != null && av.Name.EndsWith("MaxTime" + integrator.AppendTypeString))) {
                    DateTime dt;
                    // The string is parsed with the internal culture, not the user's culture, so
                    // the stored text reads the same on any machine.
                    if (DateTime.TryParse((string)av.Value, Betta.Extra.Converter.INTERNAL_CULTURE, System.Globalization.DateTimeStyles.None, out dt)) {
                        value = dt.ToShortTimeString();
                    } else {
                        // When parsing fails, only a warning is logged. The display is still added
                        // with an empty value and the method returns true.
                        Logger.Warning(LOGGER_CATEGORY_ERROR, "Unable to parse MaxTime field.", av.ToString());
                    }
                } else {
                    value = av.ToSingle().ToString("0.0##");
                }
                // The Tag keeps the raw value name, suffix included, while ValueName holds the
                // localised, stripped name.
                GUILibrary.ValueDisplay vd = new GUILibrary.ValueDisplay() { ValueName = an, Value = value, Units = av.Units, Tag = av.Name };
                panel.Children.Add(vd);
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Opens the picture dialog modally. The thumbnail area is refreshed only when the dialog
        /// ends with a true result.
        /// </summary>
        private void btnPicture_Click(object sender, RoutedEventArgs e) {
            MeasurementPicture mp = new MeasurementPicture(core, measurement);
            mp.ShowDialog();
            // DialogResult is a nullable bool, so a dialog closed without a result counts the same
            // as a cancel.
            if (mp.DialogResult != null && mp.DialogResult.Value) {
                // When a thumbnail exists it is shown and the placeholder image and text are
                // hidden; otherwise the placeholder comes back.
                if (measurement.PictureThumbnail != null) {
                    imgPictureThumbnail.Source = measurement.PictureThumbnail;
                    imgPicture.Visibility = Visibility.Hidden;
                    txtPicture.Visibility = Visibility.Hidden;
                } else {
                    imgPictureThumbnail.Source = null;
                    imgPicture.Visibility = Visibility.Visible;
                    txtPicture.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Clears the picture both in memory and in the Measurement row, and stamps LastModified in
        /// UTC. The UI is then reset to the same placeholder state that btnPicture_Click uses when
        /// there is no thumbnail.
        /// </summary>
        private void mnuRemovePicture_Click(object sender, RoutedEventArgs e) {
            measurement.Picture = null;
            measurement.LastModified = DateTime.UtcNow;
            Betta.Database.DBCommand com = new Betta.Database.DBCommand();
            com.CommandText = "UPDATE Measurement SET Picture = @Picture, LastModified = @Modified WHERE ID = @ID";
            com.AddParameter("@ID", measurement.Id);
            // This binds the now-null picture, so the row's Picture column is cleared by the same
            // update.
            com.AddParameter("@Picture", measurement.Picture);
            com.AddParameter("@Modified", measurement.LastModified);
            // The using block disposes the connection even if Execute throws; Close only runs on
            // the normal path.
            using (Betta.Database.DBConnection conn = core.MainDatabase) {
                conn.Open();
                conn.Execute(com);
                conn.Close();
            }
            imgPictureThumbnail.Source = null;
            imgPicture.Visibility = Visibility.Visible;
            txtPicture.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Write-only switch. True shrinks the menu border from 86 to 41, the menu from 75 to 36
        /// and tab header icons from 48 to 32, and hides header text. False restores all of these
        /// sizes, margins and paddings.
        /// </summary>
        public bool SmallScreenMode {
            set {
                if (value) {
                    bdrMenu.Width = 41d;
                    rectMakeMenuSmooth.Visibility = Visibility.Hidden;

                    mnuMain.Width = 36d;
                    mnuMain.Margin = new Thickness(0d, 0d, 0d, 0d);
                    mnuMain.Padding = new Thickness(3d,5d,2d,6d);
                    // Only tab headers built as StackPanels are resized; headers of any other kind
                    // are left as they are.
                    foreach (object o in tabMain.Items) {
                        TabItem ti = o as TabItem;
                        StackPanel sp = ti.Header as StackPanel;
                        if (sp != null) {
                            sp.Width = 35d;
                            foreach (Object o1 in sp.Children) {
                                if (o1 is Image) {
                                    Image img = (Image)o1;
                                    img.Width = 32d;
                                    img.Height = 32d;
                                } else if (o1 is TextBlock) {
                                    TextBlock txt = (TextBlock)o1;
                                    // A TextBlock with a Tag set stays visible in compact mode,
                                    // while untagged ones collapse and free their space. The
                                    // full-size branch makes every TextBlock visible.
                                    if (txt.Tag == null) {
                                        txt.Visibility = Visibility.Collapsed;
                                    }
                                }
                            }
                        }
                    }
                } else {
                    bdrMenu.Width = 86d;
                    rectMakeMenuSmooth.Visibility = Visibility.Visible;


                    mnuMain.Width = 75d;
                    mnuMain.Margin = new Thickness(4d, 0d, 0d, 0d);
                    mnuMain.Padding = new Thickness(10d, 5d, 8d, 6d);
                    foreach (object o in tabMain.Items) {
                        TabItem ti = o as TabItem;
                        StackPanel sp = ti.Header as StackPanel;
                        if (sp != null) {
                            sp.Width = 80d;
                            foreach (Object o1 in sp.Children) {
                                if (o1 is Image) {
                                    Image img = (Image)o1;
                                    img.Width = 48d;
                                    img.Height = 48d;
                                } else if (o1 is TextBlock) {
                                    TextBlock txt = (TextBlock)o1;
                                    txt.Visibility = Visibility.Visible;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void radOctave11_Unchecked(object sender, RoutedEventArgs e) {

        }

        /// <summary>
        /// Releases everything the control holds, in this order: playback and timers first, then
        /// event subscriptions, then the graphs, charts and data they refer to. `connection`,
        /// `audioManager` and the snippet graphs are used without null checks, so this is meant to
        /// run once on a fully built control.
        /// </summary>
        internal void Close() {
            if (audioPlayback != null) {
                audioPlayback.Dispose();
                audioPlayback = null;
            }
            if (previewCreationTimer != null) {
                previewCreationTimer.Stop();
                previewCreationTimer.Dispose();
            }
            if (octaveTimer != null) {
                octaveTimer.Stop();
                octaveTimer.Dispose();
                octaveTimer = null;
            }
            if (audioPlayTimer != null) {
                audioPlayTimer.Stop();
                audioPlayTimer.Dispose();
            }
            if (audioUiPlayTimer != null) {
                audioUiPlayTimer.Stop();
                audioUiPlayTimer.Dispose();
            }
            // Removing each handler drops the graph's reference back to this control, so the
            // control can be collected after the graphs are gone.
            graphMainTimeHistory.ZoomPanChanged -= graph_ZoomPanChanged;
            graphMainTimeHistory.MarkerCreated -= graph_MarkerCreated;
            graphMainTimeHistory.MarkerRemoved -= graph_MarkerRemoved;
            graphMainTimeHistory.GenerateReport -= graphMainTimeHistory_GenerateReport;
            // Removing a newly built delegate works because delegates compare equal by target and
            // method, just as method-group removal does.
            graphMainTimeHistory.GotoClicked -= new EventHandler(graphMainTimeHistory_GotoClicked);
            graphMainTimeHistory.GotoFrequencyClicked -= new Betta.GUI.Drawing.GraphUI.GotoFrequencyClickedHandler(graphMainTimeHistory_GotoFrequencyClicked);
            graphAudioSnippets.ZoomPanChanged -= graphAudioSnippets_ZoomPanChanged;
            graphAudioSnippets.PlayAudioClicked -= graphAudioSnippets_PlayAudioClicked;
            graphAudioSnippets.DownloadClicked -= new Betta.GUI.Drawing.SnippetGraphUI.SnippetClickedEventHandler(graphAudioSnippets_DownloadClicked);
            graphAudioSnippets.SnippetClicked -= graphAudioSnippets_SnippetClicked;
            graphAudioSnippets.VolChanged -= new Betta.GUI.Drawing.SnippetGraphUI.VolumeChangeddEventHandler(graphAudioSnippets_VolChanged);
            graphAudioSnippets.StopAudioClicked -= graphAudioSnippets_StopAudioClicked;
            graphAudioSnippets.PauseAudioClicked -= graphAudioSnippets_PauseAudioClicked;
            graphAudioSnippets2.ZoomPanChanged -= graphAudioSnippets2_ZoomPanChanged;
            // All three snippet graphs share the play, download, snippet, volume, stop and pause
            // handlers; only ZoomPanChanged has a handler of its own per graph.
            graphAudioSnippets2.PlayAudioClicked -= graphAudioSnippets_PlayAudioClicked;
            graphAudioSnippets2.DownloadClicked -= new Betta.GUI.Drawing.SnippetGraphUI.SnippetClickedEventHandler(graphAudioSnippets_DownloadClicked);
            graphAudioSnippets2.SnippetClicked -= graphAudioSnippets_SnippetClicked;
            graphAudioSnippets2.VolChanged -= new Betta.GUI.Drawing.SnippetGraphUI.VolumeChangeddEventHandler(graphAudioSnippets_VolChanged);
            graphAudioSnippets2.StopAudioClicked -= graphAudioSnippets_StopAudioClicked;
            graphAudioSnippets2.PauseAudioClicked -= graphAudioSnippets_PauseAudioClicked;
            graphAudioSnippets3.ZoomPanChanged -= graphAudioSnippets3_ZoomPanChanged;
            graphAudioSnippets3.PlayAudioClicked -= graphAudioSnippets_PlayAudioClicked;
            graphAudioSnippets3.DownloadClicked -= new Betta.GUI.Drawing.SnippetGraphUI.SnippetClickedEventHandler(graphAudioSnippets_DownloadClicked);
            graphAudioSnippets3.SnippetClicked -= graphAudioSnippets_SnippetClicked;
            graphAudioSnippets3.VolChanged -= new Betta.GUI.Drawing.SnippetGraphUI.VolumeChangeddEventHandler(graphAudioSnippets_VolChanged);
            graphAudioSnippets3.StopAudioClicked -= graphAudioSnippets_StopAudioClicked;
            graphAudioSnippets3.PauseAudioClicked -= graphAudioSnippets_PauseAudioClicked;
            imgTimeHistory.SizeChanged -= imgTimeHistory_SizeChanged;
            imgAudioSnippets.SizeChanged -= imgAudioSnippets_SizeChanged;
            scrlOctaveTime.SelectionChanged -= scrlOctaveTime_SelectionChanged;
            scrlOctaveTime.MouseLeave -= scrlOctaveTime_MouseLeave;
            scrlOctaveTime = null;
            // `o3d` may never have been created, so it is checked here and again before it is
            // disposed.
            if (o3d != null) {
                o3d.ScrollChanged -= new Octave3D.SS3DScrollChangedHandler(o3d_ScrollChanged);
            }
            chartOctaveClickBehavior.SelectionChanged -= new EventHandler<ChartSelectionChangedEventArgs>(graphOctave_SelectionChanged);

            // Clearing the behaviors removes the click behavior whose selection handler was
            // detached just above.
            chartOctave.Chart.Behaviors.Clear();

            audioManager.Close();
            connection.Dispose();
            connection = null;
            if (defSelector != null) {
                defSelector.Close();
                defSelector = null;
            }
            if (graphTimeHistory != null) {
                graphTimeHistory.Dispose();
                graphTimeHistory = null;
            }
            if (snippetGraph != null) {
                snippetGraph.Dispose();
                snippetGraph = null;
            }
            // SetSnippets(null, null) empties each graph's snippet data before the graph is
            // disposed.
            graphAudioSnippets.SetSnippets(null, null);
            graphAudioSnippets.Dispose();
            graphAudioSnippets = null;
            graphAudioSnippets2.SetSnippets(null, null);
            graphAudioSnippets2.Dispose();
            graphAudioSnippets2 = null;
            graphAudioSnippets3.SetSnippets(null, null);
            graphAudioSnippets3.Dispose();
            graphAudioSnippets3 = null;

            

            graphMainTimeHistory.Dispose();
            graphMainTimeHistory = null;

            if (o3d != null) {
                o3d.Dispose();
                o3d = null;
            }

            // The reports page is taken out of the tab before the wizard is disposed, so the tab
            // no longer shows content that belongs to it.
            tabReports.Content = null;
            reportsPage1 = null;
            wizReports.Dispose();
            wizReports = null;

            tip = null;
            pcw = null;

            // The charts are destroyed before the series and data collections they drew from are
            // cleared.
            chartOctave.Destroy();
            chartOctave = null;
            chartOctaveSum.Destroy();
            chartOctaveSum = null;
            octaveGraphSeries.Clear();
            octaveGraphSeries = null;
            octaveGraphData = null;
            
            summaryViews.Clear();
            // Detaching ItemsSource stops the list from holding the cleared collection.
            lstSummaryView.ItemsSource = null;

            octaveTHData = null;
            thirdoctaveTHData = null;
            octaveValues = null;
            // The detail collections may not exist, so each is cleared only when present and then
            // set to null.
            if (detailTHValues != null) {
                detailTHValues.Clear();
            }
            detailTHValues = null;
            if (detailTHColumns != null) {
                detailTHColumns.Clear();
            }
            detailTHColumns = null;

            // The Unselected handler is removed only when the parent is a ClosableTabItem.
            // RemoveHandler matches by delegate equality, so a new delegate removes the earlier
            // one.
            if (this.Parent is GUILibrary.ClosableTabItem) {
                ((GUILibrary.ClosableTabItem)this.Parent).RemoveHandler(Selector.UnselectedEvent, new RoutedEventHandler(ParentTab_Unselected));
            }
        }

        /// <summary>
        /// Exports the markers grid with its first and last columns hidden for the export, then
        /// shows them again.
        /// </summary>
        private void mnuMarkerExport_Click(object sender, RoutedEventArgs e) {
            lstMarkers.Columns[0].IsVisible = false;
            lstMarkers.Columns[lstMarkers.Columns.Count - 1].IsVisible = false;
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstMarkers);
            lstMarkers.Columns[0].IsVisible = true;
            lstMarkers.Columns[lstMarkers.Columns.Count - 1].IsVisible = true;
        }

        /// <summary>
        /// Checking the box rebuilds the markers list through ShowMarkersList.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e) {
            ShowMarkersList();
        }
    }
}
