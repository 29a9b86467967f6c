using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;
using System.IO;

using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish.Client.Organisation
{
    /// <summary>
    /// Interaction logic for EditProject.xaml
    /// </summary>
    public partial class EditProject : Window
	{
		private GoldfishCore core;
		private bool create;
		/// <summary>
		/// As with places, edits go straight into project. The backup exists only in edit mode.
		/// </summary>
		private Project project, backup;
		private ErrorProvider ep;

		/// <summary>
		/// The project that was edited or created or <c>null</c> if the user cancelled.
		/// </summary>
		public Project Project
		{
			get { return this.project; }
		}

		/// <summary>
		/// Creates a new project edit dialog.
		/// </summary>
		public EditProject(GoldfishCore core) : base()
		{
			InitializeComponent();

			this.core = core;
			this.create = true;
			this.project = new Project();
			this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
			// The top-level button shows the "remove" image as its content.
			Image img = new Image();
			img.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
			this.btnTopLevel.Content = img;
			Title = Goldfish.Languages.Language.Project;
			this.btnOK.Content = Squid.Languages.Language.OK;
			this.btnCancel.Content = Squid.Languages.Language.Cancel;
			this.lblName.Content = Squid.Languages.Language.Name;
			this.lblSubProject.Content = Goldfish.Languages.Language.SubProjectOf;
			this.lblNotes.Content = Squid.Languages.Language.Notes;
			this.btnTopLevel.ToolTip = Goldfish.Languages.Language.MakeTopLevel;
			this.btnPicture.Content = Goldfish.Languages.Language.ChangePicture;
			this.imgPicture.ToolTip = Goldfish.Languages.Language.ClickToEnlarge;
			this.ep = new ErrorProvider();

		}

		/// <summary>
		/// Creates a new project edit dialog.
		/// </summary>
		public EditProject(GoldfishCore core, Project project) : this(core)
		{
			this.create = false;
			this.project = project;
			// Snapshot taken before Window_Loaded fills the controls, whose handlers write into
			// project.
			this.backup = new Project(project);
		}


		/////	EVENT HANDLERS		/////////////////////////////////////////////


		/// <summary>
		/// When the window is loaded, the textboxes are filled with any
		/// existing information from the project.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// fill the sub-projects combobox with all the projects,
			// except the one currently being edited (if we are)
			List<Project> projects = new List<Project>(this.core.Projects);
			// Drops the edited project so it cannot be picked as its own parent. In create mode
			// the new project is not in the list and nothing is removed.
			projects.Remove(this.project);
			this.cmbParent.ItemsSource = projects;

			this.txtName.Text = this.project.Name;
			this.txtNotes.Text = this.project.Notes;

			// This raises SelectionChanged, which writes the same parent back. A null parent
			// selects nothing, and the handler ignores that.
			this.cmbParent.SelectedItem = this.project.Parent;
			this.imgPicture.Source = this.project.PictureThumbnail;
			if (this.project.Picture != null)
				this.imgPicture.Stretch = Stretch.Uniform;
			this.txtName.Focus();
		}

		/// <summary>
		/// Updates/adds a project and closes the window.
		/// </summary>
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			ep.ClearAll();

			if (this.txtName.Text.Length == 0)
				ep.DisplayError(this.txtName, Squid.Languages.Language.Input_NotBlank);
			else
			{
				bool succeed;
				if (this.create)
					succeed = this.core.AddProject(this.project);
				else
					succeed = this.core.UpdateProject(this.project);

				if (succeed)
				{
					// filter the project for recursion
					GoldfishCore.FilterRecursiveProjects(this.project, null);

					// close the window
					this.DialogResult = true;
					this.Close();
				}
			}
		}

		/// <summary>
		/// Closes the window discarding any changes.
		/// </summary>
		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			if (!this.create)
			{
				this.project.Name = this.backup.Name;
				this.project.Notes = this.backup.Notes;
				// ParentId and Parent are kept in step everywhere in this class, so both are
				// restored together.
				this.project.ParentId = this.backup.ParentId;
				this.project.Parent = this.backup.Parent;
				this.project.Picture = this.backup.Picture;
			}
			this.DialogResult = false;
			this.Close();
		}

		/// <summary>
		/// The name of the project has changed.
		/// </summary>
		private void txtName_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.project.Name = this.txtName.Text;
		}

		/// <summary>
		/// The notes about the project have changed.
		/// </summary>
		private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.project.Notes = this.txtNotes.Text;
		}

		/// <summary>
		/// The selected parent has changed.
		/// </summary>
		private void cmbParent_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A null selection is ignored so that clearing the box from code does not undo a
			// top-level reset.
			if (this.cmbParent.SelectedItem != null &&
				this.cmbParent.SelectedItem is Project)
			{
				Project newParent = (Project)this.cmbParent.SelectedItem;

				// prevents a project from becoming its own parent
				if (newParent.Id == this.project.Id)
				{
					this.cmbParent.SelectedItem = null;
					// ParentId 0 together with a null Parent marks a top-level project, the same
					// state btnTopLevel_Click sets.
					this.project.ParentId = 0;
					this.project.Parent = null;
				}
				else
				{
					this.project.ParentId = newParent.Id;
					this.project.Parent = newParent;
				}
			}
		}

		/// <summary>
		/// The user has pressed the top level button.
		/// </summary>
		private void btnTopLevel_Click(object sender, RoutedEventArgs e)
		{
			// Clearing the selection raises SelectionChanged, which ignores null. The parent is
			// therefore cleared here explicitly.
			this.cmbParent.SelectedItem = null;
			this.project.ParentId = 0;
			this.project.Parent = null;
		}

		/// <summary>
		/// The user has pressed the change image button.
		/// </summary>
		private void btnPicture_Click(object sender, RoutedEventArgs e)
		{
			WinForms.OpenFileDialog dlg = new WinForms.OpenFileDialog();
			dlg.Filter = Squid.Languages.Language.SaveImageFilter;
			dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if (dlg.ShowDialog() == WinForms.DialogResult.OK)
			{
				try
				{
					// set the new image and resize it
					project.Picture = MeasurementPicture.ResizeImage(File.ReadAllBytes(dlg.FileName), 1000);
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
				imgPicture.Source = this.project.PictureThumbnail;
				this.imgPicture.Stretch = Stretch.Uniform;
			}
		}

		/// <summary>
		/// A mouse has been clicked on the image.
		/// </summary>
		private void imgPicture_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Popup popup = new Popup();
			popup.Placement = PlacementMode.MousePoint;
			// Closes on a click outside. The MouseUp handler also closes it on a click on the
			// picture.
			popup.StaysOpen = false;

			Image img = new Image();
			img.Source = project.PictureFull;
			img.MouseUp += delegate(object s, MouseButtonEventArgs e1)
			{
				popup.IsOpen = false;
			};

			StackPanel panel = new StackPanel();
			panel.Background = Brushes.White;
			panel.Children.Add(img);

			popup.Child = panel;
			popup.IsOpen = true;
		}
	}
}
