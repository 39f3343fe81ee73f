/*
 * Removes a per-user install's apps, shortcuts, registry entries, file type associations, caches
 * and running processes, in steps grouped into static classes whose methods callers invoke one at
 * a time. The "Clean" methods go through the product's own uninstall and shutdown paths. The
 * "Dirty" methods delete shortcuts, registry keys, values and folders directly, matching them by
 * name, path or stored id. Most steps log and swallow exceptions, so one failure does not stop the
 * rest. State passes only through the registry, the file system and Config, plus local lists such
 * as the shortcut files that RemoveSSPApps_Dirty gathers first and deletes later.
 */
namespace Cleanup
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Dazzle;
    using Dazzle.DB;
    using Dazzle.Install;
    using Microsoft.Win32;

    /// <summary>
    /// Cleanup steps for SSP apps, shortcuts, file type associations, legacy backup files, caches
    /// and per-user settings.
    /// </summary>
    public static class SSPActions
    {
        /// <summary>
        /// Delegates to CleanFTAByPrefix with the DazzleDefaultFTA prefix.
        /// </summary>
        public static void CleanDefaultFTA()
        {
            CleanFTAByPrefix("DazzleDefaultFTA");
        }

        /// <summary>
        /// Works in two passes. First, for each extension that ScanRegistryForDefaultFTAs reports,
        /// it deletes the DazzleFTAChoice value under HKCU Software\Classes\&lt;ext&gt; and then
        /// calls RemoveFileTypeAssociationByPrefix with that extension and prefix; a failure skips
        /// only that extension. Second, it deletes every HKCU Software\Classes subkey whose name
        /// starts with prefix.
        /// </summary>
        private static void CleanFTAByPrefix(string prefix)
        {
            var installer = new Installer();
            foreach (var fta in Dazzle.Install.Env.InstallUtils.ScanRegistryForDefaultFTAs())
            {
                try
                {
                    RegUtils.DeleteHKCUValue(@"Software\Classes\" + fta, "DazzleFTAChoice");
                    installer.RemoveFileTypeAssociationByPrefix(fta, prefix);
                }
                catch (Exception ex)
                {
                    Tracer.CleanUp.Error(ex, "failed to remove default fta for : {0}", fta);
                }
            }

            // Matching uses StartsWith with OrdinalIgnoreCase. Example: with prefix "Dazzle.", a
            // key "dazzle.app1" is deleted, while "MyDazzle.app" is kept because the text is not
            // at the start.
            using (Tracer.CleanUp.Block("Scan Registry for Default FTA handler progid"))
            {
                try
                {
                    // Opened writable because DeleteSubKeyTree is called on this handle. If
                    // opening or enumerating throws, the outer catch logs it and the whole second
                    // pass is skipped.
                    using (var regClasses = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
                    {
                        foreach (var keyName in regClasses.GetSubKeyNames())
                        {
                            if (keyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // Deletes the key with all its children; a failure here skips
                                    // only this key and the scan goes on.
                                    regClasses.DeleteSubKeyTree(keyName);
                                }
                                catch (Exception ex)
                                {
                                    Tracer.CleanUp.Error(ex, "Error - ignore");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.CleanUp.Error(ex, "Error - ignore");
                }
            }
        }

        public static void UpdateShell()
        {
            Dazzle.Install.Env.InstallUtils.NotifyShellOfUpdate();
        }

        /// <summary>
        /// Uninstalls each app registered under HKCU, found by an ObrotroID value in two places:
        /// the Windows Uninstall key and Software\Obrotro\Dazzle\Native. Matches go into two
        /// parallel lists that share an index. allprogsrid holds the full key name and allprogsreg
        /// holds the same name relative to HKCU. Rade-deployed apps are first deleted offline
        /// through RadePnaDLL, then every match is passed to InstallAPI.Uninstall. An app with keys
        /// in both places gives one entry per key.
        /// </summary>
        public static void RemoveSSPApps_Clean()
        {
            try
            {
                using (Tracer.CleanUp.Block("CleanPrograms"))
                {
                    // C64 SSP native

                    IList<string> allprogsrid = new List<string>();
                    // Must stay in step with allprogsrid: both lists are appended together, so
                    // index i names the same key in each.
                    IList<string> allprogsreg = new List<string>();

                    using (var regUninstall = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                    {
                        if (regUninstall != null)
                        {
                            foreach (var keyName in regUninstall.GetSubKeyNames())
                            {
                                using (var key = regUninstall.OpenSubKey(keyName))
                                {
                                    // OpenSubKey gives null for a subkey that cannot be opened
                                    // after GetSubKeyNames listed it; such keys are logged and
                                    // skipped.
                                    if (key == null)
                                    {
                                        Tracer.CleanUp.Trace("Failed to open key {0}, ignore", keyName);
                                        continue;
                                    }

                                    // Any string value counts, including an empty one. A value of
                                    // another registry type becomes null through the as cast, and
                                    // the key is skipped.
                                    var ObrotroID = key.GetValue("ObrotroID") as string;
                                    if (ObrotroID != null)
                                    {
                                        Tracer.CleanUp.Trace("Found app {0}", ObrotroID);
                                        Tracer.CleanUp.Trace(" add to cleanup list");
                                        allprogsrid.Add(key.Name);
                                        // Strips the root name and its backslash. Example:
                                        // HKEY_CURRENT_USER is 17 characters, so for
                                        // HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\App1
                                        // the substring starts at index 18 and leaves
                                        // Software\Microsoft\Windows\CurrentVersion\Uninstall\App1.
                                        allprogsreg.Add(key.Name.Substring(Registry.CurrentUser.Name.Length + 1));
                                    }
                                }
                            }
                        }
                    }

                    // obrotro native
                    using (var obrotroNative = Registry.CurrentUser.OpenSubKey(
                        @"Software\Obrotro\Dazzle\Native", true))
                    {
                        // Same scan as the Uninstall key above; a missing Native key gives null
                        // and this part is skipped.
                        if (obrotroNative != null)
                        {
                            foreach (var keyName in obrotroNative.GetSubKeyNames())
                            {
                                using (var key = obrotroNative.OpenSubKey(keyName))
                                {
                                    if (key == null)
                                    {
                                        Tracer.CleanUp.Trace("Failed to open key {0}, ignore", keyName);
                                        continue;
                                    }

                                    var ObrotroID = key.GetValue("ObrotroID") as string;
                                    if (ObrotroID != null)
                                    {
                                        Tracer.CleanUp.Trace("Found app {0}", ObrotroID);
                                        Tracer.CleanUp.Trace(" add to cleanup list");
                                        allprogsrid.Add(key.Name);
                                        allprogsreg.Add(key.Name.Substring(Registry.CurrentUser.Name.Length + 1));
                                    }
                                }
                            }
                        }
                    }

                    // Runs before the uninstall loop below. Only entries for which
                    // GetRadeDeployApp_ByReg returns true on the HKCU-relative path are deleted.
                    // The first call into RadePnaDLL runs its static constructor, which preloads
                    // radepna.dll from the Config path. The uint result is ignored, and exceptions
                    // are logged per app.
                    Control.RunBlock("rade", "Remove rade app packages", () =>
                                                                             {
                                                                                 for (var i = 0; i < allprogsreg.Count; i++)
                                                                                 {
                                                                                     // only do this for rade deployed app...
                                                                                     if (Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(allprogsreg[i]))
                                                                                     {
                                                                                         try
                                                                                         {
                                                                                             // The id passed here is the full key name including
                                                                                             // the HKEY_CURRENT_USER root, collected into
                                                                                             // allprogsrid, not the ObrotroID value read from
                                                                                             // the key.
                                                                                             RadePnaDLL.RadePNA_OfflineAppDelete(
                                                                                                 allprogsrid[i]);
                                                                                         }
                                                                                         catch (Exception ex)
                                                                                         {
                                                                                             Tracer.CleanUp.Error(ex, "rade cleanup (ignore)");
                                                                                         }
                                                                                     }
                                                                                 }
                                                                             });

                    // Set once for the whole loop and not restored in this method, so it stays
                    // false for whatever runs afterwards in this process.
                    Config.ConfigMgrSupportEnabled = false;
                    for (var i = 0; i < allprogsreg.Count; i++)
                    {
                        try
                        {
                            // Each entry is wrapped in a LocalResource built from the full key
                            // name and the HKCU-relative path at the same index. A failing
                            // uninstall is logged and the loop moves on to the next index.
                            Dazzle.Install.InstallAPI.Uninstall(
                                new Dazzle.ResourceProvider.LocalResource(null, allprogsrid[i],
                                                                          Dazzle.Model.SubscriptionState.Subscribed, "name", "desc",
                                                                          null, null, allprogsreg[i], null, false, false,
                                                                          null));
                        }
                        catch (Exception ex)
                        {
                            Tracer.CleanUp.Error(ex, "Error uninstalling {0}", allprogsreg[i]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown while reading the registry or out of RunBlock, which
                // ends the whole step.
                Tracer.CleanUp.Error(ex, "Error during cleanup");
            }
        }

        /// <summary>
        /// Removes SSP traces without calling the installer. It first collects shortcut files to
        /// delete from the user's Start menu, Quick Launch, desktop and Startup folder. It then
        /// deletes Uninstall keys that carry a non-empty ObrotroID, then deletes the collected
        /// files and any parent folders they leave empty. Last, it removes SSP directories and
        /// class keys starting with "Dazzle.". Both collecting blocks must run before the deletion
        /// loop, because they share filesToDelete with it.
        /// </summary>
        public static void RemoveSSPApps_Dirty()
        {
            // Filled by the shortcut block and the startup-group block, then consumed by the
            // deletion loop after the registry step.
            IList<string> filesToDelete = new List<string>();

            Control.RunBlock("shortcuts_dirty", "List shortcuts for removal",
                             () =>
                             {
                                 foreach (var shortcut in ListAllShortcutsForPotentialRemoval())
                                 {
                                     try
                                     {
                                         // Uses the icon path when the shortcut has no target and
                                         // skips the shortcut when both are empty. Environment
                                         // variables are expanded before the directory is taken.
                                         var target = shortcut.TargetPath;

                                         if (String.IsNullOrEmpty(target))
                                         {
                                             target = shortcut.IconLocation;
                                         }

                                         if (String.IsNullOrEmpty(target))
                                         {
                                             continue;
                                         }

                                         target = Utils.ExpandEnvironmentVariables(target);
                                         var targetDir = Path.GetDirectoryName(target);

                                         if (String.IsNullOrEmpty(targetDir))
                                         {
                                             continue;
                                         }

                                         // Stub shortcuts are recognized by the directory of their
                                         // expanded target. Whole paths are compared, ignoring
                                         // case, so a target in a subfolder of CommonStubDirectory
                                         // or AnthemStoreDirectory does not match.
                                         if (targetDir.Equals(Config.CommonStubDirectory,
                                                              StringComparison.OrdinalIgnoreCase) ||
                                             targetDir.Equals(Config.AnthemStoreDirectory,
                                                              StringComparison.OrdinalIgnoreCase))
                                         {
                                             Tracer.CleanUp.Trace("Delete SSP Stub shortcut {0}", shortcut.Location);
                                             filesToDelete.Add(shortcut.Location);
                                         }
                                         else if (shortcut.TargetPath.EndsWith("SelfService.exe",
                                                                               StringComparison.InvariantCultureIgnoreCase) &&
                                                  shortcut.Arguments.StartsWith("-launch"))
                                         {
                                             Tracer.CleanUp.Trace("Delete SSP stubless shortcut {0}", shortcut.Location);
                                             filesToDelete.Add(shortcut.Location);
                                         }
                                         else if (shortcut.TargetPath.EndsWith(@"\citrix\ica client\pnagent.exe",
                                                                               StringComparison.InvariantCultureIgnoreCase))
                                         {
                                             Tracer.CleanUp.Trace("Delete PNA (receiver 3.4) stubless shortcut {0}",
                                                                  shortcut.Location);
                                             filesToDelete.Add(shortcut.Location);
                                         }
                                         else
                                         {
                                             // Shortcuts that are kept are only logged at detail
                                             // level.
                                             Tracer.CleanUp.Trace(TraceKind.Detail, "Skip shortcut {0}->{1}",
                                                                  shortcut.Location, target);
                                         }
                                     }
                                     catch (Exception e)
                                     {
                                         // A shortcut that cannot be read is skipped without
                                         // stopping the scan.
                                         Tracer.CleanUp.Error(e, "Reading shortcut (skip)");
                                     }
                                 }
                             });

            // Adds Startup-folder shortcuts to the same list; CleanupStartupGroup holds the match
            // rule.
            Control.RunBlock("startupgroup_dirty", "Clean Startup Group", () => CleanupStartupGroup(filesToDelete));

            Control.RunBlock("appregistry_dirty", "Clean app entries from registry",
                             () =>
                             {
                                 using (var regUninstall = Registry.CurrentUser.OpenSubKey(
                                     @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
                                 {
                                     if (regUninstall != null)
                                     {
                                         // Names are gathered first and deleted in a second loop,
                                         // after each child key handle from OpenSubKey has been
                                         // disposed.
                                         var deleteRegKeys = new List<string>();

                                         foreach (var keyName in regUninstall.GetSubKeyNames())
                                         {
                                             var isSSP = false;
                                             using (var key = regUninstall.OpenSubKey(keyName))
                                             {
                                                 if (key == null)
                                                 {
                                                     Tracer.CleanUp.Trace("Failed to open sub key {0}", keyName);
                                                     continue;
                                                 }
                                                 var ObrotroID = key.GetValue("ObrotroID") as string;
                                                 // An empty ObrotroID does not count here, whereas
                                                 // the clean path accepts any non-null string.
                                                 isSSP = !String.IsNullOrEmpty(ObrotroID);
                                             }

                                             if (isSSP)
                                             {
                                                 deleteRegKeys.Add(keyName);
                                             }
                                         }

                                         foreach (var key in deleteRegKeys)
                                         {
                                             Tracer.CleanUp.Trace("Delete reg key for " + key);

                                             try
                                             {
                                                 // Removes the app's Uninstall entry with all its
                                                 // subkeys; a failure skips only that entry.
                                                 regUninstall.DeleteSubKeyTree(key);
                                             }
                                             catch (Exception ex)
                                             {
                                                 Tracer.CleanUp.Error(ex, "Error deleting reg key, ignore");
                                             }
                                         }
                                     }
                                 }
                             });

            // Boundary folders handed to RemoveEmptyParentFoldersAbove, covering both the
            // all-users and the current-user Start menu and Programs folders.
            var pathsToCleanEmptyParentsFrom = new[]
                    {
                        Utils.GetAllUsersStartMenuDir(), Utils.GetAllUsersProgramsDir(), Utils.GetCurrentUserStartMenuDir(),
                        Utils.GetCurrentUserProgramsDir()
                };

            // Runs after the registry step and outside RunBlock; each file's failure is logged and
            // the loop goes on.
            foreach (var file in filesToDelete)
            {
                Tracer.CleanUp.Trace("Remove file " + file);

                try
                {
                    // The parent directory is taken before the delete so it can be passed, with
                    // the boundary folders, to RemoveEmptyParentFoldersAbove once the file is
                    // gone.
                    var parentDir = Path.GetDirectoryName(file);
                    FileUtils.SafeDeleteFile(file);
                    Dazzle.Install.Uninstaller.RemoveEmptyParentFoldersAbove(parentDir,
                                                                              pathsToCleanEmptyParentsFrom);
                }
                catch (Exception ex)
                {
                    Tracer.CleanUp.Error(ex, "Error removing file, ignore");
                }
            }

            // Runs last, after shortcuts pointing into these folders have been deleted.
            // CleanFTAByPrefix here uses the prefix "Dazzle.", which differs from the
            // DazzleDefaultFTA prefix used by CleanDefaultFTA.
            Control.RunBlock("sspdirectories_dirty", "Remove Directories",
                () =>
                    {
                        FileUtils.SafeDeleteDirectory(Config.AnthemStoreDirectory);
                        CleanFTAByPrefix("Dazzle.");
                        FileUtils.SafeDeleteDirectory(Config.BatchFileDir);
                        FileUtils.SafeDeleteDirectory(@"%APPDATA%\citrix\dazzle");
                    });
        }

        /// <summary>
        /// Adds to filesToDelete each shortcut in the top level of the current user's Startup
        /// folder whose expanded target is selfserviceplugin.exe, ignoring case, inside one of four
        /// install directories. Shortcuts with no target are skipped, and subfolders of Startup are
        /// not searched.
        /// </summary>
        private static void CleanupStartupGroup(IList<string> filesToDelete)
        {
            var startupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            var startupGroup =
                Dazzle.Install.Env.Shortcuts.GetShortcuts(startupDir, SearchOption.TopDirectoryOnly);

            var obrotroPath = Utils.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\Citrix\SelfService\Program Files");
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                               @"\Citrix\SelfServicePlugin";
            // Derives the 32-bit directory by text replacement. Example: C:\Program
            // Files\...\SelfServicePlugin becomes C:\Program Files (x86)\...\SelfServicePlugin.
            var programFiles86 = programFiles.Replace("Program Files",
                                                          "Program Files (x86)");

            IList<string> knownPaths = new[]
                                           {Config.AnthemInstallDirectory, obrotroPath, programFiles, programFiles86};

            foreach (var shortCut in startupGroup)
            {
                var target = shortCut.TargetPath;

                if (!String.IsNullOrEmpty(target))
                {
                    target = Utils.ExpandEnvironmentVariables(target);
                    var targetDir = Path.GetDirectoryName(target);

                    var targetFileName = Path.GetFileName(target);

                    // Both tests must pass. The directory must equal one of knownPaths exactly,
                    // ignoring case, so a target in a subfolder of an install directory is not
                    // matched.
                    if (knownPaths.Contains(targetDir, StringComparer.OrdinalIgnoreCase) &&
                        targetFileName.Equals("selfserviceplugin.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        filesToDelete.Add(shortCut.Location);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers shortcuts from the current user's Start menu, Quick Launch and desktop, each
        /// searched recursively. They are returned as one sequence in that order; all-users
        /// locations are not included.
        /// </summary>
        private static IEnumerable<IShortcut> ListAllShortcutsForPotentialRemoval()
        {
            var currentUserStartMenu =
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            var currentUserQL =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                             @"Microsoft\Internet Explorer\Quick Launch");
            var currentUserDesktop =
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            var fromCurrentUserStartMenu =
                Dazzle.Install.Env.Shortcuts.GetShortcuts(currentUserStartMenu, SearchOption.AllDirectories);
            var fromQL =
                Dazzle.Install.Env.Shortcuts.GetShortcuts(currentUserQL, SearchOption.AllDirectories);
            var fromCurrentUserDesktop =
                Dazzle.Install.Env.Shortcuts.GetShortcuts(currentUserDesktop, SearchOption.AllDirectories);

            return fromCurrentUserStartMenu.Concat(fromQL).Concat(fromCurrentUserDesktop);
        }

        /// <summary>
        /// Deletes files named Backup-*.xml, ignoring case, directly inside AnthemStoreDirectory;
        /// other files and subfolders are left alone. Returns at once when the directory is
        /// missing.
        /// </summary>
        public static void RemoveLegacyFiles()
        {
            if (!Directory.Exists(Config.AnthemStoreDirectory))
            {
                return;
            }

            // The try wraps the whole loop, so an exception from the listing or from a delete
            // stops the remaining deletes and is logged once.
            try
            {
                foreach (var file in Directory.GetFiles(Config.AnthemStoreDirectory))
                {
                    var fname = Path.GetFileName(file);

                    if (fname.StartsWith("Backup-", StringComparison.OrdinalIgnoreCase) &&
                        fname.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        FileUtils.SafeDeleteFile(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "deleting file");
            }
        }

        /// <summary>
        /// Walks all of HKCU Software\Classes through CleanClasses and removes keys, value names
        /// and string values that contain dazzle.
        /// </summary>
        public static void RemoveFTA_Dirty()
        {
            using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true))
            {
                CleanClasses(classes);
            }
        }

        /// <summary>
        /// Depth-first walk. A subkey whose lowercased name contains dazzle is deleted with its
        /// whole subtree and not walked; any other subkey is opened writable and walked in turn.
        /// Next, each value of this key is deleted when its name or its string data contains
        /// dazzle. Example: a value Default with data C:\Dazzle\app.exe is deleted, while a key
        /// MyApp is searched. Progress goes to the console. An exception ends the walk of that one
        /// key only, because each recursive call has its own catch.
        /// </summary>
        private static void CleanClasses(RegistryKey RegKey)
        {
            try
            {
                foreach (string SubKeyName in RegKey.GetSubKeyNames())
                {
                    if (SubKeyName.ToLower().Contains("dazzle"))
                    {
                        Console.Out.WriteLine("- Remove key " + RegKey.Name + "\\" + SubKeyName);
                        try
                        {
                            RegKey.DeleteSubKeyTree(SubKeyName);
                        }
                        catch (Exception)
                        {
                            Console.Out.WriteLine("! failed to delete sub key");
                        }
                    }
                    else
                    {
                        // Opened writable because deletions may happen inside it. If the open
                        // gives null, the recursive call throws on it and its catch logs the
                        // error.
                        using (var SubKey = RegKey.OpenSubKey(SubKeyName, true))
                        {
                            CleanClasses(SubKey);
                        }
                    }
                }
                foreach (string ValName in RegKey.GetValueNames())
                {
                    if (ValName.ToLower().Contains("dazzle"))
                    {
                        Console.Out.WriteLine("- Remove " + RegKey.Name + "\\" + ValName);
                        try
                        {
                            RegKey.DeleteValue(ValName);
                        }
                        catch (Exception)
                        {
                            Console.Out.WriteLine("! failed to delete value");
                        }
                    }
                    else
                    {
                        // Only string and expandable-string data are tested; the as cast gives
                        // null for numbers, binary and multi-string values.
                        var val = RegKey.GetValue(ValName) as string;
                        if (val != null && val.ToLower().Contains("dazzle"))
                        {
                            Console.Out.WriteLine("- Remove " + RegKey.Name + "\\" + ValName);
                            try
                            {
                                RegKey.DeleteValue(ValName);
                            }
                            catch (Exception)
                            {
                                Console.Out.WriteLine("! failed to delete value");
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // The ?. keeps the log call from throwing when RegKey itself is null.
                Tracer.CleanUp.Error(ex, "Cleaning registry "+ RegKey?.Name);
            }
        }

        /// <summary>
        /// Deletes five cache and store folders taken from Config, one call each.
        /// </summary>
        public static void RemoveCachedData()
        {
            FileUtils.SafeDeleteDirectory(Config.CacheDirectory);
            FileUtils.SafeDeleteDirectory(Config.RawCacheDir);
            FileUtils.SafeDeleteDirectory(Config.ImageCacheDir);
            FileUtils.SafeDeleteDirectory(Config.TempDirectory);
            FileUtils.SafeDeleteDirectory(Config.AnthemLocalStoreDirectory);
        }

        /// <summary>
        /// When InstallDir is missing or empty, the whole Software\Obrotro\Dazzle tree is removed.
        /// Otherwise only the Sites subtree and two values are removed, and the rest, including
        /// InstallDir, is kept.
        /// </summary>
        public static void CleanUserConfig()
        {
            // get install dir
            var InstallDir = RegUtils.GetValue(false, @"Software\Obrotro\Dazzle", "InstallDir", null) as string;

            // if no install, delete software\obrotro\dazzle
            if (string.IsNullOrEmpty(InstallDir))
            {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Dazzle", false);
            }
            else
            {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Dazzle\Sites", false);
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Dazzle", "FirstRunInstallDate");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Dazzle", "FTAShortcut");
            }
        }
    }

    /// <summary>
    /// Resets per-user Receiver settings; how much is removed depends on whether a per-user
    /// uninstall key is present.
    /// </summary>
    public static class ReceiverCoreActions
    {
        public static void CleanUserConfig()
        {
            // With this Uninstall key present, Software\Obrotro\Receiver is kept and only the
            // listed subkeys and values are removed; without it, the whole key is deleted.
            var isPerUser = RegUtils.HasRegKey(false, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb");
            Tracer.CleanUp.Trace("ReceiverCore.CleanUserConfig isPerUser={0}", isPerUser);

            if (!isPerUser)
            {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver", false);
            }
            else
            {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\CtxAccount", false);

                // there may some settings to move to make IC12.x behave nicely, but focus on the offending rade/anthem entries
                // for now
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\SR", false);
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\InstallDetect", false);
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Receiver\Inventory", false);

                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "EnableX1FTU");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ConnectivityStatusMessage");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "UpgradeDone");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "VPNInstalled");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "VPNIsFB");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "VPNConnected");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "NetworkConnectivity");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "PrimaryDomain");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "CertRootKey");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "PendingUpdateCheck");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "PendingUpdateCheckFlags");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ToasterDockedHorizontal");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "LastToasterX");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ToasterDockedVertical");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "LastToasterY");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ShowActiveApps");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "HideAddAccountOnRestart");
            }

            // Runs in both branches.
            FileUtils.SafeDeleteDirectory(@"%LOCALAPPDATA%\Citrix\Receiver");
        }
    }

    /// <summary>
    /// Resets per-user client settings and, when perMachine is true, runs IcaConf to import its
    /// configuration again.
    /// </summary>
    public static class ICAActions
    {
        public static void ResetICAConfig(bool perMachine)
        {
            using (var icaReg = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro", true))
            {
                // A null icaReg is passed straight through when Software\Obrotro is missing.
                RegUtils.DeleteSubKeyTree(icaReg, "ICA Client", false);
                RegUtils.DeleteSubKeyTree(icaReg, "Program Neighborhood Agent", false);
            }

            if (perMachine)
            {
                // Only the per-machine case runs IcaConf. If the path from GetIcaConfPath does not
                // exist on disk, the block returns without doing anything.
                Control.RunBlock("icaconf", "IcaConf to reset configuration", () =>
                    {
                        // FOR 3.0 compat
                        var path = GetIcaConfPath();

                        if (!File.Exists(path))
                        {
                            return;
                        }

                        // Runs hidden with both output streams redirected; .NET requires
                        // UseShellExecute to be false for redirection.
                        var start = new ProcessStartInfo(path, "import --replace -f -all Configuration")
                        {
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false
                        };
                        var p = Process.Start(start);
                        p.BeginOutputReadLine();
                        p.BeginErrorReadLine();

                        // Output is read and dropped, so IcaConf never blocks on a full pipe; waiting
                        // here keeps the next cleanup step from starting while IcaConf is still running.
                        p.WaitForExit();
                    });
            }
        }

        /// <summary>
        /// Probes candidate IcaConf.exe locations in order and returns the first that exists: the
        /// ProgramFiles-based path, its (x86) variant, two fixed C: paths, then four paths under
        /// LOCALAPPDATA. The last candidate is returned without an existence check, so callers must
        /// test the result, as ResetICAConfig does.
        /// </summary>
        private static string GetIcaConfPath()
        {
            // we accept the following places...
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     @"Obrotro\ICA Client\IcaConf.exe");
            if (File.Exists(path))
            {
                return path;
            }
            
            // look into 32-bit
            path = path.Replace("Program Files", "Program Files (x86)");
            if (File.Exists(path))
            {
                return path;
            }

            // check if it's native 64
            path = @"C:\program files (x86)\citrix\ica client\icaconf.exe";
            if (File.Exists(path))
            {
                return path;
            }

            // check if it's native 32
            path = @"C:\program files\obrotro\ica client\icaconf.exe";
            if (File.Exists(path))
            {
                return path;
            }
            
            path = Utils.ExpandEnvironmentVariables(@"%localappdata%\Citrix\ICA Client\icaconf.exe");
            if (File.Exists(path))
            {
                return path;
            }

            path = Utils.ExpandEnvironmentVariables(@"%localappdata%\Citrix\Program Files\ICA Client\icaconf.exe");
            if (File.Exists(path))
            {
                return path;
            }

            path =
                Utils.ExpandEnvironmentVariables(
                    @"%localappdata%\Citrix\Program Files (x86)\ICA Client\icaconf.exe");
            if (File.Exists(path))
            {
                return path;
            }

            path =
                Utils.ExpandEnvironmentVariables(
                    @"%localappdata%\Program Files\Obrotro\Receiver\icaconf.exe");
            if (File.Exists(path))
            {
                return path;
            }

            path =
                Utils.ExpandEnvironmentVariables(
                    @"%localappdata%\Program Files (x86)\Citrix\Receiver\icaconf.exe");

            return path;
        }
    }

    /// <summary>
    /// Stops running client processes, either by signalling named events or by killing them, and
    /// can start SelfService.exe again.
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// Asks running components to shut down by setting two named manual-reset events in the
        /// session's Local namespace. Each event is created if it does not exist and opened if it
        /// does. Set only reaches a process that already holds a handle with that name, because the
        /// event is gone once this handle is disposed and no other handle remains. The signals sit
        /// in separate try blocks, so a failure on the first still sends the second.
        /// </summary>
        public static void KillProcesses_Clean()
        {
            try
            {
                // Signal CF to log off the sessions.
                using (var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\cleanup_SendLogoffMsgToCF"))
                {
                    eventWaitHandle.Set();
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Trying to send the mesaage to CF for logoff");
            }

            try
            {
                // AppR reset only kills the Receiver and ensures clean logoff
                using (var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\AppRStop"))
                {
                    eventWaitHandle.Set();
                }

                // Fixed 3000 ms pause before returning. It is skipped if creating or setting the
                // AppRStop event throws.
                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Trying to exit receier cleanly");
            }
        }

        /// <summary>
        /// Kills processes in the current session whose names are in processnames. Receiver is
        /// killed first, then each name in list order, which visits Receiver a second time;
        /// HasExited skips it there if it has already exited.
        /// </summary>
        public static void KillProcesses_Dirty()
        {
            try
            {
                var processes = Process.GetProcesses();
                var currentSession = Process.GetCurrentProcess().SessionId;

                IList<Process> relevantProcesses = new List<Process>();
                
                var processnames = new[]
                                       {
                                           "AuthManSvr", "SelfService", "SelfServicePlugin", "Receiver", "wfcrun32",
                                           "wfica32", "concentr", "PrefPanel", "nsload", "CDViewer","Browser"
                                       };

                foreach (var proc in processes)
                {
                    // ProcessName has no .exe extension, and Contains here uses default string
                    // equality, so the match is exact and case-sensitive. Processes in other
                    // sessions are left alone.
                    if (proc.SessionId == currentSession && processnames.Contains(proc.ProcessName))
                    {
                        relevantProcesses.Add(proc);
                    }
                }

                KillProcessByName(relevantProcesses, "Receiver");

                foreach (var name in processnames)
                {
                    KillProcessByName(relevantProcesses, name);
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Killing processes");
            }
        }

        /// <summary>
        /// Kills each listed process whose name equals name exactly. Errors, such as access being
        /// denied or the process exiting between the check and Kill, are logged and the loop
        /// continues.
        /// </summary>
        private static void KillProcessByName(IList<Process> processes, string name)
        {
            foreach (var process in processes)
            {
                if (process.ProcessName == name)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            Tracer.CleanUp.Trace("Killing process {0}: {1}", process.Id, process.ProcessName);
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.CleanUp.Error(ex, "Failed to  kill process {0}", process.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Starts SelfService.exe from AnthemInstallDirectory, passing -showMyApps when
        /// Config.IsRxWeb is set. A failed start is logged with the path and not rethrown.
        /// </summary>
        public static void RestartSSP()
        {
            var path = Path.Combine(Config.AnthemInstallDirectory, "SelfService.exe");
            try
            {
                if (Config.IsRxWeb)
                {
                    Process.Start(path, "-showMyApps");
                }
                else
                {
                    Process.Start(path);
                }
            }
            catch
            {
                Tracer.CleanUp.Error("Failed to start: " + path);
            }
        }

    }
}
