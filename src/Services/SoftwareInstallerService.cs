/*
 * Downloads a 7z software package over HTTP, unpacks it into a folder per channel and per version,
 * and launches or removes installed versions. DownloadAndInstallSoftware drives the flow: it
 * fetches the package stream, buffers it into an in-memory archive, then either extracts it
 * directly for portable packages or unpacks it to a temporary folder and runs the setup executable
 * found there. It then stores release notes in the version folder and an icon in the shared
 * channel folder, and asks the list service to read the installed version back from disk. The
 * directory helpers move trees with retries and merge into existing folders; the setup path relies
 * on them to shift folders under LocalApplicationData aside and back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalraRel.RLauncher.Model;
using TalraRel.RLauncher.Utils;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using Flurl;

namespace TalraRel.RLauncher.Services;

public class SoftwareInstallerService
{
    private readonly SoftwareListService _softwareListService;
    private readonly SoftwareReleaseNotesService _softwareReleaseNotesService;
    private readonly SoftwareIconsService _softwareIconsService;
    /// <summary>
    /// Its InstallFolder, when not blank, replaces LocalApplicationData as the root under which
    /// channel folders are created.
    /// </summary>
    private readonly ConfigSerial _config;
    private readonly HttpClient _httpClient;
        
    public SoftwareInstallerService(SoftwareListService listService, 
                                    SoftwareReleaseNotesService releaseNotesService, 
                                    SoftwareIconsService iconService, 
                                    ConfigSerial config,
                                    HttpClient httpClient)
    {
        _softwareListService = listService;
        _softwareReleaseNotesService = releaseNotesService;
        _softwareIconsService = iconService;
        _config = config;
        _httpClient = httpClient; 
    }
        
    /// <summary>
    /// Starts the installed main executable through the shell and returns without waiting for the
    /// process.
    /// </summary>
    public void LaunchSoftware(InstalledSoftwareVersion softwareVersion)
    {
        // 7z packages made on Windows carry no Unix mode, so elsewhere the exe is marked
        // executable before it is started.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(softwareVersion.MainExePath,
                                 File.GetUnixFileMode(softwareVersion.MainExePath) | UnixFileMode.UserExecute);
        }
        var startInfo = new ProcessStartInfo(softwareVersion.MainExePath)
        {
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }

    /// <summary>
    /// Returns the same SoftwareVersion object it was given. On success its InstalledVersion is
    /// refreshed; when the download fails it comes back untouched, so InstalledVersion, not the
    /// return value, shows whether an install happened.
    /// </summary>
    public async Task<SoftwareVersion> DownloadAndInstallSoftware(SoftwareChannel softwareChannel,
                                                                  SoftwareVersion softwareVersion, 
                                                                  BinaryPackageResponse package,
                                                                  IProgress<int?>? progress = null,
                                                                  CancellationToken cancellationToken = default)
    {
        // A null stream means the request failed and GetPackageStream has already logged the
        // error.
        using var packageStream = await GetPackageStream(_httpClient, package, cancellationToken);
        if (packageStream is null)
        {
            return softwareVersion;
        }

        using var packageArchive = await GetSoftwareArchive(packageStream,
                                                            cancellationToken);
        var channelFolderName = softwareChannel.GetChannelInstallFolderName();
        var versionFolderName = $"app-{softwareVersion.Version.ToString(3)}";
        var baseInstallFolder = string.IsNullOrWhiteSpace(_config.InstallFolder) ? 
                                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) :
                                        _config.InstallFolder;
            
        var softwareFolder = Path.Combine(baseInstallFolder,  channelFolderName);
        var versionFolder = Path.Combine(softwareFolder, versionFolderName);
        // The version folder exists before either install path runs, so later moves from the setup
        // merge file by file into it instead of renaming a folder onto it.
        Directory.CreateDirectory(versionFolder);

        if (package.IsPortable)
        {
            await ExtractSetup(versionFolder, packageArchive, progress, cancellationToken);
        }
        else
        {
            await InstallSoftware(softwareChannel, softwareVersion,
                                  softwareFolder, versionFolder,
                                  packageArchive, progress,
                                  cancellationToken);
        }

        await DownloadReleaseNotes(_softwareReleaseNotesService, versionFolder, 
                                   softwareVersion, cancellationToken);

        // The icon goes into the channel folder, so all versions of a channel share one icon and
        // it is fetched only while missing.
        await DownloadIcon(_softwareIconsService, softwareFolder, softwareChannel, cancellationToken);
        
        // The folder is read back only after everything is written, so InstalledVersion reflects
        // what is actually on disk.
        softwareVersion.InstalledVersion = _softwareListService.GetInstalledSoftwareVersion(versionFolder);

        return softwareVersion;
    }

    /// <summary>
    /// Requests binaries/&lt;package name&gt; relative to the client's base address. Request errors
    /// and timeouts are logged and turned into null; because TaskCanceledException is caught too, a
    /// cancellation also yields null instead of throwing.
    /// </summary>
    internal static async Task<Stream?> GetPackageStream(HttpClient httpClient, 
                                                         BinaryPackageResponse package, 
                                                         CancellationToken cancellationToken = default)
    {
        try
        {
            return await httpClient.GetStreamAsync(Url.Combine("binaries", package.Name), 
                                                   cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            Trace.TraceError("SoftwareInstallerService.GetPackageStream: {0}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// SevenZipArchive needs a seekable stream, so the whole download is copied into memory first
    /// and stays held there for the archive's lifetime.
    /// </summary>
    internal static async Task<SevenZipArchive> GetSoftwareArchive(Stream packageStream,
                                                                   CancellationToken cancellationToken = default)
    {
        var ms = new MemoryStream();
        await packageStream.CopyToAsync(ms, cancellationToken);
        // Rewinds after the copy; otherwise Open would start reading at the end of the buffer.
        ms.Position = 0;
        return SevenZipArchive.Open(ms);
    }

    internal static Task ExtractSetup(string destFolder,
                                      SevenZipArchive packageArchive,
                                      IProgress<int?>? progress = null,
                                      CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // The first directory entry is treated as the package's root folder. An archive with
            // no directory entries at all is extracted as is.
            var rootDir = packageArchive.Entries.FirstOrDefault(x => x.IsDirectory);
            if (rootDir is null)
            {
                // The callback value is multiplied by 100 and truncated, so 0.425 reports 42.
                packageArchive.ExtractToDirectory(destFolder, 
                                                       percent => progress?.Report((int)(percent * 100.0)),
                                                       cancellationToken);
                return;
            }

            var destRoot = Path.GetFullPath(destFolder);
            // The trailing separator keeps a sibling such as /opt/app-2/x from passing the prefix
            // check for /opt/app.
            if (!Path.EndsInDirectorySeparator(destRoot))
            {
                destRoot += Path.DirectorySeparatorChar;
            }

            foreach (var entry in packageArchive.Entries.Where(x => x != rootDir))
            {
                if (string.IsNullOrWhiteSpace(entry.Key)) continue;
                    
                // Strips the root folder prefix and converts archive separators to local ones, so
                // with root MyApp the entry MyApp/bin/a.dll lands at destFolder/bin/a.dll.
                var name = entry.Key.Replace(rootDir.Key + "/", string.Empty)
                                   .Replace('/', Path.DirectorySeparatorChar);

                // GetFullPath collapses .. segments, so an entry that resolves above destFolder
                // fails the prefix check and is skipped.
                var targetPath = Path.GetFullPath(Path.Combine(destFolder, name));
                if (!IsInsideFolder(destRoot, targetPath))
                {
                    Trace.TraceError("SoftwareInstallerService.ExtractSetup: skipping entry {0} outside of {1}", entry.Key, destFolder);
                    continue;
                }

                // Creates the entry's own folder for directories and the parent folder for files,
                // so a file still has a folder to go into when its directory entry comes later or
                // is absent.
                Directory.CreateDirectory(entry.IsDirectory ? targetPath : Path.GetDirectoryName(targetPath)!);
                if (entry.IsDirectory) continue;
                entry.WriteToFile(targetPath);
            }
        }, cancellationToken);
    }

    private static bool IsInsideFolder(string folderWithSeparator, string fullPath)
    {
        // Windows and macOS compare without case, matching their usual file systems; other
        // platforms compare ordinally with case.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                             ? StringComparison.OrdinalIgnoreCase
                             : StringComparison.Ordinal;
        return fullPath.StartsWith(folderWithSeparator, comparison);
    }

    /// <summary>
    /// Runs the extracted setup hidden with output redirected. The log path inside the temp folder
    /// and the target folder are separate ArgumentList entries, so spaces in paths need no quoting.
    /// </summary>
    internal static async Task RunSetupInFolder(string tempDir, 
                                               string setupPath, 
                                               string destFolder,
                                               CancellationToken cancellationToken = default)
    {
        var logPath = Path.Combine(tempDir, "rlauncher_setup.log");
        
        using var process = new Process();
        process.StartInfo.FileName = setupPath;
        process.StartInfo.ArgumentList.Add("-s");
        process.StartInfo.ArgumentList.Add("-l");
        process.StartInfo.ArgumentList.Add(logPath);
        process.StartInfo.ArgumentList.Add("-t");
        process.StartInfo.ArgumentList.Add(destFolder);
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.CreateNoWindow = true;
        process.Start();
        
        string? line;
        // Output is drained line by line into the trace log before waiting for exit; an unread
        // redirected pipe could fill and stall the child process.
        while ((line = await process.StandardOutput.ReadLineAsync(cancellationToken)) != null)
        {
            Trace.TraceInformation(line);
        }

        await process.WaitForExitAsync(cancellationToken);
        // The cancellation token also cuts this pause short by throwing
        // OperationCanceledException.
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
    }
    
    /// <summary>
    /// Runs the setup with --silent, expects its output at defaultFolder/app-x.y.z under
    /// LocalApplicationData, then moves that folder to destFolder.
    /// </summary>
    internal static async Task WriteSquirrelInfo(SoftwareChannel softwareChannel,
                                                 SoftwareVersion softwareVersion,
                                                 string setupPath,
                                                 string destFolder,
                                                 CancellationToken cancellationToken = default)
    {
        var channelFolder = softwareChannel.GetChannelInstallFolderName();
        var defaultFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         channelFolder);
        var backupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        channelFolder + "_" + GetRandomAlphaNumeric());

        // Any existing channel folder there is moved aside to a randomly suffixed backup, so the
        // setup starts from an empty location and the earlier contents can be restored afterwards.
        if (Directory.Exists(defaultFolder))
        {
            await MoveDirectory(defaultFolder, backupFolder, true, cancellationToken);
            // When the install root is LocalApplicationData, the temp folder holding the setup
            // sits inside defaultFolder and moved with it, so the setup path is rewritten to point
            // into the backup.
            setupPath = setupPath.Replace(defaultFolder, backupFolder);
        }

        using var process = new Process();
        process.StartInfo.FileName = setupPath;
        process.StartInfo.Arguments = "--silent";
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.CreateNoWindow = true;
        process.Start();
        
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync(cancellationToken)) != null)
        {
            Trace.TraceInformation(line);
        }

        await process.WaitForExitAsync(cancellationToken);
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);

        var appVersionFolder = Path.Combine(defaultFolder, $"app-{softwareVersion.Version.ToString(3)}");
        
        // When destFolder is already that folder, nothing moves; otherwise the installed files are
        // merged into destFolder and the rest of the fresh channel folder is deleted.
        if (destFolder != appVersionFolder)
        {
            await MoveDirectory(appVersionFolder, destFolder, true, cancellationToken);
            Directory.Delete(defaultFolder, true);
        }

        if (Directory.Exists(backupFolder))
        {
            // Restoring without overwrite keeps whatever is now in defaultFolder and drops backup
            // files that collide with it.
            await MoveDirectory(backupFolder, defaultFolder, overwrite: false, cancellationToken);
        }
    }

    /// <summary>
    /// Does nothing for a version that is not installed. Otherwise it deletes the version folder
    /// recursively on a worker thread and clears InstalledVersion there, so the object changes only
    /// once the task runs.
    /// </summary>
    public Task UninstallVersion(SoftwareVersion softwareVersion, 
                                 CancellationToken cancellationToken = default)
    {
        if (softwareVersion.InstalledVersion is null)
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            Directory.Delete(softwareVersion.InstalledVersion.FolderPath, true);
            softwareVersion.InstalledVersion = null;
        }, cancellationToken);
    }

    /// <summary>
    /// When dest does not exist, the whole tree is renamed in one step; otherwise it is merged into
    /// dest file by file, then folder by folder.
    /// </summary>
    internal static async Task MoveDirectory(string source, string dest, bool overwrite, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(dest))
        {
            await Move(source, dest, cancellationToken);
            return;
        }
                
        foreach (var fileName in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).ToArray())
        {
            var destFile = Path.Combine(dest, Path.GetRelativePath(source, fileName));
                    
            // Without overwrite, an existing destination file wins and the source copy is deleted,
            // so the source empties either way.
            if (File.Exists(destFile) && !overwrite)
            {
                File.Delete(fileName);
                continue;
            }
                    
            var dir = Path.GetDirectoryName(destFile);
            if (!Directory.Exists(dir) && !string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.Move(fileName, destFile, overwrite);
        }

        // Sorting by path length in descending order handles nested folders before their parents,
        // e.g. src/a/b before src/a, so a parent is deleted or moved only after its children.
        var dirNames = Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)
                                 .OrderByDescending(x => x.Length)
                                 .ToArray();

        foreach (var dirName in dirNames)
        {
            var destFile = Path.Combine(dest, Path.GetRelativePath(source, dirName));
            // A folder already present in dest had its files moved above, so whatever is left of
            // it in source is removed rather than merged again.
            if (Directory.Exists(destFile))
            {
                Directory.Delete(dirName, true); 
                continue;
            }
                    
            var dir = Path.GetDirectoryName(destFile);
            if (!Directory.Exists(dir) && !string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
            await Move(dirName, destFile, cancellationToken);
        }
        // This delete is not recursive: every file and subfolder has been moved or removed by now,
        // so source is expected to be empty.
        Directory.Delete(source);
    }

    /// <summary>
    /// Tries Directory.Move up to three times, waiting three seconds after each IOException. The
    /// filter stops matching on the last attempt, so a third IOException, or any other exception,
    /// reaches the caller.
    /// </summary>
    internal static async Task Move(string source, string dest, CancellationToken cancellationToken)
    {
        var attemptCount = 3;
        var moved = false;
        while (!moved && attemptCount > 0)
        {
            attemptCount--;
            try
            {
                Directory.Move(source, dest);
                moved = true;
            }
            catch (IOException ex) when (attemptCount > 0)
            {
                Trace.TraceError($"While moving {source} to {dest} got error: {ex.Message}, retrying ({attemptCount} remaining)");
                await Task.Delay(TimeSpan.FromMilliseconds(3000), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Builds an eight-character suffix from 36 symbols with the cryptographic generator, giving
    /// 36^8, about 2.8 trillion, possible backup folder names.
    /// </summary>
    internal static string GetRandomAlphaNumeric()
    {
        const string alpha = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var stringChars = new StringBuilder(8);

        for (var i = 0; i < 8; i++)
        {
            var randomIndex = System.Security.Cryptography.RandomNumberGenerator.GetInt32(alpha.Length);
            stringChars.Append(alpha[randomIndex]);
        }
        
        return stringChars.ToString();
    }
    
    internal static async Task InstallSoftware(SoftwareChannel softwareChannel, 
                                               SoftwareVersion softwareVersion,
                                               string softwareFolder,
                                               string versionFolder,
                                               SevenZipArchive packageArchive,
                                               IProgress<int?>? progress,
                                               CancellationToken cancellationToken)
    {
        // The temp folder sits inside the channel folder and is removed in finally, whether
        // extraction and setup succeed or throw.
        var tempDir = Path.Combine(softwareFolder, "rlauncher_tmp");
        
        try
        {
            Directory.CreateDirectory(tempDir);
            // Extraction runs on a worker thread, and progress uses the same scaling as
            // ExtractSetup.
            await Task.Run(() => packageArchive.ExtractToDirectory(tempDir, percent => progress?.Report((int)(percent * 100.0)), cancellationToken), cancellationToken);
            // Only the top level of the extracted package is searched, and the first .exe found is
            // used. With none, nothing runs and the version folder stays empty.
            var setupPath = Directory.EnumerateFiles(tempDir, "*.exe").FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(setupPath))
            {
                // Only this software name, from version 1.2.16 on, uses the argument-driven setup
                // that installs straight into versionFolder; every other case goes through the
                // silent install and the folder moves.
                if (softwareChannel.SoftwareName == "RailLab" &&
                    softwareVersion.Version >= new Version(1,2,16))
                {
                    await RunSetupInFolder(tempDir, setupPath, versionFolder, cancellationToken);
                }
                else
                {
                    await WriteSquirrelInfo(softwareChannel, softwareVersion, 
                                            setupPath, versionFolder, cancellationToken);
                }
            }
        }
        finally
        {
            Directory.Delete(tempDir, true);
        }
    }
    
    internal static async Task DownloadReleaseNotes(SoftwareReleaseNotesService releaseNotesService, 
                                                    string destFolder, 
                                                    SoftwareVersion softwareVersion,
                                                    CancellationToken cancellationToken = default)
    {
        // An existing file at the service's release notes path means nothing is fetched. An empty
        // or whitespace result from the service writes no file.
        var plannedReleaseNotesPath = releaseNotesService.GetReleaseNotesPath(destFolder);

        if (!string.IsNullOrWhiteSpace(plannedReleaseNotesPath) &&
            File.Exists(plannedReleaseNotesPath))
        {
            return;
        }
        
        var releaseNotes = await releaseNotesService.GetReleaseNotes(softwareVersion, cancellationToken);
        
        if (string.IsNullOrWhiteSpace(releaseNotes))
        {
            return;
        }
            
        await File.WriteAllTextAsync(Path.Combine(destFolder, "CHANGELOG.md"), releaseNotes, cancellationToken);
    }

    internal static async Task DownloadIcon(SoftwareIconsService iconService,
                                            string softwareFolder,
                                            SoftwareChannel softwareChannel,
                                            CancellationToken cancellationToken = default)
    {
        // Same pattern as the release notes: skip when the planned icon exists, and write nothing
        // when the service returns null.
        var plannedIconPath = iconService.GetIconPath(softwareFolder);

        if (!string.IsNullOrWhiteSpace(plannedIconPath) &&
            File.Exists(plannedIconPath))
        {
            return;
        }
        
        var fileContent = await iconService.GetIcon(softwareChannel, cancellationToken);
        if (fileContent is null)
        {
            return;
        }

        await File.WriteAllBytesAsync(Path.Combine(softwareFolder, "icon.ico"), fileContent, cancellationToken);
    }
}
