/*
 * Shows a dialog listing every instrument the core reports as available and lets the user choose
 * which ones are linked to the cloud account. The constructor builds one unlinked, cloud-disabled
 * list item per instrument and sets the localized captions. On load, if the account is valid, the
 * linked serials fetched from the cloud mark the matching items and are snapshotted in
 * currentLinkedInstruments. On OK, each item's IsLinked flag is compared with that snapshot to
 * decide which instruments to link and which to unlink.
 */
using SolvoZo.Betta.Cloud;
using SolvoZo.Betta.Extra;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Interaction logic for RemoteInstrumentList.xaml
    /// </summary>
    public partial class RemoteInstrumentList : Window
    {
        public class InstrumentListItem
        {
            public SolvoZo.Betta.Data.Instrument Instrument { get; set; }
            public string Name { get; set; }
            public bool IsLinked { get; set; }
            public bool IsCloudEnabled { get; set; }
        }

        private Core core;
        /// <summary>
        /// One entry per available instrument, in core order; it becomes the list's items source
        /// when the window loads.
        /// </summary>
        private List<InstrumentListItem> instruments;
        /// <summary>
        /// Snapshot of the instruments that were linked when the window loaded; OK compares the
        /// current flags against it.
        /// </summary>
        private List<SolvoZo.Betta.Data.Instrument> currentLinkedInstruments;

        public RemoteInstrumentList(Core core)
        {
            InitializeComponent();

            this.core = core;

            instruments = new List<InstrumentListItem>();
            foreach (var instrument in core.AvailableInstruments)
            {
                instruments.Add(new InstrumentListItem { Instrument = instrument, Name = instrument.ToString(), IsLinked = false, IsCloudEnabled = false });
            }

            currentLinkedInstruments = new List<SolvoZo.Betta.Data.Instrument>();

            this.Title = SolvoZo.Goldfish.Languages.Language.RemoteInstruments;
            this.Icon = BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));

            blcGoToOptimusCloud.Text = SolvoZo.Squid.Languages.Language.GoToOptimusCloudWebsite;
            lblInstrument.Content = SolvoZo.Squid.Languages.Language.Instrument;
            lblLinkToOptimusCloud.Content = SolvoZo.Goldfish.Languages.Language.LinkToOptimusCloud;
            btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lstInstruments.ItemsSource = instruments;

            if (core.CloudAccount != null && core.CloudAccount.IsValid)
            {
                var linkedInstruments = await OptimusCloud.GetLinkedInstruments(core.CloudAccount);
                if (linkedInstruments != null)
                {
                    currentLinkedInstruments.Clear();
                    foreach (var linkedInstrument in linkedInstruments)
                    {
                        // Linked entries are matched by serial; a serial with no available
                        // instrument is skipped, and only the first item with that serial is
                        // marked.
                        var temp = instruments.Find(x => x.Instrument.Serial == linkedInstrument);
                        if (temp != null)
                        {
                            temp.IsLinked = true;
                            currentLinkedInstruments.Add(temp.Instrument);
                        }
                    }

                    // Items become cloud-enabled only after a successful fetch; with no valid
                    // account or a null result they stay disabled.
                    foreach (var instrument in instruments)
                    {
                        instrument.IsCloudEnabled = true;
                    }

                    // The items raise no change notifications, so the list is refreshed to show
                    // the new flags.
                    lstInstruments.Items.Refresh();
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (core.CloudAccount != null && core.CloudAccount.IsValid)
            {
                foreach (var instrument in instruments)
                {
                    // Link
                    if (instrument.IsLinked && !currentLinkedInstruments.Contains(instrument.Instrument))
                    {
                        // A newly ticked instrument needs an authorization value built from its
                        // serial and CPU id before it can be linked.
                        var iAuth = Core.CreateIAuth(instrument.Instrument.Serial, instrument.Instrument.CpuId);
                        OptimusCloud.LinkInstrument(core.CloudAccount, instrument.Instrument.Serial, iAuth);
                    }
                }


                // Unlinking runs as a second pass after all links. An instrument is unlinked only
                // if it was in the load-time snapshot and is now unticked; for example, with
                // snapshot {A} and flags A off, B on, B is linked first and then A is unlinked.
                foreach (var instrument in instruments)
                {
                    // Unlink
                    if (!instrument.IsLinked && currentLinkedInstruments.Contains(instrument.Instrument))
                    {
                        OptimusCloud.UnlinkInstrument(core.CloudAccount, instrument.Instrument.Serial);
                    }
                }
            }

            // OK ends the dialog with a true result even when no valid account is present and
            // nothing was sent.
            this.DialogResult = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// Records a task entry and then opens the cloud website with the default handler; any
        /// exception from either step is caught and ignored, so the dialog stays open.
        /// </summary>
        private void bulletLinkControl1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CommonTasks.AddUpdateTask("TaskGoToOptimusCloudWebsite", "", SolvoZo.Squid.Languages.Language.GoToOptimusCloudWebsite, "", "optimus_cloud");
                System.Diagnostics.Process.Start("https://instrument-cloud.example");
            }
            catch (Exception ex)
            {

            }
        }
    }
}
