/*
 * Runs a WPF dialog that edits a CoverPageSettings object supplied by the caller. On load, the
 * dialog fills its controls from Settings. The OK handler writes the controls back into that same
 * object and returns true, while Cancel returns false and leaves it unchanged. Picked image paths
 * are kept in fields until OK, so removing or changing a picture has no effect on Settings if the
 * dialog is cancelled. A help popup lists placeholder tokens, and clicking a token copies it into
 * whichever text box last had keyboard focus.
 */
using System;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Languages;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Goldfish.Client.Reports
{
	/// <summary>
	/// Holds the chosen layout number and the texts and image paths for a cover page. Layout 0 is
	/// shown as "None", and 1 to 3 are the pictured layouts. The text fields may contain brace
	/// tokens such as {ReportName}, which are listed in the dialog's help.
	/// </summary>
	public class CoverPageSettings
	{
		public int SelectedLayout { get; set; }
		public string Title { get; set; }
		public string SubTitle { get; set; }
		public string Description { get; set; }
		public string Header { get; set; }
		public string Footer { get; set; }
		public string Main { get; set; }
		public string Logo1 { get; set; }
		public string Logo2 { get; set; }

		/// <summary>
		/// Defaults are no layout, token texts for every text field, and null for every image path.
		/// </summary>
		public CoverPageSettings()
		{
			SelectedLayout = 0;
			Title = "{ReportName}";
			SubTitle = "{ReportTitle}";
			Description = "{ReportDescription}";
			Header = "{TextDate}";
			Footer = "{NoiseTools}";
			Main = null;
			Logo1 = null;
			Logo2 = null;
		}
	}

	public partial class ConfigureCoverPage : Window
	{
		/// <summary>
		/// When true, the help list leaves out the three report-specific tokens.
		/// </summary>
		bool combinedMode;
		/// <summary>
		/// Image paths held until OK copies them into Settings. Null means no image is chosen.
		/// </summary>
		string mainImage;
		string logo1Image;
		string logo2Image;
		/// <summary>
		/// The text box that receives a clicked help token. It stays null until some box gets
		/// focus, and until then token clicks do nothing.
		/// </summary>
		TextBox lastFocused;

		public ConfigureCoverPage(bool combinedMode)
		{
			InitializeComponent();
			this.combinedMode = combinedMode;
		}

		#region Properties
		/// <summary>
		/// Must be set before the window loads, because Window_Loaded reads it without a null
		/// check.
		/// </summary>
		public CoverPageSettings Settings { get; set; }
		#endregion

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Title = SolvoZo.Goldfish.Languages.Language.ConfigureCoverPage;
			Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
			lblSelect.Text = SolvoZo.Goldfish.Languages.Language.SelectCoverPage;
			lblText.Text = SolvoZo.Goldfish.Languages.Language.Text;
			lblImages.Text = SolvoZo.Goldfish.Languages.Language.Images;

			radLayout0.Content = SolvoZo.Squid.Languages.Language.None;
			radLayout1.Content = string.Format(SolvoZo.Goldfish.Languages.Language.LayoutX, 1);
			radLayout2.Content = string.Format(SolvoZo.Goldfish.Languages.Language.LayoutX, 2);
			radLayout3.Content = string.Format(SolvoZo.Goldfish.Languages.Language.LayoutX, 3);

			lblHelpDescription.Text = SolvoZo.Goldfish.Languages.Language.CPHelpDescription;
			// In combined mode the {ReportTitle}, {ReportName} and {ReportDescription} tokens are
			// not offered.
			if (!combinedMode)
			{
				AddHelp("{ReportTitle}", SolvoZo.Goldfish.Languages.Language.CPReportTitleDescription);
				AddHelp("{ReportName}", SolvoZo.Goldfish.Languages.Language.CPReportNameDescription);
				AddHelp("{ReportDescription}", SolvoZo.Goldfish.Languages.Language.CPReportDescDescription);
			}
			AddHelp("{AnalyzerPlus}", string.Format(SolvoZo.Goldfish.Languages.Language.CPNoiseToolsDescription, "Northwind Acoustics SoundSuite"));
			// Each date description embeds today's date in the format it describes, so the help
			// shows a live example.
			AddHelp("{TextDate}", string.Format(SolvoZo.Goldfish.Languages.Language.CPTextDateDescription, System.DateTime.Now.ToString("dddd dd MMMM yyyy")));
			AddHelp("{ShortDate}", string.Format(SolvoZo.Goldfish.Languages.Language.CPShortDateDescription, System.DateTime.Now.ToShortDateString()));
			AddHelp("{LongDate}", string.Format(SolvoZo.Goldfish.Languages.Language.CPLongDateDescription, System.DateTime.Now.ToLongDateString()));
			
			imgLayout1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("coverlayout1")));
			imgLayout2.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("coverlayout2")));
			imgLayout3.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("coverlayout3")));
			btnRemoveMain.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("remove"))) };
			btnRemove1.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("remove"))) };
			btnRemove2.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("remove"))) };
			btnHelp.Content = new Image() { Source = new BitmapImage(new Uri(ImageManager.GetPath("help"))) };
			btnChange.Content = SolvoZo.Goldfish.Languages.Language.ChangePicture;
			btnChange2.Content = SolvoZo.Goldfish.Languages.Language.ChangePicture;
			btnChange3.Content = SolvoZo.Goldfish.Languages.Language.ChangePicture;
			btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
			btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;

			lblTitle.TextDecorations = SetTextUnderline(Colors.Black);
			lblSubTitle.TextDecorations = SetTextUnderline(Color.FromRgb(105, 105, 105));
			lblDescription.TextDecorations = SetTextUnderline(Color.FromRgb(192, 192, 192));
			lblMain.TextDecorations = SetTextUnderline(Color.FromRgb(73, 128, 255));
			lblLogo1.TextDecorations = SetTextUnderline(Color.FromRgb(255, 56, 56));
			lblLogo2.TextDecorations = SetTextUnderline(Color.FromRgb(46, 227, 46));

			// Layout 0 is checked first so that a SelectedLayout with no matching radio button
			// still leaves a valid choice.
			radLayout0.IsChecked = true;
			foreach (FrameworkElement child in pnlLayouts.Children)
			{
				if (child is RadioButton && child.Name.StartsWith("radLayout"))
				{
					// "radLayout" has nine characters, so Substring(9) keeps only the number. For
					// example, "radLayout2" gives 2, which is then compared with SelectedLayout.
					int layout = int.Parse(child.Name.Substring(9));
					if (layout == Settings.SelectedLayout)
					{
						((RadioButton)child).IsChecked = true;
						break;
					}
				}
			}

			// A stored {NoiseTools} footer is rewritten to {AnalyzerPlus} before display, so the
			// box shows the token that the help list offers.
			if (Settings.Footer == "{NoiseTools}")
				Settings.Footer = "{AnalyzerPlus}";
			txtTitle.Text = Settings.Title;
			txtSubTitle.Text = Settings.SubTitle;
			txtDescription.Text = Settings.Description;
			txtHeader.Text = Settings.Header;
			txtFooter.Text = Settings.Footer;

			// An image is loaded only when its path is non-empty and the file still exists.
			// Otherwise the field stays null, and OK will store null, dropping a missing file from
			// Settings.
			if (Settings.Main != null && Settings.Main.Length > 0 && System.IO.File.Exists(Settings.Main))
			{
				mainImage = Settings.Main;
				image1.Source = new BitmapImage(new Uri(mainImage));
			}
			if (Settings.Logo1 != null && Settings.Logo1.Length > 0 && System.IO.File.Exists(Settings.Logo1))
			{
				logo1Image = Settings.Logo1;
				image2.Source = new BitmapImage(new Uri(logo1Image));
			}
			if (Settings.Logo2 != null && Settings.Logo2.Length > 0 && System.IO.File.Exists(Settings.Logo2))
			{
				logo2Image = Settings.Logo2;
				image3.Source = new BitmapImage(new Uri(logo2Image));
			}

			// Each remove button is enabled only while its picture is showing.
			btnRemoveMain.IsEnabled = image1.Source != null;
			btnRemove1.IsEnabled = image2.Source != null;
			btnRemove2.IsEnabled = image3.Source != null;
		}


		/// <summary>
		/// Adds a bold, clickable token line followed by its wrapped description to the help panel.
		/// Only the token line is hooked to TextItem_MouseLeftButtonUp.
		/// </summary>
		private void AddHelp(string title, string description)
		{
			TextBlock lblTitle = new TextBlock() { Margin = new Thickness(3), FontWeight = FontWeights.Bold };
			lblTitle.Text = title;
			lblTitle.MouseLeftButtonUp += new MouseButtonEventHandler(TextItem_MouseLeftButtonUp);
			pnlHelpContent.Children.Add(lblTitle);
			TextBlock lblDescription = new TextBlock() { Margin = new Thickness(5), TextWrapping = TextWrapping.Wrap };
			lblDescription.Text = description;
			pnlHelpContent.Children.Add(lblDescription);
		}

		/// <summary>
		/// Builds an underline drawn with a pen of width 4, scaled by the font's recommended
		/// thickness and offset 3 below the text. Each field label gets its own colour this way.
		/// </summary>
		private TextDecorationCollection SetTextUnderline(Color colour)
		{

			Brush brush = new SolidColorBrush(colour);
			TextDecoration u = new TextDecoration();
			u.Location = TextDecorationLocation.Underline;
			u.Pen = new Pen(brush, 4);
			u.PenThicknessUnit = TextDecorationUnit.FontRecommended;
			u.PenOffset = 3;
			TextDecorationCollection textDecCol = new TextDecorationCollection { u };
			return textDecCol;
		}


		/// <summary>
		/// OK handler. It resets the layout to 0, then takes the number from the first checked
		/// radio button, read the same way as in Window_Loaded. It copies every text box and the
		/// three image fields into Settings, and setting DialogResult closes the dialog with true.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Settings.SelectedLayout = 0;
			foreach (FrameworkElement child in pnlLayouts.Children)
			{
				if (child is RadioButton && child.Name.StartsWith("radLayout"))
				{
					if (((RadioButton)child).IsChecked.Value)
					{
						int layout = int.Parse(child.Name.Substring(9));
						Settings.SelectedLayout = layout;
						break;
					}
				}
			}
			Settings.Title = txtTitle.Text;
			Settings.SubTitle = txtSubTitle.Text;
			Settings.Description = txtDescription.Text;
			Settings.Header = txtHeader.Text;
			Settings.Footer = txtFooter.Text;
			Settings.Main = mainImage;
			Settings.Logo1 = logo1Image;
			Settings.Logo2 = logo2Image;
			DialogResult = true;
		}

		/// <summary>
		/// Cancel handler. Settings is not touched, so the caller keeps its previous values.
		/// </summary>
		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		/// <summary>
		/// Clicking a layout's preview border checks the matching radio button, which lets
		/// LayoutChanged run.
		/// </summary>
		private void Border1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			radLayout1.IsChecked = true;
		}

		private void Border2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			radLayout2.IsChecked = true;
		}

		private void Border3_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			radLayout3.IsChecked = true;
		}

		/// <summary>
		/// Clears both the stored path and the preview, so OK will save null for this image.
		/// </summary>
		private void btnRemoveMain_Click(object sender, RoutedEventArgs e)
		{
			mainImage = null;
			image1.Source = null;
			btnRemoveMain.IsEnabled = image1.Source != null;
		}

		private void btnRemove1_Click(object sender, RoutedEventArgs e)
		{
			logo1Image = null;
			image2.Source = null;
			btnRemove1.IsEnabled = image2.Source != null;
		}

		private void btnRemove2_Click(object sender, RoutedEventArgs e)
		{
			logo2Image = null;
			image3.Source = null;
			btnRemove2.IsEnabled = image3.Source != null;
		}

		/// <summary>
		/// Lets the user pick a png, jpg or bmp file from the Documents folder. The path is stored
		/// before loading. If loading throws NotSupportedException or IOException, the path is set
		/// to an empty string and the preview is left as it was. If the dialog is cancelled,
		/// nothing changes.
		/// </summary>
		private void btnChange_Click(object sender, RoutedEventArgs e)
		{
			var openDlg = new System.Windows.Forms.OpenFileDialog();
			openDlg.DefaultExt = ".jpg";
			openDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			openDlg.Filter = "Images|*.png;*.jpg;*.bmp";
			var dlgResult = openDlg.ShowDialog();
			if (dlgResult == System.Windows.Forms.DialogResult.OK)
			{
				mainImage = openDlg.FileName;
				try
				{
					image1.Source = new BitmapImage(new Uri(mainImage));
				}
				catch (NotSupportedException)
				{
					mainImage = "";
				}
				catch (System.IO.IOException)
				{
					mainImage = "";
				}
			}
			// Recomputed whatever the dialog result, so the button matches whether a preview is
			// showing.
			btnRemoveMain.IsEnabled = image1.Source != null;
		}

		/// <summary>
		/// Same flow as btnChange_Click, but for the first logo, image2 and btnRemove1.
		/// </summary>
		private void btnChange2_Click(object sender, RoutedEventArgs e)
		{
			var openDlg = new System.Windows.Forms.OpenFileDialog();
			openDlg.DefaultExt = ".jpg";
			openDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			openDlg.Filter = "Images|*.png;*.jpg;*.bmp";
			var dlgResult = openDlg.ShowDialog();
			if (dlgResult == System.Windows.Forms.DialogResult.OK)
			{
				logo1Image = openDlg.FileName;
				try
				{
					image2.Source = new BitmapImage(new Uri(logo1Image));
				}
				catch (NotSupportedException)
				{
					logo1Image = "";
				}
				catch (System.IO.IOException)
				{
					logo1Image = "";
				}
			}
			btnRemove1.IsEnabled = image2.Source != null;
		}

		/// <summary>
		/// Same flow as btnChange_Click, but for the second logo, image3 and btnRemove2.
		/// </summary>
		private void btnChange3_Click(object sender, RoutedEventArgs e)
		{
			var openDlg = new System.Windows.Forms.OpenFileDialog();
			openDlg.DefaultExt = ".jpg";
			openDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			openDlg.Filter = "Images|*.png;*.jpg;*.bmp";
			var dlgResult = openDlg.ShowDialog();
			if (dlgResult == System.Windows.Forms.DialogResult.OK)
			{
				logo2Image = openDlg.FileName;
				try
				{
					image3.Source = new BitmapImage(new Uri(logo2Image));
				}
				catch (NotSupportedException)
				{
					logo2Image = "";
				}
				catch (System.IO.IOException)
				{
					logo2Image = "";
				}
			}
			btnRemove2.IsEnabled = image3.Source != null;
		}

		private void btnHelp_Click(object sender, RoutedEventArgs e)
		{
			popHelp.IsOpen = true;
		}

		/// <summary>
		/// Replaces the whole text of the last focused box with the clicked token, rather than
		/// inserting it at the caret.
		/// </summary>
		private void TextItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			TextBlock block = sender as TextBlock;
			if (block != null && lastFocused != null)
			{
				lastFocused.Text = block.Text;
			}
		}

		/// <summary>
		/// Records the sender as the target for help tokens. A sender that is not a TextBox sets
		/// lastFocused to null.
		/// </summary>
		private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			lastFocused = sender as TextBox;
		}

		/// <summary>
		/// Layout 0 ("None") disables both the text and image groups, and any other layout enables
		/// them. The values already entered are kept either way.
		/// </summary>
		private void LayoutChanged(object sender, RoutedEventArgs e)
		{
			if (radLayout0.IsChecked.Value)
			{
				grpText.IsEnabled = false;
				grpImages.IsEnabled = false;
			}
			else
			{
				grpText.IsEnabled = true;
				grpImages.IsEnabled = true;
			}
		}
	}
}
