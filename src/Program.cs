using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using TalraRel.RLauncher.FontCollections;
using System;
using System.Diagnostics;
using Avalonia.Logging;
using Velopack;

namespace TalraRel.RLauncher;

internal class Program
{
	// Initialization code. Don't use any Avalonia, third-party APIs or any
	// SynchronizationContext-reliant code before AppMain is called: things aren't initialized
	// yet and stuff might break.
	[STAThread]
	public static void Main(string[] args)
	{
		// Added first so Velopack, startup failures and Avalonia's trace log all reach the
		// console.
		Trace.Listeners.Add(new ConsoleTraceListener());
		try
		{
			// Velopack must run before Avalonia starts, because installer and update hooks can
			// exit the process here.
			VelopackApp.Build()
				.Run();
			BuildAvaloniaApp()
				.StartWithClassicDesktopLifetime(args);
		}
		catch (Exception e)
		{
			Trace.TraceError("Unhandled exception: {0}", e);
			// Rethrown so the process still fails after logging.
			throw;
		}
	}

	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.WithMaterialSymbolsFont()
			.WithInconsolataFont()
			.LogToTrace(LogEventLevel.Warning);
}
