/*
 * Runs the exposure and comparison parts of the group view. Measurements are dragged or
 * double-clicked from lstExpMeasurements into the exposure list. Changes to period, daily or
 * weekly type, data type and assumed level are pushed onto every ExposureMeasurementItem in
 * exposureList, after which the label is refreshed and the grid rebound. Comparison turns the rows
 * from CreateComparisonColumns into object arrays: slot 0 holds the label, slot 1 the group key,
 * and slots 2 onward one measurement each. These arrays are bound to lstCompare, grouped on slot
 * 1. Both compare views do nothing until compareLoaded is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Goldfish.Data;
using Telerik.Windows.Controls;
using Telerik.Windows;
using SolvoZo.Betta.Data;
using SolvoZo.Localisation;
using Telerik.Windows.Data;
using System.Windows.Media;
using SolvoZo.Betta.Extra;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.Betta;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SolvoZo.Goldfish.Client.Helper;

namespace SolvoZo.Goldfish.Client.Group
{
    /// <summary>
    /// Interaction logic for GroupControl.xaml
    /// </summary>
    public partial class GroupControl : UserControl
    {
        /// <summary>
        /// Finds the data item under a point in the grid. It hit-tests the point, then climbs the
        /// visual tree from the element that was hit until ItemContainerGenerator recognises a row
        /// container. It returns null when nothing was hit or when the climb reaches the grid
        /// itself, so a click on a header or on empty space starts no drag.
        /// </summary>
        private static object GetObjectDataFromPoint(RadGridView source, Point point)
        {
            UIElement element = source.InputHitTest(point) as UIElement;
            if (element != null)
            {
                object data = DependencyProperty.UnsetValue;
                // UnsetValue is the generator's answer for an element that is not an item
                // container, so the loop keeps climbing while it gets that answer.
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);
                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }
                    // Reaching the grid means no row container lies between the hit element and
                    // the grid.
                    if (element == source)
                    {
                        return null;
                    }
                }
                if (data != DependencyProperty.UnsetValue)
                {
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Moves the drag adorner with the pointer while a drag runs over the exposure list, using
        /// coordinates relative to gridMain, the element the adorner was attached to.
        /// </summary>
        private void lstExposure_DragOver(object sender, DragEventArgs e)
        {
            if (adorner != null)
            {
                adorner.UpdatePosition(e.GetPosition(gridMain));
            }
        }

        private void lstExposure_Drop(object sender, DragEventArgs e)
        {
            // The adorner is removed before the payload is checked, so a drop with no usable data
            // still clears the drag visual.
            RemoveAdorner();

            GoldfishMeasurement data = (GoldfishMeasurement)e.Data.GetData(typeof(GroupedMeasurement));
            if (data == null)
                return;

            this.ExposureAdd(data);
        }

        private void lstExpMeasurements_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any adorner left over from an earlier drag is cleared before a new one may be
            // created.
            RemoveAdorner();

            GoldfishMeasurement data = GetObjectDataFromPoint(lstExpMeasurements, e.GetPosition(lstExpMeasurements)) as GoldfishMeasurement;
            if (data == null)
                return;

            // The adorner is placed on gridMain's adorner layer so it can follow the pointer
            // across the whole control and not only across the source list.
            adorner = new DragDropAdorner(gridMain, new List<GoldfishMeasurement> { data });
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(gridMain);
            layer.Add(adorner);

            // DoDragDrop blocks until the drag ends, and the drop handlers remove the adorner when
            // that happens.
            DragDrop.DoDragDrop(lstExpMeasurements, data, DragDropEffects.Move);
        }

        /// <summary>
        /// Clears the adorner when a drag is dropped anywhere on gridMain, not only on the exposure
        /// list.
        /// </summary>
        private void gridMain_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Resets the displayed total along with the list, so no total is left showing for
            // items that have been removed.
            txtTotalLex.Text = "";
            exposureList.Clear();
            lstExposure.Rebind();
        }

        private void cmbPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = cmbPeriod.SelectedIndex;
            // The four indices map to 28800, 36000, 43200 and 57600, which are 8, 10, 12 and 16
            // times 3600. They match the "8", "10", "12" and "16" suffixes that UpdateExposureName
            // gives the same indices. Any other index keeps the previous exposurePeriod.
            switch (index)
            {
                case 0:
                    exposurePeriod = 28800;
                    break;
                case 1:
                    exposurePeriod = 36000;
                    break;
                case 2:
                    exposurePeriod = 43200;
                    break;
                case 3:
                    exposurePeriod = 57600;
                    break;
                default:
                    break;
            }

            // Every item takes the new period as its Maximum, so items already in the list follow
            // the change as well as new ones.
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.Maximum = exposurePeriod;
            }

            UpdateExposureName();
            lstExposure.Rebind();
        }

        private void cmbExpoType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 means daily and any other index means weekly. Init runs after Daily is set,
            // so each item can rebuild its state for the new mode.
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.Daily = cmbExpoType.SelectedIndex == 0;
                item.Init();
            }

            // Update template
            if (cmbExpoType.SelectedIndex == 0)
                colSlider.CellTemplate = (DataTemplate)Resources["exposureItemTemplate"];
            else
                colSlider.CellTemplate = (DataTemplate)Resources["exposureItemTemplateWeekly"];

            // The label and the rebind come after the template swap, so the grid redraws its cells
            // with the template that matches the new mode.
            UpdateExposureName();
            lstExposure.Rebind();
        }

        /// <summary>
        /// Only focus loss from a slider Thumb counts. editMode flips on each such event, so the
        /// edit is committed on every second one, when editMode is true before the flip.
        /// </summary>
        private void lstExposure_LostFocus(object sender, RoutedEventArgs e)
        {
            //Need to check what the editing mode is
            if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
            {
                if (editMode == true)
                {
                    this.lstExposure.CommitEdit();
                }

                editMode = !editMode;
            }
        }

        private void cmbDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Every item gets the combo box's current text as its DataType. If the selected item
            // is not a string, the as-cast yields null.
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.DataType = cmbDataType.SelectedItem as string;
            }

            UpdateExposureName();
            lstExposure.Rebind();
        }

        /// <summary>
        /// Sets the exposure label in a fixed order of checks. An "Lavg" data type always shows
        /// TWA. Otherwise an en-GB culture shows LEPd for daily or LEPw for weekly. Any other
        /// culture shows "LEX" followed, for daily only, by a comma and the period's hours. For
        /// example, period index 1 with daily gives "LEX,10", and weekly gives "LEX".
        /// </summary>
        private void UpdateExposureName()
        {
            // With no data type selected the label is left as it is.
            if (cmbDataType.SelectedItem == null)
                return;

            if ((cmbDataType.SelectedItem as string).StartsWith("Lavg"))
            {
                lblLex.Content = SolvoZo.Goldfish.Languages.Language.TWA;
                return;
            }

            if (LocalisationHelper.GetCurrentCulture().Name == "en-GB")
            {
                // EN locale forces LEPd/LEPw
                if (cmbExpoType.SelectedIndex == 0)
                {
                    lblLex.Content = SolvoZo.Goldfish.Languages.Language.LEPd;
                }
                else
                {
                    lblLex.Content = SolvoZo.Goldfish.Languages.Language.LEPw;
                }
            }
            else
            {
                string exposureType = "LEX";
                string exposurePriod = "";
                // A period index outside 0 to 3 leaves the hours empty, so daily shows "LEX,".
                switch (cmbPeriod.SelectedIndex)
                {
                    case 0:
                        exposurePriod = "8";
                        break;
                    case 1:
                        exposurePriod = "10";
                        break;
                    case 2:
                        exposurePriod = "12";
                        break;
                    case 3:
                        exposurePriod = "16";
                        break;
                }

                if (cmbExpoType.SelectedIndex == 0)
                {
                    lblLex.Content = exposureType + "," + exposurePriod;
                }
                else
                {
                    lblLex.Content = exposureType;
                }
            }
        }

        private void chkUseAssumedLevel_Checked(object sender, RoutedEventArgs e)
        {
            // Column index 5 is positional, so it depends on the column order declared for
            // lstExposure. The same checkbox value is also copied onto every item, so the column
            // and the items stay in step.
            this.lstExposure.Columns[5].IsVisible = chkUseAssumedLevel.IsChecked.Value;
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.UseAssumedLevel = chkUseAssumedLevel.IsChecked.Value;
            }
        }

        /// <summary>
        /// Shapes exporting of the exposure grid. The slider column is dropped from the output
        /// completely.
        /// </summary>
        private void lstExposure_ElementExporting(object sender, GridViewElementExportingEventArgs e)
        {
            // Exposure画面から不要な列を削除
            if (e.Context is GridViewDataColumn && ((GridViewDataColumn)e.Context).Name == "colSlider")
            {
                e.Cancel = true;
                return;
            }

            // For duration cells, e.Value holds the row's ExposureMeasurementItem rather than
            // plain text, so the item's Duration is written out in its place.
            if (e.Context is GridViewDataColumn && ((GridViewDataColumn)e.Context).Name == "colDuration" && e.Element == ExportElement.Cell)
            {
                ExposureMeasurementItem item = (ExposureMeasurementItem)e.Value;
                e.Value = item.Duration;
            }
        }

        /// <summary>
        /// Double-click gives a second way to add the selected measurement, doing the same thing as
        /// dragging it onto the exposure list.
        /// </summary>
        private void LstExpMeasurements_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GoldfishMeasurement item = lstExpMeasurements.SelectedItem as GoldfishMeasurement;
            if (item != null)
            {
                ExposureAdd(item);
            }
        }

        private void mnuExport_Click(object sender, RoutedEventArgs e)
        {
            // The Export window is given an array built from measurements at this point, so later
            // changes to the list do not change what it was given.
            Export export = new Export(core, measurements.ToArray());
            export.Show();
        }

        private void mnuGridExport_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstMeasurements);
        }

        private void mnuDetailExport_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstDetail);
        }

        private void mnuCompareExport_Click(object sender, RoutedEventArgs e)
        {
            SolvoZo.Betta.GUI.ExportHelper.ExportFromGridView(lstCompare);
        }

        /// <summary>
        /// Builds the two-measurement comparison. The grid has a label column, one column per
        /// measurement and a bold signed difference column. Cells are filled by
        /// ShowCompareMeasurement and ShowCompareTwoResult before the grid is bound. It then
        /// refreshes the legend, the time-history graph and, when filters exist, the spectrum
        /// graph.
        /// </summary>
        private void ShowCompareTwo()
        {
            if (!compareLoaded)
                return;

            GoldfishMeasurement meas1 = cmbCompare1.SelectedItem as GoldfishMeasurement;
            GoldfishMeasurement meas2 = cmbCompare2.SelectedItem as GoldfishMeasurement;
            if (meas1 == null || meas2 == null)
                return;

            GoldfishMeasurement[] measurements = new GoldfishMeasurement[2] { meas1, meas2 };
            List<Tuple<string, string, string>> rows = CreateComparisonColumns(measurements, chkAllValues.IsChecked.Value , CurrentSummary);

            // ItemsSource is detached before the columns are rebuilt and only set again once the
            // data array is full, so the grid never binds rows that are half filled.
            lstCompare.ItemsSource = null;
            lstCompare.Columns.Clear();
            lstCompare.Columns.Add(new GridViewDataColumn { DataMemberBinding = new System.Windows.Data.Binding("[0]"), Header = SolvoZo.Squid.Languages.Language.Type });
            // The Binding paths "[2]", "[3]" and "[4]" index into each row's object array, so the
            // column order must match the slots written below.
            lstCompare.Columns.Add(new GridViewDataColumn { DataMemberBinding = new System.Windows.Data.Binding("[2]"), Header = meas1.Name, DataFormatString = "0.0#", TextAlignment = TextAlignment.Center, HeaderTextAlignment = TextAlignment.Center });
            lstCompare.Columns.Add(new GridViewDataColumn { DataMemberBinding = new System.Windows.Data.Binding("[3]"), Header = meas2.Name, DataFormatString = "0.0#", TextAlignment = TextAlignment.Center, HeaderTextAlignment = TextAlignment.Center });
            lstCompare.Columns.Add(new GridViewDataColumn
            {
        DataMemberBinding = new System.Windows.Data.Binding("[4]"),
		Header = SolvoZo.Goldfish.Languages.Language.CompareDifferenceRL,
		DataFormatString = "+0.0#;-0.0#;0",
		TextAlignment = TextAlignment.Center,
		HeaderTextAlignment = TextAlignment.Center,
		CellStyle = new Style(typeof(Telerik.Windows.Controls.GridView.GridViewCell))
                {
			Setters = { new Setter(Control.FontWeightProperty, FontWeights.Bold) }
                }
	    });
            lstCompare.GroupDescriptors.Clear();
            // Grouping on slot 1 collects the rows under the third element of each tuple from
            // CreateComparisonColumns.
            lstCompare.GroupDescriptors.Add(new GroupDescriptor { Member = "[1]" });

            object[][] data = new object[rows.Count][];
            int i = 0;
            foreach (Tuple<string, string, string> row in rows)
            {
                // Five slots hold the label, the group key, the two measurements and the
                // difference.
                object[] inner = new object[5];
                inner[0] = row.Item2;
                inner[1] = row.Item3;
                data[i++] = inner;
            }
            ShowCompareMeasurement(meas1, 2, data, rows);
            ShowCompareMeasurement(meas2, 3, data, rows);

            // Result
            ShowCompareTwoResult(meas2, meas1, 4, data, rows);

            lstCompare.ItemsSource = data;

            // LEGEND
            radCompareLegend.Items.Clear();
            radCompareLegend.Items.Add(new Telerik.Windows.Controls.Legend.LegendItem { MarkerFill = BarGraph.CompareLegendBrush_A, MarkerStroke = BarGraph.LegendMarkerStroke, MarkerGeometry = (PathGeometry)TryFindResource("pathLegendSquareMarker"), Title = meas1.Name });
            radCompareLegend.Items.Add(new Telerik.Windows.Controls.Legend.LegendItem { MarkerFill = BarGraph.CompareLegendBrush_B, MarkerStroke = BarGraph.LegendMarkerStroke, MarkerGeometry = (PathGeometry)TryFindResource("pathLegendSquareMarker"), Title = meas2.Name });

            if (hasTimeHistory)
                ShowCompareTimeHistory(measurements, PALETTE_TWO);

            // Spectrum
            if (HasFilters)
            {
                // A plain string comparison with the localised 1/1-octave name picks the
                // resolution. Any other selection uses the other resolution.
                bool use11 = (string)cmbCompareSpectrum.SelectedItem == SolvoZo.Goldfish.Languages.Language._11Octave;
                ShowCompareTwoSpectrum(measurements, use11, PALETTE_TWO);
            }
        }

        /// <summary>
        /// Writes differences into one column as meas1 minus meas2. Date gives whole days, time of
        /// day and duration give TimeSpan strings, acoustic values go through CompareShowValue, and
        /// position gives a rounded distance. It needs rows keyed "compoDate", "compoTime",
        /// "compoDuration" and "params", plus "positionMeter" when both positions exist. FindIndex
        /// returns -1 for a missing key, and indexing with -1 throws.
        /// </summary>
        private void ShowCompareTwoResult(GoldfishMeasurement meas1, GoldfishMeasurement meas2, int column, object[][] data, List<Tuple<string, string, string>> rows)
        {
            //Show date difference
            TimeSpan diffDate = meas1.StartTime.Date.Subtract(meas2.StartTime.Date);
            // Only the dates are subtracted, so start times of 23:00 and 01:00 on the next day
            // count as 1 day apart.
            data[rows.FindIndex(x => x.Item1 == "compoDate")][column] = string.Format(SolvoZo.Goldfish.Languages.Language.XDays, diffDate.TotalDays.ToString());

            //Show time
            TimeSpan diffTime = meas1.StartTime.TimeOfDay.Subtract(meas2.StartTime.TimeOfDay);
            data[rows.FindIndex(x => x.Item1 == "compoTime")][column] = diffTime.ToString();

            //Show duration
            TimeSpan diffDuration = meas1.Duration.Subtract(meas2.Duration);
            data[rows.FindIndex(x => x.Item1 == "compoDuration")][column] = diffDuration.ToString();


            //Show params        
            data[rows.FindIndex(x => x.Item1 == "params")][column] = "";
            // A value is compared only if meas2 has a value of the same name. Both values must
            // convert without the noValue flag and must end up with the same converted name and
            // category. The target row is whichever one AVEquals matches, and a value with no
            // matching row is skipped.
            foreach (AcousticValue av1 in meas1.Detail.Values)
            {
                bool noValue = false;

                GoldfishMeasurement.DetailCompareItem cItem = new GoldfishMeasurement.DetailCompareItem();

                AcousticValue av2 = meas2.GetValue(av1.Name);
                if (av2 == null)
                    continue;

                cItem.av1 = GoldfishMeasurement.GetDetailCategoryAndConvertValue(av1, out cItem.category, out noValue, meas1.Integrators);

                string category2 = null;
                bool noValue2 = false;
                AcousticValue cav2 = GoldfishMeasurement.GetDetailCategoryAndConvertValue(av2, out category2, out noValue2, meas2.Integrators);

                if (!(noValue || noValue2))
                {
                    if (cItem.av1.Name == cav2.Name && cItem.category == category2)
                    {
                        int index = rows.FindIndex(cItem.AVEquals);

                        if (index != -1)
                        {
                            data[index][column] = CompareShowValue(cItem.av1, cav2);
                        }
                    }
                }
            }


            //position
            if (meas1.Position != null && meas2.Position != null)
            {
                // The distance is taken as an absolute value and rounded to a whole number before
                // " m" is added.
                var distance = Math.Round( Math.Abs(meas1.Position.DistanceBetween(meas2.Position)));
                data[rows.FindIndex(x => x.Item1 == "positionMeter")][column] = distance + " m";
                data[rows.FindIndex(x => x.Item1 == "positionMeter")][column] = distance + " m";
            }
            
        }

        /// <summary>
        /// Returns av1 minus av2 in the form that suits the value type. Floats, doubles, decimals
        /// and strings that parse as floats in Converter.INTERNAL_CULTURE give a number formatted
        /// by core.ShowDecimalPlaces. For example, 72.5 and 70.0 give 2.5 before formatting.
        /// DateTimes and date strings give a TimeSpan string. Anything else, and any
        /// FormatException or ArgumentException, gives "".
        /// </summary>
        internal object CompareShowValue(AcousticValue av1, AcousticValue av2)
        {
            try
            {
                float value;
                // A numeric string takes this branch first, so the date parse below is only tried
                // on strings that are not numbers.
                if (av1.Value is float || av1.Value is double || av1.Value is decimal || (av1.Value is string && float.TryParse((string)av1.Value, System.Globalization.NumberStyles.Float, Converter.INTERNAL_CULTURE, out value)))
                {
                    return core.ShowDecimalPlaces(ValueHelper.ToSingle(av1) - ValueHelper.ToSingle(av2));
                }
                else if (av1.Value is DateTime)
                {
                    return ((DateTime)av1.Value).Subtract((DateTime)av2.Value).ToString();
                }
                else if (av1.Value is string)
                {
                    DateTime date;
                    if (DateTime.TryParse((string)av1.Value, out date))
                    {
                        // Only av1 is pre-checked. If av2 cannot be parsed, Parse throws a
                        // FormatException, which is caught below and turns into "".
                        return DateTime.Parse((string)av1.Value).Subtract(DateTime.Parse((string)av2.Value)).ToString();
                    }
                }
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
            return "";
        }

        /// <summary>
        /// Fills one measurement's column in every row. It writes date, time, duration and an
        /// overload Yes/No, then each acoustic value that converts without the noValue flag and has
        /// a row matched by AVEquals, then latitude and longitude. Latitude and longitude are
        /// written only when a position exists, otherwise those cells stay null.
        /// </summary>
        private void ShowCompareMeasurement(GoldfishMeasurement measurement, int column, object[][] data, List<Tuple<string, string, string>> rows)
        {
            data[rows.FindIndex(x => x.Item1 == "compoDate")][column] = measurement.StartTime.ToShortDateString();
            data[rows.FindIndex(x => x.Item1 == "compoTime")][column] = measurement.StartTime.ToLongTimeString();
            data[rows.FindIndex(x => x.Item1 == "compoDuration")][column] = measurement.Duration.ToString();

            string overload = SolvoZo.Goldfish.Languages.Language.No;
            if (measurement.Overload)
            {
                overload = SolvoZo.Goldfish.Languages.Language.Yes;
            }
            data[rows.FindIndex(x => x.Item1 == "overload")][column] = overload;

            #region 設計図作成支援対応
            //Show params  
            bool noValue = false;
            foreach (AcousticValue av2 in measurement.Detail.Values)
            {                
                GoldfishMeasurement.DetailCompareItem cItem = new GoldfishMeasurement.DetailCompareItem();
                // noValue is declared outside the loop but set by the out parameter on every pass,
                // so no value carries over from one pass to the next.
                cItem.av2 = GoldfishMeasurement.GetDetailCategoryAndConvertValue(av2, out cItem.category, out noValue, measurement.Integrators);

                if (!noValue)
                {
                    int index = rows.FindIndex(cItem.AVEquals);

                    if (index >= 0)
                    {
                        data[index][column] = ShowValue(av2);
                    }
                }
            }

            if (measurement.Position != null)
            {
                data[rows.FindIndex(x => x.Item1 == "positionLat")][column] = measurement.Position.LatitudeDegMinSec;
                data[rows.FindIndex(x => x.Item1 == "positionLng")][column] = measurement.Position.LongitudeDegMinSec;
            }
            #endregion
        }

        /// <summary>
        /// Builds the comparison of every measurement in the group. It uses the same row layout as
        /// the two-measurement view, one column per measurement starting at slot 2, and no
        /// difference column. Neither the legend nor the spectrum is refreshed here, only the time
        /// history when it exists.
        /// </summary>
        private void ShowCompareAll()
        {
            if (!compareLoaded)
                return;

            List<Tuple<string, string, string>> rows = CreateComparisonColumns(measurements, chkAllValues.IsChecked.Value, CurrentSummary);

            lstCompare.ItemsSource = null;
            lstCompare.Columns.Clear();
            lstCompare.Columns.Add(new GridViewDataColumn { DataMemberBinding = new System.Windows.Data.Binding("[0]"), Header = SolvoZo.Squid.Languages.Language.Type });
            // Measurement i is bound to slot i + 2. For example, the third measurement is bound to
            // "[4]", which matches the column counter starting at 2 below.
            for (int i = 0; i < measurements.Count; i++)
                lstCompare.Columns.Add(new GridViewDataColumn { DataMemberBinding = new System.Windows.Data.Binding("[" + (i + 2) + "]"), Header = measurements[i].Name, DataFormatString = "0.0#", TextAlignment = TextAlignment.Center });
            lstCompare.GroupDescriptors.Clear();
            lstCompare.GroupDescriptors.Add(new GroupDescriptor { Member = "[1]" });

            object[][] data = new object[rows.Count][];
            int row = 0;
            foreach (Tuple<string, string, string> r in rows)
            {
                // Each row has two slots for label and group key plus one per measurement.
                object[] inner = new object[measurements.Count + 2];
                inner[0] = r.Item2;
                inner[1] = r.Item3;
                data[row++] = inner;
            }
            int column = 2;
            foreach (GoldfishMeasurement measurement in measurements)
            {
                ShowCompareMeasurement(measurement, column++, data, rows);
            }
            lstCompare.ItemsSource = data;

            if (hasTimeHistory)
                ShowCompareTimeHistory(measurements, PALETTE_ALL);
        }

        /// <summary>
        /// Sizes the comparison layout for the chosen mode. Rows 1 and 2 of gridComparison collapse
        /// to zero when there is no chart to show. Otherwise they become a 5-pixel gap and a
        /// 300-star chart area. The all-measurements mode hides the legend and always disables
        /// spectrum.
        /// </summary>
        private void ChangeLayout(bool showAll, bool hasTimeHistory, bool hasSpectrum)
        {
            if (showAll)
            {
                rowLegend.Height = new GridLength(0);

                grpSpectrum.IsEnabled = false;

                if (!hasTimeHistory)
                {
                    gridComparison.RowDefinitions[1].Height = new GridLength(0);
                    gridComparison.RowDefinitions[2].Height = new GridLength(0);

                    grpTimeHistory.IsEnabled = false;
                }
                else
                {
                    gridComparison.RowDefinitions[1].Height = new GridLength(5);
                    gridComparison.RowDefinitions[2].Height = new GridLength(300, GridUnitType.Star);

                    grpTimeHistory.IsEnabled = true;
                    // When time history is present in the all-measurements mode, the time-history
                    // graph option is selected, since spectrum is not available there.
                    radGraphTH.IsChecked = true;
                }
            }
            else
            {
                rowLegend.Height = new GridLength(30);
                // When neither chart exists, only the rows collapse, and the enabled states of
                // both group boxes are left as they were.
                if (!hasTimeHistory && !hasSpectrum)
                {
                    gridComparison.RowDefinitions[1].Height = new GridLength(0);
                    gridComparison.RowDefinitions[2].Height = new GridLength(0);
                }
                else
                {
                    gridComparison.RowDefinitions[1].Height = new GridLength(5);
                    gridComparison.RowDefinitions[2].Height = new GridLength(300, GridUnitType.Star);

                    grpTimeHistory.IsEnabled = hasTimeHistory;
                    grpSpectrum.IsEnabled = hasSpectrum;
                }
            }

        }
    }
}
