/*
 * Marks invalid input by giving a Control a red border or a Rectangle a red stroke and showing the
 * message as its tooltip, and later restores what was there. The two dictionaries remember the
 * original brush and tooltip for each element and gain and lose keys together.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.GUILibrary
{
	public class ErrorProvider : FrameworkElement
	{
		private Dictionary<UIElement, Brush> savedBrushes;
		private Dictionary<UIElement, Object> savedToolTips;
		public ErrorProvider()
		{
			savedBrushes = new Dictionary<UIElement, Brush>();
			savedToolTips = new Dictionary<UIElement, Object>();
		}

		static readonly Color errorBorderColor = Color.FromRgb( 0xFF, 0x42, 0x2F );
		/// <summary>
		/// Elements that are neither a Control nor a Rectangle are ignored.
		/// </summary>
		public void DisplayError( UIElement element, String errorMessage )
		{
			if( element is Control )
			{
				Control control = (Control)element;
				// Saving only on the first error keeps the original brush when DisplayError is
				// called repeatedly, so a later ClearError restores it and not the red one.
				if( !savedBrushes.ContainsKey( control ) )
					savedBrushes.Add( control, control.BorderBrush );
				if( !savedToolTips.ContainsKey( control ) )
					savedToolTips.Add( control, control.ToolTip );
				control.BorderBrush = new SolidColorBrush( errorBorderColor );
				control.ToolTip = errorMessage;
			}
			else if( element is System.Windows.Shapes.Rectangle )
			{
				System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)element;
				if( !savedBrushes.ContainsKey( rect ) )
					savedBrushes.Add( rect, rect.Stroke );
				if( !savedToolTips.ContainsKey( rect ) )
					savedToolTips.Add( rect, rect.ToolTip );
				rect.Stroke = new SolidColorBrush( errorBorderColor );
				rect.ToolTip = errorMessage;
			}
		}
		/// <summary>
		/// Does nothing for an element that has no saved state, so clearing twice is harmless.
		/// </summary>
		public void ClearError( UIElement element )
		{
			if( element is Control )
			{
				Control control = (Control)element;
				if( savedBrushes.ContainsKey( control ) )
				{
					control.BorderBrush = savedBrushes[control];
					savedBrushes.Remove( control );
				}
				if( savedToolTips.ContainsKey( control ) )
				{
					control.ToolTip = savedToolTips[control];
					savedToolTips.Remove( control );
				}
			}
			else if( element is System.Windows.Shapes.Rectangle )
			{
				System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)element;
				if( savedBrushes.ContainsKey( rect ) )
				{
					rect.Stroke = savedBrushes[rect];
					savedBrushes.Remove( rect );
				}
				if( savedToolTips.ContainsKey( rect ) )
				{
					rect.ToolTip = savedToolTips[rect];
					savedToolTips.Remove( rect );
				}
			}
		}
		public void ClearAll()
		{
			// ClearError removes keys from the dictionaries, so the keys are copied to an array
			// first; enumerating the dictionary while it changes would throw.
			UIElement[] elements = new UIElement[savedToolTips.Count];
			savedToolTips.Keys.CopyTo( elements, 0 );
			foreach( UIElement element in elements )
				ClearError( element );
		}

	}
}
