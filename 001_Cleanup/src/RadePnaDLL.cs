using System;
using System.Runtime.InteropServices;
using Dazzle;
using Dazzle.DB;

namespace Cleanup
{
    // Define the dll interface
    internal static class RadePnaDLL
    {
        // Since we don't control the load path of radepna.dll, get it from registry. This is a patch to cleanup.exe
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Resolved at the first call, after the static constructor has preloaded the library.
        /// </summary>
        [DllImport("radepna.dll")]
        internal static extern uint RadePNA_OfflineAppDelete(
            [MarshalAs(UnmanagedType.LPWStr)] string appName);

        /// <summary>
        /// Preloading radepna.dll from its configured full path means the DllImport above binds to
        /// this already-loaded module instead of searching the default load path.
        /// </summary>
        static RadePnaDLL()
        {
            // Get the right path
            try
            {
                if (LoadLibrary(Utils.ExpandEnvironmentVariables(Config.ObrotroRadePnaDll))==IntPtr.Zero)
                {
                    Tracer.CleanUp.Error("!Failed to load RadePNA.dll");
                }
            }
            catch (Exception)
            {
                Tracer.CleanUp.Error("!Failed to load RadePNA.dll");
            }
        }
    }
}
