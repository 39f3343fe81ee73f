using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Dazzle.Streaming
{
    /// <summary>
    /// Reads the offline app record, HKCU Software\Obrotro\Dazzle\Native\&lt;offlineid&gt;, whose
    /// values are named as in a .rad file.
    /// </summary>
    public static class RadeUtils
    {
        private const string NativeKey = @"Software\Obrotro\Dazzle\Native\";

        /// <summary>
        /// False when there is no record for the id.
        /// </summary>
        public static bool GetOfflineAppData(string id, out string plocation, out string initialApp, out string appName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(NativeKey + id))
            {
                plocation = key?.GetValue("PackageLocation") as string;
                initialApp = key?.GetValue("InitialApp") as string;
                appName = key?.GetValue("FriendlyName") as string;
                return key != null;
            }
        }

        public static string GetRemotePackageLocation(string id)
        {
            return RegUtils.GetValue(false, NativeKey + id, "PackageRemoteLocation", null) as string;
        }
    }

    public enum PackageStatus
    {
        AVAILABLE,
        NOT_AVAILABLE
    }

    public class RadeDeployDownloader
    {
        public static readonly RadeDeployDownloader Instance = new RadeDeployDownloader();

        /// <summary>
        /// AVAILABLE when the offline app record names a package file that exists.
        /// </summary>
        public PackageStatus GetPackageStatusForLaunch(string id)
        {
            string plocation, initialApp, appName;
            return RadeUtils.GetOfflineAppData(id, out plocation, out initialApp, out appName) && File.Exists(plocation)
                ? PackageStatus.AVAILABLE
                : PackageStatus.NOT_AVAILABLE;
        }

        /// <summary>
        /// True when the PackageLocation line of the .rad text names a file that exists.
        /// </summary>
        public bool CheckPackageAvailableForOnlineLaunch(string radContent)
        {
            var line = radContent.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith("PackageLocation="));
            return line != null && File.Exists(line.Substring("PackageLocation=".Length));
        }
    }
}
