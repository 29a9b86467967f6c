/*
 * Fills a grid with one row per measured quantity and one column per GraphData, and exports it as
 * delimited text. Setup clears every row and leaves only the label column. Each
 * AddGraphDataToTable call adds one value to each of the ten rows, plus a column bound to that
 * value's index. AddDataToTable then binds the rows, or hides the control when no data was added.
 * The export text is built once from the grid's headers and items, then copied to the clipboard
 * with tabs or written to a CSV file.
 */
using SolvoZo.Betta.GUI;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace SolvoZo.RTModule.Tiles
{
    /// <summary>
    /// Interaction logic for Table.xaml
    /// </summary>
    public partial class Table : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Each TableData is one grid row: a localized Label plus one value for each added column.
        /// </summary>
        private TableData Source = new TableData();
        private TableData Background = new TableData();
        private TableData T20 = new TableData();
        private TableData T30 = new TableData();
        private TableData T6020 = new TableData();
        private TableData T6030 = new TableData();
        private TableData T20Uncertainty = new TableData();
        private TableData T30Uncertainty = new TableData();
        private TableData T20Reliablity = new TableData();
        private TableData T30Reliablity = new TableData();

        /// <summary>
        /// Index of the next data column; it matches how many values each row holds.
        /// </summary>
        private int counter;
        /// <summary>
        /// Cached export text, built only when empty; Setup resets it.
        /// </summary>
        private string Export;
        private string columnSeperator = ",";
        public Table()
        {
            this.InitializeComponent();
            // With a comma as the decimal separator, a comma column separator would split numbers,
            // so a semicolon is used.
            if(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == columnSeperator)
            {
                columnSeperator = ";";
            }
            
            imageExport.Source = new BitmapImage(new Uri(ImageManager.GetPath("exporttable")));
            miCopy.Header = RTModule.Language.Copy;
            miCSV.Header = RTModule.Language.Export;

            Source.Label = RTModule.Language.Source_dB_;
            Background.Label = RTModule.Language.Background_dB_;
            T20.Label = RTModule.Language.T20_s_;
            T30.Label = RTModule.Language.T30_s_;
            T6020.Label = RTModule.Language.T60_20_s_;
            T6030.Label = RTModule.Language.T60_30_s_;
            T20Uncertainty.Label = RTModule.Language.T20Uncertainty;
            T30Uncertainty.Label = RTModule.Language.T30Uncertainty;
            T20Reliablity.Label = RTModule.Language.ReliableT20;
            T30Reliablity.Label = RTModule.Language.ReliableT30;
            counter = 0;
        }

        /// <summary>
        /// Call before adding data. It empties all rows and the export cache, and restarts column
        /// numbering at zero.
        /// </summary>
        public void Setup(string header)
        {
            this.txtTitle.Text = header;
            this.Export = "";
            this.DataGrid.Columns.Clear();
            Source.Values.Clear();
            Background.Values.Clear();
            T20.Values.Clear();
            T30.Values.Clear();
            T6020.Values.Clear();
            T6030.Values.Clear();
            T20Uncertainty.Values.Clear();
            T30Uncertainty.Values.Clear();
            T20Reliablity.Values.Clear();
            T30Reliablity.Values.Clear();
            counter = 0;

            // The first column shows each row's Label and has a blank header.
            var boundCol = new Telerik.Windows.Controls.GridViewDataColumn();
            boundCol.Header = "";
            boundCol.DataMemberBinding = new System.Windows.Data.Binding("Label");

            this.DataGrid.Columns.Add(boundCol);
        }

        /// <summary>
        /// Keeps the rows aligned: every one of the ten rows gets exactly one entry per call, at
        /// index counter.
        /// </summary>
        public void AddGraphDataToTable(GraphData data)
        {
            // "---" stands in wherever GetToCorrectDp gives null.
            this.Source.Values.Add(ReverberationHelper.GetToCorrectDp(data.Source) ?? "---");
            Background.Values.Add(ReverberationHelper.GetToCorrectDp(data.Background) ?? "---");
            T20.Values.Add(ReverberationHelper.GetToCorrectDp(data.T20Total) ?? "---");
            T30.Values.Add(ReverberationHelper.GetToCorrectDp(data.T30Total) ?? "---");
            T6020.Values.Add(ReverberationHelper.GetToCorrectDp(data.T6020Total) ?? "---");
            T6030.Values.Add(ReverberationHelper.GetToCorrectDp(data.T6030Total) ?? "---");
            T20Uncertainty.Values.Add(ReverberationHelper.GetToCorrectDp(data.T20Uncertanty) ?? "---");
            T30Uncertainty.Values.Add(ReverberationHelper.GetToCorrectDp(data.T30Uncertanty) ?? "---");

            var boundCol = new Telerik.Windows.Controls.GridViewDataColumn();
            boundCol.Header = data.Display;
            // The ".[n]" path binds the column to the row item's indexer, so the column shows
            // entry n of each row. Example: the third call binds ".[2]".
            boundCol.DataMemberBinding = new System.Windows.Data.Binding(".[" + counter + "]");
            boundCol.DataFormatString = "0.0#";
            this.DataGrid.Columns.Add(boundCol);
            counter++;
            // The reliability rows hold localized Yes or No text, not numbers.
            if (data.T20Reliable)
            {
                T20Reliablity.Values.Add(RTModule.Language.Yes);
            }
            else
            {
                T20Reliablity.Values.Add(RTModule.Language.No);
            }
            if (data.T30Reliable)
            {
                T30Reliablity.Values.Add(RTModule.Language.Yes);
            }
            else
            {
                T30Reliablity.Values.Add(RTModule.Language.No);
            }
        }

        /// <summary>
        /// Call after all AddGraphDataToTable calls.
        /// </summary>
        public void AddDataToTable()
        {
            // Clearing ItemsSource first makes the grid rebind, even though the same row objects
            // are reused.
            this.DataGrid.ItemsSource = null;

            // With no data, the control is collapsed and no rows are bound.
            if (Source.Values.Count == 0)
            {
                this.Visibility = Visibility.Collapsed;
                return;
            }
            else
            {
                this.Visibility = Visibility.Visible;
            }
            // This list sets the row order shown in the grid and in exports.
            List<TableData> temp = new List<TableData>();
            temp.Add(Source);
            temp.Add(Background);
            temp.Add(T20);
            temp.Add(T30);
            temp.Add(T6020);
            temp.Add(T6030);
            temp.Add(T20Uncertainty);
            temp.Add(T30Uncertainty);
            temp.Add(T20Reliablity);
            temp.Add(T30Reliablity);
            this.DataGrid.ItemsSource = temp;
        }
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            (this.btnExport.ContextMenu).IsOpen = true;
        }

        /// <summary>
        /// Builds the header line first, joined by columnSeperator. Each grid item's ToString then
        /// adds one line. Once built, the text is reused for later copies and saves until Setup
        /// clears it.
        /// </summary>
        private void SetupExoportString()
        {
            if (string.IsNullOrWhiteSpace(Export))
            {
                for (int j = 0; j < DataGrid.Columns.Count; j++)
                {
                    // A null header adds nothing but keeps its separator, so the columns stay
                    // aligned.
                    Export += this.DataGrid.Columns[j].Header?.ToString();
                    if (j == DataGrid.Columns.Count - 1)
                    {
                        Export += Environment.NewLine;
                    }
                    else
                    {
                        Export += columnSeperator;
                    }
                }
                for (int j = 0; j < DataGrid.Items.Count; j++)
                {
                    Export += DataGrid.Items[j].ToString() + Environment.NewLine;

                }
            }
        }

        private void MiCopy_Click(object sender, RoutedEventArgs e)
        {
            SetupExoportString();
            // Swaps the separator for tabs so the clipboard text pastes as columns.
            System.Windows.Clipboard.SetText(Export.Replace(columnSeperator, "\t"));
        }

        private void MiCSV_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This dialog comes from Windows Forms, which is why the file fully qualifies
                // UserControl, Clipboard and MessageBox.
                SaveFileDialog saveFile = new SaveFileDialog();

                saveFile.Filter = "csv files (*.csv)|*.csv|All files (*.*)|*.*";
                if (saveFile.ShowDialog() == DialogResult.OK)
                {
                    SetupExoportString();
                    File.Delete(saveFile.FileName);
                    File.WriteAllText(saveFile.FileName, Export);
                }
            }
            catch (Exception)
            {
                // Any failure in the dialog, delete or write ends up here.
                System.Windows.MessageBox.Show(RTModule.Language.ExportFailed);
            }
        }
    }
}
