/*
 * End-to-end tests of the launcher's jobs, run under Avalonia's headless xUnit runner. Each test
 * builds a TestLauncher and may place installed versions or change its server routes. It then
 * starts the view model and triggers a command or property as the window would. Because results
 * arrive asynchronously, it polls with WaitUntil before asserting on files, view model state or
 * trace output. The trace listeners and the resource culture are global, and the tests that change
 * them restore them in finally blocks.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using TalraRel.RLauncher.Services;
using Xunit;

namespace TalraRel.RLauncher.Tests;

/// <summary>
/// One test a job of the launcher, driven through its view model as the main window drives it.
/// </summary>
public class JobTests
{
    [AvaloniaFact]
    public async Task List_merges_the_server_channels_with_the_installed_versions_in_the_window()
    {
        // Two local versions, which must join with the server's versions into one channel sorted
        // newest first.
        var launcher = new TestLauncher();
        launcher.Install("SoftwareViewer", "1.0.0");
        launcher.Install("SoftwareViewer", "0.9.0");
        // The window is shown with the view model as its data context, so the last assertion can
        // count the tabs it generates.
        var window = launcher.Provider.GetRequiredService<RLauncherView>();
        window.DataContext = launcher.ViewModel;
        window.Show();

        var viewModel = await launcher.Start();

        var channel = Assert.Single(viewModel.Softwares);
        Assert.Equal(("SoftwareViewer", "Release"), (channel.SoftwareName, channel.ChannelName));
        Assert.NotNull(channel.Icon);
        Assert.Equal(["1.1.0", "1.0.0", "0.9.0"], channel.Versions.Select(x => x.Version));
        // Installed versions cannot be installed again; here only 1.1.0 is not installed.
        Assert.Equal([true, false, false], channel.Versions.Select(x => x.CanBeInstalled));
        Assert.Equal([false, true, true], channel.Versions.Select(x => x.IsInstalled));
        // The tab count is checked only once the initial progress reaches 100.
        await TestLauncher.WaitUntil(() => viewModel.InitProgress == 100);
        Assert.Equal(1, window.GetVisualDescendants().OfType<TabControl>().Single().ItemCount);
    }

    [AvaloniaFact]
    public async Task Refresh_reloads_the_list_from_the_server()
    {
        var launcher = new TestLauncher();
        var viewModel = await launcher.Start();
        // The server's answer is replaced after start, so only a refresh can bring the third
        // version.
        launcher.Routes["/binaries"] = () => new StringContent(TestLauncher.Binaries("1.2.0", "1.1.0", "1.0.0"));

        // RefreshSoftwares is a parameterless command, so null is a valid parameter.
        Assert.True(viewModel.RefreshSoftwares.CanExecute(null));
        viewModel.RefreshSoftwares.Execute(null);

        // Refresh runs asynchronously, so the test polls until the three-version list is in place.
        await TestLauncher.WaitUntil(() => viewModel.Softwares.SingleOrDefault()?.Versions.Count == 3);
        Assert.Equal("1.2.0", viewModel.Softwares[0].Versions[0].Version);
    }

    [AvaloniaFact]
    public async Task Install_extracts_the_portable_package_with_its_notes_and_icon()
    {
        var launcher = new TestLauncher();
        var viewModel = await launcher.Start();
        var version = viewModel.Softwares[0].Versions[0];

        // Versions[0] is the newest, 1.1.0, which the server offers and which is not installed
        // yet.
        viewModel.InstallVersion.Execute(version.Packages.Single(x => x.IsPortable));

        // IsLoading must already be set when Execute returns, before the install itself finishes.
        Assert.True(version.IsLoading);
        await TestLauncher.WaitUntil(() => version.IsInstalled);
        // Installs land in the channel folder under app-<version>, the name
        // GetInstalledSoftwareVersion parses back.
        var folder = Path.Combine(launcher.ChannelFolder, "app-1.1.0");
        Assert.True(File.Exists(Path.Combine(folder, "App.exe")));
        Assert.Equal("library file\n", File.ReadAllText(Path.Combine(folder, "lib", "a.txt")));
        Assert.Equal(TestLauncher.Notes, File.ReadAllText(Path.Combine(folder, "CHANGELOG.md")));
        // The icon is saved in the channel folder beside the version folders, where RefreshList
        // looks for icon.ico.
        Assert.Equal(File.ReadAllBytes(TestLauncher.Data("icon.ico")), File.ReadAllBytes(Path.Combine(launcher.ChannelFolder, "icon.ico")));
        Assert.True(viewModel.LaunchVersion.CanExecute(version));
        Assert.False(version.CanBeInstalled);
    }

    [AvaloniaFact]
    public async Task Install_from_a_setup_that_cannot_run_ends_in_an_error_not_a_crash()
    {
        var launcher = new TestLauncher();
        // Install errors are only traced, so a listener writing to a StringWriter captures them
        // for the assertion.
        var errors = new StringWriter();
        var listener = new TextWriterTraceListener(errors);
        Trace.Listeners.Add(listener);
        try
        {
            var viewModel = await launcher.Start();
            var version = viewModel.Softwares[0].Versions[0];

            // Picks the package that is not portable; its failure must be traced naming Setup.exe.
            viewModel.InstallVersion.Execute(version.Packages.Single(x => !x.IsPortable));

            await TestLauncher.WaitUntil(() => !version.IsLoading);
            Assert.Contains("Setup.exe", errors.ToString());
            Assert.False(version.IsInstalled);
            Assert.True(version.CanBeInstalled);
            // The temporary rlauncher_tmp folder must be gone even after a failed install.
            Assert.False(Directory.Exists(Path.Combine(launcher.ChannelFolder, "rlauncher_tmp")));
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
    }

    [AvaloniaFact]
    public async Task Launch_starts_the_installed_exe()
    {
        var launcher = new TestLauncher();
        // Install returns the version folder, where the test later looks for launched.txt.
        var folder = launcher.Install("SoftwareViewer", "1.0.0");
        var viewModel = await launcher.Start();
        var version = viewModel.Softwares[0].Versions.Single(x => x.IsInstalled);

        viewModel.LaunchVersion.Execute(version);

        // The exe starts independently of the test, so the test polls for the file to appear.
        await TestLauncher.WaitUntil(() => File.Exists(Path.Combine(folder, "launched.txt")));
    }

    [AvaloniaFact]
    public async Task Uninstall_deletes_the_version_folder_and_makes_it_installable_again()
    {
        var launcher = new TestLauncher();
        var folder = launcher.Install("SoftwareViewer", "1.0.0");
        var viewModel = await launcher.Start();
        var version = viewModel.Softwares[0].Versions.Single(x => x.IsInstalled);

        Assert.True(viewModel.UninstallVersion.CanExecute(version));
        viewModel.UninstallVersion.Execute(version);

        // CanBeInstalled turning true marks the end of the uninstall, since the server still
        // offers this version.
        await TestLauncher.WaitUntil(() => version.CanBeInstalled);
        Assert.False(Directory.Exists(folder));
        Assert.False(viewModel.LaunchVersion.CanExecute(version));
    }

    [AvaloniaFact]
    public async Task Uninstall_that_fails_leaves_the_version_installed_and_the_launcher_running()
    {
        var launcher = new TestLauncher();
        var folder = launcher.Install("SoftwareViewer", "1.0.0");
        var viewModel = await launcher.Start();
        var version = viewModel.Softwares[0].Versions.Single(x => x.IsInstalled);
        // Removing the folder behind the view model's back makes the uninstall fail.
        Directory.Delete(folder, true);

        // Posted, as the window's click is, so that the handler runs in Avalonia's context.
        Dispatcher.UIThread.Post(() => viewModel.UninstallVersion.Execute(version));
        // Waiting for the start first keeps the next wait from passing before the handler has run.
        await TestLauncher.WaitUntil(() => version.IsLoading);
        await TestLauncher.WaitUntil(() => !version.IsLoading);
        // Runs jobs still queued on the UI thread, so an exception posted back there would fail
        // the test before the asserts.
        Dispatcher.UIThread.RunJobs();

        // A failed uninstall leaves the version marked installed and the uninstall command
        // available for a retry.
        Assert.True(version.IsInstalled);
        Assert.True(viewModel.UninstallVersion.CanExecute(version));
    }

    [AvaloniaFact]
    public async Task Release_notes_load_from_the_installed_file_else_the_server_and_toggle()
    {
        var launcher = new TestLauncher();
        launcher.Install("SoftwareViewer", "1.0.0", notes: "local notes");
        var viewModel = await launcher.Start();
        // Versions[0] is the server-only 1.1.0; Versions[1] is the installed 1.0.0 with its own
        // notes file.
        var (downloadable, installed) = (viewModel.Softwares[0].Versions[0], viewModel.Softwares[0].Versions[1]);

        // Both notes load asynchronously, and each version toggles its own ShowReleaseNotes.
        viewModel.OpenReleaseNotes.Execute(downloadable);
        viewModel.OpenReleaseNotes.Execute(installed);

        await TestLauncher.WaitUntil(() => downloadable.ShowReleaseNotes && installed.ShowReleaseNotes);
        Assert.Equal(TestLauncher.Notes, downloadable.ReleaseNotesMarkdown);
        Assert.Equal("local notes", installed.ReleaseNotesMarkdown);
        // Executing again on an open version closes its notes, with no wait needed.
        viewModel.OpenReleaseNotes.Execute(installed);
        Assert.False(installed.ShowReleaseNotes);
    }

    [AvaloniaFact]
    public async Task Install_folder_is_saved_and_the_list_refreshed_and_the_default_saved_empty()
    {
        var launcher = new TestLauncher();
        var viewModel = await launcher.Start();
        var otherFolder = Path.Combine(launcher.Root, "other");
        Directory.CreateDirectory(Path.Combine(otherFolder, "SoftwareViewer", "app-1.1.0"));
        File.WriteAllText(Path.Combine(otherFolder, "SoftwareViewer", "app-1.1.0", "App.exe"), "");

        // Setting the property saves the config at once and starts a refresh from the new folder.
        viewModel.InstallFolder = otherFolder;

        // The substring match relies on indented JSON with camelCase names.
        Assert.Contains($"\"installFolder\": \"{otherFolder}\"", File.ReadAllText(launcher.ConfigPath));
        await TestLauncher.WaitUntil(() => viewModel.Softwares.FirstOrDefault()?.Versions[0].IsInstalled == true);

        var defaultFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Choosing the default folder stores an empty setting, while the property still reads back
        // the real folder.
        viewModel.InstallFolder = defaultFolder;
        Assert.Contains("\"installFolder\": \"\"", File.ReadAllText(launcher.ConfigPath));
        Assert.Equal(defaultFolder, viewModel.InstallFolder);
    }

    [AvaloniaFact]
    public async Task Language_is_saved_and_used_by_the_resources()
    {
        var launcher = new TestLauncher();
        var viewModel = await launcher.Start();
        try
        {
            // Selecting French saves the culture and switches the resource strings at once.
            viewModel.SelectedLanguage = viewModel.AvailableLanguages.Single(x => x.Key == "fr");

            Assert.Contains("\"culture\": \"fr\"", File.ReadAllText(launcher.ConfigPath));
            Assert.Equal("Notes de version", Assets.Resources.ReleaseNotes);
            Assert.Equal("fr", viewModel.SelectedLanguage.Key);
        }
        finally
        {
            // English is restored in finally because the resources are read statically,
            // process-wide.
            viewModel.SelectedLanguage = viewModel.AvailableLanguages.Single(x => x.Key == "en");
        }
        // English is stored as an empty culture, meaning the system default.
        Assert.Contains("\"culture\": \"\"", File.ReadAllText(launcher.ConfigPath));
        Assert.Equal("Release notes", Assets.Resources.ReleaseNotes);
        Assert.Equal("en", viewModel.SelectedLanguage.Key);
    }

    [AvaloniaFact]
    public async Task Launcher_update_is_not_offered_when_the_launcher_is_not_a_velopack_install()
    {
        var launcher = new TestLauncher();
        var viewModel = await launcher.Start();

        // Under the test runner the launcher is not a Velopack install, so the check returns null
        // without contacting the feed.
        Assert.Null(await launcher.Provider.GetRequiredService<RLauncherUpdateService>().CheckUpdateAvailable());
        Assert.False(viewModel.HasAvailableUpdate);
        Assert.False(viewModel.UpdateLauncher.CanExecute(null));
    }
}
