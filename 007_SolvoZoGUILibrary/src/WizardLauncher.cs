/*
 * A page function that starts the wizard's first page and turns that page's bool return value into
 * a WizardReturn event. Start subscribes to the page's Return event and navigates to the page;
 * Dispose unsubscribes and releases the page.
 */
using System;
using System.Windows.Navigation;

namespace SolvoZo.GUILibrary
{
    public class WizardLauncher : PageFunction<bool>, IDisposable
    {
        PageFunction<bool> page1;
        public event WizardReturnEventHandler WizardReturn;

        public WizardLauncher(PageFunction<bool> page1)
        {
            this.page1 = page1;
        }

        protected override void Start()
        {
            base.Start();

            // KeepAlive keeps this instance in the journal, so its subscription survives
            // navigation away from it.
            this.KeepAlive = true;
            page1.Return += new ReturnEventHandler<bool>(wizardPage_Return);
            NavigationService.Navigate(page1);
        }

        public void wizardPage_Return(object sender, ReturnEventArgs<bool> e)
        {
            if(WizardReturn != null)
                WizardReturn(this, new WizardReturnEventArgs(e.Result));
        }

        public void Dispose()
        {
            // Unsubscribing here stops the page from holding a reference back to this launcher.
            page1.Return -= new ReturnEventHandler<bool>(wizardPage_Return);
            page1 = null;
            this.KeepAlive = false;
        }
    }

    /// <summary>
    /// Carries the wizard's outcome to WizardReturn subscribers.
    /// </summary>
    public class WizardReturnEventArgs
    {
        bool result;
        public WizardReturnEventArgs(bool result)
        {
            this.result = result;
        }

        public bool Result
        {
            get { return result; }
        }
    }
}
