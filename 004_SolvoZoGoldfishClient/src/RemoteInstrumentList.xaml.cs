/*
 * Runs a dialog for editing each instrument's remote-access flag and its cloud link. The
 * constructor wraps each instrument in an InstrumentListItem, so edits touch only these wrappers
 * until OK is pressed. On load, a valid cloud account's linked serials are fetched. Those items
 * are marked linked, recorded as the baseline in currentLinkedInstruments, and every row is
 * flagged cloud-enabled. OK copies the remote flags into core.AllInstrumentsDict by serial, then
 * compares each item's link state with the baseline to link or unlink it. Cancel only sets
 * DialogResult to false.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Cloud;
using SolvoZo.Goldfish.Languages;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client
{
    public partial class RemoteInstrumentList : Window
    {
        private GoldfishCore core;
        private List<InstrumentListItem> instruments;
        /// <summary>
        /// Links as the cloud reported them at load time. The list stays empty when there is no
        /// valid account or the fetch returns null.
        /// </summary>
        private List<Betta.Data.GoldfishInstrument> currentLinkedInstruments;

        public RemoteInstrumentList(GoldfishCore core, IList<Betta.Data.GoldfishInstrument> instruments)
        {
            InitializeComponent();
            this.core = core;

            // Populate local list - copy is necessary to allow cancel operation
            this.instruments = new List<InstrumentListItem>();
            foreach (Betta.Data.GoldfishInstrument instrument in instruments)
            {
                this.instruments.Add(new InstrumentListItem
                {
                    Instrument = instrument,
                    Name = instrument.ToString(),
                    IsRemote = instrument.remote,
                    IsLinked = false,
                    IsCloudEnabled = false
                });
            }
            currentLinkedInstruments = new List<Betta.Data.GoldfishInstrument>();

            // Localisation
            Title = Languages.Language.RemoteInstruments;
            Icon = BitmapFrame.Create(new System.Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
            blcGoToOptimusCloud.Text = Squid.Languages.Language.GoToOptimusCloudWebsite;
            lblInstrument.Content = Squid.Languages.Language.Instrument;
            lblAllowRemoteAccess.Content = Languages.Language.AllowRemoteAccess;
            lblLinkToOptimusCloud.Content = Languages.Language.LinkToOptimusCloud;
            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The items are bound before the awaited fetch, so the list shows at once with no
            // cloud state.
            lstInstruments.ItemsSource = instruments;

            // Fetch list of cloud-enabled instruments (if configured)
            if (core.CloudAccount != null && core.CloudAccount.IsValid)
            {
                // A null result leaves every item unlinked and not cloud-enabled.
                IList<string> linkedInstruments = await OptimusCloud.GetLinkedInstruments(core.CloudAccount);
                if (linkedInstruments != null)
                {
                    currentLinkedInstruments.Clear();
                    foreach (string serial in linkedInstruments)
                    {
                        // A serial with no matching local instrument is skipped. Find takes the
                        // first item with that serial.
                        InstrumentListItem item = instruments.Find(x => x.Instrument.serial == serial);
                        if (item != null)
                        {
                            item.IsLinked = true;
                            currentLinkedInstruments.Add(item.Instrument);
                        }
                    }

                    // Cloud-enabled is set for every row only after a successful fetch, so the
                    // rows stay false when there is no account or the fetch fails.
                    foreach (InstrumentListItem item in instruments)
                    {
                        item.IsCloudEnabled = true;
                    }
                    // InstrumentListItem raises no change notifications, so the list must be
                    // refreshed to show the flags set above.
                    lstInstruments.Items.Refresh();
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Apply remote option changes to local instrument array
            foreach (InstrumentListItem instrument in instruments)
            {
                // Each item's serial must be a key in AllInstrumentsDict, or the indexer throws.
                core.AllInstrumentsDict[instrument.Instrument.serial].remote = instrument.IsRemote;
            }

            // Update cloud links
            if (core.CloudAccount != null && core.CloudAccount.IsValid)
            {
                // Add linked instruments that do not already exist
                foreach (InstrumentListItem instrument in instruments)
                {
                    // The baseline holds the same instrument objects as the items, so Contains
                    // finds them even by reference. Only items newly ticked since load are linked.
                    if (instrument.IsLinked == true && currentLinkedInstruments.Contains(instrument.Instrument) == false)
                    {
                        // The link request data is built from the instrument's serial number and
                        // CPU id.
                        string postData = Core.CreateIAuth(instrument.Instrument.serial, instrument.Instrument.cpuId);
                        OptimusCloud.LinkInstrument(core.CloudAccount, instrument.Instrument.serial, postData);
                    }
                }

                // Unlink instruments that are no longer linked
                foreach (InstrumentListItem instrument in instruments)
                {
                    // Only instruments linked at load and now unticked are unlinked; unchanged
                    // items cause no call.
                    if (instrument.IsLinked == false && currentLinkedInstruments.Contains(instrument.Instrument) == true)
                    {
                        OptimusCloud.UnlinkInstrument(core.CloudAccount, instrument.Instrument.serial);
                    }
                }
            }

            // Setting DialogResult closes a window opened with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void blcGoToOptimusCloud_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A task entry for the website is recorded before the browser opens; a failure in
                // either step is swallowed.
                Betta.Extra.CommonTasks.AddUpdateTask("TaskGoToOptimusCloudWebsite", "", Squid.Languages.Language.GoToOptimusCloudWebsite, "", "optimus_cloud");
                System.Diagnostics.Process.Start("https://cloud-portal.example");
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Row wrapper bound to the list; plain auto-properties with no change notification.
        /// </summary>
        public class InstrumentListItem
        {
            public Betta.Data.GoldfishInstrument Instrument { get; set; }
            public string Name { get; set; }
            public bool IsRemote { get; set; }
            public bool IsLinked { get; set; }
            public bool IsCloudEnabled { get; set; }

        }
    }
}
