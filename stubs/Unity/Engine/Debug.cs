// Stand-in for the Unity engine: Debug logging (to the standard error stream) and UnityException.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        /// <summary>When false, Debug.Log lines are dropped (warnings, errors and exceptions still print).</summary>
        public static bool logEnabled = true;

        static readonly object s_Lock = new object();

        static void Write(LogType type, string prefix, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            if (type != LogType.Log || logEnabled)
            {
                string suffix = context != null ? " (" + context.name + ")" : string.Empty;
                lock (s_Lock)
                {
                    Console.Error.WriteLine(prefix + text + suffix);
                }
            }
            // For an exception the condition here is its full ToString(), stack trace included,
            // while Unity passes only the type and message as condition and the trace separately.
            Application.RaiseLogMessage(text, type == LogType.Exception && message is Exception e ? e.StackTrace ?? string.Empty : string.Empty, type);
        }

        public static void Log(object message) => Write(LogType.Log, string.Empty, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, string.Empty, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, "Warning: ", message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, "Warning: ", message, context);
        public static void LogError(object message) => Write(LogType.Error, "Error: ", message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, "Error: ", message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, "Exception: ", exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, "Exception: ", exception, context);
    }

    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }
    }
}
