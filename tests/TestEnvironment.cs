using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Gives each test its own local and roaming app data, desktop and registry keys; the folders
    /// hold a space so that quoting is tried too.
    /// </summary>
    public abstract class TestEnvironment : IDisposable
    {
        private static readonly string[] Keys =
            { @"Software\Obrotro", @"Software\Classes", @"Software\Microsoft\Windows\CurrentVersion\Uninstall" };

        protected readonly string Root = Path.Combine(Path.GetTempPath(), "dazzle tests", Guid.NewGuid().ToString("N"));
        protected string LocalAppData => Path.Combine(Root, "local app data");
        protected string RoamingAppData => Path.Combine(Root, "roaming");
        protected string Desktop => Path.Combine(Root, "Desktop");

        protected TestEnvironment()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", LocalAppData);
            Environment.SetEnvironmentVariable("APPDATA", RoamingAppData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", RoamingAppData);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            ClearRegistry();
        }

        public void Dispose()
        {
            ClearRegistry();
            Directory.Delete(Root, true);
        }

        private static void ClearRegistry()
        {
            foreach (var key in Keys)
            {
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }

        protected static RegistryKey Key(string path)
        {
            return Registry.CurrentUser.CreateSubKey(path);
        }

        protected static bool KeyExists(string path)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(path))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Copies a stand-in of stubs/ to the path given, so that its log is the test's own.
        /// </summary>
        protected static string InstallStub(string name, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", name), path);
            return path;
        }

        /// <summary>
        /// The text of a log that a started stand-in writes, once it holds the text expected.
        /// </summary>
        protected static string WaitForLog(string path, string expected)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                var text = File.Exists(path) ? File.ReadAllText(path) : "";
                if (text.Contains(expected))
                {
                    return text;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(path + " never held " + expected);
        }
    }
}
