/*
 * A window that lists user-defined summary views from main, either measurement views or group
 * views depending on the radio selection. It exports or deletes the selected view, or hands over
 * to the CustomSummaryViewHolder wizard to create, edit or import one. p1d carries the mode flags
 * (meas, edit, load), the selected object and index, and a file name to the holder, so each
 * handler sets those fields before it constructs the holder. The lists skip the leading entries of
 * main's collections (indices 0–10 for measurement views, 0–3 for group views) and show each name
 * once. Deleting removes matching entries from main and their JSON files in the "summary" folder
 * under GoldfishCore.MAIN_PATH.
 */
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Newtonsoft.Json;
using SolvoZo.Betta.Data;
using System.IO;

namespace SolvoZo.Goldfish.Client.CustomSummaryView
{
    /// <summary>
    /// Interaction logic for CustomSummaryViewWizardPage1.xaml
    /// </summary>
    public partial class CustomSummaryViewWizardPage1 : Window
    {
        private CustomSummaryViewHolder.Page1Data p1d;
        Main main;
        /// <summary>
        /// Stays true until Loaded has created p1d. The measurement radio handler and the selection
        /// handler check it, so events raised before then, such as from setting rbMeasurement in
        /// the constructor, never touch a null p1d.
        /// </summary>
        private bool intial = true;

        public CustomSummaryViewWizardPage1(Main m)
        {
            InitializeComponent();
            Icon = BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
            Title = Goldfish.Languages.Language.CustomiseSummaryViews;

            Loaded += CustomSummaryViewWizardPage1_Loaded;
            lst.Items.Clear();
            rbMeasurement.IsChecked = true;
            main = m;

        }

        private void CustomSummaryViewWizardPage1_Loaded(object sender, RoutedEventArgs e)
        {
            txtDescription.Text = Goldfish.Languages.Language.CustomSummaryDescription;

            btnNew.Content = string.Format(SolvoZo.Squid.Languages.Language.NewX, "");
            btnEdit.Content = Goldfish.Languages.Language.Edit;
            lblMeasurement.Text = string.Format(SolvoZo.Squid.Languages.Language.Measurement, "");
            lblGroup.Text = string.Format(SolvoZo.Squid.Languages.Language.Group, "");
            btnExport.Content = SolvoZo.Squid.Languages.Language.Export;
            btnLoad.Content = SolvoZo.Squid.Languages.Language.Import;
            btnDelete.Content = SolvoZo.Squid.Languages.Language.Delete;

            btnEdit.IsEnabled = false;
            btnDelete.IsEnabled = false;
            btnExport.IsEnabled = false;

            
            // Runs while intial is still true, so the selection handler ignores this reset.
            lst.SelectedIndex = -1;
            // p1d is rebuilt with defaults on every Loaded: nothing selected, not editing or
            // loading, measurement mode, no file name.
            p1d = new CustomSummaryViewHolder.Page1Data();
            p1d.index = -1;
            p1d.edit = false;
            p1d.load = false;
            p1d.svi = null;
            p1d.gsvi = null;
            p1d.fileName = "";
            p1d.meas = true;

            // Cleared only after p1d exists, so the guarded handlers can now use it safely.
            intial = false;

            LoadMeasDisplay();
        }

        private void rbMeasurement_Checked(object sender, RoutedEventArgs e)
        {
            if (!intial)
            {
                LoadMeasDisplay();
            }
        }

        public void LoadMeasDisplay()
        {
            p1d.edit = false;
            p1d.meas = true;
            // Resetting the mode clears edit and sets index to 0, not to the -1 used on load.
            p1d.index = 0;

            lst.Items.Clear();

            for (int i = 0; i < main.SummaryViews.Count; i++)
            {
                // Only indices 11 and above are listed; for example, with 14 views only indices
                // 11, 12 and 13 are considered.
                if (i > 10)
                {
                    bool add = true;
                    // Removes duplicates by Name. Views sharing a name, one per instrument family,
                    // appear once, as the first such entry found. Export and delete then act on
                    // every view with that name.
                    foreach (SummaryViewInfo svi in lst.Items)
                    {

                        if (svi.Name == main.SummaryViews[i].Name)
                        {
                            add = false;
                            break;
                        }
                    }

                    if (add)
                    {
                        lst.Items.Add(main.SummaryViews[i]);
                    }
                }
            }
        }

