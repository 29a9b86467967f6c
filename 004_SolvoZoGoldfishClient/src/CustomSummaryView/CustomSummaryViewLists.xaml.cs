/*
 * Builds a page of grouped check boxes for choosing which acoustic value codes go into a custom
 * summary, and writes each choice straight into lists held by the shared CustomSummaryViewHolder.
 * When the page loads, the holder's loadPage plus one and whether measData is present decide which
 * list the boxes edit: a measurement panel's value list on pages 2 to 5, or the group's table list
 * (page 2) or graph list (page 3) when there is no measData. Each box starts checked if its code
 * is already in that list. Its label is the localized text for codes that have one. Its handlers
 * turn the label back into the code and add or remove that code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.CustomSummaryView {
    /// <summary>
    /// Interaction logic for CustomSummaryViewList.xaml
    /// </summary>
    public partial class CustomSummaryViewLists : Page {

        /// <summary>
        /// Raw codes for each category, in the order their check boxes appear. The lists in the
        /// holder store these codes, not the labels shown on screen.
        /// </summary>
        private static string[] Leq = { "LAeq", "LCeq", "LZeq", "C-A", "LAeqI", "LAE", "LCE", "LZE" };
        private static string[] Peak = { "LAPeak", "LCPeak", "LZPeak", "LLinPeak" };
        private static string[] Spl = { "LAFMax", "LCFMax", "LZFMax", "LASMax", "LCSMax", "LZSMax", "LAIMax", "LCIMax", "LZIMax", "LAFMin", "LCFMin", "LZFMin", "LASMin", "LCSMin", "LZSMin", "LAIMin", "LCIMin", "LZIMin" };
        private static string[] StatiscalLevel = { "Ln1", "Ln2", "Ln3", "Ln4", "Ln5", "Ln6", "Ln7" };
        private static string[] Dose = { "LEPd", "LEX8", "Lavg", "TWA", "Dose", "EstDose", "Exposure", "EstExposure" };
        private static string[] projected = { "ProjLex30", "ProjLex1", "ProjLex2", "ProjLex3", "ProjLex4", "ProjLex5", "ProjLex6", "ProjLex7", "ProjLex8", "ProjLex10", "ProjLex12" };

        /// <summary>
        /// Holds loadPage plus one. It stays -1 until the Loaded handler runs, so no branch that
        /// reads it matches before then.
        /// </summary>
        private int page = -1;
        /// <summary>
        /// One-based panel number (page 2 gives panel 1). It indexes panelTitle and panelData as
        /// panel - 1 and stays -1 on pages outside 2 to 5.
        /// </summary>
        private int panel = -1;
        private CustomSummaryViewHolder data;
        /// <summary>
        /// True when the holder has measData. It decides whether the boxes edit a panel list or the
        /// group's table or graph list.
        /// </summary>
        private bool measurement;

        public CustomSummaryViewLists(CustomSummaryViewHolder data) {
            InitializeComponent();
            this.data = data;
            // Setup waits for the Loaded event. Because OrganiseLists clears lstOverals first, a
            // repeated Loaded rebuilds the boxes instead of duplicating them.
            Loaded += CustomSummaryViewMeasurementPage2_Loaded;
        }

        private void CustomSummaryViewMeasurementPage2_Loaded(object sender, RoutedEventArgs e) {
            page = data.loadPage + 1;
            if (data.measData != null) {
                measurement = true;
                // Pages 2 to 5 map to panels 1 to 4. For example, loadPage 3 gives page 4, panel
                // 3, and the title from panelTitle[2].
                if (page >= 2 && page <= 5) {
                    txtpanelName.Visibility = Visibility.Visible;
                    txtPanelNameBox.Visibility = Visibility.Visible;
                    panel = page - 1;
                    txtPageDescription.Text = Languages.Language.CustomSummarySelectAcousticValues;
                    txtGraphValues.Text = string.Format( Languages.Language.PanelNumber, panel);
                    txtPanelNameBox.Text = data.measData.panelTitle[panel - 1];
                    txtpanelName.Text = Languages.Language.PanelTitle;
                } else if (page == 6) {
                    txtGraphValues.Text = Languages.Language.GraphTypes;
                    txtpanelName.Visibility = Visibility.Collapsed;
                    txtPanelNameBox.Visibility = Visibility.Collapsed;
                }
            } else {
                // Without measurement data, the grid's second row shrinks to a height of 1, along
                // with hiding the panel-title controls.
                grd.RowDefinitions[1].Height = new GridLength(1);
                measurement = false;
                txtpanelName.Visibility = Visibility.Collapsed;
                txtPanelNameBox.Visibility = Visibility.Collapsed;
                // On any group page other than 2 or 3, the texts keep their defaults and the boxes
                // are tied to no list.
                if (page == 3) {
                    txtPageDescription.Text = Languages.Language.CustomSummary_GroupGraphDescription;
                    txtGraphValues.Text = Languages.Language.GraphTypes;
                } else if (page == 2) {
                    txtPageDescription.Text = Languages.Language.CustomSummary_TableDescription;
                    txtGraphValues.Text = Languages.Language.TableTypes;
                }
            }
            // Must run last, because ConvertForScreen and the handlers it attaches read page,
            // panel and measurement.
            OrganiseLists();
        }

        private void OrganiseLists() {
            lstOverals.Children.Clear();
            CheckAndAddExpander("Leq", Leq);
            CheckAndAddExpander("Peak", Peak);
            CheckAndAddExpander("SPL", Spl);
            // These two headers come from the language resources; the other headers are fixed
            // text.
            CheckAndAddExpander(Languages.Language.StatisticalLevels_Ln, StatiscalLevel);
            CheckAndAddExpander("Dose", Dose);
            CheckAndAddExpander(Languages.Language.ProjectedLEX, projected);
        }

        private Expander CreateExpander(string header) {
            return new Expander() {
                Header = header,
                IsExpanded = true,
                Margin = new Thickness(5)
            };
        }

        /// <summary>
        /// Adds the expander only if it received at least one check box. Every array passed here is
        /// non-empty, so each category shows.
        /// </summary>
        private void CheckAndAddExpander(string name, string[] array) {
            Expander expander = CreateExpander(name);

            StackPanel stackPanel = new StackPanel();
            foreach (var val in array) {
                stackPanel.Children.Add(ConvertForScreen(val));
            }

            if (stackPanel.Children.Count > 0) {
                expander.Content = stackPanel;
                stackPanel.Margin = new Thickness(10, 0, 0, 0);
                lstOverals.Children.Add(expander);
            }
        }

        /// <summary>
        /// The box is checked before its Checked and Unchecked handlers are attached. Setting
        /// IsChecked here therefore does not call cb_Checked, which would add the code to its list
        /// a second time.
        /// </summary>
        private CheckBox ConvertForScreen(string val) {
            CheckBox cb = new CheckBox();
            if (!measurement) {
                if (page == 3) {
                    if (data.groupData.graph.Contains(val)) {
                        cb.IsChecked =true;
                    }
                } else if(page == 2) {
                    if (data.groupData.table.Contains(val)) {
                        cb.IsChecked = true;
                    }
                }
            } else if(page >= 2 && page <= 5){
                if (data.measData.panelData[panel-1].Contains(val)) {
                    cb.IsChecked = true;
                }
            }
            // Codes without a case show as themselves; for example, "LAeq" appears as "LAeq".
            // ConvertFromScreen returns unmatched text unchanged, so label to code still works for
            // these.
            switch (val) {
                case "Lavg":
                    cb.Content =  Languages.Language.Lavg;
                    break;
                case "Exposure":
                    cb.Content =  Languages.Language.Exposure;
                    break;
                case "LEPd":
                    cb.Content =  Languages.Language.LEPd;
                    break;
                case "TWA":
                    cb.Content =  Languages.Language.TWA;
                    break;
                case "Dose":
                    cb.Content =  Languages.Language.Dose;
                    break;
                case "EstDose":
                    cb.Content =  Languages.Language.EstDose;
                    break;
                case "EstExposure":
                    cb.Content =  Languages.Language.EstExposure;
                    break;
                case "Ln1":
                    cb.Content =  Languages.Language.Ln1;
                    break;
                case "Ln2":
                    cb.Content =  Languages.Language.Ln2;
                    break;
                case "Ln3":
                    cb.Content =  Languages.Language.Ln3;
                    break;
                case "Ln4":
                    cb.Content =  Languages.Language.Ln4;
                    break;
                case "Ln5":
                    cb.Content =  Languages.Language.Ln5;
                    break;
                case "Ln6":
                    cb.Content =  Languages.Language.Ln6;
                    break;
                case "Ln7":
                    cb.Content =  Languages.Language.Ln7;
                    break;
                case "ProjLex30":
                    cb.Content =  Languages.Language.ProjLex30;
                    break;
                case "ProjLex1":
                    cb.Content =  Languages.Language.ProjLex1;
                    break;
                case "ProjLex2":
                    cb.Content =  Languages.Language.ProjLex2;
                    break;
                case "ProjLex3":
                    cb.Content =  Languages.Language.ProjLex3;
                    break;
                case "ProjLex4":
                    cb.Content =  Languages.Language.ProjLex4;
                    break;
                case "ProjLex5":
                    cb.Content =  Languages.Language.ProjLex5;
                    break;
                case "ProjLex6":
                    cb.Content =  Languages.Language.ProjLex6;
                    break;
                case "ProjLex7":
                    cb.Content =  Languages.Language.ProjLex7;
                    break;
                case "ProjLex8":
                    cb.Content =  Languages.Language.ProjLex8;
                    break;
                case "ProjLex10":
                    cb.Content =  Languages.Language.ProjLex10;
                    break;
                case "ProjLex12":
                    cb.Content =  Languages.Language.ProjLex12;
                    break;
                default:
                    cb.Content = val;
                    break;
            }

            // Attached only after the initial IsChecked is set, for the reason given on this
            // method.
            cb.Checked += cb_Checked;
            cb.Unchecked += cb_Unchecked;
            return cb;
        }

        /// <summary>
        /// Works out the code from the box's label and removes it from the same list that
        /// ConvertForScreen read for this page.
        /// </summary>
        private void cb_Unchecked(object sender, RoutedEventArgs e) {
            CheckBox cb = (CheckBox)sender;
            if (!measurement) {
                if (page == 3) {
                    data.groupData.graph.Remove(ConvertFromScreen((string)cb.Content));
                } else if (page == 2) {
                    data.groupData.table.Remove(ConvertFromScreen((string)cb.Content));
                }
            } else if(page >= 2 && page <= 5) {
                data.measData.panelData[panel - 1].Remove(ConvertFromScreen((string)cb.Content));
            }
        }

        /// <summary>
        /// Adds the code for the checked box to this page's list, up to a limit. If the list is
        /// full, the box is unchecked again, which raises cb_Unchecked for a code that was never
        /// added.
        /// </summary>
        private void cb_Checked(object sender, RoutedEventArgs e) {
            CheckBox cb = (CheckBox)sender;

            if (!measurement) {
                if(page == 3) {
                    data.groupData.graph.Add(ConvertFromScreen((string)cb.Content));
                } else if(page == 2) {
                    // The group table holds at most 8 codes. With 8 already present, checking a
                    // ninth box is undone at once. The graph list has no limit.
                    if(data.groupData.table.Count >= 8) {
                        cb.IsChecked = false;
                        return;
                    }
                    data.groupData.table.Add(ConvertFromScreen((string)cb.Content));
                }
            } else if(page >= 2 && page <= 5) {
                // A measurement panel holds at most 20 codes, enforced the same way as the table
                // limit.
                if(data.measData.panelData[panel-1].Count >= 20) {
                    cb.IsChecked = false;
                    return;
                }
                data.measData.panelData[panel - 1].Add(ConvertFromScreen((string)cb.Content));
            }
        }

        /// <summary>
        /// Reverses the label mapping in ConvertForScreen by comparing against each localized
        /// string in turn. If two localized labels were equal, the first match would win. Text that
        /// matches none is returned unchanged as the code.
        /// </summary>
        private string ConvertFromScreen(string val) {
            if (val == Languages.Language.Exposure)
                return "Exposure";
            if (val == Languages.Language.Lavg)
                return "Lavg";
            if (val == Languages.Language.LEPd)
                return "LEPd";
            if (val == Languages.Language.TWA)
                return "TWA";
            if (val == Languages.Language.Dose)
                return "Dose";
            if (val == Languages.Language.EstDose)
                return "EstDose";
            if (val == Languages.Language.EstExposure)
                return "EstExposure";
            if (val == Languages.Language.Ln1)
                return "Ln1";
            if (val == Languages.Language.Ln2)
                return "Ln2";
            if (val == Languages.Language.Ln3)
                return "Ln3";
            if (val == Languages.Language.Ln4)
                return "Ln4";
            if (val == Languages.Language.Ln5)
                return "Ln5";
            if (val == Languages.Language.Ln6)
                return "Ln6";
            if (val == Languages.Language.Ln7)
                return "Ln7";
            if (val == Languages.Language.ProjLex30)
                return "ProjLex30";
            if (val == Languages.Language.ProjLex1)
                return "ProjLex1";
            if (val == Languages.Language.ProjLex2)
                return "ProjLex2";
            if (val == Languages.Language.ProjLex3)
                return "ProjLex3";
            if (val == Languages.Language.ProjLex4)
                return "ProjLex4";
            if (val == Languages.Language.ProjLex5)
                return "ProjLex5";
            if (val == Languages.Language.ProjLex6)
                return "ProjLex6";
            if (val == Languages.Language.ProjLex7)
                return "ProjLex7";
            if (val == Languages.Language.ProjLex8)
                return "ProjLex8";
            if (val == Languages.Language.ProjLex10)
                return "ProjLex10";
            if (val == Languages.Language.ProjLex12)
                return "ProjLex12";
            return val;
        }

        /// <summary>
        /// Only pages 2 to 5 with measurement data store the title. It is written back to the same
        /// panelTitle slot the Loaded handler read, on every text change.
        /// </summary>
        private void tbTitle_TextChanged(object sender, TextChangedEventArgs e) {
            if(measurement && (page >= 2 && page <= 5)) {
                data.measData.panelTitle[panel - 1] = txtPanelNameBox.Text;
            }
        }
    }
}
