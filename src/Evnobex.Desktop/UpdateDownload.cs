/*
 * Streams an update package from the release URL into a new partial file, reports progress in
 * whole percents, and then passes the file to UpdateProtocol.VerifyFile. The expected size bounds
 * both the advertised Content-Length and the bytes actually read.
 */
namespace Evnobex.Desktop;

static class UpdateDownload {
    public static async Task Receive(HttpClient http, UpdateRelease release, string partial, Action<int> progress, CancellationToken token) {
        using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } length && length != release.Size) throw new InvalidDataException("Incorrect content length");
        using var input = await response.Content.ReadAsStreamAsync(token);
        // CreateNew throws if the partial file already exists, so any leftover file must be
        // removed beforehand.
        using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true)) {
            var bytes = new byte[81920]; long total = 0; int last = -1;
            for (int read; (read = await input.ReadAsync(bytes, token)) > 0;) {
                total += read; if (total > release.Size) throw new InvalidDataException("Oversized package");
                await output.WriteAsync(bytes, 0, read, token);
                // For example, 40,960 of 409,600 bytes gives 10; progress fires only when the
                // integer percent changes.
                int percent = (int)(total * 100 / release.Size);
                if (percent != last) { progress(percent); last = percent; }
            }
        }
        await UpdateProtocol.VerifyFile(partial, release, token);
    }
}
