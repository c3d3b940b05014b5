/*
 * Tests the desktop update flow: reading a signed release feed, deciding whether a release is
 * newer, downloading and verifying the package, and showing check results in the page and the
 * window's bar. The Release and Feed helpers build release records and sign them the way the feed
 * is signed, so Read can be checked against the embedded public key. Tests that depend on the
 * reported release version write it to the ReleaseSetting file and delete it in a finally block,
 * so one test's version does not affect the next. Serve and Unsized replace the HTTP response so
 * Receive can be given bodies with a wrong or missing length.
 */
using System.Net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace Evnobex.Desktop.Tests;

public class UpdateTests
{
    /// <summary>
    /// The folder comes from EVNOBEX_STUBS, or a folder under the temp path when that variable is
    /// unset.
    /// </summary>
    static readonly string ReleaseSetting = Path.Combine(Environment.GetEnvironmentVariable("EVNOBEX_STUBS") ?? Path.Combine(Path.GetTempPath(), "evnobex-stubs"), "release-version");
    /// <summary>
    /// Read again from the manifest resource of AccountBridge's assembly on every access.
    /// </summary>
    static string PublicKey => new StreamReader(typeof(AccountBridge).Assembly.GetManifestResourceStream("Evnobex.UpdatePublicKey")!).ReadToEnd();
    const string Sha = "0000000000000000000000000000000000000000000000000000000000000000";
    /// <summary>
    /// Defaults make a release that passes Read and IsNewer; each test overrides one argument to
    /// break exactly one condition.
    /// </summary>
    static UpdateRelease Release(string version = "1.0.1", int windows = 19041, string? url = "https://updates.vendor.example/updates/windows/Evnobex-1.0.1-win-x64.msi", long size = 10, string? sha = Sha) =>
        new(1, "stable", version, 1, windows, url, size, sha, "");

