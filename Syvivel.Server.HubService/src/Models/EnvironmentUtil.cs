/*
 * Where the program keeps its data: the folder named by SYVIVEL_APP_DATA, otherwise Syvivel under
 * the user's local application data folder.
 */
using System;
using System.IO;

namespace Syvivel.Models
{
    public static class EnvironmentUtil
    {
        /// <summary>
        /// The data folder, or a folder within it, created if missing. A folder that isn't shared
        /// with the program's other hosts is made readable by its owner alone, outside Windows.
        /// </summary>
        public static string EnsuredAppDataPath(string? subFolder = null, bool shared = true)
        {
            var root = Environment.GetEnvironmentVariable("SYVIVEL_APP_DATA");

            if (string.IsNullOrWhiteSpace(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Syvivel");
            }

            var path = string.IsNullOrEmpty(subFolder) ? root : Path.Combine(root, subFolder);
            Directory.CreateDirectory(path);

            if (!shared && !OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }

            return path;
        }
    }
}
