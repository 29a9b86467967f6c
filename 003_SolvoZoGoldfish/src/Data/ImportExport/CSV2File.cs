/*
 * Imports people, places, projects or Defender records from a delimited text file into Measurement
 * objects. SetupImport must run first to store the file name, database connection and record type.
 * DoImport then uses the type to pick a list of target field names, a matching column recogniser
 * and a matching line importer, and passes them with the file and connection to an ImportColumns
 * dialog shown on the WPF UI thread. The recognisers preselect a field for each grid column by
 * keyword, from the first example entry of that column. The importers read the file line by line
 * through SplitLine and Trim and turn each kept line into one BasicMeasurement. The three stored
 * fields are the only state these steps share.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;


using SolvoZo.Squid.Languages;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.ImportColumns;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    /// <summary>
    /// Implements IDataImport for one file per instance. Reading Progress, Status, Complete or
    /// CmdLineImportMaxArguments throws NotSupportedException, so of its members only the name,
    /// extension, property list, SetupImport and DoImport can be used.
    /// </summary>
    public class CSV2File : IDataImport
    {
        /// <summary>
        /// Path of the text file. SetupImport sets it, each importer checks it with File.Exists,
        /// and DoImport passes it to the ImportColumns dialog.
        /// </summary>
        string filename;
        /// <summary>
        /// Handed on to the ImportColumns dialog; no method in this class queries it directly.
        /// </summary>
        DBConnection connection;
        /// <summary>
        /// Record type set by SetupImport. DoImport compares it case-sensitively with Person,
        /// Place, Project and Defender, and any other value, null included, makes the work item
        /// return without doing anything.
        /// </summary>
        string type;

        /// <summary>
        /// Leaves all three fields null, so until SetupImport succeeds DoImport finds no known type
        /// and does nothing.
        /// </summary>
        public CSV2File()
        {

        }

        /// <summary>
        /// Not supported, and reading it throws. The only progress or completion signal this class
        /// gives is the callback passed to DoImport.
        /// </summary>
        public int Progress
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Not supported; reading it throws NotSupportedException.
        /// </summary>
        public string Status
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Display name of the format, a fixed text.
        /// </summary>
        public string Name
        {
            get
            {
                return "Comma Seperated Text (CSV)";
            }
        }

        /// <summary>
        /// Extension without a leading dot.
        /// </summary>
        public string FileExtension
        {
            get
            {
                return "csv";
            }
        }

        /// <summary>
        /// Keys that SetupImport reads from its dictionary. The values must be a string, a
        /// DBConnection and a string, in that order.
        /// </summary>
        public string[] ImportProperties
        {
            get
            {
                return new string[] { "FileName", "Database", "Type" };
            }
        }

        /// <summary>
        /// Copies each property only when its value has the expected type, since an is test fails
        /// on null or on any other type. In that case the field keeps whatever an earlier call
        /// stored. Because the fields persist across calls, a second call can supply only the keys
        /// that are still unset. Setup succeeds only when all three fields are non-null; otherwise
        /// it throws ArgumentNullException.
        /// </summary>
        public void SetupImport(IDictionary properties)
        {
            try
            {
                if (properties["FileName"] is string)
                {
                    this.filename = (string)properties["FileName"];
                }

                if (properties["Database"] is DBConnection)
                {
                    this.connection = (DBConnection)properties["Database"];
                }

                if (properties["Type"] is string)
                {
                    this.type = (string)properties["Type"];
                }

                // The early return is the success path. If any field is still null, or a
                // FormatException or OverflowException was caught, control falls through to the
                // throw below.
                if (this.filename != null && this.connection != null && this.type != null)
                {
                    return;
                }
            }
            catch (FormatException)
            {
                
            }
            catch (OverflowException)
            {

            }

            throw new ArgumentNullException("required parameter not set");
        }

        /// <summary>
        /// Returns at once and does the work on a thread-pool thread. The dialog must be created on
        /// the UI thread, so each branch goes through Application.Current.Dispatcher.Invoke, which
        /// blocks the worker until the modal ShowDialog returns. Only then does callback run, still
        /// on the worker thread, so a callback that touches WPF controls needs its own dispatcher
        /// call.
        /// </summary>
        public void DoImport(Action callback)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object a)
            {
                if (type == "Person")
                {
                    // The position in this array is the SelectedIndex that RecogniseColumnsPerson
                    // sets, with Language.Skip at 0; for example, index 3 means LastName.
                    // Reordering the array therefore means renumbering the recogniser as well.
                    string[] fields = new string[] { Language.Skip, "Identifier", "FirstNames", "LastName", "JobTitle", "Department", "Notes", "Picture" };
                    // Both delegates are bound to this instance, so whenever they are invoked they
                    // use its filename field.
                    ColumnRecogniser colRecogniser = new ColumnRecogniser(this.RecogniseColumnsPerson);
                    Importer importer = new Importer(this.ImportPerson);
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate()
                    {
                        // Created inside the dispatcher delegate so the window belongs to the UI
                        // thread. Topmost keeps it above other windows while it is modal.
                        System.Windows.Window importColumns = new ImportColumns(this.filename, fields, this.connection, colRecogniser, importer);
                        importColumns.Topmost = true;
                        importColumns.ShowDialog();
                    });
                }
                else if (type == "Place")
                {
                    // Indices match RecogniseColumnsPlace: 1 Name, 2 Building, 3 Site, 4 Notes, 5
                    // Picture.
                    string[] fields = new string[] { Language.Skip, "Name", "Building", "Site", "Notes", "Picture" };
                    ColumnRecogniser colRecogniser = new ColumnRecogniser(this.RecogniseColumnsPlace);
                    Importer importer = new Importer(this.ImportPlace);
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate()
                    {
                        System.Windows.Window importColumns = new ImportColumns(this.filename, fields, this.connection, colRecogniser, importer);
                        importColumns.Topmost = true;
                        importColumns.ShowDialog();
                    });
                }
                else if (type == "Project")
                {
                    // Indices match RecogniseColumnsProject: 1 Name, 2 Notes, 3 Picture.
                    string[] fields = new string[] { Language.Skip, "Name", "Notes", "Picture" };
                    ColumnRecogniser colRecogniser = new ColumnRecogniser(this.RecogniseColumnsProject);
                    Importer importer = new Importer(this.ImportProject);
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate()
                    {
                        System.Windows.Window importColumns = new ImportColumns(this.filename, fields, this.connection, colRecogniser, importer);
                        importColumns.Topmost = true;
                        importColumns.ShowDialog();
                    });
                }
                else if (type == "Defender")
                {
                    // Sixteen entries. Indices 6 to 15 are the APV fields that
                    // RecogniseColumnsDefender picks by number; for example, 8 is APV125.
                    string[] fields = new string[] { Language.Skip, "Manufacturer", "Name", "Type", "Notes", "Approval", "APV31", "APV63", "APV125", "APV250", "APV500", "APV1000", "APV2000", "APV4000", "APV8000", "APV16000" };
                    ColumnRecogniser colRecogniser = new ColumnRecogniser(this.RecogniseColumnsDefender);
                    Importer importer = new Importer(this.ImportDefender);
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate()
                    {
                        System.Windows.Window importColumns = new ImportColumns(this.filename, fields, this.connection, colRecogniser, importer);
                        importColumns.Topmost = true;
                        importColumns.ShowDialog();
                    });
                }
                else
                {
                    // An unknown type ends the work item without calling callback, so the caller
                    // gets no completion signal.
                    return;
                }
                
                // Reached only after the dialog for a known type has closed.
                callback.Invoke();
            }));
        }

        // Person

        private void RecogniseColumnsPerson(Grid pnlData)
        {
            // Sets a default field for every column of the grid. For column n it searches the
            // grid's direct children for a ComboBox named penguins plus n and a ListBox named
            // penguin plus n. If either is missing, a fresh unattached control stands in. A
            // missing ComboBox means the chosen index goes nowhere, and a missing or empty ListBox
            // yields Skip.
            for (int column = 0; column < pnlData.ColumnDefinitions.Count; ++column)
            {
                ComboBox fieldSelector = new ComboBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ComboBox)
                    {
                        ComboBox cmb = (visual as ComboBox);

                        if (cmb.Name == "penguins" + column.ToString())
                        {
                            fieldSelector = cmb;
                            break;
                        }
                    }
                }

                ListBox example = new ListBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ListBox)
                    {
                        ListBox cmb = (visual as ListBox);

                        if (cmb.Name == "penguin" + column.ToString())
                        {
                            example = cmb;
                            break;
                        }
                    }
                }

                if (example.Items.Count > 0)
                {
                    // Only the first entry of the column's ListBox is inspected, uppercased so
                    // that matching ignores case. That entry must be a non-null string, or the
                    // cast or ToUpper throws.
                    string data = ((string)example.Items[0]).ToUpper();
                    // Tests run top to bottom and the first hit wins. IndexOf finds a substring
                    // anywhere, so ID catches any text containing those two letters, such as
                    // HIDDEN or DEPARTMENT ID, before any later test is tried.
                    if (data.IndexOf("IDENTIFIER") >= 0 || data.IndexOf("ID") >= 0 || data.IndexOf("NUMBER") >= 0)
                    {
                        fieldSelector.SelectedIndex = 1;
                    }
                    else if (data.IndexOf("LASTNAME") >= 0 || data.IndexOf("SURNAME") >= 0)
                    {
                        // LASTNAME and SURNAME are tested before NAME because both contain NAME. A
                        // header written with a space, such as LAST NAME, misses this test and
                        // falls through to the NAME test, giving FirstNames (2).
                        fieldSelector.SelectedIndex = 3;
                    }
                    else if (data.IndexOf("FIRSTNAMES") >= 0 || data.IndexOf("FIRSTNAME") >= 0 || data.IndexOf("NAME") >= 0)
                    {
                        // NAME alone also lands here, so any remaining header containing NAME,
                        // such as COMPANY NAME, becomes FirstNames.
                        fieldSelector.SelectedIndex = 2;
                    }
                    else if (data.IndexOf("JOBTITLE") >= 0 || data.IndexOf("JOB") >= 0)
                    {
                        fieldSelector.SelectedIndex = 4;
                    }
                    else if (data.IndexOf("DEPARTMENT") >= 0 || data.IndexOf("GROUP") >= 0)
                    {
                        fieldSelector.SelectedIndex = 5;
                    }
                    else if (data.IndexOf("NOTES") >= 0 || data.IndexOf("DESCRIPTION") >= 0)
                    {
                        fieldSelector.SelectedIndex = 6;
                    }
                    else if (data.IndexOf("PICTURE") >= 0 || data.IndexOf("IMAGE") >= 0 || data.IndexOf("PHOTO") >= 0)
                    {
                        fieldSelector.SelectedIndex = 7;
                    }
                    else
                    {
                        // No keyword matched; index 0 is Language.Skip in the Person field list.
                        fieldSelector.SelectedIndex = 0;
                    }
                }
                else
                {
                    fieldSelector.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Reads every line of filename and returns one Person measurement per line through people;
        /// when the file does not exist the array is empty. When skip is true, the first line is
        /// read and dropped, then skip is cleared so all later lines are kept. The columns map
        /// gives, for each 0-based column position, the field name to store. Positions not in the
        /// map are ignored, and map entries beyond a line's last column produce nothing for that
        /// line.
        /// </summary>
        private bool ImportPerson(Dictionary<int, string> columns, out Measurement[] people, bool skip, char separator)
        {
            List<Measurement> list = new List<Measurement>();
            bool errors = false;
            if (File.Exists(this.filename))
            {
                // File.OpenText reads the file as UTF-8 text.
                StreamReader file = File.OpenText(this.filename);
                while (!file.EndOfStream)
                {
                    // A separator inside double quotes does not split the field. Trim then removes
                    // only the outer quote characters of each piece.
                    string[] line = SplitLine(file.ReadLine(), separator);
                    if (!skip)
                    {
                        BasicMeasurement person = new BasicMeasurement();
                        person.TypeName = "Person";
                        // Loops over the split line rather than over the map, so a short line
                        // simply yields fewer values. An empty line splits into one empty part, so
                        // it still yields a measurement, with at most one empty value.
                        for (int column = 0; column < line.Length; ++column)
                        {
                            if (columns.ContainsKey(column))
                            {
                                string field = columns[column];
                                string data = Trim(line[column]);
                                // A Picture cell holds a path to an image file, and the file's
                                // bytes are stored instead of the text. A path that does not
                                // exist, cannot be read or is malformed is skipped silently, and
                                // the measurement then has no Picture value.
                                if (field == "Picture")
                                {
                                    try
                                    {
                                        if (File.Exists(data))
                                        {
                                            byte[] image = File.ReadAllBytes(data);
                                            person.Add(new BasicValue(field, image));
                                        }
                                    }
                                    catch (IOException)
                                    {
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                    }
                                    catch (ArgumentException)
                                    {
                                    }
                                }
                                else
                                {
                                    person.Add(new BasicValue(field, data));
                                }
                            }
                        }
                        // Added even when no column matched, so each kept line gives exactly one
                        // entry.
                        list.Add(person);
                    }
                    else
                    {
                        // Clearing this local copy means only the first line is ever skipped.
                        skip = false;
                    }
                }
                file.Close();
                file.Dispose();
            }
            people = list.ToArray();
            return errors;
        }

        // Place

        private void RecogniseColumnsPlace(Grid pnlData)
        {
            // Uses the same lookup of the penguins n ComboBox and penguin n ListBox as the Person
            // recogniser, but with the Place keyword table.
            for (int column = 0; column < pnlData.ColumnDefinitions.Count; ++column)
            {
                ComboBox fieldSelector = new ComboBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ComboBox)
                    {
                        ComboBox cmb = (visual as ComboBox);

                        if (cmb.Name == "penguins" + column.ToString())
                        {
                            fieldSelector = cmb;
                            break;
                        }
                    }
                }

                ListBox example = new ListBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ListBox)
                    {
                        ListBox cmb = (visual as ListBox);

                        if (cmb.Name == "penguin" + column.ToString())
                        {
                            example = cmb;
                            break;
                        }
                    }
                }

                if (example.Items.Count > 0)
                {
                    string data = ((string)example.Items[0]).ToUpper();
                    // NAME is tested first, so a header such as BUILDING NAME or SITE NAME selects
                    // Name (1) rather than Building or Site.
                    if (data.IndexOf("NAME") >= 0 || data.IndexOf("PLACE") >= 0)
                    {
                        fieldSelector.SelectedIndex = 1;
                    }
                    else if (data.IndexOf("BUILDING") >= 0 || data.IndexOf("DEPARTMENT") >= 0)
                    {
                        // DEPARTMENT maps to Building here, while in the Person table it selects
                        // Department.
                        fieldSelector.SelectedIndex = 2;
                    }
                    else if (data.IndexOf("SITE") >= 0 || data.IndexOf("LOCATION") >= 0)
                    {
                        fieldSelector.SelectedIndex = 3;
                    }
                    else if (data.IndexOf("NOTES") >= 0 || data.IndexOf("DESCRIPTION") >= 0)
                    {
                        fieldSelector.SelectedIndex = 4;
                    }
                    else if (data.IndexOf("PICTURE") >= 0 || data.IndexOf("IMAGE") >= 0 || data.IndexOf("PHOTO") >= 0)
                    {
                        fieldSelector.SelectedIndex = 5;
                    }
                    else
                    {
                        // Index 0 is Language.Skip in the Place field list.
                        fieldSelector.SelectedIndex = 0;
                    }
                }
                else
                {
                    fieldSelector.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Follows the same reading rules as ImportPerson but sets TypeName to Place. Picture cells
        /// are again treated as image paths whose bytes are stored.
        /// </summary>
        private bool ImportPlace(Dictionary<int, string> columns, out Measurement[] places, bool skip, char separator)
        {
            List<Measurement> list = new List<Measurement>();
            bool errors = false;
            if (File.Exists(this.filename))
            {
                StreamReader file = File.OpenText(this.filename);
                while (!file.EndOfStream)
                {
                    string[] line = SplitLine(file.ReadLine(), separator);
                    if (!skip)
                    {
                        BasicMeasurement place = new BasicMeasurement();
                        place.TypeName = "Place";
                        for (int column = 0; column < line.Length; ++column)
                        {
                            if (columns.ContainsKey(column))
                            {
                                string field = columns[column];
                                string data = Trim(line[column]);
                                if (field == "Picture")
                                {
                                    try
                                    {
                                        if (File.Exists(data))
                                        {
                                            byte[] image = File.ReadAllBytes(data);
                                            place.Add(new BasicValue(field, image));
                                        }
                                    }
                                    catch (IOException)
                                    {
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                    }
                                    catch (ArgumentException)
                                    {
                                    }
                                }
                                else
                                {
                                    place.Add(new BasicValue(field, data));
                                }
                            }
                        }
                        list.Add(place);
                    }
                    else
                    {
                        skip = false;
                    }
                }
                file.Close();
                file.Dispose();
            }
            places = list.ToArray();
            return errors;
        }

        // Project

        private void RecogniseColumnsProject(Grid pnlData)
        {
            // Project table: NAME or TITLE gives Name, then the notes keywords, then the picture
            // keywords; anything else gives Skip.
            for (int column = 0; column < pnlData.ColumnDefinitions.Count; ++column)
            {
                ComboBox fieldSelector = new ComboBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ComboBox)
                    {
                        ComboBox cmb = (visual as ComboBox);

                        if (cmb.Name == "penguins" + column.ToString())
                        {
                            fieldSelector = cmb;
                            break;
                        }
                    }
                }

                ListBox example = new ListBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ListBox)
                    {
                        ListBox cmb = (visual as ListBox);

                        if (cmb.Name == "penguin" + column.ToString())
                        {
                            example = cmb;
                            break;
                        }
                    }
                }

                if (example.Items.Count > 0)
                {
                    string data = ((string)example.Items[0]).ToUpper();
                    // NAME and TITLE are tested first, so a header such as PICTURE TITLE selects
                    // Name (1).
                    if (data.IndexOf("NAME") >= 0 || data.IndexOf("TITLE") >= 0)
                    {
                        fieldSelector.SelectedIndex = 1;
                    }
                    else if (data.IndexOf("NOTES") >= 0 || data.IndexOf("DESCRIPTION") >= 0)
                    {
                        fieldSelector.SelectedIndex = 2;
                    }
                    else if (data.IndexOf("PICTURE") >= 0 || data.IndexOf("IMAGE") >= 0 || data.IndexOf("PHOTO") >= 0)
                    {
                        fieldSelector.SelectedIndex = 3;
                    }
                    else
                    {
                        fieldSelector.SelectedIndex = 0;
                    }
                }
                else
                {
                    fieldSelector.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Project variant of the line reader, identical to ImportPerson apart from TypeName
        /// Project.
        /// </summary>
        private bool ImportProject(Dictionary<int, string> columns, out Measurement[] projects, bool skip, char separator)
        {
            List<Measurement> list = new List<Measurement>();
            bool errors = false;
            if (File.Exists(this.filename))
            {
                StreamReader file = File.OpenText(this.filename);
                while (!file.EndOfStream)
                {
                    string[] line = SplitLine(file.ReadLine(), separator);
                    if (!skip)
                    {
                        BasicMeasurement project = new BasicMeasurement();
                        project.TypeName = "Project";
                        for (int column = 0; column < line.Length; ++column)
                        {
                            if (columns.ContainsKey(column))
                            {
                                string field = columns[column];
                                string data = Trim(line[column]);
                                if (field == "Picture")
                                {
                                    try
                                    {
                                        if (File.Exists(data))
                                        {
                                            byte[] image = File.ReadAllBytes(data);
                                            project.Add(new BasicValue(field, image));
                                        }
                                    }
                                    catch (IOException)
                                    {
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                    }
                                    catch (ArgumentException)
                                    {
                                    }
                                }
                                else
                                {
                                    project.Add(new BasicValue(field, data));
                                }
                            }
                        }
                        list.Add(project);
                    }
                    else
                    {
                        skip = false;
                    }
                }
                file.Close();
                file.Dispose();
            }
            projects = list.ToArray();
            return errors;
        }

        // Defender

        private void RecogniseColumnsDefender(Grid pnlData)
        {
            // Defender table. Besides words, it matches the numbers in the APV field names.
            for (int column = 0; column < pnlData.ColumnDefinitions.Count; ++column)
            {
                ComboBox fieldSelector = new ComboBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ComboBox)
                    {
                        ComboBox cmb = (visual as ComboBox);

                        if (cmb.Name == "penguins" + column.ToString())
                        {
                            fieldSelector = cmb;
                            break;
                        }
                    }
                }

                ListBox example = new ListBox();
                foreach (Visual visual in pnlData.Children)
                {
                    if (visual is ListBox)
                    {
                        ListBox cmb = (visual as ListBox);

                        if (cmb.Name == "penguin" + column.ToString())
                        {
                            example = cmb;
                            break;
                        }
                    }
                }

                if (example.Items.Count > 0)
                {
                    string data = ((string)example.Items[0]).ToUpper();
                    // Order decides overlaps. MANUFACTURER NAME stops here at Manufacturer (1),
                    // and PRODUCT TYPE contains PRODUCT, so it is taken as Name (2) before the
                    // TYPE test is reached.
                    if (data.IndexOf("MANUFACTURER") >= 0 || data.IndexOf("SUPPLIER") >= 0)
                    {
                        fieldSelector.SelectedIndex = 1;
                    }
                    else if (data.IndexOf("NAME") >= 0 || data.IndexOf("PRODUCT") >= 0)
                    {
                        fieldSelector.SelectedIndex = 2;
                    }
                    else if (data.IndexOf("TYPE") >= 0)
                    {
                        fieldSelector.SelectedIndex = 3;
                    }
                    else if (data.IndexOf("NOTES") >= 0 || data.IndexOf("DESCRIPTION") >= 0)
                    {
                        fieldSelector.SelectedIndex = 4;
                    }
                    else if (data.IndexOf("APPROVAL") >= 0)
                    {
                        fieldSelector.SelectedIndex = 5;
                    }
                    else if (data.IndexOf("31") >= 0)
                    {
                        // From here on, numbers are matched as substrings in ascending order, so
                        // APV 250 reaches index 9 after missing 31, 63 and 125. A header holding
                        // several numbers takes the first one listed; for example, 63 TO 125 gives
                        // 7.
                        fieldSelector.SelectedIndex = 6;
                    }
                    else if (data.IndexOf("63") >= 0)
                    {
                        fieldSelector.SelectedIndex = 7;
                    }
                    else if (data.IndexOf("125") >= 0)
                    {
                        fieldSelector.SelectedIndex = 8;
                    }
                    else if (data.IndexOf("250") >= 0)
                    {
                        fieldSelector.SelectedIndex = 9;
                    }
                    else if (data.IndexOf("500") >= 0)
                    {
                        fieldSelector.SelectedIndex = 10;
                    }
                    else if (data.Contains("1000") || data.Contains("1K"))
                    {
                        // From 1000 upward the K short forms are accepted too: 2K gives APV2000
                        // (12) and 16K gives APV16000 (15). The text 16000 contains none of the
                        // earlier numbers, so it reaches its own test.
                        fieldSelector.SelectedIndex = 11;
                    }
                    else if (data.Contains("2000") || data.Contains("2K"))
                    {
                        fieldSelector.SelectedIndex = 12;
                    }
                    else if (data.Contains("4000") || data.Contains("4K"))
                    {
                        fieldSelector.SelectedIndex = 13;
                    }
                    else if (data.Contains("8000") || data.Contains("8K"))
                    {
                        fieldSelector.SelectedIndex = 14;
                    }
                    else if (data.Contains("16000") || data.Contains("16K"))
                    {
                        fieldSelector.SelectedIndex = 15;
                    }
                    else
                    {
                        // Index 0 is Language.Skip in the Defender field list.
                        fieldSelector.SelectedIndex = 0;
                    }
                }
                else
                {
                    fieldSelector.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Reads lines in the same way as the other importers, but has no Picture branch. Every
        /// mapped column is stored as trimmed text, and no image file is ever opened.
        /// </summary>
        private bool ImportDefender(Dictionary<int, string> columns, out Measurement[] defenders, bool skip, char separator)
        {
            List<Measurement> list = new List<Measurement>();
            bool errors = false;
            if (File.Exists(this.filename))
            {
                StreamReader file = File.OpenText(this.filename);
                while (!file.EndOfStream)
                {
                    string[] line = SplitLine(file.ReadLine(), separator);
                    if (!skip)
                    {
                        BasicMeasurement defender = new BasicMeasurement();
                        defender.TypeName = "Defender";
                        for (int column = 0; column < line.Length; ++column)
                        {
                            if (columns.ContainsKey(column))
                            {
                                string field = columns[column];
                                string data = Trim(line[column]);
                                defender.Add(new BasicValue(field, data));
                            }
                        }
                        list.Add(defender);
                    }
                    else
                    {
                        skip = false;
                    }
                }
                file.Close();
                file.Dispose();
            }
            defenders = list.ToArray();
            return errors;
        }

        /// <summary>
        /// Splits text at each separator that lies outside double quotes. Each double quote flips
        /// the quoted flag, and the quotes stay in the parts. The last part is always added, so n
        /// unquoted separators give n + 1 parts, and an empty line gives one empty part. For
        /// example, with a comma, a,"b,c",d gives a, "b,c" and d.
        /// </summary>
        private string[] SplitLine(string text, char separator)
        {
            List<string> parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; ++i)
            {
                if (text[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (text[i] == separator && !quoted)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // Adds the text after the last separator, which is empty when the line ends with a
            // separator.
            parts.Add(text.Substring(start));
            return parts.ToArray();
        }

        /// <summary>
        /// Strips double and single quote characters from both ends first, then whitespace. Quotes
        /// go only when they are the outermost characters: "b,c" becomes b,c, but a value with a
        /// space before its opening quote keeps its quotes once the spaces are removed.
        /// </summary>
        private string Trim(string value)
        {
            return value.Trim('"', '\'').Trim();
        }

        /// <summary>
        /// Not supported; reading it throws NotSupportedException.
        /// </summary>
        public int CmdLineImportMaxArguments
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Not supported, and reading it throws. The callback passed to DoImport is the only
        /// completion signal.
        /// </summary>
        public bool Complete
        {
            get
            {
                throw new NotSupportedException();
            }
        }
    }
}
