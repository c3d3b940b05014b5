// Stand-in for the Evnobex portal: my.portal.example (account, runtime and device APIs, the pairing page) and
// updates.vendor.example, over HTTPS on 127.0.0.1:443. Everything lives in memory; every answer is JSON.
// Arguments: the TLS certificate and key (PEM), made by stubs/start. The update feed offers the version written in the
// file release-version beside them (read at each request; 1.0.1 without it), signed with update-key.pem.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateSlimBuilder(args);
var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

var users = new ConcurrentDictionary<string, JsonObject>();          // browser name → {id, name}
var tokens = new ConcurrentDictionary<string, (string User, bool Revoked)>();
var pairings = new ConcurrentDictionary<string, (string Challenge, string User)>();
var devices = new ConcurrentDictionary<string, JsonObject>();         // id → {id, name, revoked, owner, credentialHash}
var enrolled = new ConcurrentDictionary<string, JsonNode?>();         // requestId → the answer given
var projects = new ConcurrentDictionary<string, JsonObject>();        // id → {deviceId, project: {id, name, revision, revoked, requested}, confirmed?}
object gate = new();

static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
static IResult Ok(JsonNode? result) => Results.Json(result);
static string Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
static string Bearer(HttpRequest request) => request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") ? value[7..] : "";
static bool IsChallenge(string? value) => value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9a-f]{64}$");
JsonObject? UserById(string id) => users.Values.FirstOrDefault(u => (string)u["id"]! == id);
JsonObject? User(HttpRequest request) => tokens.TryGetValue(Bearer(request), out var token) && !token.Revoked ? UserById(token.User) : null;
static async Task<JsonObject> Body(HttpRequest request) => (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();

// The signed-in browser approving a pairing; ?user= names the browser's user (a new user the first time).
app.MapGet("/", (string? pair, string? challenge, string? user) =>
{
    if (pair is null || !IsChallenge(challenge)) return Error(400, "pairing is missing");
    var owner = users.GetOrAdd(user ?? "Evnobex user", name => new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = name });
    pairings[pair] = (challenge!, (string)owner["id"]!);
    return Results.Content($"<!doctype html><p>{WebUtility.HtmlEncode((string)owner["name"]!)} approved this computer.</p>", "text/html");
});

app.MapPost("/api/account", async (HttpRequest request) =>
{
    var body = await Body(request);
    string action = body["action"]?.GetValue<string>() ?? "";
    if (action == "pair-poll")
    {
        string id = body["id"]?.GetValue<string>() ?? "", secret = body["secret"]?.GetValue<string>() ?? "";
        if (!pairings.TryGetValue(id, out var pairing)) return Ok(new JsonObject());
        if (Hex(secret) != pairing.Challenge) return Error(403, "pairing secret does not match");
        pairings.TryRemove(id, out _);
        string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        tokens[token] = (pairing.User, false);
        return Ok(new JsonObject { ["token"] = token, ["user"] = UserById(pairing.User)!.DeepClone() });
    }
    var user = User(request);
    if (user is null) return Error(401, "sign in again");
    string userId = (string)user["id"]!;
    switch (action)
    {
        case "me": return Ok(new JsonObject { ["user"] = user.DeepClone() });
        case "logout": tokens[Bearer(request)] = (userId, true); return Ok(new JsonObject());
        case "logout-all":
            foreach (var token in tokens.Where(t => t.Value.User == userId)) tokens[token.Key] = (userId, true);
            return Ok(new JsonObject());
        case "pair-confirm":
            string pair = body["id"]?.GetValue<string>() ?? "", challenge = body["challenge"]?.GetValue<string>() ?? "";
            if (!IsChallenge(challenge)) return Error(400, "pairing is missing");
            pairings[pair] = (challenge, userId);
            return Ok(new JsonObject { ["approved"] = true });
        default: return Error(400, "unknown action");
    }
});

