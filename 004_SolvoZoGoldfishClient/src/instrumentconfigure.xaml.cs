/*
 * Opens at most one settings window per instrument: ShowWindow checks for and records the
 * instrument in a static list, and the constructor hosts the given InstrumentSettings control in
 * the grid. Once that control has loaded, a 500 ms timer repeatedly calls its Update on the UI
 * thread, and the window closes if the instrument stops communicating. Closing stops the timer and
 * the instrument's live data, then removes the instrument from the list so it can be opened again.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for InstrumentConfigure.xaml
	/// </summary>
	public partial class InstrumentConfigure : Window
	{
		#region Fields + Properties

		/// <summary>
		/// Shared by all windows; an instrument stays here from ShowWindow until its window's
		/// Closed handler runs.
		/// </summary>
		private static List<SLM> openInstruments = new List<SLM>();

		private GoldfishCore core;
		private SLM instrument;
		private System.Timers.Timer updateTimer;
		
		private InstrumentSettings settings;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="InstrumentConfigure"/> class.
		/// </summary>
		public InstrumentConfigure(GoldfishCore core, SLM instrument, InstrumentSettings settings)
		{
			this.InitializeComponent();

			this.core = core;
			this.instrument = instrument;
			this.settings = settings;

			this.Icon = BitmapFrame.Create(new Uri(GUILibrary.Resources.ImageManager.GetPath("window")));

			try
			{
				// Reading the instrument name can fail with CommunicationException, in which case
				// the default title is kept.
				this.Title = Languages.Language.InstrumentSettings + " - " + instrument.Name;
			}
			catch (CommunicationException)
			{
			}

			try
			{
				settings.ParentWindow = this;
				grid.Children.Add(settings);
				settings.Loaded += new RoutedEventHandler(settings_Loaded);
			}
			catch (NullReferenceException)
			{
			}
		}

		/// <summary>
		/// The handler removes itself so that the timer is created only once, even if the control
		/// loads again.
		/// </summary>
		void settings_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				settings.Loaded -= new RoutedEventHandler(settings_Loaded);
			}
			catch (NullReferenceException)
			{
			}

			updateTimer = new System.Timers.Timer(500);
			updateTimer.Elapsed += new System.Timers.ElapsedEventHandler(updateTimer_Elapsed);
			updateTimer.Start();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Shows the window.
		/// </summary>
		/// <param name="core">The core.</param>
		/// <param name="instrument">The instrument.</param>
		/// <param name="settings">The settings.</param>
		public static void ShowWindow(GoldfishCore core, SLM instrument, InstrumentSettings settings)
		{
			if (instrument == null)
				return;

			// Instruments that need a software update get no window.
			if (!instrument.SoftwareUpdateRequired && !openInstruments.Contains(instrument))
			{
				openInstruments.Add(instrument);

				InstrumentConfigure configWin = new InstrumentConfigure(core, instrument, settings);
				configWin.Show();
			}
		}

		/// <summary>
		/// The timer fires on a worker thread, so the tick stops the timer and re-runs itself on
		/// the UI thread through the Dispatcher. It restarts the timer only after a successful
		/// Update, so updates never overlap.
		/// </summary>
		private void updateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (updateTimer == null)
				return;

			try
			{
				updateTimer.Stop();

				if (!this.CheckAccess())
				{
					System.Timers.ElapsedEventHandler method = new System.Timers.ElapsedEventHandler(updateTimer_Elapsed);
					this.Dispatcher.Invoke(method, sender, e);
					return;
				}

				try
				{
					settings.Update();
				}
				catch (CommunicationException)
				{
					this.Close();
					return;
				}

				updateTimer.Start();
			}
			catch (NullReferenceException)
			{ }
			catch (ObjectDisposedException)
			{ }
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			if (updateTimer != null)
			{
				updateTimer.Stop();
				updateTimer.Dispose();
				updateTimer.Elapsed -= new System.Timers.ElapsedEventHandler(updateTimer_Elapsed);
				updateTimer = null;
			}

			try
			{
				instrument.StopLiveData();
			}
			catch (CommunicationException)
			{
			}

			// Removing the entry lets ShowWindow open a new window for this instrument.
			openInstruments.Remove(instrument);
			this.instrument = null;
			this.settings = null;
		}

		#endregion
	}
}
