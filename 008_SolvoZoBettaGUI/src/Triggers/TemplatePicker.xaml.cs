/*
 * Shows a popup under a button that lists library trigger templates which can be added to the
 * instrument. The constructor loads the library and, when CheckBeforeLoad allows it, the
 * instrument's own templates. It drops library entries already on the instrument and keeps at most
 * five. Adding one appends it to the instrument list, and TemplateManager validates and saves the
 * whole list before the popup closes.
 */
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Interaction logic for TemplatePicker.xaml
    /// </summary>
    public partial class TemplatePicker : Popup
    {
        private Core core;
        private NoiseSystem noiseSystem;
        private SLM instrument;
        private SettingsStream settings;

        /// <summary>
        /// libraryTemplates is what the list shows. instrumentTemplates is the full list written
        /// back to the settings, so it must start with every template already on the instrument.
        /// </summary>
        private List<TriggerTemplate> libraryTemplates;
        private List<TriggerTemplate> instrumentTemplates;

        public TemplatePicker()
        {
            InitializeComponent();
            txtAdd.Text = Squid.Languages.Language.AddToInstrument;
            txtInLibrary.Text = SolvoZo.Goldfish.Languages.Language.InLibrary;
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML is built and the captions are set
        /// before the lists are filled.
        /// </summary>
        public TemplatePicker(Core core, NoiseSystem noiseSystem, SLM instrument, SettingsStream settings)
            : this()
        {
            this.core = core;
            this.noiseSystem = noiseSystem;
            this.instrument = instrument;
            this.settings = settings;

            this.libraryTemplates = new List<TriggerTemplate>();
            this.instrumentTemplates = new List<TriggerTemplate>();

            TriggerTemplateLibrary.LoadLibraryTemplates(core.TriggerPath, libraryTemplates);

            if (TemplateManager.CheckBeforeLoad(settings))
            {
                List<TriggerTemplate> templatesOnInstrument = new List<TriggerTemplate>();
                TemplateManager.LoadFromSettings(settings, templatesOnInstrument);
                foreach (TriggerTemplate t in templatesOnInstrument)
                {
                    instrumentTemplates.Add(t);
                    if (libraryTemplates.Contains(t))
                    {
                        // Don't need it on the list
                        libraryTemplates.Remove(t);
                    }
                }
            }

            // Only the first five remaining library templates are offered.
            libraryTemplates = libraryTemplates.Take(5).ToList();
            lstTemplates.ItemsSource = libraryTemplates;
        }

        public static TemplatePicker Show(Button button, Core core, NoiseSystem noiseSystem, SLM instrument, SettingsStream settings)
        {
            TemplatePicker tp = new TemplatePicker(core, noiseSystem, instrument, settings);
            tp.PlacementTarget = button;
            tp.Placement = PlacementMode.Bottom;
            tp.StaysOpen = false;

            // The popup opens only when there is something to pick; otherwise a warning is shown
            // and null is returned, so callers must handle null.
            if (tp.libraryTemplates.Count > 0)
            {
                tp.IsOpen = true;
                return tp;
            }
            System.Windows.Forms.MessageBox.Show(SolvoZo.Goldfish.Languages.Language.NoTemplatesInLibraryError, Squid.Languages.Language.Error, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return null;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplate selected = lstTemplates.SelectedItem as TriggerTemplate;
            if (selected == null)
            {
                return;
            }
            instrumentTemplates.Add(selected);

            // The popup closes whether or not the check passed and the settings were saved.
            if (TemplateManager.CheckBeforeSave(settings, instrumentTemplates))
            {
                TemplateManager.SaveToSettings(settings, instrumentTemplates);
            }

            this.IsOpen = false;
        }
    }
}
