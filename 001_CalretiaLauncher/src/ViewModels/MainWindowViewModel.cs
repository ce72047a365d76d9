/*
 * Holds all launcher screen state for the Avalonia window and drives it through a single _state
 * value. The flow runs from sign-in through the auth service, to a launcher self-update check, to
 * a remote manifest check, to a download or patch install through UpdaterService, and finally to
 * game launch. Public actions funnel into CheckForUpdatesAsync, RunInstallAsync, TogglePause or
 * LaunchGame, which write the status, progress and speed fields the view binds to. _activeCts is
 * shared by the check and install flows, so starting either one cancels whatever was running.
 * Updater callbacks are posted onto the UI thread before they touch any property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Calretia.Launcher.Models;
using Calretia.Launcher.Services;

namespace Calretia.Launcher.ViewModels;

/// <summary>
/// Implements INotifyPropertyChanged by hand. Setters go through SetField, which raises only on a
/// real change. Computed properties must be raised explicitly wherever their backing fields change.
/// </summary>
public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Owns config, manifest, download and launch operations; created with the view model and never
    /// replaced.
    /// </summary>
    private readonly UpdaterService _updater = new();
    private readonly NakamaAuthService _auth = new();
    /// <summary>
    /// Token source for the current check or install. Each new operation cancels the previous one
    /// before replacing it, so a stale CheckForUpdatesAsync finds its token cancelled and returns
    /// without writing results.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    /// <summary>
    /// Non-null only while RunInstallAsync runs. Its finally block clears it, so TogglePause does
    /// nothing outside an install.
    /// </summary>
    private DownloadPauseGate? _pauseGate;

    private LauncherTab _activeTab = LauncherTab.Overview;
    /// <summary>
    /// Drives button text, icons, busy flags and enablement. Change it only through SetState so the
    /// dependent properties refresh.
    /// </summary>
    private LauncherState _state = LauncherState.Unauthenticated;
    /// <summary>
    /// Index into Roster. It stays in range because it is only ever set to zero or to a position
    /// found by scanning Roster.
    /// </summary>
    private int _fighterIndex;
    private int _newsIndex;
    private Manifest? _manifest;
    private PlatformEntry? _platformEntry;
    private ClientFileManifest? _fileManifest;
    /// <summary>
    /// Set from the last manifest check. When true, no full-archive checkpoint is looked up and
    /// archive byte progress is ignored during install.
    /// </summary>
    private bool _useIncremental;
    private string? _installedVersion;
    private bool _serverHealthy;

    private string _statusMessage = "Sign in to continue...";
    private string _speedText = string.Empty;
    private double _progressPercent;
    private bool _isProgressIndeterminate = true;
    /// <summary>
    /// Checkpoint of a partially downloaded full archive. HasIncompleteDownload treats it as
    /// present only when BytesWritten is above zero.
    /// </summary>
    private IncompleteDownloadInfo? _incompleteDownload;

    /// <summary>
    /// Raw text from the settings form. EffectiveInstallDir and EffectiveManifestUrl normalise
    /// these before use, so blank input still resolves to defaults.
    /// </summary>
    private string _installDirInput;
    private string _manifestUrlInput;
    private string _speedLimitInput;
    private string _discordUrlInput;
    private string _settingsFeedback = string.Empty;
    private bool _autoCloseOnLaunch;

    // Auth state
    private bool _isAuthenticated;
    private bool _rememberSession = true;
    private bool _isRegisterMode;
    private string _authEmail = string.Empty;
    private string _authPassword = string.Empty;
    private string _authUsername = string.Empty;
    private string _authConfirmPassword = string.Empty;
    private string _authFeedback = string.Empty;
    private string _signedInUsername = string.Empty;
    private bool _authBusy;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised when the window should close: just before the self-update restart exits the process,
    /// and after a successful launch when AutoCloseOnLaunch is on.
    /// </summary>
    public event Action? RequestCloseWindow;

    public IReadOnlyList<FighterProfile> Roster => FighterProfile.Roster;

    /// <summary>
    /// Fixed news list. After each successful manifest check, the first item's Title, Summary and
    /// DateText are overwritten, so index 0 always describes the current release.
    /// </summary>
    public IReadOnlyList<NewsArticleItem> NewsItems { get; } = new[]
    {
        new NewsArticleItem
        {
            IndexCode = "01",
            Badge = "UPDATE",
            Title = "v0.1.7 — Astral Crystal Parasol",
            Summary = "New playable fighter Celesti, 60Hz Rollback Netcode, and system improvements.",
            FullBody = "Celesti (Astral Crystal Parasol) joins the active roster with 1536px cel-shaded sprite sheets, Kaiser mipmaps, and full Q/E/R skill VFX (Speed 8 / Defense 5 / Recovery 8). Combat synchronization now runs on a deterministic 60Hz Rollback engine with 32-tick state snapshots and event deduplication.",
            DateText = "2026-12-11",
            ThumbnailPath = "avares://CALRETIALauncher/Assets/News/news_01.jpg"
        },
        new NewsArticleItem
        {
            IndexCode = "02",
            Badge = "EVENT",
            Title = "60Hz Rollback & Custom Rooms",
            Summary = "1v1, 2v2, 1v2, FFA rooms with up to 6 live spectators and Nakama friends.",
            FullBody = "Create public or private Custom Rooms via Nakama relay, invite friends via Direct Message channels, manage team assignments, and watch matches live as a Spectator with automatic fast-forward catch-up.",
            DateText = "2026-12-11",
            ThumbnailPath = "avares://CALRETIALauncher/Assets/News/news_02.jpg"
        },
        new NewsArticleItem
        {
            IndexCode = "03",
            Badge = "SYSTEM",
            Title = "Desktop Client & Auto-Patcher",
            Summary = "Full-resolution desktop textures with SHA-256 verified incremental updates.",
            FullBody = "CALRETIA Desktop Edition ships full-resolution Standalone sprite sheets without browser memory caps. Every update archive is checked against SHA-256 checksums from game-updates.example before installation.",
            DateText = "2026-12-11",
            ThumbnailPath = "avares://CALRETIALauncher/Assets/News/news_03.jpg"
        }
    };

    /// <summary>
    /// Seeds the settings inputs from the saved config, reads the locally installed version and
    /// restores the saved fighter. Nothing here touches the network; that waits for
    /// InitializeAsync.
    /// </summary>
    public MainWindowViewModel()
    {
        var config = _updater.LoadConfig();
        _installDirInput = _updater.ResolveInstallDir(config);
        // Falls back to the built-in manifest address when the config has none.
        _manifestUrlInput = config.ManifestUrl ?? "https://game-updates.example/downloads/version.json";
        // A limit of 0 or less is shown as "0". Otherwise it is formatted with at most one decimal
        // in invariant culture, so 2.5 becomes "2.5" and 10 becomes "10", text that
        // ParseSpeedLimit reads back unchanged.
        _speedLimitInput = config.DownloadSpeedLimitMb > 0
            ? config.DownloadSpeedLimitMb.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
            : "0";
        _discordUrlInput = config.DiscordUrl;
        _autoCloseOnLaunch = config.AutoCloseOnLaunch;
        _installedVersion = _updater.ReadInstalledVersion(_installDirInput);

        // Defaults to the first fighter when the saved id matches nothing. The comparison ignores
        // case.
        _fighterIndex = 0;
        for (var i = 0; i < Roster.Count; i++)
        {
            if (string.Equals(Roster[i].Id, config.SelectedCharacterId, StringComparison.OrdinalIgnoreCase))
            {
                _fighterIndex = i;
                break;
            }
        }

        // Pushes the initial selection flags into the roster and news items, so the view starts
        // with one highlighted entry in each.
        SyncFighterSelection();
        SyncNewsSelection();
    }

    /// <summary>
    /// Changing tab also raises the three Is*Tab flags, since they are computed from _activeTab and
    /// have no setters of their own.
    /// </summary>
    public LauncherTab ActiveTab
    {
        get => _activeTab;
        set
        {
            if (_activeTab == value) return;
            _activeTab = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsOverviewTab));
            OnPropertyChanged(nameof(IsNewsTab));
            OnPropertyChanged(nameof(IsSettingsTab));
        }
    }

    public bool IsOverviewTab => _activeTab == LauncherTab.Overview;
    public bool IsNewsTab => _activeTab == LauncherTab.NewsPatches;
    public bool IsSettingsTab => _activeTab == LauncherTab.Settings;

    /// <summary>
    /// Always valid, because _fighterIndex only holds zero or a position found in Roster.
    /// </summary>
    public FighterProfile SelectedFighter => Roster[_fighterIndex];
    public string WatermarkName => SelectedFighter.Name;
    public string WatermarkIndex => SelectedFighter.WatermarkIndex;
    public string FighterCaptionText =>
        $"{SelectedFighter.IndexCode} // {SelectedFighter.Title}  ·  SPD {SelectedFighter.Speed}  DEF {SelectedFighter.Defense}  REC {SelectedFighter.Recovery}";

    public NewsArticleItem ActiveNewsItem => NewsItems[_newsIndex];

    public string PlatformLabel => _updater.Platform.ToUpperInvariant();

    public string LocalVersionDisplay =>
        !string.IsNullOrWhiteSpace(_installedVersion)
            ? "v" + _installedVersion
            : "NOT INSTALLED";

    public string RemoteVersionDisplay =>
        _manifest != null && !string.IsNullOrWhiteSpace(_manifest.Latest)
            ? "v" + _manifest.Latest
            : "---";

    /// <summary>
    /// Prefers the installed version, then the remote latest, then a fixed build string, so the tag
    /// never shows an empty version.
    /// </summary>
    public string VersionTagText
    {
        get
        {
            var ver = !string.IsNullOrWhiteSpace(_installedVersion) ? _installedVersion
                : _manifest != null && !string.IsNullOrWhiteSpace(_manifest.Latest) ? _manifest.Latest
                : "0.1.7";
            return "BUILD v" + ver + " // CLIENT";
        }
    }

    public string ServerStatusWord => _serverHealthy ? "ONLINE" : "OFFLINE";
    public string ServerStatusColor => _serverHealthy ? "#10B981" : "#EF4444";

    public bool IsErrorState => _state == LauncherState.Error;
    public bool IsComingSoonState => _state == LauncherState.ComingSoon;
    public bool IsUnauthenticated => !_isAuthenticated;
    public bool IsAuthenticated => _isAuthenticated;

    /// <summary>
    /// Switching between sign-in and registration refreshes the label and button text that depend
    /// on the mode, and clears any old error message.
    /// </summary>
    public bool IsRegisterMode
    {
        get => _isRegisterMode;
        set
        {
            if (SetField(ref _isRegisterMode, value))
            {
                OnPropertyChanged(nameof(IsLoginMode));
                OnPropertyChanged(nameof(AuthSubmitText));
                OnPropertyChanged(nameof(AuthEmailLabel));
                AuthFeedback = string.Empty;
            }
        }
    }

    public bool IsLoginMode => !_isRegisterMode;

    /// <summary>
    /// AuthSubmitText also depends on this flag but is not raised here; SubmitAuthAsync raises it
    /// explicitly around the request.
    /// </summary>
    public bool AuthBusy
    {
        get => _authBusy;
        private set
        {
            if (SetField(ref _authBusy, value))
                OnPropertyChanged(nameof(AuthSubmitEnabled));
        }
    }

    public string AuthEmail
    {
        get => _authEmail;
        set => SetField(ref _authEmail, value);
    }

    public string AuthPassword
    {
        get => _authPassword;
        set => SetField(ref _authPassword, value);
    }

    public string AuthUsername
    {
        get => _authUsername;
        set => SetField(ref _authUsername, value);
    }

    public string AuthConfirmPassword
    {
        get => _authConfirmPassword;
        set => SetField(ref _authConfirmPassword, value);
    }

    public string AuthFeedback
    {
        get => _authFeedback;
        set => SetField(ref _authFeedback, value);
    }

    public bool RememberSession
    {
        get => _rememberSession;
        set => SetField(ref _rememberSession, value);
    }

    public string AuthEmailLabel => _isRegisterMode
        ? "EMAIL ADDRESS"
        : "ACCOUNT / EMAIL";

    public string AuthGatePlatformLabel => $"CALRETIA ASTRAL AUTH GATE // {PlatformLabel}";

    public string SignedInUsername
    {
        get => _signedInUsername;
        private set
        {
            if (SetField(ref _signedInUsername, value))
                OnPropertyChanged(nameof(SignedInLabel));
        }
    }

    public string SignedInLabel => string.IsNullOrWhiteSpace(_signedInUsername)
        ? string.Empty
        : "SIGNED IN // " + _signedInUsername.ToUpperInvariant();

    public string AuthSubmitText => _authBusy
        ? "AUTHENTICATING..."
        : _isRegisterMode
            ? "CREATE ACCOUNT"
            : "SIGN IN";

    public bool AuthSubmitEnabled => !_authBusy;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    public string SpeedText
    {
        get => _speedText;
        private set => SetField(ref _speedText, value);
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        private set => SetField(ref _progressPercent, value);
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set => SetField(ref _isProgressIndeterminate, value);
    }

    /// <summary>
    /// Paused counts as busy, so update checks and repair are refused while a download is on hold.
    /// </summary>
    public bool IsBusy => _state is LauncherState.Checking
                                or LauncherState.Downloading
                                or LauncherState.Paused
                                or LauncherState.Verifying
                                or LauncherState.Extracting
                                or LauncherState.Installing;

    public bool IsDownloadingOrPaused => _state is LauncherState.Downloading or LauncherState.Paused;

    public string PauseButtonText => _state == LauncherState.Paused ? "RESUME" : "PAUSE";

    /// <summary>
    /// A checkpoint with zero bytes written is treated as no checkpoint.
    /// </summary>
    public bool HasIncompleteDownload => _incompleteDownload != null && _incompleteDownload.BytesWritten > 0;

    /// <summary>
    /// Offered only when signed in, a non-empty checkpoint exists and no check, verification,
    /// extraction or installation is running.
    /// </summary>
    public bool ShowDeleteDownload =>
        _isAuthenticated
        && HasIncompleteDownload
        && _state is (LauncherState.InstallRequired or LauncherState.UpdateAvailable or LauncherState.Paused or LauncherState.Error);

    /// <summary>
    /// Downloading and Paused stay enabled because the primary button then toggles pause. The
    /// checking, verifying, extracting and installing phases disable it.
    /// </summary>
    public bool IsPrimaryEnabled
    {
        get
        {
            if (!_isAuthenticated) return false;
            return !(_state is LauncherState.Unauthenticated
                or LauncherState.Checking
                or LauncherState.Verifying
                or LauncherState.Extracting
                or LauncherState.Installing);
        }
    }

    /// <summary>
    /// InstallRequired and UpdateAvailable read RESUME instead of DOWNLOAD or UPDATE when a
    /// non-empty checkpoint exists.
    /// </summary>
    public string PrimaryButtonText
    {
        get
        {
            if (!_isAuthenticated) return "SIGN IN";
            return _state switch
            {
                LauncherState.Checking => "CHECKING...",
                LauncherState.InstallRequired => HasIncompleteDownload ? "RESUME" : "DOWNLOAD",
                LauncherState.UpdateAvailable => HasIncompleteDownload ? "RESUME" : "UPDATE",
                LauncherState.Downloading => "PAUSE",
                LauncherState.Paused => "RESUME",
                LauncherState.Verifying => "VERIFYING...",
                LauncherState.Extracting => "EXTRACTING...",
                LauncherState.Installing => "INSTALLING...",
                LauncherState.Ready => "PLAY",
                LauncherState.ReadyOffline => "PLAY",
                LauncherState.ComingSoon => "COMING SOON",
                LauncherState.Error => "RETRY",
                LauncherState.Unauthenticated => "SIGN IN",
                _ => "PLAY"
            };
        }
    }

    public bool ShowDownloadIcon => _isAuthenticated
        && _state is (LauncherState.InstallRequired or LauncherState.UpdateAvailable);

    public bool ShowPlayIcon => _isAuthenticated
        && _state is (LauncherState.Ready or LauncherState.ReadyOffline);

    public bool ShowRetryIcon => _isAuthenticated && _state == LauncherState.Error;

    public string InstallDirInput
    {
        get => _installDirInput;
        set => SetField(ref _installDirInput, value);
    }

    public string ManifestUrlInput
    {
        get => _manifestUrlInput;
        set => SetField(ref _manifestUrlInput, value);
    }

    public string SpeedLimitInput
    {
        get => _speedLimitInput;
        set => SetField(ref _speedLimitInput, value);
    }

    public string DiscordUrlInput
    {
        get => _discordUrlInput;
        set => SetField(ref _discordUrlInput, value);
    }

    /// <summary>
    /// Persisted immediately, unlike the other settings inputs, which are only saved by
    /// SaveSettings or a fighter change.
    /// </summary>
    public bool AutoCloseOnLaunch
    {
        get => _autoCloseOnLaunch;
        set
        {
            if (SetField(ref _autoCloseOnLaunch, value))
                SaveConfigQuiet();
        }
    }

    public string SettingsFeedback
    {
        get => _settingsFeedback;
        private set => SetField(ref _settingsFeedback, value);
    }

    public void SelectTab(LauncherTab tab)
    {
        ActiveTab = tab;
    }

    /// <summary>
    /// Matches by Id rather than by reference. It then refreshes the selection flags and every
    /// fighter-derived property and saves the choice; a profile not in Roster is ignored.
    /// </summary>
    public void SelectFighter(FighterProfile? profile)
    {
        if (profile == null) return;
        for (var i = 0; i < Roster.Count; i++)
        {
            if (Roster[i].Id != profile.Id) continue;
            _fighterIndex = i;
            SyncFighterSelection();
            OnPropertyChanged(nameof(SelectedFighter));
            OnPropertyChanged(nameof(WatermarkName));
            OnPropertyChanged(nameof(WatermarkIndex));
            OnPropertyChanged(nameof(FighterCaptionText));
            SaveConfigQuiet();
            return;
        }
    }

    /// <summary>
    /// Matches by IndexCode; an unknown item leaves the selection unchanged.
    /// </summary>
    public void SelectNews(NewsArticleItem? item)
    {
        if (item == null) return;
        for (var i = 0; i < NewsItems.Count; i++)
        {
            if (NewsItems[i].IndexCode != item.IndexCode) continue;
            _newsIndex = i;
            SyncNewsSelection();
            OnPropertyChanged(nameof(ActiveNewsItem));
            return;
        }
    }

    /// <summary>
    /// Wraps in both directions. With three items, stepping -1 from index 0 gives (0 - 1 + 3) % 3 =
    /// 2, and +1 from 2 gives 0. Adding Count keeps the left side non-negative for steps down to
    /// -Count.
    /// </summary>
    public void StepNews(int delta)
    {
        _newsIndex = (_newsIndex + delta + NewsItems.Count) % NewsItems.Count;
        SyncNewsSelection();
        OnPropertyChanged(nameof(ActiveNewsItem));
    }

    public void OpenActiveNewsInTab()
    {
        ActiveTab = LauncherTab.NewsPatches;
    }

    /// <summary>
    /// Startup path: checks server health, then tries to restore a saved session. On success the
    /// update check runs inside the try, so AuthBusy stays true until it finishes; otherwise
    /// control falls through to the signed-out display.
    /// </summary>
    public async Task InitializeAsync()
    {
        SetState(LauncherState.Unauthenticated);
        StatusMessage = "Restoring session...";
        AuthBusy = true;
        try
        {
            await RefreshServerHealthAsync();
            var restored = await _auth.TryRestoreAsync();
            if (restored.Ok)
            {
                ApplyAuthenticated(restored.Username);
                await CheckForUpdatesAsync(force: false);
                return;
            }
        }
        finally
        {
            AuthBusy = false;
        }

        SetState(LauncherState.Unauthenticated);
        StatusMessage = "Sign in to download and play CALRETIA";
        SpeedText = "AUTH";
        IsProgressIndeterminate = false;
        ProgressPercent = 0;
    }

    /// <summary>
    /// Probes the manifest address for health. Any exception counts as offline, and the version and
    /// status displays are refreshed either way.
    /// </summary>
    private async Task RefreshServerHealthAsync()
    {
        try
        {
            var healthUrl = EffectiveManifestUrl();
            _serverHealthy = await _updater.CheckServerHealthAsync(healthUrl);
            RaiseMetadataProps();
        }
        catch
        {
            _serverHealthy = false;
            RaiseMetadataProps();
        }
    }

    public void ShowLoginMode() => IsRegisterMode = false;

    public void ShowRegisterMode() => IsRegisterMode = true;

    /// <summary>
    /// Returns at once if a request is in flight, which blocks double submission. In registration
    /// mode the two passwords must match exactly before any network call is made.
    /// </summary>
    public async Task SubmitAuthAsync()
    {
        if (_authBusy) return;
        AuthFeedback = string.Empty;
        AuthBusy = true;
        OnPropertyChanged(nameof(AuthSubmitText));

        try
        {
            if (_isRegisterMode && !string.Equals(_authPassword, _authConfirmPassword, StringComparison.Ordinal))
            {
                AuthFeedback = "Passwords do not match.";
                return;
            }

            NakamaAuthService.AuthResult result;
            if (_isRegisterMode)
                result = await _auth.RegisterAsync(_authEmail, _authPassword, _authUsername);
            else
                result = await _auth.LoginAsync(_authEmail, _authPassword);

            if (!result.Ok)
            {
                AuthFeedback = result.Error ?? "Authentication failed.";
                return;
            }

            // Password fields are cleared only after success, so a failed attempt keeps them for
            // correction.
            AuthPassword = string.Empty;
            AuthConfirmPassword = string.Empty;

            // Without Remember Session the session lasts for this run only.
            if (!_rememberSession)
                SharedSessionStore.Clear();

            // Switches to the signed-in display, then runs the update check with AuthBusy still
            // set; the finally block releases it after the check.
            ApplyAuthenticated(result.Username);
            await CheckForUpdatesAsync(force: false);
        }
        finally
        {
            AuthBusy = false;
            OnPropertyChanged(nameof(AuthSubmitText));
        }
    }

    /// <summary>
    /// Stops a running check or install, clears the local auth flags and returns to the sign-in
    /// display. IsAuthenticated and IsUnauthenticated are raised by hand because _isAuthenticated
    /// has no property setter.
    /// </summary>
    public void Logout()
    {
        CancelDownload();
        _auth.Logout();
        _isAuthenticated = false;
        SignedInUsername = string.Empty;
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(IsUnauthenticated));
        SetState(LauncherState.Unauthenticated);
        StatusMessage = "Signed out — sign in to continue";
        SpeedText = "AUTH";
        IsProgressIndeterminate = false;
        ProgressPercent = 0;
        AuthFeedback = string.Empty;
    }

    /// <summary>
    /// A blank username falls back to a fixed display name; otherwise it is trimmed before showing.
    /// </summary>
    private void ApplyAuthenticated(string? username)
    {
        _isAuthenticated = true;
        SignedInUsername = string.IsNullOrWhiteSpace(username) ? "ABYSS_WALKER" : username.Trim();
        OnPropertyChanged(nameof(IsAuthenticated));
        OnPropertyChanged(nameof(IsUnauthenticated));
        AuthFeedback = string.Empty;
        StatusMessage = "Welcome, " + SignedInUsername;
        SpeedText = "AUTH OK";
    }

    /// <summary>
    /// Does nothing useful while signed out, and refuses to start during another busy phase, though
    /// a new check may replace one still in Checking. The launcher self-update runs first and ends
    /// the process if applied. Only then is the game manifest fetched, its results copied into
    /// fields, and the state chosen.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool force)
    {
        if (!_isAuthenticated)
        {
            SetState(LauncherState.Unauthenticated);
            StatusMessage = "Sign in to download and play CALRETIA";
            return;
        }

        if (IsBusy && _state != LauncherState.Checking)
            return;

        // Cancelling the previous token makes an earlier check that is still awaiting return
        // without overwriting these newer results.
        _activeCts?.Cancel();
        _activeCts = new CancellationTokenSource();
        var ct = _activeCts.Token;

        var installDir = EffectiveInstallDir();
        var manifestUrl = EffectiveManifestUrl();

        SetState(LauncherState.Checking);
        StatusMessage = "Checking for launcher updates...";
        SpeedText = "LAUNCHER v" + UpdaterService.CurrentLauncherVersion;
        IsProgressIndeterminate = true;
        ProgressPercent = 0;

        if (await TrySelfUpdateAsync(manifestUrl, ct))
            return;

        StatusMessage = "Checking remote game manifest...";
        SpeedText = PlatformLabel;

        var result = await _updater.CheckForUpdatesAsync(manifestUrl, installDir, force, ct);
        // A newer operation replaced this token while this call was awaiting, so nothing from this
        // result is applied.
        if (ct.IsCancellationRequested) return;

        _installedVersion = result.InstalledVersion;
        _manifest = result.Manifest;
        _platformEntry = result.PlatformEntry;
        _fileManifest = result.FileManifest;
        _useIncremental = result.UseIncremental;
        _serverHealthy = result.ServerHealthy;
        RaiseMetadataProps();

        if (_manifest != null && !string.IsNullOrWhiteSpace(_manifest.Latest))
        {
            // The first news item takes the remote version in its title, the manifest notes as its
            // summary when present, and the release time as a local date when it parses.
            NewsItems[0].Title = $"v{_manifest.Latest} — Astral Crystal Parasol";
            if (!string.IsNullOrWhiteSpace(_manifest.Notes))
                NewsItems[0].Summary = _manifest.Notes;
            if (DateTimeOffset.TryParse(_manifest.ReleasedAt, out var released))
                NewsItems[0].DateText = released.ToLocalTime().ToString("yyyy-MM-dd");
        }

        // On failure, a local client with a known version and an executable still lets the user
        // play offline. Otherwise an unavailable client shows ComingSoon, and any other error
        // shows Error with the message.
        if (result.ClientUnavailable || result.ErrorMessage != null)
        {
            if (_installedVersion != null && _updater.HasExecutable(installDir))
            {
                SetState(LauncherState.ReadyOffline);
                StatusMessage = "Offline mode — Local client v" + _installedVersion + " ready";
                SpeedText = "OFFLINE";
                IsProgressIndeterminate = false;
                ProgressPercent = 100;
            }
            else if (result.ClientUnavailable)
            {
                SetState(LauncherState.ComingSoon);
                StatusMessage = "Game client coming soon — check back after the next desktop release";
                SpeedText = "SOON";
                IsProgressIndeterminate = false;
                ProgressPercent = 0;
            }
            else
            {
                SetState(LauncherState.Error);
                StatusMessage = "Connection failed: " + result.ErrorMessage;
                SpeedText = "ERR";
                IsProgressIndeterminate = false;
                ProgressPercent = 0;
            }
            return;
        }

        if (result.NeedsUpdate)
        {
            // A full install is needed when no version is recorded or the executable is absent,
            // even if a version is recorded.
            var needsInstall = string.IsNullOrWhiteSpace(_installedVersion) || !_updater.HasExecutable(installDir);
            var latest = result.Manifest!.Latest;
            // The shown size is the total patch bytes for an incremental update, else the full
            // archive size, else a dash. For example, PatchBytesTotal of 52,428,800 gives "50.0
            // MB".
            var sizeText = result.UseIncremental && result.PatchBytesTotal > 0
                ? FormatBytes(result.PatchBytesTotal)
                : result.PlatformEntry != null && result.PlatformEntry.Size > 0
                    ? FormatBytes(result.PlatformEntry.Size)
                    : "—";

            // Only full-archive downloads are checked for a checkpoint; incremental updates skip
            // the lookup.
            _incompleteDownload = !_useIncremental && result.PlatformEntry != null
                ? _updater.TryGetIncompleteDownload(installDir, latest, result.PlatformEntry)
                : null;

            SetState(needsInstall ? LauncherState.InstallRequired : LauncherState.UpdateAvailable);

            if (_incompleteDownload != null)
            {
                StatusMessage = $"Checkpoint {_incompleteDownload.Percent}% — resume or delete cache";
                SpeedText = FormatBytes(_incompleteDownload.BytesWritten) + " / " + sizeText;
                ProgressPercent = _incompleteDownload.Percent;
            }
            else
            {
                if (_useIncremental && result.PatchFileCount > 0)
                {
                    StatusMessage = needsInstall
                        ? $"CALRETIA v{latest} — {result.PatchFileCount} files · {sizeText}"
                        : $"CALRETIA v{latest} — Patch {result.PatchFileCount} files · {sizeText}";
                }
                else
                {
                    StatusMessage = needsInstall
                        ? "CALRETIA v" + latest + " — Ready to download"
                        : "CALRETIA v" + latest + " — Update available";
                }

                SpeedText = sizeText;
                ProgressPercent = 0;
            }
            IsProgressIndeterminate = false;
        }
        else
        {
            // Client is current, so any leftover partial download is removed and can no longer be
            // offered for resume.
            _updater.DeleteIncompleteDownload(installDir);
            _incompleteDownload = null;
            SetState(LauncherState.Ready);
            StatusMessage = "Client verified — Ready to play";
            SpeedText = "v" + _installedVersion;
            IsProgressIndeterminate = false;
            ProgressPercent = 100;
        }
    }

    /// <summary>
    /// Routes the primary button by state. Error and ComingSoon both re-run the check; states
    /// without a case, such as the busy phases, do nothing.
    /// </summary>
    public async Task PrimaryActionAsync()
    {
        if (!_isAuthenticated)
            return;

        switch (_state)
        {
            case LauncherState.Downloading:
            case LauncherState.Paused:
                TogglePause();
                break;
            case LauncherState.InstallRequired:
            case LauncherState.UpdateAvailable:
                await RunInstallAsync();
                break;
            case LauncherState.Ready:
            case LauncherState.ReadyOffline:
                LaunchGame();
                break;
            case LauncherState.ComingSoon:
                await CheckForUpdatesAsync(force: false);
                break;
            case LauncherState.Error:
                await CheckForUpdatesAsync(force: false);
                break;
        }
    }

    /// <summary>
    /// Acts only while an install owns a pause gate. The gate is paused before the state switches
    /// to Paused, and the progress callbacks check for Paused, so they stop overwriting the paused
    /// message.
    /// </summary>
    public void TogglePause()
    {
        if (_pauseGate == null) return;

        if (_state == LauncherState.Downloading)
        {
            _pauseGate.Pause();
            SetState(LauncherState.Paused);
            StatusMessage = "Download paused — Click RESUME to continue";
            SpeedText = "PAUSED";
        }
        else if (_state == LauncherState.Paused)
        {
            _pauseGate.Resume();
            SetState(LauncherState.Downloading);
            StatusMessage = "Resuming download...";
        }
    }

    /// <summary>
    /// Resume is called before Cancel, so cancelling while paused also releases the gate; the token
    /// then ends the running check or install.
    /// </summary>
    public void CancelDownload()
    {
        _pauseGate?.Resume();
        _activeCts?.Cancel();
    }

    /// <summary>
    /// Refused during busy phases other than downloading or paused. When a download is running, it
    /// is cancelled and the method polls up to 40 times at 100 ms, about four seconds, for the
    /// install to leave its busy state. It deletes the files after that even if still busy.
    /// </summary>
    public async Task DeleteIncompleteDownloadAsync()
    {
        if (IsBusy && !IsDownloadingOrPaused)
            return;

        if (IsDownloadingOrPaused)
        {
            CancelDownload();
            for (var i = 0; i < 40 && IsBusy; i++)
                await Task.Delay(100);
        }

        var installDir = EffectiveInstallDir();
        _updater.DeleteIncompleteDownload(installDir);
        _incompleteDownload = null;

        // The state after deletion depends on whether a runnable client is already installed,
        // matching the cancellation handling in RunInstallAsync.
        var hasExe = _installedVersion != null && _updater.HasExecutable(installDir);
        SetState(hasExe ? LauncherState.UpdateAvailable : LauncherState.InstallRequired);
        IsProgressIndeterminate = false;
        ProgressPercent = 0;
        StatusMessage = hasExe
            ? "Download cache deleted — click UPDATE when ready"
            : "Download cache deleted — click DOWNLOAD when ready";
        SpeedText = _platformEntry != null && _platformEntry.Size > 0
            ? FormatBytes(_platformEntry.Size)
            : "—";
        // With the checkpoint gone, PrimaryButtonText changes from RESUME back to DOWNLOAD or
        // UPDATE.
        OnPropertyChanged(nameof(HasIncompleteDownload));
        OnPropertyChanged(nameof(ShowDeleteDownload));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(ShowDownloadIcon));
    }

    /// <summary>
    /// Forces a fresh manifest check, then installs only if that check found the client missing or
    /// outdated.
    /// </summary>
    public async Task RepairOrReinstallAsync()
    {
        if (IsBusy) return;
        await CheckForUpdatesAsync(force: true);
        if (_state is LauncherState.UpdateAvailable or LauncherState.InstallRequired)
            await RunInstallAsync();
    }

    public void OpenInstallFolder()
    {
        _updater.OpenInstallFolder(EffectiveInstallDir());
    }

    public void OpenDiscord()
    {
        _updater.OpenUrl(string.IsNullOrWhiteSpace(_discordUrlInput)
            ? "https://game-updates.example"
            : _discordUrlInput.Trim());
    }

    /// <summary>
    /// Non-positive presets are stored as "0", the same value ParseSpeedLimit returns for blank,
    /// invalid or non-positive text.
    /// </summary>
    public void SetSpeedPreset(double mbPerSec)
    {
        SpeedLimitInput = mbPerSec <= 0 ? "0" : mbPerSec.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only changes the input; the default is persisted the next time the config is saved.
    /// </summary>
    public void ResetInstallDir()
    {
        InstallDirInput = _updater.DefaultGameInstallDir;
    }

    public void SaveSettings()
    {
        SaveConfigQuiet();
        SettingsFeedback = "Saved configuration to " + _updater.ConfigDir;
    }

    /// <summary>
    /// Persists every setting from the current inputs. Errors are caught and shown in
    /// SettingsFeedback rather than thrown, because this also runs from a property setter and from
    /// fighter selection.
    /// </summary>
    private void SaveConfigQuiet()
    {
        try
        {
            var manifestUrl = EffectiveManifestUrl();
            // The normalised URL is written back to the field without a change notification, so a
            // blank input is stored as the default address.
            _manifestUrlInput = manifestUrl;
            var speed = ParseSpeedLimit();
            // The install directory is saved as an empty string when it equals the default,
            // ignoring trailing separators and case, so the config keeps following the default
            // instead of pinning a path.
            var effectiveDir = EffectiveInstallDir().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var defaultDir = _updater.DefaultGameInstallDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var installPref = string.Equals(effectiveDir, defaultDir, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : EffectiveInstallDir();

            _updater.SaveConfig(new LauncherConfig
            {
                ManifestUrl = manifestUrl,
                InstallDirectory = installPref,
                AutoCloseOnLaunch = _autoCloseOnLaunch,
                SelectedCharacterId = SelectedFighter.Id,
                DownloadSpeedLimitMb = speed,
                DiscordUrl = string.IsNullOrWhiteSpace(_discordUrlInput) ? "https://game-updates.example" : _discordUrlInput.Trim()
            });
        }
        catch (Exception ex)
        {
            SettingsFeedback = "Save failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns false when no launcher update applies, when the check is cancelled, or when applying
    /// fails, letting CheckForUpdatesAsync go on to the game manifest. On success it closes the
    /// window and calls Environment.Exit, so the caller does not continue.
    /// </summary>
    private async Task<bool> TrySelfUpdateAsync(string manifestUrl, CancellationToken ct)
    {
        var self = await _updater.CheckSelfUpdateAsync(manifestUrl, ct);
        if (ct.IsCancellationRequested || !self.NeedsUpdate || self.Entry == null || string.IsNullOrWhiteSpace(self.RemoteVersion))
            return false;

        StatusMessage = "Updating CALRETIA Launcher — v" + self.CurrentVersion + " → v" + self.RemoteVersion;
        SpeedText = "LAUNCHER v" + self.RemoteVersion;
        IsProgressIndeterminate = true;
        ProgressPercent = 0;

        try
        {
            await _updater.ApplySelfUpdateAndRestartAsync(
                manifestUrl,
                self.Entry,
                self.RemoteVersion,
                (phase, msg) => Dispatcher.UIThread.Post(() =>
                {
                    SetState(phase);
                    StatusMessage = msg;
                    IsProgressIndeterminate = phase != LauncherState.Downloading;
                }),
                progress => Dispatcher.UIThread.Post(() =>
                {
                    IsProgressIndeterminate = progress.TotalBytes <= 0;
                    ProgressPercent = progress.Percent;
                    StatusMessage = progress.TotalBytes > 0
                        ? $"Updating launcher... {FormatBytes(progress.BytesReceived)} / {FormatBytes(progress.TotalBytes)} ({progress.Percent}%)"
                        : "Updating launcher... " + FormatBytes(progress.BytesReceived);
                    SpeedText = $"{progress.SpeedMbPerSec:0.0} MB/s";
                }),
                ct);

            StatusMessage = "Restarting CALRETIA Launcher...";
            SetState(LauncherState.Installing);
            // The delay ignores cancellation, so the restart message stays visible and the exit
            // always follows a successful apply.
            await Task.Delay(400, CancellationToken.None);
            RequestCloseWindow?.Invoke();
            Environment.Exit(0);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            // A failed launcher update is shown briefly, then the normal game check continues.
            StatusMessage = "Launcher self-update skipped: " + ex.Message;
            SpeedText = "LAUNCHER v" + self.CurrentVersion;
            await Task.Delay(900, CancellationToken.None);
            return false;
        }
    }

    /// <summary>
    /// Needs a manifest plus either a platform entry or a file manifest; without them it forces a
    /// recheck instead of installing. It creates a fresh token and pause gate and hands both to
    /// InstallAsync with the speed limit. The outcome maps to Ready, a resumable stopped state, or
    /// Error.
    /// </summary>
    private async Task RunInstallAsync()
    {
        if (_manifest == null || _platformEntry == null && _fileManifest == null)
        {
            await CheckForUpdatesAsync(force: true);
            return;
        }

        _activeCts?.Cancel();
        _activeCts = new CancellationTokenSource();
        _pauseGate = new DownloadPauseGate();
        var ct = _activeCts.Token;

        var installDir = EffectiveInstallDir();
        var manifestUrl = EffectiveManifestUrl();
        var speedLimit = ParseSpeedLimit();

        try
        {
            // InstallAsync always receives an entry; a default-constructed one is passed when the
            // check returned no platform entry. The reports are posted at Normal, the priority at
            // which this method resumes, so none is applied after the outcome below.
            var entry = _platformEntry ?? new PlatformEntry();
            await _updater.InstallAsync(
                manifestUrl,
                entry,
                _manifest.Latest,
                installDir,
                (phase, msg) => Dispatcher.UIThread.Post(() =>
                {
                    SetState(phase);
                    StatusMessage = msg;
                    IsProgressIndeterminate = phase != LauncherState.Downloading;
                    if (phase == LauncherState.Verifying)
                        SpeedText = "SHA-256";
                    else if (phase == LauncherState.Extracting)
                        SpeedText = "EXTRACT";
                    else if (phase == LauncherState.Installing)
                        SpeedText = "INSTALL";
                }, DispatcherPriority.Normal),
                progress => Dispatcher.UIThread.Post(() =>
                {
                    // While paused, late progress posts are dropped so the paused message is not
                    // overwritten. In incremental mode, archive byte progress is ignored and
                    // patchProgress updates the display.
                    if (_state == LauncherState.Paused) return;
                    if (_useIncremental) return;
                    IsProgressIndeterminate = progress.TotalBytes <= 0;
                    ProgressPercent = progress.Percent;
                    StatusMessage = progress.TotalBytes > 0
                        ? $"Updating... {FormatBytes(progress.BytesReceived)} / {FormatBytes(progress.TotalBytes)} ({progress.Percent}%)"
                        : "Updating... " + FormatBytes(progress.BytesReceived);
                    SpeedText = $"{progress.SpeedMbPerSec:0.0} MB/s";
                }, DispatcherPriority.Normal),
                _pauseGate,
                speedLimit,
                ct,
                _fileManifest,
                forceRepair: false,
                onPatchProgress: patch => Dispatcher.UIThread.Post(() =>
                {
                    if (_state == LauncherState.Paused) return;
                    // Indeterminate only when neither a byte total nor a file count is known.
                    IsProgressIndeterminate = patch.TotalBytes <= 0 && patch.FilesTotal <= 0;
                    ProgressPercent = patch.Percent;
                    StatusMessage = $"Patching {patch.FilesDone}/{patch.FilesTotal} files · {FormatBytes(patch.BytesReceived)}" +
                                    (patch.TotalBytes > 0 ? " / " + FormatBytes(patch.TotalBytes) : string.Empty);
                    SpeedText = $"{patch.SpeedMbPerSec:0.0} MB/s";
                }, DispatcherPriority.Normal));

            _incompleteDownload = null;
            // The version is reread from disk rather than taken from the manifest, so the display
            // reflects what the install actually wrote.
            _installedVersion = _updater.ReadInstalledVersion(installDir);
            RaiseMetadataProps();
            SetState(LauncherState.Ready);
            IsProgressIndeterminate = false;
            ProgressPercent = 100;
            StatusMessage = "Client verified — Ready to play";
            SpeedText = "v" + _installedVersion;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including from CancelDownload and DeleteIncompleteDownloadAsync,
            // returns to UpdateAvailable or InstallRequired and shows the checkpoint percentage
            // when one was saved.
            var hasExe = _installedVersion != null && _updater.HasExecutable(installDir);
            _incompleteDownload = _platformEntry != null && _manifest != null
                ? _updater.TryGetIncompleteDownload(installDir, _manifest.Latest, _platformEntry)
                : null;
            SetState(hasExe ? LauncherState.UpdateAvailable : LauncherState.InstallRequired);
            IsProgressIndeterminate = false;
            if (_incompleteDownload != null)
            {
                ProgressPercent = _incompleteDownload.Percent;
                StatusMessage = $"Stopped at {_incompleteDownload.Percent}% — RESUME or DELETE cache";
                SpeedText = FormatBytes(_incompleteDownload.BytesWritten) + " saved";
            }
            else
            {
                ProgressPercent = 0;
                StatusMessage = "Download stopped";
                SpeedText = "—";
            }
        }
        catch (Exception ex)
        {
            // On failure the checkpoint is still looked up, so the progress bar shows how far the
            // saved download got.
            _incompleteDownload = _platformEntry != null && _manifest != null
                ? _updater.TryGetIncompleteDownload(installDir, _manifest.Latest, _platformEntry)
                : null;
            SetState(LauncherState.Error);
            IsProgressIndeterminate = false;
            ProgressPercent = _incompleteDownload?.Percent ?? 0;
            StatusMessage = "Update failed: " + ex.Message;
            SpeedText = "ERR";
        }
        finally
        {
            // Clearing the gate makes TogglePause ignore clicks once the install is over. The
            // checkpoint-dependent properties are refreshed for every outcome.
            _pauseGate = null;
            OnPropertyChanged(nameof(HasIncompleteDownload));
            OnPropertyChanged(nameof(ShowDeleteDownload));
            OnPropertyChanged(nameof(PrimaryButtonText));
        }
    }

    /// <summary>
    /// On failure the state becomes Error, so the primary button reads RETRY and runs a new check.
    /// </summary>
    private void LaunchGame()
    {
        if (_updater.LaunchGame(EffectiveInstallDir(), out var error))
        {
            StatusMessage = "Launching CALRETIA...";

            if (_autoCloseOnLaunch)
                RequestCloseWindow?.Invoke();
        }
        else
        {
            SetState(LauncherState.Error);
            StatusMessage = error ?? "Failed to launch game.";
        }
    }

    /// <summary>
    /// Blank input means the default folder. A path that Path.GetFullPath rejects, or a folder that
    /// is not writable, also falls back to the default.
    /// </summary>
    private string EffectiveInstallDir()
    {
        var path = string.IsNullOrWhiteSpace(_installDirInput)
            ? _updater.DefaultGameInstallDir
            : _installDirInput.Trim();

        try
        {
            path = Path.GetFullPath(path);
        }
        catch
        {
            return _updater.DefaultGameInstallDir;
        }

        if (!UpdaterService.IsDirectoryWritable(path))
            return _updater.DefaultGameInstallDir;

        return path;
    }

    /// <summary>
    /// Trims surrounding whitespace; blank input yields the built-in manifest address.
    /// </summary>
    private string EffectiveManifestUrl()
    {
        return string.IsNullOrWhiteSpace(_manifestUrlInput)
            ? "https://game-updates.example/downloads/version.json"
            : _manifestUrlInput.Trim();
    }

    /// <summary>
    /// Blank, unparsable, zero or negative input gives 0. Parsing uses invariant culture, so "1.5"
    /// reads as 1.5 in any locale, while "1,5" fails and gives 0.
    /// </summary>
    private double ParseSpeedLimit()
    {
        if (!double.TryParse(_speedLimitInput, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            return 0;
        }

        return value;
    }

    /// <summary>
    /// Binary units: values of 2^30 bytes and above show as GB with two decimals, everything else
    /// as MB with one. For example, 1,610,612,736 bytes gives "1.50 GB" and 524,288 gives "0.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:0.00} GB";
        return $"{bytes / 1_048_576.0:0.0} MB";
    }

    /// <summary>
    /// Raises every property computed from _state. A new state-dependent property must be added
    /// here, or the view will not refresh it.
    /// </summary>
    private void SetState(LauncherState next)
    {
        _state = next;
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsDownloadingOrPaused));
        OnPropertyChanged(nameof(PauseButtonText));
        OnPropertyChanged(nameof(IsPrimaryEnabled));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(ShowDownloadIcon));
        OnPropertyChanged(nameof(ShowPlayIcon));
        OnPropertyChanged(nameof(ShowRetryIcon));
        OnPropertyChanged(nameof(IsErrorState));
        OnPropertyChanged(nameof(IsComingSoonState));
        OnPropertyChanged(nameof(IsUnauthenticated));
        OnPropertyChanged(nameof(HasIncompleteDownload));
        OnPropertyChanged(nameof(ShowDeleteDownload));
    }

    /// <summary>
    /// Leaves exactly one roster entry with IsSelected set.
    /// </summary>
    private void SyncFighterSelection()
    {
        for (var i = 0; i < Roster.Count; i++)
            Roster[i].IsSelected = i == _fighterIndex;
    }

    /// <summary>
    /// Leaves exactly one news item with IsActive set, the one at _newsIndex.
    /// </summary>
    private void SyncNewsSelection()
    {
        for (var i = 0; i < NewsItems.Count; i++)
            NewsItems[i].IsActive = i == _newsIndex;
    }

    /// <summary>
    /// Refreshes the version and server status displays after _installedVersion, _manifest or
    /// _serverHealthy change, since those fields are assigned directly.
    /// </summary>
    private void RaiseMetadataProps()
    {
        OnPropertyChanged(nameof(LocalVersionDisplay));
        OnPropertyChanged(nameof(RemoteVersionDisplay));
        OnPropertyChanged(nameof(VersionTagText));
        OnPropertyChanged(nameof(ServerStatusWord));
        OnPropertyChanged(nameof(ServerStatusColor));
        OnPropertyChanged(nameof(PrimaryButtonText));
    }

    /// <summary>
    /// Returns true only when the value changed, letting setters raise dependent properties just on
    /// real changes. The raised name is taken from the calling property.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
