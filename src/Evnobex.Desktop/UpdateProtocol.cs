/*
 * Reads an update manifest whose outer JSON carries a base64 payload and signature, checks an
 * RSA-PSS SHA-256 signature over the payload bytes with a PEM public key, then deserializes and
 * range-checks the release. IsNewer decides whether a checked release applies to the running
 * version and Windows build, and VerifyFile compares a downloaded package with the manifest's size
 * and hash. Both rely on Read having accepted the release first.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evnobex.Desktop;

internal sealed record UpdateRelease(int Schema, string Channel, string Version, int ContractVersion,
    int MinWindowsBuild, string? Url, long Size, string? Sha256, string Notes, string? ProductVersion = null, int? BuildNumber = null)
{
    public string DisplayVersion => ProductVersion ?? Version;
}
internal sealed record SignedRelease(string Payload, string Signature);
internal static class UpdateProtocol
{
    public const string Feed = "https://updates.vendor.example/updates/windows/stable.json";
    /// <summary>
    /// 512 MiB, the upper bound Read allows for Size.
    /// </summary>
    public const long MaxPackage = 512 * 1024 * 1024;
    public static UpdateRelease Read(string json, string publicKey)
    {
        // Oversized input is rejected before any parsing or signature work.
        if (json.Length > 64 * 1024) throw new InvalidDataException("Update manifest too large");
        var wrapper = JsonSerializer.Deserialize<SignedRelease>(json) ?? throw new InvalidDataException();
        var payload = Convert.FromBase64String(wrapper.Payload);
        var verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA256withRSAandMGF1");
        verifier.Init(false, (Org.BouncyCastle.Crypto.AsymmetricKeyParameter)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(publicKey)).ReadObject());
        verifier.BlockUpdate(payload, 0, payload.Length);
        // The signature covers the raw payload bytes and is checked before they are deserialized,
        // so an unsigned release is never parsed.
        if (!verifier.VerifySignature(Convert.FromBase64String(wrapper.Signature)))
            throw new CryptographicException("Update signature is invalid");
        var release = JsonSerializer.Deserialize<UpdateRelease>(payload) ?? throw new InvalidDataException();
        // The regex allows up to 3, 3 and 5 digits, and the numeric checks then narrow the parts:
        // "999.0.0" passes the regex but fails Major > 255.
        if (release.Schema != 1 || release.Channel != "stable" || release.ContractVersion != 1 ||
            !Regex.IsMatch(release.Version, @"^\d{1,3}\.\d{1,3}\.\d{1,5}$") || !Version.TryParse(release.Version, out var parsedVersion) ||
            parsedVersion.Major > 255 || parsedVersion.Minor > 255 || parsedVersion.Build > 65535 ||
            release.MinWindowsBuild < 19041 || release.Notes.Length > 4000)
            throw new InvalidDataException("Unsupported update");
        // ProductVersion and BuildNumber must be both present or both absent, and ProductVersion
        // parts have no leading zeros.
        if ((release.ProductVersion is null) != (release.BuildNumber is null) ||
            (release.ProductVersion is not null && (!Regex.IsMatch(release.ProductVersion, @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$") || release.ProductVersion.Length > 32 || release.BuildNumber <= 0)))
            throw new InvalidDataException("Invalid product version");
        if (release.Url is not null)
        {
            var uri = new Uri(release.Url);
            // A package URL must be exactly the path built from Version. Its hash must be 64 hex
            // digits and its Size must lie in (0, MaxPackage]. A manifest without a URL must have
            // Size 0 and no hash.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "updates.vendor.example" || !uri.IsDefaultPort || uri.UserInfo != "" ||
                uri.Query != "" || uri.Fragment != "" || uri.AbsolutePath != "/updates/windows/Evnobex-" + release.Version + "-win-x64.msi" ||
                release.Size <= 0 || release.Size > MaxPackage || !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Invalid update package");
        }
        else if (release.Size != 0 || release.Sha256 is not null)
            throw new InvalidDataException("Invalid baseline");
        return release;
    }
    /// <summary>
    /// Build is -1 for a two-part Version, so Math.Max turns current 1.2 into 1.2.0 for the
    /// comparison. A release without a URL is never reported as newer.
    /// </summary>
    public static bool IsNewer(UpdateRelease release, Version current, int windowsBuild) =>
        new Version(release.Version) > new Version(current.Major, current.Minor, Math.Max(0, current.Build)) &&
        release.MinWindowsBuild <= windowsBuild && release.Url is not null;
    public static async Task VerifyFile(string file, UpdateRelease release, CancellationToken token)
    {
        using var stream = File.OpenRead(file);
        if (stream.Length != release.Size) throw new InvalidDataException("Incorrect update size");
        // The match ignores case because ToHexString yields uppercase, while Read accepts either
        // case in the manifest.
        if (!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(stream, token)), release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CryptographicException("Incorrect update hash");
    }
}
