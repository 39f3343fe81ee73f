/*
 * Best-effort deletion for cleanup steps, where one failing path must not stop the rest; the path
 * logged on failure is the expanded one.
 */
using System;
using System.IO;

namespace Dazzle
{
    /// <summary>
    /// Deletes after expanding environment variables; a missing path is no error, and a failure is
    /// logged and swallowed.
    /// </summary>
    public static class FileUtils
    {
        public static void SafeDeleteDirectory(string path)
        {
            // An unknown %NAME% stays literal, so such a path is simply not found.
            path = Utils.ExpandEnvironmentVariables(path);
            try
            {
                if (Directory.Exists(path))
                {
                    // The delete is recursive; an entry that can't be removed stops it, and
                    // whatever was deleted before that stays deleted.
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Deleting directory {0}", path);
            }
        }

        public static void SafeDeleteFile(string path)
        {
            path = Utils.ExpandEnvironmentVariables(path);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "Deleting file {0}", path);
            }
        }
    }
}
