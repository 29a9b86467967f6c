using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;

using WinForms = System.Windows.Forms;

namespace SolvoZo.Goldfish.Client.Organisation
{
	/// <summary>
	/// A dialog for editing and creating sites.
	/// </summary>
	public partial class EditPlace : Window
	{
		/// <summary>
		/// Edits are written straight into the place object as the user types, so the caller's
		/// instance changes before OK is pressed.
		/// </summary>
		private GoldfishCore core;
		private bool create;
		/// <summary>
		/// The backup is set only in edit mode. It is the snapshot Cancel restores from.
		/// </summary>
		private Place place, backup;
		private ErrorProvider ep;

		/// <summary>
		/// The site that was edited or created or <c>null</c> if the user cancelled.
		/// </summary>
		public Place Place
		{
			get { return this.place; }
		}

		/// <summary>
		/// Creates a new site edit dialog.
		/// </summary>
		public EditPlace(GoldfishCore core) : base()
		{
			// Must run before any control is touched, since the named controls exist only after
			// it.
			this.InitializeComponent();


			this.core = core;
			this.create = true;
			// Create mode works on a fresh Place, which reaches the core only through AddPlace on
			// OK.
			this.place = new Place();
			this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
			Title = Goldfish.Languages.Language.Place;
			this.btnOK.Content = Squid.Languages.Language.OK;
			this.btnCancel.Content = Squid.Languages.Language.Cancel;
			this.lblBuilding.Content = Goldfish.Languages.Language.Building;
			this.lblName.Content = Squid.Languages.Language.Name;
			this.lblSite.Content = Goldfish.Languages.Language.Site;
			this.lblLat.Content = Squid.Languages.Language.Latitude;
			this.lblLong.Content = Squid.Languages.Language.Longitude;
			this.lblNotes.Content = Squid.Languages.Language.Notes;
			this.btnPicture.Content = Goldfish.Languages.Language.ChangePicture;
			this.imgPicture.ToolTip = Goldfish.Languages.Language.ClickToEnlarge;
			this.ep = new ErrorProvider();
		}

		/// <summary>
		/// Creates a new site edit dialog.
		/// </summary>
		public EditPlace(GoldfishCore core, Place place) : this(core)
		{
			// The chained constructor has already set create to true and made a throwaway Place.
			// Both are overwritten here.
			this.create = false;
			this.place = place;
			// The snapshot is taken before Window_Loaded fills the textboxes. Their TextChanged
			// handlers write into place, so a later copy could hold edited values.
			this.backup = new Place(place);
		}


		/////	EVENT HANDLERS	  ////////////////////////////////////////////


		/// <summary>
		/// When the window is loaded, the textboxes are filled with any
		/// existing information from the Site.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Assigning Text raises TextChanged, which writes the same value back into place.
			txtName.Text = place.Name;
			txtBuilding.Text = place.Building;
			txtSite.Text = place.Site;
			txtNotes.Text = place.Notes;
			// With no location both boxes stay empty, so LatLongChanged fails every format and
			// Location stays null.
			if (place.Location != null)
			{
				txtLat.Text = place.Location.LatitudeDegMinSec;
				txtLong.Text = place.Location.LongitudeDegMinSec;
			}
			imgPicture.Source = this.place.PictureThumbnail;
			// The XAML default Stretch=None shows a placeholder at natural size. Only a real
			// picture is scaled into the 120x90 frame.
			if (place.Picture != null)
				imgPicture.Stretch = Stretch.Uniform;
			txtName.Focus();
		}

		/// <summary>
		/// Updates/adds a site and closes the window.
		/// </summary>
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			// Clears errors left from an earlier attempt before validating again.
			ep.ClearAll();

			// Only the name is required. A name of spaces has a non-zero length and passes.
			if (txtName.Text.Length == 0)
				ep.DisplayError(txtName, Squid.Languages.Language.Input_NotBlank);
			else
			{
				bool succeed;
				if (this.create)
					succeed = this.core.AddPlace(place);
				else
					succeed = this.core.UpdatePlace(place);

				// If saving fails the window stays open and place keeps the edits.
				if (succeed)
				{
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
			// In create mode there is nothing to restore, because the new place was never handed
			// to the core.
			if (!this.create)
			{
				this.place.Name = this.backup.Name;
				this.place.Building = this.backup.Building;
				this.place.Site = this.backup.Site;
				this.place.Notes = this.backup.Notes;
				this.place.Picture = this.backup.Picture;
				this.place.Location = this.backup.Location;
			}
			this.DialogResult = false;
			this.Close();
		}

		/// <summary>
		/// The name of the site has changed.
		/// </summary>
		private void txtName_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.place.Name = this.txtName.Text;
		}

		/// <summary>
		/// The building has changed.
		/// </summary>
		private void txtBuilding_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.place.Building = this.txtBuilding.Text;
		}

		/// <summary>
		/// The site has changed.
		/// </summary>
		private void txtSite_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.place.Site = this.txtSite.Text;
		}

		/// <summary>
		/// The latitude has changed.
		/// </summary>
		private void txtLat_TextChanged(object sender, TextChangedEventArgs e)
		{
			LatLongChanged();
		}

		/// <summary>
		/// The longitude has changed.
		/// </summary>
		private void txtLong_TextChanged(object sender, TextChangedEventArgs e)
		{
			LatLongChanged();
		}

		/// <summary>
		/// Updates the site's location if the user has entered values in the
		/// correct format.
		/// </summary>
		private void LatLongChanged()
		{
			//check for decimal degrees
			try
			{
				// Formats are tried from the plainest to the most specific. The first that parses
				// for both boxes wins, e.g. "51.5" and "-0.12" as decimal degrees. If none parses,
				// Location keeps its last good value. While one box is half typed, the pair from
				// before that keystroke remains.
				place.Location = new GpsPosition(decimal.Parse(txtLat.Text),
					decimal.Parse(txtLong.Text));
				return;
			}
			catch (ArgumentException) { }
			catch (FormatException) { }

			//check for degrees-minutes-seconds
			try
			{
				place.Location = GpsPosition.FromDegMinSec(txtLat.Text,
					txtLong.Text);
				return;
			}
			catch (ArgumentException) { }
			catch (FormatException) { }

			//check for degrees-minutes
			try
			{
				place.Location = GpsPosition.FromDegMin(txtLat.Text, txtLong.Text);
			}
			catch (ArgumentException) { }
			catch (FormatException) { }
		}

		/// <summary>
		/// The notes about the site have changed.
		/// </summary>
		private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
		{
			this.place.Notes = this.txtNotes.Text;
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
					place.Picture = MeasurementPicture.ResizeImage(File.ReadAllBytes(dlg.FileName), 1000);
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
				imgPicture.Source = this.place.PictureThumbnail;
				// Set even when the read failed, so the current picture is scaled into the frame.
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
			// With StaysOpen off, a click outside closes the popup. The MouseUp handler also
			// closes it on a click on the image itself.
			popup.StaysOpen = false;

			Image img = new Image();
			img.Source = place.PictureFull;
			img.MouseUp += delegate(object s, MouseButtonEventArgs e1)
			{
				popup.IsOpen = false;
			};

			StackPanel panel = new StackPanel();
			// Fills any transparent areas of the picture with white.
			panel.Background = Brushes.White;
			panel.Children.Add(img);

			popup.Child = panel;
			popup.IsOpen = true;
		}
	}
}
