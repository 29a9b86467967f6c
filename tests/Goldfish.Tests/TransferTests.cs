using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Client.Transferring;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;
using Xunit;
using WizardService = SolvoZo.Goldfish.Client.TransferWizard;

namespace Goldfish.Tests
{
    /// <summary>
    /// Measurements moved between the core's databases by the transfer (Transferring's
    /// DatabaseToDatabase, as the Transfer window runs it), and a measurement set taken out and
    /// brought back in as the Export and Import windows do it. Each runs on a started core
    /// (GoldfishCoreTests.RunInCoreDomain).
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class TransferTests
    {
        private static DBCommand Command(string text, params object[] nameValues)
        {
            DBCommand command = new DBCommand(text);
            for (int i = 0; i < nameValues.Length; i += 2)
                command.AddParameter((string)nameValues[i], nameValues[i + 1]);
            return command;
        }

        /// <summary>
        /// Measurements in the main database taken by one instrument of one person (added as the
        /// people window adds one), each with a level: their IDs.
        /// </summary>
        private static int[] AddMeasurements(GoldfishCore core, int count)
        {
            DateTime start = new DateTime(2024, 5, 6, 9, 0, 0);
            List<int> ids = new List<int>();
            Person ann = new Person { Identifier = "E7", FirstNames = "Ann", LastName = "Lee" };
            Assert.True(core.AddPerson(ann));
            int person = ann.Id;
            DBConnection db = core.MainDatabase;
            db.Open();
            db.Execute(Command("INSERT INTO Instrument (Serial, Type) VALUES ('G1', 'CR:171C')"));
            for (int i = 0; i < count; i++)
            {
                db.Execute(Command("INSERT INTO Measurement (Name, Type, StartTime, EndTime, Instrument, Person) VALUES (@N, 'BasicFlag', @S, @E, 'G1', @P)",
                    "@N", "m" + i, "@S", start.AddHours(i), "@E", start.AddHours(i).AddMinutes(30), "@P", person));
                int id = db.GetLastIdentifier();
                db.Execute(Command("INSERT INTO MeasurementValue (Measurement, Name, Value, Units) VALUES (@M, 'LAeq', @V, 'dB')", "@M", id, "@V", (80 + i).ToString()));
                ids.Add(id);
            }
            db.Close();
            return ids.ToArray();
        }

        private static List<object[]> Rows(string database, string query)
        {
            List<object[]> rows = new List<object[]>();
            using (DBConnection db = new DBConnection(database, true))
            using (DBReader reader = db.ExecuteReader(new DBCommand(query)))
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.ColumnCount];
                    for (int i = 0; i < row.Length; i++)
                        row[i] = reader[i];
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static string NewDatabase(string name)
        {
            string path = Path.Combine((string)AppDomain.CurrentDomain.GetData("home"), name + "." + GoldfishCore.DATA_FILE_EXTENSION);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GoldfishCore.DATA_FILE_NAME), path);
            return path;
        }

        /// <summary>
        /// The package of the measurements, written as the Export window writes it.
        /// </summary>
        private static string Export(GoldfishCore core, int[] ids, string package)
        {
            MtpXFile export = new MtpXFile("NoiseTools", new WindowsZipFactory());
            List<MtpInfo.Instrument> instruments;
            List<MtpInfo.Group> groups;
            List<MtpInfo.OrganisationObject> organisation;
            export.Measurements = MtpDatabaseHelper.GetFromDatabase(ids, out instruments, out groups, out organisation,
                core.MainDatabaseReadOnly, true, true, true, core.AudioPath);
            export.Instruments = instruments;
            export.Groups = groups;
            export.OrganisationObjects = organisation;
            using (FileStream fs = File.Create(package))
                export.Export(fs);
            return package;
        }

        /// <summary>
        /// The transfer wizard's MTP file to another database (TansferPage4.RunTransferFromMtpToNotMain)
        /// on a package the Export window wrote: Detect names it Xml, so MtpXFile reads it and its
        /// measurements go to the other database with their person and values.
        /// </summary>
        [Fact]
        public void TransferWizard_MovesAPackageTheExportWindowWrote_ToAnotherDatabase()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string other = NewDatabase("other");
                    string package = Export(core, AddMeasurements(core, 2), Path.Combine((string)AppDomain.CurrentDomain.GetData("home"), "set.ampf"));

                    MtpInfo.Format format;
                    using (FileStream fs = File.OpenRead(package))
                        format = MtpXFile.Detect(fs, new WindowsZipFactory());
                    Assert.Equal(MtpInfo.Format.Xml, format);
                    MtpXFile newMtp = new MtpXFile("NoiseTools", new WindowsZipFactory());
                    using (FileStream fs = File.OpenRead(package))
                        newMtp.Import(fs, MtpInfo.ImportMode.ModifyMeasurementManagement);
                    using (DBConnection db = new DBConnection(other))
                    {
                        db.Open();
                        MtpDatabaseHelper.SendToDatabase(newMtp.Instruments, newMtp.Groups, newMtp.OrganisationObjects, newMtp.Measurements, db, core, null);
                        db.Close();
                    }

                    Assert.Equal(new[] { "m0 G1 Lee 80", "m1 G1 Lee 81" }, Rows(other, "SELECT Measurement.Name, Measurement.Instrument, Person.LastName, MeasurementValue.Value FROM Measurement"
                        + " JOIN Person ON Person.ID = Measurement.Person JOIN MeasurementValue ON MeasurementValue.Measurement = Measurement.ID ORDER BY Measurement.Name").Select(r => string.Join(" ", r)));
                }
            });
        }

        [Fact]
        public void DatabaseToDatabase_CopiesTheMeasurements_AndASecondRunFindsTheirPersonAndInstrumentThere()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string other = NewDatabase("other");
                    core.Databases = core.Databases.Concat(new[] { new DatabaseInfo(other) }).ToArray();
                    int[] ids = AddMeasurements(core, 3);

                    // the main database (-1) to the second one, one measurement at a time
                    DatabaseToDatabase transfer = new DatabaseToDatabase(core, -1, 1);
                    foreach (int id in ids)
                        transfer.copy(id);

                    string values = "SELECT Measurement.Name, Measurement.Instrument, Person.LastName, MeasurementValue.Value FROM Measurement"
                        + " JOIN Person ON Person.ID = Measurement.Person JOIN MeasurementValue ON MeasurementValue.Measurement = Measurement.ID ORDER BY Measurement.ID";
                    Assert.Equal(new[] { "m0 G1 Lee 80", "m1 G1 Lee 81", "m2 G1 Lee 82" }, Rows(other, values).Select(r => string.Join(" ", r)));
                    Assert.Equal(3, Rows(core.MainDatabase.DatabaseFile, "SELECT ID FROM Measurement").Count);

                    // again: the measurements come in once more, to the person and instrument already there
                    foreach (int id in ids)
                        transfer.copy(id);
                    Assert.Equal(6, Rows(other, values).Count);
                    Assert.Single(Rows(other, "SELECT ID FROM Person"));
                    Assert.Single(Rows(other, "SELECT ID FROM Instrument"));
                }
            });
        }

        /// <summary>
        /// The Export window's package (MtpXFile) and the Transfer window's MTP file (ToFile) of the
        /// same measurements, each read by the Import window's branch for its kind: the preview
        /// lists them, the import adds them to the main database again, to the person already
        /// there, and lists them as recently imported from that file.
        /// </summary>
        [Fact]
        public void MeasurementSet_ExportedToBothKinds_ComesBackThroughTheImportSteps()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string home = (string)AppDomain.CurrentDomain.GetData("home");
                    int[] ids = AddMeasurements(core, 2);
                    WindowsZipFactory zip = new WindowsZipFactory();

                    // Export: the package of the chosen measurements (a measurement chosen twice goes in once)
                    string package = Export(core, ids.Concat(ids).Distinct().ToArray(), Path.Combine(home, "set.ampf"));

                    // Transfer to a file: the older MTP file
                    string mtp = Path.Combine(home, "set.mtp");
                    using (DBConnection db = core.MainDatabase)
                        new ToFile(core).export(mtp, db, ids.Select(id => core.LoadMeasurement(id)).ToList());

                    // Import, the package's branch
                    MtpXFile import = new MtpXFile("NoiseTools", zip);
                    using (FileStream fs = File.OpenRead(package))
                    {
                        Assert.Equal(MtpInfo.Format.MTPXLEGACY, MtpXFile.Detect(fs, zip));
                        Assert.Equal(new[] { "m0", "m1" }, import.ReadPreview(fs).Select(p => p.Name).OrderBy(n => n));
                    }
                    using (FileStream fs = File.OpenRead(package))
                        import.Import(fs, MtpInfo.ImportMode.REMOVEORIGINAL);
                    MtpDatabaseHelper.SendToDatabase(import.Instruments, import.Groups, import.OrganisationObjects, import.Measurements, core.MainDatabase, core, "set.ampf");

                    // Import, the MTP file's branch
                    using (FileStream fs = File.OpenRead(mtp))
                        Assert.Equal(MtpInfo.Format.MTP, MtpXFile.Detect(fs, zip));
                    Mtp2File old = new Mtp2File { Database = core.MainDatabase, FileName = mtp, AudioPath = core.AudioPath };
                    Assert.Equal(new[] { "m0", "m1" }, old.ReadPreview().Select(p => p.Name).OrderBy(n => n));
                    old.DoImport();
                    core.AddRecentlyImported("NoiseTools", "set.mtp", old.measIdLookup.Values.ToArray());

                    string main = core.MainDatabase.DatabaseFile;
                    Assert.Equal(new[] { "m0 Lee 80", "m0 Lee 80", "m0 Lee 80", "m1 Lee 81", "m1 Lee 81", "m1 Lee 81" },
                        Rows(main, "SELECT Measurement.Name, Person.LastName, MeasurementValue.Value FROM Measurement JOIN Person ON Person.ID = Measurement.Person"
                            + " JOIN MeasurementValue ON MeasurementValue.Measurement = Measurement.ID ORDER BY Measurement.Name").Select(r => string.Join(" ", r)));
                    Assert.Single(Rows(main, "SELECT ID FROM Person"));
                    foreach (string file in new[] { "set.ampf", "set.mtp" })
                    {
                        string category = Assert.Single(core.LoadRecentImportedCategories(), c => c.Contains(file));
                        IList<GoldfishMeasurement> recent = core.LoadRecentImportedMeasurements(category);
                        Assert.Equal(new[] { "m0", "m1" }, recent.Select(m => m.Name));
                        Assert.DoesNotContain(recent, m => ids.Contains(m.Id));
                    }
                }
            });
        }

        /// <summary>
        /// The older transfer service opens only a database the core keeps: a caller naming
        /// another file leaves it on the one the host gave it (as Main.StartHost does).
        /// </summary>
        [Fact]
        public void TransferringService_KeepsToTheCoresDatabases()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    AddMeasurements(core, 1);
                    Service1 service = new Service1();
                    service.generateId(core.Databases[core.CurrentDatabase].Path);
                    service.generateId(NewDatabase("other"));

                    Assert.Equal(new[] { "m0" }, service.ListBoxMeasurementDetailsOther("Person", "Lee").Select().Select(r => r["Name"]));
                }
            });
        }

        /// <summary>
        /// The older transfer service sends an allowed caller the measurement it asks for, read
        /// from the database's Measurement rows, as an MTP file. (A call made here has no address:
        /// the test puts that in the service's list of allowed addresses.)
        /// </summary>
        [Fact]
        public void TransferringService_SendsTheMeasurementAsked_ToAnAllowedCaller()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    int[] ids = AddMeasurements(core, 2);
                    Service1 service = new Service1();
                    service.generateId(core.Databases[core.CurrentDatabase].Path);
                    ((List<string>)typeof(Service1).GetField("addressesAllowedToConect", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        .GetValue(service)).Add(Service1.CallerAddress());

                    RemoteTransfer rt = service.DownloadFile(new intAsContract { measId = ids[1] });
                    Assert.NotNull(rt.FileByteStream);
                    rt.Dispose();
                    Mtp2File sent = new Mtp2File { Database = core.MainDatabase, FileName = rt.FileName, AudioPath = core.AudioPath };
                    Assert.Equal(new[] { "m1" }, sent.ReadPreview().Select(p => p.Name));
                }
            });
        }

        /// <summary>
        /// The transfer wizard's service sends measurements only to a computer that the host's
        /// user allowed and that has asked from its address: a call from no such computer gets no file.
        /// </summary>
        [Fact]
        public void TransferWizardService_SendsNoMeasurementToAComputerNotAllowed()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    int[] ids = AddMeasurements(core, 2);
                    WizardService.Service1 service = new WizardService.Service1();

                    Assert.Null(service.DownloadFile(new WizardService.intAsContract { measId = ids }).FileByteStream);
                }
            });
        }
    }
}
