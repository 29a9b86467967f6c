/*
 * Hosts a page-function wizard in a frame. Init must receive the first page before the control
 * loads. On Loaded a single WizardLauncher is created and navigated to, and its WizardReturn event
 * stores the outcome in Result. Reset walks back through the journal, and Dispose empties the
 * journal, unhooks and disposes the launcher, and then disposes the first page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SolvoZo.GUILibrary;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for WizardControl.xaml
    /// </summary>
    public partial class WizardControl : UserControl, IDisposable
    {
        /// <summary>
        /// Result stays false until the wizard returns.
        /// </summary>
        bool result;
        PageFunction<bool> page1;
        WizardLauncher wizardLauncher;

        public bool Result
        {
            get { return result; }
        }

        public WizardControl()
        {
            InitializeComponent();
        }

        public void Init(PageFunction<bool> page1)
        {
            this.page1 = page1;
        }

        private void wizardLauncher_WizardReturn(object sender, WizardReturnEventArgs e)
        {
            this.result = e.Result;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The null check on the launcher keeps a repeated Loaded event from creating a second
            // launcher. If Init was never called, the frame stays empty.
            if(wizardLauncher == null && page1 != null)
            {
                wizardLauncher = new WizardLauncher(page1);
                wizardLauncher.WizardReturn += new WizardReturnEventHandler(wizardLauncher_WizardReturn);
                fraPages.Navigate(wizardLauncher);
            }
        }

        public void Reset()
        {
            while (fraPages.NavigationService.CanGoBack)
                fraPages.NavigationService.GoBack();
        }

        public void Dispose()
        {
            // RemoveBackEntry drops journal entries without navigating back through them.
            while (fraPages.NavigationService.CanGoBack)
                fraPages.NavigationService.RemoveBackEntry();

            if(wizardLauncher != null)
            {
                // A new delegate instance can unhook the handler because delegates compare equal
                // by target and method.
                wizardLauncher.WizardReturn -= new WizardReturnEventHandler(wizardLauncher_WizardReturn);
                wizardLauncher.Dispose();
            }
            wizardLauncher = null;
            if (page1 is IDisposable)
                ((IDisposable)page1).Dispose();
            page1 = null;
        }
    }
}
