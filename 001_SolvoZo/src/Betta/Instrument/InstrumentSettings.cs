using System;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// The settings page of one kind of instrument, shown inside the instrument configuration
    /// window. One instance of each page class is kept as a plug-in; the program picks the one
    /// whose Type is the instrument's type name and has it Create the page for the instrument.
    /// Update is called every half second while the page is shown.
    /// </summary>
    public abstract class InstrumentSettings : UserControl
    {
        /// <summary>Type name of the instruments this page is for, e.g. "CR:247".</summary>
        protected string type;

        public string Type
        {
            get { return type; }
        }

        /// <summary>
        /// The window the page is shown in; the page closes it when it is done.
        /// </summary>
        public Window ParentWindow { get; set; }

        /// <summary>
        /// The page was closed.
        /// </summary>
        public event EventHandler Closed;

        public abstract InstrumentSettings Create(Core core, InstrumentBase instrument);

        /// <summary>
        /// Refreshes what the page shows of the instrument's state.
        /// </summary>
        public abstract void Update();

        protected void InvokeClosed()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
