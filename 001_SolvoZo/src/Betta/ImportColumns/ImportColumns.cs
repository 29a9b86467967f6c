using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.ImportColumns
{
    /// <summary>
    /// Guesses which field each column of the file holds, from the column's controls in the grid.
    /// </summary>
    public delegate void ColumnRecogniser(Grid pnlData);

    /// <summary>
    /// Reads the file with the columns given (column number to field name) into records.
    /// Gives true when there were errors.
    /// </summary>
    public delegate bool Importer(Dictionary<int, string> columns, out Measurement[] records, bool skip, char separator);

    /// <summary>
    /// The column dialog of the text imports: one column of the grid for each column of the file,
    /// with a box of the fields it can go to ("penguins" and the column number) above the first
    /// lines of that column ("penguin" and the column number). The recogniser makes its guesses,
    /// the user corrects them, chooses the separator and whether the first line is a header; Import
    /// reads the file through the importer and stores the records in the database.
    /// </summary>
    public class ImportColumns : Window
    {
        private const int SAMPLE_LINES = 5;

        private readonly string fileName;
        private readonly string[] fields;
        private readonly DBConnection connection;
        private readonly ColumnRecogniser recogniser;
        private readonly Importer importer;

        private readonly Grid pnlData = new Grid();
        private readonly ComboBox cmbSeparator = new ComboBox();
        private readonly CheckBox chkSkip = new CheckBox();

        public ImportColumns(string fileName, string[] fields, DBConnection connection, ColumnRecogniser recogniser, Importer importer)
        {
            this.fileName = fileName;
            this.fields = fields;
            this.connection = connection;
            this.recogniser = recogniser;
            this.importer = importer;

            Title = Path.GetFileName(fileName);
            Width = 800;
            Height = 400;

            cmbSeparator.Items.Add(",");
            cmbSeparator.Items.Add(";");
            cmbSeparator.Items.Add("Tab");
            cmbSeparator.SelectedIndex = 0;
            cmbSeparator.SelectionChanged += (s, e) => ShowColumns();
            chkSkip.Content = "Skip first line";
            chkSkip.IsChecked = true;

            Button btnImport = new Button { Content = "Import", IsDefault = true, Margin = new Thickness(4) };
            btnImport.Click += (s, e) => Import();
            Button btnCancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(4) };

            StackPanel options = new StackPanel { Orientation = Orientation.Horizontal };
            options.Children.Add(cmbSeparator);
            options.Children.Add(chkSkip);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(btnImport);
            buttons.Children.Add(btnCancel);

            DockPanel root = new DockPanel();
            DockPanel.SetDock(options, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(options);
            root.Children.Add(buttons);
            root.Children.Add(new ScrollViewer { Content = pnlData, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            ShowColumns();
        }

        private char Separator
        {
            get
            {
                string text = (string)cmbSeparator.SelectedItem;
                return text == "Tab" ? '\t' : text[0];
            }
        }

        private void ShowColumns()
        {
            pnlData.Children.Clear();
            pnlData.ColumnDefinitions.Clear();
            pnlData.RowDefinitions.Clear();
            pnlData.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            pnlData.RowDefinitions.Add(new RowDefinition());

            List<string[]> lines = new List<string[]>();
            if (File.Exists(fileName))
            {
                lines = File.ReadLines(fileName).Take(SAMPLE_LINES).Select(l => l.Split(Separator)).ToList();
            }
            int columns = lines.Count == 0 ? 0 : lines.Max(l => l.Length);

            for (int column = 0; column < columns; column++)
            {
                pnlData.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

                ComboBox fieldSelector = new ComboBox { Name = "penguins" + column, Margin = new Thickness(2) };
                foreach (string field in fields)
                    fieldSelector.Items.Add(field);
                fieldSelector.SelectedIndex = 0;
                Grid.SetColumn(fieldSelector, column);
                Grid.SetRow(fieldSelector, 0);
                pnlData.Children.Add(fieldSelector);

                ListBox example = new ListBox { Name = "penguin" + column, Margin = new Thickness(2) };
                foreach (string[] line in lines)
                    example.Items.Add(column < line.Length ? line[column].Trim('"') : "");
                Grid.SetColumn(example, column);
                Grid.SetRow(example, 1);
                pnlData.Children.Add(example);
            }

            recogniser(pnlData);
        }

        private void Import()
        {
            Dictionary<int, string> columns = new Dictionary<int, string>();
            foreach (ComboBox selector in pnlData.Children.OfType<ComboBox>())
            {
                int column = Grid.GetColumn(selector);
                // The first field of the list means the column is skipped.
                if (selector.SelectedIndex > 0)
                    columns[column] = fields[selector.SelectedIndex];
            }

            Measurement[] records;
            bool errors = importer(columns, out records, chkSkip.IsChecked == true, Separator);
            MeasurementManager.Store(connection, records, null);
            if (errors)
                MessageBox.Show(this, "Some lines could not be imported.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            DialogResult = true;
        }
    }
}
