/*
 * Wraps the launcher's model objects in bindable view models and drives installing, uninstalling,
 * launching, release notes, language and install-folder settings from one main view model.
 * RLauncherViewModel owns a tree of channel, version and package view models built from the
 * channels that SoftwareListService returns, and the whole tree is rebuilt on every refresh.
 * Installs are queued on SoftwareInstallerDaemonService, and whether that queue is empty decides
 * if refresh, folder change and uninstall are allowed. Each version's IsLoading flag hides its
 * installed and installable states while work on it runs. Setting changes are written to
 * ConfigSerial at once and waited on.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using TalraRel.RLauncher.Assets;
using TalraRel.RLauncher.Model;
using TalraRel.RLauncher.Services;
using TalraRel.RLauncher.Utils;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Velopack;

namespace TalraRel.RLauncher
{
    /// <summary>
    /// Read-only wrapper for a package; InstallVersionAction finds the owning version and channel
    /// by comparing the wrapper passed to the command with the wrappers held in Softwares, so it
    /// must come from that tree.
    /// </summary>
    public class BinaryPackageResponseViewModel : ViewModel
    {
        private readonly BinaryPackageResponse package;

        public BinaryPackageResponseViewModel(BinaryPackageResponse package)
        {
            this.package = package;
        }

        public BinaryPackageResponse Entity
        {
            get { return package; }
        }

        public bool IsPortable
        {
            get { return package.IsPortable; }
        }

        public bool IsSigned
        {
            get { return package.IsSigned; }
        }
    }

    /// <summary>
    /// Wraps one channel; the icon bitmap and the version view models are built once here, so later
    /// changes to the entity only show after the list is refreshed and new wrappers are made.
    /// </summary>
    public class SoftwareChannelViewModel : ViewModel
    {
        private readonly SoftwareChannel channel;

        public SoftwareChannelViewModel(SoftwareChannel channel)
        {
            this.channel = channel;
            // Icon stays null when the channel has no icon bytes.
            Icon = this.channel.Icon?.ToBitmap();
            Versions = new ObservableCollection<SoftwareVersionViewModel>([.. this.channel.Versions.Select(x => new SoftwareVersionViewModel(x))]);
        }

        public string ChannelName
        {
            get { return channel.ChannelName; }
        }

        public SoftwareChannel Entity
        {
            get { return channel; }
        }

        public Bitmap? Icon { get; }

        public string SoftwareName
        {
            get { return channel.SoftwareName; }
        }

        public ObservableCollection<SoftwareVersionViewModel> Versions { get; }
    }

    /// <summary>
    /// Immutable language option whose Key is matched against the stored culture setting.
    /// </summary>
    public class LanguageViewModel : ViewModel
    {
        private readonly string key;
        private readonly string name;
        private readonly string icon;

        public LanguageViewModel(string key, string name, string icon)
        {
            this.key = key;
            this.name = name;
            this.icon = icon;
        }

        public string Key
        {
            get { return key; }
        }

        public string Name
        {
            get { return name; }
        }

        public string Icon
        {
            get { return icon; }
        }
    }

    /// <summary>
    /// Holds per-version UI state: the loading flag masks the installed and installable states
    /// during an install or uninstall, and the progress fields stay indeterminate until a numeric
    /// value is reported.
    /// </summary>
    public class SoftwareVersionViewModel : ViewModel
    {
        private readonly SoftwareVersion softwareVersion;

        private bool isIndeterminate;

        private bool isLoading;

        private int loadingProgress;

        private string releaseNotesMarkdown;

        private bool showReleaseNotes;

        public SoftwareVersionViewModel(SoftwareVersion softwareVersion)
        {
            this.softwareVersion = softwareVersion;
            // Starts indeterminate so a busy state shows before the first progress report arrives.
            isIndeterminate = true;
            releaseNotesMarkdown = string.Empty;
            // Packages is empty when there is no downloadable version or it carries no package
            // list.
            Packages = new ObservableCollection<BinaryPackageResponseViewModel>([.. this.softwareVersion.DownloadableVersion?.Packages?.Select(x => new BinaryPackageResponseViewModel(x)) ?? []]);
        }

        public bool CanBeInstalled
        {
            // False while work runs, when a copy is already installed, or when nothing is
            // downloadable.
            get { return !IsLoading && softwareVersion.InstalledVersion == null && softwareVersion.DownloadableVersion != null; }
        }

        public SoftwareVersion Entity
        {
            get { return softwareVersion; }
        }

        public bool HasReleaseNotes
        {
            // True when either an installed notes path or a downloadable notes fragment exists;
            // the installed path is checked first.
            get { return (softwareVersion.InstalledVersion?.ReleaseNotesPath ?? softwareVersion.DownloadableVersion?.ReleaseNotesFragment) != null; }
        }

        public bool IsIndeterminate
        {
            get { return isIndeterminate; }
            set
            {
                isIndeterminate = value;
                RaisePropertyChanged(nameof(IsIndeterminate));
            }
        }

        public bool IsInstalled
        {
            get { return !IsLoading && softwareVersion.InstalledVersion != null; }
        }

        public bool IsLoading
        {
            get { return isLoading; }
            set
            {
                isLoading = value;
                RaisePropertyChanged(nameof(IsLoading));
                // CanBeInstalled and IsInstalled both read IsLoading, so their change
                // notifications are raised here as well.
                RaisePropertyChanged(nameof(CanBeInstalled));
                RaisePropertyChanged(nameof(IsInstalled));
            }
        }

        public int LoadingProgress
        {
            get { return loadingProgress; }
            set
            {
                loadingProgress = value;
                RaisePropertyChanged(nameof(LoadingProgress));
            }
        }

        public ObservableCollection<BinaryPackageResponseViewModel> Packages { get; }

        public string ReleaseNotesMarkdown
        {
            get { return releaseNotesMarkdown; }
            set
            {
                releaseNotesMarkdown = value;
                RaisePropertyChanged(nameof(ReleaseNotesMarkdown));
            }
        }

        public bool ShowReleaseNotes
        {
            get { return showReleaseNotes; }
            set
            {
                showReleaseNotes = value;
                RaisePropertyChanged(nameof(ShowReleaseNotes));
            }
        }

        public string Version
        {
            get { return softwareVersion.Version.ToString(fieldCount: 3); }
        }

        /// <summary>
        /// Progress callback for an install: a number switches to a determinate value, while null
        /// resets the value to 0 and returns to the busy state.
        /// </summary>
        public void OnProgress(int? progress)
        {
            if (progress.HasValue)
            {
                LoadingProgress = progress.Value;
                IsIndeterminate = false;
            }
            else
            {
                LoadingProgress = 0;
                IsIndeterminate = true;
            }
        }
    }

    /// <summary>
    /// Main view model that ties the services to the UI commands and holds the software tree,
    /// launcher update state and settings.
    /// </summary>
    public class RLauncherViewModel : ViewModel
    {
        private readonly ConfigSerial config;

        private readonly SoftwareInstallerDaemonService installerDaemonService;

        private readonly SoftwareInstallerService installerService;

        private readonly SoftwareListService listService;

        private readonly SoftwareReleaseNotesService releaseNotesService;

        private readonly RLauncherUpdateService rlauncherUpdateService;

        private readonly IStorageProvider storageProvider;

        private string availableUpdateVersion;

        private bool hasAvailableUpdate;

        private int initProgress;

        private bool isIndeterminate;

        private bool isInitializing;

        private string releaseNotesMarkdown;

        private readonly Command checkUpdateLauncher;

        /// <summary>
        /// Every field and command is assigned before Init runs last, because Init starts actions
        /// that read the services, the commands and Softwares.
        /// </summary>
        public RLauncherViewModel(
            ConfigSerial config,
            IStorageProvider storageProvider,
            RLauncherUpdateService rlauncherUpdateService,
            SoftwareListService listService,
            SoftwareInstallerService installerService,
            SoftwareReleaseNotesService releaseNotesService,
            SoftwareInstallerDaemonService installerDaemonService)
        {
            availableUpdateVersion = string.Empty;
            isIndeterminate = true;
            isInitializing = true;
            releaseNotesMarkdown = string.Empty;
            Softwares = [];
            // config.Culture must be empty or one of these keys, because SelectedLanguage looks
            // the value up with Single.
            AvailableLanguages = [new LanguageViewModel("en", "English", "\uF759"), new LanguageViewModel("fr", "Français", "\uF760")];
            this.config = config;
            this.storageProvider = storageProvider;
            this.listService = listService;
            this.rlauncherUpdateService = rlauncherUpdateService;
            this.installerService = installerService;
            this.releaseNotesService = releaseNotesService;
            this.installerDaemonService = installerDaemonService;
            UpdateLauncher = new Command(UpdateLauncherAction, CanUpdateLauncher);
            checkUpdateLauncher = new Command(CheckLauncherUpdateAction);
            InstallVersion = new Command<BinaryPackageResponseViewModel>(InstallVersionAction, CanInstallVersion);
            UninstallVersion = new Command<SoftwareVersionViewModel>(UninstallVersionAction, CanUninstallVersion);
            LaunchVersion = new Command<SoftwareVersionViewModel>(LaunchVersionAction, CanLaunchVersion);
            OpenReleaseNotes = new Command<SoftwareVersionViewModel>(OpenReleaseNotesAction, CanOpenReleaseNotes);
            RefreshSoftwares = new Command(RefreshSoftwaresAction, CanRefreshSoftwares);
            SelectInstallFolder = new Command(SelectInstallFolderAction, CanSelectInstallFolder);
            Init();
        }

        private bool CanRefreshSoftwares()
        {
            return NoInstallInBackground;
        }

        /// <summary>
        /// True only when the background install queue is empty; refresh, folder selection and
        /// uninstall are disabled otherwise.
        /// </summary>
        public bool NoInstallInBackground => installerDaemonService.IsEmpty();

        private bool CanSelectInstallFolder()
        {
            return NoInstallInBackground;
        }

        public string AvailableUpdateVersion
        {
            get { return availableUpdateVersion; }
            set
            {
                availableUpdateVersion = value;
                RaisePropertyChanged(nameof(AvailableUpdateVersion));
            }
        }

        public bool HasAvailableUpdate
        {
            get { return hasAvailableUpdate; }
            set
            {
                hasAvailableUpdate = value;
                RaisePropertyChanged(nameof(HasAvailableUpdate));
                // Makes the update command re-check CanUpdateLauncher, which reads this flag.
                UpdateLauncher.RaiseCanExecuteChanged();
            }
        }

        public int InitProgress
        {
            get { return initProgress; }
            set
            {
                initProgress = value;
                RaisePropertyChanged(nameof(InitProgress));
            }
        }

        public string InstallFolder
        {
            // An empty or blank setting means the local application data folder.
            get => string.IsNullOrWhiteSpace(config.InstallFolder) ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) : config.InstallFolder;
            set
            {
                // A value equal to the default folder is stored as empty, so the config keeps only
                // a real override.
                config.InstallFolder = value == Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) ? string.Empty : value;
                RaisePropertyChanged(nameof(InstallFolder));
                // The config is saved and waited on before the list is rebuilt against the new
                // folder.
                ConfigSerial.SaveDefaultConfig(config).Wait();
                RefreshSoftwaresAction();
            }
        }

        public Command<BinaryPackageResponseViewModel> InstallVersion { get; }

        public bool IsIndeterminate
        {
            get { return isIndeterminate; }
            set
            {
                isIndeterminate = value;
                RaisePropertyChanged(nameof(IsIndeterminate));
            }
        }

        public bool IsInitializing
        {
            get { return isInitializing; }
            set
            {
                isInitializing = value;
                RaisePropertyChanged(nameof(IsInitializing));
            }
        }

        public Command<SoftwareVersionViewModel> LaunchVersion { get; }

        public Command<SoftwareVersionViewModel> OpenReleaseNotes { get; }

        public Command RefreshSoftwares { get; }

        public string ReleaseNotesMarkdown
        {
            get { return releaseNotesMarkdown; }
            set
            {
                releaseNotesMarkdown = value;
                RaisePropertyChanged(nameof(ReleaseNotesMarkdown));
            }
        }

        public Command SelectInstallFolder { get; }

        public ObservableCollection<SoftwareChannelViewModel> Softwares { get; }

        public Command<SoftwareVersionViewModel> UninstallVersion { get; }

        public Command UpdateLauncher { get; }

        public async void CheckLauncherUpdateAction()
        {
            // Properties change only when an update is found; if none is found, earlier values are
            // kept.
            if (await rlauncherUpdateService.CheckUpdateAvailable() is UpdateInfo info)
            {
                HasAvailableUpdate = true;
                AvailableUpdateVersion = info.TargetFullRelease.Version.ToString();
                ReleaseNotesMarkdown = info.TargetFullRelease.NotesMarkdown;
            }
        }

        public void Init()
        {
            // Both actions are async void and run only until their first await, so the update
            // check and the list refresh run side by side, and the daemon starts without waiting
            // for either.
            CheckLauncherUpdateAction();
            RefreshSoftwaresAction();
            installerDaemonService.StartBackgroundInstallDaemon();
        }

        private bool CanInstallVersion(BinaryPackageResponseViewModel? package)
        {
            // Installs are queued, so unlike uninstall this does not depend on the queue being
            // empty.
            return package != null;
        }

        private bool CanLaunchVersion(SoftwareVersionViewModel softwareVersionViewModel)
        {
            return softwareVersionViewModel.IsInstalled;
        }

        private bool CanOpenReleaseNotes(SoftwareVersionViewModel model)
        {
            return model.HasReleaseNotes;
        }

        private bool CanUninstallVersion(SoftwareVersionViewModel softwareVersionViewModel)
        {
            // Needs both an empty install queue and an installed, non-loading version.
            return NoInstallInBackground && softwareVersionViewModel.IsInstalled;
        }

        private bool CanUpdateLauncher()
        {
            return HasAvailableUpdate;
        }

        public ObservableCollection<LanguageViewModel> AvailableLanguages { get; }

        public LanguageViewModel SelectedLanguage
        {
            // An empty culture setting selects English.
            get { return AvailableLanguages.Single(x => x.Key == (string.IsNullOrWhiteSpace(config.Culture) ? "en" : config.Culture)); }
            set
            {
                // English is stored as an empty culture with no resource culture override, which
                // matches how the getter reads an empty setting.
                if (value.Key == "en")
                {
                    Resources.Culture = null;
                    config.Culture = string.Empty;
                }
                else
                {
                    config.Culture = value.Key;
                    Resources.Culture = new System.Globalization.CultureInfo(config.Culture);
                }
                RaisePropertyChanged(nameof(SelectedLanguage));
                ConfigSerial.SaveDefaultConfig(config).Wait();
            }
        }

        private void InstallVersionAction(BinaryPackageResponseViewModel package)
        {
            // Searches every channel and version for the package that was clicked, yielding its
            // owning channel and version together.
            var (channel, version, _) = Softwares.SelectMany(software => software.Versions.SelectMany(version => version.Packages.Select(package => (software, version, package)))).FirstOrDefault(x => x.package == package);
            // Marked loading before queuing so the version leaves its installable state and the
            // dependent commands re-check at once.
            version.IsLoading = true;
            RaiseCanExecuteChangedInstallCommands();
            installerDaemonService.AddToInstallQueue(new InstallUnit
            {
                CancellationToken = CancellationToken.None,
                OnCompleted = x =>
                {
                    // Completion and error both clear the loading flag and refresh command states;
                    // an error is only traced.
                    version.IsLoading = false;
                    RaiseCanExecuteChangedInstallCommands();
                },
                OnError = ex =>
                {
                    version.IsLoading = false;
                    RaiseCanExecuteChangedInstallCommands();
                    Trace.TraceError(ex.Message);
                },
                Package = package.Entity,
                Progress = new Progress<int?>(version.OnProgress),
                SoftwareVersion = version.Entity,
                SoftwareChannel = channel.Entity
            });
        }

        /// <summary>
        /// Raises change notifications for the commands whose CanExecute reads the install queue or
        /// IsLoading; InstallVersion checks only for null, so it is left out.
        /// </summary>
        private void RaiseCanExecuteChangedInstallCommands()
        {
            RaisePropertyChanged(nameof(NoInstallInBackground));
            LaunchVersion.RaiseCanExecuteChanged();
            UninstallVersion.RaiseCanExecuteChanged();
            SelectInstallFolder.RaiseCanExecuteChanged();
            RefreshSoftwares.RaiseCanExecuteChanged();
        }

        private void LaunchVersionAction(SoftwareVersionViewModel softwareVersionViewModel)
        {
            // Checked again because the command can run with no installed version, for example
            // after the installed state changes.
            if (softwareVersionViewModel.Entity.InstalledVersion != null)
            {
                installerService.LaunchSoftware(softwareVersionViewModel.Entity.InstalledVersion);
            }
        }

        /// <summary>
        /// Same mapping as the version-level OnProgress, but it drives the progress shown while the
        /// list loads.
        /// </summary>
        private void OnProgress(int? progress)
        {
            if (!progress.HasValue)
            {
                InitProgress = 0;
                IsIndeterminate = true;
                return;
            }
            InitProgress = progress.Value;
            IsIndeterminate = false;
        }

        private async void OpenReleaseNotesAction(SoftwareVersionViewModel softwareVersion)
        {
            // Notes are fetched on first use and cached on the version view model; later clicks
            // only toggle visibility, unless the fetched text was blank, in which case it is
            // fetched again.
            if (string.IsNullOrWhiteSpace(softwareVersion.ReleaseNotesMarkdown))
            {
                softwareVersion.ReleaseNotesMarkdown = await releaseNotesService.GetReleaseNotes(softwareVersion.Entity, CancellationToken.None);
            }
            // On the first click the fetch finishes first, then visibility switches to shown.
            softwareVersion.ShowReleaseNotes = !softwareVersion.ShowReleaseNotes;
        }

        /// <summary>
        /// The list is cleared before the await, so it stays empty until the service returns, and
        /// again after it, so that overlapping refreshes do not both append.
        /// </summary>
        private async void RefreshSoftwaresAction()
        {
            Softwares.Clear();
            var channels = await listService.RefreshList(new Progress<int?>(OnProgress));
            Softwares.Clear();
            foreach (var item in channels.Select(x => new SoftwareChannelViewModel(x)))
            {
                Softwares.Add(item);
            }
            // Set once after the first refresh ends and never set back to true by later refreshes.
            IsInitializing = false;
        }

        private async void SelectInstallFolderAction()
        {
            IStorageFolder? storage = null;
            if (storageProvider.CanPickFolder)
            {
                // The current install folder is resolved only to serve as the picker's suggested
                // start location.
                storage = await storageProvider.TryGetFolderFromPathAsync(InstallFolder);
            }
            if (storageProvider.CanPickFolder)
            using (storage)
            {
                var options = new FolderPickerOpenOptions()
                {
                    Title = Resources.SelectInstallFolder,
                    SuggestedStartLocation = storage,
                    AllowMultiple = false
                };
                // SingleOrDefault gives null when the user cancels and the picker returns no
                // folders.
                var selected = (await storageProvider.OpenFolderPickerAsync(options)).SingleOrDefault();
                if (selected != null)
                {
                    using (selected)
                    {
                        // A folder with no local path is ignored.
                        var folder = selected.TryGetLocalPath();
                        if (!string.IsNullOrWhiteSpace(folder))
                        {
                            // The InstallFolder setter saves the config and refreshes the list.
                            InstallFolder = folder;
                        }
                    }
                }
            }
        }

        private async void UninstallVersionAction(SoftwareVersionViewModel softwareVersionViewModel)
        {
            if (softwareVersionViewModel.Entity.InstalledVersion != null)
            {
                try
                {
                    // The flag is set inside the try so that the finally block always clears it,
                    // even when the uninstall throws.
                    softwareVersionViewModel.IsLoading = true;
                    RaiseCanExecuteChangedInstallCommands();
                    await installerService.UninstallVersion(softwareVersionViewModel.Entity, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Failures are only traced; the flag is cleared and the commands re-checked
                    // either way.
                    Trace.TraceError(ex.Message);
                }
                finally
                {
                    softwareVersionViewModel.IsLoading = false;
                    RaiseCanExecuteChangedInstallCommands();
                }
            }
        }

        private async void UpdateLauncherAction()
        {
            await rlauncherUpdateService.UpdateAndRestart(null, CancellationToken.None);
        }
    }
}
