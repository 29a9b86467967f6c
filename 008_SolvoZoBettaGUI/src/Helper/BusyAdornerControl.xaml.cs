/*
 * Busy-indicator content with two text labels, a percentage and a message, both hidden until they
 * are set. Either setter may be called from any thread. When called off the UI thread, each one
 * calls itself again through its label's Dispatcher, so the label changes on the thread that owns
 * it.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Betta.GUI.Helper
{
    /// <summary>
    /// Control for spinning progress coursor (BusyIndicator) expand from component of window to whole window
    /// </summary>
    public partial class BusyAdornerControl : UserControl
    {
       public BusyAdornerControl()
        {
            InitializeComponent();
            this.lblPercent.Visibility = Visibility.Hidden;
            this.lblCUDA.Visibility = Visibility.Hidden;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        delegate void SetProgressDelegate(int percent);
 
      /// <summary>
      /// A percent above zero shows as text, for example 45 becomes "45%"; zero or a negative value
      /// hides the label. No upper bound is checked.
      /// </summary>
      public void SetProgress(int percent)
        {

            if(lblPercent.CheckAccess())
            {
             if (percent > 0)
                {
                    this.lblPercent.Visibility = Visibility.Visible;
                    this.lblPercent.Text = percent.ToString() + "%";
                }
                else
                    this.lblPercent.Visibility = Visibility.Hidden;
             return;
            }
               SetProgressDelegate progressDelegate = new SetProgressDelegate(SetProgress);
              // Dispatcher.Invoke blocks the caller until the repeated call has run on the UI
              // thread, where CheckAccess succeeds.
              lblPercent.Dispatcher.Invoke(progressDelegate, percent);
        }

        delegate void SetCUDADelegate(string message);

         /// <summary>
         /// A non-empty message is shown word for word and an empty one hides the label. Because
         /// Length is read, message must not be null.
         /// </summary>
         public void SetCUDA(string message)
         {

             if (lblCUDA.CheckAccess())
             {
                 if (message.Length > 0)
                 {
                     this.lblCUDA.Visibility = Visibility.Visible;
                     this.lblCUDA.Text = message;
                 }
                 else
                     this.lblCUDA.Visibility = Visibility.Hidden;
                 return;
             }
             SetCUDADelegate cudadel = new SetCUDADelegate(SetCUDA);
             lblCUDA.Dispatcher.Invoke(cudadel, message);
         }
  
    }
}
