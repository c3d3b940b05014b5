/*
 * Runs a helper executable from the app folder and talks to it over a named pipe in text lines: an
 * endpoint JSON line first, then "status" requests that each get one JSON reply, and finally
 * "stop". The pipe name, this process id and the state path are passed as arguments. Stop leaves a
 * background exit wait that Start awaits before it launches again.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Evnobex.Desktop;

internal sealed class DeviceHostController : IDisposable
{
    /// <summary>
    /// Lets only one status request and its reply use the shared pipe at a time, so replies cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private Process? process;
    /// <summary>
    /// Start awaits this, so a previous host has exited or been killed before a new one is
    /// launched.
    /// </summary>
    private Task stopping = Task.CompletedTask;
    private NamedPipeClientStream? pipe;
    private StreamReader? reader;
    private StreamWriter? writer;
    public async Task<JsonNode?> Start(string statePath)
    {
        // A live host is reused only if it reports running true; otherwise it is stopped and
        // replaced.
        if (process is { HasExited: false })
        {
            JsonNode? existing = await Status();
            if (existing?["running"]?.GetValue<bool>() == true) return existing;
        }
        Stop();
        await stopping;
        string pipeName = "Evnobex.Device." + Guid.NewGuid().ToString("N");
        string executable = Path.Combine(AppContext.BaseDirectory, "Evnobex.DeviceHost.exe");
        if (!File.Exists(executable)) throw new InvalidOperationException("اجراگر دستگاه در این نصب موجود نیست.");
        ProcessStartInfo startInfo = new(executable) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        startInfo.ArgumentList.Add(pipeName);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add(statePath);
        process = Process.Start(startInfo) ?? throw new InvalidOperationException("اجراگر شروع نشد.");
        pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            // This waits up to 8 seconds for the connection; on timeout or any failure, the catch
            // below stops the new host.
            await pipe.ConnectAsync(8_000);
            reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
            writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            await writer.WriteLineAsync(new JsonObject { ["endpoint"] = DeviceCoordinator.Origin.AbsoluteUri }.ToJsonString());
            return await Status();
        }
        catch
        {
            Stop();
            throw new InvalidOperationException("اجراگر دستگاه شروع نشد؛ اپ باید با دسترسی عادی کاربر باز باشد.");
        }
    }
    public async Task<JsonNode?> Status()
    {
        await gate.WaitAsync();
        try
        {
            Process? current = process;
            // Returns {"running": false} without using the pipe.
            if (current is null || current.HasExited || writer is null || reader is null) return new JsonObject { ["running"] = false };
            await writer.WriteLineAsync("status");
            using CancellationTokenSource limit = new(3_000);
            // The read is cancelled after 3 seconds; a null line (stream ended) parses as an empty
            // object.
            return JsonNode.Parse(await reader.ReadLineAsync(limit.Token) ?? "{}");
        }
        finally { gate.Release(); }
    }
    public void Stop()
    {
        // Best effort: a failed write is ignored because the pipe is disposed next anyway.
        try { writer?.WriteLine("stop"); } catch { }
        pipe?.Dispose(); pipe = null; writer = null; reader = null;
        if (process is { HasExited: false })
        {
            Process old = process;
            // Gives the host 10 seconds to exit after "stop", then kills it, and disposes it
            // either way.
            stopping = Task.Run(() => { if (!old.WaitForExit(10_000)) try { old.Kill(); } catch { } old.Dispose(); });
        }
        else process?.Dispose();
        process = null;
    }
    public void Dispose() => Stop();
}
