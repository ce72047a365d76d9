/*
 * Code-behind for the launcher's main window. It forwards title-bar drags, tab switches, news
 * carousel, download, repair and settings clicks to the MainWindowViewModel found in DataContext,
 * and handles only window state and the carousel timer itself. One DispatcherTimer starts when the
 * window opens and stops when it closes. It advances the news every six seconds while the overview
 * tab is showing, and manual news navigation restarts it. Every handler does nothing when
 * DataContext is missing or is another type.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Calretia.Launcher.Models;
using Calretia.Launcher.ViewModels;

namespace Calretia.Launcher.Views;

public sealed partial class MainWindow : Window, IServiceProvider, IRootObjectProvider
{
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the Tick handler can call the view model
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _newsTimer;

    public MainWindow()
    {
        InitializeComponent();
        FighterDock.ItemTemplate = new FuncDataTemplate<FighterProfile>((_, _) => BuildDockFighterButton());
        NewsPageTabs.ItemsPanel = new FuncTemplate<Panel?>(() => BuildNewsPagePanel());
        NewsPageTabs.ItemTemplate = new FuncDataTemplate<NewsArticleItem>((_, _) => BuildNewsPageTab());
        // The card builder finds the window, its click handler and resources through this
        // window's IRootObjectProvider.
        NewsList.ItemTemplate = new FuncDataTemplate<NewsArticleItem>((_, _) => NewsCardBuilder.Build(this));

        _newsTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(6)
        };
        _newsTimer.Tick += (_, _) =>
        {
            // Ticks still arrive on other tabs but are ignored, so the carousel holds its place
            // while hidden.
            if (ViewModel?.IsOverviewTab == true)
            {
                ViewModel.StepNews(1);
            }
        };

        Opened += OnWindowOpened;
        // Stopping on close keeps the timer from ticking after the window is gone.
        Closed += (_, _) => _newsTimer.Stop();
    }

    /// <summary>
    /// Read again on every access, so a DataContext set after construction is picked up, and it is
    /// null when it is not a MainWindowViewModel.
    /// </summary>
    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    object? IServiceProvider.GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    object IRootObjectProvider.RootObject => this;
    object IRootObjectProvider.IntermediateRootObject => this;

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // The timer starts before initialization is awaited, so the carousel can advance while
        // InitializeAsync is still running.
        _newsTimer.Start();

        if (ViewModel is not null)
        {
            await ViewModel.InitializeAsync();
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag, and other presses on the title bar do nothing
        // here.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnTabOverviewClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.SelectTab(LauncherTab.Overview);
    }

    private void OnTabNewsClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.SelectTab(LauncherTab.NewsPatches);
    }

    private void OnTabSettingsClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.SelectTab(LauncherTab.Settings);
    }

    private void OnDockFighterClick(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is the fighter item it was templated for, and any other sender
        // is ignored.
        if (sender is Button { DataContext: FighterProfile fighter })
        {
            ViewModel?.SelectFighter(fighter);
        }
    }

    private void OnNewsCardClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.OpenActiveNewsInTab();
    }

    private void OnPrevNewsClick(object? sender, RoutedEventArgs e)
    {
        // Restarting before the step means the automatic advance waits a full interval instead of
        // following right after the manual one.
        ResetNewsTimer();
        ViewModel?.StepNews(-1);
    }

    private void OnNextNewsClick(object? sender, RoutedEventArgs e)
    {
        ResetNewsTimer();
        ViewModel?.StepNews(1);
    }

    private void OnNewsPageClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: NewsArticleItem article })
        {
            ResetNewsTimer();
            ViewModel?.SelectNews(article);
        }
    }

    private async void OnPrimaryActionClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.PrimaryActionAsync();
        }
    }

    private void OnLogoutClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.Logout();
    }

    private void OnPauseResumeClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.TogglePause();
    }

    private void OnCancelDownloadClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.CancelDownload();
    }

    private async void OnDeleteDownloadClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.DeleteIncompleteDownloadAsync();
        }
    }

    private async void OnCheckUpdatesClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.CheckForUpdatesAsync(false);
        }
    }

    private async void OnRepairClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            // The tab is switched before the repair is awaited, so the overview is showing for its
            // whole run.
            ViewModel.SelectTab(LauncherTab.Overview);
            await ViewModel.RepairOrReinstallAsync();
        }
    }

    private void OnOpenFolderClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.OpenInstallFolder();
    }

    private void OnDiscordClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.OpenDiscord();
    }

    private void OnResetInstallDirClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.ResetInstallDir();
    }

    private void OnSpeedPresetClick(object? sender, RoutedEventArgs e)
    {
        // The preset rate comes from the button's Tag, parsed with the invariant culture so "12.5"
        // gives 12.5 under any locale, and a missing or unparsable Tag does nothing.
        if (sender is Button { Tag: string raw } &&
            double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var mbps))
        {
            ViewModel?.SetSpeedPreset(mbps);
        }
    }

    private void OnSaveSettingsClick(object? sender, RoutedEventArgs e)
    {
        ViewModel?.SaveSettings();
    }

    private void ResetNewsTimer()
    {
        // Stop followed by Start resets the elapsed time, so the next tick comes six seconds from
        // now.
        _newsTimer.Stop();
        _newsTimer.Start();
    }
}
