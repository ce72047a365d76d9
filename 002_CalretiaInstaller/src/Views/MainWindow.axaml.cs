/*
 * Code-behind for the installer window: it forwards button clicks to the view model, hooks the
 * view model's close and folder-picker requests once the window opens, and blocks closing while an
 * install runs. The view model is read from DataContext on each use, so every handler does nothing
 * when DataContext is not a MainWindowViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Calretia.Installer.ViewModels;

namespace Calretia.Installer.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Opened += OnOpened;
        Closing += OnClosing;
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private void OnOpened(object? sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        // The subscriptions happen only here, so if DataContext is not set when the window opens,
        // BrowseAsync finds no picker handler and returns, and close requests go unanswered.
        ViewModel.RequestClose += () => Close();
        ViewModel.RequestBrowseFolder += BrowseFolderAsync;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Covers closing by the operating system as well as the custom close button; with no view
        // model the pattern fails and the window closes.
        if (ViewModel is { CanCloseSafely: false })
        {
            e.Cancel = true;
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnMinimizeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel is { CanCloseSafely: false })
        {
            return;
        }

        Close();
    }

    private async void OnBrowseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.BrowseAsync();
        }
    }

    private async void OnInstallClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            await ViewModel.StartInstallAsync();
        }
    }

    private void OnLaunchClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ViewModel?.LaunchAndExit();
    }

    private void OnFinishClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ViewModel?.Finish();
    }

    private void OnRetryClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ViewModel?.RetrySetup();
    }

    private async System.Threading.Tasks.Task<string?> BrowseFolderAsync()
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select CALRETIA Launcher install folder",
            AllowMultiple = false
        });

        // An empty list means the picker was dismissed. TryGetLocalPath can also give null for a
        // non-local location, and BrowseAsync ignores null or blank results.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
