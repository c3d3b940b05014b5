using System.Collections.Concurrent;
using System.Text;

namespace Evnobex.Desktop.Tests;

// Plays the page through the WebView2 stand-in: its standard input and output are this test's.
sealed class Page : IDisposable
{
    /// <summary>
    /// toProgram feeds the program's Console.In one line at a time, and fromProgram collects every
    /// line it writes to Console.Out.
    /// </summary>
    readonly BlockingCollection<string> toProgram = new(), fromProgram = new();
    /// <summary>
    /// The real console streams are kept here so Dispose can put them back for later tests.
    /// </summary>
    readonly TextReader input = Console.In;
    readonly TextWriter output = Console.Out;
    public DesktopWindow Window { get; }

    public Page()
    {
        Console.SetIn(new Reader(toProgram));
        Console.SetOut(new Writer(fromProgram));
        Window = Screen.On(() => { var window = new DesktopWindow(); window.Show(); return window; });
    }

    public void Send(string line) => toProgram.Add(line);
    // The next line posted to the page that is wanted, skipping the others; null when none comes in time.
    public JsonNode? Next(Func<JsonNode, bool> wanted)
    {
        JsonNode? line;
        // Each take waits up to 30 s. Unwanted lines are dropped, so a later Next never sees them.
        do line = fromProgram.TryTake(out var text, TimeSpan.FromSeconds(30)) ? JsonNode.Parse(text) : null; while (line is not null && !wanted(line));
        return line;
    }
    public JsonNode? Reply() => Next(line => line["id"] is not null);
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
        /// <summary>
        /// Blocks until the test sends a line, as a page that has not spoken yet would.
        /// </summary>
        public override string? ReadLine() => lines.Take();
    }
}
