#pragma warning disable 1591

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for PeriodicCalculationWindow.xaml
    /// </summary>
    public partial class PeriodicCalculationWindow : Window
    {
        #region Constructors (5)

        /// <summary>
        /// Initializes a new instance of the <see cref="PeriodicCalculationWindow" /> class.
        /// </summary>
        public PeriodicCalculationWindow()
        {
            this.InitializeComponent();
            this.Title = SolvoZo.Goldfish.Languages.Language.PeriodicCalculationWizard;
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PeriodicCalculationWindow" /> class.
        /// </summary>
        /// <param name="core">The core.</param>
        public PeriodicCalculationWindow(Core core)
            : this()
        {
            // The wizard is set up with no measurements passed in, unlike the other constructors.
            this.pcw.Init(core);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PeriodicCalculationWindow" /> class.
        /// </summary>
        /// <param name="measurement">The measurement.</param>
        /// <param name="core">The core.</param>
        public PeriodicCalculationWindow(Betta.Data.MeasurementBase measurement, Core core)
            : this()
        {
            // A single measurement is wrapped in a one-element array so it uses the same
            // list-based Init as multiple measurements.
            this.pcw.Init(new Betta.Data.MeasurementBase[] { measurement }, core);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PeriodicCalculationWindow" /> class.
        /// </summary>
        /// <param name="measurements">The measurements.</param>
        /// <param name="core">The core.</param>
        public PeriodicCalculationWindow(IList<Betta.Data.MeasurementBase> measurements, Core core)
            : this()
        {
            this.pcw.Init(measurements, core);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PeriodicCalculationWindow" /> class.
        /// </summary>
        /// <param name="measurements">The measurements.</param>
        /// <param name="core">The core.</param>
        /// <param name="availableTHTypes">Available TH Types.</param>
        /// <param name="availableOctTHTypes">Available Octave TH Types.</param>
        public PeriodicCalculationWindow(IList<Betta.Data.MeasurementBase> measurements, Core core, List<string> availableTHTypes, List<string> availableOctTHTypes)
            : this()
        {
            this.pcw.Init(measurements, core, availableTHTypes, availableOctTHTypes);
        }

        #endregion Constructors

        #region Methods (2)

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Closing is refused while the wizard reports it cannot close, e.g. during work in
        /// progress; the only way through is for CanClose to become true.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!this.pcw.CanClose)
            {
                e.Cancel = true;
            }
        }

        #endregion Methods
    }
}
#pragma warning restore 1591
