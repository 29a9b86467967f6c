/*
 * Makes sure a set of CUDA native libraries is present in a shared per-machine folder and loads
 * them into the process. CheckLibraries is the entry point. It returns true when one library file
 * already exists. Otherwise it downloads a zip to a temp file and extracts it into that folder,
 * and a failed download shows the user a message box. PreloadLibraries then loads every DLL found
 * there. DeviceName reports the GPU through ManagedCuda, and IsOSSupported checks that both the OS
 * and the process are 64-bit.
 */
using SolvoZo.SMS.Error;
using SolvoZo.Goldfish.Languages;
using ManagedCuda;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Telerik.Windows.Zip;

namespace SolvoZo.Goldfish.Client.Helper
{
	static class CudaHelper
	{
		private const string CUDA_LIBS_ZIP = "https://update.vendor.example/cuda_75.zip";
		private const string CUDA_LIB_NAME = "cufft64_75.dll";

		/// <summary>
		/// Ends with a separator so a bare file name can be appended directly, as CheckLibraries
		/// does with the library name.
		/// </summary>
		private static readonly string CUDA_DIR =
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
			+ Path.DirectorySeparatorChar
			+ "Fabrikam"
			+ Path.DirectorySeparatorChar
			+ "Cuda"
			+ Path.DirectorySeparatorChar;

		[DllImport("Kernel32.dll")]
		private static extern IntPtr LoadLibrary(string path);

		public static bool HasSupportedDevices { get { return false; } }

		public static bool IsOSSupported { get { return (Environment.Is64BitOperatingSystem && Environment.Is64BitProcess); } }

		public static string DeviceName
		{
			get
			{
				try
				{
					// Only device 0 is reported. With no devices, or if the driver query throws
					// (the exception is logged), the result is "Unknown".
					if (CudaContext.GetDeviceCount() > 0)
					{
						return CudaContext.GetDeviceName(0);
					}
				}
				catch (Exception ex)
				{
					Logger.Exception(ex, "CUDA ERROR");
				}
				return "Unknown";
			}
		}

		public static bool CheckLibraries()
		{
			// The presence of this one file is taken as proof that the whole set is installed. An
			// install that contains it is never downloaded again.
			if (Directory.Exists(CUDA_DIR) && File.Exists(CUDA_DIR + CUDA_LIB_NAME))
			{
				return true;
			}

			return DownloadLibraries();
		}

		private static bool DownloadLibraries()
		{
			try
			{
				// GetTempFileName creates an empty file, and the download goes to a second path
				// with ".zip" appended.
				string tempLibsFile = System.IO.Path.GetTempFileName() + ".zip";
				WebClient wc = new WebClient();
				wc.DownloadFile(new Uri(CUDA_LIBS_ZIP), tempLibsFile);

				// InstallLibraries runs inside this try, so any exception it does not catch itself
				// also ends in the error message box and false.
				return InstallLibraries(tempLibsFile);
			}
			catch (System.Exception)
			{
				System.Windows.Forms.MessageBox.Show("Unable to download required files, please try later.", Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return false;
		}

		private static bool InstallLibraries(string tempLibsFile)
		{
			try
			{
				Directory.CreateDirectory(CUDA_DIR);
				if (System.IO.File.Exists(tempLibsFile))
				{
					using (ZipArchive archive = new ZipArchive(System.IO.File.OpenRead(tempLibsFile)))
					{
						// Each entry path is resolved against this full directory path. Entries
						// whose result does not start with it, such as names climbing out through
						// "..", are skipped instead of written.
						string baseDir = System.IO.Path.GetFullPath(CUDA_DIR);
						foreach (ZipArchiveEntry entry in archive.Entries)
						{
							string destination = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, entry.FullName));
							if (!destination.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
							{
								continue;
							}
							System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
							using (System.IO.FileStream output = System.IO.File.Create(destination))
							using (System.IO.Stream input = entry.Open())
							{
								input.CopyTo(output);
							}
						}
					}
					// The zip is deleted only after a complete extraction. On the caught IO,
					// access or argument errors it stays on disk and false is returned.
					System.IO.File.Delete(tempLibsFile);
					return true;
				}
			}
			catch (System.IO.IOException)
			{
			}
			catch (System.UnauthorizedAccessException)
			{
			}
			catch (System.ArgumentException)
			{
			}

			return false;
		}

		public static void PreloadLibraries()
		{
			// Creating the folder first means GetFiles does not throw when the libraries were
			// never installed; an empty folder simply loads nothing.
			Directory.CreateDirectory(CUDA_DIR);
			var files = Directory.GetFiles(CUDA_DIR, "*.dll");
			foreach (var file in files)
			{
				try
				{
					LoadLibrary(file);
				}
				catch (Exception ex)
				{
					Logger.Warning(ex, "Warning.CudaHelper", "Failed to preload library", file);
				}
			}
		}

	}
}
