/*
 * Unit tests of the rules the jobs rest on. They cover the install folder name a channel maps to,
 * how a version number is chosen, archive extraction and directory moves in the installer service,
 * and how the daemon reports a cancelled unit. They also cover how commands treat bad parameters
 * and how the list is built without a server. Most tests call static helpers directly; the
 * Avalonia facts build a TestLauncher to get its service provider or view model.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using SharpCompress.Archives.SevenZip;
using TalraRel.RLauncher.Model;
using TalraRel.RLauncher.Services;
using Xunit;

namespace TalraRel.RLauncher.Tests;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// A server-only channel with the given names, enough for GetChannelInstallFolderName and the
    /// install daemon.
    /// </summary>
    private static SoftwareChannel Channel(string softwareName, string channelName) => new()
    {
        DownloadableChannel = new BinariesChannelResponse { SoftwareName = softwareName, ChannelName = channelName },
        InstalledChannel = null!,
        Versions = [],
        Icon = null!,
    };

    /// <summary>
    /// Release uses the bare software name, and Release Candidate loses its space. An unknown name
    /// such as Beta 2 is appended as given.
    /// </summary>
    [Theory]
    [InlineData("Release", "Tool")]
    [InlineData("Release Candidate", "ToolReleaseCandidate")]
    [InlineData("Alpha", "ToolAlpha")]
    [InlineData("Beta 2", "ToolBeta 2")]
    public void Channel_install_folder_name_follows_the_channel(string channelName, string folderName)
    {
        Assert.Equal(folderName, Channel("Tool", channelName).GetChannelInstallFolderName());
    }

    /// <summary>
    /// The installed version wins over the server string. An unparsable server string such as next
    /// gives 0.0.0.
    /// </summary>
    [Fact]
    public void Version_takes_the_installed_one_then_the_downloadable_one_then_zero()
    {
        var installed = new InstalledSoftwareVersion { Version = new(2, 0, 0), FolderPath = "", MainExePath = "", ReleaseNotesPath = "" };
        Assert.Equal(new Version(2, 0, 0), new SoftwareVersion { InstalledVersion = installed, DownloadableVersion = new() { Version = "1.0.0" } }.Version);
        Assert.Equal(new Version(1, 0, 0), new SoftwareVersion { InstalledVersion = null, DownloadableVersion = new() { Version = "1.0.0" } }.Version);
        Assert.Equal(new Version(), new SoftwareVersion { InstalledVersion = null, DownloadableVersion = new() { Version = "next" } }.Version);
    }

    [Fact]
    public async Task ExtractSetup_drops_the_root_folder_keeps_subfolders_and_skips_entries_outside()
    {
        // A fresh temp folder holds the version folder, so an entry written outside it would show
        // up as outside/outside.txt beside it.
        var dest = Directory.CreateTempSubdirectory().FullName;
        var folder = Directory.CreateDirectory(Path.Combine(dest, "app-1.0.0")).FullName;
        using var archive = SevenZipArchive.Open(TestLauncher.Data("portable.7z"));

        await SoftwareInstallerService.ExtractSetup(folder, archive);

        Assert.True(File.Exists(Path.Combine(folder, "App.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "lib", "a.txt")));
        // The archive's entry that resolves outside the version folder must not be written.
        Assert.False(File.Exists(Path.Combine(dest, "outside", "outside.txt")));
    }

    /// <summary>
    /// With overwrite the source's a.txt replaces the old one; without it the old file stays.
    /// Either way sub merges in and the source folder is removed.
    /// </summary>
    [Theory]
    [InlineData(true, "new")]
    [InlineData(false, "old")]
    public async Task MoveDirectory_merges_into_an_existing_folder_and_overwrites_only_when_asked(bool overwrite, string kept)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var (source, dest) = (Path.Combine(root, "source"), Path.Combine(root, "dest"));
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        Directory.CreateDirectory(dest);
        File.WriteAllText(Path.Combine(source, "a.txt"), "new");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
        File.WriteAllText(Path.Combine(dest, "a.txt"), "old");

        await SoftwareInstallerService.MoveDirectory(source, dest, overwrite, CancellationToken.None);

        Assert.Equal(kept, File.ReadAllText(Path.Combine(dest, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));
        Assert.False(Directory.Exists(source));
    }

    [Fact]
    public async Task MoveDirectory_fails_when_the_move_keeps_failing()
    {
        var root = Directory.CreateTempSubdirectory().FullName;

        // Moving a missing source fails, and the error must reach the caller as
        // DirectoryNotFoundException.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() =>
            SoftwareInstallerService.MoveDirectory(Path.Combine(root, "missing"), Path.Combine(root, "dest"), true, CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task Daemon_reports_a_unit_cancelled_before_its_turn_as_cancelled()
    {
        var daemon = new TestLauncher().Provider.GetRequiredService<SoftwareInstallerDaemonService>();
        Exception? error = null;
        daemon.StartBackgroundInstallDaemon();

        // The token is already cancelled, so the unit must end in OnError with
        // TaskCanceledException. OnCompleted throws, so a wrong completion would show.
        daemon.AddToInstallQueue(new InstallUnit
        {
            SoftwareChannel = Channel("SoftwareViewer", "Release"),
            SoftwareVersion = new SoftwareVersion { InstalledVersion = null, DownloadableVersion = new() { Version = "1.1.0" } },
            Package = new BinaryPackageResponse { Name = "SoftwareViewer-Release-1.1.0-portable-signed.7z", IsPortable = true },
            CancellationToken = new CancellationToken(canceled: true),
            OnCompleted = _ => throw new InvalidOperationException("installed"),
            OnError = ex => error = ex,
        });

        await TestLauncher.WaitUntil(() => error is not null);
        Assert.IsType<TaskCanceledException>(error);
    }

    [AvaloniaFact]
    public async Task Commands_taking_a_version_refuse_a_missing_or_wrong_parameter()
    {
        var viewModel = await new TestLauncher().Start();

        // Null, or a string in place of a version, makes CanExecute false because Command<T>
        // checks the parameter's type.
        Assert.False(viewModel.LaunchVersion.CanExecute(null));
        Assert.False(viewModel.UninstallVersion.CanExecute("1.0.0"));
        Assert.False(viewModel.InstallVersion.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task List_without_server_shows_installed_channels_named_by_their_folder()
    {
        // With the server unreachable, the list is built from local folders alone.
        var launcher = new TestLauncher { ServerUp = false };
        launcher.Install("SoftwareViewer", "1.0.0");
        launcher.Install("SoftwareTool", "2.0.0");
        launcher.Install("SoftwareOLD", "0.1.0");
        // Of the four local folders, only two are expected in the list; this one holds no version.
        Directory.CreateDirectory(Path.Combine(launcher.InstallFolder, "SoftwareEmpty"));
        // Only SoftwareViewer's folder gets an icon, so only its channel has one.
        File.Copy(TestLauncher.Data("icon.ico"), Path.Combine(launcher.ChannelFolder, "icon.ico"));

        var viewModel = await launcher.Start();

        // Folder-named channels are ordered by folder name and have an empty channel name.
        Assert.Equal(["SoftwareTool", "SoftwareViewer"], viewModel.Softwares.Select(x => x.SoftwareName));
        Assert.All(viewModel.Softwares, x => Assert.Equal("", x.ChannelName));
        // GetChannelInstallFolderName of a folder-named channel leads back to the folder it was
        // read from.
        Assert.Equal(launcher.ChannelFolder, Path.Combine(launcher.InstallFolder, viewModel.Softwares[1].Entity.GetChannelInstallFolderName()));
        Assert.Null(viewModel.Softwares[0].Icon);
        Assert.NotNull(viewModel.Softwares[1].Icon);
        Assert.True(viewModel.Softwares[1].Versions.Single().IsInstalled);
    }
}
