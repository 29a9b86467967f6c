/*
 * Maps installer-list JSON: an "installers" array whose entries each give a version, a supported
 * OS version range, a hash and a file name.
 */
using Newtonsoft.Json;
using System;
using Newtonsoft.Json.Converters;


namespace SolvoZo.SMS.Data
{
	public class InstallerInfo
	{
		[JsonProperty("installers")]
		public InstallerFile[] Files { get; set; }
	}

	public class InstallerFile
	{
		[JsonProperty("version"), JsonConverter(typeof(VersionConverter))]
		public Version Version { get; set; }

		/// <summary>
		/// VersionConverter parses strings such as "6.1" into System.Version, and a missing key
		/// leaves the property null.
		/// </summary>
		[JsonProperty("minosversion"), JsonConverter(typeof(VersionConverter))]
		public Version MinOSVersion { get; set; }

		[JsonProperty("maxosversion"), JsonConverter(typeof(VersionConverter))]
		public Version MaxOSVersion { get; set; }

		[JsonProperty("hash")]
		public string Hash { get; set; }

		[JsonProperty("installer")]
		public string FileName { get; set; }
	}

}
