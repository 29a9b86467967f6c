using System;
using System.Runtime.Serialization;

namespace SolvoZo.Betta.Audio
{
	/// <summary>
	/// The overview of an audio snippet drawn in the snippet graph: one level a second. It is kept
	/// (serialized, gzip-compressed) in the Thumbnail column of the Audio table, so it need not be
	/// worked out from the audio again.
	/// </summary>
	[Serializable]
	public class AudioThumbnail
	{
		public int[] value;

		/// <summary>
		/// Reads thumbnails stored by any build of the program: the stored type is taken by its
		/// name, whatever assembly version wrote it.
		/// </summary>
		public sealed class DeserializationBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(AudioThumbnail).FullName)
					return typeof(AudioThumbnail);
				return Type.GetType(typeName + ", " + assemblyName);
			}
		}
	}
}
