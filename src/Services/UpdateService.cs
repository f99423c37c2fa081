using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace Evvibex.Host.Services;

/// Checks the update feed once a start and downloads a newer release; Velopack applies it at the
/// next start, so running sessions are never cut off by an update.
public sealed class UpdateService(IConfiguration config, ILogger<UpdateService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var source = new SimpleWebSource(config["Evvibex:UpdateFeedUrl"]!, new HappyEyeballsFileDownloader());
        var manager = new UpdateManager(source);
        if (!manager.IsInstalled)
        {
            logger.LogInformation("Updates: not an installed copy (dev or portable run); not checking.");
            return;
        }
        try
        {
            UpdateInfo? update = await manager.CheckForUpdatesAsync();
            if (update == null)
            {
                logger.LogInformation("Updates: {Version} is the newest.", manager.CurrentVersion);
                return;
            }
            await manager.DownloadUpdatesAsync(update, cancelToken: stoppingToken);
            logger.LogInformation("Updates: {Version} downloaded; it applies at the next start.", update.TargetFullRelease.Version);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Updates: the check failed.");
        }
    }
}
