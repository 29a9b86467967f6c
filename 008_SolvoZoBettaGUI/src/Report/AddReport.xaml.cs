/*
 * Lets the user name, describe and categorise a report file and record it as a row in the Report
 * table, either from this dialog or by unpacking a package with ImportPackage. Both paths end in
 * AddToDatabase, which opens the shared connection, runs one INSERT and always closes it again.
 * The dialog fills its category list from the ReportCategory table when it loads, and on OK it
 * reads its text boxes and selected category through its properties. The window's DialogResult is
 * true only when the insert succeeded.
 */
using SolvoZo.Squid.Languages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Telerik.Windows.Zip;
using SolvoZo.Betta.Database;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Betta.GUI.Report
{
    /// <summary>
    /// Interaction logic for AddReport.xaml
    /// </summary>
    public partial class AddReport : Window
    {
        private DBConnection connection;
        /// <summary>
        /// Stays 0 when the three-argument constructor is used, so Window_Loaded then preselects
        /// nothing and the first category is shown.
        /// </summary>
        private int category;
        private string filename;
        private NoiseSystem system;

        public AddReport(DBConnection connection, string filename, NoiseSystem system)
        {
            InitializeComponent();
            this.connection = connection;
            this.filename = filename;
            this.system = system;
            Title = SolvoZo.Squid.Languages.Language.Report;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;
            label1.Content = SolvoZo.Squid.Languages.Language.Name;
            label2.Content = SolvoZo.Squid.Languages.Language.Description;
            label3.Content = SolvoZo.Squid.Languages.Language.Category;
            lblDetails.Text = SolvoZo.Squid.Languages.Language.DetailedInformation;
            // The details box can be edited only for the fire system, but its text is still passed
            // on for every system except the check system.
            txtDetails.IsEnabled = system == NoiseSystem.FireSystem;
        }

        /// <summary>
        /// The category combo is hidden here, but Category still reads its selection, so the value
        /// written is the id of the row Window_Loaded matched to this category.
        /// </summary>
        public AddReport(DBConnection connection, int category, string filename, NoiseSystem system)
            : this(connection, filename, system)
        {
            this.category = category;
            label3.Visibility = Visibility.Collapsed;
            cmbCategory.Visibility = Visibility.Collapsed;
        }

        public string ReportName
        {
            get
            {
                return txtName.Text;
            }
        }

        public string Description
        {
            get
            {
                return txtDescription.Text;
            }
        }

        public string Details
        {
            get
            {
                return txtDetails.Text;
            }
        }

        public int Category
        {
            get
            {
                // The fallback applies when nothing is selected, for example when loading the
                // categories failed and the list stayed empty.
                if (cmbCategory.SelectedItem != null && cmbCategory.SelectedItem is ReportCategory)
                {
                    return (cmbCategory.SelectedItem as ReportCategory).id;
                }
                return (int)ReportCategoryType.RegularReport;
            }
        }

        public class ReportCategory
        {
            public int id;
            public string name;
            public override string ToString()
            {
                return name;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps 0 unless a loaded row matches the requested category, so an unknown or zero
            // category selects the first row.
            int index = 0;
            try
            {
                connection.Open();
                DBCommand command = new DBCommand("SELECT ID, Name FROM ReportCategory");
                DBReader reader = connection.ExecuteReader(command);
                while (reader.Read())
                {
                    ReportCategory reportCategory = new ReportCategory();
                    reportCategory.id = reader.GetInt(0);
                    reportCategory.name = reader.GetString(1);
                    cmbCategory.Items.Add(reportCategory);
                    if (category != 0 && reportCategory.id == category)
                    {
                        // The row was just added, so its index is Count - 1; for example, a match
                        // on the third row read gives 2.
                        index = cmbCategory.Items.Count - 1;
                    }
                }
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            cmbCategory.SelectedIndex = index;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Closing with DialogResult false tells the caller the insert failed, even though the
            // user pressed OK.
            DialogResult = AddToDatabase(connection, ReportName, Description, Details, Category, filename, system);
            Close();
        }

        private static bool AddToDatabase(DBConnection connection, string name, string description, string details, int category, string filename, NoiseSystem system)
        {
            try
            {
                connection.Open();
                DBCommand command = new DBCommand();
                // Check system reports are inserted without a Details column, so the details
                // parameter is added only in the other branch.
                if (system == NoiseSystem.CheckSystem)
                {
                    command.CommandText = "INSERT INTO Report (Name, Description, Filename, Category) VALUES (@Name, @Description, @Filename, @Category)";
                }
                else
                {
                    command.CommandText = "INSERT INTO Report (Name, Description, Details, Filename, Category) VALUES (@Name, @Description, @Details, @Filename, @Category)";
                    command.AddParameter("@Details", details);
                }
                command.AddParameter("@Name", name);
                command.AddParameter("@Description", description);
                command.AddParameter("@Filename", filename);
                command.AddParameter("@Category", category);
                connection.Execute(command);
                return true;
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
            }
            return false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Install a .crr package file
        /// path - path to folder where to unpack the crr package (if folder does not exist, it will be created)
        /// outputs:
        /// name - name of the report after successful install
        /// description - description of the report after successful install
        /// details - details of the report after successful install
        /// filename - full path to the report after successful install
        /// </summary>
        public static bool ImportPackage(DBConnection connection, int category, string packageFile, NoiseSystem system, string path, out string name, out string description, out string details, out string filename)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so importing into an
                // existing folder is allowed.
                Directory.CreateDirectory(path);
                using (ZipArchive archive = new ZipArchive(File.OpenRead(packageFile)))
                {
                    using (Stream sr = archive.GetEntry("info.json").Open())
                    {
                        JObject o = JObject.Load(new JsonTextReader(new StreamReader(sr)));
                        name = o.Value<string>("Name");
                        description = o.Value<string>("Description");
                        details = o.Value<string>("Details");
                        int reportCategory = o.Value<int>("Category");
                        // The FileName entry is appended by plain concatenation, so path is
                        // expected to end with a directory separator.
                        filename = path + o.Value<string>("FileName");
                        if (reportCategory != category)
                        {
                            // The out values read from info.json have already been set, so on a
                            // category mismatch the caller gets them back with false, and no files
                            // are extracted and no row is added.
                            return false;
                        }
                    }
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // The metadata entry itself is not extracted; every other entry is written
                        // below path.
                        if (!entry.FullName.EndsWith("info.json"))
                        {
                            string target = GetPackageEntryPath(path, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            // For folder entries the directory was already created on the line
                            // above, so there is nothing left to copy.
                            if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                            {
                                continue;
                            }
                            using (FileStream output = File.Create(target))
                            {
                                using (Stream input = entry.Open())
                                {
                                    input.CopyTo(output);
                                }
                            }
                        }
                    }
                }
                // The report row is written only after every file has been extracted, and it uses
                // the caller's category, which at this point equals the one in the package.
                return AddToDatabase(connection, name, description, details, category, filename, system);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            name = "";
            description = "";
            details = "";
            filename = "";
            return false;
        }

        /// <summary>
        /// Resolves an entry name to a full path under path and throws IOException if it resolves
        /// anywhere else, for example when a name contains "..\" segments. Because path and
        /// entryName are joined directly, a path without a trailing separator fails the check:
        /// "C:\r" + "a.trdx" gives "C:\ra.trdx", which does not start with "C:\r\".
        /// </summary>
        private static string GetPackageEntryPath(string path, string entryName)
        {
            // An empty path is treated as the current working directory.
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            // The trailing separator stops a sibling folder from passing the prefix test, so
            // "C:\r2\x" does not match the base folder "C:\r\".
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            string target = Path.GetFullPath(path + entryName);
            if (!target.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Package entry is outside the target folder: " + entryName);
            }
            return target;
        }
    }
}
