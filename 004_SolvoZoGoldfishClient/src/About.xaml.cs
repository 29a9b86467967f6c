/*
 * Shows the about-and-support window. The constructor picks the starting tab. Window_Loaded fills
 * every label, image and tab header from the language and image resources, lists the assemblies
 * and plug-ins, and loads the license text into the license tab. If listing plug-ins or reading
 * the license fails, the error is logged, the affected controls stay empty, and the rest of the
 * window still loads. The modules column starts at zero width, and only the key shortcut handled
 * in Window_KeyDown makes it visible.
 */
using System.Reflection;
using SolvoZo.Betta;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS;
using SolvoZo.SMS.Error;
using Microsoft.Win32;
using SolvoZo.GUILibrary;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using Window = System.Windows.Window;

namespace SolvoZo.Goldfish.Client
{
	public partial class About : Window
	{
		/// <summary>
		/// Category passed to Logger.Exception for both logged failures in Window_Loaded.
		/// </summary>
		private const string LOGGER_CATEGORY_ERROR = "Error.About";

		private GoldfishCore core;

		public About(GoldfishCore core, int showTab)
		{
			InitializeComponent();
			this.core = core;
			// Any index inside the tab control's range selects that tab. An out-of-range value,
			// such as -1, falls through to the About tab.
			if (showTab >= 0 && showTab < tabMain.Items.Count)
			{
				tabMain.SelectedIndex = showTab;
				return;
			}
			tabAbout.IsSelected = true;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Icon = (BitmapFrame.Create(new Uri(ImageManager.GetPath("window"))));
			Title = SquidLanguage.AboutAndSupportInformation;
			BitmapImage bitImage = new BitmapImage(new Uri(ImageManager.GetPath("noisetools")));
			imgSoftware.Source = bitImage;
			BitmapImage bitImage2 = new BitmapImage(new Uri(ImageManager.GetPath("logo")));
			imgCompany.Source = bitImage2;
			tabAbout.Header = SquidLanguage.About;
			tabSupport.Header = SquidLanguage.Support;
			tabLicense.Header = SquidLanguage.License;
			label4.Content = SquidLanguage.Modules_;
			label5.Content = SquidLanguage.InstalledAddOns_;
			lblCopyright.Text = GoldfishLanguage.Copyright;
			tabCompanies.SelectedItem = tabCirrus;
			// Hides the modules list by giving its column zero width until Window_KeyDown widens
			// it.
			colModules.Width = new GridLength(0.0);
			// Cleared first so that the label stays empty if building the version string throws
			// the NullReferenceException swallowed below.
			lblVersion.Text = "";
			try
			{
				lblVersion.Text = String.Format(GoldfishLanguage.Version_,
					Assembly.GetExecutingAssembly().GetName().Version + " " + SolvoZo.SMS.SMSManager.GetSoftwareInfo(Main.ANALYZERPLUS_INFO).ChannelString);
			}
			catch (NullReferenceException)
			{
			}
			try
			{
				// The modules list shows every assembly that PluginLoader.ListAllAssemblies
				// returns. The plug-ins list shows the AssemblyList of a loader for
				// NoiseSystem.Noise after Load runs. If either step throws, the error is logged
				// and loading continues.
				lstModules.ItemsSource = PluginLoader.ListAllAssemblies();
				var loader = new PluginLoader(NoiseSystem.Noise);
				loader.Load();
				lstPlugins.ItemsSource = loader.AssemblyList;
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
			}
			var eulaPath = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "NoiseTools EULA.rtf";
			eulaPath = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "AnalyzerPlus EULA.rtf";
			var bitImg3 = new BitmapImage(new Uri(ImageManager.GetPath("analyzerplus")));
			imgSoftware.Source = bitImg3;
			// Leaves only the Pulsar company tab visible and selects it, replacing the earlier
			// selection of the Cirrus tab.
			tabPulsar.Visibility = Visibility.Visible;
			tabCirrus.Visibility = Visibility.Collapsed;
			tabCirrusGermany.Visibility = Visibility.Collapsed;
			tabCirrusFrance.Visibility = Visibility.Collapsed;
			tabCirrusSpain.Visibility = Visibility.Collapsed;
			tabCompanies.SelectedItem = tabPulsar;
			lblTrademarks.Text = "Example Acoustics Ltd, the Example Acoustics Ltd Logo and the AnalyzerPlus Logo are either registered "
			                     + "trademarks or trademarks of Example Acoustics Ltd in the United Kingdom and/or other countries. All other trademarks acknowledged.";

			try
			{
				// Opens the RTF file read-only with read sharing and loads it into a new
				// FlowDocument through a TextRange that spans the whole empty document. If the
				// file is missing or unreadable, the error is logged and the license box stays
				// empty.
				using (var fileStream = File.Open(eulaPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var doc = new FlowDocument();
					var range = new TextRange(doc.ContentStart, doc.ContentEnd);
					range.Load(fileStream, DataFormats.Rtf);
					rtbLicense.Document = doc;
				}
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
			}
		}

		private void ListModules()
		{
			var moduleList = new List<string>();
			var files = new List<string>(System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath, "*.exe"));
			files.AddRange(System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath, "*.dll"));
			foreach (var file in files)
			{
				try
				{
					var name = Assembly.ReflectionOnlyLoadFrom(file).GetName();
					moduleList.Add(name.Name + ", " + name.Version);
				}
				catch (ReflectionTypeLoadException)
				{
					continue;
				}
				catch (IOException)
				{
					continue;
				}
				catch (BadImageFormatException)
				{
					continue;
				}
			}
			lstModules.ItemsSource = moduleList;
		}

		private void textBlock2_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Opens the default mail client through the shell. A Win32Exception, such as when
				// no handler is registered for the mailto scheme, is ignored.
				Process.Start("mailto:sales@vendor.example?Subject=AnalyzerPlus");
			}
			catch (Win32Exception)
			{
			}
		}

		private void Frame_NavigationFailed(object sender, NavigationFailedEventArgs e)
		{
			// Marking the failure handled keeps a frame navigation error from surfacing as an
			// unhandled exception.
			e.Handled = true;
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Left Ctrl plus left Shift plus A gives the hidden modules column a proportional star
			// width of 41, so the list becomes visible.
			if (e.Key == Key.A && e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) && e.KeyboardDevice.IsKeyDown(Key.LeftShift))
			{
				colModules.Width = new GridLength(41, GridUnitType.Star);
			}
		}

	}
}
