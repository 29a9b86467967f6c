/*
 * Brings three databases (data, settings and audit store) up to date through UpdateDatabases,
 * which runs its steps in a fixed order. It first opens each connection as a probe, then gives the
 * data database a six-character hex ID if it has none. Next it applies tagged .sql scripts from a
 * db folder next to the entry assembly, rescanning after each one. Last come two one-time
 * migrations, each guarded by a marker row in an Info table. Progress goes to an optional
 * callback, and most file and database errors are swallowed so one failing step does not stop the
 * next.
 */
using System;
using System.Data;
using System.IO;
using System.Media;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Data;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish
{
    public partial class GoldfishCore : Core
    {
        /// <summary>
        /// Runs every update step in sequence on the class's dataDBConn, settingsDBConn and
        /// auditStoreDBConn fields and the Databases list. ReportProgress may be null, and then
        /// every report is skipped but the updates still run. When given, it receives a flag, a
        /// percentage and the Language.UpdatingDatabases text. The flag is passed true with 0 at
        /// the start and between phases, and false when a percentage follows. Only DBExceptions
        /// with the messages PACK or NEWER from the opening probes, and errors of kinds no catch
        /// names, leave this method.
        /// </summary>
        public void UpdateDatabases(Action<bool, double, string> ReportProgress)
        {
            // Opening the connection once acts as a probe. A DBException whose message is exactly
            // "PACK" or "NEWER" is rethrown and ends the update before anything is written. Any
            // other DBException is ignored. The finally block closes the connection again, so
            // later steps start from a closed connection.
            try { dataDBConn.Open(); }
            catch (DBException ex) { if (ex.Message == "PACK") { throw; } else if (ex.Message == "NEWER") { throw; } }
            finally { dataDBConn.Close(); }
            // Same probe for the settings database. It runs after the data probe, so a rethrown
            // data error stops the update before settings is opened.
            try { settingsDBConn.Open(); }
            catch (DBException ex) { if (ex.Message == "PACK") { throw; } else if (ex.Message == "NEWER") { throw; } }
            finally { settingsDBConn.Close(); }
            // Same probe for the audit store. It is the last one, so all three databases pass
            // their probes before any progress is reported.
            try { auditStoreDBConn.Open(); }
            catch (DBException ex) { if (ex.Message == "PACK") { throw; } else if (ex.Message == "NEWER") { throw; } }
            finally { auditStoreDBConn.Close(); }
            // This null check pattern guards every report in the method. A null callback changes
            // nothing but the reporting.
            if (ReportProgress != null)
            {
                // The first report carries the flag true and 0 percent, before any ID or script
                // work.
                ReportProgress(true, 0, Language.UpdatingDatabases);
            }
            // The ID read here decides the branch below. Null or empty leads to an INSERT of a new
            // Info row, and "000000" leads to an UPDATE of the existing row. Any other value is
            // left as it is.
            string id = dataDBConn.GetId();
            // Both cases build the same candidate ID. Only the SQL used to store it differs.
            if (String.IsNullOrEmpty(id) || id == "000000")
            {
                // The candidate starts from an MD5 hash of the data database's file path, taken as
                // text through Converter.ENCODING. The same path and encoding therefore give the
                // same first four characters every time.
                byte[] hash = MD5.Create().ComputeHash(Converter.ENCODING.GetBytes(dataDBConn.DatabaseFile));
                // seed collects the running 16-bit sum of the hash words.
                ushort seed = 0;
                // Folds the 16-byte hash into 16 bits by adding its eight 2-byte words. In an
                // unchecked context the ushort sum wraps, so 0xFFFF plus 0x0002 leaves 0x0001.
                for (Int32 i = 0; i < hash.Length; i += 2) { seed += BitConverter.ToUInt16(hash, i); }
                // GetBytes returns the seed's two bytes in machine byte order. On a little-endian
                // machine seed 0x1234 gives the bytes 34 then 12.
                byte[] bytes = BitConverter.GetBytes(seed);
                // Capacity 4 matches the two bytes at two hex digits each.
                StringBuilder builder = new StringBuilder(4);
                // Each byte becomes two uppercase hex digits, so seed 0x1234 on a little-endian
                // machine gives "3412".
                for (Int32 i = 0; i < bytes.Length; i++) { builder.Append(bytes[i].ToString("X2")); }
                string hex = builder.ToString();
                // The suffix counter is a byte starting at 1, so the first candidate ends in "01".
                byte increment = 1;
                // Four hash digits plus a two-digit suffix give six characters, the same length as
                // "000000", for example "341201".
                string mID = hex + increment.ToString("X2");
                // Checks the candidate against the ID of each entry in Databases. On a match the
                // suffix rises by one and i is set to -1, so the loop's increment restarts the
                // scan at entry 0. If one database holds 341201 and another 341202, the passes end
                // with 341203.
                for (Int32 i = 0; i < Databases.Length; i++)
                {
                    // The try is per entry, so one unreadable database does not end the search.
                    try
                    {
                        // Each entry is opened by its Path with the second argument true. The
                        // using block disposes the connection whether the comparison matches,
                        // misses or throws.
                        using (DBConnection conn = new DBConnection(Databases[i].Path, true))
                        {
                            // The suffix is formatted with X2, so 1 to 255 map to "01" to "FF". An
                            // OverflowException raised inside this try is caught below, which sets
                            // suffix 00 and lets the scan continue from the next entry without
                            // restarting.
                            if (conn.GetId() == mID) { increment++; mID = hex + increment.ToString("X2"); i = -1; }
                        }
                    }
                    catch (DBException) { }
                    catch (OverflowException) { mID = hex + "00"; }
                }
                // Writes the chosen ID. A DBException here leaves it unwritten, and the script
                // phase still runs.
                try
                {
                    // The connection is opened explicitly for these writes and closed in the
                    // finally block.
                    dataDBConn.Open();
                    // Chooses INSERT or UPDATE from the ID read before hashing, not from anything
                    // found during the search. In both statements the value goes in as the @ID
                    // parameter.
                    if (String.IsNullOrEmpty(id)) { DBCommand sql = new DBCommand("INSERT INTO Info (Name, Value) VALUES ('ID', @ID)"); sql.AddParameter("@ID", mID); dataDBConn.Execute(sql); }
                    else if (id == "000000") { DBCommand sql = new DBCommand("UPDATE Info SET Value = @ID WHERE Name = 'ID'"); sql.AddParameter("@ID", mID); dataDBConn.Execute(sql); }
                }
                catch (DBException) { }
                finally { dataDBConn.Close(); }
            }
            // Starts as an empty array, so a missing or unreadable folder means the loop below
            // runs zero times.
            string[] sqlFiles = new string[0];
            // Looks in a folder named db beside the entry assembly's file and matches only *.sql.
            // IOException, which includes a missing directory, and UnauthorizedAccessException
            // leave the list empty.
            try { sqlFiles = Directory.GetFiles(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + Path.DirectorySeparatorChar + "db", "*.sql"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Reports 0 percent with the flag false before the first script file is checked.
            if (ReportProgress != null) { ReportProgress(false, 0, Language.UpdatingDatabases); }
            // Each pass checks one file. After any script runs, the index is reset and the list is
            // checked again from the start. A file is applied only when its tagged version equals
            // the target database's version at that moment, so chained scripts apply in version
            // order whatever order the directory returns them in.
            for (Int32 i = 0; i < sqlFiles.Length; i++)
            {
                // The three versions are declared inside the loop body, so they start null on
                // every pass.
                string dbDataVersion = null, dbSettingsVersion = null, dbAuditStoreVersion = null;
                // Since the variables were just set to null, this condition holds each time. Every
                // pass re-reads all three versions and picks up any change the previous script
                // made.
                if (dbDataVersion == null || dbSettingsVersion == null || i == 0)
                {
                    dbDataVersion = dataDBConn.GetVersion();
                    dbSettingsVersion = settingsDBConn.GetVersion();
                    dbAuditStoreVersion = auditStoreDBConn.GetVersion();
                }
                try
                {
                    // The first line of each file is a header naming the target database and its
                    // required version. For example "data,5" means the rest of the file runs
                    // against the data database when it reports version 5.
                    StreamReader sr = File.OpenText(sqlFiles[i]);
                    // Only the first two comma-separated fields are used. If the first field names
                    // a database but no comma follows, versionNumbers[1] throws
                    // IndexOutOfRangeException, which the outer catch takes, and the file is
                    // skipped.
                    string[] versionNumbers = sr.ReadLine().Split(',');
                    // ReadToEnd takes everything after the header line as one script, handed whole
                    // to ExecuteScript.
                    string script = sr.ReadToEnd();
                    try
                    {
                        // Versions are matched by exact string comparison, so "5" and "05" do not
                        // match. A header naming a database other than settings, data or audit
                        // never matches.
                        if (versionNumbers[0] == "settings" && versionNumbers[1] == dbSettingsVersion)
                        {
                            // Setting i to -1 before continue lets the loop increment bring it
                            // back to 0 and restart the scan. The progress report at the end of
                            // the body is skipped on this pass.
                            settingsDBConn.ExecuteScript(script); i = -1; continue;
                        }
                        else if (versionNumbers[0] == "data" && versionNumbers[1] == dbDataVersion)
                        {
                            // Same restart after a data script, so the next pass compares every
                            // file against the data version read afresh.
                            dataDBConn.ExecuteScript(script); i = -1; continue;
                        }
                        else if (versionNumbers[0] == "audit" && versionNumbers[1] == dbAuditStoreVersion)
                        {
                            // Same restart after an audit-store script. The audit version is
                            // compared against header files tagged "audit".
                            auditStoreDBConn.ExecuteScript(script); i = -1; continue;
                        }
                    }
                    catch (DBException) { }
                    // Reached when no header matches or when a script throws DBException. The
                    // reader is closed here and the scan moves on to the next file.
                    sr.Close();
                    sr.Dispose();
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (IndexOutOfRangeException) { }
                // The percentage is the index of the file just checked over the file count. With 4
                // files, checking index 2 reports 2 / 4 × 100 = 50. Because applied scripts reset
                // the index, the reported value can fall back toward 0.
                if (ReportProgress != null) { ReportProgress(false, (double) i / (double) sqlFiles.Length * 100, Language.UpdatingDatabases); }
            }
            // Marks the end of the script phase with the flag true and 0 percent.
            if (ReportProgress != null) { ReportProgress(true, 0, Language.UpdatingDatabases); }
            // Defenders Rev.1
            try
            {
                // The Defender load runs once per settings database. An Info row named Defenders
                // with value V1 marks it as done.
                bool flag = false;
                // The settings connection stays open through the check, the inserts and the
                // marker, and the finally block closes it.
                settingsDBConn.Open();
                DBCommand checkCmnd = new DBCommand("SELECT Value FROM Info WHERE Name = 'Defenders'");
                // flag becomes true only when a row exists and its first column reads exactly V1.
                // A missing row or any other value leads to the load.
                using (DBReader r = settingsDBConn.ExecuteReader(checkCmnd)) { if (r.Read() && r.GetString(0) == "V1") { flag = true; } }
                if (!flag)
                {
                    // Each entry is a complete INSERT statement for one Defender row. All share
                    // one column layout: five text fields, then numeric values, then NULLs, then a
                    // final False.
                    string[] values = new string[] { "INSERT Defender VALUES ('Moldex','Comets 6420','Insert','Reusable Earplugs','EN 352-2',999,22.6,20.6,20.8,19.2,20.9,27.2,25.6,35.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Comets Cord 6421','Insert','Reusable Earplugs','EN 352-2',999,22.6,20.6,20.8,19.2,20.9,27.2,25.6,35.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Rockets 6400','Insert','Reusable Earplugs','EN 352-2',999,25.6,23.8,23.2,23.1,25.8,29.7,38.9,38.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Rockets Cord 6401','Insert','Reusable Earplugs','EN 352-2',999,25.6,23.8,23.2,23.1,25.8,29.7,38.9,38.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Rockets Detect 6409','Insert','Reusable Earplugs','EN 352-2',999,22.7,21.8,20.4,21,22.2,27.2,33.3,37.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Waveband 2K 6800','Insert','Banded Earplugs','EN 352-2',999,20.4,23.2,22,19.4,23,29.7,39.1,40.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Waveband 1K 6810','Insert','Banded Earplugs','EN 352-2',999,19.7,20.9,22.4,18.9,23.4,30.3,37.5,38.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Jazz-Band 6700','Insert','Banded Earplugs','EN 352-2',999,20.9,20.9,18.3,15.2,19.8,24.3,30.6,29.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Pura-Band','Insert','Banded Earplugs','EN 352-2',999,17.2,18.6,17.9,13.6,17.8,25.1,32.4,22.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Contours 7400','Insert','Disposable Earplugs','EN 352-2',999,13.8,21.3,29.5,36.4,33.1,31.9,40.4,37.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Contours Small 7403','Insert','Disposable Earplugs','EN 352-2',999,13.8,21.3,29.5,36.4,33.1,31.9,40.4,37.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Spark Plugs 7800','Insert','Disposable Earplugs','EN 352-2',999,999,30,30.6,32.5,30.1,32.1,43.5,40.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Spark Plugs Cord 7801','Insert','Disposable Earplugs','EN 352-2',999,999,30,30.6,32.5,30.1,32.1,43.5,40.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Spark Plugs Detect 7809','Insert','Disposable Earplugs','EN 352-2',999,22.8,23.9,23.8,27.2,27.6,29.6,41.5,42.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Pura-Fit 7700','Insert','Disposable Earplugs','EN 352-2',999,29.5,28.1,29.4,30.9,32.1,33.6,42.3,39.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','Pura-Fit Cord 6900','Insert','Disposable Earplugs','EN 352-2',999,29.5,28.1,29.4,30.9,32.1,33.6,42.3,39.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','MelLows 7600','Insert','Disposable Earplugs','EN 352-2',999,2.7,7,9.9,14.5,21.3,25.3,31.4,37.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','M1 6100','Muff','Ear muffs','EN 352',999,999,14.3,19,29.3,37.5,29.5,31.9,31.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','M2 6200 (worn on head)','Muff','Ear muffs','EN 352',999,999,9.1,17.8,25.1,31,29.9,33.6,29.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','M2 6200 (worn under chin)','Muff','Ear muffs','EN 352',999,999,9.5,18.5,26.3,32.5,32.7,36.2,38.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Moldex','M2 6200 (worn behind neck)','Muff','Ear muffs','EN 352',999,999,8.4,16.6,23.1,29.5,30.7,32,30.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning LOEar Muffs','Muff','Ear Muffs Neckband','EN 352-1',999,6.4,13,18.1,18.4,22.1,32.5,34.9,36.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning LO Fold Hbd Ear Muffs','Muff','Ear Muffs Folding Headband','EN 352-1',999,10.2,16.1,18.9,21.5,26.6,29.1,32.8,37.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning L1 Neckband Ear Muffs','Muff','Ear Muffs Neckband','EN 352-1',999,12.8,14.4,18.7,24.9,29.8,29.2,31.9,32,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning L2 Hi Vis Ear Muff','Muff','Ear Muffs Folding Headband','EN 352-1',999,15.3,17.5,23.7,27.9,32.7,30.5,35.1,33.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning L3 Hi Vis Ear Muff','Muff','Ear Muff Overhead','EN 352-1',999,17.2,21,25.8,30.6,34.1,32,35.7,32.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning Hi Vis Radio Ear Muff','Muff','Ear Muff Overhead','EN 352-1',999,16.3,18.3,21.1,26.9,28.2,29.4,36,36.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning L1 Ear Muff','Muff','Ear Muff Overhead','EN 352-1',999,12.6,17.8,20.1,26.6,30,28.5,36.5,31.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Leightning L3 Ear Muff','Muff','Ear Muff Overhead','EN 352-1',999,17.2,21,25.8,30.6,34.1,32,35.7,32.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Ultrafit X pre-moulded plugs','Insert','Reusable Earplugs','EN 352-2',999,28.4,29,27.5,30.1,32.5,32.7,38.4,39.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Classic Ear Plug','Insert','Disposable Earplugs','EN 352-2',999,16.9,18.1,20.9,21.5,22.6,30.9,38.1,34,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Express POD Ear Plugs','Insert','Reusable Earplugs','EN 352-2',999,22.4,21.5,21.5,20.2,25.2,30.8,31.8,32.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','E.A.R Express Pod Ear Plugs - Corded','Insert','Reusable Earplugs','EN 352-2',999,22.4,21.5,21.5,20.2,25.2,30.8,31.8,32.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EARsoft Yellow Neon Ear Plugs','Insert','Disposable Earplugs','EN 352-2',999,17,24.3,29.4,34.5,35.6,30.9,39,42.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EARsoft Yel Neon Corded Ear Plugs','Insert','Disposable Earplugs','EN 352-2',999,17,24.3,29.4,34.5,35.6,30.9,39,42.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EARsoft Blue Detectable Ear plugs - corded','Insert','Detectable Disposable Earplugs','EN 352-2',999,17,24.3,29.4,34.5,35.6,30.9,39,42.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Soft FX Ear Plug','Insert','Disposable Earplugs','EN 352-2',999,28.9,31.5,33.1,35.4,34.4,37.1,45.1,43.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EARsoft 21 Ear Plug','Insert','Disposable Earplugs','EN 352-2',999,13.2,12.7,11.2,13.1,17,27.2,30.6,25.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Classicsoft Ear Plugs','Insert','Disposable Earplugs','EN 352-2',999,21.5,24.2,27.4,31.7,32.3,35.3,40,39.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','200 PrsEAR ClassicsoftCordEarPlug','Insert','Disposable Earplugs','EN 352-2',999,21.5,24.2,27.4,31.7,32.3,35.3,40,39.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Cap Banded Ear Plug','Insert','Banded Earplug','EN 352-2',999,16.9,15.8,15.5,14.8,19.5,29,38.1,35.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','E.A.R Classic Corded Ear Plugs CC-01-000','Insert','Disposable Earplugs','EN 352-2',999,15.4,18,20.9,24.6,24.9,29.2,38.6,36.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Tracer Detectable Ear Plugs','Insert','Detectable Reusable Earplugs','EN 352-2',999,23.2,22,22.7,26.9,27.3,32.8,38.3,38.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Ultrafit Pre-moulded Ear Plugs','Insert','Reusable Earplugs','EN 352-2',999,23.2,22,22.7,26.9,27.3,32.8,38.3,38.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Band Banded Ear Plug','Insert','Banded Earplug','EN 352-2',999,16.3,14,11.9,12.3,18.4,27.1,31.7,32,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR Ultrafit20 Ear plugs Corded','Insert','Reusable Earplugs','EN 352-2',999,2.1,4.5,8,14,20.8,25.3,25,31.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','EAR UltraFit14 Ear Plugs - Corded','Insert','Reusable Earplugs','EN 352-2',999,0.9,1,2.6,5.3,16.1,24.7,28,26,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Optime 1 Ear muff - overhead','Muff','Ear Muff Overhead','EN 352-1',999,10.1,7.3,15.1,25,30.1,30.2,33.2,32,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 1 Ear Defs Neckband','Muff','Ear Muff Neckband','EN 352-1',999,9.1,7.3,14.3,23.6,28.9,28.3,32.9,31.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 1 Ear Defs Folding Hbd Yel','Muff','Ear Muffs Folding Headband','EN 352-1',999,10.8,8.7,15.5,24.1,30.8,31,33.6,30.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime1 EarDef Hmt Champ+','Muff','Ear Muff Helmet Mounted','EN 352-3',999,10.8,9.2,11.5,25.1,31.9,29.6,31.7,35.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 1 Ear Def Clip On','Muff','Ear Muff Helmet Mounted','EN 352-3',999,10.8,9.2,11.5,25.1,31.9,29.6,31.7,35.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Optime 2 Ear muff - overhead','Muff','Ear Muff Overhead','EN 352-1',999,14.3,13,17.7,30.2,37.2,34,30.4,37.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 2 Ear Defs Neckband','Muff','Ear Muff Neckband','EN 352-1',999,13.8,12.9,17.8,29.8,37.4,33.8,31.2,37.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 2 Ear Defs Folding Hbd Grn','Muff','Ear Muffs Folding Headband','EN 352-1',999,14.1,12.7,17.7,30.2,36.6,32.8,32,37.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime2 Ear Def P3H Champ+Hmt Grn','Muff','Ear Muff Helmet Mounted','EN 352-3',999,13,11.8,16.7,29.3,37.5,33.6,31,36.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 2 Ear Defs P3E Clip On Grn','Muff','Ear Muff Helmet Mounted','EN 352-3',999,13,11.8,16.7,29.3,37.5,33.6,31,36.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Optime 3 Ear muff - overhead','Muff','Ear Muff Overhead','EN 352-1',999,17.7,15.3,22.1,32.7,39.3,37.8,43,40,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 3 Ear Defs Neckband','Muff','Ear Muff Neckband','EN 352-1',999,17.6,15.2,21.8,32.5,39.2,37.5,42.9,39.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime3 EarDef Hmt Champ+','Muff','Ear Muff Helmet Mounted','EN 352-3',999,16.8,14.8,21.7,32.6,38.2,37.8,42.5,40.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 3 Ear Def Clip On','Muff','Ear Muff Helmet Mounted','EN 352-3',999,16.8,14.8,21.7,32.6,38.2,37.8,42.5,40.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Optime 3 EarDef OverHead HiVisYel','Muff','Ear Muff Overhead','EN 352-1',999,17.7,15.3,22.1,32.7,39.3,37.8,43,40,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Lite-ComBasicOverHead','Muff','Ear Muff Overhead Comms ','EN 352-1',999,10,12,20.6,29.6,35.1,30.4,32.4,36.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Lite-Com 3 Over Head','Muff','Ear Muff Overhead Comms ','EN 352-1',999,10,14.1,18.4,29.6,30.4,32.3,35.3,32.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Protac H/set Over Head','Muff','Ear Muff Overhead Comms ','EN 352-1',999,10,16.3,22.9,27.6,32.8,28.6,34.9,38.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','Peltor Alert Headset Over Head','Muff','Ear Muff Overhead Comms ','EN 352-1',999,10,16.3,22.9,27.6,32.8,28.6,34.9,38.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','SmartFit Re-usable earplugs -corded','Insert','Reusable Earplugs','EN 352-2',999,24.7,24.1,19.9,24.4,26.5,31.3,33.3,36.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','PerCap Folding Banded Plugs','Insert','Banded Earplug','EN 352-2',999,16.6,19,17.9,16.1,19.9,27.2,31.5,34.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight Clarity 656 Corded Plugs','Insert','Reusable Earplugs','EN 352-2',999,17.9,17.1,15.1,16.2,18.8,26.9,22.3,33,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight Laser-Leight Disposable Plugs','Insert','Disposable Earplugs','EN 352-2',999,28.8,29.4,30.9,33.5,29.9,32.9,39.6,39.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight LaserLite LL30 CordEarPlug','Insert','Disposable Earplugs','EN 352-2',999,28.8,29.4,30.9,33.5,29.9,32.9,39.6,39.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','QB3 HYG Banded Ear Plug','Insert','Banded Earplug','EN 352-2',999,19.2,18.1,16.9,14.4,18.7,27.1,30.4,27.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight Quiet Re-usable ear plugs','Insert','Reusable Earplugs','EN 352-2',999,20,22.1,22.4,21.9,24.4,27.8,36.4,41.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight Airsoft Re-usable Ear plugs - corded','Insert','Reusable Earplugs','EN 352-2',999,19.8,24.2,25,23,26,28.6,36.5,38.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight Max Disposable Foam plug','Insert','Disposable Earplugs','EN 352-2',999,31.6,32.6,33.1,35.1,34.7,33.9,43.8,37.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight Laser-trak detectable ear plugs','Insert','Detectable Reusable Earplugs','EN 352-2',999,28.8,29.4,30.9,33.5,29.9,32.9,39.6,39.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight SmartFit Detectable corded plugs','Insert','Detectable Reusable Earplugs','EN 352-2',999,24.7,24.1,19.9,24.4,26.5,31.3,33.3,36.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','Howard Leight Matrix Disposable Foam Ear Plug','Insert','Disposable Earplugs','EN 352-2',999,8.7,10.3,12.6,16.7,21.1,25.3,31.6,31.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Sperian Protection','100 prs Howard LeightMatrixCordedEarPlug','Insert','Disposable Earplugs','EN 352-2',999,8.7,10.3,12.6,16.7,21.1,25.3,31.6,31.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Disposable Ear Plug','Insert','Disposable Earplugs','EN 352-2',999,31.1,33.2,31.6,33.1,33.5,33.8,43.3,41.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','200 Prs egard Disp CordedEar PlugFEP-03C','Insert','Disposable Earplugs','EN 352-2',999,31.1,33.2,31.6,33.1,33.5,33.8,43.3,41.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard re-usable Corded Ear Plugs','Insert','Reusable Earplugs','EN 352-2',999,19.6,20.3,17.4,16.7,19.5,23.6,29.4,32.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Banded Ear Plug','Insert','Banded Earplug','EN 352-2',999,14.7,13.4,13,12.4,16.6,25.9,31.9,29.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Detectable Re-usable Ear Plugs','Insert','Detectable Reusable Earplugs','EN 352-2',999,25.9,26.5,24.4,27.4,30.4,24.6,33.5,39.6,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Detectable Disposable Ear Plugs','Insert','Detectable Disposable Earplugs','EN 352-2',999,29,31.7,33.1,33.9,34.2,34.2,43.6,40.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Economuff SNR25','Muff','Ear Muff Overhead','EN 352-1',999,12.2,8.1,13.1,21.7,29.9,27,31.2,27.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Comfort Muff SNR27','Muff','Ear Muff Overhead','EN 352-1',999,11.4,11.7,15.1,21.4,31,27.6,34.8,28.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Premium Muff Lo','Muff','Ear Muff Overhead','EN 352-1',999,8.4,7.8,10.3,18.6,28,26.8,31.9,27.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Arco','egard Premium Muff Hi','Muff','Ear Muff Overhead','EN 352-1',999,8.1,16.7,19.2,26.1,30,30,30.5,32.3,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Uvex X-fit Disposable foam Plug','Insert','Disposable Earplugs','EN 352-2',999,31.1,32.1,34,35.3,33.4,33.5,42,40.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Com4-fit Disposable foam plug','Insert','Disposable Earplugs','EN 352-2',999,25.5,25.8,28.4,28.2,29.6,32,36.9,41.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Uvex Hi-Com Ear Plugs','Insert','Disposable Earplugs','EN 352-2',999,11.2,17,17.2,18.1,19.5,26.2,31.6,33.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','100prs Uvex HiCom Earplugs Corded','Insert','Disposable Earplugs','EN 352-2',999,11.2,17,17.2,18.1,19.5,26.2,31.6,33.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','50prs Uvex Com-4 Fit Earplugs','Insert','Disposable Earplugs','EN 352-2',999,25.5,25.8,28.2,28.4,29.6,32,36.9,41.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','200 prs Uvex X-Fit Ear Plugs','Insert','Disposable Earplugs','EN 352-2',999,31.1,32.1,34,35.3,33.4,33.5,42,40.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','100 prs Uvex X-Fit CordedEarPlug','Insert','Disposable Earplugs','EN 352-2',999,31.1,32.1,34,35.3,33.4,33.5,42,40.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','200 prs Uvex Com4-Fit Ear Plugs','Insert','Disposable Earplugs','EN 352-2',999,25.5,25.8,28.2,28.4,29.6,32,36.9,41.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','100 prs UvexCom4FitCordedEarPlug','Insert','Disposable Earplugs','EN 352-2',999,25.5,25.8,28.2,28.4,29.6,32,36.9,41.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Whisper re-usable Ear Plugs','Insert','Reusable Earplugs','EN 352-2',999,18.1,17.4,14.3,17.4,19.1,25.7,23.9,31.2,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Whisper+ Re-usable Ear plugs - corded','Insert','Reusable Earplugs','EN 352-2',999,20.5,20.8,20.2,21,23.7,27.8,26.1,32.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Uvex Whisper+ Detectable Re-usable plugs','Insert','Detectable Reusable Earplugs','EN 352-2',999,20.5,20.8,20.2,21,23.7,27.8,26.1,32.8,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Uvex X-fit Detectable plugs','Insert','Detectable Disposable Earplugs','EN 352-2',999,31.1,32.1,34,35.3,33.4,33.5,42,40.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Uvex','Uvex X-Cap Banded Ear Plugs','Insert','Banded Earplug','EN 352-2',999,19.1,19.1,16.9,14.7,20.2,27.9,36.9,35.9,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('M S A','Left/Right Low Muff','Muff','Ear Muff Overhead','EN 352-1',999,11,8.3,10.4,22.9,29.2,23.9,29.2,28.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('M S A','MSA Left/RIGHT HlmtMtd Yell EarMuffSNR24','Muff','Ear Muff Helmet Mounted','EN 352-3',999,7.8,8.8,12,21.1,27.2,24.4,29.4,30,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('M S A','Left/Right Mid Muff','Muff','Ear Muff Overhead','EN 352-1',999,12.1,11.4,15,25.5,32.1,28.8,34,35.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('M S A','MSA Left/RIGHT HlmtMtd WhiteEarMuffSNR28','Muff','Ear Muff Helmet Mounted','EN 352-3',999,9.3,10.8,15.6,24.8,31.1,26.6,31.1,35,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('M S A','Left/Right High Muff','Muff','Ear Muff Overhead','EN 352-1',999,17.4,16.2,21,31.3,37.1,30.3,35.6,39.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('M S A','MSA Left/RIGHT HlmtMtd Blue Muff SNR31','Muff','Ear Muff Helmet Mounted','EN 352-3',999,11.4,13.8,19.5,27.2,33,29.9,32.9,35.7,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('M S A','MSA Left/RIGHT AM/FM Radio Ear Muff Blue','Muff','Ear Muff Overhead','EN 352-1',999,10.4,9.4,14.4,19.4,22.7,23.3,24.7,27.5,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('3M','PeltorLumberjackCombiUnit G2000Solaris','Muff','Ear Muff Helmet Mounted','EN 352-3',999,10,8.6,15.4,25.9,32.5,33.9,34.9,36.1,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Centurion Safety Products','Centurion Connect S42V Vision','Muff','Ear Muff Helmet Mounted','EN 352-3',999,14.8,13,18.9,21.8,34.9,32.7,37.4,34.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);",
"INSERT Defender VALUES ('Centurion Safety Products','Centurion Connect S42 Champion','Muff','Ear Muff Helmet Mounted','EN 352-3',999,14.8,13,18.9,21.8,34.9,32.7,37.4,34.4,999,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,NULL,False);" };
                    // Statements run in array order, one command each.
                    foreach (string value in values)
                    {
                        // Each row's DBException is ignored, so a row that already exists or fails
                        // on its own does not stop the remaining rows or the marker.
                        try { settingsDBConn.Execute(new DBCommand(value)); }
                        catch (DBException) { }
                    }
                    // The marker is written after the rows. If it fails, the outer catch ignores
                    // the error and the whole load is tried again on the next call, including rows
                    // already present.
                    settingsDBConn.Execute(new DBCommand("INSERT INTO Info (Name, Value) VALUES ('Defenders', 'V1')"));
                }
            }
            catch (DBException) { }
            finally { settingsDBConn.Close(); }
            // Reports 0 percent with the flag true between the Defender load and the name
            // migration.
            if (ReportProgress != null) { ReportProgress(true, 0, Language.UpdatingDatabases); }
            // Integrated Names Rev.1
            try
            {
                // The integrated-names migration is guarded the same way, by an Info row in the
                // data database.
                bool flag = false;
                // The data connection stays open for the check, the converter and both updates,
                // and the finally block closes it.
                dataDBConn.Open();
                DBCommand checkCmnd = new DBCommand("SELECT Value FROM Info WHERE Name = 'IntegNames'");
                // flag becomes true only when the IntegNames row exists and reads exactly Updated.
                using (DBReader r = dataDBConn.ExecuteReader(checkCmnd)) { if (r.Read() && r.GetString(0) == "Updated") { flag = true; } }
                if (!flag)
                {
                    // Reports 0 percent with the flag false before the converter starts.
                    if (ReportProgress != null) { ReportProgress(false, 0, Language.UpdatingDatabases); }
                    // The converter gets the same callback through its ReportProgress property,
                    // even when it is null. RenameIntegratedValues works on dataDBConn, which the
                    // lines above have already opened.
                    new IntegratorNameConverter() { ReportProgress = ReportProgress }.RenameIntegratedValues(dataDBConn);
                    // Measurement rows with type NoisePenCDC are changed to NoisePen as part of
                    // the same migration.
                    dataDBConn.Execute(new DBCommand("UPDATE Measurement Set Type = 'NoisePen' WHERE Type = 'NoisePenCDC'"));
                    // The marker goes last. A DBException from the rename or the type update skips
                    // it, the catch below ignores the error, and the migration runs again on the
                    // next call.
                    dataDBConn.Execute(new DBCommand("INSERT INTO Info (Name, Value) VALUES ('IntegNames', 'Updated')"));
                }
            }
            catch (DBException) { }
            finally { dataDBConn.Close(); }
            // The closing report, flag false with 100 percent, is sent once every phase has run or
            // been skipped.
            if (ReportProgress != null) { ReportProgress(false, 100, Language.UpdatingDatabases); }
        }
    }
}
