/*
 * Emits Info and Error console entries as one compact JSON object per line. Continue fragments
 * accumulate in a buffer until an entry ending with NewLine flushes them. A lock serialises
 * writers, so fragments from concurrent calls join the one shared buffer in the order the lock is
 * taken.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    /// <summary>Writes output to standard console in JSON serialized format.</summary>
    /// <remarks>One-command line is one JSON object serialized in compact form.
    /// {"tag": "type", "value": "message"}</remarks>
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _syncRoot = new object();
        private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            lock (_syncRoot)
            {
                // Other entry types are dropped before buffering, so they neither print nor join a
                // pending line.
                if (!(entryType == ConsoleWriterEntryType.Info || entryType == ConsoleWriterEntryType.Error)) return;

                _continueOutputBuffer.Append(entry);

                switch (lineEnding)
                {
                    case ConsoleLineEnding.NewLine:
                    {
                        // The tag comes from the entry that ends the line. For example, Info "a"
                        // with Continue, then Error "b" with NewLine, prints
                        // {"Tag":"Error","Value":"ab"}.
                        string json = JsonConvert.SerializeObject(new {Tag = entryType.ToString(), Value = _continueOutputBuffer.ToString()});
                        Console.WriteLine(json);
                        _continueOutputBuffer.Clear();
                        break;
                    }

                    case ConsoleLineEnding.Continue:
                        break;

                    default:
                        // The entry was already appended, so it stays in the buffer for the next
                        // flushed line.
                        throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
                }
            }
        }
    }
}
