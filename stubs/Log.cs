// Stand-in for the platform's logging library: every log line goes to the console.
using System;

namespace Kingdee.BOS.Log
{
    public enum LogLevel { Debug, Info, Error }

    public interface ILogConfig
    {
        string Source { get; }
        string ImplementClass { get; }
        LogLevel LogLevel { get; }
    }

    public static class Logger
    {
        public static void Debug(string title, string message) => Write(LogLevel.Debug, title, message, null);

        public static void Info(string title, string message) => Write(LogLevel.Info, title, message, null);

        public static void Error(string title, string message, Exception exception = null) => Write(LogLevel.Error, title, message, exception);

        private static void Write(LogLevel level, string title, string message, Exception exception)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {title}: {message}{(exception == null ? "" : " " + exception)}");
        }
    }

    public static class LoggerWithContext
    {
        public static void Error(Context ctx, string title, string message, Exception exception)
        {
            Logger.Error(title, $"[{ctx?.DBId}] {message}", exception);
        }
    }

    /// <summary>A logger made from a log configuration: its source, at its level.</summary>
    public class ConfigLogger
    {
        private readonly ILogConfig _config;

        public ConfigLogger(ILogConfig config)
        {
            _config = config;
        }

        public void Info(string text)
        {
            if (_config.LogLevel <= LogLevel.Info)
            {
                Logger.Info(_config.Source, text);
            }
        }

        public void Error(string text) => Logger.Error(_config.Source, text);
    }
}
