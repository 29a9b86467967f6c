/*
 * Imports and exports measurement data as one gzip stream that holds an 8-byte length, an XML
 * document of the length's size, and then raw audio file bytes. DoExport walks the chosen
 * Measurements and writes instruments, groups, people, places, projects, calibrations,
 * measurements and their value rows to a temporary XML file, then compresses it behind its length
 * and appends the audio files. DoImport reverses this: it inflates the XML to a temporary file,
 * inserts each element's rows into Database, and fills old-to-new ID maps so later rows point at
 * the new records. Those maps are filled as elements arrive, so referenced rows must come before
 * the rows that use them, which is the order the export writes. ReadPreview inflates the same way
 * but only collects a few fields from each Measurement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Data.ImportExport
{
	/// <summary>
	/// Class for working with MTP files
	/// </summary>
	public class Mtp2File : MtpFile
	{
		/// <summary>
		/// List of GoldfishMeasurements to be exported
		/// </summary>
		public IList<GoldfishMeasurement> Measurements { get; set; }

		/// <summary>
		/// True to include groups, false if not
		/// </summary>
		public bool IncludeGroups { get; set; }

		/// <summary>
		/// True to include people, places, and projects, false if not
		/// </summary>
		public bool IncludePPP { get; set; }
		
		/// <summary>
		/// True to include audio files, false if not
		/// </summary>
		public bool IncludeAudio { get; set; }

        /// <summary>
        /// Dictionary for looking up measurement IDs
        /// </summary>
        public Dictionary<int, int> measIdLookup;

		/// <summary>
		/// Starts with every optional section included, so an export writes groups, people, places,
		/// projects and audio unless a caller clears these flags first.
		/// </summary>
		public Mtp2File()
		{
			IncludeGroups = true;
			IncludePPP = true;
			IncludeAudio = true;
		}

		/// <summary>
		/// Imports an MTP file
		/// </summary>
		public override void DoImport()
		{
			// The format is checked on a separate stream before any decompression, and the
			// FormatException is thrown outside the try below, so it reaches the caller while the
			// gzip and IO errors below are swallowed.
			using (FileStream fs = File.OpenRead(FileName))
			{
				if (MtpXFile.Detect(fs, new WindowsZipFactory()) != MtpInfo.Format.MTP)
				{
					throw new FormatException("Not a valid NoiseTools MTP file.");
				}
			}

			try
			{
				// Copy and decompress archived XML file
				string tempFileName = Path.GetTempFileName();
				// This stream stays open past the XML copy, because the audio files come after the
				// XML in the same compressed stream and are read from it further down.
				GZipStream gzipStream = new GZipStream(File.OpenRead(FileName), CompressionMode.Decompress, false);
				byte[] buffer8 = new byte[sizeof(long)];
				gzipStream.Read(buffer8, 0, buffer8.Length);
				// The first 8 decompressed bytes hold the XML length, written by DoExport as
				// BitConverter.GetBytes of the temporary file's length. Reading exactly that many
				// bytes leaves the stream positioned at the first audio file.
				long uncompressedLength = BitConverter.ToInt64(buffer8, 0);
				using (FileStream output = File.Create(tempFileName))
				{
					CopyFromGZip(gzipStream, uncompressedLength, output);
				}
				// The XML is parsed from the inflated temporary file rather than from the gzip
				// stream, so the gzip stream is not advanced past the XML into the audio data.
				XmlTextReader xml = new XmlTextReader(File.OpenRead(tempFileName));
				
				// Create lookup dictionaries to keep track of IDs imported
				Dictionary<int, int> personIdLookup = new Dictionary<int, int>();
				// Maps an old group ID to the old measurement IDs linked to it. ReadMeasurement
				// uses it when a measurement row carries no GroupID of its own.
				Dictionary<int, List<int>> groupLinks = new Dictionary<int, List<int>>();
				// Each of these maps an ID from the file to the ID the same row gets in this
				// database. They are filled by ReadTable and read by ReadMeasurement and
				// ReadValueTable.
				Dictionary<int, int> groupIdLookup = new Dictionary<int, int>();
				Dictionary<int, int> placeIdLookup = new Dictionary<int, int>();
				Dictionary<int, int> projectIdLookup = new Dictionary<int, int>();
				Dictionary<int, int> calIdLookup = new Dictionary<int, int>();
				// Kept in the field so callers can see which new measurement rows the import
				// created.
				measIdLookup = new Dictionary<int, int>();

				// Skip header information
				xml.Read();
				// After these two reads the reader sits on the root element, so the first read in
				// the loop lands on the first data element.
				xml.Read();

				// Read XML file
				try
				{
					// Dispatches on each top-level element name. Every case hands a subtree reader
					// to a helper, and the helper closes it, which leaves the outer reader at that
					// element's end so the next Read moves to the following sibling.
					Database.Open();
					bool finished = false;
					while (xml.Read())
					{
						switch (xml.NodeType)
						{
							case XmlNodeType.Element:
								switch (xml.Name)
								{
									// Instrument rows are matched by serial and not mapped,
									// because measurements refer to instruments by serial rather
									// than by a numeric ID.
									case "Instrument":
										ReadInstruments(xml.ReadSubtree());
										break;
									case "GroupTab":
										// Group rows go into groupIdLookup so that measurements
										// read later can be linked to the new group IDs.
										ReadTable(xml.ReadSubtree(), groupIdLookup, new MtpInfo.Filter
										{
											Boolean = 
											{
												"Favourite"
											}
										});
										break;
									// Group links are only buffered here; the GroupLink rows are
									// inserted later by ReadMeasurement once both new IDs are
									// known.
									case "GroupLink":
										ReadGroupLink(xml.ReadSubtree(), groupLinks);
										break;
									case "Person":
										ReadTable(xml.ReadSubtree(), personIdLookup, new MtpInfo.Filter
										{
											Binary = 
											{
												"Picture"
											}
										});
										break;
									case "Place":
										ReadTable(xml.ReadSubtree(), placeIdLookup, new MtpInfo.Filter
										{
											Binary = 
											{
												"Picture"
											}
										});
										break;
									case "Project":
										ReadTable(xml.ReadSubtree(), projectIdLookup, new MtpInfo.Filter
										{
											Binary = 
											{
												"Picture"
											}
										});
										break;
									case "Calibration":
										// Calibrations must be read before CalibrationValue and
										// Measurement, since both resolve old calibration IDs
										// through calIdLookup.
										ReadTable(xml.ReadSubtree(), calIdLookup, new MtpInfo.Filter
										{
											Time = 
											{
												"Time",
												"LastFactoryCal"
											}
										});
										Progress = 20;
										Status = string.Format(Language.Importing_, Squid.Languages.Language.Calibrations);
										break;
									case "CalibrationValue":
										// The old ID column is dropped so the database assigns a
										// new one. "Measurement" is the same column name that
										// DoExport passes to WriteValueRows for this table.
										ReadValueTable(xml.ReadSubtree(), calIdLookup, new MtpInfo.Filter
										{
											Ignore = 
											{
												"ID"
											}
										}, "Measurement");
										break;
									case "Measurement":
										// Needs every lookup filled by the elements above, so
										// measurements must follow groups, links, people, places,
										// projects and calibrations in the file.
										ReadMeasurement(xml.ReadSubtree(), measIdLookup, groupIdLookup, calIdLookup, personIdLookup, placeIdLookup, projectIdLookup, groupLinks, new MtpInfo.Filter
										{
											Time = 
											{
												"StartTime",
												"EndTime"
											},
											Binary = 
											{
												"Picture",
												"Preview",
												"VoiceTag",
												"AttachedFileData"
											},
											Boolean = 
											{
												"Favourite",
												"Deleted"
											}
										});
										Progress = 50;
										Status = string.Format(Language.Importing_, Squid.Languages.Language.Measurements);
										break;
									case "MeasurementValue":
										// MeasurementValue, TimeHistory, THAudioMarker and Audio
										// rows all hang off a measurement and resolve it through
										// measIdLookup, so they must come after the Measurement
										// elements.
										ReadValueTable(xml.ReadSubtree(), measIdLookup, new MtpInfo.Filter
										{
											Ignore = 
											{
												"ID"
											}
										}, "Measurement");
										break;
									case "TimeHistory":
										ReadValueTable(xml.ReadSubtree(), measIdLookup, new MtpInfo.Filter
										{
											Ignore = 
											{
												"ID"
											},
											Time = 
											{
												"StartTime",
												"EndTime"
											},
											Binary = 
											{
												"Data"
											}
										}, "Measurement");
										Progress = 60;
										Status = string.Format(Language.Importing_, Squid.Languages.Language.TimeHistory);
										break;
									case "THAudioMarker":
										ReadValueTable(xml.ReadSubtree(), measIdLookup, new MtpInfo.Filter
										{
											Ignore = 
											{
												"ID"
											},
											Time = 
											{
												"StartTime",
												"EndTime"
											},
											Boolean = 
											{
												"Exclude"
											}
										}, "Measurement");
										break;
									case "Audio":
										ReadValueTable(xml.ReadSubtree(), measIdLookup, new MtpInfo.Filter
										{
											Ignore = 
											{
												"ID"
											},
											Time = 
											{
												"StartTime",
												"EndTime"
											}
										}, "Measurement");
										break;
								}
								break;
							case XmlNodeType.EndElement:
								// Stops at the root's end tag rather than at end of input.
								if (xml.Name == "NoiseToolsMTP")
								{
									finished = true;
								}
								break;
						}
						if (finished)
						{
							break;
						}
					}

					// Rename integrated values
					new IntegratorNameConverter().RenameIntegratedValues(Database, measIdLookup.Values.ToArray());
				}
				catch (DBException) { }
				finally
				{
					Database.Close();
					Database.Dispose();
				}
				xml.Dispose();

				// Copy audio files
				if (audioFileSizes.Count > 0)
				{
					Progress = 80;
					Status = string.Format(Language.Importing_, Goldfish.Languages.Language.Audio);
					// Database was closed and disposed above, so the audio manager gets its own
					// connection from Database.Copy(true).
					DBConnection ac = Database.Copy(true);
					AudioManager am = new AudioManager(AudioPath, ac);
					am.Open();
					// The entries must be visited in the same order, with the same lengths, that
					// DoExport appended the audio files. Each CopyFromGZip consumes exactly one
					// file's bytes. A length of zero or less means nothing was stored for that
					// file, so no bytes are read for it.
					foreach (KeyValuePair<string, long> pair in audioFileSizes)
					{
						long length = pair.Value;
						if (length > 0)
						{
							// Only the file name part of the key is kept, so the file is written
							// to the system temp folder whatever directory the key names.
							string tempAudio = Path.Combine(Path.GetTempPath(), Path.GetFileName(pair.Key));
							using (FileStream fs = new FileStream(tempAudio, FileMode.Create, FileAccess.Write))
							{
								CopyFromGZip(gzipStream, length, fs);
							}
							am.Add(tempAudio);
						}
					}
					am.Close();
					ac.Dispose();
				}
				// Disposing the gzip stream also closes the file stream that was opened for it.
				gzipStream.Dispose();

				// Remove temporary file
				try
				{
					// A failure to delete the temporary file is ignored and does not fail the
					// import.
					File.Delete(tempFileName);
				}
				catch (ArgumentException) { }
				catch (IOException) { }
			}
			catch (InvalidDataException) { } // not a valid GZip file
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}

		/// <summary>
		/// Reads the preview information from the selected MTP file
		/// </summary>
		/// <returns>List of MeasurementPreview objects</returns>
		public IList<MeasurementPreview> ReadPreview()
		{
			using (FileStream fs = File.OpenRead(FileName))
			{
				if (MtpXFile.Detect(fs, new WindowsZipFactory()) != MtpInfo.Format.MTP)
				{
					throw new FormatException("Not a valid NoiseTools MTP file.");
				}
			}

			List<MeasurementPreview> previews = new List<MeasurementPreview>();

			try
			{
				// Copy and decompress archived XML file
				string tempFileName = Path.GetTempFileName();
				// Only the XML part is inflated; the audio bytes after it are never read, so this
				// stream is disposed at once.
				using (GZipStream gzipStream = new GZipStream(File.OpenRead(FileName), CompressionMode.Decompress))
				{
					byte[] buffer8 = new byte[sizeof(long)];
					gzipStream.Read(buffer8, 0, buffer8.Length);
					long uncompressedLength = BitConverter.ToInt64(buffer8, 0);
					using (FileStream output = File.Create(tempFileName))
					{
						CopyFromGZip(gzipStream, uncompressedLength, output);
					}
				}
				XmlTextReader xml = new XmlTextReader(File.OpenRead(tempFileName));

				// Skip header information
				xml.Read();
				xml.Read();

				bool finished = false;
				// The first read is done before the loop because the cases below control advancing
				// themselves.
				xml.Read();
				while (true)
				{
					switch (xml.NodeType)
					{
						case XmlNodeType.Element:
							switch (xml.Name)
							{
								case "Instrument":
								case "GroupTab":
								case "GroupLink":
								case "Person":
								case "Place":
								case "Audio":
								case "Project":
								case "Calibration":
								case "TimeHistory":
								case "CalibrationValue":
								case "MeasurementValue":
								case "THAudioMarker":
									// Skip already moves the reader to the next sibling, so
									// continue bypasses the Read at the bottom of the loop, which
									// would otherwise step over that sibling unseen.
									xml.Skip();
									continue;
								case "Measurement":
									// After the subtree reader is closed, the outer reader rests
									// on this Measurement's end tag, and the Read at the bottom
									// moves past it.
									previews.Add(PreviewMeasurement(xml.ReadSubtree()));
									break;
							}
							break;
						case XmlNodeType.EndElement:
							if (xml.Name == "NoiseToolsMTP")
							{
								finished = true;
							}
							break;
					}
					// Exits at the root's end tag or when the input runs out, whichever comes
					// first.
					if (finished || !xml.Read())
					{
						break;
					}
				}

				xml.Dispose();

				// Remove temporary file
				try
				{
					File.Delete(tempFileName);
				}
				catch (ArgumentException) { }
				catch (IOException) { }
			}
			catch (InvalidDataException) { } // not a valid GZip file
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }

			// Returns an empty or partial list when the gzip data is invalid or an IO or access
			// error occurs, since those exceptions are swallowed above.
			return previews;
		}

		/// <summary>
		/// Reads the measurement as a preview
		/// </summary>
		/// <param name="xml">XML reader containing preview information</param>
		/// <returns>MeasurementPreview instance</returns>
		private MeasurementPreview PreviewMeasurement(XmlReader xml)
		{
			// Skip to the container
			xml.Read();

			// Fields whose elements are missing keep the defaults that MeasurementPreview gives
			// them.
			MeasurementPreview preview = new MeasurementPreview();
			string element = "";

			// Read MTP file
			while (xml.Read())
			{
				switch (xml.NodeType)
				{
					case XmlNodeType.Element:
						// Remembers the latest start tag, so the next text node is attributed to
						// that element. A nested element with one of these names would overwrite
						// the value as well.
						element = xml.Name;
						break;
					case XmlNodeType.Text:
						if (element == "Name")
						{
							// ReadContentAs* reads the text and leaves the reader on the element's
							// end tag, which the next loop Read steps over.
							preview.Name = xml.ReadContentAsString();
						}
						else if (element == "StartTime")
						{
							preview.Start = xml.ReadContentAsDateTime();
						}
						else if (element == "EndTime")
						{
							preview.End = xml.ReadContentAsDateTime();
						}
						else if (element == "Instrument")
						{
							preview.Instrument = xml.ReadContentAsString();
						}
						break;
				}
			}

			// Close out the reader
			xml.Close();
			return preview;
		}

		/// <summary>
		/// Reads all the Instruments in the MTP file
		/// </summary>
		/// <param name="xml">XML reader containing measurement information</param>
		private void ReadInstruments(XmlReader xml)
		{
			// Skip to the container
			xml.Read();

			// Begin with an empty string and null values
			string serial = null;
			// The values stay null if the subtree has no Serial or Type element, and a null is
			// then passed to the query.
			string type = null;
			string element = "";

			// Read MTP file
			while (xml.Read())
			{
				switch (xml.NodeType)
				{
					case XmlNodeType.Element:
						element = xml.Name;
						break;
					case XmlNodeType.Text:
						switch (element)
						{
							case "Serial":
								serial = xml.ReadContentAsString();
								break;
							case "Type":
								type = xml.ReadContentAsString();
								break;
						}
						break;
				}
			}

			// Close out the reader
			xml.Close();

			// Write to the database
			try
			{
				DBCommand dbCommand = new DBCommand();
				dbCommand.CommandText = "SELECT * FROM Instrument WHERE Serial = @Serial";
				dbCommand.AddParameter("@Serial", serial);
				DBReader dbReader = Database.ExecuteReader(dbCommand);
				// Inserts the instrument only when no row with this serial exists. An existing row
				// is left unchanged even if its Type differs from the file.
				if (!dbReader.HasRows())
				{
					dbCommand = new DBCommand();
					dbCommand.CommandText = "INSERT INTO Instrument (Serial, Type)";
					dbCommand.CommandText += " VALUES (@Serial, @Type)";
					dbCommand.AddParameter("@Serial", serial);
					dbCommand.AddParameter("@Type", type);
					Database.Execute(dbCommand);
				}
				dbReader.Close();
				dbReader.Dispose();
			}
			catch (DBException) { }
		}

		/// <summary>
		/// Checks that an element name can be used as a column name in SQL
		/// </summary>
		/// <param name="name">Element name</param>
		/// <returns>True if the name only holds letters, digits and underscores</returns>
		private static bool IsSafeName(string name)
		{
			// The first character must be a letter or underscore and the rest letters, digits or
			// underscores. For example "LastName" passes, while "2nd" and "First Name" fail. A
			// failing element is left out of the column list, although its text is still added as
			// a parameter.
			return name != null && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
		}

		/// <summary>
		/// Reads all the records in a group, person, place, or project.
		/// </summary>
		/// <param name="xml">XML reader</param>
		/// <param name="idLookup">ID lookup</param>
		/// <param name="filter">Field filter</param>
		private void ReadTable(XmlReader xml, Dictionary<int, int> idLookup, MtpInfo.Filter filter)
		{
			// Skip to the container
			xml.Read();

			// Write to the database
			string tableName = xml.Name;
			string fieldNames = "";
			string paramNames = "";
			DBCommand dbCommand = new DBCommand();
			string element = "";
			int id = 0;

			while (xml.Read())
			{
				switch (xml.NodeType)
				{
					case XmlNodeType.Element:
						element = xml.Name;
						// ID is held back so the database assigns a new key. A self-closing
						// element carries no value, so it is left out of the columns altogether.
						if (element != "ID" && !xml.IsEmptyElement && IsSafeName(element))
						{
							fieldNames += element + ",";
							paramNames += "@" + element + ",";
						}
						break;
					case XmlNodeType.Text:
						if (element == "ID")
						{
							// The old key is kept only to map it to the new one below.
							id = xml.ReadContentAsInt();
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
							dbCommand.AddParameter("@" + element, xml.ReadContentAsObject());
						}
						break;
					case XmlNodeType.EndElement:
						// An element written as a start and end tag with no text gets here without
						// a parameter. An empty string is added so the column listed for it still
						// has a value. The root end tag of the row hits this too, but its last
						// field already has a parameter.
						if (!dbCommand.Parameters.Contains("@" + element))
						{
							dbCommand.AddParameter("@" + element, "");
						}
						break;
				}
			}

			// Close out the reader
			xml.Close();

			// Check if the person, place, or project already exists
			bool exists = false;
			// People, places and projects that already exist are reused rather than duplicated.
			// Groups and calibrations have no such check and are always inserted.
			if (tableName == "Person")
			{
				try
				{
					DBCommand findPersonCommand = new DBCommand();
					// A person counts as existing when Identifier, FirstNames and LastName all
					// match. The query borrows the insert's parameters, so any of these missing
					// from the row makes the lookup fail, and the row is inserted instead.
					findPersonCommand.CommandText = "SELECT ID FROM Person WHERE Identifier = @Identifier AND FirstNames = @FirstNames AND LastName = @LastName";
					findPersonCommand.Parameters = dbCommand.Parameters;
					DBReader dbReader = Database.ExecuteReader(findPersonCommand);

					if (dbReader.HasRows() && dbReader.Read())
					{
						// Adding an old ID that is already mapped throws ArgumentException, which
						// is caught; the first mapping stays and exists is still false, so the row
						// is inserted as well.
						idLookup.Add(id, dbReader.GetInt(0));
						exists = true;
					}
				}
				catch (DBException) { }
				catch (ArgumentException) {}
			}
			else if (tableName == "Place")
			{
				try
				{
					DBCommand findPlaceCommand = new DBCommand();
					// A place matches on Name, Building and Site together.
					findPlaceCommand.CommandText = "SELECT ID FROM Place WHERE Name = @Name AND Building = @Building AND Site = @Site";
					findPlaceCommand.Parameters = dbCommand.Parameters;
					DBReader dbReader = Database.ExecuteReader(findPlaceCommand);

					if (dbReader.HasRows() && dbReader.Read())
					{
						idLookup.Add(id, dbReader.GetInt(0));
						exists = true;
					}
				}
				catch (DBException) { }
				catch (ArgumentException) { }
			}
			else if (tableName == "Project")
			{
				try
				{
					DBCommand findProjectCommand = new DBCommand();
					// A project matches on Name alone.
					findProjectCommand.CommandText = "SELECT ID FROM Project WHERE Name = @Name";
					findProjectCommand.Parameters = dbCommand.Parameters;
					DBReader dbReader = Database.ExecuteReader(findProjectCommand);

					if (dbReader.HasRows() && dbReader.Read())
					{
						idLookup.Add(id, dbReader.GetInt(0));
						exists = true;
					}
				}
				catch (DBException) { }
				catch (ArgumentException) { }
			}

			if (!exists)
			{
				// For example, fields Name and Building give "INSERT INTO Place (Name,Building)
				// VALUES (@Name,@Building)". TrimEnd strips the trailing comma left by the loop.
				dbCommand.CommandText = "INSERT INTO " + tableName + " (" + fieldNames.TrimEnd(',') + ")";
				dbCommand.CommandText += " VALUES (" + paramNames.TrimEnd(',') + ")";
				bool inserted = false;
				try
				{
					Database.Execute(dbCommand);
					inserted = true;
				}
				catch (DBException) { }

				// Assign a new ID to the object if there is an ID lookup
				if (inserted && idLookup != null && id != 0)
				{
					try
					{
						// Relies on the insert just above being the last one on this connection.
						int newId = Database.GetLastIdentifier(null);
						idLookup.Add(id, newId);
					}
					catch (DBException) { }
					catch (ArgumentException) { }
				}
			}
		}

		/// <summary>
		/// Records one link from a GroupLink element in groupLinks, using the IDs from the file. A
		/// link is kept only when both IDs are non-zero, and a group's list can hold the same
		/// measurement more than once.
		/// </summary>
		private void ReadGroupLink(XmlReader xml, Dictionary<int, List<int>> groupLinks)
		{
			// Skip to the container
			xml.Read();

			// Write to the dictionary
			string element = "";
			int groupId = 0;
			int measId = 0;
			
			// Only text under GroupID and Measurement is read; any other child element is ignored.
			while (xml.Read())
			{
				switch (xml.NodeType)
				{
					case XmlNodeType.Element:
						element = xml.Name;
						break;
					case XmlNodeType.Text:
						if (element == "GroupID")
						{
							groupId = xml.ReadContentAsInt();
						}
						else if (element == "Measurement")
						{
							measId = xml.ReadContentAsInt();
						}
						break;
				}
			}

			// Close out the reader
			xml.Close();

			// Add the group link to the dictionary
			if (groupLinks != null && groupId != 0 && measId != 0)
			{
				if (!groupLinks.ContainsKey(groupId))
				{
					groupLinks.Add(groupId, new List<int>());
				}
				groupLinks[groupId].Add(measId);
			}
		}

		/// <summary>
		/// Reads a measurement element and its children elements.
		/// </summary>
		/// <param name="xml">XML reader</param>
		/// <param name="idLookup">Measurement ID lookup</param>
		/// <param name="groupIdLookup">Group ID lookup</param>
		/// <param name="calIdLookup">Calibration ID lookup</param>
		/// <param name="personIdLookup">Person ID lookup</param>
		/// <param name="placeIdLookup">Place ID lookup</param>
		/// <param name="projectIdLookup">Project ID lookup</param>
		/// <param name="groupLinks">Group link dictionary</param>
		/// <param name="filter">Field filter</param>
		private void ReadMeasurement(XmlReader xml, Dictionary<int, int> idLookup, Dictionary<int, int> groupIdLookup, Dictionary<int, int> calIdLookup, Dictionary<int, int> personIdLookup, Dictionary<int, int> placeIdLookup, Dictionary<int, int> projectIdLookup, Dictionary<int, List<int>> groupLinks, MtpInfo.Filter filter)
		{
			// Skip to the container
			xml.Read();

			// Write to the database
			string tableName = xml.Name;
			string fieldNames = "";
			string paramNames = "";
			DBCommand dbCommand = new DBCommand();
			string element = "";
			int measurementId = 0;
			int groupId = 0;
			int calBeforeId = 0, calAfterId = 0;
			int personId = 0, placeId = 0, projectId = 0;

			while (xml.Read())
			{
				switch (xml.NodeType)
				{
					case XmlNodeType.Element:
						element = xml.Name;
						// GroupID is read into a local and not inserted, since group membership is
						// stored as a GroupLink row instead.
						if (element != "ID" && element != "GroupID" && !xml.IsEmptyElement && IsSafeName(element))
						{
							fieldNames += element + ",";
							paramNames += "@" + element + ",";
						}
						break;
					case XmlNodeType.Text:
						if (element == "ID")
						{
							measurementId = xml.ReadContentAsInt();
						}
						else if (element == "GroupID")
						{
							groupId = xml.ReadContentAsInt();
						}
						else if (element == "Person")
						{
							// Person, Place, Project and both calibration fields stay in the
							// column list, but their old IDs are not added as parameters here. The
							// mapped values are added after the loop.
							personId = xml.ReadContentAsInt();
						}
						else if (element == "Place")
						{
							placeId = xml.ReadContentAsInt();
						}
						else if (element == "Project")
						{
							projectId = xml.ReadContentAsInt();
						}
						else if (element == "CalibrationBefore")
						{
							calBeforeId = xml.ReadContentAsInt();
						}
						else if (element == "CalibrationAfter")
						{
							calAfterId = xml.ReadContentAsInt();
						}
						else if (element == "LastUsed")
						{
							// The file's LastUsed value is replaced with the import time.
							dbCommand.AddParameter("@" + element, DateTime.Now);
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
							dbCommand.AddParameter("@" + element, xml.ReadContentAsObject());
						}
						break;
					case XmlNodeType.EndElement:
						if (!dbCommand.Parameters.Contains("@" + element))
						{
							dbCommand.AddParameter("@" + element, "");
						}
						break;
				}
			}

			// Close out the reader
			xml.Close();

			// Insert to table
			dbCommand.CommandText = "INSERT INTO " + tableName + " (" + fieldNames.TrimEnd(',') + ")";
			dbCommand.CommandText += " VALUES (" + paramNames.TrimEnd(',') + ")";
			
			// Override params
			if (calBeforeId != 0 && calIdLookup.ContainsKey(calBeforeId))
			{
				dbCommand.AddParameter("@CalibrationBefore", calIdLookup[calBeforeId]);
			}
			else
			{
				dbCommand.AddParameter("@CalibrationBefore", null);
			}

			if (calAfterId != 0 && calIdLookup.ContainsKey(calAfterId))
			{
				dbCommand.AddParameter("@CalibrationAfter", calIdLookup[calAfterId]);
			}
			else
			{
				dbCommand.AddParameter("@CalibrationAfter", null);
			}

			if (personId != 0 && personIdLookup.ContainsKey(personId))
			{
				dbCommand.AddParameter("@Person", personIdLookup[personId]);
			}
			else
			{
				dbCommand.AddParameter("@Person", null);
			}

			if (placeId != 0 && placeIdLookup.ContainsKey(placeId))
			{
				dbCommand.AddParameter("@Place", placeIdLookup[placeId]);
			}
			else
			{
				dbCommand.AddParameter("@Place", null);
			}

			if (projectId != 0 && projectIdLookup.ContainsKey(projectId))
			{
				dbCommand.AddParameter("@Project", projectIdLookup[projectId]);
			}
			else
			{
				dbCommand.AddParameter("@Project", null);
			}

			bool inserted = false;
			try
			{
				Database.Execute(dbCommand);
				inserted = true;
			}
			catch (DBException) { }

			// Assign a new ID to the measurement
			int measId = 0;
			// If the insert failed, measId stays 0, no mapping is made, and the group link step
			// below is skipped.
			try
			{
				if (inserted)
				{
					measId = Database.GetLastIdentifier(null);
					// A repeated old ID throws ArgumentException, which is caught; measId keeps
					// the new ID, so the group link is still written.
					idLookup.Add(measurementId, measId);
				}
			}
			catch (DBException) { }
			catch (ArgumentException) { }

			// Assign to a group
			if (groupId == 0)
			{
				foreach (KeyValuePair<int, List<int>> pair in groupLinks)
				{
					foreach (int measLookupId in pair.Value)
					{
						if (measLookupId == measurementId)
						{
							groupId = pair.Key;
							break;
						}
					}
					if (groupId != 0)
					{
						break;
					}
				}
			}

			// A group ID of 0 or one not in groupIdLookup, for example a group whose row failed to
			// insert, leaves the measurement without a group link.
			if (groupIdLookup.ContainsKey(groupId) && measId != 0)
			{
				groupId = groupIdLookup[groupId];
				DBCommand cmd = new DBCommand();
				cmd.CommandText = "INSERT INTO GroupLink (GroupID, Measurement)";
				cmd.CommandText += " VALUES (@GroupId, @MeasId)";
				cmd.AddParameter("@GroupId", groupId);
				cmd.AddParameter("@MeasId", measId);
				try
				{
					Database.Execute(cmd);
				}
				catch (DBException) { }
			}
		}

		/// <summary>
		/// Exports an MTP file
		/// </summary>
		public override void DoExport()
		{
			// Create a temporary file to avoid starting and stopping compression
			string tempFileName = Path.GetTempFileName();
			// The XML is built in full on disk first, so its length is known before anything is
			// compressed.
			XmlWriter xml = XmlWriter.Create(tempFileName);
			xml.WriteStartDocument();
			// Everything written below sits under this root element, whose end tag marks the end
			// of the document for the import and preview readers.
			xml.WriteStartElement("NoiseToolsMTP");

			// Write instruments
			bool exportFailed = false;
			// The order of the sections below is what the import relies on: groups, people,
			// places, projects and calibrations before measurements, and measurement value rows
			// after them.
			try
			{
				Database.Open();
				Status = string.Format(Language.Exporting_, Squid.Languages.Language.Instruments);
				Progress = 0;
				WriteInstruments(xml);

				// Write the rest of the measurement data
				Progress = 5;
				if (IncludeGroups)
				{
					Status = string.Format(Language.Exporting_, Squid.Languages.Language.Groups);
					WriteGroups(xml);
				}
				if (IncludePPP)
				{
					Status = string.Format(Language.Exporting_, Language.People);
					WritePeople(xml);
					Status = string.Format(Language.Exporting_, Language.Places);
					WritePlaces(xml);
					Status = string.Format(Language.Exporting_, Language.Projects);
					WriteProjects(xml);
				}
				Progress = 20;
				Status = string.Format(Language.Exporting_, Squid.Languages.Language.Calibrations);
				WriteCalibrations(xml);
				Progress = 30;
				Status = string.Format(Language.Exporting_, Squid.Languages.Language.Measurements);
				// The returned IDs, in Measurements order, drive the value-row sections below.
				List<int> measIdList = WriteMeasurements(xml);

				// Write the rest of the data
				Progress = 60;
				Status = string.Format(Language.Exporting_, Squid.Languages.Language.TimeHistory);
				foreach (int thMeasId in measIdList)
				{
					// Each measurement's time history rows are written with their own ID dropped
					// and "Measurement" as the linking column, matching what DoImport passes to
					// ReadValueTable.
					WriteValueRows("TimeHistory", thMeasId, new MtpInfo.Filter
					{
						Ignore =
						{
							"ID"
						},
						Binary =
						{
							"Data"
						}
					}, xml, "Measurement");
				}
				foreach (int thMeasId in measIdList)
				{
					WriteValueRows("THAudioMarker", thMeasId, new MtpInfo.Filter
					{
						Ignore =
						{
							"ID"
						}
					}, xml, "Measurement");
				}
				if (IncludeAudio)
				{
					Progress = 80;
					Status = string.Format(Language.Exporting_, Language.Audio);
					foreach (int audMeasId in measIdList)
					{
						// Audio rows are written only when IncludeAudio is set, and their
						// Thumbnail column is left out of the file.
						WriteValueRows("Audio", audMeasId, new MtpInfo.Filter
						{
							Ignore =
							{
								"ID",
                                "Thumbnail"
							}
						}, xml, "Measurement");
					}
				}
			}
			catch (DBException)
			{
				// A database error marks the export as failed; the XML is still closed below so
				// the temporary file can be deleted.
				exportFailed = true;
			}
			finally
			{
				Database.Close();
				Database.Dispose();
			}

			// End the XML file
			xml.WriteEndElement();
			xml.WriteEndDocument();
			xml.Flush();
			// The document is closed before compressing so the temporary file's length is final
			// when it is measured.
			xml.Close();

			// Copy file to MTP file
			if (exportFailed)
			{
				Progress = 0;
				Status = "Error: Database error, export aborted.";
			}
			else try
			{
				GZipStream gzipStream = new GZipStream(File.Create(FileName), CompressionMode.Compress, false);
				using (FileStream input = File.OpenRead(tempFileName))
				{
					// The 8-byte length prefix is what DoImport reads first to learn how many
					// bytes of XML to inflate.
					byte[] buffer8 = BitConverter.GetBytes(input.Length);
					gzipStream.Write(buffer8, 0, buffer8.Length);
					CopyToGZip(input, gzipStream);
				}
				gzipStream.Flush();

                // Compress any audio files next
                if (IncludeAudio && audioFiles.Count > 0)
                {
                    foreach (string audioFile in audioFiles)
                    {
	                    using (FileStream input = new FileStream(audioFile, FileMode.Open, FileAccess.Read))
	                    {
		                    CopyToGZip(input, gzipStream);
	                    }
                    }
                }
				gzipStream.Flush();
				gzipStream.Dispose();

				Progress = 100;
				Status = Squid.Languages.Language.Complete;
			}
			catch (InvalidDataException)
			{
				Progress = 0;
				Status = "Error: File too large, export aborted.";
				// Blocks the calling thread for ten seconds after setting the error status, before
				// the temporary file is deleted.
				System.Threading.Thread.Sleep(10000);
			}

			// Delete the temporary file
			try
			{
				// A failure to delete the temporary file is ignored and does not fail the export.
				File.Delete(tempFileName);
			}
			catch (ArgumentException) { }
			catch (IOException) { }
		}

		/// <summary>
		/// Writes the instruments from the selected measurements.
		/// </summary>
		/// <param name="xml">XML writer</param>
		private void WriteInstruments(XmlWriter xml)
		{
			// Collects each distinct instrument serial across the chosen measurements. A null
			// measurement throws NullReferenceException, which is caught, so that entry is
			// skipped.
			List<string> instruments = new List<string>();
			foreach (GoldfishMeasurement meas in Measurements)
			{
				try
				{
					if (!instruments.Contains(meas.Instrument))
					{
						instruments.Add(meas.Instrument);
					}
				}
				catch (NullReferenceException) { }
			}
			foreach (string instrument in instruments)
			{
				try
				{
					DBCommand dbCommand = new DBCommand();
					dbCommand.CommandText = "SELECT Serial, Type FROM Instrument WHERE Serial = @Instrument";
					dbCommand.AddParameter("@Instrument", instrument);
					DBReader dbReader = Database.ExecuteReader(dbCommand);
					// Only the first matching row is written. A serial with no row writes nothing,
					// and ReadInstruments never sees it.
					if (dbReader.Read())
					{
						xml.WriteStartElement("Instrument");
						for (int i = 0; i < dbReader.ColumnCount; i++)
						{
							// Each column becomes a child element named after the column, which is
							// how ReadInstruments finds Serial and Type.
							xml.WriteStartElement(dbReader.GetName(i));
							object value = dbReader[i];
							// A null value still produces the element, but with no content.
							if (value != null)
							{
								xml.WriteValue(value);
							}
							xml.WriteEndElement();
						}
						xml.WriteEndElement();
					}
					dbReader.Close();
					dbReader.Dispose();
				}
				catch (DBException) { }
			}
		}

		/// <summary>
		/// Writes the groups.
		/// </summary>
		/// <param name="xml">XML writer</param>
		private void WriteGroups(XmlWriter xml)
		{
			// Find all groups
			List<GoldfishGroup> groups = new List<GoldfishGroup>();
			// A group shared by several measurements is collected once per measurement here, and
			// the duplicates are removed in the next loop.
			foreach (GoldfishMeasurement meas in Measurements)
			{
				if (meas != null && meas.Groups != null && meas.Groups.Count > 0)
				{
					groups.AddRange(meas.Groups);
				}
			}
			List<GoldfishGroup> expGroups = new List<GoldfishGroup>();
			foreach (GoldfishGroup group in groups)
			{
				// Contains uses the group's equality, so duplicates are removed only as far as
				// that equality defines them.
				if (group != null && !expGroups.Contains(group))
				{
					expGroups.Add(group);
				}
			}

			// Write the groups
			foreach (GoldfishGroup group in expGroups)
			{
				// The group row is written under "ID" and then its links under "GroupID". These
				// are the keys ReadTable and ReadGroupLink read back.
				WriteRow("GroupTab", group.Id, MtpInfo.Filter.NONE, xml, "ID");
				WriteValueRows("GroupLink", group.Id, MtpInfo.Filter.NONE, xml, "GroupID");
			}
		}

		/// <summary>
		/// Writes the people.
		/// </summary>
		/// <param name="xml">XML writer</param>
		private void WritePeople(XmlWriter xml)
		{
			// Find all people
			List<Person> people = new List<Person>();
			foreach (GoldfishMeasurement meas in Measurements)
			{
				// Distinct people are found by the Person type's equality. Unlike WriteGroups, a
				// null measurement here is not checked.
				if (meas.Person != null && !people.Contains(meas.Person))
				{
					people.Add(meas.Person);
				}
			}

			// Write the people
			foreach (Person person in people)
			{
				WriteRow("Person", person.Id, new MtpInfo.Filter
				{
					Binary =
					{
						"Picture"
					}
				}, xml, "ID");
			}
		}

		/// <summary>
		/// Writes the places.
		/// </summary>
		/// <param name="xml">XML writer</param>
		private void WritePlaces(XmlWriter xml)
		{
			// Find all places
			List<Place> places = new List<Place>();
			foreach (GoldfishMeasurement meas in Measurements)
			{
				// Distinct places are collected the same way as people, by equality, skipping
				// measurements with no place.
				if (meas.Place != null && !places.Contains(meas.Place))
				{
					places.Add(meas.Place);
				}
			}

			// Write the places
			foreach (Place place in places)
			{
				WriteRow("Place", place.Id, new MtpInfo.Filter
				{
					Binary =
					{
						"Picture"
					}
				}, xml, "ID");
			}
		}

		/// <summary>
		/// Writes the projects.
		/// </summary>
		/// <param name="xml">XML writer</param>
		private void WriteProjects(XmlWriter xml)
		{
			// Find all projects
			List<Project> projects = new List<Project>();
			foreach (GoldfishMeasurement meas in Measurements)
			{
				// Walks each project's parent chain as well, so the parents of an exported project
				// are exported too.
				RecursiveAddProject(projects, meas.Project);
			}

			// Write the projects
			foreach (Project project in projects)
			{
				WriteRow("Project", project.Id, new MtpInfo.Filter
				{
					Binary =
					{
						"Picture"
					}
				}, xml, "ID");
			}
		}

		/// <summary>
		/// Recursively adds a project to a list. When a child project is found, it adds the child, then all parent projects.
		/// </summary>
		/// <param name="projects">List of projects</param>
		/// <param name="proj">Project</param>
		private static void RecursiveAddProject(List<Project> projects, Project proj)
		{
			// The Contains check stops the walk at a project already in the list, which also ends
			// the recursion if the parent chain loops. The list ends up in child-then-parent
			// order.
			if (proj != null && !projects.Contains(proj))
			{
				projects.Add(proj);
				RecursiveAddProject(projects, proj.Parent);
			}
		}

		/// <summary>
		/// Writes the calibrations.
		/// </summary>
		/// <param name="xml">XML writer</param>
		private void WriteCalibrations(XmlWriter xml)
		{
			// Find the calibrations
			List<int> calIdList = new List<int>();
			foreach (GoldfishMeasurement meas in Measurements)
			{
				// A calibration ID of 0 means none and is skipped. For example, one measurement
				// with before 3 and after 5, and another with before 5, give [3, 5].
				if (meas.CalibrationBefore != 0 && !calIdList.Contains(meas.CalibrationBefore))
				{
					calIdList.Add(meas.CalibrationBefore);
				}
				if (meas.CalibrationAfter != 0 && !calIdList.Contains(meas.CalibrationAfter))
				{
					calIdList.Add(meas.CalibrationAfter);
				}
			}

			// All Calibration rows are written before any CalibrationValue rows, so on import
			// calIdLookup already holds every calibration when the values arrive.
			foreach (int calId in calIdList)
			{
				WriteRow("Calibration", calId, MtpInfo.Filter.NONE, xml, "ID");
			}
			foreach (int calId in calIdList)
			{
				WriteValueRows("CalibrationValue", calId, new MtpInfo.Filter
				{
					Ignore =
					{
						"ID"
					}
				}, xml, "Measurement");
			}
		}

		/// <summary>
		/// Writes the measurements.
		/// </summary>
		/// <param name="xml">XML writer</param>
		private List<int> WriteMeasurements(XmlWriter xml)
		{
			List<int> idList = new List<int>();
			foreach (GoldfishMeasurement goldfishMeas in Measurements)
			{
				// IDs are kept in Measurements order, and a measurement listed twice is written
				// twice.
				idList.Add(goldfishMeas.Id);
				// Preview is dropped from exported rows, even though the import filter still
				// accepts it as binary.
				WriteRow("Measurement", goldfishMeas.Id, new MtpInfo.Filter
				{
					Binary =
					{
						"Picture",
						"VoiceTag",
						"AttachedFileData"
					},
					Ignore = 
					{
						"Preview"
					}
				}, xml, "ID");
			}
			// Value rows are written after all Measurement rows, so each new measurement ID is
			// already mapped by the time its values are read on import.
			foreach (int measId in idList)
			{
				WriteValueRows("MeasurementValue", measId, new MtpInfo.Filter
				{
					Ignore =
					{
						"ID"
					}
				}, xml, "Measurement");
			}
			return idList;
		}
	}
}
