/*
 * Appends timestamped, tab-separated lines to one text file under the user's roaming
 * application-data folder, as an implementation of the socket logger interface. Every level method
 * formats its message with string.Format and passes it to AppendLogLine, so the file does not
 * record the level.
 */
using System;
using System.IO;
using WebSockets.Common;

namespace FileLogging
{
    class FileWebSocketLogger : IWebSocketLogger
    {
        /// <summary>
        /// Computed once per process, when the type is first used, so every line from one run goes
        /// to the same file named after that moment.
        /// </summary>
        private static string logFilePath = Path.Combine(Environment.GetFolderPath(
                          Environment.SpecialFolder.ApplicationData) + "\\SmartSignPlugin\\log\\", 
                          DateTime.Now.ToString("yyyy-MM-dd hh-mm-ss") + ".logger.txt");

        public static void AppendLogLine(string source, string message)
        {
            // Any IO failure is swallowed, so logging never throws into the caller, but the lost
            // line leaves no trace.
            try
            {
                var now = DateTime.Now.ToString();
                var text = now + "\t" + source + "\t" + message;
                // Creating an existing directory does nothing, and doing it on each write lets
                // logging carry on if the folder is removed mid-run.
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                System.IO.File.AppendAllText(logFilePath, text + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
        public void Information(Type type, string message, params object[] args)
        {
            // string.Format runs outside AppendLogLine's try block, so a message whose
            // placeholders exceed args throws FormatException into the caller.
            AppendLogLine(type.ToString(), string.Format(message, args));
        }
        public void Information(string source, string message, params object[] args)
        {
            AppendLogLine(source, string.Format(message, args));
        }
        public void Warning(Type type, string message, params object[] args)
        {
            AppendLogLine(type.ToString(), string.Format(message, args));
        }
        public void Error(Type type, string message, params object[] args)
        {
            AppendLogLine(type.ToString(), string.Format(message, args));
        }
        public void Error(Type type, Exception exception)
        {
            // Formatting the exception uses its ToString, which carries the type, message and
            // stack trace.
            AppendLogLine(type.ToString(), string.Format("Exception {0}", exception));
        }
    }
}
