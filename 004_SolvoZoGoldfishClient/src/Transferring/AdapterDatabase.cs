/*
 * Turns a DBReader result into a DataTable whose column names come either from the database's
 * schema table or from a comma-separated list. SetUp disposes the previous table, fixes the schema
 * type id at 3 and fills the column list. GetCompleteTable then reads every row, creating typed
 * columns from the first row and copying each cell through a getter picked by its runtime type
 * name. The column list and table are shared instance state, so SetUp must run before each
 * GetCompleteTable, and a later SetUp disposes the table an earlier call returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;
using System.Data;

namespace SolvoZo.Goldfish.Client.Transferring
{
    class AdapterDatabase
    {
        GoldfishCore core;
        DataTable tab;
        List<String> columns;
        int typeId;
        /// <summary>
        /// Scratch space reused for every binary cell; GetBytes is asked for at most this many
        /// bytes per cell.
        /// </summary>
        byte[] buffer = new byte[20000000];

        public AdapterDatabase()
        {
        }

        public AdapterDatabase(GoldfishCore pcore)
        {
            core = pcore;
        }

        public void SetUp(string path, string foriegnReferance, string searchColumns)
        {
            // Disposes any earlier table first; on the first call tab is still null, and CleanUp
            // swallows the resulting exception.
            this.CleanUp();
            tab = new DataTable();
            typeId = 3;
            GetColumns(foriegnReferance, path, searchColumns);
            foriegnReferance = null;
            searchColumns = null;
            path = null;
        }

        /// <summary>
        /// Works like the three-argument overload, but opens the file of core's current database
        /// instead of a given path, so it needs the GoldfishCore constructor.
        /// </summary>
        void GetColumns(string foriegnReferance, string searchColumns)
        {
            columns = new List<string>();
            DBConnection db = new DBConnection(core.Databases[core.CurrentDatabase].Path);
            db.Open();
            DBCommand cmd = new DBCommand();
            if (searchColumns.Trim() == "*")
            {
                cmd.CommandText = "select name from [database schema] where typeid=" + typeId + " and foreignReference=" + Convert.ToInt32(foriegnReferance) + " order by  objectId asc";
                DBReader reader = db.ExecuteReader(cmd);
                while (reader.Read())
                {
                    columns.Add(reader.GetString(0).Trim());
                }
                reader.Dispose();
            }
            else
            {
                searchColumns = searchColumns.Trim();
                string temp = "";
                for (int i = 0; i < searchColumns.Length; i++)
                {
                    if (searchColumns[i] == ',')
                    {
                        columns.Add(temp);
                        temp = "";
                    }
                    else
                    {
                        temp += searchColumns[i].ToString();
                        if (searchColumns.Length == i + 1)
                        {
                            columns.Add(temp);
                        }
                    }
                }
            }
            db.Close();
            db.Dispose();
            tab = new DataTable();
            db = null;
            cmd = null;
            foriegnReferance = null;
            searchColumns = null;
        }

        /// <summary>
        /// With "*" it reads the name of every schema row of type typeId whose foreignReference
        /// equals the given number, in objectId order. Otherwise it splits the list on commas, and
        /// the pieces themselves are not trimmed: " a,b ,c" gives "a", "b " and "c", and an empty
        /// list gives no columns.
        /// </summary>
        void GetColumns(string foriegnReferance, string path, string searchColumns)
        {
            columns = new List<string>();
            DBConnection db = new DBConnection(path);
            db.Open();
            DBCommand cmd = new DBCommand();
            if (searchColumns.Trim() == "*")
            {
                // Convert.ToInt32 throws on a non-numeric reference before the query is built.
                cmd.CommandText = "select name from [database schema] where typeid=" + typeId + " and foreignReference=" + Convert.ToInt32(foriegnReferance) + " order by  objectId asc";
                DBReader reader = db.ExecuteReader(cmd);
                while (reader.Read())
                {
                    columns.Add(reader.GetString(0).Trim());
                }
                reader.Dispose();
            }
            else
            {
                searchColumns = searchColumns.Trim();
                string temp = "";
                for (int i = 0; i < searchColumns.Length; i++)
                {
                    if (searchColumns[i] == ',')
                    {
                        columns.Add(temp);
                        temp = "";
                    }
                    else
                    {
                        temp += searchColumns[i].ToString();
                        // The last piece has no closing comma, so it is added at the final
                        // character; a trailing comma therefore adds no empty name.
                        if (searchColumns.Length == i + 1)
                        {
                            columns.Add(temp);
                        }
                    }
                }
            }
            db.Close();
            db.Dispose();
            tab = new DataTable();
            db = null;
            cmd = null;
            foriegnReferance = null;
            searchColumns = null;
        }

        /// <summary>
        /// Appends one DataRow per reader row and uses columns[i] as the name of field i, so the
        /// list must follow the reader's field order; fields beyond columns.Count are ignored.
        /// </summary>
        void AddValues(DBReader reader)
        {
            int count = 0;
            while (reader.Read())
            {
                count++;
                DataRow temprow = tab.NewRow();
                for (int i = 0; i < columns.Count; i++)
                {
                    // Any exception on a cell leaves that cell empty and moves on; if it happens
                    // on the first row the column is never created, so that field stays empty in
                    // every later row too.
                    try
                    {
                        Type ty = reader.GetType(i);
                        
                        // Columns take their type from the first row only; later rows write into
                        // them by name.
                        if (count == 1)//fo first row creat columns
                        {
                            tab.Columns.Add(columns[i], ty);
                        }

                        // An unlisted type name still gets its column but leaves every cell of it
                        // empty.
                        if (ty.Name == "Int64")
                        {
                            temprow[columns[i]] = reader.GetInt(i);
                        }
                            
                        else if (ty.Name == "Int32")
                        {
                            temprow[columns[i]] = reader.GetInt(i);
                        }
                            
                        else if (ty.Name == "String")
                        {
                            temprow[columns[i]] = reader.GetString(i);
                        }
                           
                        else if (ty.Name == "Boolean")
                        {
                            temprow[columns[i]] = reader.GetBool(i);
                        }
                            
                        else if (ty.Name == "Byte[]")
                        {
                            // GetBytes returns the number of bytes copied, so that many bytes are
                            // copied out of the shared buffer into the cell.
                            long n = reader.GetBytes(i, 0, buffer, 0, 20000000);
                            // Each row keeps its own array of n bytes instead of the reused
                            // buffer.
                            byte[] data = new byte[n];
                            Array.Copy(buffer, data, n);
                            temprow[columns[i]] = data;
                        }
                           
                        else if (ty.Name == "Double")
                        {
                            temprow[columns[i]] = reader.GetDouble(i);
                        }
                            
                        else if (ty.Name == "Single")
                        {
                            temprow[columns[i]] = reader.GetFloat(i);
                        }
                           
                        else if (ty.Name == "DateTime")
                        {
                            temprow[columns[i]] = reader.GetDateTime(i);
                        }
                           
                    }
                    catch (Exception)
                    {

                    }
                }
                tab.Rows.Add(temprow);
                temprow = null;
            }
            reader.Dispose();
        }

        /// <summary>
        /// Returns the instance held in tab, which the next SetUp or CleanUp disposes; the reader
        /// is disposed both here and inside AddValues.
        /// </summary>
        public DataTable GetCompleteTable(DBReader reader)
        {
            AddValues(reader);
            reader.Dispose();
            return tab;
        }

        /// <summary>
        /// Drops the column list; exceptions from Dispose, including on a null table, are
        /// swallowed.
        /// </summary>
        public void CleanUp()
        {
            try
            {
                tab.Dispose();
            }
            catch (Exception)
            {
            }
            columns = null;
        }
    }
}
