using System;
using System.IO;

namespace Dazzle.DB
{
    /// <summary>
    /// The client's settings, each read from the value of its own name under HKCU
    /// Software\Obrotro\Dazzle. Folders default to where the client keeps them under local app data
    /// and come back with environment variables expanded.
    /// </summary>
    public static class Config
    {
        private const string Key = @"Software\Obrotro\Dazzle";

        public static string ObrotroRadePnaDll => GetString("ObrotroRadePnaDll", null);
        public static string ObrotroRadeProg => GetString("ObrotroRadeProg", null);
        public static bool LaunchRadeViaRadFile => GetFlag("LaunchRadeViaRadFile", true);
        public static bool RemoveRadFileOnLaunch => GetFlag("RemoveRadFileOnLaunch", true);
        public static bool IsRxWeb => GetFlag("IsRxWeb", false);
        public static bool ConfigMgrSupportEnabled { get; set; } = GetFlag("ConfigMgrSupportEnabled", false);

        /// <summary>
        /// Created when missing, since launches write their .rad files into it.
        /// </summary>
        public static string TempDirectory => Directory.CreateDirectory(GetDir("TempDirectory", "Temp")).FullName;
        public static string CommonStubDirectory => GetDir("CommonStubDirectory", "Stubs");
        public static string AnthemStoreDirectory => GetDir("AnthemStoreDirectory", "Store");
        public static string AnthemLocalStoreDirectory => GetDir("AnthemLocalStoreDirectory", "LocalStore");
        public static string AnthemInstallDirectory => GetString("InstallDir", "");
        public static string BatchFileDir => GetDir("BatchFileDir", "Batch");
        public static string CacheDirectory => GetDir("CacheDirectory", "Cache");
        public static string RawCacheDir => GetDir("RawCacheDir", "RawCache");
        public static string ImageCacheDir => GetDir("ImageCacheDir", "ImageCache");

        private static string GetString(string name, string fallback)
        {
            var value = RegUtils.GetValue(false, Key, name, null);
            return value == null ? fallback : Utils.ExpandEnvironmentVariables(value.ToString());
        }

        private static string GetDir(string name, string folder)
        {
            return GetString(name, Path.Combine(Utils.ExpandEnvironmentVariables("%LOCALAPPDATA%"), "Obrotro", "Dazzle", folder));
        }

        private static bool GetFlag(string name, bool fallback)
        {
            return Convert.ToInt32(RegUtils.GetValue(false, Key, name, fallback ? 1 : 0)) != 0;
        }
    }
}
