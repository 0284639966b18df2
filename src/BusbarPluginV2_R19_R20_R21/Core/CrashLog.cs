using System;
using System.IO;

namespace BusbarPluginV2_R19_R20_R21.Core
{
    /// <summary>
    /// Plain-text trace for the updaters, idle loop and catch blocks: one timestamped
    /// "context: message" line per call in %LOCALAPPDATA%\VELVEREN Busbar V2\Logs, one file per
    /// local day. It never throws, because its callers run inside Revit events.
    /// </summary>
    public static class CrashLog
    {
        private static readonly object WriteLock = new object();

        public static void Write(string context, string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELVEREN Busbar V2", "Logs");
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + context + ": " + message + Environment.NewLine;
                lock (WriteLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "crash-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line);
                }
            }
            catch { }
        }
    }
}
