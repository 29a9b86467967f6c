/*
 * Lets the user choose a language, date format and time format for a new instrument. They can
 * click one of seven flag images that applies a fixed preset, or set each value in its own combo
 * box. Every choice is written into the wizard data object passed to the constructor. The flag
 * list's index is the only link between a flag and its preset, so the image order set in the
 * constructor must match the cases in Page_Loaded and lstLanguage_SelectionChanged. A flag click
 * pushes its preset into the combos, and their own handlers write the values back into the data.
 */
using SolvoZo.Betta.GFData;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using GFLanguage = SolvoZo.Betta.GFData.InstrumentLanguage;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    /// <summary>
    /// Interaction logic for NewInstrumentWizardPageCulture.xaml
    /// </summary>
    public partial class NewInstrumentWizardPageCulture : Page
    {
        #region --- Private Members ---
        /// <summary>
        /// Read when the page loads and written by every selection handler; lang, date, time and
        /// quickset are the only fields this page touches.
        /// </summary>
        private NewInstrumentWizard.WizardData data;
        #endregion

        #region --- Constructor ---
        public NewInstrumentWizardPageCulture(NewInstrumentWizard.WizardData data)
        {
            InitializeComponent();
            this.data = data;

            // The order of these codes fixes the flag indexes 0 to 6 used by both preset switches
            // (for example, "eu" is index 5), so reordering them needs the same change in both
            // switches.
            PopulateLanguageList(new string[] { "gb", "us", "fr", "de", "it", "eu", "es" });

            // The combo items are the enum member names as strings, so a value is selected with
            // ToString() and read back with Enum.Parse.
            List<String> s = new List<string>(Enum.GetNames(typeof(GFLanguage)));
            cmbLanguage.ItemsSource = s;
            // The items are added in this order so that an item's index can be cast directly to
            // and from DateFormat, which relies on the enum's numeric order matching it.
            cmbDateFormat.Items.Add(Languages.Language.Date_DDMMYY_Stroke);
            cmbDateFormat.Items.Add(Languages.Language.Date_MMDDYY_Stroke);
            cmbDateFormat.Items.Add(Languages.Language.Date_DDMMYY_Dot);
            cmbDateFormat.Items.Add(Languages.Language.Date_DDMMYY_Hyphen);
            cmbDateFormat.Items.Add(Languages.Language.Date_YYMMDD_Hyphen);

            // As with the dates, an item's index is cast directly to and from TimeFormat, so this
            // order must follow the enum's numeric order.
            cmbTimeFormat.Items.Add(Languages.Language.Time_HHMMSS_24);
            cmbTimeFormat.Items.Add(Languages.Language.Time_HHMMSS_12);

            this.Title = Languages.Language.LanguageAndRegionalSettings; 
            lblDate.Text = Languages.Language.SelectDateFormat;
            lblTime.Text = Languages.Language.SelectTimeFormat;
            lblLanguage.Text = Languages.Language.SelectLanguage;            
            lblFlag.Text = Languages.Language.SelectFlagToBegin;
            lblThenChoose.Text = Languages.Language.ThenChooseExactOptions;
        }        
        #endregion

        #region --- Private Methods ---
        /// <summary>
        /// Adds one image per code to lstLanguage in array order, with the country name as its
        /// tooltip and the path from ImageManager.GetPath as its source, so each item's index
        /// equals its code's array index.
        /// </summary>
        private void PopulateLanguageList(string[] lang)
        {
            for (int i = 0; i < lang.Length; i++)
            {
                Image image = new Image();
                image.Width = 110;
                image.Margin = new Thickness(5);
                image.ToolTip = GetCountryName(lang[i]);
                image.Source = new BitmapImage(new Uri(ImageManager.GetPath(lang[i])));
                lstLanguage.Items.Add(image);
            }
        }

        /// <summary>
        /// Maps a code to a tooltip name, and an unknown code falls through as itself, so "xx"
        /// shows "xx".
        /// </summary>
        private string GetCountryName(string lang)
        {
            switch (lang)
            {
                case "gb":
                    return "United Kingdom";
                case "us":
                    return "United States of America";
                case "fr":
                    return "France";
                case "de":
                    return "Germany";
                case "es":
                    return "Spain";
                case "eu":
                    return "European Union";
                case "it":
                    return "Italy";
                default:
                    return lang;
            }
        }
        #endregion

        #region --- Event Handlers ---
        /// <summary>
        /// Selects the flag whose preset matches all four stored values, trying the presets in
        /// index order. Presets 0 and 5 differ only in quickset, so that field decides between
        /// them.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (data.lang == GFLanguage.en_gb &&
                data.date == DateFormat.DDMMYY_Stroke &&
                data.time == TimeFormat.TWENTYFOUR_24H_HH_MM_SS &&
                data.quickset == QuickSetting.English_GreatBritain)
            {
                // Changing SelectedIndex raises lstLanguage_SelectionChanged, which writes the
                // same preset back into data and fills the combos.
                lstLanguage.SelectedIndex = 0;
            }
            else if (data.lang == GFLanguage.en_us &&
                data.date == DateFormat.DDMMYY_Stroke &&
                data.time == TimeFormat.TWENTYFOUR_24H_HH_MM_SS &&
                data.quickset == QuickSetting.English_UnitedStates)
            {
                lstLanguage.SelectedIndex = 1;
            }
            else if (data.lang == GFLanguage.fr_fr &&
                data.date == DateFormat.YYMMDD_Hyphen &&
                data.time == TimeFormat.TWENTYFOUR_24H_HH_MM_SS &&
                data.quickset == QuickSetting.English_UnitedStates)
            {
                lstLanguage.SelectedIndex = 2;
            }
            else if (data.lang == GFLanguage.de_de &&
                data.date == DateFormat.DDMMYY_Stroke &&
                data.time == TimeFormat.TWENTYFOUR_24H_HH_MM_SS &&
                data.quickset == QuickSetting.English_UnitedStates)
            {
                lstLanguage.SelectedIndex = 3;
            }
            else if (data.lang == GFLanguage.en_gb &&
                data.date == DateFormat.MMDDYY_Stroke &&
                data.time == TimeFormat.TWELVE_12H_HH_MM_SS &&
                data.quickset == QuickSetting.ItalianItaly)
            {
                lstLanguage.SelectedIndex = 4;
            }
            else if (data.lang == GFLanguage.en_gb &&
                data.date == DateFormat.DDMMYY_Stroke &&
                data.time == TimeFormat.TWENTYFOUR_24H_HH_MM_SS &&
                data.quickset == QuickSetting.English_UnitedStates)
            {
                lstLanguage.SelectedIndex = 5;
            }
            else if (data.lang == GFLanguage.es_es &&
                data.date == DateFormat.DDMMYY_Stroke &&
                data.time == TimeFormat.TWENTYFOUR_24H_HH_MM_SS &&
                data.quickset == QuickSetting.English_UnitedStates)
            {
                lstLanguage.SelectedIndex = 6;
            }
            else
            {
                // When no preset matches, clearing the flag reaches the early return in the
                // selection handler, so the stored values survive and are shown in the combos
                // directly.
                lstLanguage.SelectedIndex = -1;
                cmbLanguage.SelectedItem = data.lang.ToString();
                // The index equals the enum's numeric value, which matches the item order set in
                // the constructor.
                cmbDateFormat.SelectedIndex = (int)data.date;
                cmbTimeFormat.SelectedIndex = (int)data.time;
            }

            lstLanguage.Focus();
        }

        /// <summary>
        /// Applies the preset for the clicked flag, then pushes it into the combos. Index -1, when
        /// the selection is cleared, leaves the stored values as they are.
        /// </summary>
        private void lstLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstLanguage.SelectedIndex == -1)
                return;

            // Each case must match the flag at the same index in the constructor's code array; the
            // default branch is taken for any index above 6.
            switch (lstLanguage.SelectedIndex)
            {
                case 0:
                    data.lang = GFLanguage.en_gb;
                    data.date = DateFormat.DDMMYY_Stroke;
                    data.time = TimeFormat.TWENTYFOUR_24H_HH_MM_SS;
                    data.quickset = QuickSetting.English_GreatBritain;
                    break;
                case 1:
                    data.lang = GFLanguage.en_us;
                    data.date = DateFormat.DDMMYY_Stroke;
                    data.time = TimeFormat.TWENTYFOUR_24H_HH_MM_SS;
                    data.quickset = QuickSetting.English_UnitedStates;
                    break;
                case 2:
                    data.lang = GFLanguage.fr_fr;
                    data.date = DateFormat.YYMMDD_Hyphen;
                    data.time = TimeFormat.TWENTYFOUR_24H_HH_MM_SS;
                    data.quickset = QuickSetting.English_UnitedStates;
                    break;
                case 3:
                    data.lang = GFLanguage.de_de;
                    data.date = DateFormat.DDMMYY_Stroke;
                    data.time = TimeFormat.TWENTYFOUR_24H_HH_MM_SS;
                    data.quickset = QuickSetting.English_UnitedStates;
                    break;
                case 4:
                    data.lang = GFLanguage.en_gb;
                    data.date = DateFormat.MMDDYY_Stroke;
                    data.time = TimeFormat.TWELVE_12H_HH_MM_SS;
                    data.quickset = QuickSetting.ItalianItaly;
                    break;
                case 5:
                    data.lang = GFLanguage.en_gb;
                    data.date = DateFormat.DDMMYY_Stroke;
                    data.time = TimeFormat.TWENTYFOUR_24H_HH_MM_SS;
                    data.quickset = QuickSetting.English_UnitedStates;
                    break;
                case 6:
                    data.lang = GFLanguage.es_es;
                    data.date = DateFormat.DDMMYY_Stroke;
                    data.time = TimeFormat.TWENTYFOUR_24H_HH_MM_SS;
                    data.quickset = QuickSetting.English_UnitedStates;
                    break;
                default:
                    data.lang = GFLanguage.en_gb;
                    data.date = DateFormat.DDMMYY_Stroke;
                    data.time = TimeFormat.TWENTYFOUR_24H_HH_MM_SS;
                    data.quickset = QuickSetting.English_UnitedStates;
                    break;
            }

            // Setting the combos raises their own handlers, which write these same values back
            // into data.
            cmbLanguage.SelectedItem = data.lang.ToString();
            cmbDateFormat.SelectedIndex = (int)data.date;
            cmbTimeFormat.SelectedIndex = (int)data.time;
        }

        private void cmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item is an enum name from the constructor's list, so Parse turns
            // "en_gb" back into GFLanguage.en_gb.
            data.lang = (GFLanguage)Enum.Parse(typeof(GFLanguage), cmbLanguage.SelectedItem.ToString());
        }

        private void cmbDateFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The item index becomes the enum value, so the second item (index 1, MMDDYY with
            // strokes) gives the DateFormat whose value is 1.
            data.date = (DateFormat)(UInt16)cmbDateFormat.SelectedIndex;
        }

        private void cmbTimeFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The item index becomes the enum value, so index 0 (the 24-hour item) gives the
            // TimeFormat whose value is 0.
            data.time = (TimeFormat)(UInt16)cmbTimeFormat.SelectedIndex;
        }       
        #endregion        
    }
}
