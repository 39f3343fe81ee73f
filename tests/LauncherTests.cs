/*
 * Runs the launcher's Program.Main in-process against a stub client and checks both the exit code
 * and the log the stub writes once started. The constructor copies the stub into the test's own
 * root and records its path in the registry. OfflineApp adds a registry record for an offline app.
 * StoreStandIn serves the store folder over HTTP for the online launches. Each assertion on the
 * log waits for a marker first, because the stub runs as a separate process and writes its log
 * after Main has returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dazzle.Launcher;
using Xunit;

namespace Tests
{
    public class LauncherTests : TestEnvironment
    {
        private readonly string client;
        private readonly string storeFolder;

        public LauncherTests()
        {
            // The stub sits in the test's root, so RadeClient.log beside it belongs to this test
            // alone.
            client = InstallStub("RadeClient.exe", Path.Combine(Root, "client", "RadeClient.exe"));
            // This value names the client to start. FailedLaunchesReturnTheirOutcome deletes the
            // file it names to get MissingSoftware.
            Key(@"Software\Obrotro\Dazzle").SetValue("ObrotroRadeProg", client);
            storeFolder = Directory.CreateDirectory(Path.Combine(Root, "store")).FullName;
        }

        private string ClientLog => Path.Combine(Root, "client", "RadeClient.log");

        private string OfflineApp(string id, bool downloaded)
        {
            // The record points at this path even when no file is written. So with downloaded set
            // to false the package is missing, which the launcher reports as NotDownloaded.
            var package = Path.Combine(Root, id + ".pkg");
            if (downloaded)
            {
                File.WriteAllText(package, "");
            }
            var record = Key(@"Software\Obrotro\Dazzle\Native\" + id);
            record.SetValue("ObrotroID", "Store." + id);
            record.SetValue("PackageLocation", package);
            record.SetValue("InitialApp", "notepad.exe");
            record.SetValue("FriendlyName", "Note Pad");
            record.SetValue("PackageRemoteLocation", "http://packages/" + id + ".pkg");
            return package;
        }

        [Fact]
        public void OfflineLaunchStartsTheClientWithAUtf16RadFile()
        {
            var package = OfflineApp("off1", true);

            Assert.Equal(0, Program.Main(new[] { "-offline", "off1", "a b" }));

            // The test waits for the last key of the rad text, so the whole file has been logged
            // before the asserts read it.
            var log = WaitForLog(ClientLog, "PackageRemoteLocation=");
            var rad = Directory.GetFiles(Path.Combine(LocalAppData, "Obrotro", "Dazzle", "Temp"), "*.rad").Single();
            Assert.Contains("[" + rad + "]", log);
            // FF FE is the UTF-16 little-endian byte order mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(rad).Take(2));
            Assert.Equal("[RADE]\nBrowserName=off1\r\nCommandLine=a b\r\nInitialApp=notepad.exe\r\nPackageLocation=" + package +
                         "\r\nRemoveRadFile=yes\r\nFriendlyName=Note Pad\r\nLicenseType=Offline\r\n" +
                         "PackageRemoteLocation=http://packages/off1.pkg\r\n", File.ReadAllText(rad, Encoding.Unicode));
        }

        [Fact]
        public void OfflineLaunchWithoutRadFilePassesOfflineAndQuotedCmdline()
        {
            OfflineApp("off1", true);
            // A zero here makes the launcher pass the app and its arguments as command-line
            // switches instead of a rad file. The stub logs each argument bracketed on its own
            // line.
            Key(@"Software\Obrotro\Dazzle").SetValue("LaunchRadeViaRadFile", 0);

            Assert.Equal(0, Program.Main(new[] { "-offline", "off1", "a b" }));

            Assert.Contains("[/Offline:off1]\n[/cmdline:a b]", WaitForLog(ClientLog, "[/cmdline:"));
        }

        /// <summary>
        /// With the %* placeholder, the quoted arguments replace it, keeping the space before it,
        /// so two spaces follow -x. Without the placeholder, they are appended after one space.
        /// </summary>
        [Theory]
        [InlineData("ExtraCmdLine=-x %* -y", "ExtraCmdLine=-x  \"a b\" -y")]
        [InlineData("ExtraCmdLine=-x", "ExtraCmdLine=-x \"a b\"")]
        public void OnlineLaunchRewritesTheStoresRadText(string extra, string expected)
        {
            var package = Path.Combine(Root, "online.pkg");
            File.WriteAllText(package, "");
            File.WriteAllText(Path.Combine(storeFolder, "res1.rad"),
                              "[RADE]\r\nPackageLocation=" + package + "\r\nRemoveRadFile=no\r\n" + extra + "\r\n");

            // Disposing kills the store once Main has returned. The log is read after that, since
            // the stub runs on its own.
            using (var store = new StoreStandIn(storeFolder))
            {
                Assert.Equal(0, Program.Main(new[] { "-online", store.Address, "res1", "Store.res1", "a b" }));
            }

            var log = WaitForLog(ClientLog, "ExtraCmdLine=");
            Assert.Contains("RemoveRadFile=yes", log);
            // The trailing newline proves the line ends right after the expected value.
            Assert.Contains(expected + Environment.NewLine, log);
        }

        [Fact]
        public void FailedLaunchesReturnTheirOutcome()
        {
            // This record has no package file, so the launcher returns NotDownloaded.
            OfflineApp("off1", false);
            File.WriteAllText(Path.Combine(storeFolder, "gone.rad"), "[RADE]\r\nPackageLocation=" + Path.Combine(Root, "gone.pkg") + "\r\n");

            Assert.Equal((int)LaunchResult.NotDownloaded, Program.Main(new[] { "-offline", "off1" }));
            using (var store = new StoreStandIn(storeFolder))
            {
                // There is no missing.rad in the store, and gone.rad names a package that doesn't
                // exist; both cases give Error.
                Assert.Equal((int)LaunchResult.Error, Program.Main(new[] { "-online", store.Address, "missing", "Store.missing" }));
                Assert.Equal((int)LaunchResult.Error, Program.Main(new[] { "-online", store.Address, "gone", "Store.gone" }));
            }
            File.Delete(client);
            Assert.Equal((int)LaunchResult.MissingSoftware, Program.Main(new[] { "-offline", "off1" }));
            // No log means none of the four launches ever started the client.
            Assert.False(File.Exists(ClientLog));
        }

        /// <summary>
        /// The store stand-in of stubs/ serving a folder on a free port of 127.0.0.1.
        /// </summary>
        private sealed class StoreStandIn : IDisposable
        {
            private readonly Process process;

            public StoreStandIn(string folder)
            {
                // Port 0 lets the system pick a free port. The listener is stopped so that the
                // script can bind that port itself.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "store.sh");
                process = Process.Start("sh", "\"" + script + "\" \"" + folder + "\" " + port);
                Address = "http://127.0.0.1:" + port;
                var watch = Stopwatch.StartNew();
                while (true)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Close();
                        return;
                    }
                    catch (SocketException) when (watch.Elapsed < TimeSpan.FromSeconds(10))
                    {
                        Thread.Sleep(100);
                    }
                }
            }

            public string Address { get; }

            public void Dispose()
            {
                process.Kill();
                // Waiting for the killed script to exit frees the port before the next test.
                process.WaitForExit();
            }
        }
    }
}
