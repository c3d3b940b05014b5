namespace Evnobex.Desktop.Tests;

public class DeviceTests
{
    static async Task<AccountBridge> SignedIn()
    {
        string profile = Portal.NewProfile();
        await Portal.SignIn(profile, "device " + Guid.NewGuid());
        return new AccountBridge(profile);
    }
    /// <summary>
    /// Wraps a runtime call in the envelope that both the bridge and the portal expect: path,
    /// contractVersion 1, and the inner body.
    /// </summary>
    static Task<JsonNode?> Runtime(AccountBridge bridge, string path, JsonObject body) =>
        bridge.Handle("request", new JsonObject { ["route"] = "runtime", ["body"] = new JsonObject { ["path"] = path, ["contractVersion"] = 1, ["body"] = body } });
    static JsonObject Requested(bool write) => new() { ["read_files"] = true, ["write_files"] = write, ["command"] = false, ["network"] = false, ["control"] = "none" };
    static string Folder() => Directory.CreateDirectory(Path.Combine(Portal.NewProfile(), "project")).FullName;
    /// <summary>
    /// Returns the message of the InvalidOperationException the call must throw; the test fails if
    /// it throws nothing or another type.
    /// </summary>
    static async Task<string> Error(Func<Task<JsonNode?>> call) => (await Assert.ThrowsAsync<InvalidOperationException>(call)).Message;

    [Fact]
    public async Task RegisterEnrollsTheDeviceAndARevokedDeviceEnrollsAnew()
    {
        using var bridge = await SignedIn();
        Assert.Equal("اول این دستگاه رو به حسابت وصل کن.", await Error(() => bridge.Handle("device/status", null)));
        string first = (await bridge.Handle("device/register", null))!["device"]!["id"]!.GetValue<string>();
        Assert.Equal(first, (await bridge.Handle("device/status", null))!["deviceId"]!.GetValue<string>());
        // Registering again on an enrolled device returns the same id instead of enrolling a new
        // one.
        Assert.Equal(first, (await bridge.Handle("device/register", null))!["device"]!["id"]!.GetValue<string>());
        await Runtime(bridge, "devices/revoke", new JsonObject { ["deviceId"] = first });
        // The portal answers 409 when an id it has already seen as revoked tries to enroll again,
        // so the bridge must come back with a fresh id.
        string second = (await bridge.Handle("device/register", null))!["device"]!["id"]!.GetValue<string>();
        Assert.NotEqual(first, second);
        var devices = (await Runtime(bridge, "projects/state", new JsonObject()))!["result"]!["devices"]!.AsArray();
        Assert.False(devices.Single(d => d!["id"]!.GetValue<string>() == second)!["revoked"]!.GetValue<bool>());
    }

    [Fact]
    public async Task DraftIsSavedReadAndRemovedForItsChatProject()
    {
        using var bridge = await SignedIn();
        var chat = new JsonObject { ["chatProjectId"] = Guid.NewGuid().ToString() };
        string folder = Folder();
        // The answers run in order: first the folder dialog picks the folder, then the checkbox is
        // set so the draft allows writing. The draft's name "project" is the picked folder's last
        // segment.
        var draft = await Screen.Answer(() => bridge.Handle("device/draft", chat), dialog => Screen.Pick(dialog, folder), Screen.Check(true));
        Assert.Equal("{\"name\":\"project\",\"write\":true,\"prepared\":true}", draft!.ToJsonString());
        Assert.Equal(draft.ToJsonString(), (await bridge.Handle("device/draft-read", chat))!.ToJsonString());
        await bridge.Handle("device/draft-remove", chat);
        Assert.Equal("{}", (await bridge.Handle("device/draft-read", chat))!.ToJsonString());
        // Without a chatProjectId there is no draft to look up, so the bridge refuses.
        Assert.Equal("اول یک پروژه انتخاب کن.", await Error(() => bridge.Handle("device/draft-read", new JsonObject())));
    }

