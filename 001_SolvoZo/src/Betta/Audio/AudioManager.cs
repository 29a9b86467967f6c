using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Audio
{
	/// <summary>
	/// The audio store of a database: the wave files of its audio snippets (rows of the Audio
	/// table, which name the file). Where they are kept is the database's "AudioStorage" setting
	/// (Info table): loose files in the program's audio folder (Internal, when nothing is set) or in
	/// a shared folder, or one archive file (.crnta, a zip file, compressed or not) beside the
	/// database or anywhere else. Open before use and Close after.
	/// </summary>
	public class AudioManager
	{
		public enum AudioStorageMode
		{
			/// <summary>Loose files in the program's audio folder; the setting is not stored yet.</summary>
			Internal = 0,
			/// <summary>Loose files in a folder that several databases may share.</summary>
			SharedFolder = 1,
			Shared = SharedFolder,
			/// <summary>One archive file beside the database, named after it (.crnta).</summary>
			LinkedToDatabase = 2,
			Linked = LinkedToDatabase,
			NtaFile = LinkedToDatabase,
			/// <summary>One archive file at a chosen path.</summary>
			SingleFile = 3,
			Full = SingleFile,
		}

		/// <summary>
		/// The "AudioStorage" setting of a database: the mode, where the audio is and whether the
		/// archive is compressed. ToString gives the stored form, Parse reads it.
		/// </summary>
		public class AMSettings
		{
			public AudioStorageMode Mode { get; set; }

			public string Path { get; set; }

			public bool IsCompressed { get; set; }

			/// <summary>
			/// True for the modes that keep the audio in one archive file.
			/// </summary>
			public bool IsArchive
			{
				get { return Mode == AudioStorageMode.LinkedToDatabase || Mode == AudioStorageMode.SingleFile; }
			}

			/// <summary>
			/// Reads a stored setting. Nothing stored (or a setting that cannot be read) means the
			/// program's audio folder. The archive linked to a database is always the one beside
			/// it, so it follows the database when that is moved.
			/// </summary>
			public static AMSettings Parse(string info, string audioPath, string databaseFile)
			{
				AMSettings settings = new AMSettings() { Mode = AudioStorageMode.Internal, Path = audioPath };
				if (!string.IsNullOrEmpty(info))
				{
					foreach (string part in info.Split(';'))
					{
						int equals = part.IndexOf('=');
						if (equals < 0)
							continue;
						string name = part.Substring(0, equals);
						string value = part.Substring(equals + 1);
						AudioStorageMode mode;
						bool compressed;
						if (name == "Mode" && Enum.TryParse(value, out mode))
							settings.Mode = mode;
						else if (name == "Compressed" && bool.TryParse(value, out compressed))
							settings.IsCompressed = compressed;
						else if (name == "Path" && value.Length > 0)
							settings.Path = value;
					}
				}
				if (settings.Mode == AudioStorageMode.LinkedToDatabase && !string.IsNullOrEmpty(databaseFile))
					settings.Path = LinkedPath(databaseFile);
				return settings;
			}

			public override string ToString()
			{
				return string.Format(CultureInfo.InvariantCulture, "Mode={0};Compressed={1};Path={2}", Mode, IsCompressed, Path);
			}
		}

		private readonly string audioPath;
		private readonly DBConnection database;
		private AMSettings settings;
		private ZipArchive archive;
		private bool archiveWritable;

		/// <param name="audioPath">The program's audio folder.</param>
		/// <param name="database">The database whose audio this is; only its setting is read.</param>
		public AudioManager(string audioPath, DBConnection database)
		{
			this.audioPath = audioPath;
			this.database = database;
		}

		public AMSettings Settings
		{
			get
			{
				if (settings == null)
					settings = ReadSettings(database, audioPath);
				return settings;
			}
		}

		/// <summary>
		/// Reads the setting of the store (and opens an archive store for reading).
		/// </summary>
		public void Open()
		{
			settings = ReadSettings(database, audioPath);
			if (Settings.IsArchive && archive == null && File.Exists(Settings.Path))
				OpenArchive(false);
		}

		public void Close()
		{
			if (archive != null)
			{
				archive.Dispose();
				archive = null;
			}
		}

		/// <summary>
		/// Copies an audio file into the store under its file name (an existing one is replaced).
		/// </summary>
		public void Add(string file)
		{
			if (Settings.IsArchive)
			{
				if (archive == null || !archiveWritable)
					OpenArchive(true);
				string name = Path.GetFileName(file);
				ZipArchiveEntry old = archive.GetEntry(name);
				if (old != null)
					old.Delete();
				archive.CreateEntryFromFile(file, name, Settings.IsCompressed ? CompressionLevel.Optimal : CompressionLevel.NoCompression);
			}
			else
			{
				Directory.CreateDirectory(Settings.Path);
				File.Copy(file, Path.Combine(Settings.Path, Path.GetFileName(file)), true);
			}
		}

		/// <summary>
		/// True when the store holds the snippet's audio.
		/// </summary>
		public bool Exists(AudioSnippet snippet)
		{
			if (snippet == null || string.IsNullOrEmpty(snippet.FileName))
				return false;
			if (Settings.IsArchive)
				return archive != null && archive.GetEntry(Path.GetFileName(snippet.FileName)) != null;
			return File.Exists(Path.Combine(Settings.Path, Path.GetFileName(snippet.FileName)));
		}

		/// <summary>
		/// Opens the snippet's audio as a stream of type T. Audio in an archive is unpacked, to a
		/// temporary file (deleted when the stream is disposed) when useTempFile is set, which suits
		/// long recordings, else into memory.
		/// </summary>
		public T GetStream<T>(AudioSnippet snippet, bool useTempFile) where T : WaveStream, new()
		{
			T stream = new T();
			stream.Open(OpenAudio(snippet.FileName, useTempFile));
			return stream;
		}

		/// <summary>
		/// Writes the snippet's audio to a file.
		/// </summary>
		public void Export(AudioSnippet snippet, string fileName)
		{
			using (Stream audio = OpenAudio(snippet.FileName, false))
			using (FileStream output = new FileStream(fileName, FileMode.Create, FileAccess.Write))
				audio.CopyTo(output);
		}

		private Stream OpenAudio(string fileName, bool useTempFile)
		{
			string name = Path.GetFileName(fileName);
			if (!Settings.IsArchive)
				return new FileStream(Path.Combine(Settings.Path, name), FileMode.Open, FileAccess.Read, FileShare.Read);

			if (archive == null)
				OpenArchive(false);
			ZipArchiveEntry entry = archive.GetEntry(name);
			if (entry == null)
				throw new FileNotFoundException("The audio store holds no " + name, name);
			Stream copy = useTempFile
				? (Stream)new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose)
				: new MemoryStream();
			using (Stream source = entry.Open())
				source.CopyTo(copy);
			copy.Position = 0;
			return copy;
		}

		private void OpenArchive(bool writable)
		{
			Close();
			if (writable)
			{
				string folder = Path.GetDirectoryName(Path.GetFullPath(Settings.Path));
				Directory.CreateDirectory(folder);
				archive = ZipFile.Open(Settings.Path, ZipArchiveMode.Update);
			}
			else
			{
				if (!File.Exists(Settings.Path))
					throw new FileNotFoundException("The audio store is missing", Settings.Path);
				archive = ZipFile.OpenRead(Settings.Path);
			}
			archiveWritable = writable;
		}

		private static AMSettings ReadSettings(DBConnection database, string audioPath)
		{
			return AMSettings.Parse(database.GetInfo("AudioStorage"), audioPath, database.DatabaseFile);
		}

		/// <summary>
		/// The archive linked to a database: beside it, with its name and the .crnta extension.
		/// </summary>
		private static string LinkedPath(string databaseFile)
		{
			return Path.Combine(Path.GetDirectoryName(databaseFile) ?? "", Path.GetFileNameWithoutExtension(databaseFile) + ".crnta");
		}

		/// <summary>
		/// Stores the setting in a database and makes its store (an empty archive for the archive
		/// modes).
		/// </summary>
		public static void Create(AMSettings settings, DBConnection database)
		{
			DBCommand delete = new DBCommand("DELETE FROM Info WHERE Name = @Name");
			delete.AddParameter("@Name", "AudioStorage");
			database.Execute(delete);
			DBCommand insert = new DBCommand("INSERT INTO Info (Name, Value) VALUES (@Name, @Value)");
			insert.AddParameter("@Name", "AudioStorage");
			insert.AddParameter("@Value", settings.ToString());
			database.Execute(insert);

			if (settings.IsArchive)
			{
				if (!File.Exists(settings.Path))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(settings.Path)));
					using (ZipFile.Open(settings.Path, ZipArchiveMode.Create))
					{
					}
				}
			}
			else if (!string.IsNullOrEmpty(settings.Path))
			{
				Directory.CreateDirectory(settings.Path);
			}
		}

		/// <summary>
		/// Moves a database's audio to another store: every file that its Audio table names is
		/// copied from the old store to the new one, then the new setting is stored (with the
		/// connection closed after). An old archive
		/// is deleted; files in an old folder stay, as other databases may share it. Progress goes
		/// from 0 to 100.
		/// </summary>
		public static void ChangeMode(AMSettings oldSettings, AMSettings newSettings, DBConnection database, Action<double> progress)
		{
			List<string> files = new List<string>();
			try
			{
				database.Open();
				using (DBReader reader = database.ExecuteReader(new DBCommand("SELECT FileName FROM Audio")))
				{
					while (reader.Read())
					{
						object name = reader[0];
						if (name is string && ((string)name).Length > 0)
							files.Add(Path.GetFileName((string)name));
					}
				}
			}
			finally
			{
				database.Close();
			}
			files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

			AudioManager from = new AudioManager(oldSettings.Path, database) { settings = oldSettings };
			AudioManager to = new AudioManager(newSettings.Path, database) { settings = newSettings };
			bool sameArchive = oldSettings.IsArchive && newSettings.IsArchive
				&& string.Equals(Path.GetFullPath(oldSettings.Path), Path.GetFullPath(newSettings.Path), StringComparison.OrdinalIgnoreCase);
			string temp = Path.Combine(Path.GetTempPath(), "audio-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(temp);
			try
			{
				// The files are taken out first, so an archive can be written again in its own place.
				List<string> copies = new List<string>();
				try
				{
					if (oldSettings.IsArchive && File.Exists(oldSettings.Path))
						from.OpenArchive(false);
					for (int i = 0; i < files.Count; i++)
					{
						AudioSnippet snippet = new AudioSnippet() { FileName = files[i] };
						if (from.Exists(snippet))
						{
							string copy = Path.Combine(temp, files[i]);
							from.Export(snippet, copy);
							copies.Add(copy);
						}
						if (progress != null)
							progress((i + 1) * 50.0 / files.Count);
					}
				}
				finally
				{
					from.Close();
				}

				if (sameArchive)
					File.Delete(oldSettings.Path);
				try
				{
					for (int i = 0; i < copies.Count; i++)
					{
						to.Add(copies[i]);
						if (progress != null)
							progress(50 + (i + 1) * 50.0 / copies.Count);
					}
				}
				finally
				{
					to.Close();
				}
			}
			finally
			{
				Directory.Delete(temp, true);
			}

			try
			{
				Create(newSettings, database);
			}
			finally
			{
				database.Close();
			}

			if (oldSettings.IsArchive && !sameArchive && File.Exists(oldSettings.Path))
				File.Delete(oldSettings.Path);
			if (progress != null)
				progress(100);
		}
	}
}
