/*
 * Shows an export button over a target control only while the mouse is over a trigger control, and
 * starts the matching export when the button is clicked. The target is required, and the trigger
 * defaults to the target. Loaded attaches the hover handlers and Unloaded detaches them. A
 * one-time flag keeps the tooltip, icon and margin setup from repeating when the control loads
 * again. A click sends a RadGridView to the table export and anything else to the image export.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish;
using SolvoZo.GUILibrary.Resources;
using Microsoft.Win32;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Interaction logic for GraphExportControl.xaml
    /// </summary>
    public partial class GraphExportControl : UserControl
    {
        /// <summary>
        /// The control to export, which must be set before the control loads.
        /// </summary>
        public static readonly DependencyProperty TargetControlProperty
            = DependencyProperty.Register("TargetControl", typeof(FrameworkElement), typeof(GraphExportControl));
        public FrameworkElement TargetControl
        {
            get
            {
                return (FrameworkElement)GetValue(TargetControlProperty);
            }
            set
            {
                SetValue(TargetControlProperty, value);
            }
        }

        /// <summary>
        /// The control whose hover reveals the button. When unset, the target is used.
        /// </summary>
        public static readonly DependencyProperty TriggerControlProperty
            = DependencyProperty.Register("TriggerControl", typeof(FrameworkElement), typeof(GraphExportControl));
        public FrameworkElement TriggerControl
        {
            get
            {
                return (FrameworkElement)GetValue(TriggerControlProperty);
            }
            set
            {
                SetValue(TriggerControlProperty, value);
            }
        }

        /// <summary>
        /// Loaded can fire more than once, for example when the control is re-parented, and without
        /// this flag the margin would grow by 20 each time.
        /// </summary>
        private bool initialised = false;

        public GraphExportControl()
        {
            InitializeComponent();

            // The button stays hidden until the trigger is hovered.
            border.Visibility = Visibility.Collapsed;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (TargetControl == null)
            {
                throw new ArgumentException("TargetControl not specified!");
            }

            if (TriggerControl == null)
            {
                TriggerControl = TargetControl;
            }

            // Attached on every load and removed on unload, so repeated loads do not stack
            // handlers.
            TriggerControl.MouseEnter += new MouseEventHandler(TriggerControl_MouseEnter);
            TriggerControl.MouseLeave += new MouseEventHandler(TriggerControl_MouseLeave);

            if (!initialised)
            {
                if (TargetControl is RadGridView)
                {
                    // Adjust for scrollbar
                    Margin = new Thickness(Margin.Left, Margin.Top, Margin.Right + 20, Margin.Bottom);
                    button.ToolTip = Goldfish.Languages.Language.ExportTable + "…";
                    // A zero delay shows the tooltip as soon as the pointer reaches the button.
                    ToolTipService.SetInitialShowDelay(button, 0);
                    try
                    {
                        image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("exporttable")));
                    }
                    catch (System.IO.IOException)
                    {
                        // Could not get the image source, just leave it blank
                    }
                }
                else if (TargetControl is Telerik.Windows.Controls.RadMap)
                {
                    button.ToolTip = Goldfish.Languages.Language.ExportMap + "…";
                    ToolTipService.SetInitialShowDelay(button, 0);
                    try
                    {
                        image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("exportmap")));
                    }
                    catch (System.IO.IOException)
                    {
                        // Could not get the image source, just leave it blank
                    }
                }
                else
                {
                    button.ToolTip = Goldfish.Languages.Language.ExportGraph + "…";
                    ToolTipService.SetInitialShowDelay(button, 0);
                    try
                    {
                        image.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("exportgraph")));
                    }
                    catch (System.IO.IOException)
                    {
                        // Could not get the image source, just leave it blank
                    }
                }

                initialised = true;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // A new delegate for the same instance and method compares equal, so this removes the
            // handlers added in Loaded.
            TriggerControl.MouseEnter -= new MouseEventHandler(TriggerControl_MouseEnter);
            TriggerControl.MouseLeave -= new MouseEventHandler(TriggerControl_MouseLeave);
        }

        void TriggerControl_MouseEnter(object sender, MouseEventArgs e)
        {
            border.Visibility = Visibility.Visible;
        }

        void TriggerControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // If the pointer moved from the trigger onto the button's border, the button stays
            // visible so it can still be clicked.
            if (!border.IsMouseOver)
            {
                border.Visibility = Visibility.Collapsed;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only a RadGridView gets the table export. A map or graph is saved as an image.
            RadGridView gridView = TargetControl as RadGridView;
            if (gridView != null)
            {
                ExportHelper.ExportFromGridView(gridView);
            }
            else
            {
                ExportHelper.ExportFromGraph(TargetControl);
            }
        }
    }
}
