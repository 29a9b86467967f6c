using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Xml;
using SolvoZo.Betta.Data.ImportExport;
using static SolvoZo.Betta.Data.ImportExport.MtpInfo;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Data.ImportExport
{
	/// <summary>
	/// MTP2File may be used for reading and writing MTP 2 files (which are simply GZipped XML files).
	/// </summary>
	/// <remarks>
	/// The basic format is:
	/// 
	/// &lt;NoiseToolsMTP&gt;
	///		&lt;Instrument&gt;
	///			&lt;Serial&gt;0042&lt;/Serial&gt;
	///			&lt;Type&gt;B12&lt;/Type&gt;
	///		&lt;/Instrument&gt;
	///		&lt;GroupTab&gt;
	///			&lt;ID&gt;1&lt;/ID&gt;
	///			&lt;Name&gt;Group Name&lt;/Name&gt;
	///		&lt;/GroupTab&gt;
	///		&lt;GroupLink&gt;
	///			&lt;GroupID&gt;1&lt;/GroupID&gt;
	///			&lt;Measurement&gt;1&lt;/Measurement&gt;
	///		&lt;/GroupLink&gt;
	///		&lt;Person&gt;
	///			&lt;ID&gt;1&lt;/ID&gt;
	///			&lt;Identifier&gt;U6789&lt;/Identifier&gt;
	///		&lt;/Person&gt;
	///		&lt;Place&gt;
	///			&lt;ID&gt;1&lt;/ID&gt;
	///			&lt;Name&gt;Roof&lt;/Name&gt;
	///		&lt;/Place&gt;
	///		&lt;Project&gt;
	///			&lt;ID&gt;1&lt;/ID&gt;
	///			&lt;Name&gt;Project A&lt;/Name&gt;
	///		&lt;/Project&gt;
	///		&lt;Calibration&gt;
	///			&lt;ID&gt;4&lt;/ID&gt;
	///			&lt;Serial&gt;0042&lt;/Serial&gt;
	///			&lt;Type&gt;B12&lt;/Type&gt;
	///			&lt;Name&gt;Pre Jan 2014&lt;/Name&gt;
	///			&lt;Time&gt;2014-01-02 09:25:35&lt;/Time&gt;
	///		&lt;/Calibration&gt;
	///		&lt;CalibrationValue&gt;
	///			&lt;Calibration&gt;4&lt;/Calibration&gt;
	///			&lt;Category&gt;Overall&lt;/Category&gt;
	///			&lt;Value&gt;-72.345&lt;/Value&gt;
	///			&lt;Window&gt;A&lt;/Window&gt;
	///			&lt;Bandwidth&gt;Broad&lt;/Bandwidth&gt;
	///		&lt;/CalibrationValue&gt;
	///		&lt;Measurement&gt;
	///			&lt;ID&gt;1&lt;/ID&gt;
	///			&lt;GroupID&gt;0&lt;/GroupID&gt;
	///			&lt;CalibrationBefore&gt;4&lt;/CalibrationBefore&gt;
	///			&lt;CalibrationAfter&gt;4&lt;/CalibrationAfter&gt;
	///			&lt;Instrument&gt;Falcon-000039&lt;/Instrument&gt;
	///			&lt;Name&gt;Falcon-000039_20140917_1754_1&lt;/Name&gt;
	///			&lt;Location&gt;Roof&lt;/Location&gt;
	///			&lt;Person&gt;&lt;/Person&gt;
	///			&lt;StartTime&gt;2014-09-17T17:54:03&lt;/StartTime&gt;
	///			&lt;EndTime&gt;2014-09-17T17:54:03&lt;/EndTime&gt;
	///			&lt;Duration&gt;60&lt;/Duration&gt;
	///			&lt;Expression&gt;$A&lt;/Expression&gt;
	///			&lt;THInterval&gt;10&lt;/THInterval&gt;
	///			&lt;TimeWeight&gt;F&lt;/TimeWeight&gt;
	///			&lt;FrequencyWeight&gt;A&lt;/FrequencyWeight&gt;
	///			&lt;Preview&gt;...gzipped image data...&lt;/Preview&gt;
	///			&lt;Notes&gt;&lt;/Notes&gt;
	///		&lt;/Measurement&gt;
	///		&lt;MeasurementValue&gt;
	///			&lt;Measurement&gt;1&lt;/Measurement&gt;
	///			&lt;Time&gt;17:54:05:00&lt;/Time&gt;
	///			&lt;Category&gt;$A&lt;/Category&gt;
	///			&lt;Value&gt;214.99&lt;/Value&gt;
	///			&lt;Duration&gt;0&lt;/Duration&gt;
	///			&lt;Display&gt;0&lt;/Display&gt;
	///			&lt;Start&gt;True&lt;/Start&gt;
	///			&lt;Resume&gt;False&lt;/Resume&gt;
	///		&lt;/MeasurementValue&gt;
	///		&lt;TimeHistory&gt;
	///			&lt;Measurement&gt;1&lt;/Measurement&gt;
	///			&lt;StartTime&gt;2014-9-17T17:54:02&lt;/StartTime&gt;
	///			&lt;EndTime&gt;2014-9-17&lt;/EndTime&gt;
	///			&lt;SubjectIndex&gt;1&lt;/SubjectIndex&gt;
	///			&lt;Channel&gt;Left&lt;/Channel&gt;
	///			&lt;Data&gt; ... Base64 of Data... &lt;/Data&gt;
	///		&lt;/TimeHistory&gt;
	///		&lt;THAudioMarker&gt;
	///			&lt;Measurement&gt;1&lt;/Measurement&gt;
	///			&lt;StartTime&gt;2014-09-17T17:54:04&lt;/StartTime&gt;
	///			&lt;EndTime&gt;2014-09-17T17:54:04&lt;/EndTime&gt;
	///			&lt;SubjectIndex&gt;3&lt;/SubjectIndex&gt;
	///			&lt;Channel&gt;Both&lt;/Channel&gt;
	///			&lt;Exclude&gt;False&lt;/Exclude&gt;
	///		&lt;/THAudioMarker&gt;
	///		&lt;Audio&gt;
	///			&lt;Measurement&gt;1&lt;/Measurement&gt;
	///			&lt;StartTime&gt;2014-09-17T17:54:02&lt;/StartTime&gt;
	///			&lt;EndTime&gt;2014-09-17&lt;/EndTime&gt;
	///			&lt;SubjectIndex&gt;1&lt;/SubjectIndex&gt;
	///			&lt;Path&gt;Audio/123.ns4/&lt;/Path&gt;
	///			&lt;File&gt;123-456_left.wav&lt;/File&gt;
	///			&lt;Thumbnail&gt;...gzipped image data...&lt;/Thumbnail&gt;
	///			&lt;FileSize&gt;2344&lt;/FileSize&gt;
	///		&lt;/Audio&gt;
	///	&lt;/NoiseToolsMTP&gt;
	/// 
	/// The root tag tells us what type of file we are reading. This version of the of MTP File is gzipped.
	/// Everything within the general is XMLised. The extra data added for audio files also gzipped, with each file is gzipped one after the other.
	/// </remarks>
	public class MTP2File : MtpFile
	{
		GoldfishMeasurement[] measurements;
		bool includeGroups;
		bool includeOrg;
		bool includeAudio;
		
		public MTP2File()
		{
			includeGroups = true;
			includeOrg = true;
			includeAudio = true;
		}
		
		#region Public Methods
		
		public override void DoImport(Action callback)
		{
			// Verify the file is a valid MTP file.
			if (Detect(this.fileName) != Format.NOISETOOLS_XML_GZ)
				throw new FormatException("Not a valid NoiseTools MTP file.");
			
			// Do this on another thread so the UI still responds.
			ThreadPool.QueueUserWorkItem((object foo) => {
				string tmp = null;
				GZipStream zipStream = null;
				FileStream outStream = null;
				XmlTextReader xml = null;
				try {
					// Create the path for the GZipped data to be decompresssed to.
					tmp = System.IO.Path.GetTempFileName();
					
					// Open and decompress to the temp file.
					zipStream = new GZipStream(File.OpenRead(this.fileName), CompressionMode.Decompress);
					
					// Read the first 8 bytes of the zip file to get the length of the data inside.
					byte[] length = new byte[8];
					zipStream.Read(length, 0, length.Length);
					long dataLength = BitConverter.ToInt64(length, 0);
					
					// Copy the first set of data to the decompressed file.
					outStream = File.Create(tmp);
					MTPFile.CopyFromGZip(zipStream, dataLength, outStream);
					outStream.Close();
					outStream.Dispose();
					
					// Open the XML file we have temporarlity decompressed and create lookup tables for IDs.
					xml = new XmlTextReader(File.OpenRead(tmp));
					xml.XmlResolver = null;
					
					Dictionary<int, int> lastGroupTabId = new Dictionary<int, int>();
					Dictionary<int, List<int>> groupLinks = new Dictionary<int, List<int>>();
					Dictionary<int, int> personIdLookup = new Dictionary<int, int>();
					Dictionary<int, int> placeIdLookup = new Dictionary<int, int>();
					Dictionary<int, int> projectIdLookup = new Dictionary<int, int>();
					Dictionary<int, int> lastCalibrationIdLookup = new Dictionary<int, int>();
					Dictionary<int, int> lastMeasurementIdLookup = new Dictionary<int, int>();
					
					// Move the reader to the root node.
					xml.Read();
					xml.Read();
					
					try {
						// The inserting XMLised data into the database.
						connection.Open();
						bool doExit = false;
						while (xml.Read()) {
							switch (xml.NodeType) {
								case XmlNodeType.Element: {										
									switch (xml.Name) {
											// Read and try an insert a new instrument.
										case "Instrument":
											ReadInstruments(xml.ReadSubtree());
											break;
										// Read and try an insert a new group.
										case "GroupTab":
											ReadTable(xml.ReadSubtree(), lastGroupTabId, new Filter{
									           Boolean = {"Favourite"}
								            });
											break;
										// Read and try an insert a new group link.
										case "GroupLink":
											ReadGroupLink(xml.ReadSubtree(), groupLinks);
											break;
										// Read and try an insert a new person link.
										case "Person":
											ReadTable(xml.ReadSubtree(), personIdLookup, new Filter{
									           Binary = {"Picture"}
								            });
											break;
										// Read and try an insert a new place link.
										case "Place":
											ReadTable(xml.ReadSubtree(), placeIdLookup, new Filter{
									           Binary = {"Picture"}
								            });
											break;
										// Read and try an insert a new project link.
										case "Project":
											ReadTable(xml.ReadSubtree(), projectIdLookup, new Filter{
									           Binary = {"Picture"}
								            });
											break;
										// Read and try to insert calibration data.
										case "Calibration":
											ReadTable(xml.ReadSubtree(), lastCalibrationIdLookup, new Filter{
									           Time = {"Time", "LastFactoryCal"}
								            });
											progress = 20;
											status = string.Format(Language.Importing_, Squid.Languages.Language.Calibrations);
											break;
										// Read and try to insert calibration values for the received calibration.
										case "CalibrationValue":
											ReadValueTable(xml.ReadSubtree(), lastCalibrationIdLookup, new Filter {
									           Ignore = {"ID"}
								            }, "Measurement");
											break;
										// Read received measurements.
										case "Measurement":
											ReadMeasurement(xml.ReadSubtree(), lastMeasurementIdLookup, lastGroupTabId, lastCalibrationIdLookup, personIdLookup, placeIdLookup, projectIdLookup, groupLinks, new Filter {
									           Time = {"StartTime", "EndTime"},
									           Binary = {"Picture", "Preview", "VoiceTag", "AttachedFileData"},
									           Boolean = {"Favourite", "Deleted"}
								            });
											progress = 50;
											status = string.Format(Language.Importing_, Squid.Languages.Language.Measurements);
											break;
										// Read measurement values for the received measurements.
										case "MeasurementValue":
											ReadValueTable(xml.ReadSubtree(), lastMeasurementIdLookup, new Filter {
									           Ignore = {"ID"}
								            }, "Measurement");
											break;
										// Read received TimeHistory values for the received measurements.
										case "TimeHistory":
											ReadValueTable(xml.ReadSubtree(), lastMeasurementIdLookup, new Filter {
									           Ignore = {"ID"},
									           Time = {"StartTime", "EndTime"},
									           Binary = {"Data"}
								            }, "Measurement");
											progress = 60;
											status = string.Format(Language.Importing_, Squid.Languages.Language.TimeHistory);
											break;
										// Read received THAudioMarker values for the received measurements.
										case "THAudioMarker":
											ReadValueTable(xml.ReadSubtree(), lastMeasurementIdLookup, new Filter {
									           Ignore = {"ID"},
									           Time = {"StartTime", "EndTime"},
									           Boolean = {"Exclude"}
								            }, "Measurement");
											break;
										// Read the location of the audio files we need to read.
										case "Audio":
											ReadValueTable(xml.ReadSubtree(), lastMeasurementIdLookup, new Filter {
									           Ignore = {"ID"},
									           Time = {"StartTime", "EndTime"}
								            }, "Measurement");
											break;
									}
									break;
								}
								case XmlNodeType.EndElement:
									// Determine if this is the end of the root element so we know when to stop.
									if (xml.Name == "NoiseToolsMTP")
										doExit = true;
									break;
							}
							// Break out if we have read all the MTP file.
							if (doExit)
								break;
						}
					} catch (DBException) {
						// Something went wrong while importing so stop importing.
					} finally {
						// Finally close and dispose the database connection.
						connection.Close();
						connection.Dispose();
					}
					// Close the MTP XML file.
					xml.Close();
					
					// If there were audio files, start reading in again to read the audio files at the end of the file.
					if (audioFileSizes.Count > 0) {
						progress = 80;
						status = string.Format(Language.Importing_, Goldfish.Languages.Language.Audio);
						// Copy each sequential audio file reported from the Audio table and copy it to the audio path using the correct filename.
						foreach (KeyValuePair<string, long> audioFile in audioFileSizes) {
							using (FileStream audioStream = new FileStream(audioPath+audioFile.Key, FileMode.Create, FileAccess.Write)) {
								MTPFile.CopyFromGZip(zipStream, audioFile.Value, audioStream);
							}
						}
					}
					// Close out the source zip file.
					zipStream.Close();
					zipStream.Dispose();
					// Delete the MTP uncompressed XML tempoary file.
					try {
						File.Delete(tmp);
					} catch(ArgumentException) {
					} catch (IOException) {}
				} catch(InvalidDataException) {
				} catch(IOException) {
				} catch(UnauthorizedAccessException) {
				} catch(XmlException) {
				} catch(FormatException) {
				} catch(InvalidCastException) {
				} finally {
					// Release the streams and the temporary file whether or not the import completed.
					if (outStream != null)
						outStream.Dispose();
					if (xml != null)
						xml.Close();
					if (zipStream != null)
						zipStream.Dispose();
					if (tmp != null) {
						try {
							File.Delete(tmp);
						} catch(ArgumentException) {
						} catch (IOException) {}
					}
				}
				// Perform the callback.
				callback();
			});
		}
		
		/// <summary>
		/// Reads in each measurement's preview data and the name of it.
		/// </summary>
		/// <returns>Returns a List object that is populated with MeasurementPreview instances.</returns>
		public List<MeasurementPreview> ReadPreviewInfo()
		{
			// Verify the file is a valid MTP file.
			if (Detect(this.fileName) != Format.NOISETOOLS_XML_GZ)
				throw new FormatException("Not a valid NoiseTools MTP file.");
			
			List<MeasurementPreview> previews = new List<MeasurementPreview>();
			GZipStream zipStream = null;
			
			try {
				// Create the path for the GZipped data to be decompresssed to.
				string tmp = System.IO.Path.GetTempFileName();
				
				// Open and decompress to the temp file.
				zipStream = new GZipStream(File.OpenRead(this.fileName), CompressionMode.Decompress);
				
				// Read the first 8 bytes of the zip file to get the length of the data inside.
				byte[] length = new byte[8];
				zipStream.Read(length, 0, length.Length);
				long dataLength = BitConverter.ToInt64(length, 0);
				
				// Copy the first set of data to the decompressed file.
				FileStream outStream = File.Create(tmp);
				MTPFile.CopyFromGZip(zipStream, dataLength, outStream);
				outStream.Close();
				outStream.Dispose();
				
				// Open the XML file we have temporarlity decompressed.
				XmlTextReader xml = new XmlTextReader(File.OpenRead(tmp));
				xml.XmlResolver = null;
				
				// Move the reader to the root node.
				xml.Read();
				xml.Read();

				// Read through the XML, skipping everything but the measurement elements.
				bool doExit = false;
				xml.Read();
				while (true) {
					switch (xml.NodeType) {
						case XmlNodeType.Element: {										
							switch (xml.Name) {
								case "Instrument":
								case "GroupTab":
								case "GroupLink":
								case "Person":
								case "Place":
								case "Project":
								case "Calibration":
								case "CalibrationValue":
								case "MeasurementValue":
								case "TimeHistory":
								case "THAudioMarker":
								case "Audio":
									xml.Skip();
									continue;
								case "Measurement":
									previews.Add(PreviewMeasurement(xml.ReadSubtree()));
									break;
							}
							break;
						}
						case XmlNodeType.EndElement:
							// Determine if this is the end of the root element so we know when to stop.
							if (xml.Name == "NoiseToolsMTP")
								doExit = true;
							break;
					}
					// Break out if we have read all the MTP file.
					if (doExit || !xml.Read())
						break;
				}
				
				// Close the MTP XML file.
				xml.Close();
				
				// Delete the MTP uncompressed XML tempoary file.
				try {
					File.Delete(tmp);
				} catch(ArgumentException) {
				} catch (IOException) {}
			} catch(InvalidDataException) {
			} catch(IOException) {
			} catch(UnauthorizedAccessException) {
			} finally {
				// Close out the source zip file.
				if (zipStream != null)
					zipStream.Dispose();
			}
			
			return previews;
		}
		
		/// <summary>
		/// Reads a subsection of the measurement element of an XML MTP2 file.
		/// </summary>
		/// <param name="xml">The subsection of the measurement element, do not include your own element tags.</param>
		/// <returns>Returns a MeasurementPreview instance with the basic data supplied by the element.</returns>
		MeasurementPreview PreviewMeasurement(XmlReader xml)
		{
			xml.Read();
			MeasurementPreview preview = new MeasurementPreview();
			
			// Read through the element and extract the data assuming we are inside the subsection of the mesurement element.
			string lastNode = "";
			while (xml.Read()) {
				switch (xml.NodeType) {
					case XmlNodeType.Element:
						lastNode = xml.Name;
						break;
					case XmlNodeType.Text:
						if (lastNode == "Name")
							preview.Name = xml.ReadContentAsString();
						else if (lastNode == "StartTime")
							preview.Start = xml.ReadContentAsDateTime();
						else if (lastNode == "EndTime")
							preview.End = xml.ReadContentAsDateTime();
						else if (lastNode == "Instrument")
							preview.Instrument = xml.ReadContentAsString();
						break;
				}
			}
			xml.Close();
			return preview;
		}
		
		/// <summary>
		/// Reads in a instrument element and inserts it into the database if it isn't already present.
		/// </summary>
		/// <param name="xml">The subsection of the instrument element, do not include your own element tags.</param>
		void ReadInstruments(XmlReader xml)
		{
			xml.Read();
			
			// Read in the instrument XML element.
			string serial = null;
			string type = null;
			string lastNode = "";
			
			while (xml.Read()) {
				switch (xml.NodeType) {
					case XmlNodeType.Element:
						lastNode = xml.Name;
						break;
					case XmlNodeType.Text:
						switch (lastNode) {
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
			xml.Close();
			
			// Insert the data into the database if it isn't already present.
			try {
				DBCommand dbCmd = new DBCommand();
				dbCmd.CommandText = "SELECT * FROM Instrument WHERE Serial = @Serial";
				dbCmd.AddParameter("@Serial", serial);
				using (DBReader dbReader = connection.ExecuteReader(dbCmd)) {
					if (!dbReader.HasRows()) {
						dbCmd = new DBCommand();
						dbCmd.CommandText = "INSERT INTO Instrument (Serial, Type)";
						dbCmd.CommandText += " VALUES (@Serial, @Type)";
						dbCmd.AddParameter("@Serial", serial);
						dbCmd.AddParameter("@Type", type);
						connection.Execute(dbCmd);
					}
				}
			} catch(DBException) {
			}
		}
		
		/// <summary>
		/// Reads in a table element that is not the measurement one and inserts it into the database, tracking the ID of the inserted value.
		/// </summary>
		/// <param name="xml">The subsection of the table element, do not include your own element tags.</param>
		/// <param name="idLookup">A lookup table that uses the last inserted ID as a key with the currently inserted ID as the value.</param>
		void ReadTable(XmlReader xml, Dictionary<int, int> idLookup, Filter filter)
		{
			xml.Read();
			string tableName = xml.Name;
			
			// Build the INSERT statement from the XML tags and their values.
			string names = "", values = "";
			DBCommand dbCmd = new DBCommand();
			string lastNode = "";
			int id = 0;
			bool validColumns = true;
			
			while (xml.Read()) {
				switch (xml.NodeType) {
					case XmlNodeType.Element:
						lastNode = xml.Name;
						if (!IsColumnName(lastNode))
							validColumns = false;
						if (lastNode != "ID" && !xml.IsEmptyElement) {
							names += lastNode+",";
							values += "@"+lastNode+",";
						}
						break;
					case XmlNodeType.Text:
						if (lastNode == "ID")
							id = xml.ReadContentAsInt();
						else if (filter.Time.Contains(lastNode))
							dbCmd.AddParameter("@"+lastNode, xml.ReadContentAsDateTime());
						else if (filter.Binary.Contains(lastNode))
							ReadBinary(xml, dbCmd, lastNode);
						else if (filter.Boolean.Contains(lastNode))
							dbCmd.AddParameter("@"+lastNode, xml.ReadContentAsBoolean());
						else
							dbCmd.AddParameter("@"+lastNode, xml.ReadContentAsObject());
						break;
					case XmlNodeType.EndElement:
						if (!dbCmd.Parameters.Contains("@"+lastNode))
							dbCmd.AddParameter("@"+lastNode, "");
						break;
				}
			}
			xml.Close();
			
			// Attempt to match the person, place or project if one is present and don't insert an identical one.
			bool insert = true;
			if (tableName == "Person") {
				// Try a match with the query.
				try {
					DBCommand query = new DBCommand();
					query.CommandText = "SELECT ID FROM Person WHERE Identifier = @Identifier AND FirstNames = @FirstNames AND LastName = @LastName";
					query.Parameters = dbCmd.Parameters;
					using (DBReader dbReader = connection.ExecuteReader(query)) {
						if (dbReader.HasRows() && dbReader.Read()) {
							idLookup.Add(id, dbReader.GetInt(0));
							insert = false;
						}
					}
				} catch(DBException) {
				} catch(ArgumentException) {}
			} else if (tableName == "Place") {
				// Try a match with the query.
				try {
					DBCommand query = new DBCommand();
					query.CommandText = "SELECT ID FROM Place WHERE Name = @Name AND Building = @Building AND Site = @Site";
					query.Parameters = dbCmd.Parameters;
					using (DBReader dbReader = connection.ExecuteReader(query)) {
						if (dbReader.HasRows() && dbReader.Read()) {
							idLookup.Add(id, dbReader.GetInt(0));
							insert = false;
						}
					}
				} catch(DBException) {
				} catch(ArgumentException) {}
			} else if (tableName == "Project") {
				// Try a match with the query.
				try {
					DBCommand query = new DBCommand();
					query.CommandText = "SELECT ID FROM Project WHERE Name = @Name";
					query.Parameters = dbCmd.Parameters;
					using (DBReader dbReader = connection.ExecuteReader(query)) {
						if (dbReader.HasRows() && dbReader.Read()) {
							idLookup.Add(id, dbReader.GetInt(0));
							insert = false;
						}
					}
				} catch(DBException) {
				} catch(ArgumentException) {}
			}
			
			// If we didn't match the identical record, insert it recording its inserted ID.
			if (insert && validColumns) {
				// Complete the SQL for the INSERT and execute it.
				dbCmd.CommandText = "INSERT INTO "+tableName+" ("+names.TrimEnd(',')+")";
				dbCmd.CommandText += " VALUES ("+values.TrimEnd(',')+")";
				
				try {
					connection.Execute(dbCmd);
				} catch(DBException) {
					// The row was not inserted so there is no identifier to track.
					return;
				}
				
				// If this was the root table, track inserted ID compared to current document ID.
				if (idLookup != null && id != 0)
					{
						try {
							int newId = connection.GetLastIdentifier();
							idLookup.Add(id, newId);
						} catch(DBException) {
						} catch(ArgumentException) {}
					}
			}
		}
		
		/// <summary>
		/// Checks that an element name can be used as a column name in generated SQL.
		/// </summary>
		/// <param name="name">The element name.</param>
		/// <returns>True if the name only holds letters, digits and underscores and does not start with a digit.</returns>
		static bool IsColumnName(string name)
		{
			if (string.IsNullOrEmpty(name) || !(char.IsLetter(name[0]) || name[0] == '_'))
				return false;
			foreach (char c in name)
				if (!char.IsLetterOrDigit(c) && c != '_')
					return false;
			return true;
		}
		
		/// <summary>
		/// Read a group link element.
		/// </summary>
		/// <param name="xml">The group link element subsection, do not include your own element tags.</param>
		/// <param name="groupLinks">A lookup table that will be modified to have the group ID as the key, with measurement IDs as value.</param>
		void ReadGroupLink(XmlReader xml, Dictionary<int, List<int>> groupLinks)
		{
			xml.Read();
			
			// Read in the tag data.
			string lastNode = "";
			int groupLinkId = 0;
			int groupLinkMeasurementId = 0;
			while (xml.Read()) {
				switch (xml.NodeType) {
					case XmlNodeType.Element:
						lastNode = xml.Name;
						break;
					case XmlNodeType.Text:
						if (lastNode == "GroupID")
							groupLinkId = xml.ReadContentAsInt();
						else if (lastNode == "Measurement")
							groupLinkMeasurementId = xml.ReadContentAsInt();
						break;
				}
			}
			xml.Close();
			
			// Add the measurement the group link was associated to the group to the lookup table.
			if (groupLinks != null && groupLinkId != 0 && groupLinkMeasurementId != 0) {
				if (!groupLinks.ContainsKey(groupLinkId))
					groupLinks.Add(groupLinkId, new List<int>());
				groupLinks[groupLinkId].Add(groupLinkMeasurementId);
			}
		}
		
		/// <summary>
		/// Reads in a measurement tag from the received XML and appropriately externally links it before insertion.
		/// </summary>
		/// <param name="xml">The subsection of the table element, do not include your own element tags.</param>
		/// <param name="idLookup">A lookup table that uses the last inserted ID as a key with the currently inserted ID as the value.</param>
		/// <param name="groupIdLookup">A lookup table that uses the last inserted Group ID as a key with the currently inserted Group ID as the value.</param>
		/// <param name="calIdLookup">Calibration ID lookup similar to idLookup.</param>
		/// <param name="personIdLookup">Person ID lookup similar to idLookup.</param>
		/// <param name="placeIdLookup">Place ID lookup similar to idLookup.</param>
		/// <param name="projectIdLookup">Project ID lookup similar to idLookup.</param>
		/// <param name="groupLinks">A lookup table that will be modified to have the group ID as the key, with measurement IDs as value.</param>
		void ReadMeasurement(XmlReader xml,  Dictionary<int, int> idLookup,  Dictionary<int, int> groupIdLookup,  Dictionary<int, int> calIdLookup,  Dictionary<int, int> personIdLookup,  Dictionary<int, int> placeIdLookup,  Dictionary<int, int> projectIdLookup,  Dictionary<int, List<int>> groupLinks, Filter filter)
		{
			xml.Read();
			string tableName = xml.Name;
			
			// Build the insert statement from each of the element tags which represent a column name of the table.
			string names = "", values = "";
			DBCommand dbCmd = new DBCommand();
			string lastNode = "";
			int id = 0, groupId = 0, calBeforeId = 0, calAfterId = 0, personId = 0, placeId = 0, projectId = 0;
			bool validColumns = true;
			
			while (xml.Read()) {
				switch (xml.NodeType) {
					case XmlNodeType.Element:
						lastNode = xml.Name;
						if (!IsColumnName(lastNode))
							validColumns = false;
						if (lastNode != "ID" && lastNode != "GroupID" && !xml.IsEmptyElement) {
							names += lastNode+",";
							values += "@"+lastNode+",";
						}
						break;
					case XmlNodeType.Text:
						if (lastNode == "ID")
							id = xml.ReadContentAsInt();
						else if (lastNode == "GroupID")
							groupId = xml.ReadContentAsInt();
						else if (lastNode == "Person")
							personId = xml.ReadContentAsInt();
						else if (lastNode == "Place")
							placeId = xml.ReadContentAsInt();
						else if (lastNode == "Project")
							projectId = xml.ReadContentAsInt();
						else if (lastNode == "CalibrationBefore")
							calBeforeId = xml.ReadContentAsInt();
						else if (lastNode == "CalibrationAfter")
							calAfterId = xml.ReadContentAsInt();
						else if (lastNode == "LastUsed")
							dbCmd.AddParameter("@"+lastNode, DateTime.Now);
						else if (filter.Time.Contains(lastNode))
							dbCmd.AddParameter("@"+lastNode, xml.ReadContentAsDateTime());
						else if (filter.Binary.Contains(lastNode))
							ReadBinary(xml, dbCmd, lastNode);
						else if (filter.Boolean.Contains(lastNode))
							dbCmd.AddParameter("@"+lastNode, xml.ReadContentAsBoolean());
						else
							dbCmd.AddParameter("@"+lastNode, xml.ReadContentAsObject());
						break;
					case XmlNodeType.EndElement:
						if (!dbCmd.Parameters.Contains("@"+lastNode))
							dbCmd.AddParameter("@"+lastNode, "");
						break;
				}
			}
			xml.Close();
			
			// Do not build SQL from element names that are not plain column names.
			if (!validColumns)
				return;
			
			// Build the statement and link the measurement record to other records using the lookup tables.
			dbCmd.CommandText = "INSERT INTO "+tableName+" ("+names.TrimEnd(',')+")";
			dbCmd.CommandText += " VALUES ("+values.TrimEnd(',')+")";
			if (calBeforeId != 0 && calIdLookup.ContainsKey(calBeforeId))
				dbCmd.AddParameter("@CalibrationBefore", calIdLookup[calBeforeId]);
			else
				dbCmd.AddParameter("@CalibrationBefore", null);
			
			if (calAfterId != 0 && calIdLookup.ContainsKey(calAfterId))
				dbCmd.AddParameter("@CalibrationAfter", calIdLookup[calAfterId]);
			else
				dbCmd.AddParameter("@CalibrationAfter", null);
			

			if (personId != 0 && personIdLookup.ContainsKey(personId))
				dbCmd.AddParameter("@Person", personIdLookup[personId]);
			else
				dbCmd.AddParameter("@Person", null);
		
			if (placeId != 0 && placeIdLookup.ContainsKey(placeId))
				dbCmd.AddParameter("@Place", placeIdLookup[placeId]);
			else
				dbCmd.AddParameter("@Place", null);
		
			if (projectId != 0 && projectIdLookup.ContainsKey(projectId))
				dbCmd.AddParameter("@Project", projectIdLookup[projectId]);
			else
				dbCmd.AddParameter("@Project", null);
		
			// Try the insert but if it fails, do not track this measurement ID (it will never match anything).
			try {
				connection.Execute(dbCmd);
			} catch(DBException) {
				return;
			}
			
			// Record inserted ID.
			int newId = 0;
			try {
				newId = connection.GetLastIdentifier();
				idLookup.Add(id, newId);
			} catch(DBException) {
			} catch(ArgumentException) {}
			
			// Try to match the measurement with a group using the group lookup table. If the measurement has no direct link, search links to find one.
			if (groupId == 0)
				foreach (KeyValuePair<int, List<int>> group in groupLinks) {
					foreach (int meas in group.Value) {
						if (meas == id) {
							groupId = group.Key;
							break;
						}
					}
					if (groupId != 0)
						break;
				}
			
			// If we found a group link, insert the link.
			if (groupIdLookup.ContainsKey(groupId) && newId != 0) {
				groupId = groupIdLookup[groupId];
				DBCommand groupCmd = new DBCommand();
				groupCmd.CommandText = "INSERT INTO GroupLink (GroupID, Measurement)";
				groupCmd.CommandText += " VALUES (@GroupId, @MeasId)";
				groupCmd.AddParameter("@GroupId", groupId);
				groupCmd.AddParameter("@MeasId", newId);
				try {
					connection.Execute(groupCmd);
				} catch(DBException) {
				}
			}
		}
		
		/// <summary>
		/// Required parameters for export.
		/// </summary>
		public override string[] ExportProperties
		{
			get {
				return new string[] {"FileName", "Database", "Measurements", "IncludeGroup", "IncludeOrg", "IncludeAudio", "AudioPath"};
			}
		}
		
		/// <summary>
		/// Sets up the data that will be used to produce the output file.
		/// </summary>
		/// <param name="properties">Data, based on the parameters specified in ExportProperties.</param>
		public override void SetupExport(System.Collections.IDictionary properties)
		{
			try {
				if (properties["FileName"] is string)
					this.fileName = (string)properties["FileName"];
				if (properties["Database"] is DBConnection)
					this.connection = (DBConnection)properties["Database"];
				if (properties["Measurements"] is GoldfishMeasurement[])
					this.measurements = (GoldfishMeasurement[])properties["Measurements"];
				if (properties["IncludeGroup"] is bool)
					this.includeGroups = (bool)properties["IncludeGroup"];
				if (properties["IncludeOrg"] is bool)
					this.includeOrg = (bool)properties["IncludeOrg"];
				if (properties["IncludeAudio"] is bool)
					this.includeAudio = (bool)properties["IncludeAudio"];
				if (properties["AudioPath"] is string)
					this.audioPath = (string)properties["AudioPath"];
				
				if (fileName != null && measurements != null && connection != null && audioPath != null)
					return;
			} catch (FormatException) {
			} catch (OverflowException) {}
			
			throw new ArgumentNullException("required parameter not set");
		}
		
		/// <summary>
		/// Performs the export.
		/// </summary>
		/// <remarks>
		/// The export is performed on a seperate thread using a ThreadPool thread.
		/// But we must execute the callback function so the calling class knows 
		/// when we are complete.
		/// </remarks>
		/// <param name="callback">Callback function to be executed once export is complete.</param>
		public override void DoExport(Action callback)
		{
			// Open up a thread to do the export process so we don't delay the calling thread.
			ThreadPool.QueueUserWorkItem((object foo) => {
				// Create temporary file for the MTP file's XML to go in.
				string tmp = System.IO.Path.GetTempFileName();
				
				// Create the base for the XML MTP documeent.
				XmlWriter xml = XmlWriter.Create(tmp);
				xml.WriteStartDocument();
				xml.WriteStartElement("NoiseToolsMTP");
				
				bool exportFailed = false;
				// Export instruments, groups, person, place, project and calibration data.
				try {
					// Open the connection inside the try and catch everything incase of an import failure.
					connection.Open();
					
					// Ouptut basic data.
					status = string.Format(Language.Exporting_, Squid.Languages.Language.Instruments);
					progress = 0;
					WriteInstruments(xml);
					progress = 5;
					
					// Export group and subsequently group links (which requires the measurement IDs from the measuement writing below).
					if (includeGroups) {
						status = string.Format(Language.Exporting_, Squid.Languages.Language.Groups);
						WriteGroups(xml);
					}
					
					// Export person, place and project.
					if (includeOrg) {
						status = string.Format(Language.Exporting_, Goldfish.Languages.Language.People);
						WritePeople(xml);
						status = string.Format(Language.Exporting_, Goldfish.Languages.Language.Places);
						WritePlaces(xml);
						status = string.Format(Language.Exporting_, Goldfish.Languages.Language.Projects);
						WriteProjects(xml);
					}
					
					// Export calibration as measurements rely on it.
					progress = 20;
					status = string.Format(Language.Exporting_, Squid.Languages.Language.Calibrations);
					WriteCalibrations(xml);
					
					// Export the measurement data.
					progress = 30;
					status = string.Format(Language.Exporting_, Squid.Languages.Language.Measurements);
					List<int> measurementIDs = WriteMeasurements(xml);
					
					// Export measurement value and time history.
					progress = 60;
					status = string.Format(Language.Exporting_, Squid.Languages.Language.TimeHistory);
					foreach (int measId in measurementIDs)
						WriteValueRows("TimeHistory", measId, new Filter {
						               Ignore = {"ID"},
						               Binary = {"Data"}
						}, xml, "Measurement");
					
					foreach (int measId in measurementIDs)
						WriteValueRows("THAudioMarker", measId, new Filter {
						               Ignore = {"ID"}
						}, xml, "Measurement");
					
					// Export audio details.
					if (includeAudio) {
						progress = 80;
						status = string.Format(Language.Exporting_, Goldfish.Languages.Language.Audio);
						foreach (int measId in measurementIDs)
							WriteValueRows("Audio", measId, new Filter {
							               Ignore = {"ID", "Thumbnail"}
							}, xml, "Measurement");
					}
				} catch(DBException) {
					exportFailed = true;
				} finally {
					// Disconnect and remove the database connection.
					connection.Close();
					connection.Dispose();
				}

				// Terminates and Save the XML file
				xml.WriteEndElement();
				xml.WriteEndDocument();
				xml.Flush();
				xml.Close();
				
				// Compress and attach any audio files to the decompressed XML MTP and save it as the MTP file.
				GZipStream zipStream = null;
				FileStream xmlStream = null;
				if (exportFailed) {
					progress = 0;
					status = "Error: Database error, export aborted.";
				} else try {
					zipStream = new GZipStream(File.Create(fileName), CompressionMode.Compress);
					
					// Read the original uncompressed XML file and copy it to the zip file.
					xmlStream = File.OpenRead(tmp);
					// Write a little-endian Int64 that tells the import how long the first stream of data is.
					byte[] length = System.BitConverter.GetBytes(xmlStream.Length);
					zipStream.Write(length, 0, length.Length);
					MTPFile.CopyToGZip(xmlStream, zipStream);
					xmlStream.Close();
					xmlStream.Dispose();
					
					// Flush the data.
					zipStream.Flush();
					
					// If we are including Audio, copy the audio files raw to the GZip stream.
					if (includeAudio && audioFiles.Count > 0)
						foreach (string file in audioFiles) {
							using (FileStream baseStream = new FileStream(file, FileMode.Open, FileAccess.Read)) {
								MTPFile.CopyToGZip(baseStream, zipStream);
							}
						}
					
					// Flush the compressed file and close and dispose of the GZipStream.
					zipStream.Flush();
					zipStream.Close();
					zipStream.Dispose();
					progress = 100;
					status = Squid.Languages.Language.Complete;
				} catch(InvalidDataException) {
					progress = 0;
					status = "Error: File too large, export aborted.";
					System.Threading.Thread.Sleep(10000);
				} catch(IOException) {
					progress = 0;
					status = "Error: File could not be written, export aborted.";
				} catch(UnauthorizedAccessException) {
					progress = 0;
					status = "Error: File could not be written, export aborted.";
				} finally {
					if (xmlStream != null)
						xmlStream.Dispose();
					if (zipStream != null) {
						try {
							zipStream.Dispose();
						} catch(IOException) {
						}
					}
				}
				// Delete the MTP uncompressed XML tempoary file.
				try {
					File.Delete(tmp);
				} catch(ArgumentException) {
				} catch (IOException) {
				}
				
				// Do the completed callback.
				callback();
			});
		}
		
		void WriteInstruments(XmlWriter xml)
		{
			List<string> serials = new List<string>();
			
			// Get a list of serial numbers we have linked to measurements.
			foreach (GoldfishMeasurement measurement in measurements) {
				try {
					if (!serials.Contains(measurement.Instrument))
						serials.Add(measurement.Instrument);
				} catch (NullReferenceException) {
				}
			}
			
			// Export each matching instrument.
			foreach (string serial in serials) {
				try {
					DBCommand dbCmd = new DBCommand();
					dbCmd.CommandText = "SELECT Serial, Type FROM Instrument WHERE Serial = @Instrument";
					dbCmd.AddParameter("@Instrument", serial);
					DBReader dbReader = connection.ExecuteReader(dbCmd);
					
					if (dbReader.Read()) {
						xml.WriteStartElement("Instrument");
						for (int columnId=0; columnId < dbReader.ColumnCount; columnId++) {
							xml.WriteStartElement(dbReader.GetName(columnId));
							object val = dbReader[columnId];
							if (val != null)
								xml.WriteValue(val);
							xml.WriteEndElement();
						}
						xml.WriteEndElement();
					}
					
					dbReader.Close();
					dbReader.Dispose();
				} catch(DBException) {
				}
			}
		}
		
		void WriteGroups(XmlWriter xml)
		{
			// Create a list of unqiue groups linked to measurements.
			List<GoldfishGroup> linkedGroups = new List<GoldfishGroup>();
			{
				List<GoldfishGroup> groups = new List<GoldfishGroup>();
				foreach (GoldfishMeasurement measurement in measurements)
					if (measurement != null && measurement.Groups != null && measurement.Groups.Count > 0)
						groups.AddRange(measurement.Groups);
				foreach (GoldfishGroup group in groups)
					if (group != null && !linkedGroups.Contains(group))
						linkedGroups.Add(group);
			}
			
			// Export each group and its links.
			foreach (GoldfishGroup group in linkedGroups) {
				base.WriteRow("GroupTab", group.Id, Filter.NONE, xml, "ID");
				base.WriteValueRows("GroupLink", group.Id, Filter.NONE, xml, "GroupID");
			}
		}
		
		void WritePeople(XmlWriter xml)
		{
			// Create a list of unqiue person records linked to measurements.
			List<Person> people = new List<Person>();
			foreach (GoldfishMeasurement measurement in measurements)
				if (measurement.Person != null && !people.Contains(measurement.Person))
					people.Add(measurement.Person);
			
			// Export each person.
			foreach (Person person in people) {
				base.WriteRow("Person", person.Id, new Filter {
				              Binary = { "Picture" }
				}, xml, "ID");
			}
		}
		
		void WritePlaces(XmlWriter xml)
		{
			// Create a list of unqiue place records linked to measurements.
			List<Place> places = new List<Place>();
			foreach (GoldfishMeasurement measurement in measurements)
				if (measurement.Place != null && !places.Contains(measurement.Place))
					places.Add(measurement.Place);
			
			// Export each place.
			foreach (Place place in places) {
				base.WriteRow("Place", place.Id, new Filter {
				              Binary = { "Picture" }
				}, xml, "ID");
			}
		}
		
		void WriteProjects(XmlWriter xml)
		{
			// Create a list of unqiue project records linked to measurements.
			List<Project> projs = new List<Project>();
			foreach (GoldfishMeasurement measurement in measurements)
				RecursiveAddProject(projs, measurement.Project);
			
			// Export each project.
			foreach (Project proj in projs) {
				base.WriteRow("Project", proj.Id, new Filter {
				              Binary = { "Picture" }
				}, xml, "ID");
			}
		}
		
		static void RecursiveAddProject(List<Project> projects, Project proj)
		{
			if (proj != null && !projects.Contains(proj)) {
				projects.Add(proj);
				RecursiveAddProject(projects, proj.Parent);
			}
		}
		
		void WriteCalibrations(XmlWriter xml)
		{
			// Create a list of unqiue calibration records linked to measurements.
			List<int> cals = new List<int>();
			foreach (GoldfishMeasurement measurement in measurements) {
				if (measurement.CalibrationBefore != 0 && !cals.Contains(measurement.CalibrationBefore))
					cals.Add(measurement.CalibrationBefore);
				if (measurement.CalibrationAfter != 0 && !cals.Contains(measurement.CalibrationAfter))
					cals.Add(measurement.CalibrationAfter);
			}
			
			// Export each calibration.
			foreach (int cal in cals) {
				base.WriteRow("Calibration", cal, Filter.NONE, xml, "ID");
			}
			foreach (int cal in cals) {
				base.WriteValueRows("CalibrationValue", cal, new Filter {
				                    Ignore = { "ID" }
				}, xml, "Measurement");
			}
		}
		
		List<int> WriteMeasurements(XmlWriter xml)
		{
			List<int> measurementIDs = new List<int>();
			
			// Export each measurement.
			foreach (GoldfishMeasurement measurement in measurements) {
				measurementIDs.Add(measurement.Id);
				base.WriteRow("Measurement", measurement.Id, new Filter {
				              Binary = { "Picture", "VoiceTag", "AttachedFileData" },
				              Ignore = { "Preview" }
				}, xml, "ID");
			}
			foreach (int measurementId in measurementIDs) {
				base.WriteValueRows("MeasurementValue", measurementId, new Filter {
				                    Ignore = { "ID" }
				}, xml, "Measurement");
			}
			
			return measurementIDs;
		}
		#endregion
		
		#region Public Classes
	
		/// <summary>
		/// Stores the preview details of a remote MTP2 file.
		/// </summary>
		public class MeasurementPreview
		{
			string measName;
			DateTime start;
			DateTime end;
			string instrument;
			
			/// <summary>
			/// Name of the measurement.
			/// </summary>
			public string Name {
				get { return measName; }
				set { measName = value; }
			}
			
			/// <summary>
			/// Measurement Start Time.
			/// </summary>
			public DateTime Start {
				get { return start; }
				set { start = value; }
			}
			
			/// <summary>
			/// Measurement End Time.
			/// </summary>
			public DateTime End {
				get { return end; }
				set { end = value; }
			}
			
			/// <summary>
			/// Serial number of instrument.
			/// </summary>
			public string Instrument {
				get { return instrument; }
				set { instrument = value; }
			}

			/// <summary>
			/// Duration of measurement.
			/// </summary>
			public TimeSpan Duration {
				get { return end-start; }
			}
			
		}
		#endregion
	}
}
