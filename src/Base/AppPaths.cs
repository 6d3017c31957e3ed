using System;
using System.IO;

namespace SolleTec.Base
{
    /// <summary>
    /// The program's data folder, %ProgramData%\Peldano, which the service and every user profile
    /// share (scan history, quarantine and the SGB lists live there too).
    /// </summary>
    public static class AppPaths
    {
        public static string DataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Peldano");

        /// <summary>The path of a data file; its folder is created when missing.</summary>
        public static string ResolveDataFilePath(string name)
        {
            string path = Path.Combine(DataDirectory, name);
            TryCreate(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>The path of a data sub-folder, created when missing.</summary>
        public static string ResolveDataDirectoryPath(string name)
        {
            string path = GetDataDirectoryPath(name);
            TryCreate(path);
            return path;
        }

        /// <summary>The path of a data sub-folder, without creating it.</summary>
        public static string GetDataDirectoryPath(string name)
        {
            return Path.Combine(DataDirectory, name);
        }

        private static void TryCreate(string directory)
        {
            try
            {
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                Services.LoggingService.LogWarning("Data folder could not be created: " + directory + " (" + ex.Message + ")", nameof(AppPaths));
            }
        }
    }
}
