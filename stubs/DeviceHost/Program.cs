// Stand-in for Evnobex.DeviceHost.exe, the host that lets agents use this device. Arguments: pipe name, parent process
// id, state file. It serves the named pipe: the first line is {"endpoint": ...}; each "status" line is answered with one
// JSON line (running true, active false: no agent uses the device here); "stop", a closed pipe or the parent's exit end it.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

static class DeviceHost
{
    static int Main(string[] args)
    {
        if (args.Length != 3) { Console.Error.WriteLine("usage: Evnobex.DeviceHost PIPE PARENT-PID STATE-FILE"); return 2; }
        int parent = int.Parse(args[1]);
        new Thread(() => // Mono cannot wait for a process it did not start: look for the parent every second.
        {
            while (true) { try { Process.GetProcessById(parent).Dispose(); } catch (ArgumentException) { Environment.Exit(0); } Thread.Sleep(1000); }
        }) { IsBackground = true }.Start();
        using var pipe = new NamedPipeServerStream(args[0], PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
        pipe.WaitForConnection();
        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
        string endpoint = reader.ReadLine() ?? "";
        for (string? line; (line = reader.ReadLine()) != null && line != "stop";)
        {
            if (line != "status") continue;
            string state = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(args[2]), null, DataProtectionScope.CurrentUser));
            int confirmed = state.Split(new[] { "\"confirmed\":true" }, StringSplitOptions.None).Length - 1;
            writer.WriteLine("{\"running\":true,\"active\":false,\"confirmedProjects\":" + confirmed + ",\"connection\":" + endpoint + "}");
        }
        return 0;
    }
}
