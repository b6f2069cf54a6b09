/*
 * Runs the launcher's own service setup against a temp folder and an in-process fake server. The
 * constructor points the XDG config and data variables at a fresh temp root and writes a config
 * naming the install folder. It then adds the launcher's services and an HttpClient whose handler
 * answers from Routes. Handler reads ServerUp and Routes on every request, so tests can change
 * them between calls. Start resolves the view model and pumps the UI dispatcher until loading
 * ends. Tests run one at a time because the environment variables are shared by the whole process.
 */
using System.Net;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using TalraRel.RLauncher;
using TalraRel.RLauncher.Tests;
using Velopack;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestLauncher))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalraRel.RLauncher.Tests;

/// <summary>
/// The launcher as the program joins it (its app builder and AddRLauncherServices), with its
/// config and install folder in a temp folder and the binaries server answered in-process.
/// </summary>
public sealed class TestLauncher
{
    public const string Notes = "# 1.1.0\n- Faster start.";

    /// <summary>
    /// As Program.Main starts it: Velopack first, then the program's app builder, here headless.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        VelopackApp.Build().Run();
        // UseHeadlessDrawing is false, so drawing goes through the Skia backend added just before
        // it rather than the headless stub.
        return Program.BuildAvaloniaApp().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    public string Root { get; } = Directory.CreateTempSubdirectory("rlauncher-").FullName;

    public string InstallFolder => Path.Combine(Root, "apps");

    public string ChannelFolder => Path.Combine(InstallFolder, "SoftwareViewer");

    public string ConfigPath => Path.Combine(Root, "config", "RLauncher", "config.json");

    /// <summary>
    /// When false, Handler throws HttpRequestException for every request, which tests use to
    /// simulate an unreachable server.
    /// </summary>
    public bool ServerUp { get; set; } = true;

    /// <summary>
    /// Keys are absolute request paths. Values are factories, so each response gets new content.
    /// Only the 1.1.0 files and notes are routed, so a request for a 1.0.0 package gets 404.
    /// </summary>
    public Dictionary<string, Func<HttpContent>> Routes { get; } = new()
    {
        ["/binaries"] = () => new StringContent(Binaries("1.1.0", "1.0.0")),
        ["/binaries/SoftwareViewer-Release-1.1.0-portable-signed.7z"] = () => new ByteArrayContent(File.ReadAllBytes(Data("portable.7z"))),
        ["/binaries/SoftwareViewer-Release-1.1.0-setup.7z"] = () => new ByteArrayContent(File.ReadAllBytes(Data("setup.7z"))),
        ["/notes/SoftwareViewer/Release/1.1.0"] = () => new StringContent(Notes),
        ["/icons/SoftwareViewer/Release"] = () => new ByteArrayContent(File.ReadAllBytes(Data("icon.ico"))),
    };

    public ServiceProvider Provider { get; }

    public TestLauncher()
    {
        // The config variable must be set before the provider is built; ConfigPath falls under it
        // at config/RLauncher/config.json.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // With $$, single braces stay literal JSON and only {{InstallFolder}} is interpolated.
        File.WriteAllText(ConfigPath, $$"""{"installFolder": "{{InstallFolder}}"}""");
        var services = new ServiceCollection().AddRLauncherServices();
        // Registered after AddRLauncherServices, so resolving HttpClient returns this later
        // registration. Relative fragments such as icons/SoftwareViewer/Release resolve against
        // the base address to /icons/SoftwareViewer/Release, a Routes key.
        services.AddSingleton(new HttpClient(new Handler(this)) { BaseAddress = new Uri("http://localhost:5080/") });
        Provider = services.BuildServiceProvider();
    }

    public RLauncherViewModel ViewModel => Provider.GetRequiredService<RLauncherViewModel>();

    /// <summary>
    /// Binaries("1.1.0") yields one channel with one version and two packages: a portable signed 7z
    /// and an unsigned setup 7z, named to match the Routes keys.
    /// </summary>
    public static string Binaries(params string[] versions) =>
        $$"""
        {"channels":[{"softwareName":"SoftwareViewer","channelName":"Release","iconFragment":"icons/SoftwareViewer/Release","versions":[{{string.Join(',', versions.Select(v => $$"""
        {"version":"{{v}}","releaseNotesFragment":"notes/SoftwareViewer/Release/{{v}}","packages":[{"name":"SoftwareViewer-Release-{{v}}-portable-signed.7z","isPortable":true,"isSigned":true},{"name":"SoftwareViewer-Release-{{v}}-setup.7z","isPortable":false,"isSigned":false}]}
        """))}}]}]}
        """;

    /// <summary>
    /// An installed version as a portable install leaves it: its exe (a script that records its
    /// start) and its notes.
    /// </summary>
    public string Install(string channelFolder, string version, string notes = "installed notes")
    {
        var folder = Directory.CreateDirectory(Path.Combine(InstallFolder, channelFolder, $"app-{version}")).FullName;
        // A shell script that writes the date to launched.txt beside itself, so a test can check
        // that file to see whether the launcher started it.
        File.WriteAllText(Path.Combine(folder, "App.exe"), "#!/bin/sh\ndate > \"$(dirname \"$0\")/launched.txt\"\n");
        File.WriteAllText(Path.Combine(folder, "CHANGELOG.md"), notes);
        return folder;
    }

    /// <summary>
    /// Starts the view model and waits until its list is loaded.
    /// </summary>
    public async Task<RLauncherViewModel> Start()
    {
        var viewModel = ViewModel;
        await WaitUntil(() => !viewModel.IsInitializing);
        return viewModel;
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Gives up after 20 seconds. Between checks it runs queued UI-thread jobs so posted
        // view-model updates can finish.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    private sealed class Handler(TestLauncher launcher) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!launcher.ServerUp) throw new HttpRequestException("Connection refused");
            // Matching uses only AbsolutePath, so query strings are ignored; unmatched paths get
            // 404 with no content.
            return Task.FromResult(launcher.Routes.TryGetValue(request.RequestUri!.AbsolutePath, out var content)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = content() }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
