namespace Evnobex.Desktop.Tests;

public class AccountTests
{
    /// <summary>
    /// Builds the payload the "request" method takes: a route plus the body to forward, here just
    /// an account action.
    /// </summary>
    static JsonObject Request(string route, string action) => new() { ["route"] = route, ["body"] = new JsonObject { ["action"] = action } };

    [Fact]
    public async Task RestoreAnswersWithThePortalsUser()
    {
        string profile = Portal.NewProfile(), user = "restore " + Guid.NewGuid();
        await Portal.SignIn(profile, user);
        using var bridge = new AccountBridge(profile);
        // Portal.SignIn names a portal user by this string, so the name that restore returns shows
        // the saved token reached the portal.
        Assert.Equal(user, (await bridge.Handle("restore", null))?["user"]?["name"]?.GetValue<string>());
    }

    [Fact]
    public async Task RequestReachesAccountAndRuntimeAndRefusesOtherRoutesAndActions()
    {
        string profile = Portal.NewProfile(), user = "request " + Guid.NewGuid();
        await Portal.SignIn(profile, user);
        using var bridge = new AccountBridge(profile);
        Assert.Equal(user, (await bridge.Handle("request", Request("account", "me")))?["user"]?["name"]?.GetValue<string>());
        var state = await bridge.Handle("request", new JsonObject { ["route"] = "runtime", ["body"] = new JsonObject { ["path"] = "projects/state", ["contractVersion"] = 1 } });
        Assert.Empty(state!["result"]!["devices"]!.AsArray());
        // The bridge throws on an unknown route, on pair-poll (which the portal itself accepts
        // without a token) and on an unknown method.
        Assert.Equal("مسیر مجاز نیست.", (await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.Handle("request", Request("admin", "me")))).Message);
        Assert.Equal("فرمان حساب مجاز نیست.", (await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.Handle("request", Request("account", "pair-poll")))).Message);
        Assert.Equal("فرمان پشتیبانی نمی‌شود.", (await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.Handle("unknown", null))).Message);
    }

    [Fact]
    public async Task LogoutEndsTheTokenAndTheNext401ClearsTheSession()
    {
        string profile = Portal.NewProfile();
        await Portal.SignIn(profile, "logout " + Guid.NewGuid());
        using var bridge = new AccountBridge(profile);
        await bridge.Handle("request", Request("account", "logout"));
        // Logout revoked the token at the portal, so this restore gets a 401, and the test expects
        // the bridge to throw and delete account.bin.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bridge.Handle("restore", null));
        Assert.False(File.Exists(Path.Combine(profile, "account.bin")));
        // With account.bin gone there is no session to send, and restore answers {} rather than
        // failing.
        Assert.Equal("{}", (await bridge.Handle("restore", null))!.ToJsonString());
    }

    [Fact]
    public async Task LogoutAllEndsTheUsersOtherSessions()
    {
        string user = "logout-all " + Guid.NewGuid(), here = Portal.NewProfile(), there = Portal.NewProfile();
        await Portal.SignIn(here, user);
        await Portal.SignIn(there, user);
        using var bridge = new AccountBridge(here);
        using var other = new AccountBridge(there);
        // Both profiles were signed in under the same user string, and the portal's user table is
        // keyed by that name, so they share one user id and logout-all revokes the other profile's
        // token too.
        await bridge.Handle("request", Request("account", "logout-all"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => other.Handle("restore", null));
        Assert.False(File.Exists(Path.Combine(there, "account.bin")));
    }

    [Fact]
    public async Task ClearRemovesTheSession()
    {
        string profile = Portal.NewProfile();
        await Portal.SignIn(profile, "clear " + Guid.NewGuid());
        using var bridge = new AccountBridge(profile);
        await bridge.Handle("clear", null);
        Assert.False(File.Exists(Path.Combine(profile, "account.bin")));
        Assert.Equal("{}", (await bridge.Handle("restore", null))!.ToJsonString());
    }

    [Fact]
    public async Task LoginFailsAtOnceWhereNoBrowserOpensAndThePairingNeedsItsSecret()
    {
        using var bridge = new AccountBridge(Portal.NewProfile());
        var started = DateTime.UtcNow;
        await Assert.ThrowsAnyAsync<Exception>(() => bridge.Handle("login", null));
        // The 3-second bound holds only if login gives up as soon as no browser can be opened
        // instead of waiting for a pairing to be approved.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
        // A failed login must leave no pairing behind, so a second attempt fails the same way
        // instead of reporting one still pending.
        await Assert.ThrowsAnyAsync<Exception>(() => bridge.Handle("login", null)); // not "still pending"
        Assert.Equal("{}", (await bridge.Handle("cancel-login", null))!.ToJsonString());

        string id = Guid.NewGuid().ToString();
        await Portal.Approve(id, "the secret", "login " + Guid.NewGuid());
        Assert.NotNull((await Portal.Post("/api/account", new JsonObject { ["action"] = "pair-poll", ["id"] = id, ["secret"] = "another secret" }))?["error"]);
        Assert.NotNull((await Portal.Post("/api/account", new JsonObject { ["action"] = "pair-poll", ["id"] = id, ["secret"] = "the secret" }))?["token"]);
    }
}
