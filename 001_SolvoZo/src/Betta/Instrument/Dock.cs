/*
 * Represents a five-slot USB dock that holds instruments of type CR:120 connected over USB-CDC.
 * Find lists dock instances from the registry, and Create builds one from an args array whose
 * first element is the dock's device instance ID. AddInstrument finds an instrument's slot by
 * walking the dock's child devices with the Windows configuration manager and reading each child's
 * port number from the registry. The TransferSettings overloads copy selected settings chunks from
 * a file or another instrument to each connected instrument, and DoCommand sends a command to each
 * connected instrument.
 */
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SolvoZo.Betta.Instrument
{
	internal class Dock : InstrumentContainer
	{
		#region Private Constants

		/// <summary>
		/// Formatted as four hex digits into both the registry key path and the device instance ID
		/// prefix in Find.
		/// </summary>
		private const ushort VENDOR_ID = 0x2B3A;
		private const ushort DOCK_PRODUCT_ID = 0x3201;

		#endregion Private Constants

		#region Private Fields

		/// <summary>
		/// Device instance ID of the dock itself, taken from args[0]; Equals, GetHashCode and
		/// AddInstrument's child lookup all depend on it.
		/// </summary>
		private string deviceID;

		#endregion Private Fields

		#region Private Methods

		[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", SetLastError = true)]
		private static extern int CM_Locate_DevNode(out IntPtr pdnDevInst, string pDeviceID, int ulFlags);

		[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", SetLastError = true)]
		private static extern int CM_Get_Child(out IntPtr pdnDevInst, IntPtr dnDevInst, int ulFlags);

		[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", SetLastError = true)]
		private static extern int CM_Get_Sibling(out IntPtr pdnDevInst, IntPtr dnDevInst, int ulFlags);

		[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", SetLastError = true)]
		private static extern int CM_Get_Device_ID(IntPtr dnDevInst, IntPtr buffer, int bufferLen, int ulFlags);

		#endregion Private Methods

		#region Public Constructors

		/// <summary>
		/// Parameterless form passes nulls to the base and leaves deviceID unset; its use in this
		/// class is as the receiver of Create, which builds real docks.
		/// </summary>
		public Dock()
			: base(null, null)
		{
			TypeName = "DoseDock";
		}

		#endregion Public Constructors

		#region Protected Constructors

		protected Dock(Core core, string[] args)
			: base(core, args)
		{
			TypeName = "DoseDock";
			MaxSlotCount = 5;
			// Expects the one-element array shape that Find produces, holding the device instance
			// ID.
			deviceID = args[0];
		}

		#endregion Protected Constructors

		#region Public Methods

		public override InstrumentContainer Create(Core core, string[] args)
		{
			return new Dock(core, args);
		}

		public override void Initialise()
		{
			base.Initialise();

			Name = string.Format(Language.DockX, ID);
			Image = "dockbackground";
			ImageSize = new NumXY(1500, 431);

			// Slot keys 1 to 5 are the same integers AddInstrument stores as port numbers; each
			// slot is 200 wide, and the x positions step by 270 from 150 to 1230.
			instrumentSlotMetaData.Add(1, new SlotMetaData { ImagePosSize = new NumXYWH(150, 0, 200, 410), ImageName = "dockbadge", NamePosSize = new NumXYWH(150, -10, 200, 50), ActionPosSize = new NumXYWH(150, 400, 200, 50) });
			instrumentSlotMetaData.Add(2, new SlotMetaData { ImagePosSize = new NumXYWH(420, 0, 200, 410), ImageName = "dockbadge", NamePosSize = new NumXYWH(420, -10, 200, 50), ActionPosSize = new NumXYWH(420, 400, 200, 50) });
			instrumentSlotMetaData.Add(3, new SlotMetaData { ImagePosSize = new NumXYWH(690, 0, 200, 410), ImageName = "dockbadge", NamePosSize = new NumXYWH(690, -10, 200, 50), ActionPosSize = new NumXYWH(690, 400, 200, 50) });
			instrumentSlotMetaData.Add(4, new SlotMetaData { ImagePosSize = new NumXYWH(960, 0, 200, 410), ImageName = "dockbadge", NamePosSize = new NumXYWH(960, -10, 200, 50), ActionPosSize = new NumXYWH(960, 400, 200, 50) });
			instrumentSlotMetaData.Add(5, new SlotMetaData { ImagePosSize = new NumXYWH(1230, 0, 200, 410), ImageName = "dockbadge", NamePosSize = new NumXYWH(1230, -10, 200, 50), ActionPosSize = new NumXYWH(1230, 400, 200, 50) });
		}

		/// <summary>
		/// Each subkey under the VID/PID enum key is one instance that Windows has seen; only those
		/// the configuration manager can locate right now are returned.
		/// </summary>
		public override IList<String[]> Find()
		{
			List<string[]> list = new List<string[]>();

			string keyName = string.Format("SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_{0:X4}&PID_{1:X4}", VENDOR_ID, DOCK_PRODUCT_ID);
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName))
			{
				if (key != null)
				{
					string[] subkeys = key.GetSubKeyNames();

					foreach (string subkey in subkeys)
					{
						string deviceID = string.Format("USB\\VID_{0:X4}&PID_{1:X4}\\", VENDOR_ID, DOCK_PRODUCT_ID) + subkey;
						if (GetDeviceHandle(deviceID) != IntPtr.Zero)
						{
							list.Add(new string[] { deviceID });
						}
					}
				}
			}

			return list;
		}

		public override bool AddInstrument(InstrumentBase instrument)
		{
			// Only this instrument and connection type can sit in the dock; anything else is
			// refused before any device lookup.
			if (!(instrument.InstrumentTypeName == "CR:120" && instrument.ConnectionTypeName == "USB-CDC"))
				return false;

			string hardwareAddress = instrument.HardwareAddress;

			if (hardwareAddress == null)
				return false;

			IList<string> deviceChildren = GetDeviceChildren(deviceID);

			// First pass needs an exact, case-insensitive match between a child device ID and the
			// instrument's hardware address.
			foreach (string device in deviceChildren)
			{
				if (device.ToUpperInvariant() == hardwareAddress.ToUpperInvariant())
				{
					int location = GetDeviceLocation(device);
					
					if (location != -1)
					{
						instrumentSlots.Add(location, instrument);
						InvokeInstrumentAdded(instrument);
						return true;
					}
					else
					{
						// A matching device with no readable port number ends the search rather
						// than trying the looser pass below.
						return false;
					}
				}
			}

			// Second pass compares all but the last two characters of each child ID with the
			// same-length prefix of the address; for a 20-character child ID, the first 18
			// characters of each must match.
			foreach (string device in deviceChildren)
			{
				if (hardwareAddress.Length >= device.Length - 2 && device.ToUpperInvariant().Substring(0, device.ToUpperInvariant().Length - 2) == hardwareAddress.ToUpperInvariant().Substring(0, device.ToUpperInvariant().Length - 2))
				{
					int location = GetDeviceLocation(device);
					if (location != -1)
					{
						try { instrumentSlots.Add(location, instrument); }
						catch (ArgumentException) { continue; }
						InvokeInstrumentAdded(instrument);
						return true;
					}
					else
					{
						return false;
					}
				}
			}

			return false;
		}

		public override void RemoveInstrument(InstrumentBase instrument)
		{
			// Slot keys come from port numbers, which start at 1, so 0 means the instrument was
			// not found.
			int location = 0;

			foreach (KeyValuePair<int, InstrumentBase> pair in instrumentSlots)
			{
				if (pair.Value == instrument)
				{
					location = pair.Key;
					break;
				}
			}

			if (location > 0)
			{
				instrumentSlots.Remove(location);
				InvokeInstrumentRemoved(instrument);
			}

			// Once the last instrument has left, the dock removes itself, even if this instrument
			// was never in a slot.
			if (UsedSlotCount == 0)
			{
				Remove();
			}
		}

		public override void TransferSettings(string sourceFileName)
		{
			try
			{
				// File layout: a length-prefixed string holding JSON metadata, followed by the raw
				// settings bytes up to the end of the file.
				using (System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.OpenRead(sourceFileName)))
				{
					// The result is discarded; the call works as a format check, because a parse
					// failure throws and the outer catch ends the transfer before the prompt.
					Newtonsoft.Json.JsonConvert.DeserializeObject<CR120Settings.SettingsMetaData>(reader.ReadString());

					byte[] sourceData = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));

					// Nothing is changed until the user confirms; the default button is Yes.
					if (MessageBox.Show(Form.ActiveForm, string.Format(Language.TransferSettingsWarning, System.IO.Path.GetFileName(sourceFileName)), Language.NoiseTools,
						MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
					{
						return;
					}

					foreach (InstrumentBase instrument in Instruments)
					{
						if (instrument.IsConnected == true)
						{
							// Recording is stopped before the settings are read and rewritten.
							instrument.IsRecordingData = false;
							// Settings travel as hex text and are converted to bytes for chunk
							// editing, then back to hex for SetSettings.
							byte[] destinationData = Converter.HexToBytes(instrument.GetSettings("setting"));
							bool clearMemory;
							bool update = Transfer(sourceData, ref destinationData, out clearMemory);
							if (clearMemory)
								instrument.ClearMemory();
							instrument.SetSettings("setting", Converter.BytesToHex(destinationData));
							if (update)
								instrument.Restart();
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		public override void TransferSettings(InstrumentBase sourceInstrument)
		{
			try
			{
				byte[] sourceData = Converter.HexToBytes(sourceInstrument.GetSettings("setting"));

				if (MessageBox.Show(Form.ActiveForm, string.Format(Language.TransferSettingsWarning, sourceInstrument.Name), Language.NoiseTools,
					MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
				{
					return;
				}

				foreach (InstrumentBase instrument in Instruments)
				{
					// The source instrument is skipped so that it is not overwritten with its own
					// settings.
					if (instrument != sourceInstrument && instrument.IsConnected == true)
					{
						instrument.IsRecordingData = false;
						byte[] destinationData = Converter.HexToBytes(instrument.GetSettings("setting"));
						bool clearMemory;
						bool update = Transfer(sourceData, ref destinationData, out clearMemory);
						if (clearMemory)
							instrument.ClearMemory();
						instrument.SetSettings("setting", Converter.BytesToHex(destinationData));
						if (update)
							instrument.Restart();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// A chunk is copied only when it exists in both streams with the expected type, so a
		/// destination never gains chunks it did not already have. The destination stream wraps
		/// destinationData itself and is writable, so the changes reach the caller through that
		/// array.
		/// </summary>
		private bool Transfer(byte[] sourceData, ref byte[] destinationData, out bool needsClearMemory)
		{
			bool update = false;
			needsClearMemory = true;
			using (Ibis.Data.SettingsStream source = new Ibis.Data.SettingsStream(new System.IO.MemoryStream(sourceData, false)))
			{
				using (Ibis.Data.SettingsStream destination = new Ibis.Data.SettingsStream(new System.IO.MemoryStream(destinationData, true)))
				{
					if (ChunkExists(source, destination, "tim", typeof(Ibis.Data.TimAChunk))) destination.Chunks["tim"] = source.Chunks["tim"];
					if (ChunkExists(source, destination, "in1", typeof(Ibis.Data.IntAChunk))) destination.Chunks["in1"] = source.Chunks["in1"];
					if (ChunkExists(source, destination, "in2", typeof(Ibis.Data.IntAChunk))) destination.Chunks["in2"] = source.Chunks["in2"];
					if (ChunkExists(source, destination, "in3", typeof(Ibis.Data.IntAChunk))) destination.Chunks["in3"] = source.Chunks["in3"];
					if (ChunkExists(source, destination, "in4", typeof(Ibis.Data.IntAChunk))) destination.Chunks["in4"] = source.Chunks["in4"];
					if (ChunkExists(source, destination, "pk1", typeof(Ibis.Data.PeakAChunk))) destination.Chunks["pk1"] = source.Chunks["pk1"];
					if (ChunkExists(source, destination, "pk2", typeof(Ibis.Data.PeakAChunk))) destination.Chunks["pk2"] = source.Chunks["pk2"];
					if (ChunkExists(source, destination, "wnd", typeof(Ibis.Data.WndAChunk))) destination.Chunks["wnd"] = source.Chunks["wnd"];
					if (ChunkExists(source, destination, "oct", typeof(Ibis.Data.OctAChunk))) destination.Chunks["oct"] = source.Chunks["oct"];
					// The whole general chunk is replaced, but the destination's badge description
					// is read first and then restored, so each instrument keeps its own badge
					// name; FirstRun is cleared on the copy.
					if (ChunkExists(source, destination, "gen", typeof(Ibis.Data.GenAChunk)))
					{
						Ibis.Data.GenAChunk genAChunk = (Ibis.Data.GenAChunk)destination.Chunks["gen"];
						string badgeDescription = genAChunk.BadgeDescription;
						destination.Chunks["gen"] = source.Chunks["gen"];
						genAChunk = (Ibis.Data.GenAChunk)destination.Chunks["gen"];
						genAChunk.BadgeDescription = badgeDescription;
						genAChunk.FirstRun = false;
						destination.Chunks["gen"] = genAChunk;
					}
					// Writes the edited chunks back into destinationData before the streams are
					// disposed.
					destination.Flush();
				}
			}
			return update;
		}

		/// <summary>
		/// Single-stream form of the check in the overload below.
		/// </summary>
		private bool ChunkExists(Ibis.Data.SettingsStream stream, string name, Type type)
		{
			return stream.Chunks.ContainsKey(name) && type.IsInstanceOfType(stream.Chunks[name]);
		}

		private bool ChunkExists(Ibis.Data.SettingsStream source, Ibis.Data.SettingsStream destination, string name, Type type)
		{
			return source.Chunks.ContainsKey(name) && destination.Chunks.ContainsKey(name) && type.IsInstanceOfType(source.Chunks[name]) && type.IsInstanceOfType(destination.Chunks[name]);
		}

		public override void DoCommand(string command)
		{
			// Unlike the transfer prompts, this one defaults to No.
			if (MessageBox.Show(Language.TransportModeWarning, "NoiseTools", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{
				foreach (InstrumentBase instrument in Instruments)
				{
					if (instrument.IsConnected == true)
					{
						instrument.IsRecordingData = false;
						instrument.CustomCommand(command);
					}
				}
			}
		}

		#endregion Public Methods

		#region Public Overriden Methods

		/// <summary>
		/// Two docks are equal when their device instance IDs are equal, which lets a dock found
		/// again by Find match one that already exists.
		/// </summary>
		public override bool Equals(object obj)
		{
			Dock item = obj as Dock;

			if (item == null)
			{
				return false;
			}

			return this.deviceID.Equals(item.deviceID);
		}

		public override int GetHashCode()
		{
			return deviceID.GetHashCode();
		}

		#endregion Public Overriden Methods

		#region Private Methods

		/// <summary>
		/// Returns the instance IDs of the direct children only: it takes the first child, then
		/// follows siblings until the configuration manager returns a non-zero code. Children whose
		/// ID can't be read are skipped.
		/// </summary>
		private static IList<string> GetDeviceChildren(string parentDeviceInstanceID)
		{
			List<string> list = new List<string>();

			IntPtr parentDeviceHandle = GetDeviceHandle(parentDeviceInstanceID);
			IntPtr deviceHandle;

			int result = CM_Get_Child(out deviceHandle, parentDeviceHandle, 0);

			if (result == 0)
			{
				string deviceInstanceID = GetDeviceInstanceID(deviceHandle);

				if (deviceInstanceID != null)
					list.Add(deviceInstanceID);

				IntPtr siblingDeviceHandle;

				result = CM_Get_Sibling(out siblingDeviceHandle, deviceHandle, 0);

				while (result == 0)
				{
					deviceInstanceID = GetDeviceInstanceID(siblingDeviceHandle);

					if (deviceInstanceID != null)
						list.Add(deviceInstanceID);

					result = CM_Get_Sibling(out siblingDeviceHandle, siblingDeviceHandle, 0);
				}
			}

			return list;
		}

		private static string GetDeviceInstanceID(IntPtr deviceHandle)
		{
			string deviceInstanceID = null;

			// IDs that don't fit in 100 bytes, terminator included, make the call fail, so this
			// returns null for them.
			IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(100);

			int result = CM_Get_Device_ID(deviceHandle, buffer, 100, 0);

			if (result == 0)
				deviceInstanceID = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(buffer);

			// The buffer is freed on both the success and failure paths.
			System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);

			return deviceInstanceID;
		}

		private static IntPtr GetDeviceHandle(string deviceInstanceID)
		{
			IntPtr deviceHandle;

			int result = CM_Locate_DevNode(out deviceHandle, deviceInstanceID, 0);

			if (result == 0)
				return deviceHandle;

			// Zero is the "not present" value that Find tests for.
			return IntPtr.Zero;
		}

		private static int GetDeviceLocation(string deviceInstanceID)
		{
			// LocationInformation typically reads like "Port_#0003.Hub_#0004": removing "Port_#"
			// leaves "0003.Hub_#0004", and the text before the first '.' parses to 3.
			string keyName = "SYSTEM\\CurrentControlSet\\Enum\\" + deviceInstanceID;
			using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName))
			{
				if (key != null)
				{
					string locationInfo = key.GetValue("LocationInformation") as string;
					if (locationInfo != null)
					{
						locationInfo = locationInfo.Replace("Port_#", "");
						int i = locationInfo.IndexOf('.');
						if (i > 0)
						{
							locationInfo = locationInfo.Substring(0, i);
							return int.Parse(locationInfo);
						}
					}
				}
			}

			// Returned when the key, the value or a '.' after at least one character is missing.
			return -1;
		}

		#endregion Private Methods
	}
}
