/*
 * A clickable text link with an optional bullet and description, styled like a hyperlink. The
 * Text, Description and Bullet dependency properties push each new value straight into the named
 * child elements through their change callbacks. The mouse handlers tint and underline the text,
 * and a left-button release raises the bubbling Click routed event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvoZo.GUILibrary
{
	/// <summary>
	/// Interaction logic for BulletLinkControl.xaml
	/// </summary>
	public partial class BulletLinkControl : UserControl
	{
		#region DP
		private static DependencyProperty TextProperty;
		private static DependencyProperty DescriptionProperty;
		private static DependencyProperty BulletProperty;
		#endregion
		#region CLR
		public String Text
		{
			get { return (String)GetValue(TextProperty); }
			set
			{
				SetValue( TextProperty, value );
			}
		}
		public String Description
		{
			get
			{
				return (String)GetValue( DescriptionProperty );
			}
			set
			{
				SetValue( DescriptionProperty, value );
			}
		}
		public UIElement Bullet
		{
			get
			{
				return (UIElement)GetValue( BulletProperty );
			}
			set
			{
				SetValue( BulletProperty, value );
			}
		}
		#endregion
		public BulletLinkControl()
		{
			InitializeComponent();
			// The description stays hidden until DescriptionChanged receives a non-empty string.
			desc.Visibility = Visibility.Collapsed;
		}
		/// <summary>
		/// Registered as bubbling so a container can handle Click from any number of these links
		/// with one handler.
		/// </summary>
		public static RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent( "Click", RoutingStrategy.Bubble, typeof( RoutedEventHandler ), typeof( BulletLinkControl ) );
		public event RoutedEventHandler Click
		{
			add { AddHandler( ClickEvent, value ); }
			remove { RemoveHandler( ClickEvent, value ); }
		}
		protected virtual void OnClick()
		{
			RoutedEventArgs newEventArgs = new RoutedEventArgs();
			newEventArgs.RoutedEvent = BulletLinkControl.ClickEvent;
			RaiseEvent( newEventArgs );
		}

		static BulletLinkControl()
		{
			TextProperty = DependencyProperty.Register( "Text", typeof( String ), typeof( BulletLinkControl ), new PropertyMetadata( TextChanged ) );
			DescriptionProperty = DependencyProperty.Register( "Description", typeof( String ), typeof( BulletLinkControl ), new PropertyMetadata( DescriptionChanged ) );
			BulletProperty = DependencyProperty.Register( "Bullet", typeof( UIElement ), typeof( BulletLinkControl ), new PropertyMetadata( BulletChanged ) );
		}
		private static void TextChanged( DependencyObject obj, DependencyPropertyChangedEventArgs e )
		{
			( (BulletLinkControl)obj ).text.Text = (String)e.NewValue;
		}
		private static void DescriptionChanged( DependencyObject obj, DependencyPropertyChangedEventArgs e )
		{
			( (BulletLinkControl)obj ).desc.Text = (String)e.NewValue;
			// A null or empty description is still written to desc but leaves its Visibility as it
			// was; only a non-empty one makes it visible.
			if( e.NewValue != null && ((String)e.NewValue).Length > 0 )
			{
				( (BulletLinkControl)obj ).desc.Visibility = Visibility.Visible;
			}
		}
		private static void BulletChanged( DependencyObject obj, DependencyPropertyChangedEventArgs e )
		{
			( (BulletLinkControl)obj ).bulletDecorator.Bullet = (UIElement)e.NewValue;
		}



		/// <summary>
		/// Restores the normal blue after the pressed tint from bd_MouseDown, including the
		/// underline pen while one is present. It then raises Click only for the left button, so a
		/// right or middle release just resets the colour.
		/// </summary>
		private void bd_MouseUp( object sender, MouseButtonEventArgs e )
		{
			text.Foreground = Brushes.Blue;
			if( text.TextDecorations.Count > 0 )
				text.TextDecorations[0].Pen.Brush = Brushes.Blue;
			if( e.ChangedButton == MouseButton.Left )
				OnClick();
		}

		private void UserControl_Loaded( object sender, RoutedEventArgs e )
		{

		}

		private void bd_MouseDown( object sender, MouseButtonEventArgs e )
		{
			text.Foreground = Brushes.LightBlue;
			if( text.TextDecorations.Count > 0 )
				text.TextDecorations[0].Pen.Brush = Brushes.LightBlue;
		}

		/// <summary>
		/// Adds the underline whose pen the press and release handlers recolour as
		/// TextDecorations[0]; bulletDecorator_MouseLeave clears every decoration again.
		/// </summary>
		private void bulletDecorator_MouseEnter( object sender, MouseEventArgs e )
		{
			text.TextDecorations.Add( new TextDecoration( TextDecorationLocation.Underline, new Pen( Brushes.Blue, 1 ), 0, TextDecorationUnit.FontRecommended, TextDecorationUnit.FontRecommended ) );
		}

		private void bulletDecorator_MouseLeave( object sender, MouseEventArgs e )
		{
			text.TextDecorations.Clear();
		}


	}
}
