/*
 * Exercises the Avalonia views and the main view model through a headless window. Buttons are
 * found in the logical or visual tree by class, content, tooltip or data context, then clicked by
 * raising their Click event; the test then checks the view model state or the saved launcher.json.
 * The last test calls App's private RenderAllTabs by reflection to write preview images.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Calretia.Launcher.Models;
using Calretia.Launcher.Views;

namespace Calretia.Launcher.Tests;

public class ViewTests
{
    /// <summary>
    /// The config file the launcher writes next to the test binaries, read back to see what was
    /// saved.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");

    /// <summary>
    /// Raises Click directly, so no pointer input or hit testing is needed; the Click event's
    /// handlers run as they would on a real click.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Picks the button whose Content equals the given text; First throws if no button matches.
    /// </summary>
    private static Button ButtonWith(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    [AvaloniaFact]
    public async Task Fighter_choice_and_settings_are_saved_to_launcher_json()
    {
        await using var stub = new Stub();
        var vm = stub.NewViewModel();
        // A fighter choice is saved at once, before any SaveSettings call, and only one roster
        // entry stays selected.
        vm.SelectFighter(vm.Roster[1]);
        Assert.Equal("NYXAR", vm.WatermarkName);
        Assert.True(vm.Roster[1].IsSelected && !vm.Roster[0].IsSelected);
        Assert.Contains("\"nyxar\"", File.ReadAllText(ConfigPath));

        vm.SetSpeedPreset(2.5);
        vm.DiscordUrlInput = "http://127.0.0.1/discord";
        // A blank manifest URL is not stored as typed: the saved config holds the default update
        // URL instead.
        vm.ManifestUrlInput = " ";
        vm.SaveSettings();
        var saved = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath))!;
        Assert.Equal(2.5, saved.DownloadSpeedLimitMb);
        Assert.Equal("http://127.0.0.1/discord", saved.DiscordUrl);
        Assert.Equal("https://game-updates.example/downloads/version.json", saved.ManifestUrl);
        Assert.StartsWith("Saved configuration to ", vm.SettingsFeedback);

        // Clears CALRETIA_MANIFEST_URL, which the headless update test sets, before a new view
        // model reads the saved config; the reloaded fighter and speed limit must match what was
        // saved.
        Environment.SetEnvironmentVariable("CALRETIA_MANIFEST_URL", null);
        var restarted = new ViewModels.MainWindowViewModel();
        Assert.Equal("nyxar", restarted.SelectedFighter.Id);
        Assert.Equal("2.5", restarted.SpeedLimitInput);
    }

    [AvaloniaFact]
    public async Task News_steps_around_selects_by_page_and_the_card_opens_the_news_tab()
    {
        await using var stub = new Stub();
        var vm = await stub.SignedIn();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        // With three articles, stepping back from 01 wraps to 03 and stepping forward from 03
        // wraps to 01.
        Click(window.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("calretia-slide-btn") && Equals(b.Content, "<")));
        Assert.Equal("03", vm.ActiveNewsItem.IndexCode);
        vm.StepNews(1);
        Assert.Equal("01", vm.ActiveNewsItem.IndexCode);

        // Page tabs are built from a template for each article, so they are found in the visual
        // tree; clicking the second selects article 02 and marks its tab active.
        var pageTabs = window.GetVisualDescendants().OfType<Button>().Where(b => b.DataContext is NewsArticleItem && b.Classes.Contains("calretia-slide-btn")).ToList();
        Click(pageTabs[1]);
        Assert.Equal("02", vm.ActiveNewsItem.IndexCode);
        Assert.Contains("active", pageTabs[1].Classes);

        // The news card switches to the news tab; UpdateLayout builds that tab's items so the
        // three article cards can be found.
        Click(window.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("calretia-news-hit")));
        Assert.True(vm.IsNewsTab);
        window.UpdateLayout();
        var cards = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("calretia-flat") && b.DataContext is NewsArticleItem).ToList();
        Assert.Equal(3, cards.Count);
        Click(cards[2]);
        Assert.Equal("03", vm.ActiveNewsItem.IndexCode);

        // The dock button bound to the second roster entry selects that fighter.
        var dock = window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("calretia-dock-char") && b.DataContext == vm.Roster[1]);
        Click(dock);
        Assert.Equal("nyxar", vm.SelectedFighter.Id);
    }

    [AvaloniaFact]
    public async Task Auth_screen_toggles_masking_shows_forgot_password_and_drives_the_window()
    {
        await using var stub = new Stub();
        var vm = stub.NewViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // The view model is not signed in, so the auth view is shown.
        var auth = window.GetLogicalDescendants().OfType<AuthView>().Single();
        Assert.True(auth.IsVisible);

        var password = auth.FindControl<TextBox>("PasswordBox")!;
        // The eye button toggles masking: a zero PasswordChar shows the text, and a second click
        // restores the bullet.
        Click(auth.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("calretia-auth-eye")));
        Assert.Equal('\0', password.PasswordChar);
        Click(auth.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("calretia-auth-eye")));
        Assert.Equal('•', password.PasswordChar);

        Click(ButtonWith(auth, "Forgot Password?"));
        Assert.StartsWith("Password recovery is not available", vm.AuthFeedback);

        // The window buttons inside the auth view are found by their tooltips; Close hides the
        // window.
        Click(auth.GetLogicalDescendants().OfType<Button>().First(b => Equals(ToolTip.GetTip(b), "Maximize")));
        Assert.Equal(WindowState.Maximized, window.WindowState);
        Click(auth.GetLogicalDescendants().OfType<Button>().First(b => Equals(ToolTip.GetTip(b), "Close")));
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Render_preview_writes_a_png_of_each_fighter_and_tab()
    {
        await using var stub = new Stub();
        var vm = stub.NewViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var dir = TestApp.TempDir("preview");

        // RenderAllTabs is private and static on App, so it is called by reflection with the
        // window, the view model and the output folder.
        typeof(App).GetMethod("RenderAllTabs", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [window, vm, dir]);

        // File names are sorted before comparing, so the order they are written in does not
        // matter; the size check shows the largest render is not a near-empty file.
        Assert.Equal(
            ["char_01_celesti.png", "char_02_nyxar.png", "news_1280x720.png", "overview_1280x720.png", "overview_1600x900.png", "overview_nyxar_1280x720.png", "settings_1280x720.png"],
            Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        Assert.True(new FileInfo(Path.Combine(dir, "overview_1600x900.png")).Length > 1000);
    }
}
