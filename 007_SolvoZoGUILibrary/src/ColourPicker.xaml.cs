using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.GUILibrary
{
	/// <summary>
	/// Interaction logic for ColourPickerControl.xaml
	/// </summary>
	public partial class ColourPickerControl : UserControl
	{
		/// <summary>
		/// Color is a struct, so the slider handlers change the channels of this field in place.
		/// </summary>
		private Color currentColour;
		public Color Colour
		{
			get { return currentColour; }
			set
			{
				currentColour = value;
				// Each slider assignment raises ValueChanged, which writes the same channel back
				// and refreshes. If a slider already holds its new value, no event fires for that
				// channel.
				this.alphaSlider.Value = (double)currentColour.A;
				this.redSlider.Value = (double)currentColour.R;
				this.greenSlider.Value = (double)currentColour.G;
				this.blueSlider.Value = (double)currentColour.B;
			}
		}

		/// <summary>
		/// Instantiates a new instance of the ColourPicker class.
		/// </summary>
		public ColourPickerControl()
		{
			InitializeComponent();
			// Sliders start at 0, so for Black (A=255, R=G=B=0) only the alpha slider actually
			// changes and triggers the first refresh.
			Colour = Colors.Black;
			label1.Content = GUILibrary.Languages.Language.Red;
			label2.Content = GUILibrary.Languages.Language.Green;
			label3.Content = GUILibrary.Languages.Language.Blue;
			label4.Content = GUILibrary.Languages.Language.Alpha;
		}

		/// <summary>
		/// Handler for the alpha slider changes. This will update the associated UI elements.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void alphaSlider_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e )
		{
			// The slider range 0 to 255 keeps the rounded value within a byte.
			currentColour.A = Convert.ToByte( alphaSlider.Value );
			if( txtAlpha != null ) //objects are sometimes not defined when called here.
				txtAlpha.Text = alphaSlider.Value.ToString( "##0" );
			RefreshBackgrounds();
		}
		/// <summary>
		/// Handler for the blue slider changes.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void blueSlider_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e )
		{
			currentColour.B = Convert.ToByte( blueSlider.Value );
			txtBlue.Text = blueSlider.Value.ToString( "##0" );
			RefreshBackgrounds();
		}
		/// <summary>
		/// Handler for the green slider changes.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void greenSlider_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e )
		{
			currentColour.G = Convert.ToByte( greenSlider.Value );
			txtGreen.Text = greenSlider.Value.ToString( "##0" );
			RefreshBackgrounds();
		}
		/// <summary>
		/// Handler for the red slider changes.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void redSlider_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e )
		{
			currentColour.R = Convert.ToByte( redSlider.Value );
			txtRed.Text = redSlider.Value.ToString( "##0" );
			RefreshBackgrounds();
		}

		private void RefreshBackgrounds()
		{
			try
			{
				RefreshColourSample();

				#region Red
				// The track shows the colour as this channel runs from 0 to 255 with the others
				// held. It is forced opaque so the track shows colour rather than transparency.
				Color c1, c2;
				c1 = this.currentColour;
				c1.R = 0;
				c1.A = 255;
				c2 = this.currentColour;
				c2.R = 255;
				c2.A = 255;

				// This cast relies on the Background declared in the XAML staying a
				// LinearGradientBrush.
				GradientStopCollection gsc = ( (LinearGradientBrush)redSlider.Background ).GradientStops;
				gsc.Clear();
				gsc.Add( new GradientStop( c1, 0 ) );
				gsc.Add( new GradientStop( c2, 1 ) );
				#endregion
				#region Green
				c1 = this.currentColour;
				c1.G = 0;
				c1.A = 255;
				c2 = this.currentColour;
				c2.G = 255;
				c2.A = 255;

				GradientStopCollection gsc2 = ( (LinearGradientBrush)greenSlider.Background ).GradientStops;
				gsc2.Clear();
				gsc2.Add( new GradientStop( c1, 0 ) );
				gsc2.Add( new GradientStop( c2, 1 ) );
				#endregion
				#region Blue
				c1 = this.currentColour;
				c1.B = 0;
				c1.A = 255;
				c2 = this.currentColour;
				c2.B = 255;
				c2.A = 255;

				GradientStopCollection gsc3 = ( (LinearGradientBrush)blueSlider.Background ).GradientStops;
				gsc3.Clear();
				gsc3.Add( new GradientStop( c1, 0 ) );
				gsc3.Add( new GradientStop( c2, 1 ) );
				#endregion
				#region Alpha
				// The alpha track runs from fully transparent to fully opaque versions of the
				// current colour.
				c1 = this.currentColour;
				c1.A = 0;
				c2 = this.currentColour;
				c2.A = 255;

				GradientStopCollection gsc4 = ( (LinearGradientBrush)alphaSlider.Background ).GradientStops;
				gsc4.Clear();
				gsc4.Add( new GradientStop( c1, 0 ) );
				gsc4.Add( new GradientStop( c2, 1 ) );
				#endregion
			}
			catch( NullReferenceException )
			{ //Ignore, may not be assigned if colour is assigned before control renders.
			}
		}

		private void RefreshColourSample()
		{
			// The top 30% of the sample is opaque. From the middle down it shows the real alpha,
			// so both looks are visible together.
			Color c = this.currentColour;
			c.A = 255;

			//Create background for rectangle
			LinearGradientBrush lgb = new LinearGradientBrush();
			lgb.StartPoint = new Point( .5, 0 );
			lgb.EndPoint = new Point( .5, 1 );
			lgb.GradientStops.Add( new GradientStop( c, 0 ) );
			lgb.GradientStops.Add( new GradientStop( c, .3 ) );
			lgb.GradientStops.Add( new GradientStop( this.currentColour, .5 ) );
			lgb.GradientStops.Add( new GradientStop( this.currentColour, 1 ) );
			try
			{
				rectCurrentColour.Fill = lgb;
			}
			catch( NullReferenceException )
			{
				//This is normally called the first time the UI is initiated. The rectangle may not be created yet, 
				//meaning that a nullReference might occur - if the object was created with an initial colour set.
				//This error is ignored, as it will correct itself when the UI populates, and will raise an error otherwise.
			}
		}

		private void txtAlpha_TextChanged( object sender, TextChangedEventArgs e )
		{
			try
			{
				// Empty or non-numeric text throws FormatException, and values above 255 or below
				// 0 throw OverflowException. Either way the slider keeps its value and the typed
				// text is left as is.
				alphaSlider.Value = (double)byte.Parse( txtAlpha.Text );
			}
			catch( FormatException ) { }
			catch( OverflowException ) { }
		}

		private void txtBlue_TextChanged( object sender, TextChangedEventArgs e )
		{
			try { blueSlider.Value = (double)byte.Parse( txtBlue.Text ); } catch( FormatException ) { } catch( OverflowException ) { }
		}

		private void txtGreen_TextChanged( object sender, TextChangedEventArgs e )
		{
			try { greenSlider.Value = (double)byte.Parse( txtGreen.Text ); } catch( FormatException ) { } catch( OverflowException ) { }
		}

		private void txtRed_TextChanged( object sender, TextChangedEventArgs e )
		{
			try { redSlider.Value = (double)byte.Parse( txtRed.Text ); } catch( FormatException ) { } catch( OverflowException ) { }
		}

		private void UserControl_Loaded( object sender, RoutedEventArgs e )
		{

		}
	}
}
