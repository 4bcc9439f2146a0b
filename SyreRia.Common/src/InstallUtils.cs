using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using DRARITEC;
using System.Diagnostics;
using System.Security.Principal;

namespace SyreRia.Common
{
	/// <summary>
	/// A class with static methods for installation related functions
	/// This class is used by all SyreRia components, especially external helper tools other than SyreRia service and ui
	/// </summary>
	public class InstallUtils
	{
		#region Properties

		/// <summary>
		/// Returns the common SyreRia app data path
		/// </summary>
		public static string AppDataCommonPath
		{
			get
			{
				if (string.IsNullOrEmpty(app_data_common_path))
				{
					app_data_common_path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritec"), "SyreRia");
				}
				return app_data_common_path;
			}
		}

		/// <summary>
		/// Returns the SyreRia app data path
		/// </summary>
		public static string AppDataPath
		{
			get
			{
				if (string.IsNullOrEmpty(app_data_path))
				{
					app_data_path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Torritec"), "SyreRia");
				}
				return app_data_path;
			}
		}

		/// <summary>
		/// Returns the executing assembly directory path
		/// </summary>
		public static string AssemblyDirectory
		{
			get
			{
				return Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
			}
		}

		/// <summary>
		/// Returns the SyreRia file version info
		/// </summary>
		public static FileVersionInfo GetVersionInfo()
		{
			return GetVersionInfo(Assembly.GetExecutingAssembly().Location);
		}

		#endregion

		#region Methods

		public static string GetInstallationPath(bool force_update = false)
		{
			if (force_update || string.IsNullOrEmpty(installation_path))
			{
				// Get SyreRia installation path
				installation_path = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Torritec SyreRia", "UninstallString", null);
				if (string.IsNullOrEmpty(installation_path))
				{
					// No, returned path is nul
					Log.Error("Failed to retrieve installation path from registry");

					// Try to get the path by analyzing content of the Program Files/Torritec/SyreRia folder
					try
					{
						string[] folders = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Torritec", "SyreRia")).OrderByDescending(p => Version.TryParse(Path.GetFileName(p), out Version v) ? v : new Version()).ToArray(); // Get the folder with the highest version number: first sorted by descending order, than the first folder in this array is the one with the highest version number
						foreach (string folder in folders)
						{
							string[] components = Path.GetFileName(folder).Split('.');
							if (components.Length == 4)
							{
								// Valid folder, but is this folder containing an installation version of SyreRia?
								foreach (string component in components)
								{
									int value;
									int.TryParse(component, out value); // No longer check the returned state. All folders are now candidates
								}
								installation_path = folder;
								break;
							}
						}

						if (string.IsNullOrEmpty(installation_path))
						{
							Log.Error("Failed to guess installation path from folder content");
						}
						else
						{
							Log.Info("Guessed installation path from folder content: {0}", installation_path);
						}
					}
					catch (Exception e)
					{
						Log.Error("Failed to guess installation path from folder content: {0}", e);
					}
				}
				else
				{
					// SyreRia is installed, remove executable and only keep installation path
					installation_path = Path.GetDirectoryName(installation_path);
				}
			}
			return installation_path;
		}

		public static string InstallationVersion
		{
			get
			{
				if (string.IsNullOrEmpty(installation_version))
				{
					string version = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Torritec SyreRia", "DisplayVersion", null);
					if (string.IsNullOrEmpty(version))
					{
						Log.Error("Failed to retrieve installation version from registry");
					}

					string revision = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Torritec SyreRia", "Revision", null);
					if (string.IsNullOrEmpty(revision))
					{
						Log.Error("Failed to retrieve installation revision from registry");
					}

					if ((version != null) && (revision != null))
					{
						installation_version = string.Format("{0}.{1}", version, revision);
					}
				}
				return installation_version;
			}
		}

		public static FileVersionInfo GetVersionInfo(string assembly_path)
		{
			return FileVersionInfo.GetVersionInfo(assembly_path);
		}

