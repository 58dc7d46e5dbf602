/*
 * Writes prefixed lines to a single file writer that is set once at start, and lets ILogger calls
 * take a local severity that maps onto the standard log levels. Until Initialize runs, the writer
 * is null and every write is dropped without error. Formatted messages use the invariant culture.
 */
using System;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Web.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>The application log; lines go to the writer given at start, none before.</summary>
public static class ApplicationLog
{
    private static FileLoggerWriter _writer;

    public static void Initialize(FileLoggerWriter writer) => _writer = writer;

    public static void WriteInfo(string text) => _writer?.WriteLine("Info " + text);

    /// <summary>
    /// The invariant culture keeps output the same on any machine's locale: 1.5 is written as
    /// "1.5", never "1,5".
    /// </summary>
    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(CultureInfo.InvariantCulture, format, args));

    public static void WriteInfo(ApplicationStopLogEntry entry) => WriteInfo(entry.Text);

    /// <summary>
    /// The whole exception follows the prefix through its ToString, so the type, message and stack
    /// trace all land on the line.
    /// </summary>
    public static void WriteError(Exception exception) => _writer?.WriteLine("Error " + exception);
}

public enum LogSeverity
{
    /// <summary>
    /// The value equals LogLevel's, so the cast in ManicTimeLog maps it directly.
    /// </summary>
    Debug = LogLevel.Debug
}

public static class SeverityLoggerExtensions
{
    /// <summary>
    /// exception.Message is read here, so the exception passed must not be null.
    /// </summary>
    public static void ManicTimeLog(this ILogger logger, LogSeverity severity, Exception exception, object category) =>
        logger.Log((LogLevel)severity, exception, "{Category}: {Message}", category, exception.Message);
}
