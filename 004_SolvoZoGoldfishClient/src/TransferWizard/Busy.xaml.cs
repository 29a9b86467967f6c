/*
 * Shows a spinner with an optional message on a grey label, and turns the spinner while the
 * control is visible. Show sets the text, makes the control visible, raises the animate flag and
 * starts a background task that loops in Spin. Hide clears the flag, so the loop ends the next
 * time it checks it. Each step sleeps 10 ms on the worker thread and hands the angle change to the
 * UI thread through the Dispatcher, because the transform and the spinner belong to the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;

namespace SolvoZo.Goldfish.Client.TransferWizard
{
    /// <summary>
    /// Interaction logic for Busy.xaml
    /// </summary>
    public partial class Busy : UserControl
    {
        bool animate;
        RotateTransform rt;

        public Busy()
        {
            this.InitializeComponent();
            // One transform instance is reused for every step, so the angle carries over from one
            // Show/Hide cycle to the next.
            this.rt = new RotateTransform();
            this.lblMessage.Background = new SolidColorBrush(Color.FromRgb(211, 211, 211));
            // Origin (0.5, 0.5) turns the spinner around its centre instead of its top-left
            // corner.
            this.Spinner.RenderTransformOrigin = new Point(.5, .5);
        }

        public void Show()
        {
            this.lblMessage.Text = "";
            Visibility = System.Windows.Visibility.Visible;
            animate = true;
            Task.Run(delegate()
            {
                this.Spin();
            });
        }

        public void Show(string t)
        {
            this.lblMessage.Text = t;
            Visibility = System.Windows.Visibility.Visible;
            animate = true;
            Task.Run(delegate()
            {
                this.Spin();
            });
        }

        public void Hide()
        {
            Visibility = Visibility.Hidden;
            // This only clears the flag and does not wait for Spin, which may still run one more
            // step after the control is hidden.
            animate = false;
        }

        void Spin()
        {
            while (animate)
            {
                try
                {
                    Thread.Sleep(10);
                    Dispatcher.Invoke((Action)delegate()
                    {
                        try
                        {
                            // At 2 degrees per step of at least 10 ms, a full turn takes 180
                            // steps, at least 1.8 s; the loop below keeps the angle in the range 0
                            // to below 360.
                            rt.Angle += 2;
                            while (rt.Angle >= 360)
                                rt.Angle -= 360;

                            Spinner.RenderTransform = rt;
                        }
                        catch (Exception)
                        {
                            // nom
                        }
                    });
                }
                catch (Exception)
                {
                    // nom
                }
            }
        }
    }
}
