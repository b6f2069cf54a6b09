/*
 * Gets a version's release notes as markdown text. GetReleaseNotesPath names the CHANGELOG.md
 * inside a version folder. GetReleaseNotes reads that file when it exists, or else fetches the
 * version's relative notes fragment through the shared HttpClient.
 */
using System.Diagnostics;
using TalraRel.RLauncher.Model;

namespace TalraRel.RLauncher.Services;

public class SoftwareReleaseNotesService
{
    private readonly HttpClient _httpClient;

    public SoftwareReleaseNotesService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public string GetReleaseNotesPath(string versionFolder)
    {
        return Path.Combine(versionFolder, "CHANGELOG.md");
    }

    /// <summary>
    /// The installed notes first, then the server's; empty when neither can be had.
    /// </summary>
    public async Task<string> GetReleaseNotes(SoftwareVersion softwareVersion, CancellationToken cancellationToken = default)
    {
        var path = softwareVersion.InstalledVersion?.ReleaseNotesPath;
        // An installed version whose CHANGELOG.md is gone falls through to the server copy.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            return await File.ReadAllTextAsync(path, cancellationToken);
        }

        var fragment = softwareVersion.DownloadableVersion?.ReleaseNotesFragment;
        if (string.IsNullOrWhiteSpace(fragment))
        {
            return string.Empty;
        }

        try
        {
            // Only HTTP failures and cancellation or timeout become empty notes. Errors while
            // reading the local file above are not caught.
            return await _httpClient.GetStringAsync(fragment, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Trace.TraceError("SoftwareReleaseNotesService.GetReleaseNotes: {0}", ex.Message);
            return string.Empty;
        }
    }
}