app.MapPost("/api/runtime", async (HttpRequest request) =>
{
    var user = User(request);
    if (user is null) return Error(401, "sign in again");
    string owner = (string)user["id"]!;
    var body = await Body(request);
    if (body["contractVersion"]?.GetValue<int>() != 1) return Error(400, "unsupported contract");
    var input = body["body"] as JsonObject ?? new JsonObject();
    JsonObject? Owned(string key) => devices.TryGetValue(input[key]?.GetValue<string>() ?? "", out var d) && (string)d["owner"]! == owner ? d : null;
    static JsonObject Public(JsonObject device) => new() { ["id"] = device["id"]!.DeepClone(), ["name"] = device["name"]!.DeepClone(), ["revoked"] = device["revoked"]!.DeepClone() };
    lock (gate)
        switch (body["path"]?.GetValue<string>())
        {
            case "projects/state":
                return Ok(new JsonObject { ["result"] = new JsonObject { ["devices"] = new JsonArray(devices.Values.Where(d => (string)d["owner"]! == owner).Select(d => (JsonNode)Public(d)).ToArray()) } });
            case "devices/enroll":
                string requestId = body["requestId"]?.GetValue<string>() ?? "";
                if (requestId.Length > 0 && enrolled.TryGetValue(requestId, out var answer)) return Ok(answer?.DeepClone());
                string deviceId = input["deviceId"]?.GetValue<string>() ?? "", hash = input["credentialHash"]?.GetValue<string>() ?? "";
                if (!Guid.TryParse(deviceId, out _) || hash.Length != 64) return Error(400, "device is incomplete");
                if (devices.TryGetValue(deviceId, out var known) && ((string)known["owner"]! != owner || known["revoked"]!.GetValue<bool>())) return Error(409, "device id is taken");
                var device = devices[deviceId] = new JsonObject { ["id"] = deviceId, ["name"] = input["name"]?.GetValue<string>() ?? "", ["revoked"] = false, ["owner"] = owner, ["credentialHash"] = hash };
                var result = new JsonObject { ["result"] = new JsonObject { ["device"] = Public(device) } };
                if (requestId.Length > 0) enrolled[requestId] = result;
                return Ok(result);
            case "devices/revoke":
                var revoked = Owned("deviceId");
                if (revoked is null) return Error(404, "no such device");
                revoked["revoked"] = true;
                return Ok(new JsonObject { ["result"] = Public(revoked) });
            case "devices/project":
                var target = Owned("deviceId");
                if (target is null || target["revoked"]!.GetValue<bool>()) return Error(404, "no such device");
                var project = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = input["name"]?.GetValue<string>() ?? "", ["revision"] = 1, ["revoked"] = false, ["requested"] = input["requested"]?.DeepClone() ?? new JsonObject() };
                projects[(string)project["id"]!] = new JsonObject { ["deviceId"] = target["id"]!.DeepClone(), ["project"] = project.DeepClone() };
                return Ok(new JsonObject { ["result"] = project });
            default: return Error(404, "unknown path");
        }
});

app.MapPost("/api/device", async (HttpRequest request) =>
{
    var body = await Body(request);
    string hash = Hex(Bearer(request));
    var device = devices.Values.FirstOrDefault(d => (string)d["credentialHash"]! == hash && !d["revoked"]!.GetValue<bool>());
    if (device is null) return Error(401, "device is not enrolled");
    if (body["protocol"]?.GetValue<int>() != 5) return Error(400, "unsupported protocol");
    var mine = projects.Values.Where(p => (string)p["deviceId"]! == (string)device["id"]!).ToList();
    lock (gate)
        switch (body["action"]?.GetValue<string>())
        {
            case "pending":
                return Ok(new JsonObject { ["result"] = new JsonObject { ["projects"] = new JsonArray(mine.Where(p => p["confirmed"] is null).Select(p => p["project"]!.DeepClone()).ToArray()) } });
            case "confirm":
                var entry = mine.FirstOrDefault(p => (string)p["project"]!["id"]! == body["projectId"]?.GetValue<string>());
                if (entry is null || entry["project"]!["revoked"]!.GetValue<bool>()) return Error(404, "no such project");
                if (!JsonNode.DeepEquals(entry["project"]!["revision"], body["revision"]) || !JsonNode.DeepEquals(entry["project"]!["requested"], body["permissions"]))
                    return Error(409, "confirmation does not match the request");
                entry["confirmed"] = new JsonObject { ["revision"] = body["revision"]!.DeepClone(), ["rootHash"] = body["rootHash"]?.DeepClone() };
                return Ok(new JsonObject { ["result"] = new JsonObject { ["projectId"] = entry["project"]!["id"]!.DeepClone(), ["confirmed"] = true } });
            case "stop":
                device["stopped"] = DateTimeOffset.UtcNow.ToString("O");
                return Ok(new JsonObject { ["result"] = new JsonObject { ["stopped"] = true } });
            default: return Error(400, "unknown action");
        }
});

// The update feed and its package (a stand-in .msi whose bytes follow from its version).
string releaseSetting = Path.Combine(Path.GetDirectoryName(args[0])!, "release-version");
string Release() => File.Exists(releaseSetting) ? File.ReadAllText(releaseSetting).Trim() : "1.0.1";
static byte[] Package(string version) => SHA256.HashData(Encoding.UTF8.GetBytes(version)).SelectMany(b => Enumerable.Repeat(b, 4096)).ToArray();
using var updateKey = RSA.Create();
updateKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-key.pem")));
app.MapGet("/updates/windows/stable.json", () =>
{
    string version = Release();
    var package = Package(version);
    var payload = Encoding.UTF8.GetBytes(new JsonObject
    {
        ["Schema"] = 1, ["Channel"] = "stable", ["Version"] = version, ["ContractVersion"] = 1, ["MinWindowsBuild"] = 19041,
        ["Url"] = $"https://updates.vendor.example/updates/windows/Evnobex-{version}-win-x64.msi", ["Size"] = package.Length,
        ["Sha256"] = Convert.ToHexStringLower(SHA256.HashData(package)), ["Notes"] = $"Evnobex {version}"
    }.ToJsonString());
    var signature = updateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    return Ok(new JsonObject { ["Payload"] = Convert.ToBase64String(payload), ["Signature"] = Convert.ToBase64String(signature) });
});
app.MapGet("/updates/windows/Evnobex-{version}-win-x64.msi", (string version) =>
    version == Release() ? Results.Bytes(Package(version), "application/x-msi") : Error(404, "no such package"));

app.MapFallback(() => Error(404, "not found"));
app.Run();
