using Velopack;

namespace Xpdf.App.Update;

/// <summary>
/// Checks the feed in XPDF_UPDATE_URL (a URL or a folder) and downloads a newer release.
/// VelopackApp.Build().Run() in Program applies it at the next start.
/// </summary>
public sealed class AutomaticUpdateService
{
    public async Task CheckAndDownloadAsync(CancellationToken cancellationToken)
    {
        string? feed = Environment.GetEnvironmentVariable("XPDF_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(feed)) return;
        var manager = new UpdateManager(feed);
        // A build that Velopack did not install has nothing to update.
        if (!manager.IsInstalled) return;
        UpdateInfo? update = await manager.CheckForUpdatesAsync();
        if (update is null) return;
        await manager.DownloadUpdatesAsync(update, cancelToken: cancellationToken);
    }
}
