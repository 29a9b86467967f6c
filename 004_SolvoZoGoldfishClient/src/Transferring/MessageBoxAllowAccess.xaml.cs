/*
 * Shows a topmost prompt asking whether to allow access to the computer for the given name, and
 * records the user's answer in two flags. Button_Click records yes, while Button_Click_1 or
 * closing the window records an answer with yes left false. WaitForResopnce polls those flags
 * until an answer exists and then returns it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish.Client.Transferring
{
    /// <summary>
    /// Логика взаимодействия для MessageBoxAllowAccess.xaml
    /// </summary>
    public partial class MessageBoxAllowAccess : Window
    {
        /// <summary>
        /// Stays false unless Button_Click runs, so closing the window or Button_Click_1 gives
        /// false.
        /// </summary>
        bool yes = false;
        bool clicked = false;
        
        
        public MessageBoxAllowAccess(string name)
        {
            InitializeComponent();
            this.Topmost = true;
            // Setting Topmost again whenever the window loses focus keeps the prompt above other
            // windows.
            this.Deactivated += new EventHandler(Window_Deactivated);
            message.Text = string.Format(SolvoZo.Goldfish.Languages.Language.AllowAccessToComputer, name);
            this.Title = Squid.Languages.Language.Connecting;
            btnNo.Content = SolvoZo.Goldfish.Languages.Language.No;
            btnYes.Content = SolvoZo.Goldfish.Languages.Language.Yes;


            this.Closing += new System.ComponentModel.CancelEventHandler(MessageBoxAllowAccess_Closing);
        }

        void MessageBoxAllowAccess_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            
            // Closing without a click still counts as an answer; the 200 ms sleep delays the
            // close.
            if (!clicked)
            {
                clicked = true;
                System.Threading.Thread.Sleep(200);
            }
        }

        public bool WaitForResopnce()
        {
            // There is no timeout, so this returns only after a click or close sets clicked.
            while (!clicked)
            {
                System.Threading.Thread.Sleep(100);
            }
            return yes;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            yes = true;
            clicked = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            clicked = true;    
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            Window window = (Window)sender;
            window.Topmost = true;
        }
    }
}
