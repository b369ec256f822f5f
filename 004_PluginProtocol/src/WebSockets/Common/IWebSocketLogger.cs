using System;

namespace WebSockets.Common
{
    /// <summary>
    /// Logging sink for the server classes; format and args follow string.Format rules.
    /// </summary>
    public interface IWebSocketLogger
    {
        void Information(Type type, string format, params object[] args);
        void Information(string source, string format, params object[] args);
        void Warning(Type type, string format, params object[] args);
        void Error(Type type, string format, params object[] args);
        void Error(Type type, Exception exception);
    }
}
