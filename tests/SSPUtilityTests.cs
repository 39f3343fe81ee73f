/*
 * Copies the example executable and its library into Root/app/bin and writes AppxManifest.xml two
 * folders above them. It then runs the example under mono and expects its output to be the
 * Identity version. The Properties element carries a different Version, so reading the wrong
 * attribute fails the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class SSPUtilityTests : TestEnvironment
    {
        [Fact]
        public void ExamplePrintsTheVersionOfTheManifestTwoFoldersUp()
        {
            var bin = Path.Combine(Root, "app", "bin");
            Directory.CreateDirectory(bin);
            foreach (var file in new[] { "SSPUtilityExample.exe", "SSPUtility.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bin, file));
            }
            File.WriteAllText(Path.Combine(Root, "AppxManifest.xml"),
                              "<Package>\n  <Identity Name=\"Sample\" Version=\"2.4.6.8\" />\n  <Properties Version=\"9\" />\n</Package>");

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "SSPUtilityExample.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var example = Process.Start(start))
            {
                // Trim drops the newline printed after the version.
                Assert.Equal("2.4.6.8", example.StandardOutput.ReadToEnd().Trim());
            }
        }
    }
}
