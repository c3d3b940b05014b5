using System.Collections.Concurrent;
using System.Text;

namespace Evnobex.Desktop.Tests;

// Plays the page through the WebView2 stand-in: its standard input and output are this test's.
sealed class Page : IDisposable
{
    readonly BlockingCollection<string> toProgram = new(), fromProgram = new();
    readonly TextReader input = Console.In;
    readonly TextWriter output = Console.Out;
    public DesktopWindow Window { get; private set; } = null!;

    public Page()
    {
        Console.SetIn(new Reader(toProgram));
        Console.SetOut(new Writer(fromProgram));
        Window = Screen.On(() => { var window = new DesktopWindow(); window.Show(); return window; });
    }

    public void Send(string line) => toProgram.Add(line);
    // The next reply that carries an id, skipping the update state; null when none comes in time.
    public JsonNode? Reply()
    {
        JsonNode? reply;
        do reply = fromProgram.TryTake(out var line, TimeSpan.FromSeconds(20)) ? JsonNode.Parse(line) : null; while (reply is not null && reply["id"] is null);
        return reply;
    }
    public JsonNode? Call(string method) { Send("{\"id\":\"" + Guid.NewGuid() + "\",\"method\":\"" + method + "\",\"payload\":{}}"); return Reply(); }

    public void Dispose()
    {
        Screen.On(() => { Window.ExitCompletely(); return 0; });
        Console.SetIn(input);
        Console.SetOut(output);
    }

    sealed class Writer(BlockingCollection<string> lines) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string? value) => lines.Add(value ?? "");
    }
    sealed class Reader(BlockingCollection<string> lines) : TextReader
    {
        public override string? ReadLine() => lines.Take();
    }
}