        private void rbGroup_Checked(object sender, RoutedEventArgs e)
        {
            LoadGroupDisplay();
        }

        public void LoadGroupDisplay()
        {
            p1d.edit = false;
            p1d.index = 0;
            p1d.meas = false;
            lst.Items.Clear();
            for (int i = 0; i < main.GroupSummaryViews.Count; i++)
            {
                // Same scheme as the measurement list, but only indices 0–3 are skipped.
                if (i > 3)
                {
                    
                    bool add = true;
                    foreach (GroupSummaryViewInfo from in lst.Items)
                    {
                        string str = from.Name;
                        if (str == main.GroupSummaryViews[i].Name)
                        {
                            add = false;
                            break;
                        }
                    }
                    if (add)
                    {
                        lst.Items.Add(main.GroupSummaryViews[i]);
                    }
                }
            }
        }

        private void cbCustomSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!intial)
            {
                if (lst.SelectedIndex != -1)
                {
                    // Decides which collection the selected item belongs to. An item found in
                    // neither collection disables the buttons and leaves p1d unchanged.
                    if (main.SummaryViews.Contains<object>(lst.SelectedItem))
                    {
                        btnDelete.IsEnabled = true;
                        btnEdit.IsEnabled = true;
                        btnExport.IsEnabled = true;
                    }
                    else if (main.GroupSummaryViews.Contains<object>(lst.SelectedItem))
                    {
                        btnEdit.IsEnabled = true;
                        btnDelete.IsEnabled = true;
                        btnExport.IsEnabled = true;
                    }
                    else
                    {
                        btnDelete.IsEnabled = false;
                        btnEdit.IsEnabled = false;
                        btnExport.IsEnabled = false;
                        return;
                    }
                    // Records the selection in p1d; export and edit read p1d.svi, p1d.gsvi and
                    // p1d.index later.
                    SetupEditDetails();

                }
                else
                {
                    btnDelete.IsEnabled = false;
                    btnEdit.IsEnabled = false;
                    btnExport.IsEnabled = false;
                }
            }
        }

        private void SetupEditDetails()
        {
            p1d.edit = true;
            p1d.load = false;
            if (main.SummaryViews.Contains<object>(lst.SelectedItem))
            {//Measurement
                p1d.meas = true;
                p1d.svi = (SummaryViewInfo)lst.SelectedItem;
                // The stored index points into main.SummaryViews, not into lst, because lst omits
                // the leading and duplicate entries.
                p1d.index = main.SummaryViews.IndexOf((SummaryViewInfo)lst.SelectedItem);
                return;
            }

            if (main.GroupSummaryViews.Contains<object>(lst.SelectedItem))
            {//Group
                p1d.meas = false;
                p1d.gsvi = (GroupSummaryViewInfo)lst.SelectedItem;
                p1d.index = main.GroupSummaryViews.IndexOf((GroupSummaryViewInfo)lst.SelectedItem);
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lst.SelectedIndex != -1)
                {
                    if (main.SummaryViews.Contains<object>(lst.SelectedItem))
                    {
                        SaveFileDialog sf = new SaveFileDialog();
                        sf.Filter = "SummaryView (*.ntmsv)|*.ntmsv";
                        var mbSaveObject = new CustomSummaryViewHolder.MeasurementWizardData();
                        var result = sf.ShowDialog();
                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            // Exports p1d.svi, which SetupEditDetails set from the selection,
                            // after converting it to the wizard's format. Group views are
                            // serialised as they are.
                            string output = JsonConvert.SerializeObject(ConvertSVItoWizradFormat((SummaryViewInfo)p1d.svi));
                            if (File.Exists(sf.FileName))
                            {
                                File.Delete(sf.FileName);
                            }

                            File.WriteAllText(sf.FileName, output);
                        }

                    }
                    else if (main.GroupSummaryViews.Contains<object>(lst.SelectedItem))
                    {
                        SaveFileDialog sf = new SaveFileDialog();
                        sf.Filter = "SummaryView (*.ntgsv)|*.ntgsv";
                        var result = sf.ShowDialog();
                        if (result == System.Windows.Forms.DialogResult.OK)
                        {
                            string output = JsonConvert.SerializeObject(p1d.gsvi);
                            if (File.Exists(sf.FileName))
                            {
                                File.Delete(sf.FileName);
                            }

                            File.WriteAllText(sf.FileName, output);
                        }
                    }
                    
                    // Clearing the selection raises the selection handler, which disables Edit,
                    // Delete and Export again.
                    lst.SelectedIndex = -1;
                }
            }
            catch (Exception)
            {
            }
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                    // load set and edit cleared tell the holder to import from fileName rather
                    // than create or edit.
                    p1d.edit = false;
                    p1d.load = true;

                    OpenFileDialog fd = new OpenFileDialog();
                    fd.Filter = Goldfish.Languages.Language.MeasurementSummaryViewFileType + " (*.ntmsv)|*.ntmsv|" + Goldfish.Languages.Language.GroupSummaryViewFileType + " (*.ntgsv)|*.ntgsv";
                    if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        p1d.fileName = fd.FileName;
                    }
                    else
                    {
                        return;
                    }

                    // The holder is built with the chosen file name but is not shown. The list is
                    // then rebuilt from main's collections for the current mode, so it reflects
                    // main's state after construction.
                    CustomSummaryViewHolder bol = new CustomSummaryViewHolder(main, p1d);
                    if (rbGroup.IsChecked==true)
                    {
                        LoadGroupDisplay();
                    }
                    else
                    {
                        LoadMeasDisplay();
                    }
            }
            catch (Exception)
            {
                
            }
        }

        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            // With edit and load both false, the holder starts a new view. It opens at this
            // window's position, and this window closes.
            p1d.edit = false;
            p1d.load = false;

            new CustomSummaryViewHolder(main, p1d)
            {
                Top = this.Top,
                Left = this.Left,
            }.Show();
            this.Close();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (lst.SelectedIndex != -1)
            {

                if (main.SummaryViews.Contains<object>(lst.SelectedItem))
                {
                    List<SummaryViewInfo> todel = new List<SummaryViewInfo>();
                    // Starts at 11, matching the entries LoadMeasDisplay skips, so those leading
                    // entries are never deleted. Every view with the selected name is removed, one
                    // per instrument family. So is each file named Name + InstrumentFamily +
                    // ".measurement.json".
                    for (int i = 11; i < main.SummaryViews.Count; i++)
                    {
                        if (main.SummaryViews[i].Name == ((SummaryViewInfo)lst.SelectedItem).Name)
                        {
                            todel.Add(main.SummaryViews[i]);
                            if (File.Exists(GoldfishCore.MAIN_PATH + "summary" + System.IO.Path.DirectorySeparatorChar + main.SummaryViews[i].Name + main.SummaryViews[i].InstrumentFamily + ".measurement.json"))
                            {
                                File.Delete(GoldfishCore.MAIN_PATH + "summary" + System.IO.Path.DirectorySeparatorChar + main.SummaryViews[i].Name + main.SummaryViews[i].InstrumentFamily + ".measurement.json");
                            }
                        }
                    }

                    // Removal waits until after the indexed loop so the loop does not run over a
                    // list that is shrinking.
                    foreach (SummaryViewInfo svi in todel)
                    {
                        main.SummaryViews.Remove(svi);
                    }

                    lst.Items.Remove(lst.SelectedItem);
                }
                else if (main.GroupSummaryViews.Contains<object>(lst.SelectedItem))
                {
                    // Unlike measurement views, only the selected group entry and its Name +
                    // InstrumentFamily + ".group.json" file are removed; other group views with
                    // the same name stay.
                    if (File.Exists(GoldfishCore.MAIN_PATH + "summary" + System.IO.Path.DirectorySeparatorChar + ((GroupSummaryViewInfo)lst.SelectedItem).Name + ((GroupSummaryViewInfo)lst.SelectedItem).InstrumentFamily + ".group.json"))
                    {
                        File.Delete(GoldfishCore.MAIN_PATH + "summary" + System.IO.Path.DirectorySeparatorChar + ((GroupSummaryViewInfo)lst.SelectedItem).Name + ((GroupSummaryViewInfo)lst.SelectedItem).InstrumentFamily + ".group.json");
                    }

                    main.GroupSummaryViews.Remove((GroupSummaryViewInfo)lst.SelectedItem);
                    lst.Items.Remove(lst.SelectedItem);
                }
            }
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // p1d.meas reflects the list currently shown, so the selected item is cast to the
            // matching type and looked up in that collection.
            if (p1d.meas)
            {
                p1d.index = main.SummaryViews.IndexOf((SummaryViewInfo)lst.SelectedItem);
            }
            else
            {
                p1d.index = main.GroupSummaryViews.IndexOf((GroupSummaryViewInfo)lst.SelectedItem);
            }
            // With edit true, the holder opens on the entry at p1d.index.
            p1d.edit = true;
            p1d.load = false;

            new CustomSummaryViewHolder(main, p1d)
            {
                Top = this.Top,
                Left = this.Left,
            }.Show();
            this.Close();

        }

        /// <summary>
        /// Converts a measurement view into the wizard's layout. It builds four panel lists of
        /// Primary data type names with their titles, and copies the order and audio/octave flags.
        /// It gathers the instrument families of all views with the same name and maps time-history
        /// entries to "Line" or "Dot".
        /// </summary>
        private CustomSummaryViewHolder.MeasurementWizardData ConvertSVItoWizradFormat(SummaryViewInfo svi)
        {
            CustomSummaryViewHolder.MeasurementWizardData mb2d = new CustomSummaryViewHolder.MeasurementWizardData();
            mb2d.description = svi.Description;
            mb2d.name = svi.Name;
            mb2d.panelData = new List<List<string>>();
            mb2d.panelData.Add(new List<string>());
            mb2d.panelData.Add(new List<string>());
            mb2d.panelData.Add(new List<string>());
            mb2d.panelData.Add(new List<string>());

            mb2d.panelTitle = new List<string>();

            // A missing panel is replaced on svi itself with an empty panel, so the view passed in
            // is changed and gets a null title for that panel.
            if (svi.Panel1 == null)
            {
                svi.Panel1 = new SummaryViewInfo.Panel();
                svi.Panel1.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();

            }
            for (int i = 0; i < svi.Panel1.DataTypes.Count; i++)
            {
                mb2d.panelData[0].Add(svi.Panel1.DataTypes[i].Primary);
            }
            mb2d.panelTitle.Add(svi.Panel1.Title);

            if (svi.Panel2 == null)
            {
                svi.Panel2 = new SummaryViewInfo.Panel();
                svi.Panel2.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();
            }
            for (int i = 0; i < svi.Panel2.DataTypes.Count; i++)
            {
                mb2d.panelData[1].Add(svi.Panel2.DataTypes[i].Primary);
            }
            mb2d.panelTitle.Add(svi.Panel2.Title);

            if (svi.Panel3 == null)
            {
                svi.Panel3 = new SummaryViewInfo.Panel();
                svi.Panel3.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();
            }
            for (int i = 0; i < svi.Panel3.DataTypes.Count; i++)
            {
                mb2d.panelData[2].Add(svi.Panel3.DataTypes[i].Primary);
            }
            mb2d.panelTitle.Add(svi.Panel3.Title);

            if (svi.Panel4 == null)
            {
                svi.Panel4 = new SummaryViewInfo.Panel();
                svi.Panel4.DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType>();
            }
            for (int i = 0; i < svi.Panel4.DataTypes.Count; i++)
            {
                mb2d.panelData[3].Add(svi.Panel4.DataTypes[i].Primary);
            }
            mb2d.panelTitle.Add(svi.Panel4.Title);

            mb2d.order = svi.Order;

            mb2d.audio = svi.ShowAudio;
            mb2d.octave = svi.ShowOctave;
            mb2d.thirdOctave = svi.ShowThirdOctave;

            // Collects the family of every view that shares this name; for example, two views
            // named "A" with families X and Y give [X, Y].
            foreach (SummaryViewInfo from in main.SummaryViews)
            {
                string str = from.Name;
                if (str == svi.Name)
                {
                    mb2d.instrumentFamily.Add(from.InstrumentFamily);
                }
            }

            //TH
            mb2d.graphValues = new List<GraphType>();
            for (int i = 0; i < svi.TimeHistoryTypes.Count; i++)
            {
                // Any display type other than Line is exported as "Dot".
                if (svi.TimeHistoryTypes[i].DisplayType == SummaryViewInfo.TimeHistoryDisplay.DisplayTypeEnum.Line)
                {
                    mb2d.graphValues.Add(new GraphType(svi.TimeHistoryTypes[i].DataType, "Line"));
                }
                else
                {
                    mb2d.graphValues.Add(new GraphType(svi.TimeHistoryTypes[i].DataType, "Dot"));
                }
            }

            return mb2d;
        }
    }
}
