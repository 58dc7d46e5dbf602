using System;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Info,
    Error
}

public enum ConsoleLineEnding
{
    NewLine,
    Continue
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

/// <summary>Console messages for the operator; plain text unless the start picks JSON output.</summary>
public static class ConsoleWriter
{
    public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

    public static void Info(string text) => Output.Write(ConsoleWriterEntryType.Info, text, ConsoleLineEnding.NewLine);

    public static void Error(string text) => Output.Write(ConsoleWriterEntryType.Error, text, ConsoleLineEnding.NewLine);
}

/// <summary>Info to standard output, errors to standard error, as written.</summary>
public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        var writer = entryType == ConsoleWriterEntryType.Error ? Console.Error : Console.Out;
        writer.Write(lineEnding == ConsoleLineEnding.NewLine ? entry + Environment.NewLine : entry);
    }
}
