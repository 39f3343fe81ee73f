/*
 * Small registry helpers. The machine argument selects HKLM when true and HKCU otherwise, and each
 * opened key is disposed before the method returns.
 */
using Microsoft.Win32;

namespace Dazzle
{
    public static class RegUtils
    {
        public static object GetValue(bool machine, string path, string name, object defaultValue)
        {
            using (var key = Root(machine).OpenSubKey(path))
            {
                // A missing key and a missing value both give defaultValue, so callers can't tell
                // them apart.
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        public static bool HasRegKey(bool machine, string path)
        {
            using (var key = Root(machine).OpenSubKey(path))
            {
                return key != null;
            }
        }

        public static void DeleteHKCUValue(string path, string name)
        {
            // The key is opened writable; a missing key or a missing value is passed over without
            // error.
            using (var key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                key?.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// Does nothing when root is null.
        /// </summary>
        public static void DeleteSubKeyTree(RegistryKey root, string path, bool throwIfMissing)
        {
            // With throwIfMissing false, an absent subkey is not an error.
            root?.DeleteSubKeyTree(path, throwIfMissing);
        }

        private static RegistryKey Root(bool machine)
        {
            return machine ? Registry.LocalMachine : Registry.CurrentUser;
        }
    }
}
