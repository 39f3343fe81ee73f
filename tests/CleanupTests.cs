/*
 * xUnit tests that run the cleanup steps against a prepared registry and file system, then check
 * what they leave behind: keys, links, folders, named events, killed processes and the logs
 * written beside the Cleanup assembly. Link files are built by WriteLink in the layout that
 * Shortcuts reads, and the last test runs Program.Main end to end under a time limit.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cleanup;
using Xunit;

namespace Tests
{
    public class CleanupTests : TestEnvironment
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Native = @"Software\Obrotro\Dazzle\Native\";

        private static string BesideCleanup(string log)
        {
            // The log sits beside the Cleanup assembly and is deleted first, so text from an
            // earlier run can't satisfy the assertions.
            var path = Path.Combine(Path.GetDirectoryName(typeof(Actions).Assembly.Location), log);
            File.Delete(path);
            return path;
        }

        [Fact]
        public void StoppingTheClientSetsBothEventsAndKillsListedProcesses()
        {
            // The events are created unsignalled and manual-reset, so WaitOne(0) afterwards is
            // true only if cleanup set them, and they stay set once set.
            var logoff = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\cleanup_SendLogoffMsgToCF");
            var stop = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\AppRStop");
            var viewer = Path.Combine(Root, "CDViewer");
            // The copy gives the sleeping process the name CDViewer; since it sleeps 60 seconds,
            // exiting within the 5-second wait shows it was killed.
            File.Copy("/bin/sleep", viewer);
            var process = Process.Start(viewer, "60");

            Actions.KillProcesses_Clean();
            Actions.KillProcesses_Dirty();

            Assert.True(logoff.WaitOne(0));
            Assert.True(stop.WaitOne(0));
            Assert.True(process.WaitForExit(5000));
        }

        [Fact]
        public void CleanUninstallHandsOfflineAppsToRadepnaAndRemovesBothKeys()
        {
            var radepnaLog = BesideCleanup("radepna.log");
            Key(Uninstall + "App1").SetValue("ObrotroID", "Store.App1");
            // PackageLocation is what GetRadeDeployApp_ByReg looks for, which makes Off1 an
            // offline record; its package need not exist.
            var offline = Key(Native + "Off1");
            offline.SetValue("ObrotroID", "Store.Off1");
            offline.SetValue("PackageLocation", "/nowhere/off1.pkg");

            SSPActions.RemoveSSPApps_Clean();

            Assert.False(KeyExists(Uninstall + "App1"));
            Assert.False(KeyExists(Native + "Off1"));
            var log = File.ReadAllText(radepnaLog);
            // The log is expected to name the offline record's key path in lowercase and never
            // mention app1.
            Assert.Contains(@"RadePNA_OfflineAppDelete HKEY_CURRENT_USER\software\obrotro\dazzle\native\off1", log);
            Assert.DoesNotContain("app1", log);
        }

        [Fact]
        public void DirtyRemovalDeletesClientShortcutsKeysAndFolders()
        {
            var stubs = Path.Combine(LocalAppData, "Obrotro", "Dazzle", "Stubs");
            var quickLaunch = Path.Combine(RoamingAppData, "Microsoft", "Internet Explorer", "Quick Launch", "Apps");
            // Both targets are written. Read replaces the base path with the target from the
            // environment-variable block, which still holds %LOCALAPPDATA% unexpanded.
            var stub = WriteLink(Desktop, "stub", "/old/app.exe", "%LOCALAPPDATA%/Obrotro/Dazzle/Stubs/app.exe", "", null);
            // This link has no target at all, so only its icon inside Stubs ties it to the client.
            var iconOnly = WriteLink(Desktop, "icon", null, null, "", Path.Combine(stubs, "app.ico"));
            var stubless = WriteLink(quickLaunch, "stubless", "/opt/client/SelfService.exe", null, "-launch -name app", null);
            // It has the same -launch argument as stubless but a different target, so it must
            // survive.
            var unrelated = WriteLink(Desktop, "editor", "/usr/bin/editor", null, "-launch", null);
            Key(Uninstall + "App1").SetValue("ObrotroID", "Store.App1");
            // An empty ObrotroID must not count as a client record.
            Key(Uninstall + "Other").SetValue("ObrotroID", "");
            // No folder overrides are set, so these are Config's defaults under local app data.
            var store = Directory.CreateDirectory(Path.Combine(LocalAppData, "Obrotro", "Dazzle", "Store")).FullName;
            var batch = Directory.CreateDirectory(Path.Combine(LocalAppData, "Obrotro", "Dazzle", "Batch")).FullName;

            SSPActions.RemoveSSPApps_Dirty();

            Assert.False(File.Exists(stub));
            Assert.False(File.Exists(iconOnly));
            Assert.False(File.Exists(stubless));
            Assert.True(File.Exists(unrelated));
            Assert.False(KeyExists(Uninstall + "App1"));
            Assert.True(KeyExists(Uninstall + "Other"));
            Assert.False(Directory.Exists(store));
            Assert.False(Directory.Exists(batch));
        }

        [Fact]
        public void FileTypeAssociationsNamingDazzleGoAndTheShellIsNotified()
        {
            var shellLog = BesideCleanup("shell32.log");
            var abc = Key(@"Software\Classes\.abc");
            // .abc is marked with DazzleFTAChoice and names a DazzleDefaultFTA progid. .xyz is
            // unmarked and names another progid, but carries a Dazzle handler value and a
            // lowercase dazzle.xyz OpenWithProgids entry.
            abc.SetValue("", "DazzleDefaultFTA.abc");
            abc.SetValue("DazzleFTAChoice", "1");
            Key(@"Software\Classes\DazzleDefaultFTA.abc\shell");
            var xyz = Key(@"Software\Classes\.xyz");
            xyz.SetValue("", "Other.xyz");
            xyz.SetValue("Handler", "Dazzle.xyz");
            Key(@"Software\Classes\Other.xyz\OpenWithProgids").SetValue("dazzle.xyz", "");

            SSPActions.CleanDefaultFTA();

            Assert.Null(Key(@"Software\Classes\.abc").GetValue(""));
            Assert.Null(Key(@"Software\Classes\.abc").GetValue("DazzleFTAChoice"));
            Assert.False(KeyExists(@"Software\Classes\DazzleDefaultFTA.abc"));
            Assert.NotNull(Key(@"Software\Classes\.xyz").GetValue("Handler"));

            SSPActions.RemoveFTA_Dirty();
            SSPActions.UpdateShell();

            // The dirty step keeps the foreign association and removes only the values naming
            // Dazzle; the lowercase entry must also go.
            Assert.Equal("Other.xyz", Key(@"Software\Classes\.xyz").GetValue(""));
            Assert.Null(Key(@"Software\Classes\.xyz").GetValue("Handler"));
            Assert.Empty(Key(@"Software\Classes\Other.xyz\OpenWithProgids").GetValueNames());
            // 0x08000000 is SHCNE_ASSOCCHANGED, as sent by InstallUtils.NotifyShellOfUpdate.
            Assert.Contains("SHChangeNotify 0x08000000", File.ReadAllText(shellLog));
        }

        [Fact]
        public void CachedDataAndTopLevelBackupsGo()
        {
            var dazzle = Path.Combine(LocalAppData, "Obrotro", "Dazzle");
            foreach (var dir in new[] { "Cache", "RawCache", "ImageCache", "Temp", "LocalStore", @"Store/Sub" })
            {
                // Each folder gets a Backup-1.xml; Store/Sub puts one a level deeper.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dazzle, dir)).FullName, "Backup-1.xml"), "");
            }
            File.WriteAllText(Path.Combine(dazzle, "Store", "Keep.xml"), "");

            SSPActions.RemoveLegacyFiles();
            SSPActions.RemoveCachedData();

            // Only Store remains at the top level. Inside it the top-level backup goes, while
            // Keep.xml and the backup in Sub stay.
            Assert.Equal(new[] { "Store" }, Directory.GetDirectories(dazzle).Select(Path.GetFileName));
            Assert.False(File.Exists(Path.Combine(dazzle, "Store", "Backup-1.xml")));
            Assert.True(File.Exists(Path.Combine(dazzle, "Store", "Keep.xml")));
            Assert.True(File.Exists(Path.Combine(dazzle, "Store", "Sub", "Backup-1.xml")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UserConfigurationKeepsOnlyTheInstallRecordOrPerUserReceiver(bool installed)
        {
            var dazzle = Key(@"Software\Obrotro\Dazzle");
            dazzle.SetValue("FTAShortcut", "1");
            Key(@"Software\Obrotro\Dazzle\Sites\one");
            var receiver = Key(@"Software\Obrotro\Receiver");
            receiver.SetValue("UpgradeDone", "1");
            receiver.SetValue("Keep", "1");
            Key(@"Software\Obrotro\Receiver\CtxAccount");
            if (installed)
            {
                dazzle.SetValue("InstallDir", "/opt/client");
                Key(Uninstall + "ObrotroOnlinePluginPackWeb");
            }

            SSPActions.CleanUserConfig();
            ReceiverCoreActions.CleanUserConfig();

            // Sites and CtxAccount always go. When installed, both keys stay with only InstallDir
            // and Keep; otherwise both keys go entirely.
            Assert.Equal(installed, KeyExists(@"Software\Obrotro\Dazzle"));
            Assert.False(KeyExists(@"Software\Obrotro\Dazzle\Sites"));
            Assert.False(KeyExists(@"Software\Obrotro\Receiver\CtxAccount"));
            Assert.Equal(installed, KeyExists(@"Software\Obrotro\Receiver"));
            if (installed)
            {
                Assert.Equal(new[] { "installdir" }, Key(@"Software\Obrotro\Dazzle").GetValueNames().Select(n => n.ToLower()));
                Assert.Equal(new[] { "keep" }, Key(@"Software\Obrotro\Receiver").GetValueNames().Select(n => n.ToLower()));
            }
        }

        [Fact]
        public void PerMachineRestartResetsIcaAndStartsTheClientFromInstallDir()
        {
            var icaConf = InstallStub("IcaConf.exe", Path.Combine(LocalAppData, "Program Files", "Obrotro", "Receiver", "icaconf.exe"));
            var selfService = InstallStub("SelfService.exe", Path.Combine(Root, "client", "SelfService.exe"));
            var dazzle = Key(@"Software\Obrotro\Dazzle");
            dazzle.SetValue("InstallDir", Path.GetDirectoryName(selfService));
            // An int is stored as a DWORD 1, which Config.IsRxWeb reads as true.
            dazzle.SetValue("IsRxWeb", 1);
            Key(@"Software\Obrotro\ICA Client\Engine");
            Key(@"Software\Obrotro\Program Neighborhood Agent");

            // Each line writes 200,000 bytes, more than a typical pipe buffer holds, to standard
            // output and to standard error. Main can finish only if IcaConf's output is read while
            // it runs.
            File.AppendAllText(icaConf, "head -c 200000 /dev/zero\nhead -c 200000 /dev/zero >&2\n");

            // Main runs on a task with a 30-second limit, so a hang fails the test instead of
            // blocking it.
            Assert.True(Task.Run(() => Program.Main(new[] { "-perMachine", "-restart" })).Wait(TimeSpan.FromSeconds(30)),
                        "Cleanup hung on IcaConf's output");

            Assert.False(KeyExists(@"Software\Obrotro\ICA Client"));
            Assert.False(KeyExists(@"Software\Obrotro\Program Neighborhood Agent"));
            Assert.Contains("IcaConf import --replace -f -all Configuration",
                            File.ReadAllText(Path.Combine(Path.GetDirectoryName(icaConf), "IcaConf.log")));
            // The restarted client runs on its own, so its log is waited for rather than read at
            // once.
            WaitForLog(Path.Combine(Root, "client", "SelfService.log"), "SelfService -showMyApps");
        }

        /// <summary>
        /// Writes a shell link (MS-SHLLINK) with the target as a local base path, as an
        /// environment-variable block, or both, and the arguments and icon location as strings.
        /// </summary>
        private static string WriteLink(string dir, string name, string target, string variableTarget, string arguments, string icon)
        {
            var path = Path.Combine(Directory.CreateDirectory(dir).FullName, name + ".lnk");
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // HeaderSize is 0x4C. A zero CLSID, the flags and 52 zero bytes complete the
                // 76-byte header, so Read starts right after it.
                writer.Write(0x4C);
                writer.Write(new byte[16]);
                // The flags are 0x2 for LinkInfo, 0x20 for arguments (always written, even when
                // empty), 0x40 for the icon, 0x80 for Unicode strings and 0x200 for the
                // environment-variable block.
                writer.Write((target != null ? 0x2 : 0) | 0x20 | (icon != null ? 0x40 : 0) | 0x80 | (variableTarget != null ? 0x200 : 0));
                writer.Write(new byte[52]);
                if (target != null)
                {
                    var basePath = Encoding.ASCII.GetBytes(target + "\0");
                    // LinkInfo holds the size, header size 28, flags 1 for a local base path, the
                    // volume offset, base path offset 28 and two zero offsets. For "/old/app.exe"
                    // the size is 28 + 13 = 41.
                    foreach (var field in new[] { 28 + basePath.Length, 28, 1, 0, 28, 0, 0 })
                    {
                        writer.Write(field);
                    }
                    writer.Write(basePath);
                }
                foreach (var text in new[] { arguments, icon })
                {
                    if (text != null)
                    {
                        // Lengths count characters; Read doubles them because the Unicode flag is
                        // set.
                        writer.Write((ushort)text.Length);
                        writer.Write(Encoding.Unicode.GetBytes(text));
                    }
                }
                if (variableTarget != null)
                {
                    // The block size is 0x314 = 788: size, signature, a zeroed 260-byte ANSI
                    // field, then the 520-byte Unicode field at offset 268 that Read tries first.
                    // Its zero padding ends the string.
                    writer.Write(0x314);
                    writer.Write(0xA0000001);
                    writer.Write(new byte[260]);
                    var unicode = Encoding.Unicode.GetBytes(variableTarget);
                    writer.Write(unicode);
                    writer.Write(new byte[520 - unicode.Length]);
                }
                // A size below 8 ends Read's loop over the extra-data blocks.
                writer.Write(0);
            }
            return path;
        }
    }
}
