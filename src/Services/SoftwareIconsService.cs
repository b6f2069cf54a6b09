/*
 * Locates a channel's icon in two ways. GetIconPath gives the icon.ico path inside a software
 * folder. GetIcon fetches bytes from the server through the shared HttpClient, whose base address
 * resolves the channel's relative icon fragment.
 */
using System.Diagnostics;
using TalraRel.RLauncher.Model;

namespace TalraRel.RLauncher.Services;

public class SoftwareIconsService
{
    private readonly HttpClient _httpClient;

    public SoftwareIconsService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public string GetIconPath(string softwareFolder)
    {
        return Path.Combine(softwareFolder, "icon.ico");
    }

    /// <summary>
    /// Null when the channel has no icon on the server or the server can't be reached.
    /// </summary>
    public async Task<byte[]?> GetIcon(SoftwareChannel softwareChannel, CancellationToken cancellationToken = default)
    {
        // A channel with no server part has no fragment, so it gets null without any request.
        var fragment = softwareChannel.DownloadableChannel?.IconFragment;
        if (string.IsNullOrWhiteSpace(fragment))
        {
            return null;
        }

        try
        {
            return await _httpClient.GetByteArrayAsync(fragment, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Trace.TraceError("SoftwareIconsService.GetIcon: {0}", ex.Message);
            return null;
        }
    }
}