    // A feed as the portal signs it, with the stand-in update key.
    static string Feed(object release, bool tampered = false)
    {
        // The signed payload is the JSON bytes themselves, and Read must verify them before
        // parsing.
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(release);
        var signer = SignerUtilities.GetSigner("SHA256withRSAandMGF1");
        // Signs with the private key from update-key.pem in the test output folder, using RSA-PSS
        // over SHA-256.
        signer.Init(true, (AsymmetricKeyParameter)new PemReader(new StringReader(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-key.pem")))).ReadObject());
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();
        // Flipping the low bit of byte 10 leaves the payload unchanged, so only signature
        // verification can reject it.
        if (tampered) signature[10] ^= 1;
        return new JsonObject { ["Payload"] = Convert.ToBase64String(payload), ["Signature"] = Convert.ToBase64String(signature) }.ToJsonString();
    }

    [Fact]
    public void CheckBringsTheFeedsMessageToThePageAndTheBar()
    {
        // A new profile folder keeps stored update state from earlier runs out of this page.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Portal.NewProfile());
        using var page = new Page();
        var bar = page.Window.Controls.OfType<FlowLayoutPanel>().Single();
        // Waits for the check made when the page is shown, so the loop's replies are not mixed
        // with it.
        Assert.NotNull(page.Next(state => state["evnobexUpdate"] is not null)); // the check on show is done
        try
        {
            foreach (var (version, message) in new[] { ("1.0.1", "این نسخه با ویندوز فعلی سازگار نیست."), ("1.0.0", "به‌روزی ✨"), ("1.0", "الان نشد بررسی کنم؛ کمی بعد دوباره امتحان کن.") })
            {
                File.WriteAllText(ReleaseSetting, version);
                page.Send("{\"evnobexUpdate\":true,\"command\":\"check\"}");
                // Waiting for busy to be false makes sure the reply is the finished check and not
                // an in-progress state.
                Assert.NotNull(page.Next(state => state["message"]?.GetValue<string>() == message && state["busy"]!.GetValue<bool>() == false));
                // The bar must show the same text as the page, or an empty string when hidden.
                Assert.Equal(message, Screen.On(() => bar.Visible ? bar.Controls[0].Text : ""));
            }
        }
        finally { File.Delete(ReleaseSetting); }
    }

    [Fact]
    public async Task LaterHidesTheBarAndHoldsTheAutomaticCheck()
    {
        File.WriteAllText(ReleaseSetting, "1.0.0");
        try
        {
            var (owner, updates) = Screen.On(() => { var form = new Form(); form.Show(); return (form, new DesktopUpdates(form)); });
            int published = 0;
            updates.Changed += _ => published++;
            var bar = owner.Controls.OfType<FlowLayoutPanel>().Single();
            // A check with release version 1.0.0 puts the bar on screen before the button is
            // pressed.
            await Screen.On(() => updates.Command("check"));
            Assert.True(Screen.On(() => bar.Visible));
            // Presses the bar button whose text matches, which must hide the bar.
            Screen.On(() => { bar.Controls.OfType<Button>().Single(button => button.Text == "بعداً").PerformClick(); return 0; });
            Assert.False(Screen.On(() => bar.Visible));
            published = 0;
            // After that button, an automatic check (false) must publish no Changed event, while a
            // manual one (true) still does.
            await Screen.On(() => updates.Check(false));
            Assert.Equal(0, published);
            await Screen.On(() => updates.Check(true));
            Assert.NotEqual(0, published);
            Screen.On(() => { updates.Dispose(); owner.Dispose(); return 0; });
        }
        finally { File.Delete(ReleaseSetting); }
    }

    [Fact]
    public async Task DownloadReceivesAndVerifiesThePortalsPackage()
    {
        using var http = new HttpClient();
        var release = UpdateProtocol.Read(await http.GetStringAsync("https://my.portal.example/updates/windows/stable.json"), PublicKey);
        string partial = Path.Combine(Portal.NewProfile(), "package.partial");
        int last = -1;
        // The progress callback must end at 100 percent, and the file must match the release size
        // exactly.
        await UpdateDownload.Receive(http, release, partial, percent => last = percent, CancellationToken.None);
        Assert.Equal(100, last);
        Assert.Equal(release.Size, new FileInfo(partial).Length);
        // Only the expected hash changes, so VerifyFile must throw for the hash alone, with that
        // exact message.
        var wrong = release with { Sha256 = Sha };
        Assert.Equal("Incorrect update hash", (await Assert.ThrowsAnyAsync<CryptographicException>(() => UpdateProtocol.VerifyFile(partial, wrong, CancellationToken.None))).Message);
    }

    [Fact]
    public void ReadAcceptsOnlyASignedReleaseWithItsPackageOnTheUpdateHost()
    {
        Assert.Equal(Release(), UpdateProtocol.Read(Feed(Release()), PublicKey));
        Assert.Throws<CryptographicException>(() => UpdateProtocol.Read(Feed(Release(), tampered: true), PublicKey));
        // The package URL is rejected when its host differs, and also when its path is outside the
        // updates folder on the right host.
        Assert.Equal("Invalid update package", Assert.Throws<InvalidDataException>(() => UpdateProtocol.Read(Feed(Release(url: "https://elsewhere.example/updates/windows/Evnobex-1.0.1-win-x64.msi")), PublicKey)).Message);
        Assert.Equal("Invalid update package", Assert.Throws<InvalidDataException>(() => UpdateProtocol.Read(Feed(Release(url: "https://updates.vendor.example/Evnobex-1.0.1-win-x64.msi")), PublicKey)).Message);
        // A release with neither URL nor hash fails with a separate message.
        Assert.Equal("Invalid baseline", Assert.Throws<InvalidDataException>(() => UpdateProtocol.Read(Feed(Release(url: null, sha: null)), PublicKey)).Message);
    }

    [Fact]
    public void IsNewerNeedsAHigherVersionASupportedWindowsAndAPackage()
    {
        var current = new Version(1, 0, 0, 0);
        Assert.True(UpdateProtocol.IsNewer(Release(), current, 19045));
        Assert.False(UpdateProtocol.IsNewer(Release(version: "1.0.0"), current, 19045));
        // Requiring build 22000 on a 19045 system makes it not newer even with a higher version.
        Assert.False(UpdateProtocol.IsNewer(Release(windows: 22000), current, 19045));
        Assert.False(UpdateProtocol.IsNewer(Release(url: null), current, 19045));
    }

    [Fact]
    public async Task ReceiveRefusesAWrongLengthAndAnOversizedBody()
    {
        string folder = Portal.NewProfile();
        async Task<string> Receive(HttpContent content) => (await Assert.ThrowsAsync<InvalidDataException>(() =>
            UpdateDownload.Receive(new HttpClient(new Serve(content)), Release(), Path.Combine(folder, Guid.NewGuid().ToString()), _ => { }, CancellationToken.None))).Message;
        // Release size is 10, so a declared length of 11 fails before download.
        Assert.Equal("Incorrect content length", await Receive(new ByteArrayContent(new byte[11])));
        // With no declared length, the 11th byte received exceeds the size of 10.
        Assert.Equal("Oversized package", await Receive(new Unsized(new byte[11])));
    }

    sealed class Serve(HttpContent content) : HttpMessageHandler
    {
        /// <summary>
        /// Returns the same content for every request, whatever its URL.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
    }
    sealed class Unsized(byte[] bytes) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) => stream.WriteAsync(bytes, 0, bytes.Length);
        /// <summary>
        /// Reporting no length leaves the response without a Content-Length, so only the byte count
        /// read can catch an oversized body.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }
}