    [Fact]
    public async Task OnlyALoopbackModelWithoutKeyIsApproved()
    {
        using var bridge = await SignedIn();
        await bridge.Handle("device/register", null);
        JsonObject Model(string url) => new() { ["config"] = new JsonObject { ["baseUrl"] = url, ["location"] = "local", ["auth"] = "none", ["modelId"] = "m" } };
        // A loopback address with auth "none" leads to one confirmation dialog, which Ok accepts.
        var approved = await Screen.Answer(() => bridge.Handle("device/model", Model("http://127.0.0.1:11434/")), Screen.Ok);
        Assert.Equal("{\"approved\":true,\"connected\":false}", approved!.ToJsonString());
        // No answers are queued here, so the refusal must come before any dialog opens.
        Assert.Equal("این مسیر فقط برای مدل محلی بدون کلید است.", await Error(() => bridge.Handle("device/model", Model("http://models.example/"))));
    }

    [Fact]
    public async Task HostStartsAnswersItsStatusAndStops()
    {
        using var bridge = await SignedIn();
        await bridge.Handle("device/register", null);
        Assert.True((await bridge.Handle("device/start", null))!["running"]!.GetValue<bool>());
        Assert.True((await bridge.Handle("device/status", null))!["host"]!["running"]!.GetValue<bool>());
        Assert.True((await bridge.Handle("device/stop", null))!["stopped"]!.GetValue<bool>());
        Assert.False((await bridge.Handle("device/status", null))!["host"]!["running"]!.GetValue<bool>());
    }

    [Fact]
    public async Task RequestedProjectsAreListedAndConfirmedFromADraftOrAFolder()
    {
        using var bridge = await SignedIn();
        string device = (await bridge.Handle("device/register", null))!["device"]!["id"]!.GetValue<string>();
        async Task<string> Project(bool write) => (await Runtime(bridge, "devices/project", new JsonObject { ["deviceId"] = device, ["name"] = "docs", ["requested"] = Requested(write) }))!["result"]!["id"]!.GetValue<string>();
        // The draft allows writing, so only fromDraft, which requests write_files true, matches
        // it. mismatched requests false and must be refused against the same draft, and fromFolder
        // is confirmed from a freshly picked folder instead.
        string fromDraft = await Project(true), mismatched = await Project(false), fromFolder = await Project(false);
        Assert.Equal(3, (await bridge.Handle("device/projects", null))!["projects"]!.AsArray().Count);

        string chat = Guid.NewGuid().ToString(), folder = Folder();
        await Screen.Answer(() => bridge.Handle("device/draft", new JsonObject { ["chatProjectId"] = chat }), dialog => Screen.Pick(dialog, folder), Screen.Check(true));
        var confirmed = await Screen.Answer(() => bridge.Handle("device/confirm", new JsonObject { ["projectId"] = fromDraft, ["chatProjectId"] = chat }), Screen.Ok);
        Assert.True(confirmed!["confirmed"]!.GetValue<bool>());
        Assert.Equal("اختیارها با تنظیم محلی یکسان نیست؛ دوباره بررسی کن.",
            await Error(() => bridge.Handle("device/confirm", new JsonObject { ["projectId"] = mismatched, ["chatProjectId"] = chat })));
        await Screen.Answer(() => bridge.Handle("device/confirm", new JsonObject { ["projectId"] = fromFolder }), dialog => Screen.Pick(dialog, folder), Screen.Ok);
        // The portal lists as pending only projects that carry no confirmation, so the refused one
        // is the only project left.
        Assert.Equal(mismatched, (await bridge.Handle("device/projects", null))!["projects"]!.AsArray().Single()!["id"]!.GetValue<string>());
        Assert.Equal(2, (await bridge.Handle("device/start", null))!["confirmedProjects"]!.GetValue<int>());
        // Stops the host process started above so it does not outlive the test.
        bridge.StopDevice();
    }
}
