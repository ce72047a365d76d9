/*
 * Holds the wizard's state for the window bindings and drives the install through its phases. The
 * phase moves from Setup to Installing to Complete, or to Error on a missing payload, an exception
 * or a failed launch, and RetrySetup returns it to Setup. StartInstallAsync hands the folder,
 * options and a progress reporter to InstallService and turns its reports into status and percent.
 * The window talks back through two events: RequestBrowseFolder supplies a folder path and
 * RequestClose asks it to close. Setters skip unchanged values and also announce the computed
 * properties that read their field.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Calretia.Installer.Services;

namespace Calretia.Installer.ViewModels;

public sealed class MainWindowViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// One source shared by every install attempt; its token is passed to
    /// InstallService.InstallAsync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private InstallPhase _phase = InstallPhase.Setup;
    private string _installDir = InstallService.DefaultInstallDir;
    private bool _createDesktopShortcut = true;
    private bool _launchAfterInstall = true;
    private string _statusMessage = "Ready to install.";
    private string _errorMessage = "";
    private double _progressPercent;
    private bool _isBusy;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public event Action? RequestClose;
    public event Func<Task<string?>>? RequestBrowseFolder;

    public string VersionTag => $"{InstallService.PlatformTag} // v{InstallService.VersionDisplay}";
    public string HeaderTag => InstallService.HeaderTag;
    public string RequiredLabel => $"REQUIRED: {InstallService.FormatBytes(InstallService.RequiredBytes)}";
    public string FreeSpaceLabel
    {
        get
        {
            // Queried again on every read, so the label follows the current folder; the InstallDir
            // setter re-announces it when the folder changes.
            var free = InstallService.GetFreeBytes(_installDir);
            return $"FREE: {InstallService.FormatBytes(free)}";
        }
    }

    public string DiskMeta => $"{RequiredLabel} // {FreeSpaceLabel}";

    public InstallPhase Phase
    {
        get => _phase;
        private set
        {
            if (_phase == value)
            {
                return;
            }

            _phase = value;
            OnPropertyChanged();
            // The Is…Phase flags and CanCloseSafely are computed from _phase and have no setters,
            // so the view refreshes them only through these notifications.
            OnPropertyChanged(nameof(IsSetupPhase));
            OnPropertyChanged(nameof(IsInstallingPhase));
            OnPropertyChanged(nameof(IsCompletePhase));
            OnPropertyChanged(nameof(IsErrorPhase));
            OnPropertyChanged(nameof(CanCloseSafely));
            OnPropertyChanged(nameof(CanInstall));
        }
    }

    public bool IsSetupPhase => _phase == InstallPhase.Setup;
    public bool IsInstallingPhase => _phase == InstallPhase.Installing;
    public bool IsCompletePhase => _phase == InstallPhase.Complete;
    public bool IsErrorPhase => _phase == InstallPhase.Error;
    /// <summary>
    /// Only the Installing phase blocks closing; the window checks this both on its close button
    /// and in its Closing handler.
    /// </summary>
    public bool CanCloseSafely => _phase != InstallPhase.Installing;

    public string InstallDir
    {
        get => _installDir;
        set
        {
            if (_installDir == value)
            {
                return;
            }

            _installDir = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FreeSpaceLabel));
            OnPropertyChanged(nameof(DiskMeta));
            OnPropertyChanged(nameof(TargetPathLabel));
            OnPropertyChanged(nameof(CanInstall));
        }
    }

    public string TargetPathLabel => $"Target: {InstallDir}";

    public bool CreateDesktopShortcut
    {
        get => _createDesktopShortcut;
        set
        {
            if (_createDesktopShortcut == value)
            {
                return;
            }

            _createDesktopShortcut = value;
            OnPropertyChanged();
        }
    }

    public bool LaunchAfterInstall
    {
        get => _launchAfterInstall;
        set
        {
            if (_launchAfterInstall == value)
            {
                return;
            }

            _launchAfterInstall = value;
            OnPropertyChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (_statusMessage == value)
            {
                return;
            }

            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        private set
        {
            // Changes under 0.05 points are dropped, so 42.00 to 42.03 raises nothing while 42.00
            // to 42.10 raises both notifications.
            if (Math.Abs(_progressPercent - value) < 0.05)
            {
                return;
            }

            _progressPercent = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ProgressPercentText));
        }
    }

    /// <summary>
    /// Shows the percent with no decimals, so 42.6 displays as "43%".
    /// </summary>
    public string ProgressPercentText => $"{ProgressPercent:0}%";

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (_errorMessage == value)
            {
                return;
            }

            _errorMessage = value;
            OnPropertyChanged();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (_isBusy == value)
            {
                return;
            }

            _isBusy = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanInstall));
        }
    }

    /// <summary>
    /// A blank or whitespace-only folder disables install, as does any phase other than Setup or a
    /// run still in progress.
    /// </summary>
    public bool CanInstall => !IsBusy && IsSetupPhase && !string.IsNullOrWhiteSpace(InstallDir);
    public bool PayloadReady => InstallService.PayloadAvailable();

    public async Task BrowseAsync()
    {
        if (RequestBrowseFolder is null || IsBusy)
        {
            return;
        }

        // A null or blank answer, such as from a dismissed picker, keeps the current folder.
        var picked = await RequestBrowseFolder.Invoke();
        if (!string.IsNullOrWhiteSpace(picked))
        {
            InstallDir = picked;
        }
    }

    public async Task StartInstallAsync()
    {
        // IsBusy turns true and the phase leaves Setup before the first await, so a second click
        // during a run stops here.
        if (!CanInstall)
        {
            return;
        }

        // The payload check runs before the try, so this path sets Error without touching IsBusy,
        // status or progress.
        if (!PayloadReady)
        {
            Phase = InstallPhase.Error;
            ErrorMessage = "This installer build has no embedded CALRETIALauncher payload. Rebuild via scripts/package-launcher-installer.ps1.";
            return;
        }

        try
        {
            IsBusy = true;
            Phase = InstallPhase.Installing;
            ProgressPercent = 0;
            StatusMessage = "Preparing installation...";

            var progress = new Progress<InstallProgress>(p =>
            {
                // Each report is posted to the Avalonia UI thread, so the bound properties change
                // there whichever thread InstallService reports from.
                Dispatcher.UIThread.Post(() =>
                {
                    StatusMessage = p.Status;
                    ProgressPercent = p.Percent;
                });
            });

            await InstallService.InstallAsync(
                InstallDir,
                CreateDesktopShortcut,
                LaunchAfterInstall,
                progress,
                _cts.Token);

            // Reached only when InstallAsync finishes without throwing; the percent is set to 100
            // whatever the last report said.
            Phase = InstallPhase.Complete;
            StatusMessage = "Installation complete.";
            ProgressPercent = 100;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own message and leaves StatusMessage as the last progress
            // report set it.
            Phase = InstallPhase.Error;
            ErrorMessage = "Installation was cancelled.";
        }
        catch (Exception ex)
        {
            Phase = InstallPhase.Error;
            ErrorMessage = ex.Message;
            StatusMessage = "Installation failed.";
        }
        finally
        {
            // Runs on every outcome, so after a failure or cancellation CanInstall becomes true
            // again once RetrySetup restores the Setup phase.
            IsBusy = false;
        }
    }

    public void LaunchAndExit()
    {
        try
        {
            // RequestClose fires only after LaunchLauncher returns; if it throws, the window stays
            // open in the Error phase showing the exception text.
            InstallService.LaunchLauncher(InstallDir);
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            Phase = InstallPhase.Error;
            ErrorMessage = ex.Message;
        }
    }

    public void Finish()
    {
        RequestClose?.Invoke();
    }

    public void RetrySetup()
    {
        // The folder and option choices are kept; only the phase, messages and progress go back to
        // their starting values.
        Phase = InstallPhase.Setup;
        ErrorMessage = "";
        StatusMessage = "Ready to install.";
        ProgressPercent = 0;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
