/*
 * Builds the software list by merging server channels with the install folder's contents.
 * RefreshList fetches the server's channels and adds folder-named channels for local folders that
 * no server channel claims. For every channel it then reads the installed versions and joins them
 * with the server versions into one newest-first list. Last, it loads an icon from disk or the
 * server. The install folder is read from the shared settings at each call, so a changed setting
 * applies to the next refresh.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using TalraRel.RLauncher.Model;

namespace TalraRel.RLauncher.Services;

/// <summary>
/// Merges the channels the binaries server offers with those installed in the install folder.
/// </summary>
public class SoftwareListService
{
    private readonly HttpClient _httpClient;
    private readonly ConfigSerial _config;
    private readonly SoftwareIconsService _iconsService;
    private readonly SoftwareReleaseNotesService _releaseNotesService;

    public SoftwareListService(HttpClient httpClient,
                               ConfigSerial config,
                               SoftwareIconsService iconsService,
                               SoftwareReleaseNotesService releaseNotesService)
    {
        _httpClient = httpClient;
        _config = config;
        _iconsService = iconsService;
        _releaseNotesService = releaseNotesService;
    }

    /// <summary>
    /// Null when the folder is missing, is not named app-x.y.z or holds no exe.
    /// </summary>
    public InstalledSoftwareVersion? GetInstalledSoftwareVersion(string versionFolder)
    {
        // The name check comes first. Its three groups become the version, so app-1.1.0 gives
        // 1.1.0; a valid name whose folder is missing still gives null.
        var match = Regexes.InstallFolderNameRegex.Match(Path.GetFileName(versionFolder));
        if (!match.Success || !Directory.Exists(versionFolder))
        {
            return null;
        }

        // Only the folder's top level is searched, and the first exe enumerated becomes
        // MainExePath.
        var mainExePath = Directory.EnumerateFiles(versionFolder, "*.exe").FirstOrDefault();
        if (mainExePath is null)
        {
            return null;
        }

        // ReleaseNotesPath is only a path. The file may not exist; SoftwareReleaseNotesService
        // checks for it when reading.
        return new InstalledSoftwareVersion
        {
            Version = new Version(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value)),
            FolderPath = versionFolder,
            ReleaseNotesPath = _releaseNotesService.GetReleaseNotesPath(versionFolder),
            MainExePath = mainExePath,
        };
    }

    public async Task<List<SoftwareChannel>> RefreshList(IProgress<int?>? progress = null,
                                                         CancellationToken cancellationToken = default)
    {
        // Null reports indeterminate progress until the first channel is done.
        progress?.Report(null);
        // A blank setting means the local application data folder.
        var installFolder = string.IsNullOrWhiteSpace(_config.InstallFolder)
                                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                                : _config.InstallFolder;

        // Server channels come first. Their InstalledChannel, Versions and Icon are filled in the
        // loop below.
        var channels = (await GetDownloadableChannels(cancellationToken))
                       .Select(x => new SoftwareChannel { DownloadableChannel = x, InstalledChannel = null!, Versions = [], Icon = null! })
                       .ToList();

        // The folder names that server channels map to, so their local folders are not listed a
        // second time as folder-named channels.
        var knownFolders = channels.Select(x => x.GetChannelInstallFolderName()).ToHashSet();
        // A missing install folder gives no local folders rather than an exception.
        var localFolders = Directory.Exists(installFolder)
                               ? Directory.EnumerateDirectories(installFolder).Select(Path.GetFileName).OfType<string>()
                               : [];
        // Other software folders are listed by their folder name, when they hold an installed
        // version.
        localFolders = localFolders.Where(x => !knownFolders.Contains(x) && Regexes.LocalFolderNameRegex.IsMatch(x)).Order();
        foreach (var folderName in localFolders)
        {
            var installed = GetInstalledChannel(Path.Combine(installFolder, folderName), folderName);
            // A folder with no valid version subfolder, such as an empty folder, is left out.
            if (installed.Versions.Any())
            {
                channels.Add(new SoftwareChannel { DownloadableChannel = null!, InstalledChannel = installed, Versions = [], Icon = null! });
            }
        }

        for (var i = 0; i < channels.Count; i++)
        {
            var channel = channels[i];
            var folder = Path.Combine(installFolder, channel.GetChannelInstallFolderName());
            // Only server channels can still lack an installed part here; folder-named channels
            // were built with one.
            if (channel.InstalledChannel is null && Directory.Exists(folder))
            {
                // The installed part of a server channel gets an empty SoftwareName.
                channel.InstalledChannel = GetInstalledChannel(folder, string.Empty);
            }

            // Either side may be missing, so each falls back to an empty list before joining.
            channel.Versions = JoinVersions(channel.DownloadableChannel?.Versions ?? [],
                                            channel.InstalledChannel?.Versions ?? []);
            // An icon.ico beside the versions wins; otherwise the server is asked. Because GetIcon
            // can return null, Icon can end up null, for example for a folder-named channel with
            // no icon file.
            channel.Icon = File.Exists(channel.InstalledChannel?.IconPath)
                               ? await File.ReadAllBytesAsync(channel.InstalledChannel.IconPath, cancellationToken)
                               : (await _iconsService.GetIcon(channel, cancellationToken))!;
            // Whole percent by channels done: with 3 channels the reports are 33, 66 and 100. An
            // empty list reports nothing after the indeterminate start.
            progress?.Report((i + 1) * 100 / channels.Count);
        }

        return channels;
    }

    /// <summary>
    /// An installed-only channel is named by its folder, with an empty channel name.
    /// </summary>
    private InstalledSoftwareChannel GetInstalledChannel(string softwareFolder, string folderName)
    {
        // Every subfolder is tried as a version, and those GetInstalledSoftwareVersion rejects are
        // dropped.
        return new InstalledSoftwareChannel
        {
            SoftwareName = folderName,
            IconPath = _iconsService.GetIconPath(softwareFolder),
            Versions = Directory.EnumerateDirectories(softwareFolder)
                                .Select(GetInstalledSoftwareVersion)
                                .OfType<InstalledSoftwareVersion>()
                                .ToList(),
        };
    }

    /// <summary>
    /// Starts from the server versions and attaches each installed version to the entry with the
    /// same Version, adding an installed-only entry where none matches. For example, server 1.1.0
    /// and 1.0.0 with installed 1.0.0 and 0.9.0 give 1.1.0 (server only), 1.0.0 (both) and 0.9.0
    /// (installed only).
    /// </summary>
    private static List<SoftwareVersion> JoinVersions(IEnumerable<BinariesVersionResponse> downloadable,
                                                      IEnumerable<InstalledSoftwareVersion> installed)
    {
        var versions = downloadable.Select(x => new SoftwareVersion { DownloadableVersion = x, InstalledVersion = null })
                                   .ToList();
        foreach (var installedVersion in installed)
        {
            // If two server entries share a Version, only the first gets the installed part.
            var version = versions.FirstOrDefault(x => x.Version == installedVersion.Version);
            if (version is null)
            {
                versions.Add(new SoftwareVersion { DownloadableVersion = null!, InstalledVersion = installedVersion });
            }
            else
            {
                version.InstalledVersion = installedVersion;
            }
        }
        // A server version string that does not parse counts as 0.0.0 and so sorts last.
        return versions.OrderByDescending(x => x.Version).ToList();
    }

    /// <summary>
    /// An unreachable server or an unreadable answer gives no downloadable channel.
    /// </summary>
    private async Task<List<BinariesChannelResponse>> GetDownloadableChannels(CancellationToken cancellationToken)
    {
        try
        {
            var response = await _httpClient.GetFromJsonAsync("binaries", JsonSettings.GetJsonTypeInfo<BinariesResponse>(), cancellationToken);
            // A JSON null body also gives an empty list.
            return response?.Channels ?? [];
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Cancellation is caught here too, so a cancelled request gives an empty server list
            // instead of throwing. The list then holds installed channels alone.
            Trace.TraceError("SoftwareListService.RefreshList: {0}", ex.Message);
            return [];
        }
    }
}
