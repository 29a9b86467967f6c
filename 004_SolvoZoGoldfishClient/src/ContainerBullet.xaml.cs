/*
 * A WPF list entry for one instrument container in the main window. It shows the container's name,
 * an image and the instruments in its slots, using one list for the collapsed state and another
 * for the expanded (selected) state. On load it reports each existing instrument to the main
 * window, then subscribes to the container's add and remove events so the lists stay current. When
 * the last instrument is removed it unsubscribes and passes itself to the main window's
 * RemoveInstrument. A separate view window can be opened, and it is tracked until it closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Client.NewInstrumentWizard;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Instrument;

namespace SolvoZo.Goldfish.Client
{
    public partial class ContainerBullet : UserControl, IComparable
    {
        GoldfishCore core;
        InstrumentContainer container;
        Main mainWindow;
        bool selected = false;
        InstrumentContainerView view;
        public InstrumentContainer Container
        {
            get
            {
                return this.container;
            }
        }
        public bool IsSelected
        {
            get
            {
                return this.selected;
            }
            set
            {
                this.selected = value;
                // Selecting doubles the height and image width (55 to 110, 48 to 96) and swaps
                // which list is visible. SetImage then re-picks the image for the new state.
                if (selected)
                {
                    this.Height = 110;
                    this.imgBullet.Width = 96;
                    this.lstInstruments1.Visibility = Visibility.Collapsed;
                    this.lstInstruments2.Visibility = Visibility.Visible;
                }
                else
                {
                    this.Height = 55;
                    this.imgBullet.Width = 48;
                    this.lstInstruments1.Visibility = Visibility.Visible;
                    this.lstInstruments2.Visibility = Visibility.Collapsed;
                }
                this.SetImage();
            }
        }
        public ContainerBullet(Main mainWindow, GoldfishCore core, InstrumentContainer container)
        {
            this.InitializeComponent();
            this.core = core;
            this.container = container;
            this.mainWindow = mainWindow;
            this.Height = 55;
            this.lstInstruments1.Visibility = Visibility.Visible;
            this.lstInstruments2.Visibility = Visibility.Collapsed;
        }
        void SetImage()
        {
            // The large variant is used only when the bullet is selected and ImageManager reports
            // it exists. Otherwise the base key is used, so a missing large image falls back
            // without error.
            string imageKey = "dosedock";
            if (this.IsSelected && ImageManager.Exists(imageKey + "_large"))
            {
                imageKey = imageKey + "_large";
            }
            this.imgBullet.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath(imageKey)));
        }
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.btnView.Label = SolvoZo.Goldfish.Languages.Language.View;
            this.imgView.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("view")));
            // The flag is threaded through each InstrumentAdded call: each call receives the
            // previous result and returns the updated one. This way the reminder is shown at most
            // once after the loop instead of once per instrument. Each instrument must be an SLM,
            // or the cast throws.
            bool shouldRequestCalibration = false;
            foreach (InstrumentBase containerInstrument in this.container.Instruments)
            {
                shouldRequestCalibration = await this.mainWindow.InstrumentAdded(shouldRequestCalibration, (SLM)containerInstrument);
            }
            if (shouldRequestCalibration)
                this.mainWindow.ShowCalibrationReminder();
            this.Refresh();

            // Subscribing only after the initial pass means the handlers cover instruments added
            // or removed later.
            this.Container.InstrumentAdded += this.Container_InstrumentAdded;
            this.Container.InstrumentRemoved += this.Container_InstrumentRemoved;
        }
        void Refresh()
        {
            // Container events may arrive off the UI thread. Refresh then re-runs itself
            // synchronously on the dispatcher before touching any controls.
            if (!this.CheckAccess())
            {
                this.Dispatcher.Invoke((Action)this.Refresh);
                return;
            }
            this.txtName.Text = container.Name;
            this.SetImage();
            var list = this.GetInstrumentList();
            // Both lists are bound to the same list object, so the collapsed and expanded views
            // show identical entries.
            this.lstInstruments1.ItemsSource = list;
            this.lstInstruments2.ItemsSource = list;

            IbisNewInstrumentWizard.ShowWizard(this.container);

            if (this.view != null)
            {
                this.view.Refresh();
            }
        }
        List<InstrumentInfo> GetInstrumentList()
        {
            List<InstrumentInfo> list = new List<InstrumentInfo>();
            // Empty slots return null and are skipped. A CommunicationException while reading an
            // instrument's name or serial drops only that slot's entry, so the lists show only
            // instruments that answered.
            foreach (int slot in this.Container.Slots)
            {
                var instrument = this.Container.GetInstrument(slot);
                try
                {
                    if (instrument != null)
                    {
                        list.Add(new InstrumentInfo() { Slot = slot, Name = instrument.Name, SerialModel = instrument.SerialNumberAndModelNumber });
                    }
                }
                catch (CommunicationException)
                {
                }
            }
            return list;
        }
        private async void Container_InstrumentAdded(object sender, InstrumentContainer.InstrumentAddRemoveEventArgs e)
        {
            this.Refresh();
            // The initial flag is false here, so the reminder depends only on the newly added
            // instrument.
            if (await this.mainWindow.InstrumentAdded(false, (SLM)e.Instrument))
                this.mainWindow.ShowCalibrationReminder();
        }
        private void Container_InstrumentRemoved(object sender, InstrumentContainer.InstrumentAddRemoveEventArgs e)
        {
            try
            {
                // Once no slot is used, both handlers are detached before the bullet is removed,
                // so it stops reacting to the container. An open view is still refreshed. A
                // TaskCanceledException from this path is ignored.
                if (this.Container.UsedSlotCount == 0)
                {
                    this.Container.InstrumentRemoved -= this.Container_InstrumentRemoved;
                    this.Container.InstrumentAdded -= this.Container_InstrumentAdded;
                    mainWindow.RemoveInstrument(this, true);

                    if (this.view != null)
                    {
                        this.view.Refresh();
                    }
                }
                else
                {
                    this.Refresh();
                }
            }
            catch (TaskCanceledException)
            {
            }
        }
        void DoView()
        {
            // A non-null result becomes the tracked view. On a null result, an already tracked
            // view is restored if minimized and brought to the front.
            InstrumentContainerView newView = InstrumentContainerView.ShowWindow(this.mainWindow, this.core, this.Container);
            if (newView != null)
            {
                this.view = newView;
                this.view.Closed += this.View_Closed;
            }
            else
            {
                if (this.view != null)
                {
                    if (this.view.WindowState == WindowState.Minimized)
                        this.view.WindowState = WindowState.Normal;
                    this.view.Activate();
                }
            }
        }

        private void View_Closed(object sender, EventArgs e)
        {
            // Clearing the reference lets the next DoView track a fresh window and keeps Refresh
            // from updating a closed one.
            this.view.Closed -= this.View_Closed;
            this.view = null;
        }
        int IComparable.CompareTo(object obj)
        {
            // Containers sort among themselves by name; for example, "Alpha" against "Beta" gives
            // a negative result. They sort before InstrumentBullet and RemoteInstrumentBullet
            // entries, and any other type throws.
            if (obj is ContainerBullet)
            {
                return this.Container.Name.CompareTo(((ContainerBullet)obj).Container.Name);
            }
            else if (obj is InstrumentBullet)
            {
                return -1;
            }
            else if (obj is RemoteInstrumentBullet)
            {
                return -1;
            }
            else
            {
                throw new NotSupportedException("invalid comparison");
            }
        }
        private void btnView_Click(object sender, RoutedEventArgs e)
        {
            this.DoView();
        }
        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Row item bound into both instrument lists, one per occupied slot that answered.
        /// </summary>
        class InstrumentInfo
        {
            public int Slot { get; set; }
            public string Name { get; set; }
            public string SerialModel { get; set; }
        }
    }
}
