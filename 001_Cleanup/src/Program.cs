/*
 * Entry point for the cleanup. It reads two optional flags, calls the cleanup steps one after
 * another in a fixed sequence, and restarts the client last, only when asked.
 */
using System;
using System.Linq;

namespace Cleanup
{
    public static class Program
    {
        /// <summary>
        /// Cleanup.exe [-perMachine] [-restart]
        /// </summary>
        public static void Main(string[] args)
        {
            // Flags match anywhere in args, ignoring case; any other argument is ignored.
            var perMachine = args.Contains("-perMachine", StringComparer.OrdinalIgnoreCase);
            var restart = args.Contains("-restart", StringComparer.OrdinalIgnoreCase);

            Actions.KillProcesses_Clean();
            Actions.KillProcesses_Dirty();
            SSPActions.RemoveSSPApps_Clean();
            SSPActions.RemoveSSPApps_Dirty();
            SSPActions.RemoveLegacyFiles();
            SSPActions.CleanDefaultFTA();
            SSPActions.RemoveFTA_Dirty();
            SSPActions.RemoveCachedData();
            SSPActions.CleanUserConfig();
            ReceiverCoreActions.CleanUserConfig();
            // Only this step takes -perMachine.
            ICAActions.ResetICAConfig(perMachine);
            SSPActions.UpdateShell();
            if (restart)
            {
                Actions.RestartSSP();
            }
        }
    }
}
