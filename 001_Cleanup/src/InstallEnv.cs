using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Dazzle.Install.Env
{
    public static class InstallUtils
    {
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// The extensions under HKCU Software\Classes whose key carries the DazzleFTAChoice value.
        /// </summary>
        public static IList<string> ScanRegistryForDefaultFTAs()
        {
            var ftas = new List<string>();
            using (var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes"))
            {
                foreach (var name in classes?.GetSubKeyNames() ?? new string[0])
                {
                    using (var key = classes.OpenSubKey(name))
                    {
                        if (key?.GetValue("DazzleFTAChoice") != null)
                        {
                            ftas.Add(name);
                        }
                    }
                }
            }
            return ftas;
        }

        /// <summary>
        /// Tells the shell that file type associations changed.
        /// </summary>
        public static void NotifyShellOfUpdate()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
    }

    public static class Installer
    {
        /// <summary>
        /// True when the HKCU key at regPath is an offline app record, which names its package.
        /// </summary>
        public static bool GetRadeDeployApp_ByReg(string regPath)
        {
            return RegUtils.GetValue(false, regPath, "PackageLocation", null) != null;
        }
    }

    public static class Shortcuts
    {
        /// <summary>
        /// One shortcut per *.lnk file under dir; none when dir is empty or missing. Each file is
        /// read when one of its parts is first asked for.
        /// </summary>
        public static IList<IShortcut> GetShortcuts(string dir, SearchOption option)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return new IShortcut[0];
            }
            return Directory.GetFiles(dir, "*.lnk", option).Select(f => (IShortcut)new Shortcut(f)).ToList();
        }

        private class Shortcut : IShortcut
        {
            private string[] parts;

            public Shortcut(string location)
            {
                Location = location;
            }

            public string Location { get; }
            public string TargetPath => Parts[0];
            public string Arguments => Parts[1];
            public string IconLocation => Parts[2];

            private string[] Parts => parts ?? (parts = Read(File.ReadAllBytes(Location)));

            /// <summary>
            /// Reads the target, arguments and icon location of a shell link file (MS-SHLLINK); a
            /// part that the link lacks is "".
            /// </summary>
            private static string[] Read(byte[] data)
            {
                var flags = BitConverter.ToInt32(data, 0x14);
                var strings = (flags & 0x80) != 0 ? Encoding.Unicode : Encoding.Default;
                var pos = 0x4C;
                string target = "", arguments = "", icon = "";

                // HasLinkTargetIDList: skipped
                if ((flags & 0x1) != 0)
                {
                    pos += 2 + BitConverter.ToUInt16(data, pos);
                }
                // HasLinkInfo: the local base path, when VolumeIDAndLocalBasePath is set
                if ((flags & 0x2) != 0)
                {
                    if ((BitConverter.ToInt32(data, pos + 8) & 0x1) != 0)
                    {
                        target = ReadTerminated(data, pos + BitConverter.ToInt32(data, pos + 16), Encoding.Default);
                    }
                    pos += BitConverter.ToInt32(data, pos);
                }
                // StringData: name, relative path, working dir, arguments, icon location, each
                // present when its flag is set
                for (var flag = 0x4; flag <= 0x40; flag <<= 1)
                {
                    if ((flags & flag) == 0)
                    {
                        continue;
                    }
                    var length = BitConverter.ToUInt16(data, pos) * (strings == Encoding.Unicode ? 2 : 1);
                    var text = strings.GetString(data, pos + 2, length);
                    pos += 2 + length;
                    if (flag == 0x20)
                    {
                        arguments = text;
                    }
                    else if (flag == 0x40)
                    {
                        icon = text;
                    }
                }
                // ExtraData: an EnvironmentVariableDataBlock holds the target as it was written
                while (pos + 8 <= data.Length && BitConverter.ToInt32(data, pos) >= 8)
                {
                    if (BitConverter.ToUInt32(data, pos + 4) == 0xA0000001)
                    {
                        target = ReadTerminated(data, pos + 268, Encoding.Unicode);
                        if (target == "")
                        {
                            target = ReadTerminated(data, pos + 8, Encoding.Default);
                        }
                    }
                    pos += BitConverter.ToInt32(data, pos);
                }
                return new[] { target, arguments, icon };
            }

            private static string ReadTerminated(byte[] data, int start, Encoding encoding)
            {
                var width = encoding == Encoding.Unicode ? 2 : 1;
                var end = start;
                while (data[end] != 0 || data[end + width - 1] != 0)
                {
                    end += width;
                }
                return encoding.GetString(data, start, end - start);
            }
        }
    }
}
