/*
 * Runs a window for managing trigger templates, which are stored as XML-serialized .oafp files
 * under core.TriggerPath and optionally on a connected instrument's settings. On load, templates
 * are read from disk into allTemplates, and from the instrument when one is supplied, then split
 * between two observable lists bound to the library and instrument list boxes. Add, copy, edit,
 * import and move handlers keep allTemplates and the two view lists in step. OK writes instrument
 * templates back through TemplateManager, then rewrites every template in allTemplates to disk. A
 * static instance field lets at most one window be open per Show overload and lets static imports
 * add to it.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Extra;
using System.Diagnostics;
using System.ComponentModel;
using SolvoZo.SMS.Error;
using System.Net;
using SolvoZo.Betta.Instrument;
using System.Windows.Forms;

namespace SolvoZo.Betta.GUI.Triggers
{
	/// <summary>
	/// Interaction logic for TriggerTemplateLibrary.xaml
	/// </summary>
	public partial class TriggerTemplateLibrary : Window
	{
		#region Constants

		/// <summary>
		/// Category passed to Logger.Exception for every failure this window logs.
		/// </summary>
		private const string LOGGER_CATEGORY_ERROR = "Error.TriggerTemplateLibrary";
		/// <summary>
		/// Opened in the default handler by the tech-note link and shown in the error message if
		/// that fails.
		/// </summary>
		private const string TECHNOTE_URL = "http://www.docs-host.example/library/documents/technical_papers/TN28_Recording_Audio_with_the_optimus_green_sound_level_meters.pdf";

		#endregion Constants

		#region Static Variables

		/// <summary>
		/// The open window, if any; while it is non-null, both Show overloads do nothing and
		/// Refresh adds imported templates to it.
		/// </summary>
		private static TriggerTemplateLibrary instance;

		#endregion Static Variables

		#region Variables

		private Core core;
		private NoiseSystem noiseSystem;
		/// <summary>
		/// Union of both lists below; this, not the view lists, is what btnOK_Click writes to disk.
		/// </summary>
		private List<TriggerTemplate> allTemplates;	// Complete template list
		/// <summary>
		/// Bound to lstTemplates, so adding or removing here updates that list box directly.
		/// </summary>
		private ObservableCollection<TriggerTemplate> libraryTemplates;
		/// <summary>
		/// Bound to lstInstTemplates; its contents are what btnOK_Click saves to the instrument
		/// settings.
		/// </summary>
		private ObservableCollection<TriggerTemplate> instrumentTemplates;
		private SLM instrument;
		private SettingsStream settings;
		#endregion Variables

		#region Constructors

		/// <summary>
		/// Library-only constructor: localizes all labels and tooltips, loads button images, and
		/// binds the empty collections; templates are only read later, in Window_Loaded.
		/// </summary>
		private TriggerTemplateLibrary(Core core, NoiseSystem noiseSystem) {
			this.InitializeComponent();
			this.core = core;
			this.noiseSystem = noiseSystem;

			// Set Tooltips and Content
			this.Title = GoldfishLanguage.AcousticFingerprintLibrary;
			this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
			this.lblEdit.Text = GoldfishLanguage.Edit;
			this.lblExport.Text = SquidLanguage.Export;
			this.lblImport.Text = SquidLanguage.Import;

			
			this.btnNewTemplate.ToolTip = GoldfishLanguage.NewTemplate;
			this.btnCopy.ToolTip = GoldfishLanguage.CopyTemplate;
			this.btnEdit.ToolTip = GoldfishLanguage.EditTemplate;
			this.btnRemoveTemplate.ToolTip = GoldfishLanguage.RemoveTemplate;

			this.btnImportCloud.ToolTip = GoldfishLanguage.BrowseOnlineAcousticFingerprintLibrary;
			this.btnImportFile.ToolTip = SquidLanguage.ImportFile;

			this.btnFromInstrument.ToolTip = GoldfishLanguage.RemoveFromInstrument;
			this.btnExportCloud.ToolTip = GoldfishLanguage.UploadToOnlineAcousticFingerprintLibrary;
			this.btnExportFile.ToolTip = SquidLanguage.ExportFile;

			this.btnToInstrument.ToolTip = GoldfishLanguage.SendToInstrument;
			this.lblLibrary.Text = GoldfishLanguage.InLibrary;
			this.lblInstrument.Text = GoldfishLanguage.OnInstrument;
			this.btnOK.Content = SquidLanguage.OK;
			this.btnCancel.Content = SquidLanguage.Cancel;

			this.txtMenuItemTemplateStandardTitle.Text = SquidLanguage.TemplateStandardMenuTitle;
			this.txtMenuItemTemplateStandardDescription.Text = SquidLanguage.TemplateStandardMenuDescription;

			this.txtMenuItemTemplateDoseTitle.Text = SquidLanguage.TemplateDoseMenuTitle;
			this.txtMenuItemTemplateDoseDescription.Text = SquidLanguage.TemplateDoseMenuDescription;

			this.lblTechNote.Text = GoldfishLanguage.OpenAcousticFingerprintTechNote;

			this.btnNewTemplate.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_add"))) };
			this.btnCopy.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_copy"))) };
			this.btnEdit.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_edit"))) };
			this.btnRemoveTemplate.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("afp_remove"))) };
			this.btnImportCloud.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("import_cloud"))) };
			this.btnImportFile.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("import_file"))) };
			this.btnFromInstrument.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("from_instrument"))) };
			this.btnExportCloud.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("export_cloud"))) };
			this.btnExportFile.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("export_file"))) };
			this.btnToInstrument.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("to_instrument"))) };

			this.imgTemplateStandard.Source = new BitmapImage(new Uri(ImageManager.GetPath("livedata")));
			this.imgTemplateDose.Source = new BitmapImage(new Uri(ImageManager.GetPath("ln")));

			// Anchors the new-template menu under its button so btnNewTemplate_Click can open it
			// by setting IsOpen.
			this.btnNewTemplate.ContextMenu.Placement = PlacementMode.Bottom;
			this.btnNewTemplate.ContextMenu.PlacementTarget = this.btnNewTemplate;

			// Remove Dose option if system is peak
			if(noiseSystem == NoiseSystem.Peak){
				// Peak systems cannot create dose templates, which is also why
				// btnNewTemplate_Click skips the menu for Peak.
				this.mnuNewTemplatMenu.Items.Remove(this.mnuItemTemplateDose);
			}

			// Create the combined lists
			this.allTemplates = new List<TriggerTemplate>();
			this.libraryTemplates = new ObservableCollection<TriggerTemplate>();
			this.instrumentTemplates = new ObservableCollection<TriggerTemplate>();

			// Assign the 'colleciton' to the list boxes
			this.lstTemplates.ItemsSource = this.libraryTemplates;
			this.lstInstTemplates.ItemsSource = this.instrumentTemplates;

			CommonTasks.AddUpdateTask(this.GetType().Name, "", SquidLanguage.TaskAcousticFingerprintLibrary, "", "acl");
		}

		/// <summary>
		/// Instrument constructor: runs the library constructor first, then formats the instrument
		/// label with the instrument's name, replacing the unformatted text set there.
		/// </summary>
		private TriggerTemplateLibrary(Core core, NoiseSystem noiseSystem, SLM instrument, SettingsStream settings) : this(core, noiseSystem) {
			this.instrument = instrument;
			this.settings = settings;
			this.lblInstrument.Text = string.Format(GoldfishLanguage.OnInstrument, instrument.Name);
		}

		#endregion Constructors

		#region Public Methods
		/// <summary>
		/// Modeless open: the Closed handler clears instance, so a second call while the window is
		/// open does nothing.
		/// </summary>
		public static void Show(Core core, NoiseSystem noiseSystem) {
			if (TriggerTemplateLibrary.instance == null) {
				TriggerTemplateLibrary.instance = new TriggerTemplateLibrary(core, noiseSystem);
				TriggerTemplateLibrary.instance.Closed += new EventHandler(TriggerTemplateLibrary.instance_Closed);
				TriggerTemplateLibrary.instance.Show();
			}
		}

		/// <summary>
		/// Modal open: ShowDialog blocks until the window closes, then instance is cleared here
		/// directly, so no Closed handler is attached.
		/// </summary>
		public static void Show(Core core, NoiseSystem noiseSystem, SLM instrument, SettingsStream settings) {
			if (TriggerTemplateLibrary.instance == null) {
				TriggerTemplateLibrary.instance = new TriggerTemplateLibrary(core, noiseSystem, instrument, settings);
				TriggerTemplateLibrary.instance.ShowDialog();
				TriggerTemplateLibrary.instance = null;
			}
		}

		private static void instance_Closed(object sender, EventArgs e) {
			TriggerTemplateLibrary.instance = null;
		}
		#endregion Public Methods

		#region Private Methods
		// Load the template library and the instrument templates
		private void Window_Loaded(object sender, RoutedEventArgs e) {
			try {
				// Renames any .xml files under TriggerPath to .oafp so the loader, which only
				// looks for .oafp, picks them up; the first failure silently stops the renaming.
				foreach (string file in Directory.GetFiles(core.TriggerPath, "*.xml", SearchOption.AllDirectories)) {
					File.Move(file, Path.ChangeExtension(file, ".oafp"));
				}
			} catch (Exception) {
			}
			LoadLibraryTemplates(core.TriggerPath, allTemplates);
			// allTemplates starts empty, so every loaded template is shown in the library list
			// before instrument templates are moved out of it.
			foreach (TriggerTemplate tt in allTemplates) {
				libraryTemplates.Add(tt);
			}

			if (instrument != null && settings != null && TemplateManager.CheckBeforeLoad(settings)) {
				List<TriggerTemplate> instrumentList = new List<TriggerTemplate>();
				TemplateManager.LoadFromSettings(settings, instrumentList);
				foreach (TriggerTemplate tt in instrumentList) {
					// AddInstrumentTemplate moves a template that equals a library one into the
					// instrument list rather than showing it twice.
					AddInstrumentTemplate(tt);
				}
			} else {
				// Without a usable instrument, the two instrument columns and both labels are
				// hidden, and instrument and settings are nulled so the transfer handlers and
				// btnOK_Click act as library-only.
				this.gridMain.ColumnDefinitions[1].Width = new GridLength(0);
				this.gridMain.ColumnDefinitions[2].Width = new GridLength(0);
				this.lblInstrument.Visibility = Visibility.Collapsed;
				this.lblLibrary.Visibility = Visibility.Collapsed;
				instrument = null;
				settings = null;
			}

			// Disable buttons.
			this.btnToInstrument.IsEnabled = false;
			this.btnFromInstrument.IsEnabled = false;
			this.btnImportCloud.IsEnabled = false;
			this.btnExportCloud.IsEnabled = false;
		}

		/// <summary>
		/// Deserializes every .oafp under path, including subfolders, into templates; a file equal
		/// to one already in the list is deleted from disk, and unreadable or unparseable files are
		/// skipped.
		/// </summary>
		internal static void LoadLibraryTemplates(string path, List<TriggerTemplate> templates) {
			try {
				XmlSerializer xmlSer = new XmlSerializer(typeof(TriggerTemplate));
				foreach (string filename in Directory.GetFiles(path, "*.oafp", SearchOption.AllDirectories)) {
					try {
						StreamReader reader = new StreamReader(filename);
						TriggerTemplate tt = (TriggerTemplate)xmlSer.Deserialize(reader);
						reader.Close();
						reader.Dispose();
						if (templates.Contains(tt)) {
							File.Delete(filename);
						} else {
							templates.Add(tt);
						}
					} catch (InvalidOperationException) {
					} catch (IOException) {
					} catch (UnauthorizedAccessException) {
					}
				}
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}
		}

		/// <summary>
		/// Adds only templates not already in allTemplates, using the template's equality, so the
		/// same file imported twice appears once.
		/// </summary>
		private void AddLibraryTemplate(TriggerTemplate tt) {
			if (allTemplates.Contains(tt) == false) {
				allTemplates.Add(tt);
				libraryTemplates.Add(tt);
			}
		}

		/// <summary>
		/// Puts the template on the instrument side: it is recorded in allTemplates once, shown in
		/// the instrument list, and taken out of the library list if it was there.
		/// </summary>
		private void AddInstrumentTemplate(TriggerTemplate tt) {
			if (allTemplates.Contains(tt) == false) {
				allTemplates.Add(tt);
			}
			instrumentTemplates.Add(tt);
			if (libraryTemplates.Contains(tt)) {
				libraryTemplates.Remove(tt);
			}
		}

		private void btnNewTemplate_Click(object sender, RoutedEventArgs e) {
			// Peak has no dose menu item, so the standard editor opens directly instead of a menu
			// with a single choice.
			if(this.noiseSystem == NoiseSystem.Peak){
				this.mnuItemTemplateStandard_Click(sender, e);
				return;
			}

			btnNewTemplate.ContextMenu.IsOpen = true;
		}

		/// <summary>
		/// Removes from all three lists so the template is neither shown nor rewritten; its file
		/// disappears only when btnOK_Click deletes and rewrites the folder.
		/// </summary>
		private void btnRemoveTemplate_Click(object sender, RoutedEventArgs e) {
			TriggerTemplate tt = GetSelectedTemplate();
			if (tt == null) {
				return;
			}

			allTemplates.Remove(tt);
			libraryTemplates.Remove(tt);
			instrumentTemplates.Remove(tt);
		}

		private void btnEdit_Click(object sender, RoutedEventArgs e) {
			TriggerTemplate tt = GetSelectedTemplate();
			if (tt == null) {
				return;
			}
			TriggerTemplate newTemplate = null;
			if (tt.Type == TemplateType.Dose) {
				// The editor gets a copy, so cancelling leaves the original template unchanged.
				DoseTriggerTemplateEditor editor = new DoseTriggerTemplateEditor(new TriggerTemplate(tt));
				bool? result = editor.ShowDialog();
				if (result.HasValue && result.Value) {
					newTemplate = editor.TTemplate;
				}
			} else {
				TriggerTemplateEditor editor = new TriggerTemplateEditor(new TriggerTemplate(tt));
				bool? result = editor.ShowDialog();
				if (result.HasValue && result.Value) {
					newTemplate = editor.TTemplate;
				}
			}
			// The edit is applied only if the result equals no existing template; an edit that
			// matches another template, or leaves this one equal to itself, changes nothing.
			if (newTemplate != null && allTemplates.Contains(newTemplate) == false) {
				this.allTemplates.Remove(tt);
				this.allTemplates.Add(newTemplate);
				// The replacement is inserted at the old index so the template keeps its place in
				// whichever list box held it, and it stays selected.
				int libIndex = this.libraryTemplates.IndexOf(tt);
				int instIndex = this.instrumentTemplates.IndexOf(tt);
				if (libIndex >= 0) {
					this.libraryTemplates.Remove(tt);
					this.libraryTemplates.Insert(libIndex, newTemplate);
					this.lstTemplates.SelectedItem = newTemplate;
				} else if (instIndex >= 0) {
					this.instrumentTemplates.Remove(tt);
					this.instrumentTemplates.Insert(instIndex, newTemplate);
					this.lstInstTemplates.SelectedItem = newTemplate;
				}
			}
		}

		private void btnCopy_Click(object sender, RoutedEventArgs e) {
			TriggerTemplate tt = this.GetSelectedTemplate();
			if (tt == null) {
				return;
			}

			TriggerTemplate newTT = null;
			TriggerTemplate copyTT = new TriggerTemplate(tt);
			// The prefix keeps the copy from equaling its source by name before the user edits it.
			copyTT.Name = string.Format("Copy of {0}", copyTT.Name);
			// Only LeqPeak systems open the dose editor for dose templates; on other systems every
			// copy uses the standard editor.
			if(this.noiseSystem == NoiseSystem.LeqPeak){
				if(tt.Type == TemplateType.Dose){
					DoseTriggerTemplateEditor editor = new DoseTriggerTemplateEditor(copyTT);
					editor.ShowDialog();
					if(editor.DialogResult.HasValue){
						if(editor.DialogResult.Value){
							newTT = editor.TTemplate;
						}
					}
				}else{
					TriggerTemplateEditor editor = new TriggerTemplateEditor(copyTT);
					editor.ShowDialog();
					if(editor.DialogResult.HasValue){
						if(editor.DialogResult.Value){
							newTT = editor.TTemplate;
						}
					}
				}
			}else {
				TriggerTemplateEditor editor = new TriggerTemplateEditor(copyTT);
				editor.ShowDialog();
				if (editor.DialogResult.HasValue) {
					if (editor.DialogResult.Value) {
						newTT = editor.TTemplate;
					}
				}
			}
			
			if (newTT != null) {
				// A copy that still equals an existing template is rejected with an error and not
				// added.
				if (this.allTemplates.Contains(newTT)) {
					System.Windows.Forms.MessageBox.Show(GoldfishLanguage.TemplateDuplicateError, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				} else {
					this.allTemplates.Add(newTT);
					// New copies always go to the library side, even when the source was on the
					// instrument.
					this.libraryTemplates.Add(newTT);
				}
			}
		}

		private void lstTemplates_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			btnEdit_Click(sender, e);
		}
		private void lstInstTemplates_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			btnEdit_Click(sender, e);
		}

		private void btnUpload_Click(object sender, RoutedEventArgs e) {
		}
		private void btnBrowse_Click(object sender, RoutedEventArgs e) {
		}

		private void btnFromInstrument_Click(object sender, RoutedEventArgs e) {
			if (instrument == null || lstInstTemplates.SelectedItem == null) {
				return;
			}
			// Only the view lists change; allTemplates already holds the template, and
			// instrumentTemplates is saved to the instrument on OK.
			TriggerTemplate tt = (TriggerTemplate)lstInstTemplates.SelectedItem;
			instrumentTemplates.Remove(tt);
			libraryTemplates.Add(tt);
		}
		private void btnToInstrument_Click(object sender, RoutedEventArgs e) {
			if (instrument == null || lstTemplates.SelectedItem == null) {
				return;
			}
			TriggerTemplate tt = (TriggerTemplate)lstTemplates.SelectedItem;
			libraryTemplates.Remove(tt);
			instrumentTemplates.Add(tt);
		}

		private void btnImportFile_Click(object sender, RoutedEventArgs e) {
			System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
			dlg.DefaultExt = "oafp";
			dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			dlg.Filter = "OAFP Files|*.oafp";
			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK){
				// The chosen file is copied into TriggerPath and, since this window is open, added
				// to its library list through Refresh.
				ImportTriggerTemplate(dlg.FileName, this.core);
			}
		}

		private void btnExportFile_Click(object sender, RoutedEventArgs e) {
			TriggerTemplate tt = this.GetSelectedTemplate();
			if (tt == null) {
				return;
			}
			System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
			dlg.DefaultExt = "oafp";
			dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			dlg.Filter = "OAFP Files|*.oafp";
			if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK){
				try {
					// Writes the selected template to the chosen path; write and permission errors
					// are ignored without a message.
					XmlSerializer xmlSer = new XmlSerializer(typeof(TriggerTemplate));
					StreamWriter writer = new StreamWriter(dlg.FileName);
					xmlSer.Serialize(writer, tt);
					writer.Close();
					writer.Dispose();
				} catch (IOException) {
				} catch (UnauthorizedAccessException) {
				}
			}
		}

		public static void ImportTriggerTemplate(string trigger, Core core) {
			if (trigger.StartsWith("trigger://")) {
				string url = trigger.Replace("trigger://", "https://");
				try {
					// The path is built by concatenation, so TriggerPath must end with a directory
					// separator for the file to land inside that folder.
					string filename = core.TriggerPath + Path.GetRandomFileName() + ".oafp";
					using (WebClient wc = new WebClient()) {
						wc.DownloadFile(url, filename);
					}
					// The success message is shown before Refresh parses the file, so a file that
					// fails to parse is still reported as ready.
					System.Windows.Forms.MessageBox.Show(GoldfishLanguage.AFPDownloadReady, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
					Refresh(filename);
				} catch (Exception ex) {
					Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					System.Windows.Forms.MessageBox.Show(GoldfishLanguage.AFPFailed, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				}
			} else if (File.Exists(trigger)) {
				try {
					string filename = core.TriggerPath + Path.GetRandomFileName() + ".oafp";
					File.Copy(trigger, filename);
					System.Windows.Forms.MessageBox.Show(GoldfishLanguage.AFPImportReady, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
					Refresh(filename);
				} catch (Exception ex) {
					Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					System.Windows.Forms.MessageBox.Show(GoldfishLanguage.AFPFailed, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				}
			} else {
				System.Windows.Forms.MessageBox.Show(GoldfishLanguage.AFPFailed, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Adds a newly imported file's template to the open window, subject to
		/// AddLibraryTemplate's duplicate check; with no window open, the file only waits on disk.
		/// </summary>
		private static void Refresh(string localFile) {
			if (TriggerTemplateLibrary.instance != null) {
				XmlSerializer xmlSer = new XmlSerializer(typeof(TriggerTemplate));
				try {
					StreamReader reader = new StreamReader(localFile);
					TriggerTemplate tt = (TriggerTemplate)xmlSer.Deserialize(reader);
					reader.Close();
					reader.Dispose();
					TriggerTemplateLibrary.instance.AddLibraryTemplate(tt);
				} catch (InvalidOperationException) {
				} catch (IOException) {
				} catch (UnauthorizedAccessException) {
				}
			}
		}

		private void mnuItemTemplateStandard_Click(object sender, RoutedEventArgs e) {
			TriggerTemplate tt = new TriggerTemplate();
			
			// if Leq/Peak, set to  version B and remove event link
			if(this.noiseSystem == NoiseSystem.LeqPeak){
				tt.IsVersionB = true;
				tt.ActionMarker = false;
			}

			// If peak set remove event link
			if(this.noiseSystem == NoiseSystem.Peak){
				tt.ActionEvent = false;
			}

			TriggerTemplateEditor ttEditor = new TriggerTemplateEditor(tt);
			ttEditor.ShowDialog();

			if (ttEditor.DialogResult.HasValue) {
				if (ttEditor.DialogResult.Value) {
					if (this.allTemplates.Contains(ttEditor.TTemplate)) {
						System.Windows.Forms.MessageBox.Show(GoldfishLanguage.TemplateDuplicateError, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
					} else {
						this.allTemplates.Add(ttEditor.TTemplate);
						this.libraryTemplates.Add(ttEditor.TTemplate);
					}
				}
			}
		}

		private void mnuItemTemplateDose_Click(object sender, RoutedEventArgs e) {
			// Dose templates get no system-specific defaults.
			DoseTriggerTemplateEditor ttEditor = new DoseTriggerTemplateEditor(new TriggerTemplate());
			ttEditor.ShowDialog();
			if (ttEditor.DialogResult.HasValue) {
				if (ttEditor.DialogResult.Value) {
					if (this.allTemplates.Contains(ttEditor.TTemplate)) {
						System.Windows.Forms.MessageBox.Show(GoldfishLanguage.TemplateDuplicateError, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
					} else {
						this.allTemplates.Add(ttEditor.TTemplate);
						this.libraryTemplates.Add(ttEditor.TTemplate);
					}
				}
			}
		}

		/// <summary>
		/// Library selection wins; the selection handlers clear the other list, so normally at most
		/// one list box has a selection.
		/// </summary>
		private TriggerTemplate GetSelectedTemplate() {
			if (lstTemplates.SelectedItem != null) {
				return lstTemplates.SelectedItem as TriggerTemplate;
			} else if (lstInstTemplates.SelectedItem != null) {
				return lstInstTemplates.SelectedItem as TriggerTemplate;
			} else {
				return null;
			}
		}

		

		private void lstInstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (lstInstTemplates.SelectedItem != null) {
				btnFromInstrument.IsEnabled = true;
				// Clearing the other list raises its SelectionChanged, which in turn disables that
				// list's transfer button.
				lstTemplates.SelectedItem = null;
			} else {
				btnFromInstrument.IsEnabled = false;
			}
		}

		private void lstTemplates_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (lstTemplates.SelectedItem != null) {
				btnToInstrument.IsEnabled = true;
				lstInstTemplates.SelectedItem = null;
			} else {
				btnToInstrument.IsEnabled = false;
			}
		}

		private void btnOK_Click(object sender, RoutedEventArgs e) {
			if (instrument != null) {
				// The instrument is saved first; if TemplateManager refuses, the method returns
				// before any file is touched and the window stays open.
				if (TemplateManager.CheckBeforeSave(settings, instrumentTemplates)) {
					TemplateManager.SaveToSettings(settings, instrumentTemplates);
				} else {
					return;
				}
			}

			// Saving is delete-then-rewrite: every .oafp under TriggerPath, including subfolders,
			// is removed first. A template that fails to write below is then gone from disk, so
			// the user is told and the window stays open with the templates still in memory.
			try {
				foreach (String file in Directory.GetFiles(core.TriggerPath, "*.oafp", SearchOption.AllDirectories)) {
					File.Delete(file);
				}
			} catch (ArgumentException) {
				// This isn't crucial so don't freak out the user.
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}

			bool writeFailed = false;
			try {
				XmlSerializer xmlSer = new XmlSerializer(typeof(TriggerTemplate));
				// The index suffix keeps file names distinct when names collide after cleanup: a
				// template named a:b at position 2 becomes a_b_2.oafp, or a_b_2.oafp and
				// a_b_3.oafp for two such names in a row.
				int i = 1;
				foreach (TriggerTemplate tt in allTemplates) {
					try {
						String filename = tt.Name;
						foreach (char x in Path.GetInvalidFileNameChars()) {
							filename = filename.Replace(x, '_');
						}
						StreamWriter writer = new StreamWriter(core.TriggerPath + filename + "_" + i.ToString() + ".oafp");
						xmlSer.Serialize(writer, tt);
						writer.Close();
						writer.Dispose();
					} catch (IOException ex) {
						Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
						writeFailed = true;
					} catch (UnauthorizedAccessException ex) {
						Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
						writeFailed = true;
					}
					// Incremented even after a failed write, so each number stays tied to the
					// template's position in allTemplates.
					i++;
				}
			} catch (ArgumentException) {
			} catch (IOException) {
			} catch (UnauthorizedAccessException) {
			}

			if (writeFailed) {
				System.Windows.Forms.MessageBox.Show(GoldfishLanguage.AFPFailed, SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				return;
			}

			this.Close();
		}

		/// <summary>
		/// Closes without saving; deleted, moved or new templates are discarded, though files
		/// already imported into TriggerPath stay there.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e) {
			this.Close();
		}

		private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			try {
				// Opens the address through the shell's default handler; a failure to launch it
				// shows the address so the user can open it by hand.
				System.Diagnostics.Process.Start(TECHNOTE_URL);
			} catch (Win32Exception) {
				System.Windows.Forms.MessageBox.Show(string.Format(GoldfishLanguage.OpenAFPTechNoteError, TECHNOTE_URL), SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			} catch (IOException) {
				System.Windows.Forms.MessageBox.Show(string.Format(GoldfishLanguage.OpenAFPTechNoteError, TECHNOTE_URL), SquidLanguage.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}
		#endregion Private Methods

	}
}
