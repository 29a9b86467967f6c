/*
 * Runs a busy overlay, positioned over a parent window, on its own STA thread. Show stores the
 * parent, subscribes to the parent's activation events and starts a thread. After a short wait,
 * that thread builds the popup and runs a dispatcher loop until the popup closes. The static
 * fields are shared between the caller and that thread: abortEarly lets Hide cancel a popup not
 * yet shown, and currentMeas/totalMeas keep progress reported before the popup appears. Show must
 * run before Hide, because Hide uses the stored parent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading;
using Gibraltar.Agent;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for BusyPopup.xaml
    /// </summary>
    public partial class BusyPopup : UserControl
    {
        private delegate void SetProgressDelegate( int current, int total );
        private delegate void SetStateDelegate( bool generatingThumbnails );

        /// <summary>
        /// Created and owned by the popup thread; null before that thread builds it and after its
        /// loop ends.
        /// </summary>
        private static volatile Popup popup;
        private static volatile bool abortEarly;
        /// <summary>
        /// True only while the popup thread's dispatcher loop runs; together with a non-null popup
        /// it decides whether calls are marshalled to the popup.
        /// </summary>
        private static volatile bool popupDisplayed;
        private static Window parent;
        private static int currentMeas;
        private static int totalMeas;

        // Show theWaitPopup Centered over the parent window
        public static void Show( string message, Window parentWindow )
        {
            parent = parentWindow;
            abortEarly = false;
            currentMeas = 0;
            totalMeas = 0;
            // Computed on the caller's thread, which owns the parent window. Example: a parent at
            // (100, 50) sized 800x600 gives a popup at (110, 80) sized 780x560.
            double left = parent.Left + 10;
            double top = parent.Top + 30;
            double parentWidth = parent.ActualWidth;
            double parentHeight = parent.ActualHeight;
            double width = parentWidth - 20;
            double height = parentHeight - 40;

            parent.Deactivated += new EventHandler( parent_Deactivated );
            parent.Activated += new EventHandler( parent_Activated );

            Thread thread = new Thread( new ParameterizedThreadStart( delegate
            {
                // Have a small delay, as at first the opening command timeout ought to be resolved
                Thread.Sleep( 500 );
                try
                {
                    // Because of the delay, a Hide within the first 500 ms stops the popup before
                    // anything is created.
                    if ( abortEarly )
                    {
                        return;
                    }

                    // BusyPopup has to be instantiated per thread
                    popup = new Popup();
                    // Built on this thread so its labels belong to this dispatcher; progress
                    // cached before now is applied here.
                    BusyPopup busyPopup = new BusyPopup(message);
                    busyPopup.SetProgressNow( currentMeas, totalMeas );
                    popup.Child = busyPopup;
                    popup.AllowsTransparency = true;
                    popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Absolute;
                    popup.HorizontalOffset = left;
                    popup.VerticalOffset = top;
                    // A parent under 20 units wide or 40 high falls back to its full size in that
                    // dimension; a width of 15 gives -5 and becomes 15.
                    if ( height < 0 ) {
                        height = parentHeight;
                    }
                    if ( width < 0 ) {
                        width = parentWidth;
                    }
                    popup.Width = width;
                    popup.Height = height;
                    // Closing runs popup_Closed, which shuts down this thread's dispatcher and so
                    // ends Dispatcher.Run below.
                    popup.Closed += new EventHandler( popup_Closed );

                    if ( abortEarly )
                    {
                        // If the busy flag has been cancelled while we were setting up, 
                        // don't bother showing the popup
                        return;
                    }

                    popupDisplayed = true;
                    // Open the Popup
                    popup.IsOpen = true;

                    // Blocks here until shutdown, then clears state so later calls find no popup.
                    System.Windows.Threading.Dispatcher.Run();
                    popupDisplayed = false;

                    popup.Closed -= new EventHandler( popup_Closed );
                    popup = null;
                }
                catch ( NullReferenceException )
                { }
            } ) );

            thread.Name = "Busy Popup";
            // WPF elements need an STA thread; a background thread does not keep the process alive
            // on exit.
            thread.SetApartmentState( ApartmentState.STA );
            thread.IsBackground = true;
            thread.Start();
        }

        static void popup_Closed( object sender, EventArgs e )
        {
            Popup localPopup = sender as Popup;
            if ( localPopup != null )
            {
                localPopup.Dispatcher.InvokeShutdown();
            }
        }

        /// <summary>
        /// Shows the popup's content again when the parent is activated. The event arrives on the
        /// parent's thread, so the handler re-invokes itself synchronously on the popup's
        /// dispatcher, where CheckAccess then passes.
        /// </summary>
        static void parent_Activated( object sender, EventArgs e )
        {
            if (popup != null && popupDisplayed) //while we're in a "show" popupDisplay will be false, causing an exception
            {
                if ( !popup.CheckAccess() )
                {
                    EventHandler handler = new EventHandler( parent_Activated );
                    popup.Dispatcher.Invoke( handler, new object[] { sender, e } );
                    return;
                }

                popup.Child.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides the popup's content while the parent is inactive, marshalling the same way.
        /// </summary>
        static void parent_Deactivated( object sender, EventArgs e )
        {
            if ( popup != null && popupDisplayed )
            {
                if ( !popup.CheckAccess() && popupDisplayed )
                {
                    EventHandler handler = new EventHandler( parent_Deactivated );
                    popup.Dispatcher.Invoke( handler, new object[] { sender, e } );
                    return;
                }

                popup.Child.Visibility = Visibility.Hidden;
            }
        }

        // Close the busy popup
        public static void Hide()
        {
            // Set first so that a popup thread still waiting or building gives up.
            abortEarly = true;

            if ( popup != null && popupDisplayed )
            {
                // Invoke is synchronous, so Hide returns only after IsOpen is cleared on the popup
                // thread.
                popup.Dispatcher.Invoke( new Action( HidePopup ) );
            }

            // A new delegate to the same static method compares equal, so this removes the
            // subscription Show added.
            parent.Deactivated -= new EventHandler( parent_Deactivated );
            parent.Activated -= new EventHandler( parent_Activated );
        }

        private static void HidePopup()
        {
            if ( popup != null )
            {
                popup.IsOpen = false;
            }
        }

        /// <summary>
        /// With no popup displayed, the values are only cached until the popup thread builds the
        /// popup; otherwise they go to the control on its own thread.
        /// </summary>
        internal static void SetProgress( int current, int total )
        {
            if ( popup != null && popupDisplayed )
            {
                if ( !popup.CheckAccess() )
                {
                    SetProgressDelegate sPD = new SetProgressDelegate( SetProgress );
                    popup.Dispatcher.Invoke( sPD, new object[] { current, total } );
                }
                else
                {
                    ( (BusyPopup)popup.Child ).SetProgressNow( current, total );
                }
            }
            else
            {
                currentMeas = current;
                totalMeas = total;
            }
        }

        /// <summary>
        /// Unlike progress, a state sent while no popup is displayed is dropped.
        /// </summary>
        internal static void SetState( bool generatingThumbnails )
        {
            if ( popup != null && popupDisplayed )
            {
                if ( !popup.CheckAccess() )
                {
                    SetStateDelegate sSD = new SetStateDelegate( SetState );
                    popup.Dispatcher.Invoke( sSD, new object[] { generatingThumbnails } );
                }
                else
                {
                    ( (BusyPopup)popup.Child ).SetStateNow( generatingThumbnails );
                }
            }
        }

		/// <summary>
		/// Both extra labels start collapsed until progress or state reveals them.
		/// </summary>
		public BusyPopup(string message)
		{
			this.InitializeComponent();
            this.textBlock1.Text = message;
            this.lblMeasCount.Visibility = Visibility.Collapsed;
            this.lblAudio.Visibility = Visibility.Collapsed;
		}

        private void UserControl_Loaded( object sender, RoutedEventArgs e )
        {

        }

        /// <summary>
        /// Shows "current/total" only when current is above zero and total above one: (3, 10) shows
        /// "3/10", while (1, 1) or (0, 5) collapses the label.
        /// </summary>
        private void SetProgressNow(int current, int total)
        {
            if ( lblMeasCount.CheckAccess() ) //still busy
            {
                if ( current > 0 && total > 1 ) {
                    this.lblMeasCount.Visibility = System.Windows.Visibility.Visible;
                    this.lblMeasCount.Text = current.ToString()+"/"+ total.ToString();
                }
                else
                {
                    this.lblMeasCount.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                SetProgressDelegate sPD = new SetProgressDelegate( SetProgressNow );
                this.lblMeasCount.Dispatcher.Invoke( sPD, new object[] { current, total } );
            }
        }

        /// <summary>
        /// Shows the audio label only while generatingThumbnails is true.
        /// </summary>
        private void SetStateNow( bool generatingThumbnails )
        {
            if ( lblAudio.CheckAccess() ) { //still busy
                if ( generatingThumbnails )
                {
                    this.lblAudio.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.lblAudio.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                SetStateDelegate sSD = new SetStateDelegate( SetStateNow );
                this.lblAudio.Dispatcher.Invoke( sSD, new object[] { generatingThumbnails } );
            }
        }
    }
}
