/*
 * Checks for and installs application updates through Velopack, building a fresh update manager
 * from the configured update URL on each call, so nothing is kept between calls. Both methods do
 * nothing when the app is not running from a Velopack installation. The check logs and swallows
 * every error, while the update logs and rethrows.
 */
using System;
using System.Threading.Tasks;
using Draderel.Domain.Interfaces;
using Velopack;
using Draderel.Domain.Constants;

namespace Draderel.Desktop.Services;

public class UpdateService : IUpdateService
{
    private readonly ILoggerService _logger;

    public UpdateService(ILoggerService logger)
    {
        _logger = logger;
    }

    public async Task<bool> CheckForUpdatesAsync()
    {
        try
        {
            var source = new Velopack.Sources.SimpleWebSource(DraderelConstants.GetUpdateUrl());
            var updateManager = new UpdateManager(source);

            if (!updateManager.IsInstalled)
            {
                _logger.LogInfo("Update check skipped - app is running in development mode.");
                return false;
            }

            var updateInfo = await updateManager.CheckForUpdatesAsync();
            // A null result means the feed has no release newer than the installed one.
            if (updateInfo == null)
            {
                _logger.LogInfo("No updates available.");
                return false;
            }

            _logger.LogInfo($"Update available: {updateInfo.TargetFullRelease.Version}");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to check for updates.", ex);
            return false;
        }
    }

    public async Task UpdateAppAsync()
    {
        try
        {
            var source = new Velopack.Sources.SimpleWebSource(DraderelConstants.GetUpdateUrl());
            var updateManager = new UpdateManager(source);

            if (!updateManager.IsInstalled)
            {
                _logger.LogWarning("Cannot update - app is running in development mode.");
                return;
            }

            // The check is repeated here rather than reusing an earlier result, so this method
            // works without CheckForUpdatesAsync being called first. If nothing newer exists, it
            // returns without downloading.
            var newVersion = await updateManager.CheckForUpdatesAsync();
            if (newVersion != null)
            {
                await updateManager.DownloadUpdatesAsync(newVersion);
                // Velopack exits the process to apply the downloaded package and restart, so a
                // successful call does not return to the caller.
                updateManager.ApplyUpdatesAndRestart(newVersion);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to update application.", ex);
            // Rethrowing lets the caller report the failure, unlike the check, which turns errors
            // into false.
            throw;
        }
    }
}
