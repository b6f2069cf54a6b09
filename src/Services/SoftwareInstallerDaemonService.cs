/*
 * Queues install requests and runs them one at a time on a single background task. Each result is
 * posted back to the dispatcher that was captured when the request was queued. Callers add units
 * with AddToInstallQueue and call StartBackgroundInstallDaemon; the task then drains the blocking
 * queue until disposal cancels the shared token. Units that were cancelled earlier, or whose
 * install fails, get OnError, and successful ones get OnCompleted with the installer's result.
 */
using Avalonia.Threading;
using TalraRel.RLauncher.Model;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace TalraRel.RLauncher.Services;

public class SoftwareInstallerDaemonService :IDisposable {
    private readonly SoftwareInstallerService _installerService;
    private readonly CancellationTokenSource tokenSource;
    private BlockingCollection<(InstallUnit, Dispatcher)> versionsToInstall;
    private bool disposedValue;
    private Task? backgroundTask;
    public SoftwareInstallerDaemonService(SoftwareInstallerService installerService) {
        _installerService = installerService;
        tokenSource = new();
        versionsToInstall = new BlockingCollection<(InstallUnit, Dispatcher)>();
    }

    public void AddToInstallQueue(InstallUnit installUnit) {
        // Captures the UI thread dispatcher so callbacks run there rather than on the background
        // task.
        var dispatcher = Dispatcher.UIThread;
        versionsToInstall.Add((installUnit, dispatcher));
    }

    public bool IsEmpty() { return versionsToInstall.Count == 0; }

    public void StartBackgroundInstallDaemon() {
        // Returns early on repeated calls, so only one consumer loop ever exists.
        if (backgroundTask is not null) return;
        var token = tokenSource.Token;
        backgroundTask = Task.Run(async () => {
            // Blocks until an item arrives, and cancelling tokenSource ends the wait by throwing
            // inside the task.
            foreach (var (installUnit, dispatcher) in versionsToInstall.GetConsumingEnumerable(tokenSource.Token)) {
                // Units that are already cancelled are reported as errors without being installed.
                if (token.IsCancellationRequested || installUnit.CancellationToken.IsCancellationRequested) {
                    dispatcher.Post(() => {
                        installUnit.OnError(new TaskCanceledException());
                    });
                    continue;
                }
                try {
                    Trace.TraceInformation("Installing \"{0}\"...", installUnit.Package.Name);
                    var result = await _installerService.DownloadAndInstallSoftware(installUnit.SoftwareChannel, installUnit.SoftwareVersion, installUnit.Package, installUnit.Progress, installUnit.CancellationToken);
                    Trace.TraceInformation("Finished installing \"{0}\"", installUnit.Package.Name);
                    dispatcher.Post(() => { installUnit.OnCompleted(result); });
                } catch (Exception e) {
                    dispatcher.Post(() => { installUnit.OnError(e); });
                }
            }
        }, token);
    }

    protected virtual void Dispose(bool disposing) {
        if (!disposedValue) {
            if (disposing) {
                // Cancelling stops the consumer, and CompleteAdding marks the queue as finished
                // before both are disposed.
                tokenSource.Cancel();
                versionsToInstall.CompleteAdding();
                tokenSource.Dispose();
                versionsToInstall.Dispose();
            }
            disposedValue = true;
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
