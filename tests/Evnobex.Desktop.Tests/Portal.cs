using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace Evnobex.Desktop.Tests;

// Plays the signed-in browser at the portal stand-in (stubs/start must be running).
static class Portal
{
    public static readonly HttpClient Http = new() { BaseAddress = new Uri("https://my.portal.example") };

    public static string NewProfile() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evnobex-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static async Task<JsonNode?> Post(string path, JsonObject body, string? token = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        if (token != null) request.Headers.Authorization = new("Bearer", token);
        using var response = await Http.SendAsync(request);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    public static async Task<string> Approve(string id, string secret, string user)
    {
        // Lowercase hex SHA-256, 64 characters, is the form the portal checks for a challenge and
        // the form it recomputes from the secret in pair-poll.
        string challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));
        using var page = await Http.GetAsync("/?pair=" + id + "&challenge=" + challenge + "&user=" + Uri.EscapeDataString(user));
        page.EnsureSuccessStatusCode();
        return challenge;
    }

    // A session as login leaves it: the portal's pairing answered, the token saved as AccountBridge.Save does.
    public static async Task<string> SignIn(string profile, string user)
    {
        string id = Guid.NewGuid().ToString(), secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        await Approve(id, secret, user);
        // The secret is sent only here; its hash equals the approved challenge, so this poll
        // returns the token.
        string token = (await Post("/api/account", new JsonObject { ["action"] = "pair-poll", ["id"] = id, ["secret"] = secret }))!["token"]!.GetValue<string>();
        Directory.CreateDirectory(profile);
        File.WriteAllBytes(Path.Combine(profile, "account.bin"), ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        return token;
    }
}
