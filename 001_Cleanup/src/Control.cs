using System;
using Dazzle;

namespace Cleanup
{
    public static class Control
    {
        /// <summary>
        /// Runs one cleanup step inside its own trace block; its exception is logged and swallowed
        /// so the later steps still run.
        /// </summary>
        public static void RunBlock(string name, string description, Action action)
        {
            using (Tracer.CleanUp.Block("{0}: {1}", name, description))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Tracer.CleanUp.Error(ex, "{0} failed", name);
                }
            }
        }
    }
}
