/*
 * Serves as the entry point of the desktop client. Main first handles the switches that act and
 * then exit (/help, /register, /firewall, /RunSMSJobs). It then starts logging and uses a named
 * mutex to allow one running instance; a second instance forwards its arguments over a named pipe
 * and exits. Otherwise it shows a splash screen, registers application-wide class handlers, and
 * runs the App. The handlers log window, button, menu and tab activity and record window metrics.
 * GetWindowName and GetParentName build the readable names used in those entries.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Telerik.Windows.Controls;
using System.IO;
using System.Windows.Threading;
using SolvoZo.Goldfish.Data;
using System.Reflection;
using System.IO.Pipes;
using Microsoft.Win32;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.GUILibrary.Resources;
using System.ServiceModel.Discovery;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using SolvoZo.SMS.Error;
using System.Security;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Client.Group;
using Gibraltar.Agent;
using System.Windows.Documents;
using Gibraltar.Agent.Metrics;
using ManagedCuda;

namespace SolvoZo.Goldfish.Client
{
	class Program
	{
		private const string LOGGER_CATEGORY_ERROR = "Error.Program";

		private const string RUNNING_MUTEX_NAME = "LanleLia_AnalyzerPlus_Running";

		[ DllImport( "kernel32.dll" ) ]
		static extern bool AllocConsole();

		[ DllImport( "kernel32.dll" ) ]
		static extern bool AttachConsole( int pid );

		/// <summary>
		/// WPF requires the main thread to be STA.
		/// </summary>
		[ STAThread ]
		static void Main( string[] args )
		{
			if ( args.Length == 1 && ( args[ 0 ] == "/help" || args[ 0 ] == "/?" ) )
			{
				try
				{
					// A windowed program has no console of its own. AttachConsole(-1) attaches to
					// the parent process's console, such as the shell that launched it, and
					// AllocConsole opens a new console when there is none.
					if ( !AttachConsole( -1 ) )
					{
						AllocConsole();
					}
				}
				catch ( Exception )
				{ }

				Console.WriteLine();
				Console.WriteLine( "NoiseTools v" + Assembly.GetExecutingAssembly().GetName().Version.ToString() );
				Console.WriteLine();
				Console.WriteLine( "Command Line Arguments" );
				Console.WriteLine( "/help - Displays this information" );
				Console.WriteLine( "/register - Registers file associations for .mtp, .crntd and others (admin)" );
				Console.WriteLine( "/firewall - Configure Windows Firewall (admin)" );
				Console.WriteLine( "/link <filename> - Opens the Measurement or Group specified by the given .ntlink file" );
				Console.WriteLine( "/open <filename> - Opens the given NoiseTools Database (.crntd)" );
				Console.WriteLine( "/import <filename> - Imports all measurements from the given Measurement Transfer Package (.mtp) file" );
				Console.WriteLine( "/task Download - Run the download task, opens the download window for the connected instrument" );
				Console.WriteLine( "/task Configure - Run the configure task, opens the configure window for the connected instrument" );
				Console.WriteLine( "/trigger <trigger: url> - Downloads and imports the given trigger template (.oafp) file" );
				Console.WriteLine( "/cloud <noisetools: url> - Downloads and imports measurements from optimus cloud" );
				Console.WriteLine( "<filename> - Trys to detect the file type and perform one of the above actions" );
				Console.WriteLine( "For the full NoiseTools Manual see https://vendor.example/support" );
				Console.WriteLine();
				Console.WriteLine( "Press any key to continue..." );
				// Waits for input, then exits without starting logging or the UI.
				Console.Read();

				Environment.Exit( 0 );
				return;
			}

			if ( args.Length == 1 && args[0] == "/register" )
			{
				FileRegistrationHelper.Register();
				Environment.Exit( 0 );
				return;
			}

			if ( args.Length == 1 && args[0] == "/firewall" )
			{
				// The rule targets the executable in the entry assembly's folder and is added
				// twice, once with each value of the final flag.
				string exePath = System.IO.Path.GetDirectoryName( System.Reflection.Assembly.GetEntryAssembly().Location ) + System.IO.Path.DirectorySeparatorChar + "AnalyzerPlus.exe";

				SolvoZo.SMS.NetworkHelper.AddFirewallApplicationRule( "AnalyzerPlus", exePath , false );
				SolvoZo.SMS.NetworkHelper.AddFirewallApplicationRule( "AnalyzerPlus", exePath , true );
				Environment.Exit( 0 );
				return;
			}

            // This switch only exits; nothing else is done.
            if ( args.Length == 1 && args[0] == "/RunSMSJobs" )
            {
                Environment.Exit( 0 );
                return;
            }

			// Logging starts before the single-instance check so that pipe failures below can be
			// logged.
			Logger.LoggerClass = new LoupeLogger();
			Logger.Start( "AnalyzerPlus", "Application" );

			LoupeLogger.RegisterVistaDB();

			bool createdNew = true;
			// With initial ownership requested, createdNew is false when another process already
			// created this mutex, which means another instance is running.
			Mutex mutex = new Mutex( true, RUNNING_MUTEX_NAME, out createdNew );
			if ( !createdNew )
			{
				// Sends this launch's arguments to the running instance, one per line, waiting at
				// most 2000 ms to connect. WaitForPipeDrain blocks until the other end has read
				// everything. Timeouts and I/O errors are only logged, and this process exits
				// either way.
				NamedPipeClientStream pipeStream = new NamedPipeClientStream( ".", "SolvoZo_NoiseTools_Pipe", PipeDirection.Out );
				try
				{
					pipeStream.Connect( 2000 );

					if ( pipeStream.IsConnected )
					{
						using ( StreamWriter stream = new StreamWriter( pipeStream ) )
						{
							foreach ( string arg in args ) {
								stream.WriteLine( arg );
							}

							stream.Flush();
							pipeStream.WaitForPipeDrain();
						}
					}
				}
				catch ( TimeoutException tEx )
				{
					Logger.Exception( tEx, LOGGER_CATEGORY_ERROR );
				}
				catch ( IOException ioEx )
				{
					Logger.Exception( ioEx, LOGGER_CATEGORY_ERROR );
				}
				pipeStream.Dispose();

				Environment.Exit( 0 );
			}


			try
			{
				//Show Splash Screen
				string scaleModifier = ImageManager.GetScaleModifier();

				// The scale modifier is appended to the image file name; Show(true) closes the
				// splash automatically once the app has loaded.
				SplashScreen splashScreen = new SplashScreen("pulsarimages/splash" + scaleModifier + ".png");
				splashScreen.Show(true);
			}
			catch ( Exception e )
			{
				Logger.Exception( e, LOGGER_CATEGORY_ERROR );
				//This method should still work even if the splash screen fails, because not
				//all installations of Analyzer Plus are required to have the HD images
			}

            // Keeps the mutex reachable at least up to this point.
            GC.KeepAlive( mutex );

			// Class handlers fire for every instance of the type across the application, so
			// registering them before the App runs covers every window and control. An Unloaded
			// window is treated as closed.
			EventManager.RegisterClassHandler( typeof( Window ), Window.LoadedEvent, new RoutedEventHandler( OnWindowLoaded ) );
			EventManager.RegisterClassHandler( typeof( Window ), Window.UnloadedEvent, new RoutedEventHandler( OnWindowClosed ) );
			EventManager.RegisterClassHandler( typeof( Button ), Button.ClickEvent, new RoutedEventHandler( OnButtonClicked ) );
			EventManager.RegisterClassHandler( typeof( ToggleButton ), ToggleButton.ClickEvent, new RoutedEventHandler( OnToggleButtonClicked ) );
			EventManager.RegisterClassHandler( typeof( MenuItem ), MenuItem.ClickEvent, new RoutedEventHandler( OnMenuItemClicked ) );
			EventManager.RegisterClassHandler( typeof( TabItem ), Selector.SelectedEvent, new RoutedEventHandler( OnTabControlSelected ) );


			App app = new App();
			app.Exit += new ExitEventHandler( app_Exit );
			//Holding on to this here prevents the AnalyzerPlus Mutex from going out of scope when AnalyzerPlus is still open
			app.mutex = mutex;

			app.InitializeComponent();
			try
			{
				// Exceptions escaping the application's run loop are logged and shown in the fatal
				// error display.
				app.Run();
			}
			catch ( Exception e )
			{
				Logger.Exception( e, LOGGER_CATEGORY_ERROR );
				FatalErrorDisplay.Show( e );
			}
		}

		static void app_Exit( object sender, ExitEventArgs e )
		{
			// Pairs with Logger.Start, so logging stops when the application exits.
			Logger.Stop();
		}

		/// <summary>
		/// Logs each loaded window and adds one to both the overall and the per-name window
		/// metrics.
		/// </summary>
		static void OnWindowLoaded( object sender, System.Windows.RoutedEventArgs e )
		{
			string name = GetWindowName( sender );

			Log.Verbose( "App.WindowLoaded", "Window Loaded", name );

			RecordWindowOpened();
			RecordWindowInstanceOpen( sender );
		}

		/// <summary>
		/// Falls back step by step. The sender's ToString is used, but when it is exactly
		/// "System.Windows.Window" the window's Name is tried, then its Title, then its content's
		/// ToString. Content that is null, a Grid or a Border yields "Unknown"; for example, an
		/// unnamed, untitled Window holding a Grid gives "Unknown".
		/// </summary>
		private static string GetWindowName( object sender )
		{
			var name = sender.ToString();
			if ( name == "System.Windows.Window" )
			{
				var window = (Window)sender;
				name = window.Name;
				if ( string.IsNullOrEmpty( name ) )
				{
					name = window.Title;
					if ( string.IsNullOrEmpty( name ) )
					{
						if (window.Content == null || window.Content is Grid || window.Content is Border) {
							name = "Unknown";
						} else {
							name = window.Content.ToString();
						}
					}
				}
			}
			return name;
		}

		static void OnWindowClosed( object sender, System.Windows.RoutedEventArgs e )
		{
			string name = GetWindowName( sender );

			Log.Verbose( "App.WindowClosed", "Window Closed", name );
			RecordWindowClosed();
			RecordWindowInstanceClosed( sender );
		}

		/// <summary>
		/// Writes +1 to the "Open" event metric, which is summarised as a running sum.
		/// RecordWindowClosed writes -1 to the same metric, so the sum equals the number of windows
		/// currently open. The definition is created and registered only on first use.
		/// </summary>
		private static void RecordWindowOpened()
		{
			EventMetricDefinition definition;
			if ( EventMetricDefinition.TryGetValue( "NoiseTools", "Windows", "Open", out definition ) == false )
			{
				definition = new EventMetricDefinition( "NoiseTools", "Windows", "Open" );
				definition.AddValue( "window", typeof( int ), SummaryFunction.RunningSum, "Windows", "Windows Open.", "Total Number of Windows Opened." );
				EventMetricDefinition.Register( ref definition );
			}

			EventMetric eventMetric = EventMetric.Register( definition, null );
			EventMetricSample sample = eventMetric.CreateSample();
			sample.SetValue( "window", 1 );
			sample.Write();
		}

		/// <summary>
		/// Uses the same pattern keyed by window name: each name gets its own metric instance, so
		/// two loads and one unload of the same window leave that instance's sum at 1.
		/// </summary>
		private static void RecordWindowInstanceOpen( object sender )
		{
			EventMetricDefinition definition;
			if ( EventMetricDefinition.TryGetValue( "NoiseTools", "Windows", "Instance Count", out definition ) == false )
			{
				definition = new EventMetricDefinition( "NoiseTools", "Windows", "Instance Count" );
				definition.AddValue( "count", typeof( int ), SummaryFunction.RunningSum, "No. Times Opened", "", "" );
				EventMetricDefinition.Register( ref definition );
			}

			string instanceName = GetWindowName( sender );
			var instance = EventMetric.Register( definition, instanceName );
			EventMetricSample sample = instance.CreateSample();
			sample.SetValue( "count", 1 );
			sample.Write();
		}



		/// <summary>
		/// Mirrors RecordWindowOpened, writing -1 for an unloaded window.
		/// </summary>
		private static void RecordWindowClosed()
		{
			EventMetricDefinition definition;
			if ( EventMetricDefinition.TryGetValue( "NoiseTools", "Windows", "Open", out definition ) == false )
			{
				definition = new EventMetricDefinition( "NoiseTools", "Windows", "Open" );
				definition.AddValue( "window", typeof( int ), SummaryFunction.RunningSum, "Windows", "Windows Open.", "Total Number of Windows Opened." );
				EventMetricDefinition.Register( ref definition );
			}

			EventMetric eventMetric = EventMetric.Register( definition, null );
			EventMetricSample sample = eventMetric.CreateSample();
			sample.SetValue( "window", -1 );
			sample.Write();
		}

		/// <summary>
		/// Mirrors RecordWindowInstanceOpen, writing -1.
		/// </summary>
		private static void RecordWindowInstanceClosed( object sender )
		{
			EventMetricDefinition definition;
			if ( EventMetricDefinition.TryGetValue( "NoiseTools", "Windows", "Instance Count", out definition ) == false )
			{
				definition = new EventMetricDefinition( "NoiseTools", "Windows", "Instance Count" );
				definition.AddValue( "count", typeof( int ), SummaryFunction.RunningSum, "No. Times Opened", "", "" );
				EventMetricDefinition.Register( ref definition );
			}

			string instanceName = GetWindowName( sender );
			var instance = EventMetric.Register( definition, instanceName );
			EventMetricSample sample = instance.CreateSample();
			sample.SetValue( "count", -1 );
			sample.Write();
		}




		/// <summary>
		/// Logs only buttons with a non-empty Name, prefixed by the context from GetParentName and
		/// a space when that context is not null.
		/// </summary>
		static void OnButtonClicked( object sender, System.Windows.RoutedEventArgs e )
		{
			var button = sender as Button;
			if ( button != null )
			{
				if ( button.Name != null && !button.Name.Equals( "" ) )
				{
					string parentName = GetParentName( button );
					if ( parentName == null )
					{
						Log.Verbose( "App.ButtonClicked", "Button Clicked", button.Name );
					}
					else
					{
						Log.Verbose( "App.ButtonClicked", "Button Clicked", parentName + " " + button.Name );
					}
				}
			}
		}

		/// <summary>
		/// Applies the same logging rule as OnButtonClicked to toggle buttons.
		/// </summary>
		static void OnToggleButtonClicked( object sender, System.Windows.RoutedEventArgs e )
		{
			var button = sender as ToggleButton;
			if ( button != null )
			{
				if ( button.Name != null && !button.Name.Equals( "" ) )
				{
					string parentName = GetParentName( button );
					if ( parentName == null )
					{
						Log.Verbose( "App.ToggleButtonClicked", "Toggle Button Clicked", button.Name );
					}
					else
					{
						Log.Verbose( "App.ToggleButtonClicked", "Toggle Button Clicked", parentName + " " + button.Name );
					}
				}
			}
		}

		/// <summary>
		/// Applies the same logging rule to menu items.
		/// </summary>
		static void OnMenuItemClicked( object sender, System.Windows.RoutedEventArgs e )
		{
			var button = sender as MenuItem;
			if ( button != null )
			{
				if ( button.Name != null && !button.Name.Equals( "" ) )
				{
					string parentName = GetParentName( button );
					if ( parentName == null )
					{
						Log.Verbose( "App.MenuItemClicked", "Menu Item Clicked", button.Name );
					}
					else
					{
						Log.Verbose( "App.MenuItemClicked", "Menu Item Clicked", parentName + " " + button.Name );
					}
				}
			}
		}

		/// <summary>
		/// Uses the tab's Name, or its Header text when the Name is empty; tabs with neither are
		/// not logged.
		/// </summary>
		static void OnTabControlSelected( object sender, System.Windows.RoutedEventArgs e )
		{
			var tab = sender as TabItem;
			if ( tab != null )
			{
				if ( tab.Name != null && !tab.Name.Equals( "" ) )
				{
					string parentName = GetParentName( tab );
					if ( parentName == null )
					{
						Log.Verbose( "App.TabItemSelected", "Tab Selected", tab.Name );
					}
					else
					{
						Log.Verbose( "App.TabItemSelected", "Tab Selected", parentName + " " + tab.Name );
					}
				}
				else
				{
					if ( tab.Header != null && !tab.Header.ToString().Equals( "" ) )
					{
						string parentName = GetParentName( tab );
						if ( parentName == null )
						{
							Log.Verbose( "App.TabItemSelected", "Tab Selected", tab.Header.ToString() );
						}
						else
						{
							Log.Verbose( "App.TabItemSelected", "Tab Selected", parentName + " " + tab.Header.ToString() );
						}
					}
				}
			}
		}

		/// <summary>
		/// Walks up the logical Parent chain and returns at the first recognised container. A
		/// Window gives its GetWindowName result, a Page its ToString, and a GroupControl
		/// "Group(...)". A MeasurementControl gives "Measurement(...)" followed by the name of the
		/// outermost TabItem passed below it, for example "Measurement(...) tabA". TabItems do not
		/// stop the walk. The method returns null when the chain reaches a null or
		/// non-FrameworkElement parent.
		/// </summary>
		private static string GetParentName( DependencyObject item )
		{
			string result = null;

			while ( item != null && item is FrameworkElement )
			{
				item = ( (FrameworkElement)item ).Parent;
				if ( item is Window )
				{
					return GetWindowName( item );
				}

				if ( item is Page )
				{
					return item.ToString();
				}

				if ( item is TabItem )
				{
					result = ( (TabItem)item ).Name;
					continue;
				}

				if ( item is MeasurementControl )
				{
					if ( result != null )
					{
                        return "Measurement(" + ( (MeasurementControl)item ).Measurement.ToString() + ") " + result;
					}
					return "Measurement(" + ( (MeasurementControl)item ).Measurement.ToString() + ")";
				}

				if ( item is GroupControl )
				{
					return "Group(" + ( (GroupControl)item ).Group.ToString() + ")";
				}
			}

			return null;
		}
	}
}
