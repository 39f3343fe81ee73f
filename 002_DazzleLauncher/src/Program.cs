/*
 * Entry point for the launcher. The first argument picks either an offline launch by id or an
 * online launch through a store, an optional trailing argument is passed on as the command line,
 * and the LaunchResult is printed and returned as the exit code.
 */
using System;
using Dazzle.ResourceProvider;

namespace Dazzle.Launcher
{
    static class Program
    {
        /// <summary>
        /// DazzleLauncher.exe -offline &lt;offlineid&gt; [cmdline]
        /// DazzleLauncher.exe -online &lt;storeAddress&gt; &lt;internalResourceId&gt; &lt;obrotroId&gt; [cmdline]
        /// Prints the outcome and returns it as the exit code.
        /// </summary>
        [STAThread]
        internal static int Main(string[] args)
        {
            LaunchResult result;
            // The mode is matched exactly, case included; too few arguments print the usage to
            // standard error and give Error.
            if (args.Length >= 2 && args[0] == "-offline")
            {
                result = RadeLaunch.LaunchOffline(args[1], args.Length > 2 ? args[2] : null);
            }
            else if (args.Length >= 4 && args[0] == "-online")
            {
                result = RadeLaunch.LaunchOnline(new StoreProvider(args[1]), args[2], args[3], args.Length > 4 ? args[4] : null);
            }
            else
            {
                Console.Error.WriteLine("usage: DazzleLauncher.exe -offline <offlineid> [cmdline]");
                Console.Error.WriteLine("       DazzleLauncher.exe -online <storeAddress> <internalResourceId> <obrotroId> [cmdline]");
                result = LaunchResult.Error;
            }
            Console.WriteLine(result);
            return (int)result;
        }
    }
}
