using System;
using System.IO;

namespace LegendOnlineCefClient
{
    /// <summary>
    /// Locations of the client's per-user files.
    /// </summary>
    internal static class AppPaths
    {
        /// <summary>
        /// The client's data folder under the local application-data folder: the browser's data
        /// and cache, the proxy's cache and debug log, and the proxy's root CA files. Created when
        /// missing.
        /// </summary>
        public static readonly string UserDataDir = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            typeof(AppPaths).Namespace)).FullName;
    }
}
