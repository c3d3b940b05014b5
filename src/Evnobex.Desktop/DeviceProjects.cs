/*
 * Routes device requests for one signed-in user and keeps that user's device state and
 * per-chat-project folder drafts as JSON files in a folder, encrypted for the current Windows
 * user. Handle first resolves the user through the identity callback. Draft methods work only on
 * the draft file. Every other method loads or creates the per-user state file and then enrolls the
 * device through the runtime callback, approves a local model, drives the local host, or talks to
 * the coordinator through Device. Confirming a project shows folder, application and permission
 * dialogs, stores a hash of the chosen paths, and reports it to the coordinator. A pending flag
 * makes Handle reject a call while another is still in progress.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Evnobex.Desktop;

sealed class DeviceProjects : IDisposable
{
    string folder;
    readonly HttpClient http;
    readonly DeviceHostController host;
    /// <summary>
    /// Set at the start of Handle and cleared in its finally block, so a second call made while the
    /// first is awaiting fails at once instead of waiting.
    /// </summary>
    bool pending;
    /// <summary>
    /// Redirects are turned off, so a 3xx reply counts as a failure in Device rather than being
    /// followed; requests time out after 45 seconds.
    /// </summary>
    public DeviceProjects(string directory) { folder = directory; http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = DeviceCoordinator.Origin, Timeout = TimeSpan.FromSeconds(45) }; host = new(); }
    public void Stop() { host.Stop(); }
    public Task<JsonNode?> HostStatus() => host.Status();
    /// <summary>
    /// The encrypted bytes go to a ".tmp" file that is then moved over the target, so the target is
    /// replaced in one step and never holds a half-written file. The readers in Handle decrypt with
    /// the same null entropy and CurrentUser scope.
    /// </summary>
    void Save(string path, JsonObject state) { Directory.CreateDirectory(folder); File.WriteAllBytes(path + ".tmp", ProtectedData.Protect(Encoding.UTF8.GetBytes(state.ToJsonString()), null, DataProtectionScope.CurrentUser)); File.Move(path + ".tmp", path, true); }
    /// <summary>
    /// Adds protocol 5 to the caller's body object, which changes it, and authenticates with the
    /// stored credential. It returns a detached copy of the reply's "result" member, or null if
    /// that member is missing.
    /// </summary>
    async Task<JsonNode?> Device(JsonObject state, JsonObject body)
    {
        body["protocol"] = 5; using var request = new HttpRequestMessage(HttpMethod.Post, "/api/device");
        request.Headers.Authorization = new("Bearer", state["credential"]!.GetValue<string>());
        request.Content = JsonContent.Create(body); using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("ارتباط دستگاه تأیید نشد؛ اتصال و وضعیت پیوند رو بررسی کن.");
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())?["result"]?.DeepClone();
    }
    public async Task<JsonNode?> Handle(string method, JsonNode? payload, Func<Task<JsonNode?>> identity, Func<JsonNode, Task<JsonNode?>> runtime)
    {
        if (pending) throw new InvalidOperationException("درخواست قبلی دستگاه هنوز تمام نشده.");
        pending = true;
        // The matching finally clears pending on every exit, including exceptions and early
        // cancelled returns.
        try
        {
            var owner = await identity();
            if (!Guid.TryParse(owner?["user"]?["id"]?.GetValue<string>(), out var userId)) throw new InvalidOperationException("دوباره وارد حسابت شو.");
            // Draft methods never touch the device state file, so they work before the device is
            // registered.
            if (method is "device/draft" or "device/draft-read" or "device/draft-remove")
            {
                if (!Guid.TryParse(payload?["chatProjectId"]?.ToString(), out var chatProject)) throw new InvalidOperationException("اول یک پروژه انتخاب کن.");
                // The name is the user id and the chat project id as 32-digit hex strings with no
                // hyphens, joined by "-draft-" and ending in ".bin".
                var file = Path.Combine(folder, userId.ToString("N") + "-draft-" + chatProject.ToString("N") + ".bin");
                // Returns an empty object whether or not a draft file existed.
                if (method == "device/draft-remove") { if (File.Exists(file)) File.Delete(file); return new JsonObject(); }
                var draft = File.Exists(file) ? JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))!.AsObject() : null;
                // Only "device/draft" opens the picker, starting at the previous draft's folder.
                // "device/draft-read" skips to the summary below.
                if (method == "device/draft") using (var pick = new FolderBrowserDialog { Description = "پوشهٔ پروژه", UseDescriptionForTitle = true, SelectedPath = draft?["root"]?.ToString() ?? "" })
                {
                    if (pick.ShowDialog() != DialogResult.OK) return new JsonObject { ["cancelled"] = true };
                    var local = Path.GetFullPath(pick.SelectedPath);
                    // Rejects UNC paths, mapped network drives and a chosen folder that is itself
                    // a reparse point, such as a junction or symbolic link.
                    if (local.StartsWith(@"\\") || new DriveInfo(Path.GetPathRoot(local)!).DriveType == DriveType.Network || (File.GetAttributes(local) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("پوشهٔ اصلی روی همین دستگاه رو انتخاب کن.");
                    using var ask = new Form { Text = "پوشهٔ پروژه · Evnobex", Width = 490, Height = 270, StartPosition = FormStartPosition.CenterParent, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, MinimizeBox = false, MaximizeBox = false };
                    var write = new CheckBox { Text = "اجازهٔ نوشتن در پوشه", Dock = DockStyle.Top, Height = 36, Checked = draft?["write"]?.GetValue<bool>() == true };
                    var preview = new Label { Text = local + "\nخواندن فایل‌ها مجاز است. اجرای فرمان و کنترل برنامه فعال نمی‌شود.", Dock = DockStyle.Top, Height = 90, Padding = new Padding(12) };
                    var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50 };
                    actions.Controls.Add(new Button { Text = "ذخیره روی دستگاه", AutoSize = true, DialogResult = DialogResult.OK });
                    actions.Controls.Add(new Button { Text = "انصراف", DialogResult = DialogResult.Cancel });
                    ask.Controls.Add(write); ask.Controls.Add(preview); ask.Controls.Add(actions);
                    if (ask.ShowDialog() != DialogResult.OK) return new JsonObject { ["cancelled"] = true };
                    // Lists at most one entry, so an unreadable folder throws here before anything
                    // is saved. The result is discarded.
                    _ = Directory.EnumerateFileSystemEntries(local).Take(1).ToArray();
                    draft = new JsonObject { ["root"] = local, ["write"] = write.Checked, ["owner"] = userId.ToString(), ["chatProjectId"] = chatProject.ToString() };
                    Save(file, draft);
                }
                // Returns only the last folder name, not the full path. Trimming the separator
                // first turns "C:\\Work\\App\\" into "App".
                return draft is null ? new JsonObject() : new JsonObject { ["name"] = Path.GetFileName(draft["root"]!.ToString().TrimEnd(Path.DirectorySeparatorChar)), ["write"] = draft["write"]!.DeepClone(), ["prepared"] = true };
            }
            var stateFile = Path.Combine(folder, userId.ToString("N") + ".bin");
            JsonObject state;
            // An existing state file is decrypted. A new one is created only for
            // "device/register", and any other method fails.
            if (File.Exists(stateFile)) state = JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(stateFile), null, DataProtectionScope.CurrentUser))!.AsObject();
            else if (method != "device/register") throw new InvalidOperationException("اول این دستگاه رو به حسابت وصل کن.");
            else { state = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["requestId"] = Guid.NewGuid().ToString(), ["credential"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), ["projects"] = new JsonObject() }; Save(stateFile, state); }
            // Writes the current user id into the state on every non-draft call.
            state["ownerId"] = userId.ToString(); Save(stateFile, state);
            if (method == "device/register")
            {
                // Looks up this device in the account's device list. If it has been revoked, the
                // host is stopped and the state is replaced with new ids and a new credential,
                // which drops confirmed projects and approved models.
                var listed = await runtime(new JsonObject { ["path"] = "projects/state", ["contractVersion"] = 1 });
                var linked = listed?["result"]?["devices"]?.AsArray().FirstOrDefault(d => d?["id"]?.ToString() == state["id"]?.ToString());
                if (linked?["revoked"]?.GetValue<bool>() == true)
                {
                    host.Stop();
                    state = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["requestId"] = Guid.NewGuid().ToString(), ["ownerId"] = userId.ToString(), ["credential"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'), ["projects"] = new JsonObject() };
                    Save(stateFile, state);
                }
                // The stored requestId stays the same across repeated register calls until the
                // state is replaced. Enrollment carries the machine name and the lowercase hex
                // SHA-256 of the credential.
                var result = await runtime(new JsonObject { ["path"] = "devices/enroll", ["contractVersion"] = 1, ["requestId"] = state["requestId"]!.DeepClone(), ["body"] = new JsonObject { ["deviceId"] = state["id"]!.DeepClone(), ["name"] = Environment.MachineName, ["credentialHash"] = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(state["credential"]!.GetValue<string>()))) } });
                return result?["result"]?.DeepClone();
            }
            if (method == "device/model")
            {
                var config = payload?["config"]?.AsObject() ?? throw new InvalidOperationException("تنظیم مدل موجود نیست.");
                // Accepts only an absolute loopback http or https URL with no user info, query or
                // fragment, and only when location is "local" and auth is "none".
                if (!Uri.TryCreate(config["baseUrl"]?.ToString(), UriKind.Absolute, out var url) || !url.IsLoopback || url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0 || url.Scheme is not ("http" or "https") || config["location"]?.ToString() != "local" || config["auth"]?.ToString() != "none") throw new InvalidOperationException("این مسیر فقط برای مدل محلی بدون کلید است.");
                if (MessageBox.Show("درخواست‌های مدل این حساب به سرویس زیر روی همین دستگاه فرستاده بشن؟\n" + url + "\n" + config["modelId"], "مدل محلی · Evnobex", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return new JsonObject { ["cancelled"] = true };
                // The models array is created on first approval. A config that is deep-equal to
                // one already stored is not added again.
                if (state["models"] is not JsonArray models) state["models"] = models = new JsonArray();
                if (!models.Any(m => JsonNode.DeepEquals(m, config))) models.Add(config.DeepClone());
                Save(stateFile, state); return new JsonObject { ["approved"] = true, ["connected"] = false };
            }
            // The host receives the state file path itself, not the parsed state.
            if (method == "device/start") return await host.Start(stateFile);
            // The local host is stopped before the coordinator is told.
            if (method == "device/stop") { host.Stop(); return await Device(state, new JsonObject { ["action"] = "stop" }); }
            // Status is answered locally and never contacts the coordinator.
            if (method == "device/status") return new JsonObject { ["deviceId"] = state["id"]!.DeepClone(), ["host"] = await host.Status() };
            // Both "device/projects" and "device/confirm" fetch the pending list here. An unknown
            // method also makes this request before it is rejected below.
            var pendingProjects = await Device(state, new JsonObject { ["action"] = "pending" });
            if (method == "device/projects") return pendingProjects;
            if (method != "device/confirm") throw new InvalidOperationException("فرمان دستگاه معتبر نیست.");
            var id = payload?["projectId"]?.GetValue<string>();
            var project = pendingProjects?["projects"]?.AsArray().FirstOrDefault(p => p?["id"]?.GetValue<string>() == id);
            // A project that is missing from the pending list, or marked revoked, is rejected.
            if (project is null || project["revoked"]!.GetValue<bool>()) throw new InvalidOperationException("پروژه در دسترس نیست.");
            string root;
            // With a chat project id, the folder comes from the prepared draft, and the requested
            // permissions must match it exactly: read on, write equal to the draft's flag, control
            // "none", and network and command off. Without one, the user picks a folder here.
            if (Guid.TryParse(payload?["chatProjectId"]?.ToString(), out var chatProjectId))
            {
                var file = Path.Combine(folder, userId.ToString("N") + "-draft-" + chatProjectId.ToString("N") + ".bin");
                if (!File.Exists(file)) throw new InvalidOperationException("پوشهٔ آماده‌شده پیدا نشد؛ دوباره انتخابش کن.");
                var draft = JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))!;
                var requested = project["requested"]!;
                if (requested["read_files"]?.GetValue<bool>() != true || requested["write_files"]?.GetValue<bool>() != draft["write"]?.GetValue<bool>() || requested["control"]?.ToString() != "none" || requested["network"]?.GetValue<bool>() != false || requested["command"]?.GetValue<bool>() != false) throw new InvalidOperationException("اختیارها با تنظیم محلی یکسان نیست؛ دوباره بررسی کن.");
                root = Path.GetFullPath(draft["root"]!.ToString());
            }
            else using (var dialog = new FolderBrowserDialog { Description = "پوشهٔ پروژهٔ " + project["name"]!.GetValue<string>(), UseDescriptionForTitle = true })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return new JsonObject { ["cancelled"] = true };
                root = Path.GetFullPath(dialog.SelectedPath);
            }
            // These checks run for both paths, so a drafted folder is checked again at confirm
            // time.
            if (root.StartsWith(@"\\") || new DriveInfo(Path.GetPathRoot(root)!).DriveType == DriveType.Network) throw new InvalidOperationException("پوشهٔ محلی این دستگاه رو انتخاب کن؛ مسیر شبکه به مجوز جدا نیاز داره.");
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("خود پوشهٔ اصلی پروژه رو انتخاب کن، نه لینک آن.");
            var permissions = project["requested"]!.AsObject();
            string Access(string key) => permissions[key]!.GetValue<bool>() ? "مجاز" : "غیرفعال";
            // Command or network permission is refused on both paths, even after a folder has been
            // chosen.
            if (permissions["command"]!.GetValue<bool>() || permissions["network"]!.GetValue<bool>()) throw new InvalidOperationException("اجرای فرمان و شبکه هنوز به این اجراگر متصل نشده‌اند.");
            var apps = Array.Empty<string>();
            // For "applications" control, the user picks the allowed .exe files. Cancelling stops
            // the whole confirmation.
            if (permissions["control"]!.GetValue<string>() == "applications") using (var picker = new OpenFileDialog { Title = "برنامه‌های مجاز این پروژه", Filter = "برنامه‌های ویندوز (*.exe)|*.exe", Multiselect = true, CheckFileExists = true })
            {
                if (picker.ShowDialog() != DialogResult.OK) return new JsonObject { ["cancelled"] = true };
                apps = picker.FileNames.Select(Path.GetFullPath).ToArray();
            }
            using var form = new Form { Text = "دسترسی پروژه · Evnobex", Width = 520, Height = 400, StartPosition = FormStartPosition.CenterParent, BackColor = System.Drawing.Color.FromArgb(250, 249, 244), RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, MinimizeBox = false, MaximizeBox = false };
            var control = permissions["control"]!.GetValue<string>() switch { "applications" => "برنامه‌های انتخاب‌شده", "desktop" => "پنجره‌های دسکتاپ", _ => "غیرفعال" };
            var summary = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), AutoSize = false, Text = project["name"] + "\n" + root + "\n\nخواندن: " + Access("read_files") + "\nنوشتن: " + Access("write_files") + "\nفرمان: " + Access("command") + "\nشبکه: " + Access("network") + "\nکنترل برنامه: " + control + "\n\nکنترل برنامه یا دسکتاپ به پوشهٔ پروژه محدود نیست. این تأیید به‌تنهایی اجرا را فعال نمی‌کند." };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(12) };
            buttons.Controls.Add(new Button { Text = "تأیید این دسترسی‌ها", AutoSize = true, DialogResult = DialogResult.OK }); buttons.Controls.Add(new Button { Text = "انصراف", DialogResult = DialogResult.Cancel });
            form.Controls.Add(summary); form.Controls.Add(buttons);
            if (form.ShowDialog() != DialogResult.OK) return new JsonObject { ["cancelled"] = true };
            // Hashes JSON of the upper-cased root and the sorted, upper-cased application paths,
            // so letter case and pick order do not change the hash. Picking "b.exe" and then
            // "A.exe" gives the same list as the reverse order: ["A.EXE","B.EXE"].
            var rootHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { root = root.ToUpperInvariant(), applications = apps.Select(p => p.ToUpperInvariant()).Order().ToArray() }))));
            // The project is stored with confirmed false before the coordinator call. If that call
            // throws, the entry stays unconfirmed.
            state["projects"]![id!] = new JsonObject { ["root"] = root, ["rootHash"] = rootHash, ["revision"] = project["revision"]!.DeepClone(), ["permissions"] = permissions.DeepClone(), ["applications"] = JsonSerializer.SerializeToNode(apps), ["confirmed"] = false };
            Save(stateFile, state);
            // The coordinator receives the revision, the permissions and the hash, but not the
            // local paths.
            var confirmed = await Device(state, new JsonObject { ["action"] = "confirm", ["projectId"] = id, ["revision"] = project["revision"]!.DeepClone(), ["permissions"] = permissions.DeepClone(), ["rootHash"] = rootHash });
            // Set only after Device has returned without throwing.
            state["projects"]![id!]!["confirmed"] = true;
            Save(stateFile, state); return confirmed;
        }
        finally { pending = false; }
    }
    /// <summary>
    /// Disposes the host controller and the HTTP client.
    /// </summary>
    public void Dispose() { host.Dispose(); http.Dispose(); }
}
