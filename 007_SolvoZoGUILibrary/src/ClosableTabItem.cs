/*
 * A tab item that can close itself from a template close button or a middle click on its header.
 * Close removes the item from a parent TabControl when RemoveOnClose is set, then raises the
 * bubbling Closed event whether or not it was removed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

// ClosableTabItem's default style is in this assembly's Themes/Generic.xaml.
[assembly: ThemeInfo( ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly )]

namespace SolvoZo.GUILibrary
{
	[TemplatePart( Name = "PART_CloseButton", Type = typeof( Button ) )]
	public class ClosableTabItem : TabItem
	{
		public Boolean RemoveOnClose { get; set; }
		public static RoutedEvent ClosedEvent = EventManager.RegisterRoutedEvent( "Closed", RoutingStrategy.Bubble, typeof( RoutedEventHandler ), typeof( ClosableTabItem ) );

		static ClosableTabItem()
		{
			// Points the default style lookup at this type so the theme style applies instead of
			// the one for TabItem.
			DefaultStyleKeyProperty.OverrideMetadata( typeof( ClosableTabItem ), new FrameworkPropertyMetadata( typeof( ClosableTabItem ) ) );
		}

		public ClosableTabItem()
		{
			RemoveOnClose = true;
		}

		public event RoutedEventHandler Closed
		{
			add { AddHandler( ClosedEvent, value ); }
			remove { RemoveHandler( ClosedEvent, value ); }
		}
		protected virtual void OnClosed()
		{
			RoutedEventArgs newEventArgs = new RoutedEventArgs();
			newEventArgs.RoutedEvent = ClosableTabItem.ClosedEvent;
			RaiseEvent( newEventArgs );
		}
		public void Close()
		{
			if( RemoveOnClose )
				if( Parent != null && Parent is TabControl )
					( (TabControl)Parent ).Items.Remove( this );
			OnClosed();
		}
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// A template without PART_CloseButton simply has no close button; closing then works
			// only through Close or a middle click.
			var closeButton = GetTemplateChild( "PART_CloseButton" ) as Button;
			if( closeButton != null )
			{
				closeButton.Click += button_Click;
			}
		}

		private void button_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		protected override void OnSelected( RoutedEventArgs e )
		{
			base.OnSelected( e );
			BringIntoView();
		}
		protected override void OnMouseUp( MouseButtonEventArgs e )
		{
			base.OnMouseUp( e );
			// The click source can be the item itself, a TextBlock header or a Run inside such a
			// TextBlock; these types exclude each other, so at most one Close runs per release.
			if( e.ChangedButton == MouseButton.Middle && e.ButtonState == MouseButtonState.Released )
			{
				if( e.Source is ClosableTabItem )
					Close();
				if( e.Source is TextBlock && ( (TextBlock)e.Source ).Parent is ClosableTabItem )
					Close();
				if( e.Source is Run && ( (Run)e.Source).Parent is TextBlock && ((TextBlock)((Run)e.Source).Parent).Parent is ClosableTabItem )
					Close();
			}
		}
	}
}
