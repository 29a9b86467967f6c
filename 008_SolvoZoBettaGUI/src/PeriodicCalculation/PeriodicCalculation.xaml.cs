/*
 * Builds the calculation options page of a periodic calculation wizard. The user picks a data type
 * from a tree, then a calculation kind and its options, and adds the result to the shared list in
 * data.calculations. Page_Loaded fills the tree once from the available time-history and octave
 * types, then Reset starts a fresh Calculation object. Picking a tree entry runs
 * SelectionChangedForlistOrTree, which offers only the calculation radios valid for that data
 * type. Each radio and weighting handler writes into the current Calculation and refreshes its
 * text in lblCalcInfo. Adding stores that object and resets the page; clicking a stored entry
 * loads its settings back into the controls.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.PeriodicCalculation;
using SolvoZo.Localisation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using SolvoZo.GUILibrary.Resources;
using System.Windows.Threading;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    /// <summary>
    /// Interaction logic for PeriodicCalculationData.xaml
    /// </summary>
    /// 
    public partial class PeriodicCalculationData : Page
    {
        /// <summary>
        /// Shared wizard data. Its measurements feed the data type tree, and its calculations list
        /// is the ItemsSource of lstSelected, changed in place by add and remove.
        /// </summary>
        private PeriodicCalculationWizard.PCWData data;

        /// <summary>
        /// Queried for the available time-history and octave time-history types when the wizard
        /// holds no cached lists.
        /// </summary>
        private Core core;

        /// <summary>
        /// Supplies the cached AvailableTHTypes and AvailableOctTHTypes; when either is null, the
        /// page asks core instead.
        /// </summary>
        private PeriodicCalculationWizard wizard;

        /// <summary>
        /// Set after the first Page_Loaded so the tree is built only once, while Reset still runs
        /// on every load.
        /// </summary>
        private bool loaded;

        /// <summary>
        /// The entry being edited. It is null until Page_Loaded calls Reset and is replaced with a
        /// new instance on every Reset, so an object already added to data.calculations is not
        /// changed by later clicks.
        /// </summary>
        private Calculation calculation = null;

        /// <summary>
        /// True until numLn_ValueChanged has run once; that first call does nothing else but clear
        /// it.
        /// </summary>
        private bool intial = true;

        /// <summary>
        /// UI初始化.
        /// </summary>
        public PeriodicCalculationData(PeriodicCalculationWizard.PCWData data, Core core, PeriodicCalculationWizard wizard)
        {
            // Only labels and fixed lists are set up here. The tree and the working calculation
            // wait for Page_Loaded, because calculation stays null until Reset runs.
            InitializeComponent();
            this.data = data;
            this.core = core;
            this.wizard = wizard;
            Title = Goldfish.Languages.Language.CalculationOptions;

            label3.Content = Goldfish.Languages.Language.ChooseDataandCalculation;
            label1.Content = Goldfish.Languages.Language.SelectedCalculations;

            expHead1.Text = Goldfish.Languages.Language.Data;
            expHead2.Text = Goldfish.Languages.Language.Calculation;
            expHead3.Text = Goldfish.Languages.Language.LnOptions;
            expHead4.Text = Goldfish.Languages.Language.Confirm;

            textBlock5.Text = Goldfish.Languages.Language.SelectSourceTHData;
            textBlock4.Text = Goldfish.Languages.Language.SelectOverallCalc;
            textBlock6.Text = Goldfish.Languages.Language.SelectTimeWeighting;
            textBlock7.Text = Goldfish.Languages.Language.SelectFreqWeighting;
            textBlock1.Text = Goldfish.Languages.Language.SelectStandardLn;
            textBlock2.Text = Goldfish.Languages.Language.EnterCustomLn;
            textBlock3.Text = Goldfish.Languages.Language.OverallCalcIs;
            btnAdd.Content = Squid.Languages.Language.Add;
            Image img = new Image();
            // The remove button shows an image from the shared image manager in place of text.
            img.Source=new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("remove")));
            
            btnRemove.Content = img;
            radTWN.Content = Squid.Languages.Language.None;
            radTWF.Content = Goldfish.Languages.Language.Fast;
            radTWS.Content =Goldfish.Languages.Language.Slow;
            radFWN.Content = Squid.Languages.Language.None;
            radLeq.Content =  "Leq";
            
            radMax.Content = Goldfish.Languages.Language.Maximum;
            radMin.Content = Goldfish.Languages.Language.Minimum;
            radLn.Content = Goldfish.Languages.Language.StatisticalLevel;
            btnRemove.ToolTip= Goldfish.Languages.Language.DeleteSelected;
            radLE.Content= Goldfish.Languages.Language.Exposure_LE;
            radTaktMax.Content = "Takt-maximal";

            //几个选择置位
            lstLns.Items.Add(1f);
            // The standard percentiles, starting with 1 just above, are added as float values.
            // lstLns_SelectionChanged unboxes SelectedItem as float, so an entry of another
            // numeric type such as int or double would throw there.
            lstLns.Items.Add(5f);
            lstLns.Items.Add(10f);
            lstLns.Items.Add(50f);
            lstLns.Items.Add(90f);
            lstLns.Items.Add(95f);
            lstLns.Items.Add(99f);

            // Default custom percentile. numLn_ValueChanged ignores its first call through the
            // intial flag, so if this assignment raises a change, the handler does not reach the
            // still null calculation.
            numLn.Value = 50;

            // The list shows data.calculations directly; additions and removals go to that list,
            // so each of them is followed by Items.Refresh.
            lstSelected.ItemsSource = data.calculations;
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again each time the page is shown. The tree is built once, but Reset
            // runs every time and drops any half-made calculation.
            if (!loaded)
            {
                ShowDataTypes(data.measurements);
                loaded = true;
            }
            Reset();

        }


        internal void Reset()
        {
            // A fresh object, so edits after an add never reach the entry stored in
            // data.calculations. This must come before ResetConfirm, which prints this object's
            // text.
            calculation = new Calculation();

        

            expData.IsExpanded = true;
            // With no data type selected, expCalc stays disabled until the user picks one again.
            treeDataType.SelectedItem = null;

            expCalc.IsEnabled = false;
            expCalc.IsExpanded = false;

            // All calculation radios are enabled and unchecked here; SelectionChangedForlistOrTree
            // narrows them again for the next data type.
            radLeq.IsEnabled = true;
            radLeq.IsChecked = false;
            radLeq.Visibility = Visibility.Visible;
            radMax.IsEnabled = true;
            radMax.IsChecked = false;
            radLeq.Visibility = Visibility.Visible;
            radMin.IsEnabled = true;
            radMin.IsChecked = false;
            radLeq.Visibility = Visibility.Visible;
            radLn.IsEnabled = true;
            radLn.IsChecked = false;
            radLeq.Visibility = Visibility.Visible;
            radLE.IsEnabled = true;
            radLE.IsChecked = false;
            radLeq.Visibility = Visibility.Visible;
            radTaktMax.IsEnabled = true;
            radTaktMax.IsChecked = false;
            radLeq.Visibility = Visibility.Visible;

            // These hide the weighting and Takt grids with their defaults checked (none, none and
            // 3), close the Ln and confirm sections, and show the fresh calculation's text.
            ResetTW();
            ResetFW();
            ResetTaktMax();
            ResetLn();
            ResetConfirm();

            // Re-reads data.calculations so the list shows any change made before this reset.
            lstSelected.Items.Refresh();
        }


        private void ResetFW()
        {
            // Hides the frequency weighting choice and checks None, the choice that radFWN_Checked
            // maps to a null weighting.
            gridFreqWeight.Visibility = Visibility.Collapsed;
            radFWN.IsChecked = true;


        }

        private void ResetTW()
        {
            // Hides the time weighting choice and checks None, the choice that radTWN_Checked maps
            // to a null weighting.
            gridTimeWeight.Visibility = Visibility.Collapsed;
            radTWN.IsChecked = true;


        }

        private void ResetTaktMax()
        {
            // Hides the Takt period choice and falls back to the 3 radio, the value radTM3_Checked
            // stores in TaktMaxTime.
            gridTaktMax.Visibility = Visibility.Collapsed;
            radTM3.IsChecked = true;


        }


        private void ResetConfirm()
        {
            // Closes and locks the confirm section while the calculation is not yet complete, and
            // still shows its current text.
            expConfirm.IsEnabled = false;
            expConfirm.IsExpanded = false;
            lblCalcInfo.Text = calculation.ToString();

        }

        private void ResetLn()
        {
            // Closes and locks the percentile section and clears the list choice, so a new pick is
            // needed before lstLns_SelectionChanged sets a percentile.
            expLn.IsEnabled = false;
            expLn.IsExpanded = false;

            lstLns.SelectedItem = null;

        }

        /// <summary>
        /// 显示类型选择.
        /// </summary>
        /// <param name="measurements"></param>
        private void ShowDataTypes(IList<MeasurementBase> measurements)
        {

            // The tree is rebuilt from scratch: one group node per category, each leaf a plain
            // data type string.
            treeDataType.Items.Clear();

            // Cached lists from the wizard take priority over asking core.
            var timeHistoryTypes = wizard.AvailableTHTypes;

            var octTimeHistoryTypes = wizard.AvailableOctTHTypes;

            // If the wizard has not cached the available types, they are read from the first
            // measurement only. Each query gives its sample interval, which is not used here.
            if (timeHistoryTypes == null || octTimeHistoryTypes == null)
            {
                double interval;
                // measurements[0] must exist here; an empty list would throw.
                timeHistoryTypes = new List<string>(core.GetAvailableTimeHistory(measurements[0], out interval));
                octTimeHistoryTypes = new List<string>(core.GetAvailableOctaveTimeHistory(measurements[0], out interval));
            }

            // Eight group nodes, added to the tree in this order when non-empty: Leq, Lavg, moving
            // average, peak, SPL, 1/1 octave, 1/3 octave and other.
            RadTreeViewItem item1 = new RadTreeViewItem();
            item1.Header = "Leq";

            RadTreeViewItem item2 = new RadTreeViewItem();
            item2.Header = "Lavg";

            RadTreeViewItem item3 = new RadTreeViewItem();
            item3.Header = Goldfish.Languages.Language.MovingAverage;


            RadTreeViewItem item4 = new RadTreeViewItem();
            item4.Header = Goldfish.Languages.Language.Peak;

            RadTreeViewItem item5 = new RadTreeViewItem();
            item5.Header = "SPL";

            RadTreeViewItem item6 = new RadTreeViewItem();
            item6.Header = Goldfish.Languages.Language._11Octave;

            RadTreeViewItem item7 = new RadTreeViewItem();
            item7.Header = Goldfish.Languages.Language._13Octave;

            RadTreeViewItem item8 = new RadTreeViewItem();
            item8.Header = Squid.Languages.Language.Other;

            foreach (var thType in timeHistoryTypes)
            {
                // Types starting with TWA are never offered.
                if (thType.StartsWith("TWA"))
                {
                    continue;
                }
                // The checks run in this order, so the first match wins. For example, LAeq ends in
                // eq and goes to the Leq group, while LAeqI ends in eqI, fails the eq test and
                // lands in Other.
                if (thType.EndsWith("eq"))
                {
                    item1.Items.Add(thType);
                }
                else if (thType.StartsWith("Lavg"))
                {
                    //add with check, Lavg needs to use same time intergrators
                    var setting = measurements[0].Integrators;
                    // Becomes true as soon as one measurement's Integrators sequence differs from
                    // the first one's. Lavg types are listed only when it stays false, that is,
                    // when every measurement matches measurements[0].
                    bool useSameIntegrators = false;
                    foreach (var mea in measurements)
                    {
                        if (!mea.Integrators.SequenceEqual(setting))
                        {
                            useSameIntegrators = true;
                            break;
                        }
                    }
                    if (useSameIntegrators == false)
                    {
                        item2.Items.Add(thType);
                    }
                }
                else if (thType.EndsWith("eqI"))
                {
                    item8.Items.Add(thType);
                }
                else if ((thType.EndsWith("eqT1") || thType.EndsWith("eqT2")))
                {
                    // Moving average types are checked for duplicates before adding; the other
                    // groups add every match.
                    if (!item3.Items.Contains(thType))
                    {
                        item3.Items.Add(thType);
                    }

                }
                else if (thType.EndsWith("Peak"))
                {
                    item4.Items.Add(thType);
                }
                else
                {
                    // Remaining types are listed with Max appended. For example, a type LAF would
                    // appear as LAFMax, the form that the de-DE Takt-maximal check in
                    // SelectionChangedForlistOrTree compares against.
                    item5.Items.Add(thType + "Max");
                }

            }

            foreach (string octThType in octTimeHistoryTypes)
            {
                // thirdoctave is tested first because it also contains octave and would otherwise
                // be taken as 1/1 octave. The part after the first comma goes to OctaveHelper to
                // get the band list, so each entry needs a comma.
                if (octThType.Contains("thirdoctave"))
                {
                    string[] split = octThType.Split(',');
                    var bands = OctaveHelper.GetThirdOctaveBands(split[1]);
                    foreach (OctaveHelper.ThirdOctaveBand band in bands)
                    {
                        item7.Items.Add(band.FullName3);
                    }
                }
                else if (octThType.Contains("octave"))
                {
                    var split = octThType.Split(',');
                    var bands = OctaveHelper.GetOctaveBands(split[1]);
                    foreach (OctaveHelper.OctaveBand band in bands)
                    {
                        item6.Items.Add(band.FullName);
                    }
                }
            }
            // Only non-empty groups are added, in the fixed order; the first group shown is
            // expanded.
            if (item1.Items.Count > 0)
            {
                treeDataType.Items.Add(item1);
            }
            if (item2.Items.Count > 0)
            {
                treeDataType.Items.Add(item2);
            }
            if (item3.Items.Count > 0)
            {
                treeDataType.Items.Add(item3);
            }
            if (item4.Items.Count > 0)
            {
                treeDataType.Items.Add(item4);
            }
            if (item5.Items.Count > 0)
            {
                treeDataType.Items.Add(item5);
            }
            if (item6.Items.Count > 0)
            {
                treeDataType.Items.Add(item6);
            }
            if (item7.Items.Count > 0)
            {
                treeDataType.Items.Add(item7);
            }
            if (item8.Items.Count > 0)
            {
                treeDataType.Items.Add(item8);
            }
            if(treeDataType.Items != null && treeDataType.Items.Count > 0)
            {
                ((RadTreeViewItem)treeDataType.Items[0]).IsExpanded = true;
            }
        }

        private void radLeq_Checked(object sender, RoutedEventArgs e)
        {
            // Leq needs no further option, so the confirm section opens at once. Any open Takt
            // grid or percentile section is closed.
            calculation.CalcType = CalculationType.Leq;
            

            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();
            ResetTaktMax();
            ResetLn();
        }

        private void radMax_Checked(object sender, RoutedEventArgs e)
        {
            // Same flow as Leq, with the Max type.
            calculation.CalcType = CalculationType.Max;

            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();
            ResetTaktMax();
            ResetLn();
        }

        private void radMin_Checked(object sender, RoutedEventArgs e)
        {
            // Same flow as Leq, with the Min type.
            calculation.CalcType = CalculationType.Min;

            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();
            ResetTaktMax();
            ResetLn();
        }

        private void radLn_Checked(object sender, RoutedEventArgs e)
        {
            // Ln01 is not complete without a percentile. The Ln section opens, and confirm stays
            // closed until lstLns_SelectionChanged or numLn_ValueChanged sets calculation.Ln.
            calculation.CalcType = CalculationType.Ln01;

            expLn.IsEnabled = true;
            expLn.IsExpanded = true;

            ResetTaktMax();
            ResetConfirm();
        }

        private void radLE_Checked(object sender, RoutedEventArgs e)
        {
            // Same flow as Leq; SelectionChangedForlistOrTree shows this radio only for LAeq, LCeq
            // and LZeq.
            calculation.CalcType = CalculationType.LE;

            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();
            ResetTaktMax();
            ResetLn();
        }

        private void radTaktMax_Checked(object sender, RoutedEventArgs e)
        {
            // Takt-maximal shows the period grid, whose radios set TaktMaxTime. Confirm opens at
            // once because the grid already has a period checked.
            calculation.CalcType = CalculationType.TaktMax;

            gridTaktMax.Visibility = Visibility.Visible;

            expConfirm.IsEnabled = true;
            expConfirm.IsExpanded = true;
            expConfirm.BringIntoView();
            lblCalcInfo.Text = calculation.ToString();

            ResetLn();
        }


        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // The Contains check keeps a second reference to the same object out of the list. The
            // Reset that follows starts a new calculation, so the next press adds a separate
            // entry.
            if (!data.calculations.Contains(calculation))
            {
                data.calculations.Add(calculation);
            }

            lstSelected.Items.Refresh();


            Reset();
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a selected entry; the cast holds because the list's items
            // come from data.calculations.
            if (lstSelected.SelectedItem != null)
            {
                data.calculations.Remove((Calculation)lstSelected.SelectedItem);
                lstSelected.Items.Refresh();
            }
        }

        private void lstLns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null SelectedItem, as left by ResetLn, is ignored.
            if (lstLns.SelectedItem != null)
            {
                // Items are boxed floats, so this unboxing matches.
                float ln = (float)lstLns.SelectedItem;
                calculation.Ln = ln;

                expConfirm.IsEnabled = true;
                expConfirm.IsExpanded = true;
                expConfirm.BringIntoView();
                lblCalcInfo.Text = calculation.ToString();
            }
        }


        private void SetTreeItemSelected(object treeitem, bool selected)
        {


            // Only top-level groups are searched. ContainerFromItem finds the leaf only in the
            // group that holds it, and only once that container has been generated; otherwise it
            // returns null.
            foreach (RadTreeViewItem item in treeDataType.Items)
            {

                DependencyObject result =item.ItemContainerGenerator.ContainerFromItem(treeitem);
                if (result != null)
                {
                    //展开以选定tab_item并且设置为真，否则为false；

                    item.IsExpanded = true;
                    ((RadTreeViewItem)result).IsSelected = selected;

                    // Called directly so the calculation radios are set up for the restored data
                    // type right away.
                    SelectionChangedForlistOrTree();

                    // Stops at the first group that holds the item. If none holds it, nothing is
                    // selected and the calculation section stays disabled.
                    break;
                }
            }

        }



        private void SelectionChangedForlistOrTree()
        {
            //数据类型不能为null
            if (treeDataType.SelectedItem == null)
            {
                return;
            }


            // The cast holds for leaves, which are strings. Group nodes are RadTreeViewItems, and
            // treeDataType_PreviewSelectionChanged marks their selection handled.
            calculation.DataType = (string)treeDataType.SelectedItem;

            expCalc.IsEnabled = true;
            expCalc.IsExpanded = true;


            // Branches are tried in order. Types ending in eq and Lavg types allow Leq, Max, Min
            // and Ln plus time weighting. LE is shown only for LAeq, LCeq and LZeq; any other eq
            // type hides it.
            if (calculation.DataType.EndsWith("eq") || calculation.DataType.StartsWith("Lavg"))
            {
                radLeq.IsEnabled = true;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;

                radTaktMax.IsEnabled = false;

                radLeq.Visibility = Visibility.Visible;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;

                radTaktMax.Visibility = Visibility.Collapsed;

                if (calculation.DataType == "LAeq" || calculation.DataType == "LCeq" || calculation.DataType == "LZeq")
                {
                    radLE.IsEnabled = true;
                    radLE.Visibility = Visibility.Visible;
                }
                else
                {
                    radLE.IsEnabled = false;
                    radLE.Visibility = Visibility.Collapsed;
                }

                gridTimeWeight.Visibility = Visibility.Visible;
                ResetFW();
                ResetTaktMax();
            }
            else if (calculation.DataType == "LAeqI")
            {
                radLeq.IsEnabled = true;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;

                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;

                radLeq.Visibility = Visibility.Visible;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;

                radLE.Visibility = Visibility.Collapsed;
                radTaktMax.Visibility = Visibility.Collapsed;
                //LAeqI无时间计权
                ResetTW();
                ResetFW();
                ResetTaktMax();
            }
            else if ((calculation.DataType.EndsWith("eqT1") || calculation.DataType.EndsWith("eqT2")))
            {
                //ISO1996-1没有定义Leq指标
                radLeq.IsEnabled = false;

                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = false;
                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;

                radLeq.Visibility = Visibility.Collapsed;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Collapsed;

                radLE.Visibility = Visibility.Collapsed;
                radTaktMax.Visibility = Visibility.Collapsed;


                //如果选中的巧好是不支持的计算，则重置选项
                if (radLeq.IsChecked.Value)
                {
                    // ResetConfirm closes the confirm section, so a supported calculation must be
                    // picked before the entry can be confirmed.
                    radLeq.IsChecked = false;
                    ResetConfirm();
                }
                else if (radLn.IsChecked.Value)
                {
                    radLn.IsChecked = false;
                    ResetLn();
                    ResetConfirm();
                }

                ResetTW();
                ResetFW();
                ResetTaktMax();
            }
            else if (calculation.DataType.EndsWith("Hz") || calculation.DataType.EndsWith("Hz3"))
            {
                // Entries ending in Hz or Hz3 get both weighting grids. Neither grid is reset
                // here, so earlier weighting choices stay on the calculation.
                radLeq.IsEnabled = true;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;
                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;

                radLeq.Visibility = Visibility.Visible;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;

                radLE.Visibility = Visibility.Collapsed;
                radTaktMax.Visibility = Visibility.Collapsed;
                gridFreqWeight.Visibility = Visibility.Visible;

                gridTimeWeight.Visibility = Visibility.Visible;

                ResetTaktMax();

            }
            else if ((calculation.DataType.EndsWith("Peak")))
            {
                // Peak allows only Max and Min, like the moving average branch; an already checked
                // Leq or Ln is undone the same way.
                radLeq.IsEnabled = false;

                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = false;
                radLE.IsEnabled = false;
                radTaktMax.IsEnabled = false;

                radLeq.Visibility = Visibility.Collapsed;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Collapsed;

                radLE.Visibility = Visibility.Collapsed;
                radTaktMax.Visibility = Visibility.Collapsed;

                //如果选中的数据类型有ln，则ln需要更新
                if (radLeq.IsChecked.Value)
                {
                    radLeq.IsChecked = false;
                    ResetConfirm();
                }
                else if (radLn.IsChecked.Value)
                {
                    radLn.IsChecked = false;

                    ResetLn();
                    ResetConfirm();
                }

                ResetTW();
                ResetFW();
                ResetTaktMax();
            }
            else
            {
                // Every remaining type, including the SPL entries with Max appended, allows Max,
                // Min and Ln but not Leq or LE.
                radLeq.IsEnabled = false;
                radMax.IsEnabled = true;
                radMin.IsEnabled = true;
                radLn.IsEnabled = true;
                radLE.IsEnabled = false;

                radLeq.Visibility = Visibility.Collapsed;
                radMax.Visibility = Visibility.Visible;
                radMin.Visibility = Visibility.Visible;
                radLn.Visibility = Visibility.Visible;
                radLE.Visibility = Visibility.Collapsed;

                //add Takt-Maximal cross data type
                if (LocalisationHelper.GetCurrentCulture().Name == "de-DE")
                {
                    // Takt-maximal appears only under the de-DE culture and only for LAFMax or
                    // LAIMax. For example, LAFMax under en-US hides it, as does LCFMax under
                    // de-DE.
                    if (calculation.DataType == "LAFMax" || calculation.DataType == "LAIMax")
                    {
                        radTaktMax.IsEnabled = true;

                        radTaktMax.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        radTaktMax.IsEnabled = false;

                        radTaktMax.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    radTaktMax.IsEnabled = false;

                    radTaktMax.Visibility = Visibility.Collapsed;
                }

                //如果选中的数据类型有eq，则eq需要更新
                if (radLeq.IsChecked.Value)
                {
                    radLeq.IsChecked = false;
                    ResetConfirm();
                }

                ResetTW();
                ResetFW();
                ResetTaktMax();
            }
            // Refreshes the summary after the data type change.
            lblCalcInfo.Text = calculation.ToString();
        }

        private void treeDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChangedForlistOrTree();
        }

        private void treeDataType_PreviewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Leaf entries are strings, so only a group node passes this test. The change is
            // marked handled, which keeps group headers away from the cast to string in
            // SelectionChangedForlistOrTree.
            if (e.AddedItems != null && e.AddedItems.Count > 0 && e.AddedItems[0] is RadTreeViewItem)
            {
                e.Handled = true;
            }
        }

        private void lstSelected_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Loads a stored entry for viewing. Reset builds a fresh calculation first, then the
            // tree and the radios are set to the stored values.
            if (lstSelected.SelectedItem != null)
            {
                Reset();

                Calculation calc = (Calculation)lstSelected.SelectedItem;
                SetTreeItemSelected(calc.DataType, true);
                //重新设置选项

                //刷新选定的选项
                switch (calc.CalcType)
                {
                    case CalculationType.Ln01:
                        radLn.IsChecked = true;

                        break;
                    case CalculationType.Leq:
                        radLeq.IsChecked = true;

                        break;
                    case CalculationType.Max:
                        radMax.IsChecked = true;

                        break;
                    case CalculationType.Min:
                        radMin.IsChecked = true;

                        break;
                    case CalculationType.TaktMax:
                        radTaktMax.IsChecked = true;

                        break;
                }

                // Normal is the value radTWF stores, so it maps back to the Fast radio. A null
                // weighting keeps the None choice left by Reset.
                if (calc.TimeWeighting == TimeWeighting.Normal)
                {
                    radTWF.IsChecked = true;
                }
                else if (calc.TimeWeighting == TimeWeighting.Slow)
                {
                    radTWS.IsChecked = true;
                }

                // Only A and C map to radios; a null weighting keeps the None choice from Reset.
                if (calc.FrequencyWeighting == FrequencyWeighting.A)
                {
                    radFWA.IsChecked = true;
                }
                else if (calc.FrequencyWeighting == FrequencyWeighting.C)
                {
                    radFWC.IsChecked = true;
                }


                // Only 3 and 5 map to radios; any other value keeps the 3 that ResetTaktMax
                // checked.
                if (calc.TaktMaxTime == 5)
                {

                    radTM5.IsChecked = true;
                }
                else if (calc.TaktMaxTime == 3)
                {

                    radTM3.IsChecked = true;
                }

                if (calc.CalcType == CalculationType.Ln01)
                {
                    numLn.Value = calc.Ln;

                    // Called directly so the restored percentile is written to calculation and
                    // confirm opens. This works only if the handler's first, ignored call has
                    // already been used up.
                    numLn_ValueChanged(null, null);
                }

            }
        }




        private void radTWN_Checked(object sender, RoutedEventArgs e)
        {
            // None maps to a null time weighting on the calculation.
            calculation.TimeWeighting = null;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radTWF_Checked(object sender, RoutedEventArgs e)
        {
            // The Fast radio stores TimeWeighting.Normal; the load path maps Normal back to
            // radTWF.
            calculation.TimeWeighting = TimeWeighting.Normal;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radTWS_Checked(object sender, RoutedEventArgs e)
        {
            calculation.TimeWeighting = TimeWeighting.Slow;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radFWN_Checked(object sender, RoutedEventArgs e)
        {
            // None maps to a null frequency weighting.
            calculation.FrequencyWeighting = null;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radFWA_Checked(object sender, RoutedEventArgs e)
        {
            calculation.FrequencyWeighting = FrequencyWeighting.A;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radFWC_Checked(object sender, RoutedEventArgs e)
        {
            calculation.FrequencyWeighting = FrequencyWeighting.C;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radTM3_Checked(object sender, RoutedEventArgs e)
        {
            // Sets the Takt-maximal period to 3; radTM5 sets 5.
            calculation.TaktMaxTime = 3;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void radTM5_Checked(object sender, RoutedEventArgs e)
        {
            calculation.TaktMaxTime = 5;
            lblCalcInfo.Text = calculation.ToString();
        }

        private void numLn_ValueChanged(object sender, EventArgs e)
        {
            // The first call only clears intial, which covers the default of 50 set in the
            // constructor while calculation is still null.
            if (!intial)
            {
                if (numLn.Value != null)
                {
                    // The control's value is a double, narrowed to float for Calculation.Ln; for
                    // example, 50.0 becomes 50f.
                    float ln = (float)(double)numLn.Value;
                    calculation.Ln = ln;

                    expConfirm.IsEnabled = true;
                    expConfirm.IsExpanded = true;
                    expConfirm.BringIntoView();
                    lblCalcInfo.Text = calculation.ToString();
                }
            }

            intial = false;
        }

    




    }
}
