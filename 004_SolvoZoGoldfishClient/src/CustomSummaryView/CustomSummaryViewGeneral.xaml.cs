/*
 * Backs the general step of a summary-view wizard: it fills the page texts, builds one check box
 * per instrument family, and writes the name, description and ticked families into the shared
 * CustomSummaryViewHolder. Every handler branches on data.p1Data.meas: measurement mode works on
 * measData and main.SummaryViews, group mode works on groupData and main.GroupSummaryViews. In
 * create mode, picking a template in the combo box resets the holder's data and refills it from a
 * stored view through LoadTemplate. Each change to the name or to a family box ends in NextButton,
 * which enables Next only when at least one family is ticked and the name is not taken.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.CustomSummaryView
{
    /// <summary>
    /// Interaction logic for CustomSummaryViewGeneral.xaml
    /// </summary>
    public partial class CustomSummaryViewGeneral : Page
    {
        /// <summary>
        /// Wizard state shared with the other steps; this page replaces measData or groupData
        /// wholesale on a template pick, so other steps must read it through the holder rather than
        /// keep a reference of their own.
        /// </summary>
        private CustomSummaryViewHolder data;

        public CustomSummaryViewGeneral(CustomSummaryViewHolder data)
        {
            this.InitializeComponent();
            this.data = data;
            this.Loaded += this.CustomSummaryViewWizardPageMeasurement2_Loaded;
        }
        /// <summary>
        /// Builds the page from the holder's current data each time it loads, so values the user
        /// entered earlier are shown again.
        /// </summary>
        private void CustomSummaryViewWizardPageMeasurement2_Loaded(object sender, RoutedEventArgs e)
        {
            // Measurement mode and group mode fill the same controls from different holder
            // objects; every handler below branches on this flag the same way.
            if (data.p1Data.meas)
            {
                txtPageDes.Text = SolvoZo.Goldfish.Languages.Language.CustomSummaryMeasurementDescription;
            }
            else
            {
                 txtPageDes.Text = SolvoZo.Goldfish.Languages.Language.CustomSummaryGroupDescription;
            }
            txtCopyFromTemplate.Text = SolvoZo.Goldfish.Languages.Language.CopyFromTemplate;
            // In edit mode there is no template to copy from, so both the label and the combo are
            // hidden, and the combo is left empty further down.
            if (data.p1Data.edit)
            {
                txtCopyFromTemplate.Visibility = Visibility.Collapsed;
                cmbTemplate.Visibility = Visibility.Collapsed;
            }
            lblNameTitle.Text = SolvoZo.Squid.Languages.Language.Name;
            lblDescriptionTitle.Text = SolvoZo.Squid.Languages.Language.Description;
            txtMeasurementType.Text = SolvoZo.Squid.Languages.Language.MeasurementType;
            // The second value of each pair is the key stored in the family lists and used as the
            // check box Name; the first is only what the user sees.
            SummaryInstrumentFmaily[] Instruments = new SummaryInstrumentFmaily[]
            {
                new SummaryInstrumentFmaily(SolvoZo.Goldfish.Languages.Language.Environmental_Name, "Environmental"),
                new SummaryInstrumentFmaily(SolvoZo.Goldfish.Languages.Language.NoiseNuisance_Name, "NoiseNuisance"),
                new SummaryInstrumentFmaily(SolvoZo.Goldfish.Languages.Language.NoiseAtWorkDose_Name, "DoseMeter"),
                new SummaryInstrumentFmaily(SolvoZo.Goldfish.Languages.Language.NoiseAtWork_Name, "NoiseAtWork")
            };

            if (data.p1Data.meas)
            {
                // A Page can raise Loaded more than once, for example after navigating back, so
                // the boxes are built only on the first load; later loads would otherwise add
                // duplicates with doubled handlers.
                if (this.staInstFam.Children.Count == 0)
                {
                    ////Add InstrumentFamily to the List.
                    foreach (var instrument in Instruments)
                    {
                        System.Windows.Controls.CheckBox cb = new System.Windows.Controls.CheckBox();
                        cb.Content = "  " + instrument.DisplayName;
                        cb.Height = 28;
                        // The box starts checked when the list holds the box Name (BackgroundName),
                        // which is what cb_Checked stores, so a stored family shows as ticked.
                        cb.IsChecked = data.measData.instrumentFamily.Contains(instrument.BackgroundName);
                        cb.Name = instrument.BackgroundName;
                        // The handlers are attached after IsChecked is set, so the initial tick
                        // does not run cb_Checked; only later user ticks update the family list.
                        cb.Checked += this.cb_Checked;
                        cb.Unchecked += this.cb_Unchecked;
                        staInstFam.Children.Add(cb);
                    }
                }
                // The name is always copied, but a null description leaves the text box as it was.
                this.txtName.Text = data.measData.name;
                if (data.measData.description != null)
                    this.txtDescription.Text = data.measData.description;
            }
            else
            {
                if (this.staInstFam.Children.Count == 0)
                {
                    ////Add InstrumentFamily to the List.
                    foreach (var instrument in Instruments)
                    {
                        System.Windows.Controls.CheckBox cb = new System.Windows.Controls.CheckBox();
                        cb.Content = "  " + instrument.DisplayName;
                        cb.Height = 28;
                        cb.IsChecked = data.groupData.instrumentFamily.Contains(instrument.BackgroundName);
                        cb.Name = instrument.BackgroundName;
                        cb.Checked += this.cb_Checked;
                        cb.Unchecked += this.cb_Unchecked;
                        staInstFam.Children.Add(cb);
                    }
                }
                this.txtName.Text = data.groupData.name;
                if (data.groupData.description != null)
                    this.txtDescription.Text = data.groupData.description;
            }

            // The combo is filled once and only in create mode; entry 0 is the Blank choice.
            if (!data.p1Data.edit && cmbTemplate.Items.Count == 0)
            {
                cmbTemplate.Items.Add(SolvoZo.Goldfish.Languages.Language.Blank);
                cmbTemplate.Items.Add(SolvoZo.Goldfish.Languages.Language.Environmental_Name);
                cmbTemplate.Items.Add(SolvoZo.Goldfish.Languages.Language.NoiseAtWork_Name);
                cmbTemplate.Items.Add(SolvoZo.Goldfish.Languages.Language.NoiseAtWorkDose_Name);
                cmbTemplate.Items.Add(SolvoZo.Goldfish.Languages.Language.NoiseNuisance_Name);
                cmbTemplate.SelectedIndex = 0;
            }
            // Runs last so the Next state matches the name and families just shown.
            NextButton();
        }
        /// <summary>
        /// Keeps the holder's name in step with every keystroke and re-checks whether the name is
        /// free.
        /// </summary>
        private void txtTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (data.p1Data.meas)
            {
                data.measData.name = this.txtName.Text;
            }
            else
            {
                data.groupData.name = this.txtName.Text;
            }
            this.NextButton();
        }
        /// <summary>
        /// Copies the description box into the active holder data on demand; unlike the name, it is
        /// not saved on each change.
        /// </summary>
        public void Description()
        {
            if (data.p1Data.meas)
            {
                data.measData.description = this.txtDescription.Text;
            }
            else
            {
                data.groupData.description = this.txtDescription.Text;
            }
        }
        /// <summary>
        /// Removing a family that is not in the list has no effect, so stray unchecks are harmless.
        /// </summary>
        private void cb_Unchecked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox fam = (System.Windows.Controls.CheckBox)sender;
            if (data.p1Data.meas)
            {
                data.measData.instrumentFamily.Remove(fam.Name);
            }
            else
            {
                data.groupData.instrumentFamily.Remove(fam.Name);
            }
            this.NextButton();
        }
        /// <summary>
        /// The Contains guard keeps each family name in the list at most once, even when a box is
        /// ticked again by code.
        /// </summary>
        private void cb_Checked(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.CheckBox fam = (System.Windows.Controls.CheckBox)sender;
            if (data.p1Data.meas)
            {
                if (!data.measData.instrumentFamily.Contains(fam.Name))
                    data.measData.instrumentFamily.Add(fam.Name);
            }
            else
            {
                if (!data.groupData.instrumentFamily.Contains(fam.Name))
                    data.groupData.instrumentFamily.Add(fam.Name);
            }
            this.NextButton();
        }

        /// <summary>
        /// A SelectedIndex of -1 means nothing is selected, so nothing is reset.
        /// </summary>
        private void cmbTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbTemplate.SelectedIndex != -1)
            {
                //Blank
                if ((string)cmbTemplate.SelectedItem == SolvoZo.Goldfish.Languages.Language.Blank)
                {
                    if (data.p1Data.meas)
                    {
                        // Blank throws away all loaded or typed values by giving the holder a new,
                        // empty data object and clearing the controls.
                        data.measData = new CustomSummaryViewHolder.MeasurementWizardData();
                        this.txtName.Text = "";
                        this.txtDescription.Text = "";
                        foreach (System.Windows.Controls.CheckBox i in staInstFam.Children)
                        {
                            i.IsChecked = false;
                        }
                    }
                    else
                    {
                        data.groupData = new CustomSummaryViewHolder.GroupWizardData();
                        this.txtName.Text = "";
                        this.txtDescription.Text = "";
                        foreach (System.Windows.Controls.CheckBox i in staInstFam.Children)
                        {
                            i.IsChecked = false;
                        }
                    }
                }
                else //Load from template
                {
                    // Each shown template text is mapped back to its resource key, which is what
                    // LoadTemplate matches against the stored view Name.
                    if ((string)cmbTemplate.SelectedItem == SolvoZo.Goldfish.Languages.Language.Environmental_Name)
                        this.LoadTemplate("Environmental_Name");
                    else if ((string)cmbTemplate.SelectedItem == SolvoZo.Goldfish.Languages.Language.NoiseAtWork_Name)
                        this.LoadTemplate("NoiseAtWork_Name");
                    else if ((string)cmbTemplate.SelectedItem == SolvoZo.Goldfish.Languages.Language.NoiseAtWorkDose_Name)
                        this.LoadTemplate("NoiseAtWorkDose_Name");
                    else if ((string)cmbTemplate.SelectedItem == SolvoZo.Goldfish.Languages.Language.NoiseNuisance_Name)
                        this.LoadTemplate("NoiseNuisance_Name");
                }
            }
        }
        /// <summary>
        /// Resets the active data, finds the stored view whose Name equals the key, copies its
        /// families, panels, flags and graph types into fresh holder data, then gives it a
        /// localized copy name and re-ticks the family boxes.
        /// </summary>
        private void LoadTemplate(string name)
        {
            if (data.p1Data.meas)
            {
                // The controls are cleared while the holder still has fresh, empty data, so the
                // Unchecked handlers fired here change nothing that is kept.
                data.measData = new CustomSummaryViewHolder.MeasurementWizardData();
                this.txtName.Text = "";
                this.txtDescription.Text = "";
                foreach (System.Windows.Controls.CheckBox i in staInstFam.Children)
                {
                    i.IsChecked = false;
                }

                SolvoZo.Betta.Data.SummaryViewInfo s = null;
                // Only indices 0 to 10 are searched, so SummaryViews must hold at least 11
                // entries; the s == null test keeps the first match.
                for (int i = 0; i < 11; i++)
                {
                    if (data.main.SummaryViews[i].Name == name && s == null)
                    {
                        s = data.main.SummaryViews[i];
                    }
                }

                if (s != null)
                {
                    data.measData = new CustomSummaryViewHolder.MeasurementWizardData();

                    // Several stored views can share a Name with different families; the family of
                    // each match is collected, and a family repeated across matches is added once.
                    for (int i = 0; i < 11; i++)
                    {
                        if (data.main.SummaryViews[i].Name == name && !data.measData.instrumentFamily.Contains(data.main.SummaryViews[i].InstrumentFamily))
                        {
                            data.measData.instrumentFamily.Add(data.main.SummaryViews[i].InstrumentFamily);
                        }
                    }

                    data.measData.description = s.Description;
                    data.measData.name = s.Name;

                    // Four panel slots, indices 0 to 3, which the later code fills by position.
                    data.measData.panelData = new List<List<string>>();
                    data.measData.panelData.Add(new List<string>());
                    data.measData.panelData.Add(new List<string>());
                    data.measData.panelData.Add(new List<string>());
                    data.measData.panelData.Add(new List<string>());

                    data.measData.panelTitle = new List<string>();

                    // A missing panel is replaced by an empty one on s itself, the object held in
                    // main.SummaryViews, so the stored view keeps this empty panel afterwards.
                    if (s.Panel1 == null)
                    {
                        s.Panel1 = new SolvoZo.Betta.Data.SummaryViewInfo.Panel();
                        //Panel 1
                        s.Panel1.DataTypes = new List<SolvoZo.Betta.Data.SummaryViewInfo.Panel.OptionalDataType>();
                    }

                    for (int i = 0; i < s.Panel1.DataTypes.Count; i++)
                    {
                        data.measData.panelData[0].Add(s.Panel1.DataTypes[i].Primary);
                    }
                    data.measData.panelTitle.Add(s.Panel1.Title);

                    //Panel2
                    if (s.Panel2 == null)
                    {
                        s.Panel2 = new SolvoZo.Betta.Data.SummaryViewInfo.Panel();

                        s.Panel2.DataTypes = new List<SolvoZo.Betta.Data.SummaryViewInfo.Panel.OptionalDataType>();
                    }
                    for (int i = 0; i < s.Panel2.DataTypes.Count; i++)
                    {
                        // The Environmental template drops Panel2 entirely; its Panel3 data goes
                        // into slot 1, and slot 2 stays empty.
                        if (name != "Environmental_Name")
                        {
                            data.measData.panelData[1].Add(s.Panel2.DataTypes[i].Primary);
                        }
                    }
                    if (name != "Environmental_Name")
                    {
                        data.measData.panelTitle.Add(s.Panel2.Title);
                    }

                    //Panel3
                    if (s.Panel3 == null)
                    {
                        s.Panel3 = new SolvoZo.Betta.Data.SummaryViewInfo.Panel();

                        s.Panel3.DataTypes = new List<SolvoZo.Betta.Data.SummaryViewInfo.Panel.OptionalDataType>();
                    }

                    for (int i = 0; i < s.Panel3.DataTypes.Count; i++)
                    {
                        if (name == "Environmental_Name")
                        {
                            data.measData.panelData[1].Add(s.Panel3.DataTypes[i].Primary);
                        }
                        else
                        {
                            data.measData.panelData[2].Add(s.Panel3.DataTypes[i].Primary);
                        }
                    }
                    data.measData.panelTitle.Add(s.Panel3.Title);
                    // The empty title keeps four titles in order. Environmental gives Panel1,
                    // Panel3, "", Panel4, and the others give Panel1 through Panel4, so the title
                    // assignments at indices up to 3 below always have a slot.
                    if (name == "Environmental_Name")
                    {
                        data.measData.panelTitle.Add("");
                    }

                    //Panel4
                    if (s.Panel4 == null)
                    {
                        s.Panel4 = new SolvoZo.Betta.Data.SummaryViewInfo.Panel();

                        s.Panel4.DataTypes = new List<SolvoZo.Betta.Data.SummaryViewInfo.Panel.OptionalDataType>();
                    }

                    for (int i = 0; i < s.Panel4.DataTypes.Count; i++)
                    {
                        data.measData.panelData[3].Add(s.Panel4.DataTypes[i].Primary);
                    }

                    data.measData.panelTitle.Add(s.Panel4.Title);

                    data.measData.order = s.Order;
                    data.measData.audio = s.ShowAudio;
                    data.measData.octave = s.ShowOctave;
                    data.measData.thirdOctave = s.ShowThirdOctave;
                    data.measData.graphValues = new List<GraphType>();
                    for (int i = 0; i < s.TimeHistoryTypes.Count; i++)
                    {
                        // Each time-history data type becomes a graph entry with the fixed style
                        // "Line".
                        data.measData.graphValues.Add(new GraphType(s.TimeHistoryTypes[i].DataType, "Line"));
                    }
                    // The key is only a fallback; each known template replaces it with the
                    // localized copy prefix plus the template name, and replaces its panel
                    // headings with localized ones. The dose template sets all four headings.
                    data.measData.name = name;
                    if (name == "Environmental_Name")
                    {
                        data.measData.description = SolvoZo.Goldfish.Languages.Language.Environmental_Description;
                        data.measData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.Environmental_Name;
                        data.measData.panelTitle[0] = SolvoZo.Goldfish.Languages.Language.BasicValues;
                        data.measData.panelTitle[1] = SolvoZo.Goldfish.Languages.Language.StatisticalLevels_Ln;
                    }
                    else if (name == "NoiseAtWork_Name")
                    {
                        data.measData.description = SolvoZo.Goldfish.Languages.Language.NoiseAtWork_Description;
                        data.measData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.NoiseAtWork_Name;

                        data.measData.panelTitle[0] = SolvoZo.Goldfish.Languages.Language.BasicValues;
                        data.measData.panelTitle[1] = SolvoZo.Goldfish.Languages.Language.ProjectedExposure;
                    }
                    else if (name == "NoiseAtWorkDose_Name")
                    {
                        data.measData.description = SolvoZo.Goldfish.Languages.Language.NoiseAtWorkDose_Description;
                        data.measData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.NoiseAtWorkDose_Name;

                        data.measData.panelTitle[0] = SolvoZo.Goldfish.Languages.Language.BasicValues;
                        data.measData.panelTitle[1] = SolvoZo.Goldfish.Languages.Language.Integrator + " 1";
                        data.measData.panelTitle[2] = SolvoZo.Goldfish.Languages.Language.Integrator + " 2";
                        data.measData.panelTitle[3] = SolvoZo.Goldfish.Languages.Language.ProjectedExposure;
                    }
                    else if (name == "NoiseNuisance_Name")
                    {
                        data.measData.description = SolvoZo.Goldfish.Languages.Language.NoiseNuisance_Description;
                        data.measData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.NoiseNuisance_Name;

                        data.measData.panelTitle[0] = SolvoZo.Goldfish.Languages.Language.BasicValues;
                        data.measData.panelTitle[1] = SolvoZo.Goldfish.Languages.Language.StatisticalLevels_Ln;
                    }

                    this.txtName.Text = data.measData.name;
                    this.txtDescription.Text = data.measData.description;

                    // The boxes were already cleared at the start, so this pass normally raises no
                    // Checked or Unchecked events.
                    foreach (System.Windows.Controls.CheckBox ch in staInstFam.Children)
                    {
                        ch.IsChecked = false;
                    }

                    try
                    {
                        // The indexed loop reads Count on each pass, because ticking a box runs
                        // cb_Checked, which can append the box Name to this very list; a foreach
                        // would throw on that change.
                        for (int i = 0; i < data.measData.instrumentFamily.Count; i++)
                        {
                            string a = data.measData.instrumentFamily[i];

                            // Any family containing "Dose" is mapped to the dose box name before
                            // it is compared with box names.
                            if (a.Contains("Dose"))
                            {
                                a = "DoseMeter";
                            }

                            foreach (System.Windows.Controls.CheckBox ch in staInstFam.Children)
                            {
                                // The match ignores case. When a family differs in case from the
                                // box Name, or was mapped to DoseMeter, cb_Checked appends the box
                                // Name as a further entry. For example, a family containing "Dose"
                                // ticks the DoseMeter box, "DoseMeter" is appended, and the loop
                                // then visits it and finds that box already ticked.
                                if (a.ToUpper() == ch.Name.ToUpper())
                                {
                                    ch.IsChecked = true;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            //Group
            else
            {
                // Group mode repeats the reset and lookup pattern, but over the first 4
                // GroupSummaryViews, so at least 4 entries must exist.
                data.groupData = new CustomSummaryViewHolder.GroupWizardData();
                this.txtName.Text = "";
                this.txtDescription.Text = "";
                foreach (System.Windows.Controls.CheckBox i in staInstFam.Children)
                {
                    i.IsChecked = false;
                }

                SolvoZo.Betta.Data.GroupSummaryViewInfo s = null;
                for (int i = 0; i < 4; i++)
                {
                    if (data.main.GroupSummaryViews[i].Name == name && s == null)
                    {
                        s = data.main.GroupSummaryViews[i];
                    }
                }

                if (s != null)
                {
                    data.groupData = new CustomSummaryViewHolder.GroupWizardData();

                    data.groupData.description = s.Description;
                    data.groupData.name = s.Name;
                    data.groupData.order = s.Order;

                    // The families, table and graph are copied into new lists of the Primary
                    // values, so editing the wizard data does not change the stored group view.
                    data.groupData.instrumentFamily = new List<string>();
                    foreach (string i in s.InstrumentFamily)
                    {
                        data.groupData.instrumentFamily.Add(i);
                    }

                    data.groupData.table = new List<string>();
                    foreach (SolvoZo.Betta.Data.SummaryViewInfo.Panel.OptionalDataType i in s.Table)
                    {
                        data.groupData.table.Add(i.Primary);
                    }

                    data.groupData.graph = new List<string>();
                    foreach (SolvoZo.Betta.Data.SummaryViewInfo.Panel.OptionalDataType i in s.Graph)
                    {
                        data.groupData.graph.Add(i.Primary);
                    }

                    // As in measurement mode, the key is replaced by the localized copy name and
                    // description for each of the four known templates.
                    data.groupData.name = name;
                    if (name == "Environmental_Name")
                    {
                        data.groupData.description = SolvoZo.Goldfish.Languages.Language.Environmental_Description;
                        data.groupData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.Environmental_Name;
                    }
                    else if (name == "NoiseAtWork_Name")
                    {
                        data.groupData.description = SolvoZo.Goldfish.Languages.Language.NoiseAtWork_Description;
                        data.groupData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.NoiseAtWork_Name;
                    }
                    else if (name == "NoiseAtWorkDose_Name")
                    {
                        data.groupData.description = SolvoZo.Goldfish.Languages.Language.NoiseAtWorkDose_Description;
                        data.groupData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.NoiseAtWorkDose_Name;
                    }
                    else if (name == "NoiseNuisance_Name")
                    {
                        data.groupData.description = SolvoZo.Goldfish.Languages.Language.NoiseNuisance_Description;
                        data.groupData.name = SolvoZo.Goldfish.Languages.Language.CopyTemplate + " " + SolvoZo.Goldfish.Languages.Language.NoiseNuisance_Name;
                    }

                    this.txtName.Text = data.groupData.name;
                    this.txtDescription.Text = data.groupData.description;

                    foreach (System.Windows.Controls.CheckBox ch in staInstFam.Children)
                    {
                        ch.IsChecked = false;
                    }

                    try
                    {
                        for (int i = 0; i < data.groupData.instrumentFamily.Count; i++)
                        {
                            string a = data.groupData.instrumentFamily[i];

                            if (a.Contains("Dose"))
                            {
                                a = "DoseMeter";
                            }

                            foreach (System.Windows.Controls.CheckBox ch in staInstFam.Children)
                            {
                                if (a.ToUpper() == ch.Name.ToUpper())
                                {
                                    ch.IsChecked = true;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Enables Next only when at least one family is ticked and the current name does not clash
        /// with an existing view; with no families, Next is always disabled.
        /// </summary>
        public void NextButton()
        {
            if (data.p1Data.meas)
            {
                if (data.measData.instrumentFamily.Count > 0)
                {
                    bool s = false;
                    foreach (SolvoZo.Betta.Data.SummaryViewInfo i in data.main.SummaryViews)
                    {
                        // The clash test compares the localized text of each stored Name with the
                        // typed name. In create mode any match blocks Next, so typing the exact
                        // shown name of an existing view disables it.
                        if (Localisation.StringManager.GetString(i.Name) == data.measData.name)
                        {
                            if (!data.p1Data.edit)
                            {
                                s = true;
                                break;
                            }
                            else
                            {
                                // In edit mode a match blocks Next only when the current name
                                // differs from the Name stored at p1Data.index, so p1Data.index
                                // must be a valid index into SummaryViews.
                                if (data.measData.name != data.main.SummaryViews[data.p1Data.index].Name)
                                {
                                    s = true;
                                    break;
                                }
                            }
                        }
                    }
                    // ActivateNext receives the opposite of the clash flag.
                    if (s)
                        data.ActivateNext(false);
                    else
                        data.ActivateNext(true);
                }
                else
                {
                    data.ActivateNext(false);
                }
            }
            else
            {
                if (data.groupData.instrumentFamily.Count > 0)
                {
                    bool s = false;
                    foreach (SolvoZo.Betta.Data.GroupSummaryViewInfo i in data.main.GroupSummaryViews)
                    {
                        if (Localisation.StringManager.GetString(i.Name) == data.groupData.name)
                        {
                            if (!data.p1Data.edit)
                            {
                                s = true;
                                break;
                            }
                            else
                            {
                                // Same edit-mode rule for groups: p1Data.index must be a valid
                                // index into GroupSummaryViews.
                                if (data.groupData.name != data.main.GroupSummaryViews[data.p1Data.index].Name)
                                {
                                    s = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (s)
                        data.ActivateNext(false);
                    else
                        data.ActivateNext(true);
                }
                else
                {
                    data.ActivateNext(false);
                }
            }
        }
    }

    /// <summary>
    /// Pairs the localized text shown beside a family box with the fixed key that is stored in the
    /// family lists; because the key becomes a WPF element Name, it must be a valid identifier.
    /// </summary>
    public class SummaryInstrumentFmaily
    {
        public string DisplayName { get; private set; }
        public string BackgroundName { get; private set; }

        public SummaryInstrumentFmaily(string displayName, string backgroundName)
        {
            this.DisplayName = displayName;
            this.BackgroundName = backgroundName;
        }
    }

    /// <summary>
    /// Pairs a time-history data type with a drawing style; LoadTemplate always sets the style to
    /// "Line".
    /// </summary>
    public class GraphType
    {
        public string Item1;
        public string Item2;

        public GraphType() { }
        public GraphType(string i1, string i2)
        {
            this.Item1 = i1;
            this.Item2 = i2;
        }

        /// <summary>
        /// Returning the data type means a list or combo showing GraphType items displays that
        /// type.
        /// </summary>
        public override string ToString()
        {
            return this.Item1;
        }
    }
}
