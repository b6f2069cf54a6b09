/*
 * Extension methods that register the launcher's view model, view and Avalonia services as
 * singletons, and AddRLauncherServices chains them with AddServices into the single call that
 * startup uses.
 */
using System;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using TalraRel.RLauncher.Services;


namespace TalraRel.RLauncher;

public static class IoC
{
	public static IServiceCollection AddViewModels(this IServiceCollection c)
	{
		
		return c
			.AddSingleton<RLauncherViewModel>();
	}

	public static IServiceCollection AddViews(this IServiceCollection c)
	{
		return c
			.AddSingleton<RLauncherView>();
	}

	public static IServiceCollection AddAvaloniaServices(this IServiceCollection c)
	{
		return c
			.AddSingleton<IStorageProvider>(
				x => {
					// The storage provider is taken from the main window, so asking for it builds
					// the RLauncherView singleton if it does not exist yet, and both then share
					// that one window.
					var mainWindow = x.GetRequiredService<RLauncherView>();
					ArgumentNullException.ThrowIfNull(mainWindow, nameof(mainWindow));
					return mainWindow.StorageProvider;
				});
	}

	public static IServiceCollection AddRLauncherServices(this IServiceCollection c)
	{
		return c.AddServices()
			.AddAvaloniaServices()
			.AddViewModels()
			.AddViews();
	}
}