		public static string GetDisplayVersionString(bool include_build_version = true)
		{
			FileVersionInfo version_info = InstallUtils.GetVersionInfo();
			string version_string = string.Format("{0}.{1}.{2}", version_info.FileMajorPart, version_info.FileMinorPart, version_info.FileBuildPart);
			if (include_build_version)
			{
				version_string += string.Format(" (build {0})", version_info.FilePrivatePart);
			}
			return version_string;
		}

		public static string GetFullVersionString(FileVersionInfo fvi)
		{
			return string.Format("{0}.{1}.{2}.{3}", fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
		}

		public static string RemoveBuildFromVersionString(string version_string)
		{
			int index = version_string.IndexOf('(');
			if (index == -1)
			{
				return version_string;
			}
			else
			{
				return version_string.Substring(0, index);
			}
		}

		public static int[] ParseVersionString(string version, int length)
		{
			// Parse the version string
			string[] components = version.Split('.');
			if (components.Length < length)
			{
				List<string> list = new List<string>();
				for (int n = 0; n < length; n++)
				{
					list.Add(string.Format("{{{0}}}", n));
				}
				string format = string.Join(".", list.ToArray());
				throw new ExceptionFmt("{0} is an incorrect version string (must be {1})", version, format);
			}

			int[] parsed_version = new int[length];
			for (int n = 0; n < length; n++)
			{
				if (!int.TryParse(components[n], out parsed_version[n]))
				{
					throw new ExceptionFmt("Failed to parse {0} as integer in version string {1}", components[n], version);
				}
			}
			return parsed_version;
		}

		/// <summary>
		/// Compares version1 againt version2
		/// </summary>
		/// <param name="version1">First version info, Ex.: "1.1.1.1"</param>
		/// <param name="version2">Second version info, Ex.: "1.1.1.1"</param>
		/// <returns>-1 if version1 is after version2, 0 if both are identical, 1 if version1 is before version2</returns>
		public static int CompareVersion(string version1, string version2)
		{
			int[] current = InstallUtils.ParseVersionString(version1, 4);
			int[] tested = InstallUtils.ParseVersionString(version2, 4);

			// Compares major
			if (tested[0] > current[0])
				return 1;
			else if (tested[0] == current[0])
			{
				// Compares minor
				if (tested[1] > current[1])
					return 1;
				else if (tested[1] == current[1])
				{
					// Compares build
					if (tested[2] > current[2])
						return 1;
					else if (tested[2] == current[2])
					{
						// Compares private build
						if (tested[3] > current[3])
							return 1;
						else if (tested[3] == current[3])
							// Same version number
							return 0;
						else
							return -1;
					}
					else
						return -1;
				}
				else
					return -1;
			}
			else
				return -1;
		}

		public static int CompareAssemblyVersion(string assembly_path, string version)
		{
			// Test if assembly exists
			if (File.Exists(assembly_path))
			{
				FileVersionInfo file_version_info = InstallUtils.GetVersionInfo(assembly_path);
				if (file_version_info != null)
				{
					return CompareVersion(string.Format("{0}.{1}.{2}.{3}", file_version_info.FileMajorPart, file_version_info.FileMinorPart, file_version_info.FileBuildPart, file_version_info.FilePrivatePart), version);
				}
				else
				{
					// Failed to get current SyreRia version, assume version is before requested version
					return -1;
				}
			}
			else
			{
				// Assembly doesn't exist, assume version is before requested version
				return 1;
			}
		}

		public static int CompareAssembliesVersion(string assembly_path_1, string assembly_path_2)
		{
			if (File.Exists(assembly_path_1) && File.Exists(assembly_path_2))
			{
				FileVersionInfo version_info_1 = InstallUtils.GetVersionInfo(assembly_path_1);
				FileVersionInfo version_info_2 = InstallUtils.GetVersionInfo(assembly_path_2);
				if ((version_info_1 != null) && (version_info_2 != null))
				{
					return CompareVersion(GetFullVersionString(version_info_1), GetFullVersionString(version_info_2));
				}
				else
				{
					// Failed to get either assemblies SyreRia version, assume not same version
					return -1;
				}
			}
			else
			{
				// Assembly doesn't exist, assume version is before requested version
				return 1;
			}
		}

		public static int CompareCurrentAssemblyVersion(string version)
		{
			return CompareAssemblyVersion(Assembly.GetExecutingAssembly().Location, version);
		}

		/// <summary>
		/// Returns true is current user is elevated, false otherwise
		/// </summary>
		public static bool IsUserAdministrator()
		{
			try
			{
				WindowsIdentity id = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(id);
				return principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception e)
			{
				Log.Error("Failed to check if user is administrator: {0}", e);
				return false;
			}
		}

		/// <summary>
		/// Returns true is User Account Control (UAC) is enabled and therefore if user is administrator, but running the application in standard mode
		/// This is used to check if we have to show the restart as admin button
		/// </summary>
		public static bool IsUserElevated()
		{
			if ((DRARITEC.OperatingSystem.GetVersion() > DRARITEC.OperatingSystem.Version.WindowsVista) && (InstallUtils.IsUserAdministrator()))
			{
				bool is_elevated;
				// Just in case OS has changed in near future, check if UAC is enabled
				// http://stackoverflow.com/a/2819912
				try
				{
					// When EnableLUA is set to non-zero, UAC is on and service runs non-elevated
					is_elevated = ((int)Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System").GetValue("EnableLUA", 0) != 0);
				}
				catch (Exception e)
				{
					Log.Error("Failed to check UAC configuration, assuming it is enabled. Reason: {0}", e);
					is_elevated = true;
				}
				return is_elevated;
			}
			else
			{
				// Windows XP and Vista cannot run a process in a non-elevated mode
				return false;
			}
		}

		public static void ExecuteAssemblyMethod(string assembly_path, string assembly_type, string method_name, object[] method_args)
		{
			if (!File.Exists(assembly_path))
			{
				throw new SyreRiaException(0);
			}

			Assembly assembly;
			try
			{
				assembly = Assembly.LoadFrom(assembly_path);
			}
			catch
			{
				throw new SyreRiaException(1);
			}

			Type type;
			try
			{
				type = assembly.GetType(assembly_type);
			}
			catch
			{
				throw new SyreRiaException(2);
			}

			if (type == null)
			{
				throw new SyreRiaException(3);
			}

			int return_code;
			try
			{
				return_code = (int)type.InvokeMember(method_name, BindingFlags.InvokeMethod, null, string.Empty, method_args);
			}
			catch
			{
				throw new SyreRiaException(4);
			}

			switch (return_code)
			{
				case 0: // Run OK
					break;

				case 1: // Log initialization failure
					throw new SyreRiaLogInitializationException();

				case 2: // Exception
					throw new SyreRiaException(5);

				default:
					throw new Exception("Unexpected error starting SyreRia");
			}
		}

		public static void CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs)
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			DirectoryInfo[] dirs = dir.GetDirectories();

			if (!dir.Exists)
			{
				throw new DirectoryNotFoundException(
					"Source directory does not exist or could not be found: "
					+ sourceDirName);
			}

			// If the destination directory doesn't exist, create it. 
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				string temppath = Path.Combine(destDirName, file.Name);
				file.CopyTo(temppath, false);
			}

			// If copying subdirectories, copy them and their contents to new location. 
			if (copySubDirs)
			{
				foreach (DirectoryInfo subdir in dirs)
				{
					string temppath = Path.Combine(destDirName, subdir.Name);
					CopyDirectory(subdir.FullName, temppath, copySubDirs);
				}
			}
		}
		#endregion

		#region Utility methods
		#endregion

		#region Members

		private static string app_data_common_path;
		private static string app_data_path;
		private static string installation_path;
		private static string installation_version;

		#endregion
	}
}
