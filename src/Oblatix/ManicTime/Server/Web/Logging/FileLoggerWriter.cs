/*
 * Appends log text to one file in a given folder for direct callers and the logging framework
 * alike: each framework logger formats its entry and hands it to the same writer.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Web.Logging;

/// <summary>
/// Appends time-stamped lines to Server.log in the logs folder; also the web host's logger
/// provider, so framework and controller logs land in the same file.
/// </summary>
public class FileLoggerWriter(string logsDir) : ILoggerProvider
{
    private readonly object _syncRoot = new();
    private readonly string _logFilePath = Path.Combine(logsDir, "Server.log");

    public void WriteLine(string text)
    {
        // The lock stops concurrent writes from interleaving, and recreating the folder on each
        // write keeps appends working if the folder is removed.
        lock (_syncRoot)
        {
            Directory.CreateDirectory(logsDir);
            File.AppendAllText(_logFilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private class FileLogger(FileLoggerWriter writer, string categoryName) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level but None is written; no filtering by level happens here.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // An exception's text follows on its own line, e.g. "Error Web: failed" and then the
            // exception.
            writer.WriteLine(logLevel + " " + categoryName + ": " + formatter(state, exception) + (exception == null ? "" : Environment.NewLine + exception));
        }
    }
}
