// Stand-in for the WebView2 renderer (the Microsoft.Web.WebView2 package), used by builds that are not on Windows.
// It runs no page script. Standard input is the page: a JSON line is a message the page posts, "navigate URL" is
// the page following a link, "open URL" is the page asking for a new window. Each message the program posts to the
// page is written to standard output as one line. The control shows the loaded document and the last lines exchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// This stub ignores browserExecutableFolder and only creates userDataFolder, while
        /// WebView2 uses that folder to locate the runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        /// <summary>
        /// This stub defaults to true, whereas WebView2 defaults password autosave to false.
        /// </summary>
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
    }
    public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }
    public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public sealed class CoreWebView2
    {
        readonly Control view;
        readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
        readonly List<string> scripts = new();
        readonly Queue<string> exchanged = new();
        string document = "about:blank";
        internal event Action<string>? Painted;

        internal CoreWebView2(Control view)
        {
            this.view = view;
            new Thread(ReadPage) { IsBackground = true, Name = "page" }.Start();
        }

        public CoreWebView2Settings Settings { get; } = new();
        public string Source => document;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        /// <summary>
        /// This stub never raises PermissionRequested or ProcessFailed, unlike WebView2.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        /// <summary>
        /// This stub ignores accessKind, which WebView2 uses to control access from other origins.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            folders[hostName] = folderPath;

        /// <summary>
        /// This stub stores scripts but never runs them, whereas WebView2 runs each one on every
        /// new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
            Show("← " + webMessageAsJson);
        }

        /// <summary>
        /// This stub raises NavigationStarting before returning, whereas WebView2's Navigate
        /// returns first and raises navigation events later.
        /// </summary>
        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Show("navigation cancelled: " + uri); return; }
            var target = new Uri(uri);
            if (folders.TryGetValue(target.Host, out var folder))
            {
                string file = Path.Combine(folder, Uri.UnescapeDataString(target.AbsolutePath).TrimStart('/'));
                if (!File.Exists(file)) { document = "about:blank"; Show("ERR_FILE_NOT_FOUND " + uri); return; }
            }
            document = uri;
            Show("loaded " + uri + " with " + scripts.Count + " injected script(s)");
        }

        void ReadPage()
        {
            for (string? line; (line = Console.In.ReadLine()) != null;)
            {
                string text = line.Trim();
                if (text.Length == 0) continue;
                view.BeginInvoke(new Action(() => FromPage(text)));
            }
        }

        void FromPage(string line)
        {
            Show("→ " + line);
            if (line.StartsWith("navigate ")) Navigate(line.Substring(9).Trim());
            else if (line.StartsWith("open "))
            {
                var request = new CoreWebView2NewWindowRequestedEventArgs(line.Substring(5).Trim());
                NewWindowRequested?.Invoke(this, request);
                if (!request.Handled) Show("new window: " + request.Uri);
            }
            else if (Settings.IsWebMessageEnabled)
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(document, line));
        }

        void Show(string line)
        {
            exchanged.Enqueue(line);
            while (exchanged.Count > 12) exchanged.Dequeue();
            Painted?.Invoke(document + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, exchanged));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly Label page = new() { Dock = DockStyle.Fill, Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10) };
        public WebView2() => Controls.Add(page);
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// This stub ignores the environment argument.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 == null)
            {
                CreateControl();
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2.Painted += text => page.Text = text;
            }
            return Task.CompletedTask;
        }
    }
}
