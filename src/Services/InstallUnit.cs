using TalraRel.RLauncher.Model;

namespace TalraRel.RLauncher.Services;

/// <summary>
/// One queued install: what to install and the callbacks the daemon posts back to the UI thread.
/// </summary>
public class InstallUnit
{
    public required SoftwareChannel SoftwareChannel { get; init; }
    public required SoftwareVersion SoftwareVersion { get; init; }
    public required BinaryPackageResponse Package { get; init; }
    public IProgress<int?>? Progress { get; init; }
    public CancellationToken CancellationToken { get; init; }
    public required Action<SoftwareVersion> OnCompleted { get; init; }
    public required Action<Exception> OnError { get; init; }
}
