using System;
using System.Configuration;
using System.IO;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Debug messages, on when the program's configuration sets IsDebug to true. Each message is
    /// appended with a timestamp to RENROTOR.log beside the exe.
    /// </summary>
    public static class DebugLog
    {
        public enum IndentType
        {
            None
        }

        private static readonly object _lock = new object();

        public static bool IsDebug = string.Compare(ConfigurationManager.AppSettings["IsDebug"], "true", true) == 0;

        public static void LogDebugMessage(string message)
        {
            LogDebugMessage(message, IndentType.None);
        }

        public static void LogDebugMessage(string message, IndentType indentType)
        {
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENROTOR.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
