/*
 * Runs one desktop instance per user and session, which hosts a bundled web interface in WebView2
 * and passes the page's messages to an account backend. Main asks SingleInstance whether this
 * process created the named mutex. A second launch instead connects to the first over a named
 * pipe, asks it to come to the front, and returns. The primary instance builds DesktopWindow,
 * arranges for the pipe listener to start once the window is shown, and runs the message loop. The
 * window hides to the tray when the user closes it, polls device status every second, loads the UI
 * when first shown, and then checks for updates.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Evnobex.Desktop;

static class Program {
    [STAThread]
    static void Main() {
        // Disposing at the end of Main cancels the pipe listener and releases the mutex, but only
        // when this process created it.
        using var app = new SingleInstance();
        // A secondary instance creates no UI; it only signals the primary and exits.
        if (!app.IsPrimary) { app.ActivateExisting(); return; }
        ApplicationConfiguration.Initialize();
        using var window = new DesktopWindow();
        // Listen only subscribes to Shown, so the pipe server starts after the window has a handle
        // that SetForegroundWindow can use.
        app.Listen(window);
        Application.Run(window);
    }
}

sealed class DesktopWindow : Form {
    readonly WebView2 browser = new() { Dock = DockStyle.Fill };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
    AccountBridge? accounts;
    readonly NotifyIcon tray = new();
    /// <summary>
    /// Set only by ExitCompletely; it lets FormClosing tell a real exit from a click on the close
    /// box, which only hides the window.
    /// </summary>
    bool exiting;
    /// <summary>
    /// Drives the device banner and the tray tooltip.
    /// </summary>
    readonly System.Windows.Forms.Timer deviceTimer = new() { Interval = 1000 };
    readonly Label deviceNotice = new() {
        Dock = DockStyle.Top, Height = 32, Visible = false,
        BackColor = Color.FromArgb(255, 237, 191), TextAlign = ContentAlignment.MiddleCenter,
        Text = "ایجنت در حال استفاده از دستگاه است · توقف فوری: Ctrl+Alt+Esc"
    };
    DesktopUpdates? updates;

    /// <summary>
    /// Setting exiting before Close makes the FormClosing handler let the close through and stop
    /// device access.
    /// </summary>
    public void ExitCompletely() {
        exiting = true;
        accounts?.StopDevice();
        Close();
    }

    public DesktopWindow() {
        Text = "Evnobex";
        using var iconStream = typeof(DesktopWindow).Assembly.GetManifestResourceStream("Evnobex.AppIcon");
        if (iconStream != null) Icon = new Icon(iconStream);
        tray.Icon = Icon;
        tray.Text = "Evnobex";
        tray.Visible = true;
        tray.DoubleClick += (_, _) => ShowWindow();
        var menu = new ContextMenuStrip();
        menu.Items.Add("بازکردن Evnobex", null, (_, _) => ShowWindow());
        menu.Items.Add("توقف دسترسی دستگاه", null, (_, _) => accounts?.StopDevice());
        menu.Items.Add("خروج کامل", null, (_, _) => ExitCompletely());
        tray.ContextMenuStrip = menu;
        FormClosing += (_, e) => {
            // A user close is cancelled and hidden to the tray; any other close reason, or an
            // ExitCompletely call, falls through and stops device access.
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            else accounts?.StopDevice();
        };
        Width = 1280; Height = 900; MinimumSize = new Size(800, 600);
        StartPosition = FormStartPosition.CenterScreen; Controls.Add(browser); Controls.Add(status); Controls.Add(deviceNotice);
        deviceTimer.Tick += async (_, _) => {
            // Stopping first keeps a slow DeviceStatus call from overlapping the next tick;
            // finally restarts the timer unless the form is already disposed.
            deviceTimer.Stop();
            try {
                var device = accounts is null ? null : await accounts.DeviceStatus();
                // A missing or non-true field counts as false: "running" decides whether the
                // banner shows, and "active" picks the in-use or idle wording.
                bool active = device?["active"]?.GetValue<bool>() == true;
                deviceNotice.Visible = device?["running"]?.GetValue<bool>() == true;
                deviceNotice.Text = active ? "ایجنت در حال استفاده از دستگاه است · توقف فوری: Ctrl+Alt+Esc" : "دسترسی دستگاه فعال است · توقف فوری: Ctrl+Alt+Esc";
                tray.Text = active ? "Evnobex · دستگاه در حال استفاده است" : "Evnobex";
            } catch { deviceNotice.Visible = false; } finally { if (!IsDisposed) deviceTimer.Start(); }
        }; deviceTimer.Start();
        // The status bar takes space only while it holds non-blank text.
        status.TextChanged += (_, _) => status.Visible = !string.IsNullOrWhiteSpace(status.Text);
        updates = new DesktopUpdates(this);
        // Initialize runs before the update check so that the Changed handler forwarding update
        // state to the page is already attached.
        Shown += async (_, _) => {
            await Initialize();
            if (!IsDisposed) await updates.Check(false);
        };
        FormClosed += (_, _) => { deviceTimer.Dispose(); tray.Visible = false; tray.Dispose(); updates?.Dispose(); accounts?.Dispose(); browser.Dispose(); };
    }

    /// <summary>
    /// Errors at any step end in a status line plus an error dialog, and the page is not loaded.
    /// </summary>
    async Task Initialize() {
        try {
            string web = Path.Combine(AppContext.BaseDirectory, "web");
            string index = Path.Combine(web, "index.html");
            if (!File.Exists(index)) throw new InvalidOperationException("فایل‌های رابط پیدا نشدند.");
            // Page messaging is enabled only when cloud-runtime.json ships beside the UI; without
            // that file the page cannot reach the bridge or the update commands.
            bool connected = File.Exists(Path.Combine(web, "cloud-runtime.json"));
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evnobex", "DesktopPreview", "WebView2");
            // A fixed user-data folder under LocalApplicationData keeps cookies and storage
            // between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await browser.EnsureCoreWebView2Async(environment);
            var core = browser.CoreWebView2;
            // Serving the folder under an https host name gives the page a real origin, which the
            // message and navigation checks below compare against.
            core.SetVirtualHostNameToFolderMapping("factory.evnobex.local", web, CoreWebView2HostResourceAccessKind.Allow);
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = connected;
            using var updateScript = typeof(DesktopWindow).Assembly.GetManifestResourceStream("Evnobex.UpdateUI");
            // The script is registered for every new document, so the update UI is injected again
            // on each navigation.
            using (var reader = new StreamReader(updateScript!)) await core.AddScriptToExecuteOnDocumentCreatedAsync(reader.ReadToEnd());
            updates!.Changed += state => { if (!IsDisposed) core.PostWebMessageAsJson(JsonSerializer.Serialize(state)); };
            accounts = new AccountBridge(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evnobex", "DesktopAccount"));
            core.WebMessageReceived += async (_, e) => {
                // Messages are ignored unless their source is https on the mapped host at the
                // default port.
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || source.Scheme != "https" || source.Host != "factory.evnobex.local" || !source.IsDefaultPort) return;
                string? messageId = null;
                try {
                    // A message longer than 3,145,728 characters is rejected before parsing;
                    // messageId is still null at this point, so the page receives no reply.
                    if (e.WebMessageAsJson.Length > 3_145_728) throw new InvalidOperationException("درخواست بیش از حد بزرگ است.");
                    var message = System.Text.Json.Nodes.JsonNode.Parse(e.WebMessageAsJson);
                    // Update commands skip the id check and get no reply.
                    if (message?["evnobexUpdate"]?.GetValue<bool>() == true) { await updates!.Command(message?["command"]?.GetValue<string>() ?? ""); return; }
                    messageId = message?["id"]?.GetValue<string>();
                    // Requests without a GUID id are dropped silently, because replies are matched
                    // to requests by that id.
                    if (!Guid.TryParse(messageId, out Guid _)) return;
                    var result = await accounts!.Handle(message?["method"]?.GetValue<string>() ?? "", message?["payload"]);
                    if (!IsDisposed) core.PostWebMessageAsJson(new System.Text.Json.Nodes.JsonObject { ["id"] = messageId, ["result"] = result }.ToJsonString());
                } catch (Exception error) {
                    // An error is sent back only once an id is known, so parse failures and
                    // invalid ids produce no reply.
                    if (!IsDisposed && messageId is not null) core.PostWebMessageAsJson(new System.Text.Json.Nodes.JsonObject { ["id"] = messageId, ["error"] = error.Message }.ToJsonString());
                }
            };
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Every permission request from the page is denied.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.NavigationStarting += (_, e) => {
                // Keep the client inside Evnobex and never hand arbitrary URLs to Windows.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "factory.evnobex.local" || !uri.IsDefaultPort) {
                    e.Cancel = true;
                    status.Text = "لینک بیرونی در این نمونه باز نمی‌شود؛ از نسخهٔ وب استفاده کن.";
                }
            };
            core.NewWindowRequested += (_, e) => {
                // A preview must not create new browser sessions or protocol-handler UI.
                e.Handled = true;
                status.Text = "برای لینک‌های بیرونی از نسخهٔ وب استفاده کن.";
            };
            core.ProcessFailed += (_, _) => status.Text = "نمایش صفحه متوقف شد؛ برنامه را دوباره باز کن.";
            core.Navigate("https://factory.evnobex.local/index.html");
        } catch (Exception error) {
            status.Text = "راه‌اندازی انجام نشد؛ نصب WebView2 Runtime و فایل‌های برنامه را بررسی کن.";
            MessageBox.Show(this, error.Message, "Evnobex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void ShowWindow() {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }
}

/// <summary>
/// The name joins the instance name, the user's SID (or the user name off Windows) and the session
/// id, so both the mutex and the pipe are per user and per session.
/// </summary>
sealed class SingleInstance : IDisposable {
    readonly string name;
    readonly Mutex mutex;
    readonly CancellationTokenSource stopped = new();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
    public bool IsPrimary { get; }
    public SingleInstance(string instanceName = "Evnobex.Desktop") {
        name = instanceName + "." + (Environment.OSVersion.Platform == PlatformID.Win32NT ? System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value : Environment.UserName)
             + "." + System.Diagnostics.Process.GetCurrentProcess().SessionId;
        // The Local\ prefix scopes the mutex to the session; first is true only when this call
        // created the mutex and so owns it.
        mutex = new Mutex(true, @"Local\" + name, out bool first);
        IsPrimary = first;
    }
    public void ActivateExisting() {
        try {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", name,
                System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.CurrentUserOnly);
            client.Connect(3000);
            using var deadline = new CancellationTokenSource(3000);
            // The primary writes its process id as 4 bytes; granting that id foreground rights
            // lets it raise its own window, and the single byte 1 then asks it to activate.
            var sender = new byte[4]; client.ReadExactlyAsync(sender, deadline.Token).AsTask().GetAwaiter().GetResult();
            AllowSetForegroundWindow(BitConverter.ToInt32(sender));
            client.WriteByte(1); client.Flush();
        } catch (IOException) {
            // A disappeared or aged instance must not prevent this process from starting.
        } catch (TimeoutException) {
        } catch (OperationCanceledException) {
        }
    }
    /// <summary>
    /// Each loop pass serves one client on a fresh server; a 2-second deadline bounds the exchange,
    /// and a cancellation or pipe error just starts the next pass.
    /// </summary>
    public void Listen(Form window) {
        window.Shown += async (_, _) => {
            while (!stopped.IsCancellationRequested) {
                try {
                    using var server = new System.IO.Pipes.NamedPipeServerStream(name,
                        System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
                        System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(stopped.Token);
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopped.Token);
                    deadline.CancelAfter(2000);
                    await server.WriteAsync(BitConverter.GetBytes(Environment.ProcessId), deadline.Token);
                    var message = new byte[1];
                    // The window is raised only if exactly one byte equal to 1 arrives.
                    if (await server.ReadAsync(message, deadline.Token) == 1 && message[0] == 1 && !window.IsDisposed) {
                        if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
                        window.Show();
                        window.Activate();
                        SetForegroundWindow(window.Handle);
                    }
                } catch (OperationCanceledException) { } catch (IOException) { }
            }
        };
    }
    /// <summary>
    /// ReleaseMutex is called only when this instance owns the mutex, because releasing a mutex the
    /// thread does not own throws.
    /// </summary>
    public void Dispose() { stopped.Cancel(); if (IsPrimary) mutex.ReleaseMutex(); mutex.Dispose(); }
}
