using System.Diagnostics;
using Flurl;
using TalraRel.RLauncher.Model;
using Velopack;

namespace TalraRel.RLauncher.Services;

/// <summary>
/// Checks the launcher's own Velopack feed at {ServerUrl}rlauncher and applies its update.
/// </summary>
public class RLauncherUpdateService
{
    private readonly UpdateManager _updateManager;
    private UpdateInfo? _updateInfo;

    public RLauncherUpdateService(ConfigSerial config)
    {
        _updateManager = new UpdateManager(Url.Combine(config.ServerUrl, "rlauncher"));
    }

    /// <summary>
    /// Null when the launcher is not a Velopack install, is up to date, or the feed can't be
    /// reached.
    /// </summary>
    public async Task<UpdateInfo?> CheckUpdateAvailable()
    {
        if (!_updateManager.IsInstalled)
        {
            return null;
        }

        try
        {
            _updateInfo = await _updateManager.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            Trace.TraceError("RLauncherUpdateService.CheckUpdateAvailable: {0}", ex.Message);
            _updateInfo = null;
        }
        return _updateInfo;
    }

    public async Task UpdateAndRestart(Action<int>? progress, CancellationToken cancellationToken)
    {
        if (_updateInfo is null)
        {
            return;
        }

        await _updateManager.DownloadUpdatesAsync(_updateInfo, progress, cancellationToken);
        _updateManager.ApplyUpdatesAndRestart(_updateInfo.TargetFullRelease);
    }
}
