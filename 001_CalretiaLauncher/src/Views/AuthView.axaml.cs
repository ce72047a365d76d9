/*
 * Code-behind for the sign-in screen. Title-bar drags and the chrome buttons act on the hosting
 * window, while tab, submit and forgot-password clicks go to the view model held in DataContext.
 * Password masking is toggled here without touching the view model. The submit button's chamfered
 * clip and outline are rebuilt whenever its width changes. The window and view model are looked up
 * on every call, so a handler does nothing while either is missing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Calretia.Launcher.ViewModels;

namespace Calretia.Launcher.Views;

public sealed partial class AuthView : UserControl
{
    /// <summary>
    /// Masking state for each password box; both start false to match the masked default in the
    /// markup.
    /// </summary>
    private bool _passwordVisible;
    private bool _confirmVisible;

    public AuthView() => InitializeComponent();

    /// <summary>
    /// Height stays fixed at 54 with 14 px corner cuts; only the right-hand x values follow the
    /// width, so w = 420 reproduces the markup's default geometry.
    /// </summary>
    private void OnAuthCtaSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        double w = e.NewSize.Width;
        // Narrow widths, including the zero width of the first layout, leave the previous geometry
        // unchanged.
        if (w < 80 || AuthCtaHost is null) return;
        // Invariant formatting keeps '.' as the decimal separator, which Geometry.Parse needs
        // under cultures that use ','.
        AuthCtaHost.Clip = Avalonia.Media.Geometry.Parse(FormattableString.Invariant(
            $"M 14,0 L {w},0 L {w},40 L {w - 14},54 L 0,54 L 0,14 Z"));
        // The outline is inset by 0.5 so a 1 px stroke stays inside the clip.
        if (AuthCtaStroke is not null)
            AuthCtaStroke.Data = Avalonia.Media.Geometry.Parse(FormattableString.Invariant(
                $"M 14,0.5 L {w - 0.5},0.5 L {w - 0.5},40 L {w - 14},53.5 L 0.5,53.5 L 0.5,14 Z"));
        // With w = 420 this yields x = 418.75 and 396, mirroring the fixed top-left bracket.
        if (AuthCtaBracketOuterBr is not null)
            AuthCtaBracketOuterBr.Data = Avalonia.Media.Geometry.Parse(FormattableString.Invariant(
                $"M {w - 1.25},30 V 39.5 L {w - 14.5},52.75 H {w - 24}"));
        if (AuthCtaBracketInnerBr is not null)
            AuthCtaBracketInnerBr.Data = Avalonia.Media.Geometry.Parse(FormattableString.Invariant(
                $"M {w - 6.25},32 V 37.5 L {w - 16.5},47.75 H {w - 22}"));
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;
    /// <summary>
    /// This is null until the view is attached to a Window.
    /// </summary>
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            HostWindow?.BeginMoveDrag(e);
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        if (HostWindow is not null) HostWindow.WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object? sender, RoutedEventArgs e)
    {
        if (HostWindow is null) return;
        HostWindow.WindowState = HostWindow.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => HostWindow?.Close();

    private void OnLoginTabClick(object? sender, RoutedEventArgs e) => Vm?.ShowLoginMode();
    private void OnRegisterTabClick(object? sender, RoutedEventArgs e) => Vm?.ShowRegisterMode();

    private async void OnSubmitClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null)
            await Vm.SubmitAuthAsync();
    }

    private void OnTogglePasswordClick(object? sender, RoutedEventArgs e)
    {
        _passwordVisible = !_passwordVisible;
        // A '\0' password character shows the text unmasked.
        if (PasswordBox is not null)
            PasswordBox.PasswordChar = _passwordVisible ? '\0' : '•';
        SetEyeStroke(PasswordEyeIcon, _passwordVisible);
    }

    private void OnToggleConfirmPasswordClick(object? sender, RoutedEventArgs e)
    {
        _confirmVisible = !_confirmVisible;
        if (ConfirmPasswordBox is not null)
            ConfirmPasswordBox.PasswordChar = _confirmVisible ? '\0' : '•';
        SetEyeStroke(ConfirmEyeIcon, _confirmVisible);
    }

    private static void SetEyeStroke(Avalonia.Controls.Shapes.Path? icon, bool visible)
    {
        if (icon is null) return;
        // When hidden, the stroke returns to the markup's default colour.
        icon.Stroke = Avalonia.Media.Brush.Parse(visible ? "#FFFFFF" : "#C8D0F0");
    }

    private void OnForgotPasswordClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is null) return;
        // This text appears in the red feedback line under the form.
        Vm.AuthFeedback = "Password recovery is not available in this build. Contact CALRETIA support.";
    }
}
