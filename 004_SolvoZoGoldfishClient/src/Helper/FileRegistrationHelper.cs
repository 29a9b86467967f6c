/*
 * Registers the application with the Windows shell under HKEY_CLASSES_ROOT, so two file extensions
 * list it with an open command carrying a command-line switch. Check looks for the open ProgID
 * under the .piapd extension. If it is missing, Check warns the user and restarts the entry
 * executable elevated with /register. Register first clears earlier entries through Unregister. It
 * then writes each ProgID and links it to its extension, and finally tells the shell that
 * associations changed. Registry failures are swallowed throughout, so callers get no error
 * signal.
 */
using SolvoZo.SMS.Error;
using SolvoZo.Goldfish.Languages;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolvoZo.Goldfish.Client.Helper
{
	// https://msdn.microsoft.com/en-us/library/bb762157(VS.85).aspx
	public static class FileRegistrationHelper
	{
		/// <summary>
		/// Category passed to the logger when the elevated relaunch fails.
		/// </summary>
		private const string LOGGER_CATEGORY_ERROR = "Error.FileRegistrationHelper";

		/// <summary>
		/// Each ProgID name serves as a key name under HKEY_CLASSES_ROOT and as a value name under
		/// an extension's OpenWithProgIds.
		/// </summary>
		public const string LinkProgID = "RenriTec.NoiseTools.Link";
		public const string ImportProgID = "RenriTec.NoiseTools.Import";
		public const string OpenProgID = "RenriTec.NoiseTools.Open";
		public const string OpenAProgID = "RenriTec.NoiseTools.OpenA";
		public const string TriggerProgID = "RenriTec.NoiseTools.Trigger";

		/// <summary>
		/// Called after registration with SHCNE_ASSOCCHANGED so Explorer refreshes file icons and
		/// open commands without a restart.
		/// </summary>
		[DllImport("shell32.dll")]
		private static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

		#region Enums

		/// <summary>
		/// The values mirror the native SHCNF_ constants. SHCNF_IDLIST is the one used, because
		/// both item pointers passed are null.
		/// </summary>
		[Flags]
		public enum HChangeNotifyFlags
		{
			SHCNF_DWORD = 0x0003,
			SHCNF_IDLIST = 0x0000,
			SHCNF_PATHA = 0x0001,
			SHCNF_PATHW = 0x0005,
			SHCNF_PRINTERA = 0x0002,
			SHCNF_PRINTERW = 0x0006,
			SHCNF_FLUSH = 0x1000,
			SHCNF_FLUSHNOWAIT = 0x2000,
		}

		[Flags]
		private enum HChangeNotifyEventID
		{
			SHCNE_ALLEVENTS = 0x7FFFFFFF,
			SHCNE_ASSOCCHANGED = 0x08000000,
			SHCNE_ATTRIBUTES = 0x00000800,
			SHCNE_CREATE = 0x00000002,
			SHCNE_DELETE = 0x00000004,
			SHCNE_DRIVEADD = 0x00000100,
			SHCNE_DRIVEADDGUI = 0x00010000,
			SHCNE_DRIVEREMOVED = 0x00000080,
			SHCNE_EXTENDED_EVENT = 0x04000000,
			SHCNE_FREESPACE = 0x00040000,
			SHCNE_MEDIAINSERTED = 0x00000020,
			SHCNE_MEDIAREMOVED = 0x00000040,
			SHCNE_MKDIR = 0x00000008,
			SHCNE_NETSHARE = 0x00000200,
			SHCNE_NETUNSHARE = 0x00000400,
			SHCNE_RENAMEFOLDER = 0x00020000,
			SHCNE_RENAMEITEM = 0x00000001,
			SHCNE_RMDIR = 0x00000010,
			SHCNE_SERVERDISCONNECT = 0x00004000,
			SHCNE_UPDATEDIR = 0x00001000,
			SHCNE_UPDATEIMAGE = 0x00008000,
		}

		#endregion

		private static void LaunchRegister()
		{
			try
			{
				// Relaunches the same entry executable. The runas verb needs UseShellExecute and
				// brings up the elevation prompt. Cancelling that prompt throws, and the exception
				// is logged. WaitForExit keeps Check from returning until that process ends.
				var psi = new ProcessStartInfo(Assembly.GetEntryAssembly().Location);
				psi.Arguments = "/register";
				psi.UseShellExecute = true;
				psi.Verb = "runas";
				Process.Start(psi).WaitForExit();
			}
			catch (Exception ex)
			{
				Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
			}
		}

		public static void Check()
		{
			bool reg = false;
			try
			{
				// A missing key gives null here and the resulting exception is swallowed. It
				// therefore counts as unregistered, the same as a missing or non-string value.
				var key = Registry.ClassesRoot.OpenSubKey(Path.Combine(".piapd", "OpenWithProgIds"));
				if (key.GetValue(OpenProgID, null) is string)
				{
					reg = true;
				}
			}
			catch (Exception)
			{
			}

			if (!reg)
			{
				MessageBox.Show(Language.FileAssociationWarning, Language.NoiseTools, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
				LaunchRegister();
			}
		}

		public static void Register()
		{
			try
			{
				// Clearing first means a repeated registration replaces old command lines and icon
				// paths.
				Unregister();
				RegisterProgId(ImportProgID, " /import \"%1\"", Language.FileDescription_Import, "mtp.ico");
				RegisterFileAssociation(ImportProgID, ".ampf");
				RegisterProgId(OpenProgID, " /open \"%1\"", Language.FileDescription_Open, "crntd.ico");
				RegisterFileAssociation(OpenProgID, ".piapd");

				SHChangeNotify(HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
			}
			catch (Exception)
			{
			}
		}

		public static void Unregister()
		{
			try
			{
				// Also removes the NoiseTools ProgID and its .ntlink association, though Register
				// does not write them.
				UnregisterFileAssociation("NoiseTools", ".ntlink");
				UnregisterProgId("NoiseTools");

				UnregisterFileAssociation(ImportProgID, ".ampf");
				UnregisterProgId(ImportProgID);
				UnregisterFileAssociation(OpenProgID, ".piapd");
				UnregisterProgId(OpenProgID);
			}
			catch (Exception)
			{
			}
		}

		#region ProgId functions

		private static void RegisterProgId(string progId, string openWith, string description, string icon)
		{
			var assemblyLocation = Assembly.GetEntryAssembly().Location;
			using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(progId))
			{
				// default value: description
				k.SetValue(string.Empty, description);

				// CurVer subkey
				k.SetValue("CurVer", progId);

				// AppUserModelID value
				k.SetValue("AppUserModelID", progId);

				// DefaultIcon subkey
				using (RegistryKey ksub = k.CreateSubKey("DefaultIcon"))
				{
					ksub.SetValue(string.Empty, Path.GetDirectoryName(assemblyLocation) + Path.DirectorySeparatorChar + "images" + Path.DirectorySeparatorChar + icon);
				}

				// shell subkey
				using (RegistryKey ksub = k.CreateSubKey("shell"))
				{
					// default value: open
					ksub.SetValue(string.Empty, "Open");

					// shell\open subkey
					using (RegistryKey ksubsub = ksub.CreateSubKey("Open"))
					{
						// shell\open\command subkey
						using (RegistryKey ksubsubsub = ksubsub.CreateSubKey("Command"))
						{
							// default value: command line
							ksubsubsub.SetValue(string.Empty, "\"" + assemblyLocation + "\"" + openWith);
						}
					}
				}
			}
		}

		private static void UnregisterProgId(string progId)
		{
			try
			{
				// Removes the whole ProgID tree; a missing key throws and is ignored.
				Registry.ClassesRoot.DeleteSubKeyTree(progId);
			}
			catch (Exception)
			{
			}
		}

		#endregion ProgId functions

		#region File association functions

		private static void RegisterFileAssociation(string progId, string extension)
		{
			// Adds the ProgID as a value name with empty data under the extension's
			// OpenWithProgIds, which makes it an Open With candidate. The extension's default
			// value is left untouched.
			using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(Path.Combine(extension, "OpenWithProgIds")))
			{
				k.SetValue(progId, string.Empty);
			}
		}

		private static void UnregisterFileAssociation(string progId, string extension)
		{
			try
			{
				// CreateSubKey opens the key, or creates an empty one when absent. DeleteValue
				// then throws if the value is missing, and that is ignored.
				using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(Path.Combine(extension, "OpenWithProgIds")))
				{
					k.DeleteValue(progId);
				}
			}
			catch (Exception)
			{
			}
		}

		#endregion File association functions

		#region URL protocol association functions

		/// <summary>
		/// Same layout as RegisterProgId. The empty "URL Protocol" value marks the key as a URL
		/// scheme handler, so links using urlProtocol launch the executable with openWith.
		/// </summary>
		private static void RegisterURLProtocolAssociation(string urlProtocol, string openWith, string icon)
		{
			var assemblyLocation = Assembly.GetEntryAssembly().Location;
			using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(urlProtocol))
			{
				// default value: description
				k.SetValue(string.Empty, "URL:" + urlProtocol + " Protocol");

				// URL Protocol value
				k.SetValue("URL Protocol", string.Empty);

				// DefaultIcon subkey
				using (RegistryKey ksub = k.CreateSubKey("DefaultIcon"))
				{
					ksub.SetValue(string.Empty, Path.GetDirectoryName(assemblyLocation) + Path.DirectorySeparatorChar + "images" + Path.DirectorySeparatorChar + icon);
				}

				// shell subkey
				using (RegistryKey ksub = k.CreateSubKey("shell"))
				{
					// default value: open
					ksub.SetValue(string.Empty, "Open");

					// shell\open subkey
					using (RegistryKey ksubsub = ksub.CreateSubKey("Open"))
					{
						// shell\open\command subkey
						using (RegistryKey ksubsubsub = ksubsub.CreateSubKey("Command"))
						{
							// default value: command line
							ksubsubsub.SetValue(string.Empty, "\"" + assemblyLocation + "\"" + openWith);
						}
					}
				}
			}
		}

		private static void UnregisterURLProtocolAssociation(string urlProtocol)
		{
			try
			{
				Registry.ClassesRoot.DeleteSubKeyTree(urlProtocol);
			}
			catch (Exception)
			{
			}
		}

		#endregion URL protocol association functions
	}
}
