using System;
using System.IO;
using System.Runtime.CompilerServices;
using WebSockets.Common;

namespace FileLogging
{
    internal class FileLogger : IWebSocketLogger
    {
        private static string LogFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\NORVOVAN-JALRERO",
            DateTime.Now.ToString("dd-MM-yyyy") + ".txt");

        [MethodImpl(MethodImplOptions.NoInlining)]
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Information(Type type, string format, params object[] args)
        {
            WriteLogLine(type.ToString(), string.Format(format, args));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Information(string source, string format, params object[] args)
        {
            WriteLogLine(source, string.Format(format, args));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Warning(Type type, string format, params object[] args)
        {
            WriteLogLine(type.ToString(), string.Format(format, args));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Type type, string format, params object[] args)
        {
            WriteLogLine(type.ToString(), string.Format(format, args));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Error(Type type, Exception exception)
        {
            WriteLogLine(type.ToString(), string.Format("Unhandled error in Crypto.Sign: {0}", exception));
        }
    }
}
