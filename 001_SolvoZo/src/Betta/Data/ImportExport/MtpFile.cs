using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// The base of the MTP measurement package files: the database rows of measurements and what
    /// they refer to as XML, one element per row named after its table with one element per
    /// column (see MtpInfo.Filter for how columns are written), packed into a gzip stream after
    /// its length, followed by the audio files. An Audio row carries the size of its file in a
    /// FileSize element; the files follow the XML in the order of those rows.
    /// </summary>
    public abstract class MtpFile
    {
        private const string FILE_SIZE = "FileSize";
        private const int BUFFER_SIZE = 81920;
        private static readonly Regex SAFE_NAME = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>The package file.</summary>
        public string FileName { get; set; }
        /// <summary>The database the measurements are read from or written to.</summary>
        public DBConnection Database { get; set; }
        /// <summary>The folder of the audio files.</summary>
        public string AudioPath { get; set; }
        /// <summary>How far the import or export is, 0 to 100.</summary>
        public int Progress { get; protected set; }
        public string Status { get; protected set; }

        /// <summary>The audio files to pack after the XML, in the order of their Audio rows.</summary>
        protected List<string> audioFiles = new List<string>();
        /// <summary>The audio files that follow the XML of a package being read, with their sizes, in order.</summary>
        protected Dictionary<string, long> audioFileSizes = new Dictionary<string, long>();

        public abstract void DoImport();
        public abstract void DoExport();

        #region Writing
        /// <summary>
        /// Writes the rows of the table whose idColumn is id.
        /// </summary>
        protected void WriteRow(string table, int id, MtpInfo.Filter filter, XmlWriter xml, string idColumn)
        {
            WriteRows(table, id, filter, xml, idColumn);
        }

        /// <summary>
        /// Writes every row of the table whose column refers to id (e.g. a measurement's values).
        /// Audio rows also get their file's size, and the file is packed after the XML.
        /// </summary>
        protected void WriteValueRows(string table, int id, MtpInfo.Filter filter, XmlWriter xml, string column)
        {
            WriteRows(table, id, filter, xml, column);
        }

        private void WriteRows(string table, int id, MtpInfo.Filter filter, XmlWriter xml, string column)
        {
            if (!SAFE_NAME.IsMatch(table) || !SAFE_NAME.IsMatch(column))
            {
                throw new ArgumentException("Not a table or column name.");
            }
            DBCommand command = new DBCommand("SELECT * FROM [" + table + "] WHERE [" + column + "] = @ID");
            command.AddParameter("@ID", id);
            using (DBReader reader = Database.ExecuteReader(command))
            {
                while (reader.Read())
                {
                    xml.WriteStartElement(table);
                    string audioFile = null;
                    for (int i = 0; i < reader.ColumnCount; i++)
                    {
                        string name = reader.GetName(i);
                        if (filter.Ignore.Contains(name))
                        {
                            continue;
                        }
                        xml.WriteStartElement(name);
                        if (reader[i] != null)
                        {
                            if (filter.Time.Contains(name))
                            {
                                xml.WriteValue(reader.GetDateTime(i));
                            }
                            else if (filter.Binary.Contains(name))
                            {
                                byte[] data = reader[i] as byte[];
                                if (data != null)
                                {
                                    xml.WriteBase64(data, 0, data.Length);
                                }
                            }
                            else if (filter.Boolean.Contains(name))
                            {
                                xml.WriteValue(reader.GetBool(i));
                            }
                            else
                            {
                                xml.WriteValue(reader[i]);
                            }
                        }
                        xml.WriteEndElement();
                        if (table == "Audio" && name == "FileName")
                        {
                            audioFile = reader.GetString(i);
                        }
                    }
                    if (table == "Audio")
                    {
                        WriteAudioFile(xml, audioFile);
                    }
                    xml.WriteEndElement();
                }
            }
        }

        private void WriteAudioFile(XmlWriter xml, string fileName)
        {
            long size = 0;
            if (!string.IsNullOrEmpty(fileName))
            {
                string path = Path.Combine(AudioPath ?? "", fileName);
                FileInfo file = new FileInfo(path);
                if (file.Exists)
                {
                    size = file.Length;
                    audioFiles.Add(path);
                }
            }
            xml.WriteStartElement(FILE_SIZE);
            xml.WriteValue(size);
            xml.WriteEndElement();
        }
        #endregion

        #region Reading
        /// <summary>
        /// Reads one row element and inserts it into its table, with its column (the row it
        /// refers to) changed through idLookup from the package's ID to the database's. A row
        /// whose reference is not in idLookup is left out. The sizes of Audio rows' files are
        /// kept in audioFileSizes.
        /// </summary>
        protected void ReadValueTable(XmlReader xml, Dictionary<int, int> idLookup, MtpInfo.Filter filter, string column)
        {
            // Skip to the container
            xml.Read();
            string tableName = xml.Name;
            string fieldNames = "";
            string paramNames = "";
            DBCommand dbCommand = new DBCommand();
            string element = "";
            string audioFileName = null;
            long audioFileSize = 0;
            bool referenced = true;

            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element:
                        element = xml.Name;
                        if (!filter.Ignore.Contains(element) && element != FILE_SIZE && !xml.IsEmptyElement && SAFE_NAME.IsMatch(element))
                        {
                            fieldNames += "[" + element + "],";
                            paramNames += "@" + element + ",";
                        }
                        break;
                    case XmlNodeType.Text:
                        if (filter.Ignore.Contains(element))
                        {
                            break;
                        }
                        if (element == FILE_SIZE)
                        {
                            audioFileSize = xml.ReadContentAsLong();
                        }
                        else if (element == column)
                        {
                            int oldId = xml.ReadContentAsInt();
                            referenced = idLookup.ContainsKey(oldId);
                            dbCommand.AddParameter("@" + element, referenced ? idLookup[oldId] : oldId);
                        }
                        else if (filter.Time.Contains(element))
                        {
                            dbCommand.AddParameter("@" + element, xml.ReadContentAsDateTime());
                        }
                        else if (filter.Binary.Contains(element))
                        {
                            ReadBinary(xml, dbCommand, element);
                        }
                        else if (filter.Boolean.Contains(element))
                        {
                            dbCommand.AddParameter("@" + element, xml.ReadContentAsBoolean());
                        }
                        else
                        {
                            string text = xml.ReadContentAsString();
                            if (tableName == "Audio" && element == "FileName")
                            {
                                audioFileName = text;
                            }
                            dbCommand.AddParameter("@" + element, text);
                        }
                        break;
                }
            }
            xml.Close();

            if (tableName == "Audio" && audioFileName != null)
            {
                audioFileSizes[audioFileName] = audioFileSize;
            }
            if (!referenced || fieldNames.Length == 0 || !SAFE_NAME.IsMatch(tableName))
            {
                return;
            }
            dbCommand.CommandText = "INSERT INTO [" + tableName + "] (" + fieldNames.TrimEnd(',') + ") VALUES (" + paramNames.TrimEnd(',') + ")";
            Database.Execute(dbCommand);
        }

        /// <summary>
        /// Reads the base64 content of the current element into the command's parameter of that name.
        /// </summary>
        protected void ReadBinary(XmlReader xml, DBCommand dbCommand, string element)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int n;
                while ((n = xml.ReadContentAsBase64(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, n);
                }
                dbCommand.AddParameter("@" + element, ms.ToArray());
            }
        }
        #endregion

        #region Streams
        /// <summary>
        /// Copies length bytes from the (decompressing) stream to the output.
        /// </summary>
        public static void CopyFromGZip(Stream gzipStream, long length, Stream output)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            long left = length;
            while (left > 0)
            {
                int n = gzipStream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0)
                {
                    throw new InvalidDataException("The package ends early.");
                }
                output.Write(buffer, 0, n);
                left -= n;
            }
        }

        /// <summary>
        /// Copies the whole input to the (compressing) stream.
        /// </summary>
        public static void CopyToGZip(Stream input, Stream gzipStream)
        {
            byte[] buffer = new byte[BUFFER_SIZE];
            int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                gzipStream.Write(buffer, 0, n);
            }
        }
        #endregion
    }
}
