using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dazzle
{
    public static class Utils
    {
        /// <summary>
        /// Replaces each %NAME% with its variable, matching the name without regard to case as
        /// Windows does; an unknown name is left as it is.
        /// </summary>
        public static string ExpandEnvironmentVariables(string text)
        {
            var variables = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().ToList();
            return Regex.Replace(text, "%([^%]+)%", m =>
            {
                var found = variables.FirstOrDefault(v => string.Equals((string)v.Key, m.Groups[1].Value,
                                                                        StringComparison.OrdinalIgnoreCase));
                return found.Key == null ? m.Value : (string)found.Value;
            });
        }

        /// <summary>
        /// Joins the arguments into one command line that splits back into them by the Windows rules:
        /// an argument that is empty or holds a space, tab or quote is quoted, its quotes escaped
        /// and the backslashes before a quote doubled.
        /// </summary>
        public static string ToArgList(string[] args)
        {
            return string.Join(" ", args.Select(QuoteArgument));
        }

        private static string QuoteArgument(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) == -1)
            {
                return arg;
            }
            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        public static string GetAllUsersStartMenuDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
        }

        public static string GetAllUsersProgramsDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        }

        public static string GetCurrentUserStartMenuDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        }

        public static string GetCurrentUserProgramsDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        }
    }
}
