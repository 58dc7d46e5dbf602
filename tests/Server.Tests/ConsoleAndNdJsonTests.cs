/*
 * Checks two output formats: the JSON console writer, which collects line pieces into single
 * entries, and the NDJSON stream writer for async sequences. Console.Out and the static
 * ConsoleWriter.Output are swapped during a test and always restored.
 */
using System.Text;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Xunit;

namespace Server.Tests;

[Collection(TestHost.Collection)]
public class ConsoleAndNdJsonTests
{
    [Fact]
    public void Json_console_output_joins_continue_fragments_and_drops_other_entry_types()
    {
        var output = new JsonSerializedConsoleWriterOutput();
        var saved = Console.Out;
        var written = new StringWriter();
        Console.SetOut(written);
        try
        {
            output.Write(ConsoleWriterEntryType.Info, "Sav", ConsoleLineEnding.Continue);
            // An entry type with no tag is dropped and does not break the pending Continue piece:
            // Sav and ed are still joined into Saved.
            output.Write((ConsoleWriterEntryType)7, "dropped", ConsoleLineEnding.NewLine);
            output.Write(ConsoleWriterEntryType.Info, "ed", ConsoleLineEnding.NewLine);
            ConsoleWriter.Output = output;
            ConsoleWriter.Error("bad");
        }
        finally
        {
            // ConsoleWriter.Output is static, so the plain writer is put back for other tests.
            ConsoleWriter.Output = new PlainConsoleWriterOutput();
            Console.SetOut(saved);
        }

        // Line endings are normalized so the check works whatever the platform's newline is.
        Assert.Equal("{\"Tag\":\"Info\",\"Value\":\"Saved\"}\n{\"Tag\":\"Error\",\"Value\":\"bad\"}\n",
            written.ToString().Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task NdJson_writes_one_compact_line_per_item()
    {
        var stream = new MemoryStream();
        await Items().WriteToNdJsonStreamAsync(stream);
        // Property names come out camel-cased, one object per line with no indentation.
        Assert.Equal("{\"name\":\"a\",\"count\":1}\n{\"name\":\"b\",\"count\":2}\n", Encoding.UTF8.GetString(stream.ToArray()));

        static async IAsyncEnumerable<Item> Items()
        {
            yield return new Item("a", 1);
            // The yield makes the writer await between the two items.
            await Task.Yield();
            yield return new Item("b", 2);
        }
    }

    public record Item(string Name, int Count);
}
