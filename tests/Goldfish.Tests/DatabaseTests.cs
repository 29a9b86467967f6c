using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using SolvoZo.Betta.Database;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The database layer over SQLite. Each database is made as the program makes one: the schema
    /// script shipped beside the executable is copied, then opened. The statements are the
    /// program's own, copied as written (their callers are not in the build yet).
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own temporary
        /// directory and its stores never meet another test's.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dbtests-" + Path.GetRandomFileName());

        public DatabaseTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // Pooled connections are released first so their files are closed before the directory
            // is deleted; an IOException from a file still in use is ignored.
            DBConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>Copies a shipped template as Splash.CreateDatabase and GoldfishCore do.</summary>
        string NewStore(string template)
        {
            // The template's extension is kept, so a copy of data.piapd still ends in .piapd; the
            // random name lets one test make several stores in the same directory.
            string path = Path.Combine(dir, Path.GetRandomFileName() + Path.GetExtension(template));
            // The template is read from the test's output directory, so each shipped script must
            // be copied there. File.Copy throws if the target exists, which the random name
            // avoids.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, template), path);
            return path;
        }

        static DBCommand Command(string text, params object[] nameValues)
        {
            var command = new DBCommand(text);
            for (int i = 0; i < nameValues.Length; i += 2)
                command.AddParameter((string)nameValues[i], nameValues[i + 1]);
            return command;
        }

        /// <summary>
        /// Reads every row into memory and disposes the reader before returning. A query with no
        /// rows gives an empty list.
        /// </summary>
        static List<object[]> Rows(DBConnection db, DBCommand command)
        {
            var rows = new List<object[]>();
            using (DBReader reader = db.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    var row = new object[reader.ColumnCount];
                    for (int i = 0; i < row.Length; i++) row[i] = reader[i];
                    rows.Add(row);
                }
            }
            return rows;
        }

        [Theory]
        [InlineData("data.piapd", "Measurement")]
        [InlineData("settings.goldfish", "Defender")]
        [InlineData("auditstore.goldfish", "Shutdown")]
        public void ShippedScript_BecomesADatabaseWithItsTablesWhenFirstOpened(string template, string table)
        {
            string path = NewStore(template);
            using (var db = new DBConnection(path, false))
            {
                db.Open();
                // Opening the copied script for the first time turns it into a database; the
                // version it reports is "1".
                Assert.Equal("1", db.GetVersion());
                Assert.Empty(Rows(db, Command("SELECT * FROM [" + table + "]")));
            }
            // The first 15 bytes of an SQLite file spell "SQLite format 3", so reading them shows
            // the script has become a real database.
            byte[] header = new byte[15];
            using (var file = File.OpenRead(path)) file.Read(header, 0, header.Length);
            Assert.Equal("SQLite format 3", Encoding.ASCII.GetString(header));
        }

        [Fact]
        public void PersonInsertOfTheCore_ReadsBackAfterTheConnectionIsDisposedAndReopened()
        {
            var db = new DBConnection(NewStore("data.piapd"), false);
            db.Open();
            var comm = new DBCommand();
            comm.CommandText = "INSERT INTO Person (Identifier, FirstNames, LastName, JobTitle, Department, Notes, Picture) VALUES (@Identifier, @FirstNames, @LastName, @JobTitle, @Department, @Notes, @Picture)";
            comm.AddParameter("@Identifier", "E42");
            comm.AddParameter("@FirstNames", "Ada");
            comm.AddParameter("@LastName", "Byron");
            comm.AddParameter("@JobTitle", "Fitter");
            // A null value is stored as NULL; it is read back as null below.
            comm.AddParameter("@Department", null);
            comm.AddParameter("@Notes", "night shift");
            comm.AddParameter("@Picture", new byte[] { 1, 2, 3 });
            Assert.Equal(1, db.Execute(comm));
            // Read on the same connection as the insert, before it is closed.
            int id = db.GetLastIdentifier();
            db.Close();
            db.Dispose();

            // The disposed connection still runs commands: it opens its file again, and the row
            // written before the dispose is there.
            using (DBReader reader = db.ExecuteReader(new DBCommand("SELECT ID, Identifier, FirstNames, LastName, Department, Notes, Picture FROM Person")))
            {
                Assert.True(reader.Read());
                Assert.Equal(id, reader.GetInt(0));
                Assert.Equal("E42", reader.GetString(1));
                Assert.Equal("Byron", reader.GetString(3));
                // NULL reads as null both through GetString and through the indexer.
                Assert.Null(reader.GetString(4));
                Assert.Null(reader[4]);
                Assert.Equal(new byte[] { 1, 2, 3 }, reader[6] as byte[]);
                Assert.False(reader.Read());
            }
            // Disposed a second time, after the reader that reopened it.
            db.Dispose();
        }

        [Fact]
        public void DatabaseSchemaCatalogue_GivesTheTransferTheMeasurementColumnsInOrder()
        {
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                DBCommand cmd = new DBCommand();
                // The doubled space in "order by  foreignReference" is harmless. Ordering by
                // foreignReference makes the list built below ascending.
                cmd.CommandText = "select foreignReference from [database schema] where typeid=3 order by  foreignReference , objectId asc";
                var values = new List<int>();
                // Only the first occurrence of each reference is kept, so the list holds each
                // distinct reference once, in ascending order.
                foreach (object[] row in Rows(db, cmd))
                    if (!values.Contains(Convert.ToInt32(row[0]))) values.Add(Convert.ToInt32(row[0]));
                // Sixteen distinct references, so values[15] is the highest; it lists the
                // Measurement columns and values[14] the Person columns.
                Assert.Equal(16, values.Count);

                int typeId = 3;
                // Ordered by objectId, these names must match the order in which SELECT * returns
                // Measurement's columns.
                cmd.CommandText = "select name from [database schema] where typeid=" + typeId + " and foreignReference=" + values[15] + " order by  objectId asc";
                var columns = Rows(db, cmd).ConvertAll(r => (string)r[0]);
                db.Execute(new DBCommand("INSERT INTO Measurement (Name) VALUES ('m')"));
                using (DBReader reader = db.ExecuteReader(new DBCommand("SELECT * FROM Measurement WHERE ID > 0")))
                {
                    Assert.Equal(columns.Count, reader.ColumnCount);
                    for (int i = 0; i < columns.Count; i++) Assert.Equal(columns[i], reader.GetName(i));
                }
                cmd.CommandText = "select name from [database schema] where typeid=" + typeId + " and foreignReference=" + values[14] + " order by  objectId asc";
                Assert.Contains("FirstNames", Rows(db, cmd).ConvertAll(r => (string)r[0]));
            }
        }

        [Fact]
        public void InsertWithoutInto_SeedsADefenderWithItsFlag()
        {
            using (var db = new DBConnection(NewStore("settings.goldfish")))
            {
                // With no INTO and no column list, the values fill the table's columns in table
                // order. The bare False literal is taken as a flag.
                db.Execute(new DBCommand("INSERT Defender VALUES ('Moldex','Comets 6420','Insert','Reusable Earplugs','EN 352-2',999,22.6,20.6,20.8,19.2,20.9,27.2,25.6,35.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);"));
                using (DBReader reader = db.ExecuteReader(new DBCommand("SELECT Manufacturer, Name, Type, Approval, Notes, APV31, APV63, APV125, APV250, APV500, APV1000, APV2000, APV4000, APV8000, APV16000, Favourite FROM Defender")))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("Comets 6420", reader.GetString(1));
                    // Index 3 of this SELECT is Approval, which holds the fifth value of the
                    // insert; the table's column order differs from the order selected here.
                    Assert.Equal("EN 352-2", reader.GetString(3));
                    // Index 6 is APV63, so it holds 22.6; APV31 takes the 999 before it.
                    Assert.Equal(22.6f, reader.GetFloat(6));
                    Assert.False(reader.GetBool(15));
                }
            }
        }

        [Fact]
        public void Bool_ReadsBackFromATextColumnAsTheCodeParsesIt_AndStaysAFlagInAFlagColumn()
        {
            using (var db = new DBConnection(NewStore("settings.goldfish")))
            {
                // OptimusCloudSettings.btnOK_Click stores the check boxes' bool? values; its Loaded
                // and CloudSync.Start read them with Boolean.Parse.
                db.Execute(Command("INSERT INTO Settings (Name, Value) VALUES ('CloudFavourites', @CloudFavourites)", "@CloudFavourites", (bool?)true));
                // A bool? bound to the text Value column is stored as "True" or "False", the
                // spelling Boolean.Parse accepts.
                db.Execute(Command("INSERT INTO Settings (Name, Value) VALUES ('CloudFavAudio', @CloudFavAudio)", "@CloudFavAudio", (bool?)false));
                Assert.Equal(new object[] { "True", "False" }, Rows(db, Command("SELECT Value FROM Settings")).ConvertAll(r => r[0]));

                db.Execute(new DBCommand("INSERT Defender VALUES ('Moldex','Comets 6420','Insert','Reusable Earplugs','EN 352-2',999,22.6,20.6,20.8,19.2,20.9,27.2,25.6,35.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);"));
                // A plain bool bound to the flag column makes the row match Favourite = TRUE.
                db.Execute(Command("UPDATE Defender SET Notes = @Notes, Favourite = @Favourite WHERE Name = @Name", "@Notes", "n", "@Favourite", true, "@Name", "Comets 6420"));
                Assert.Single(Rows(db, Command("SELECT Name FROM Defender WHERE Favourite = TRUE")));
            }
        }

        [Fact]
        public void TempTable_MovesAGroupsMeasurementsToAnotherGroup()
        {
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                db.Execute(Command("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @ID)", "@Group", 1, "@ID", 10));
                db.Execute(Command("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @ID)", "@Group", 1, "@ID", 11));
                var insert = new DBCommand();
                // Several statements run as one command and share its parameters. The temp table
                // lives only within the command. INSERT INTO GroupLink SELECT relies on GroupID
                // coming before Measurement in the table. Group 1's links stay; the count below
                // checks only the copies under group 2.
                insert.CommandText = "CREATE TABLE #GLTemp (Measurement INT);INSERT INTO #GLTemp SELECT Measurement FROM GroupLink WHERE GroupID = @FromGroup;INSERT INTO GroupLink SELECT @ToGroup, Measurement FROM #GLTemp;DROP TABLE #GLTemp;";
                insert.AddParameter("@FromGroup", 1);
                insert.AddParameter("@ToGroup", 2);
                db.Execute(insert);
                Assert.Equal(2, Rows(db, Command("SELECT Measurement FROM GroupLink WHERE GroupID = @Group", "@Group", 2)).Count);
            }
        }

        [Fact]
        public void DateDiff_DeletesOnlyTheMarkerWithin5Milliseconds()
        {
            var start = new DateTime(2024, 3, 1, 10, 0, 0);
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                // The markers start 3 ms and 10 ms after start. Only the 3 ms one is within 5 ms;
                // both share the same end time.
                foreach (int offset in new[] { 3, 10 })
                    db.Execute(Command("INSERT INTO THAudioMarker (Measurement, StartTime, EndTime, Name) VALUES (7, @S, @E, 'm')",
                        "@S", start.AddMilliseconds(offset), "@E", start.AddSeconds(1)));
                var cmd = new DBCommand();
                // ABS makes the tolerance work whichever way the stored time differs. The start,
                // the end and the measurement must all match for a row to go.
                cmd.CommandText = "DELETE FROM THAudioMarker WHERE ABS(DATEDIFF(ms, StartTime, @Start)) < 5 AND ABS(DATEDIFF(ms, EndTime, @End)) < 5 AND Measurement = @Measurement";
                cmd.AddParameter("@Start", start);
                cmd.AddParameter("@End", start.AddSeconds(1));
                cmd.AddParameter("@Measurement", 7);
                Assert.Equal(1, db.Execute(cmd));
                // The remaining marker reads back as a DateTime with its milliseconds intact.
                Assert.Equal(start.AddMilliseconds(10), Rows(db, new DBCommand("SELECT StartTime FROM THAudioMarker")).ConvertAll(r => (DateTime)r[0])[0]);
            }
        }

        [Fact]
        public void AtAtIdentity_GivesTheIdOfTheInstrumentJustInserted()
        {
            using (var dbConnection = new DBConnection(NewStore("data.piapd")))
            {
                dbConnection.Open();
                // The first instrument takes ID 1, so the one inserted next takes 2.
                dbConnection.Execute(Command("INSERT INTO Instrument (Serial, Type) VALUES ('A1', 'X')"));
                DBCommand comm = new();
                comm.CommandText = "INSERT INTO Instrument (IDChar, Name, Type, Serial)";
                comm.CommandText += " VALUES (@IDChar, @Name, @Type, @Serial)";
                comm.AddParameter("@IDChar", "");
                comm.AddParameter("@Name", "CR800C");
                comm.AddParameter("@Type", "CR800C");
                comm.AddParameter("@Serial", "B2");
                Assert.Equal(1, dbConnection.Execute(comm));
                comm = new();
                // @@IDENTITY is asked in a separate command on the same connection, after the
                // insert has run.
                comm.CommandText = "SELECT @@IDENTITY";
                using (DBReader reader = dbConnection.ExecuteReader(comm))
                {
                    Assert.True(reader.HasRows());
                    reader.Read();
                    Assert.Equal(2, reader.GetInt(0));
                }
            }
        }

        [Fact]
        public void YearMonthDay_ListTheDaysThatHaveMeasurements()
        {
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                // 2024 is a leap year, so 29 February exists. Its two rows give one day under
                // DISTINCT.
                foreach (var day in new[] { new DateTime(2023, 12, 31, 23, 0, 0), new DateTime(2024, 2, 29, 8, 0, 0), new DateTime(2024, 2, 29, 9, 0, 0) })
                    db.Execute(Command("INSERT INTO Measurement (Name, StartTime, EndTime) VALUES ('m', @S, @S)", "@S", day));
                var command = new DBCommand("SELECT DISTINCT YEAR(StartTime), MONTH(StartTime), DAY(StartTime) FROM Measurement");
                // Deleted is never set by the inserts above; the rows still match Deleted = FALSE.
                command.CommandText += " WHERE StartTime BETWEEN @Start AND @End AND Deleted = FALSE ORDER BY StartTime DESC";
                command.AddParameter("@Start", new DateTime(2023, 1, 1));
                command.AddParameter("@End", new DateTime(2025, 1, 1));
                var days = Rows(db, command).ConvertAll(r => string.Join("-", r));
                // The parts are numbers joined without padding, so February gives "2"; DESC puts
                // the newest day first.
                Assert.Equal(new[] { "2024-2-29", "2023-12-31" }, days);
            }
        }

        [Fact]
        public void Plus_JoinsTextWhereTheStatementJoinsStrings()
        {
            // The audit store is opened with a password; the other stores here open without one.
            using (var audit = new DBConnection(NewStore("auditstore.goldfish"), "<audit-store-password>", false))
            {
                foreach (var time in new[] { new DateTime(2024, 5, 2), new DateTime(2024, 5, 9), new DateTime(2024, 11, 1) })
                    audit.Execute(Command("INSERT INTO Measurement (Instrument, StartTime) VALUES (3, @T)", "@T", time));
                var cmd = new DBCommand();
                // Once both sides are text, + joins strings, so a May start gives "2024-5".
                cmd.CommandText = "SELECT CAST(YEAR(StartTime) AS VARCHAR) + '-' + CAST(MONTH(StartTime) AS VARCHAR), COUNT(DISTINCT StartTime) " +
                                  "FROM Measurement " +
                                  "WHERE Instrument = @Instrument AND StartTime > '2000-01-01' " +
                                  "GROUP BY CAST(YEAR(StartTime) AS VARCHAR) + '-' + CAST(MONTH(StartTime) AS VARCHAR)";
                cmd.AddParameter("@Instrument", 3);
                var counts = Rows(audit, cmd).ConvertAll(r => r[0] + "=" + r[1]);
                // The order of the groups is not asserted, so they are sorted ordinally first.
                // "2024-11" comes before "2024-5" because '1' sorts before '5'.
                counts.Sort(StringComparer.Ordinal);
                Assert.Equal(new[] { "2024-11=1", "2024-5=2" }, counts);
            }
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                db.Execute(Command("INSERT INTO Measurement (Name, ParameterData) VALUES ('a', '12;'), ('b', NULL)"));
                var dbc = new DBCommand();
                // NULL + text gives NULL, so COALESCE turns a missing ParameterData into ''. Row 2
                // ends as "VT;", while row 1 appends to "12;".
                dbc.CommandText = "UPDATE Measurement SET VoiceTag = @VoiceTag, ParameterData = COALESCE(ParameterData, '') + @ParamData WHERE ID = @ID";
                foreach (int id in new[] { 1, 2 })
                {
                    // The same names are added again on each pass. The second pass updates row 2,
                    // so a repeated name takes the new value.
                    dbc.AddParameter("@VoiceTag", new byte[] { 9 });
                    dbc.AddParameter("@ParamData", "VT;");
                    dbc.AddParameter("@ID", id);
                    db.Execute(dbc);
                }
                Assert.Equal(new[] { "12;VT;", "VT;" }, Rows(db, new DBCommand("SELECT ParameterData FROM Measurement ORDER BY ID")).ConvertAll(r => (string)r[0]));
            }
        }

        [Fact]
        public void IfCountIsZero_InsertsTheGroupLinkOnlyOnce()
        {
            using (var connection = new DBConnection(NewStore("data.piapd")))
            {
                var cmd = new DBCommand();
                // The IF runs the insert only while no matching link exists. The first run affects
                // one row, the second none.
                cmd.CommandText = "IF (SELECT COUNT(GroupID) FROM GroupLink WHERE GroupID = @GID AND Measurement = @MID) = 0 INSERT INTO GroupLink (GroupID, Measurement) VALUES (@GID, @MID)";
                cmd.AddParameter("@GID", 4);
                cmd.AddParameter("@MID", 8);
                Assert.Equal(1, connection.Execute(cmd));
                Assert.Equal(0, connection.Execute(cmd));
                Assert.Single(Rows(connection, new DBCommand("SELECT * FROM GroupLink")));
            }
        }

        [Fact]
        public void CharIndex_FindsPeopleByPartOfEitherName()
        {
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                db.Execute(Command("INSERT INTO Person (FirstNames, LastName) VALUES ('Ada', 'Byron'), ('Alan', 'Turing'), ('Grace', 'Hopper')"));
                string table = "Person";
                var command = new DBCommand();
                // CHARINDEX(...) > 0 means the text appears anywhere in the name. "ur" matches
                // only Turing.
                command.CommandText = "select * from " + table + " where CHARINDEX(@Search,FirstNames )>0 or CHARINDEX(@Search,LastName )>0";
                command.AddParameter("@Search", "ur");
                Assert.Single(Rows(db, command));
                // "A" matches all three people, Grace included through its lowercase a, so the
                // search ignores case.
                command.AddParameter("@Search", "A");
                Assert.Equal(3, Rows(db, command).Count);
            }
        }

        [Fact]
        public void ConvertDateTime_ComparesWithTextMadeFromADate()
        {
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                foreach (int day in new[] { 1, 15, 28 })
                    db.Execute(Command("INSERT INTO Measurement (Name, StartTime, EndTime) VALUES ('m', @S, @E)",
                        "@S", new DateTime(2024, 2, day, 9, 0, 0), "@E", new DateTime(2024, 2, day, 17, 0, 0)));
                DateTime date1 = new DateTime(2024, 2, 10), date2 = new DateTime(2024, 2, 20);
                var dbComm = new DBCommand();
                // The dates enter the text through DateTime.ToString() in the current culture, and
                // Convert(DateTime, ...) parses them back. Of the days 1, 15 and 28, only the 15th
                // lies between the 10th and the 20th.
                dbComm.CommandText = "SELECT * FROM Measurement where StartTime > Convert(DateTime ,'" + date1 + "') and EndTime < Convert(DateTime, '" + date2 + "' )";
                Assert.Single(Rows(db, dbComm));
            }
        }

        [Fact]
        public void BadStatementAndAFileThatIsNoDatabase_RaiseDBException()
        {
            using (var db = new DBConnection(NewStore("data.piapd")))
            {
                // An unknown table and an unbound @Notes both raise DBException rather than a
                // provider exception.
                Assert.Throws<DBException>(() => db.Execute(new DBCommand("SELECT Nothing FROM Nowhere")));
                Assert.Throws<DBException>(() => db.Execute(new DBCommand("UPDATE Person SET Notes = @Notes")));
            }
            string text = Path.Combine(dir, "notes.piapd");
            // The text is long enough to hold a header, so the refusal comes from its content, not
            // its size.
            File.WriteAllText(text, "not a database, just some text that is long enough to hold a header");
            Assert.Throws<DBException>(() => new DBConnection(text, false).Open());
            // Opening a path where no file exists raises DBException as well.
            Assert.Throws<DBException>(() => new DBConnection(Path.Combine(dir, "missing.piapd"), false).Open());
        }

        [Fact]
        public void ReadOnlyConnection_RefusesAWriteAndStillReads()
        {
            string path = NewStore("data.piapd");
            // The store is first opened writable, which turns the copied script into a database;
            // the read-only connection then opens that file.
            using (var db = new DBConnection(path, false)) db.Open();
            using (var conn = new DBConnection(path, true))
            {
                // The fresh store has no ID in Info yet.
                Assert.Null(conn.GetId());
                // The write is refused with DBException, and reading still works afterwards.
                Assert.Throws<DBException>(() => conn.Execute(Command("INSERT INTO Info (Name, Value) VALUES ('ID', @ID)", "@ID", "701101")));
                Assert.Equal("1", conn.GetVersion());
            }
        }

        [Fact]
        public void Pack_CompactsTheFileAndReportsCompletion()
        {
            string path = NewStore("data.piapd");
            var db = new DBConnection(path, false);
            // A 200000-byte picture is written and then deleted, which leaves the file larger than
            // its data.
            db.Execute(Command("INSERT INTO Measurement (Name, Picture) VALUES ('m', @P)", "@P", new byte[200000]));
            db.Execute(new DBCommand("DELETE FROM Measurement"));
            db.Close();
            // The connection is closed and the pools are cleared before the size is measured, so
            // no connection holds the file.
            DBConnection.ClearAllPools();
            long before = new FileInfo(path).Length;

            // Pack reports through its events, so the test waits for one of them. PackError also
            // sets the event, so a failure ends the wait instead of timing out.
            var done = new ManualResetEventSlim();
            Exception error = null;
            db.PackComplete += (s, e) => done.Set();
            db.PackError += (s, e) => { error = (Exception)e.ExceptionObject; done.Set(); };
            db.Pack();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(error);
            Assert.True(new FileInfo(path).Length < before);
            // The connection still reads after packing, and the version is unchanged.
            Assert.Equal("1", db.GetVersion());
        }
    }
}
