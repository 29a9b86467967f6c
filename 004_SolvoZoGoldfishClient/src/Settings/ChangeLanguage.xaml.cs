/*
 * A window that lets the user pick the application's display language and saves the choice into
 * the core's settings file. On load it localises its own labels and builds a list of specific
 * cultures whose parent chain reaches one of the supported base names, sorted by native name. The
 * combo box shows an "Automatic" entry first, then those native names, so combo index i stands for
 * availableCultures[i - 1]. Clicking the button maps the selection back, stores the culture name
 * (or null for automatic), serialises the settings to XML and closes. Window_Loaded must run
 * before button_Click, since it fills availableCultures.
 */
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace SolvoZo.Goldfish.Client.Settings
{
    /// <summary>
    /// Interaction logic for ChangeLanguage.xaml
    /// </summary>
    public partial class ChangeLanguage : Window
    {
        /// <summary>
        /// Base culture names to offer; a culture is listed when one of its ancestors, not the
        /// culture itself, appears here.
        /// </summary>
        private static string[] SUPPORTED_CULTURES = { "en", "fr", "de", "es", "it", "zh-Hans", "ko" };
        private GoldfishCore core;
        /// <summary>
        /// Filled and sorted in Window_Loaded; its order fixes how combo positions map back to
        /// cultures.
        /// </summary>
        private List<System.Globalization.CultureInfo> availableCultures;

        public ChangeLanguage(GoldfishCore core)
        {
            InitializeComponent();
            this.core = core;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            Title = SolvoZo.Goldfish.Languages.Language.NoiseToolsLanguage;
            lblLanguage.Content = SolvoZo.Goldfish.Languages.Language.SelectNoiseToolsLanguage;
            lblDescription.Text = SolvoZo.Goldfish.Languages.Language.NoiseToolsLanguageDescription;
            button.Content = Squid.Languages.Language.OK;

            //Setup Available Cultures
            availableCultures = new List<System.Globalization.CultureInfo>();
            foreach (System.Globalization.CultureInfo item in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures))
            {
                if (item.DisplayName == "English (World)")
                {
                    continue;
                }
                if (item.DisplayName == "English (Europe)")
                {
                    continue;
                }
                if (item.DisplayName == "Chinese (Simplified) Legacy")
                {
                    continue;
                }
                // The parent is passed, so a culture is never matched by its own name: "en-GB" is
                // kept because its parent "en" is listed, while "en" itself is dropped because its
                // parent is the invariant culture.
                if (MatchParent(item.Parent, SUPPORTED_CULTURES))
                {
                    availableCultures.Add(item);
                }
            }
            // Sorting happens before the combo is filled, so the combo order and this list's order
            // are the same.
            availableCultures = availableCultures.OrderBy(x => x.NativeName).ToList();

            //Build Culture Selection Based On Available Cultures
            List<string> vs = new List<string>();
            // With no stored language, the automatic entry also shows which culture is currently
            // in effect.
            if (String.IsNullOrEmpty(this.core.Settings.Language))
            {
                vs.Add(SolvoZo.Goldfish.Languages.Language.Automatic + " - " + LocalisationHelper.GetCurrentCulture().NativeName);
            }
            else
            {
                vs.Add(SolvoZo.Goldfish.Languages.Language.Automatic);
            }
            foreach (System.Globalization.CultureInfo item in availableCultures)
            {
                vs.Add(item.NativeName);
            }
            cmbLanguage.ItemsSource = vs;
            if (String.IsNullOrEmpty(this.core.Settings.Language))
            {
                cmbLanguage.SelectedIndex = 0;
            }
            else
            {
                // Selection is by text, so it relies on the current culture's native name matching
                // one of the listed entries.
                cmbLanguage.SelectedItem = LocalisationHelper.GetCurrentCulture().NativeName;
            }
        }

        /// <summary>
        /// Walks up the parent chain; the invariant culture is the root of every chain, so stopping
        /// there ends the recursion, e.g. "de-AT" checks "de", which is listed, and returns true.
        /// </summary>
        private static bool MatchParent(System.Globalization.CultureInfo item, IList<string> names)
        {
            if (item == System.Globalization.CultureInfo.InvariantCulture)
            {
                return false;
            }
            if (names.Contains(item.Name))
            {
                return true;
            }
            return MatchParent(item.Parent, names);
        }
        private void button_Click(object sender, RoutedEventArgs e)
        {
            int index = cmbLanguage.SelectedIndex;
            // Rejects -1 (nothing selected) and any index beyond Automatic plus the listed
            // cultures.
            if (index < 0 || index >= availableCultures.Count + 1)
            {
                return;
            }
            if (index == 0)
            {
                // Null means automatic; Window_Loaded treats null or empty the same way.
                core.Settings.Language = null;
            }
            else
            {
                core.Settings.Language = availableCultures[index - 1].Name;
            }
            try
            {
                // The whole settings object is written, replacing the previous settings.xml
                // contents.
                XmlSerializer serializer = new XmlSerializer(typeof(Goldfish.Settings));
                StreamWriter writer = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");
                serializer.Serialize(writer, core.Settings);
                writer.Close();
                writer.Dispose();
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // On IO or permission failure the new language stays only in core.Settings in memory,
            // and the window still closes.
            this.Close();
        }
    }
}
