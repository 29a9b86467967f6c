using System;
using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// One recording of audio kept with a measurement (a row of the Audio table): its time span,
	/// the file it is stored under in the audio store (see AudioManager), its format and its
	/// thumbnail. Snippets that an audio marker announces but that were not downloaded stand in the
	/// list as placeholders (NotDownloaded). Snippets sort by start time.
	/// </summary>
	public class AudioSnippet : IComparable<AudioSnippet>, IComparable
	{
		/// <summary>
		/// Level of the placeholder thumbnail of audio that was not downloaded.
		/// </summary>
		private const int FAKE_THUMBNAIL_LEVEL = 50;

		public int Id { get; set; }

		public DateTime StartTime { get; set; }

		public DateTime EndTime { get; set; }

		public TimeSpan Duration { get { return EndTime - StartTime; } }

		/// <summary>
		/// Name of the file in the audio store (no folder).
		/// </summary>
		public string FileName { get; set; }

		public int BitsPerSample { get; set; }

		public int SampleRate { get; set; }

		public AudioThumbnail Thumbnail { get; set; }

		/// <summary>
		/// The thumbnail's levels, one a second.
		/// </summary>
		public int[] ThumbnailValues
		{
			get { return Thumbnail == null ? null : Thumbnail.value; }
			set
			{
				if (Thumbnail == null)
					Thumbnail = new AudioThumbnail();
				Thumbnail.value = value;
			}
		}

		/// <summary>
		/// The thumbnail and format are known (read from the database or worked out).
		/// </summary>
		public bool IsCached { get; set; }

		/// <summary>
		/// A placeholder for audio that an audio marker announces but that is not in the database.
		/// </summary>
		public bool NotDownloaded { get; set; }

		public bool IsDownloaded { get { return !NotDownloaded; } }

		/// <summary>
		/// The audio is not in the audio store (or could not be read).
		/// </summary>
		public bool NotAvailable { get; set; }

		/// <summary>
		/// Gives a placeholder a flat thumbnail spanning the given number of blocks.
		/// </summary>
		public void CreateFakeThumbnail(int blocks)
		{
			int[] values = new int[Math.Max(1, blocks) + 1];
			for (int i = 0; i < values.Length; i++)
				values[i] = FAKE_THUMBNAIL_LEVEL;
			ThumbnailValues = values;
		}

		public int CompareTo(AudioSnippet other)
		{
			return other == null ? 1 : StartTime.CompareTo(other.StartTime);
		}

		public int CompareTo(object obj)
		{
			return CompareTo(obj as AudioSnippet);
		}
	}
}
