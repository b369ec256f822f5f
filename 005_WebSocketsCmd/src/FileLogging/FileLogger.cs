using System;
using System.IO;
using WebSockets.Common;

namespace FileLogging
{
    internal class FileLogger : IWebSocketLogger
    {
        /// <summary>
        /// One file per day, named day-month-year, under the roaming application data folder; the
        /// path is rebuilt on each write, so lines after midnight go to the next day's file.
        /// </summary>
        private static string LogFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NORVOVAN-JALRERO",
            DateTime.Now.ToString("dd-MM-yyyy") + ".txt");

        /// <summary>
        /// Failures are swallowed so logging never throws into the server; the folder is created on
        /// each write if missing.
        /// </summary>
        public static void WriteLogLine(string source, string message)
        {
            try
            {
                var line = DateTime.Now.ToString() + " [" + source + "]: " + message;
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        public void Information(Type type, string format, params object[] args)
        {
            WriteLogLine(type.ToString(), string.Format(format, args));
        }

        public void Information(string source, string format, params object[] args)
        {
            WriteLogLine(source, string.Format(format, args));
        }

        public void Warning(Type type, string format, params object[] args)
        {
            WriteLogLine(type.ToString(), string.Format(format, args));
        }

        public void Error(Type type, string format, params object[] args)
        {
            WriteLogLine(type.ToString(), string.Format(format, args));
        }

        public void Error(Type type, Exception exception)
        {
            WriteLogLine(type.ToString(), string.Format("Unhandled error in Crypto.Sign: {0}", exception));
        }
    }
}
