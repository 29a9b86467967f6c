/*
 * Supports the measurement view with helpers and event handlers. It sets up audio playback
 * controls and fills a report generator from the current view state. It decides whether each
 * report is offered and whether it can be enabled, renders summary panels and the place, person
 * and project cards, and writes edits such as notes and compressed audio thumbnails to the main
 * database. Most members share instance state set elsewhere in the class, such as measurement,
 * core, snippets, markers and the summaryLoaded, defendersLoaded and timeHistoryLoaded flags. A
 * one-shot timer callback moves itself onto the UI thread, composes a preview image from the
 * time-history graph and octave chart, and hands it to core.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.Goldfish.Client.Reports;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Report;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Telerik.Reporting.Processing;
using Telerik.Windows.Controls;
using Telerik.Windows.Media.Imaging;


namespace SolvoZo.Goldfish.Client.Measurement
{
	/// <summary>
	/// Interaction logic for MeasurementControl.xaml
	/// </summary>
	public partial class MeasurementControl : UserControl
	{

		#region Public Methods

		/// <summary>
		/// Sets up playback only once: later calls find audioPlayback already created and do
		/// nothing, and nothing happens at all when HasAudio is false. The maximum volume for all
		/// three snippet graphs comes from the first snippet alone.
		/// </summary>
		private void InitAudioPlayback()
		{
			if (HasAudio)
			{
				if (audioPlayback == null)
				{
					audioPlayback = new AudioPlayback(core);
					// When a speaker calibration exists, the volume control is hidden on all three
					// snippet graphs.
					if (core.SpeakerCalibration != null)
					{
						graphAudioSnippets.HideVol();
						graphAudioSnippets2.HideVol();
						graphAudioSnippets3.HideVol();
					}

					btnOctavePlay.Visibility = System.Windows.Visibility.Collapsed;

					// The count check guards the Snippets[0] access below against an empty array.
					if (Snippets != null && Snippets.Count() > 0)
					{
						if (Snippets[0].IsDownloaded)
						{
							int maxVolume = AudioPlayback.GetMaxVolume(Snippets[0]);
							graphAudioSnippets.SetMaxVolume(maxVolume);
							graphAudioSnippets2.SetMaxVolume(maxVolume);
							graphAudioSnippets3.SetMaxVolume(maxVolume);

						}
						else
						{
							graphAudioSnippets.ShowIfAudioDownloaded();
							graphAudioSnippets2.ShowIfAudioDownloaded();
							graphAudioSnippets3.ShowIfAudioDownloaded();
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the same wizard data object it was given, with its generator filled in. The
		/// generator must be a MeasurementReportGenerator, or the cast throws InvalidCastException.
		/// </summary>
		private ReportWizardData InitReportGenerator(ReportWizardData reportWD)
		{
			MeasurementReportGenerator mrg = (MeasurementReportGenerator)reportWD.Generator;
			mrg.Measurement = measurement;
			bool use = false;
			// Defaults for the defender settings; GetSelectedDefender gets them by ref and may
			// overwrite them before they are copied into the generator.
			float factor = 4.0f;
			float overProtection = 70.0f;
			float underProtection = 85.0f;
			mrg.SelectedDefender = GetSelectedDefender(ref use, ref factor, ref overProtection, ref underProtection);
			mrg.DefenderUseDeratingFactor = use;
			mrg.DefenderDeratingFactor = factor;
			mrg.DefenderOverProtection = overProtection;
			mrg.DefenderUnderProtection = underProtection;
			// With no defender selector these three collections are set to null rather than empty.
			mrg.DefenderMeasured = defSelector?.GetMeasuredValues();
			mrg.SuitableDefenders = defSelector?.GetSuitableDefenders();
			mrg.DefenderMarkers = defSelector?.GetSelectedMarkers();
			mrg.snippets = Snippets;
			mrg.SummaryStyle = CurrentSummary;
			mrg.HasTimeHistory = HasTimeHistory;
			mrg.HasOctave = HasOctave;
			mrg.HasThirdOctave = HasThirdOctave;

			mrg.CustomDataTypes = TimeHistoryTypes;
			mrg.ShowUserMarkers = graphMainTimeHistory.ShowUserMarkers;
			mrg.ShowTriggerMarkers = graphMainTimeHistory.ShowTriggerMarkers;
			mrg.ShowAudioMarkers = graphMainTimeHistory.ShowAudioMarkers;
			mrg.Annotations = graphMainTimeHistory.Annotations;

			DateTime startTime, endTime;
			// The report's time-history range is taken from GetTimeHistoryStartEnd.
			GetTimeHistoryStartEnd(out startTime, out endTime);
			mrg.SetTHStartEnd(startTime, endTime);

			// IsChecked.Value needs a non-null check state; a null (indeterminate) state would
			// throw InvalidOperationException.
			mrg.ToneZ = chkOctaveZ.IsChecked.Value;
			mrg.ToneA = chkOctaveA.IsChecked.Value;

			reportWD.Notes = measurement.Notes;

			return reportWD;
		}

		// filter out inappropriate reports
		private bool FilterReports(string name, IList<string> sources)
		{
			// Report names are checked first. The summary is always offered, the dose badge only
			// for NoiseDoseBadge measurements, and DoseBadge5 never.
			if (name == "MeasurementSummaryReport")
			{
				return true;
			}
			else if (name == "MeasurementDoseBadgeReport")
			{
				return measurement.Type == GoldfishMeasurementType.NoiseDoseBadge;
			}
			else if (name == "MeasurementDoseBadge5Report")
			{
				return false;
			}
			else if (name == "TrojanNoiseNusanceReport")
			{
				// A matching instrument family does not return true here; the report still has to
				// pass the data-source checks below.
				string family = measurement.GetInstrumentFamily(core.AllInstrumentsDict);
				if (family != "NoiseNuisance")
				{
					return false;
				}
			}

			// Every listed source must be available, and sources not named here pass. An empty
			// list therefore returns true. For example, sources [MeasurementTimeHistoryReportData,
			// MovingAverageReport] on a measurement whose availableTimeHistory holds only LeqT1
			// fail at the second source.
			foreach (var source in sources)
			{
				if (source == "MeasurementOctaveReportData")
				{
					if (HasFilters)
					{
						continue;
					}
					else
					{
						return false;
					}
				}
				else if (source == "MeasurementDefenderReportData")
				{
					if (HasOctave)
					{
						continue;
					}
					else
					{
						return false;
					}
				}
				else if (source == "MeasurementTimeHistoryReportData")
				{
					if (HasTimeHistory)
					{
						continue;
					}
					else
					{
						return false;
					}
				}
				else if (source == "TonalReport")
				{
					if (HasThirdOctave)
					{
						continue;
					}
					else
					{
						return false;
					}
				}
				else if (source == "MovingAverageReport")
				{
					// Moving-average reports need both the LeqT1 and LeqT2 channels in
					// availableTimeHistory.
					if (!availableTimeHistory.Contains("LeqT1") || !availableTimeHistory.Contains("LeqT2"))
						return false;
				}
			}
			return true;
		}

		// enable loaded reports, disable reports that are unable to load
		private bool EnableReports(string name, IList<string> sources)
		{
			// Unlike FilterReports, this checks only whether data has been loaded yet, not whether
			// it exists. Octave and tonal sources are not checked here.
			if (name == "MeasurementSummaryReport")
			{
				return true;
			}
			foreach (var source in sources)
			{
				if (source == "MeasurementDefenderReportData")
				{
					if (defendersLoaded)
					{
						continue;
					}
					else
					{
						return false;
					}
				}
				else if (source == "MeasurementTimeHistoryReportData")
				{
					if (timeHistoryLoaded)
					{
						continue;
					}
					else
					{
						return false;
					}
				}
				else if (source == "MovingAverageReport")
				{
					if (!timeHistoryLoaded)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Converts samples per second into a readable interval per sample.
		/// </summary>
		private string SampleRateToString(double sampleRate)
		{
			// The reciprocal is handled as seconds: it is divided by 60 for minutes and multiplied
			// by 1000 for milliseconds. For example, sampleRate 1/90 gives 90, shown as "1.5
			// minutes", and sampleRate 8 gives 0.125, shown as "125 ms".
			double msPerSample = 1 / sampleRate;

			string result;

			if (msPerSample >= 60)
			{
				result = (msPerSample / 60).ToString("0.#");
				// The singular unit is used only for exactly 60 (or exactly 1 below), not for
				// values that merely round to "1".
				if (msPerSample == 60)
				{
					result = result + " " + Squid.Languages.Language.MinuteLowercase;
				}
				else
				{
					result = result + " " + Squid.Languages.Language.MinutesLowercase;
				}
			}
			else if (msPerSample >= 1)
			{
				result = (msPerSample).ToString("0.#");
				if (msPerSample == 1)
				{
					result = result + " " + Squid.Languages.Language.SecondLowercase;
				}
				else
				{
					result = result + " " + Squid.Languages.Language.SecondsLowercase;
				}
			}
			else
			{
				result = (msPerSample * 1000).ToString("0.#") + " ms";
			}

			return result;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Renders a bare LAeq trace with no axes or grid into a strip 30 pixels high and one and a
		/// half times the tab's width, for use behind the slider.
		/// </summary>
		private System.Windows.Media.Imaging.BitmapSource GenerateSliderTHBackground()
		{
			Graph graph = new Graph((int)(tabMain.ActualWidth * 1.5), 30);
			var series = new TimeHistorySeries("LAeq", GraphLineStyle.Tick, 3, graph.GetNextPalletteColour(), GraphApproximationType.Maximum, GraphRecalculationType.None, null);

			double y_sps;
			var markers = new List<Marker>();
			// The markers list is required by GetTimeHistory but is not used afterwards.
			var data = core.GetTimeHistory(measurement, "LAeq", out y_sps, markers);
			foreach (var block in data)
			{
				series.AddBlock(block.Item1, y_sps, block.Item2);
			}
			graph.Series.Add(series);

			graph.ShowXAxis = false;
			graph.ShowYAxis = false;
			graph.ShowGridStrips = false;
			graph.ShowGrid = false;

			// Freezing makes the WPF bitmap immutable, so it stays usable after the graph that
			// drew it is disposed.
			var image = graph.DrawBitmapSource();
			image.Freeze();
			graph.Dispose();
			graph = null;
			return image;
		}

		/// <summary>
		/// Clears the border, title and panel first so a reused panel never keeps stale values. The
		/// border becomes visible only if at least one value added a text box.
		/// </summary>
		private void ShowSummaryPanel(SummaryViewInfo.Panel panelInfo, Border border, StackPanel panel, TextBlock title)
		{
			border.Visibility = System.Windows.Visibility.Collapsed;
			title.Text = "";
			panel.Children.Clear();

			// The cast to object forces a reference null check, bypassing any == overload on
			// Panel.
			if ((object)panelInfo != null)
			{
				Integrator integrator = null;
				if (!string.IsNullOrEmpty(panelInfo.Title))
				{
					// Only the last character picks the integrator, so "Integrator12" looks up
					// number 2. If no integrator has that number, the method returns with the
					// panel still collapsed.
					if (panelInfo.Title.StartsWith("Integrator") && Char.IsDigit(panelInfo.Title.Last()))
					{
						integrator = Integrator.GetIntegratorByNumber((int)Char.GetNumericValue(panelInfo.Title.Last()), measurement.Integrators);
						if (integrator == null)
							return;

						title.Text = integrator.FriendlyName;
						// A custom integrator name is wrapped in the IntegratorSummary format
						// instead of being shown bare.
						if (title.Text == Languages.Language.Custom)
							title.Text = String.Format(Languages.Language.IntegratorSummary, Languages.Language.Custom);
						title.ToolTip = ShowIntegrator(integrator);
					}
					else
					{
						// Titles that are not integrators are used as localisation keys.
						title.Text = Localisation.StringManager.GetString(panelInfo.Title);
						title.ToolTip = null;
					}
				}
				bool hadTextBox = false;
				foreach (SummaryViewInfo.Panel.OptionalDataType opt in panelInfo.DataTypes)
				{
					// Values with no culture condition are always shown; the others only when the
					// condition holds.
					if (String.IsNullOrEmpty(opt.CultureCondition)
						|| opt.CheckCultureCondition())
					{
						// The non-short-circuiting |= still calls ShowSummaryValue for every value
						// after one has returned true.
						hadTextBox |= ShowSummaryValue(panel, opt.Primary, opt.Secondary, integrator);
					}
				}
				if (hadTextBox)
				{
					border.Visibility = System.Windows.Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Starts with all nine place, person and project borders collapsed. Each entity then shows
		/// either its filled card or its "Add" border, and the Edit borders stay collapsed.
		/// </summary>
		private void ShowPPP()
		{
			bdrOrg2.Visibility = System.Windows.Visibility.Collapsed;
			bdrOrg2Add.Visibility = System.Windows.Visibility.Collapsed;
			bdrOrg2Edit.Visibility = System.Windows.Visibility.Collapsed;

			bdrOrg1.Visibility = System.Windows.Visibility.Collapsed;
			bdrOrg1Add.Visibility = System.Windows.Visibility.Collapsed;
			bdrOrg1Edit.Visibility = System.Windows.Visibility.Collapsed;

			bdrOrg3.Visibility = System.Windows.Visibility.Collapsed;
			bdrOrg3Add.Visibility = System.Windows.Visibility.Collapsed;
			bdrOrg3Edit.Visibility = System.Windows.Visibility.Collapsed;

			if (measurement.Place != null)
			{
				txtPlace.Text = measurement.Place.Name;
				txtPlace2.Text = measurement.Place.Building;
				imgPlace.Source = measurement.Place.PictureThumbnail;
				// Uniform stretch is applied only when a full picture exists, not just a
				// thumbnail.
				if (measurement.Place.Picture != null)
				{
					imgPlace.Stretch = System.Windows.Media.Stretch.Uniform;
				}
				bdrOrg2.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				bdrOrg2Add.Visibility = System.Windows.Visibility.Visible;
			}


			if (measurement.Person != null)
			{
				txtPerson.Text = measurement.Person.FullName;
				txtPerson2.Text = measurement.Person.Department;
				imgPerson.Source = measurement.Person.PictureThumbnail;
				if (measurement.Person.Picture != null)
				{
					imgPerson.Stretch = System.Windows.Media.Stretch.Uniform;
				}
				bdrOrg1.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				bdrOrg1Add.Visibility = System.Windows.Visibility.Visible;
			}

			if (measurement.Project != null)
			{
				txtProject.Text = measurement.Project.Name;
				if (!String.IsNullOrEmpty(measurement.Project.ParentName))
				{
					// The parent project appears under the project name with a "--" prefix.
					txtProject2.Text = "--" + measurement.Project.ParentName;
				}
				else
					txtProject2.Text = "";
				imgProject.Source = measurement.Project.PictureThumbnail;
				if (measurement.Project.Picture != null)
				{
					imgProject.Stretch = System.Windows.Media.Stretch.Uniform;
				}
				bdrOrg3.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				bdrOrg3Add.Visibility = System.Windows.Visibility.Visible;
			}
		}

		/// <summary>
		/// Does nothing unless thumbnails were generated. Each downloaded snippet gets its
		/// thumbnail, bit depth and sample rate written to its Audio row.
		/// </summary>
		private void StoreThumbnails(bool audioThumbnailsGenerated)
		{
			if (audioThumbnailsGenerated)
			{
				DBConnection db = core.MainDatabase;
				try
				{
					db.Open();

					foreach (AudioSnippet snippet in snippets)
					{
						if (!snippet.NotDownloaded)
						{
							byte[] thumbnail;

							using (MemoryStream memory = new MemoryStream())
							{
								// leaveOpen is true so the memory stream can still be read after
								// the gzip stream is disposed.
								using (GZipStream gzip = new GZipStream(memory, CompressionMode.Compress,
								true))
								{
									BinaryFormatter bf = new BinaryFormatter();
									bf.Serialize(gzip, snippet.Thumbnail);
									gzip.Flush();
								}
								// ToArray runs only after the gzip using block ends, because
								// disposing the gzip stream writes its final compressed data.
								thumbnail = memory.ToArray();
							}

							DBCommand cmd = new DBCommand(
							"UPDATE Audio SET Thumbnail = @Thumbnail, BitDepth = @BitDepth, SampleRate = @SampleRate WHERE ID = @ID");
							cmd.AddParameter("@Thumbnail", thumbnail);
							cmd.AddParameter("@BitDepth", snippet.BitsPerSample);
							cmd.AddParameter("@SampleRate", snippet.SampleRate);
							cmd.AddParameter("@ID", snippet.Id);
							db.Execute(cmd);
						}
					}
				}
				catch (DBException)
				{
				}
				finally
				{
					db.Close();
					db.Dispose();
				}
			}
		}

		/// <summary>
		/// Adds a placeholder snippet for each audio marker that no existing snippet covers, so
		/// that audio appears in view. The array is then re-sorted.
		/// </summary>
		private void CheckMarkers()
		{
			if (markers != null && snippets != null)
			{
				// Markers are matched only against the original array, so placeholders added in
				// this loop are never matched by later markers.
				List<AudioSnippet> newSnippets = new List<AudioSnippet>(snippets);

				foreach (var marker in markers)
				{
					if (marker.MarkerType == Marker.Type.Audio)
					{
						DateTime start = marker.Start;
						DateTime end = marker.End;
						bool found = false;
						foreach (var snippet in snippets)
						{
							// A snippet covers a marker if the marker starts within the snippet or
							// up to 3 seconds before it. For example, a snippet starting 10:00:05
							// matches a marker at 10:00:02 but not one at 10:00:01.
							if (snippet.StartTime.AddSeconds(-3) <= start && snippet.EndTime >= start)
							{
								found = true;
								break;
							}
						}

						if (!found)
						{
							// we don't have this audio in the database and we need to put it in view
							double total_secs = measurement.EndTime.Subtract(measurement.StartTime).TotalSeconds;
							// The ratio is truncated and raised to at least 1. For example, a
							// 30-second marker in a one-hour measurement gives 30/3600, truncated
							// to 0, so 1 block is used.
							int blocks = (int)(marker.Duration.TotalSeconds / (float)total_secs);
							if (blocks < 1)
							{
								blocks = 1;
							}
							AudioSnippet audio = new AudioSnippet();
							audio.NotDownloaded = true;
							audio.IsCached = true;
							audio.StartTime = start;
							audio.EndTime = end;
							audio.CreateFakeThumbnail(blocks);

							newSnippets.Add(audio);
						}
					}
				}
				// Sorting relies on AudioSnippet's own ordering.
				newSnippets.Sort();
				snippets = newSnippets.ToArray();
			}
		}

		#endregion

		#region Events

		/// <summary>
		/// The timer raises this event off the UI thread, so the handler first re-invokes itself on
		/// the dispatcher and waits for it to finish.
		/// </summary>
		private void previewCreationTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (!this.CheckAccess())
			{
				ElapsedEventHandler d = new ElapsedEventHandler(previewCreationTimer_Elapsed);
				this.Dispatcher.Invoke(d, new Object[] { sender, e });
			}
			else
			{
				try
				{
					// Stopping, unsubscribing and clearing the timer makes the preview attempt run
					// once only. The preview is built only when the summary is loaded and no
					// preview exists yet.
					previewCreationTimer.Stop();
					previewCreationTimer.Elapsed -= previewCreationTimer_Elapsed;
					previewCreationTimer = null;
					if (summaryLoaded)
					{

						if (measurement.Preview == null)
						{
							System.Drawing.Bitmap bits = new System.Drawing.Bitmap(400, 100);
							System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bits);

							int leftWidth = 0;
							int rightWidth = 0;
							int rightLeft = 0;
							// Chooses the layout of the 400x100 preview. With both images, the
							// time history takes 300 pixels and the octave chart the last 100.
							// With the time history alone it takes all 400. With the octave chart
							// alone it is 200 wide starting at x=100, which centres it. With
							// neither, nothing is saved.
							if (imgTimeHistory.Visibility == System.Windows.Visibility.Visible && chartOctaveSum.HasData)
							{
								leftWidth = 300;
								rightWidth = 100;
								rightLeft = 300;
							}
							else if (imgTimeHistory.Visibility == System.Windows.Visibility.Visible)
							{
								leftWidth = 400;
								rightWidth = 0;
								rightLeft = 0; // not used
							}
							else if (chartOctaveSum.HasData)
							{
								leftWidth = 0;
								rightWidth = 200;
								rightLeft = 100;
							}

							if (leftWidth > 0)
							{
								// The graph is stripped down for drawing, then reset to fixed
								// settings (axes and strips shown, grid hidden) rather than to its
								// previous ones.
								graphTimeHistory.ShowXAxis = false;
								graphTimeHistory.ShowYAxis = false;
								graphTimeHistory.ShowGridStrips = false;
								graphTimeHistory.ShowGrid = false;
								int oldWidth = graphTimeHistory.Width;
								int oldHeight = graphTimeHistory.Height;
								graphTimeHistory.Width = leftWidth;
								graphTimeHistory.Height = 100;
								System.Drawing.Image image = graphTimeHistory.DrawBitmap();
								graphics.DrawImage(image, 0, 0, leftWidth, 100);
								graphTimeHistory.ShowXAxis = true;
								graphTimeHistory.ShowYAxis = true;
								graphTimeHistory.ShowGridStrips = true;
								graphTimeHistory.ShowGrid = false;
								graphTimeHistory.Width = oldWidth;
								graphTimeHistory.Height = oldHeight;
							}
							if (rightWidth > 0)
							{
								// Decoration is collapsed only while the chart is exported to PNG
								// in memory and drawn scaled into its slot.
								chartOctaveSum.CollapseDecoration();
								using (MemoryStream ms = new MemoryStream())
								{
									ExportExtensions.ExportToImage(chartOctaveSum, ms, 95, 95, new System.Windows.Media.Imaging.PngBitmapEncoder());

									using (var image = new System.Drawing.Bitmap(ms))
									{
										graphics.DrawImage(image, rightLeft, 0, rightWidth, 100);
									}
								}
								chartOctaveSum.ShowDecoration();
							}
							if (leftWidth > 0 || rightWidth > 0)
							{
								using (MemoryStream resultStream = new MemoryStream())
								{
									bits.Save(resultStream, System.Drawing.Imaging.ImageFormat.Png);

									core.SetPreviewImage(measurement, resultStream.GetBuffer());
								}
							}
							graphics.Dispose();
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Leaving the tab saves a pending name or notes edit through the same handlers used for
		/// lost focus.
		/// </summary>
		private void ParentTab_Unselected(object sender, RoutedEventArgs e)
		{
			txtName_LostFocus(sender, e);
			txtNotes_LostFocus(sender, e);
		}

		/// <summary>
		/// Acts only when the text differs from the stored name, so repeated calls cause no extra
		/// renames.
		/// </summary>
		private void txtName_LostFocus(object sender, RoutedEventArgs e)
		{
			if (measurement.Name != txtName.Text)
			{
				measurement.Name = txtName.Text;
				mainWindow.RenameMeasurement(measurement);
			}
		}

		private void txtName_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter || e.Key == Key.Return)
			{
				txtName_LostFocus(sender, e);
			}
		}

		private void txtNotes_LostFocus(object sender, RoutedEventArgs e)
		{
			// Hides the notes buttons and context menu even when the text is unchanged.
			btnNotesLeft.Visibility = Visibility.Hidden;
			btnNotesRight.Visibility = Visibility.Hidden;
			btnSpeechRecognition.Visibility = Visibility.Hidden;
			txtNotes.ContextMenu.Visibility = Visibility.Hidden;

			//persist result of annotation
			if (measurement.Notes != txtNotes.Text)
			{
				// The model is updated before the database write. On a DBException the old notes
				// and timestamp are restored and the error is logged.
				var oldNotes = measurement.Notes;
				var oldModified = measurement.LastModified;
				measurement.Notes = txtNotes.Text;
				// LastModified is stored in UTC.
				measurement.LastModified = DateTime.UtcNow;

				DBConnection db = core.MainDatabase;
				try
				{
					db.Open();
					DBCommand cmd = new DBCommand();
					cmd.CommandText = "UPDATE Measurement SET Notes = @Notes, LastModified = @Modified WHERE ID = @ID";
					cmd.AddParameter("@ID", measurement.Id);
					cmd.AddParameter("@Notes", measurement.Notes);
					cmd.AddParameter("@Modified", measurement.LastModified);
					db.Execute(cmd);
				}
				catch (DBException ex)
				{
					measurement.Notes = oldNotes;
					measurement.LastModified = oldModified;
					Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
				}
				finally
				{
					db.Close();
					db.Dispose();
				}
			}
		}

		private void txtNotes_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter || e.Key == Key.Return)
			{
				txtNotes_LostFocus(sender, e);
			}
		}

		/// <summary>
		/// Closes the hosting tab only when the parent is a ClosableTabItem.
		/// </summary>
		private void MenuItem_Click_1(object sender, RoutedEventArgs e)
		{
			if (this.Parent is ClosableTabItem)
			{
				((ClosableTabItem)this.Parent).Close();
			}
		}

		private void MenuItem_Click_2(object sender, RoutedEventArgs e)
		{
			// Toggles the favourite flag, sets the menu header to offer the opposite action, and
			// rebuilds the favourites tree.
			if (!core.GetFavourite(measurement))
			{
				core.SetFavourite(measurement, true);
				mnuFavourite.Header = Languages.Language.RemoveFromFavourites;
			}
			else
			{
				core.SetFavourite(measurement, false);
				mnuFavourite.Header = Languages.Language.AddToFavourites;
			}
			mainWindow.PopulateFavouritesTree();
		}

		/// <summary>
		/// Deletes the measurement, then closes the tab and refreshes the lists. Unlike
		/// MenuItem_Click_1, this casts the parent without checking its type.
		/// </summary>
		private void MenuItem_Click_3(object sender, RoutedEventArgs e)
		{
			core.DeleteMeasurement(measurement, true);
			((ClosableTabItem)this.Parent).Close();
			mainWindow.RefreshMeasurementLists();
		}

		/// <summary>
		/// Writes an internet-shortcut .url file to the desktop, named after the link file and
		/// pointing at it under Main.LINK_PATH. An existing file with that name is overwritten, and
		/// any failure is logged.
		/// </summary>
		private void MenuItem_Click_4(object sender, RoutedEventArgs e)
		{
			try
			{
				string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				using (StreamWriter sw = new StreamWriter(path + Path.DirectorySeparatorChar +
				Path.GetFileNameWithoutExtension(measurement.LinkFile) + ".url"))
				{
					sw.WriteLine("[InternetShortcut]");
					sw.WriteLine("URL=file:///" + Main.LINK_PATH + measurement.LinkFile);
					sw.WriteLine("IconFile=" + ImageManager.GetPath("ntlink"));
					sw.WriteLine("IconIndex=0");
				}
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
			}
		}

		/// <summary>
		/// A frequency change only refreshes the octave view, while type changes below reload it.
		/// </summary>
		private void radOctaveFreq_CheckedUnchecked(object sender, RoutedEventArgs e)
		{
			RefreshOctaveView();
		}

		private void radOctaveType_CheckedUnchecked(object sender, RoutedEventArgs e)
		{
			ReloadOctaveView();
		}

		private void radOctaveOType_CheckedUnchecked(object sender, RoutedEventArgs e)
		{
			ReloadOctaveView();
		}

		private void btnOctaveNR_Checked(object sender, RoutedEventArgs e)
		{
			// Unchecking NC keeps the NR and NC toggles mutually exclusive.
			if (btnOctaveNR.IsChecked.Value)
			{
				btnOctaveNC.IsChecked = false;
			}
			RefreshOctaveView();
		}

		private void btnOctaveNR_Unchecked(object sender, RoutedEventArgs e)
		{
			RefreshOctaveView();
		}

		private void btnOctaveNC_Checked(object sender, RoutedEventArgs e)
		{
			if (btnOctaveNC.IsChecked.Value)
			{
				btnOctaveNR.IsChecked = false;
			}
			RefreshOctaveView();
		}

		private void btnOctaveNC_Unchecked(object sender, RoutedEventArgs e)
		{
			RefreshOctaveView();
		}
		#endregion
	}
}
