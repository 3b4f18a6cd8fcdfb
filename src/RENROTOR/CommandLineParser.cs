/*
 * Fills static fields from the arguments, which the rest of the program reads once Parse has run;
 * the defaults are en, us, 30 seconds and no update scan.
 */
using System;

namespace RENROTOR
{
    /// <summary>
    /// The device context the caller starts the program with, as "-Name value" pairs; names
    /// ignore case, and a name that is not known is skipped.
    /// </summary>
    static class CommandLineParser
    {
        public enum UpdatesScanOptions
        {
            None,
            Updates,
            FullHealthScan
        }

        public static string Pn;
        public static string Sn;
        public static string Token;
        public static string LC;
        public static string CC;
        /// <summary>
        /// In seconds.
        /// </summary>
        public static int Timeout;
        public static UpdatesScanOptions UpdatesScan;

        public static void Parse(string[] args)
        {
            // Every field is reset first, so a second call to Parse keeps nothing from an earlier
            // one.
            Pn = null;
            Sn = null;
            Token = null;
            LC = "en";
            CC = "us";
            Timeout = 30;
            UpdatesScan = UpdatesScanOptions.None;

            // Arguments are taken strictly in pairs, and a final name without a value is dropped:
            // -LC fr -CC gives LC fr and CC us.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                // Any number of leading dashes is stripped, so --Timeout and Timeout both match.
                switch (args[i].TrimStart('-').ToLowerInvariant())
                {
                    case "pn":
                        Pn = value;
                        break;
                    case "sn":
                        Sn = value;
                        break;
                    case "token":
                        Token = value;
                        break;
                    case "lc":
                        LC = value;
                        break;
                    case "cc":
                        CC = value;
                        break;
                    case "timeout":
                        // A value that is not a whole number keeps the timeout set before it.
                        if (int.TryParse(value, out int seconds))
                            Timeout = seconds;
                        break;
                    case "updatesscan":
                        // The value ignores case, and a number such as 2 also parses; a value that
                        // fails sets None, even after an earlier valid pair.
                        Enum.TryParse(value, true, out UpdatesScan);
                        break;
                }
            }
        }
    }
}
