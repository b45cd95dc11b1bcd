// Stand-in for DebugLog of the IXVEVO Support Framework's common library, which is not to be had:
// only the members BRIVAZA calls. Each message goes, time-stamped, to
// <LocalApplicationData>/<appName>.log as soon as it is logged (under Mono ~/.local/share/BRIVAZA.log).
using System;
using System.IO;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class DebugLog
    {
        public enum IndentType { None }

        private static string logFile;

        public static bool IsDebug
        {
            get { return logFile != null; }
        }

        public static void Init(string appName, bool unused1, bool unused2)
        {
            logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
        }

        public static void LogDebugMessage(string message)
        {
            LogDebugMessage(message, IndentType.None);
        }

        public static void LogDebugMessage(string message, IndentType indent)
        {
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }

        public static void Flush(bool unused)
        {
        }
    }
}
