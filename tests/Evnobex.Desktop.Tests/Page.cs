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
        using var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            Window = new DesktopWindow();
            Window.Shown += (_, _) => shown.Set();
            Application.Run(Window);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(shown.Wait(30_000));
    }

    public void Send(string line) => toProgram.Add(line);
    public JsonNode? Next(TimeSpan wait) => fromProgram.TryTake(out var line, wait) ? JsonNode.Parse(line) : null;
    public T On<T>(Func<T> read) => (T)Window.Invoke(read);

    public void Dispose()
    {
        Window.Invoke(new Action(Window.ExitCompletely));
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
