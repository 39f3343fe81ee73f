using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dazzle.ResourceProvider;
using Microsoft.Win32;

namespace Dazzle.Model
{
    public enum SubscriptionState
    {
        Subscribed
    }
}

namespace Dazzle.ResourceProvider
{
    /// <summary>
    /// An installed app as the installer sees it; only the id and the HKCU path of its install
    /// record are kept.
    /// </summary>
    public class LocalResource
    {
        public LocalResource(object provider, string id, Model.SubscriptionState state, string name, string description,
                             string iconUrl, string launchUrl, string registryPath, string category,
                             bool isDesktop, bool isMandatory, string[] keywords)
        {
            Id = id;
            RegistryPath = registryPath;
        }

        public string Id { get; }
        public string RegistryPath { get; }
    }
}

namespace Dazzle.Install
{
    public interface IShortcut
    {
        string TargetPath { get; }
        string Arguments { get; }
        string IconLocation { get; }
        string Location { get; }
    }

    public class Installer
    {
        /// <summary>
        /// Removes the association of HKCU Software\Classes\&lt;fta&gt; (its default value) when it
        /// names a progid that starts with the prefix.
        /// </summary>
        public void RemoveFileTypeAssociationByPrefix(string fta, string prefix)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + fta, true))
            {
                var progid = key?.GetValue("") as string;
                if (progid != null && progid.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    Tracer.CleanUp.Trace("Remove association {0} -> {1}", fta, progid);
                    key.DeleteValue("");
                }
            }
        }
    }

    public static class InstallAPI
    {
        public static void Uninstall(LocalResource resource)
        {
            Tracer.CleanUp.Trace("Uninstall {0}", resource.Id);
            RegUtils.DeleteSubKeyTree(Registry.CurrentUser, resource.RegistryPath, false);
        }
    }

    public static class Uninstaller
    {
        /// <summary>
        /// Removes dir, then each of its parents, while it is empty and lies below one of the roots;
        /// an empty root is skipped.
        /// </summary>
        public static void RemoveEmptyParentFoldersAbove(string dir, IEnumerable<string> roots)
        {
            var limits = roots.Where(r => !string.IsNullOrEmpty(r))
                              .Select(r => r.TrimEnd('\\', '/') + Path.DirectorySeparatorChar).ToList();
            while (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any() &&
                   limits.Any(r => dir.StartsWith(r, StringComparison.OrdinalIgnoreCase)))
            {
                Tracer.CleanUp.Trace("Remove empty folder {0}", dir);
                Directory.Delete(dir);
                dir = Path.GetDirectoryName(dir);
            }
        }
    }
}
