using System.Net;
using System.Net.Http.Headers;
using System.Diagnostics;
using Velopack;
using Velopack.Sources;

namespace FuelMapTuner.Services;

/// <summary>
/// In-app updates via Velopack, gated by the license: the update feed
/// requires the signed-in device's Bearer token. The token
/// comes from <see cref="LicensingHost"/>, which keeps it refreshed — Velopack only
/// ever asks for a string.
/// </summary>
public static class UpdateService
{
    public const string FeedUrl = "https://updates.example/updates/stable";

    /// <summary>True when this copy is an installed (Velopack) build — not a dev build.</summary>
    public static bool IsInstalled
    {
        // Any exception from the probe counts as not installed, so the property never throws.
        get { try { return new UpdateManager(FeedUrl).IsInstalled; } catch { return false; } }
    }

    public enum UpdateOutcome { Ready, UpToDate, NotInstalled, NotLicensed, Failed }

    /// <summary>
    /// Check the feed and, when a newer stable release exists, download it (deltas come
    /// automatically). Safe to call on every launch: it no-ops for dev builds and when
    /// signed out. The downloaded package is applied by <see cref="ApplyAndRestart"/>.
    /// </summary>
    public static async Task<UpdateCheck> CheckAndStageAsync(
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // The token is read once here; a refresh later in the check does not reach this
        // downloader.
        var token = LicensingHost.Service?.CurrentToken;
        // With no token the feed would refuse the request, so the check stops before any network
        // call.
        if (string.IsNullOrWhiteSpace(token)) return new(UpdateOutcome.NotLicensed);
        try
        {
                        var source = new SimpleWebSource(FeedUrl, new LicensedDownloader(token));
            var manager = new UpdateManager(source);
            // Dev builds stop here, after the manager is built but before the feed is queried.
            if (!manager.IsInstalled) return new(UpdateOutcome.NotInstalled);

            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update == null) return new(UpdateOutcome.UpToDate, manager.CurrentVersion?.ToString());

            await manager.DownloadUpdatesAsync(
                update, p => progress?.Report(p), cancellationToken).ConfigureAwait(false);
            // Ready means the package is on disk; nothing is applied until ApplyAndRestart.
            return new(UpdateOutcome.Ready, update.TargetFullRelease?.Version?.ToString());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Trace.WriteLine($"[update] check failed: {ex}");
            // The base exception's message gives the user the root cause rather than a wrapper's
            // message.
            return new(UpdateOutcome.Failed, Detail: ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Apply the downloaded update and relaunch. Velopack relaunches the app itself,
    /// so this method may not return normally; it does report failure as false.
    /// </summary>
    public static bool ApplyAndRestart()
    {
        try
        {
                        // When the apply succeeds Velopack relaunches the app, so the return below
                        // may never run.
                        new UpdateManager(FeedUrl).ApplyUpdatesAndRestart(null);
            return true;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"[update] apply failed: {ex}");
            return false;
        }
    }

    public sealed record UpdateCheck(UpdateOutcome Outcome, string? Version = null, string? Detail = null);
}

/// <summary>
/// Velopack's file downloader, authenticated: every feed + package request carries
/// the signed-in Bearer token. Same shape as Velopack's own HttpClientFileDownloader,
/// with an Authorization default header bound once per manager.
/// </summary>
internal sealed class LicensedDownloader : IFileDownloader
{
    private readonly string _token;

    internal LicensedDownloader(string token) => _token = token;

    private HttpClient CreateClient()
    {
        // Every request builds and disposes its own client, and each one carries the token held
        // since construction.
        var client = new HttpClient
        {
            DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", _token) },
            Timeout = TimeSpan.FromMinutes(10),
        };
        return client;
    }

    private HttpClient CreateClient(IDictionary<string, string>? headers)
    {
        var client = CreateClient();
        if (headers != null)
            foreach (var (key, value) in headers)
                // Authorization is reserved for the license — never let a header override it.
                if (!string.Equals(key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    client.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
        return client;
    }

    public async Task DownloadFile(string url, string targetFile, Action<int> progress,
        IDictionary<string, string>? headers = null, double timeout = 30.0,
        CancellationToken cancelToken = default)
    {
        using var client = CreateClient(headers);
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancelToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length the total is -1, so progress is only reported once, as 100 at
        // the end.
        var total = response.Content.Headers.ContentLength ?? -1L;
        await using var source = await response.Content.ReadAsStreamAsync(cancelToken).ConfigureAwait(false);
        await using var destination = File.Create(targetFile);
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancelToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancelToken).ConfigureAwait(false);
            copied += read;
            // Multiplying before dividing keeps the percentage exact in long arithmetic: 40960 of
            // 81920 bytes gives 50.
            if (total > 0) progress?.Invoke((int)(copied * 100 / total));
        }
        progress?.Invoke(100);
    }

    public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null,
        double timeout = 30.0)
    {
        using var client = CreateClient(headers);
        return await client.GetByteArrayAsync(url).ConfigureAwait(false);
    }

    public async Task<string> DownloadString(string url, IDictionary<string, string>? headers = null,
        double timeout = 30.0)
    {
        using var client = CreateClient(headers);
        return await client.GetStringAsync(url).ConfigureAwait(false);
    }
}
