/*
 * A horizontal bar that highlights the span from Start to End within Minimum to Maximum. It does
 * this by setting the left and right margins of the inner range element in proportion to the
 * control's ActualWidth. Changes to any of the four values and every resize call Redraw, while
 * FillBrush replaces the FillBrush resource.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.GUILibrary
{
	/// <summary>
	/// Interaction logic for RangeBar.xaml
	/// </summary>
	public partial class RangeBar : UserControl
	{
		#region DP
		private static DependencyProperty StartProperty;
		private static DependencyProperty EndProperty;
		private static DependencyProperty MinimumProperty;
		private static DependencyProperty MaximumProperty;
		private static DependencyProperty FillBrushProperty;
		#endregion
		#region CLR
		public Double Start
		{
			get { return (double)GetValue( StartProperty ); }
			set { SetValue( StartProperty, value ); }
		}
		public Double End
		{
			get { return (double)GetValue( EndProperty ); }
			set { SetValue( EndProperty, value ); }
		}
		public Double Maximum
		{
			get { return (double)GetValue( MaximumProperty ); }
			set { SetValue( MaximumProperty, value ); }
		}
		public Double Minimum
		{
			get { return (double)GetValue( MinimumProperty ); }
			set { SetValue( MinimumProperty, value ); }
		}
		public Brush FillBrush
		{
			get { return (Brush)GetValue( FillBrushProperty ); }
			set { SetValue( FillBrushProperty, value ); }
		}
		#endregion

		static RangeBar()
		{
			// Defaults give a range of 20 to 80 on a 0 to 100 scale.
			StartProperty = DependencyProperty.Register( "Start", typeof( double ), typeof( RangeBar ), new PropertyMetadata( 20.0, Changed ) );
			EndProperty = DependencyProperty.Register( "End", typeof( double ), typeof( RangeBar ), new PropertyMetadata( 80.0, Changed ) );
			MinimumProperty = DependencyProperty.Register( "Minimum", typeof( double ), typeof( RangeBar ), new PropertyMetadata( 0.0, Changed ) );
			MaximumProperty = DependencyProperty.Register( "Maximum", typeof( double ), typeof( RangeBar ), new PropertyMetadata( 100.0, Changed ) );
			FillBrushProperty = DependencyProperty.Register( "FillBrush", typeof( Brush ), typeof( RangeBar ), new PropertyMetadata( ChangedBrush ) );
		}
		private static void Changed( DependencyObject obj, DependencyPropertyChangedEventArgs e )
		{
			// Start, End, Minimum and Maximum changes all redraw here.
			// The next resize redraws in any case.
			if( e.Property == StartProperty || e.Property == EndProperty )
			{
				( (RangeBar)obj ).Redraw();
			}
			else if( e.Property == MaximumProperty || e.Property == MinimumProperty )
			{
				( (RangeBar)obj ).Redraw();
			}
		}
		private static void ChangedBrush( DependencyObject obj, DependencyPropertyChangedEventArgs e )
		{
			( (RangeBar)obj ).Resources["FillBrush"] = e.NewValue;
		}

		/// <summary>
		/// Instantiates a new instance of the RangeBar class.
		/// </summary>
		public RangeBar()
		{
			InitializeComponent();
			// Green fill until FillBrush is set, at which point ChangedBrush overwrites this
			// entry.
			Resources.Add( "FillBrush", Brushes.Green );
		}


		#region Publics
		/// <summary>
		/// Redraws this control.
		/// </summary>
		public void Redraw()
		{
			// An ArgumentException from assigning the margin is swallowed, leaving the previous
			// margins in place.
			try
			{
				// Worked example: Minimum 0, Maximum 100, Start 20, End 80 and ActualWidth 200
				// give a left margin of 20 / 100 * 200 = 40 and a right margin of 200 - 80 / 100 *
				// 200 = 40, so the range fills the middle 120 pixels.
				Double range = this.Maximum - this.Minimum;
				this.range.Margin = new Thickness( ( this.Start - this.Minimum ) / range * ActualWidth, this.range.Margin.Top, this.range.Margin.Right, this.range.Margin.Bottom );
				// Built from the margin just set, so the left value computed above is kept while
				// the right one is replaced.
				this.range.Margin = new Thickness( this.range.Margin.Left, this.range.Margin.Top, ActualWidth - ( this.End - this.Minimum ) / range * this.ActualWidth, this.range.Margin.Bottom );
			}
			catch( ArgumentException e )
			{ //Margin property must be None, or Left & Top are specified, or Right & Top, Right & Bottom, or Left & Bottom. When just Start,End & Max are specified.
			}
		}
		#endregion

		private void UserControl_Loaded( object sender, RoutedEventArgs e )
		{
		}

		/// <summary>
		/// The margins depend on ActualWidth, so each resize recomputes them.
		/// </summary>
		private void UserControl_SizeChanged( object sender, SizeChangedEventArgs e )
		{
			Redraw();
		}
	}
}
