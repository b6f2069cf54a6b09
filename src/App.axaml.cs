/*
 * Builds the dependency injection container once Avalonia finishes initializing and applies any
 * configured culture to the resources. For a desktop lifetime it then resolves the main window and
 * its view model, links them through DataContext and installs the window.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using TalraRel.RLauncher.Assets;
using TalraRel.RLauncher.Model;

namespace TalraRel.RLauncher;

public class App : Avalonia.Application
{
	public override void Initialize()
	{
		AvaloniaXamlLoader.Load(this);
	}

	public override void OnFrameworkInitializationCompleted()
	{
		var services = new ServiceCollection();
		services.AddRLauncherServices();
		var provider = services.BuildServiceProvider();

		var config = provider.GetRequiredService<ConfigSerial>();
		// This runs before the view is resolved, so the culture is set before the window is built;
		// a blank or whitespace value keeps the default culture.
		if (!string.IsNullOrWhiteSpace(config.Culture))
		{
			Assets.Resources.Culture = new(config.Culture);
		}

		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			// The view is a singleton, so this is the same window that the IStorageProvider
			// factory reads from.
			var mainWindow = provider.GetRequiredService<RLauncherView>();
			mainWindow.DataContext = provider.GetRequiredService<RLauncherViewModel>();
			desktop.MainWindow = mainWindow;
		}

		base.OnFrameworkInitializationCompleted();
	}
}
