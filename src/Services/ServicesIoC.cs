/*
 * Registers the launcher's services as singletons. One settings object, loaded from disk on first
 * resolve, is shared, and so is one HttpClient whose base address is that object's ServerUrl;
 * every relative request path resolves against it.
 */
using Microsoft.Extensions.DependencyInjection;
using TalraRel.RLauncher.Model;

namespace TalraRel.RLauncher.Services;

public static class ServicesIoC
{
    public static IServiceCollection AddServices(this IServiceCollection c)
    {
        return c
            .AddSingleton(_ => ConfigSerial.LoadDefaultConfig())
            .AddSingleton(x => new HttpClient { BaseAddress = new Uri(x.GetRequiredService<ConfigSerial>().ServerUrl) })
            .AddSingleton<SoftwareIconsService>()
            .AddSingleton<SoftwareReleaseNotesService>()
            .AddSingleton<SoftwareListService>()
            .AddSingleton<SoftwareInstallerService>()
            .AddSingleton<SoftwareInstallerDaemonService>()
            .AddSingleton<RLauncherUpdateService>();
    }
}
