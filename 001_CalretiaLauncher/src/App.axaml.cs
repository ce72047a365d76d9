/*
 * Starts the desktop app by loading the XAML resources and styles, then builds the main window
 * around a new view model, which asks the window to close through an event. When started with
 * --render-preview followed by a directory, it waits for the window to open. It then drives the
 * view model through each fighter and page, saves a PNG of each state into that directory, and
 * closes the window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Calretia.Launcher.ViewModels;
using Calretia.Launcher.Views;

namespace Calretia.Launcher;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainWindowViewModel();
            var win = new MainWindow
            {
                DataContext = vm,
            };
            vm.RequestCloseWindow += () => win.Close();
            desktop.MainWindow = win;

            // Offscreen screenshot mode: `--render-preview <outDir>` renders all tabs to PNG and exits.
            var args = desktop.Args ?? System.Array.Empty<string>();
            var previewIdx = System.Array.IndexOf(args, "--render-preview");
            // The option is ignored when no directory argument follows it.
            if (previewIdx >= 0 && previewIdx + 1 < args.Length)
            {
                var outDir = args[previewIdx + 1];
                win.Opened += async (_, _) =>
                {
                    // The half-second wait gives the opened window time to finish its first layout
                    // before any capture.
                    await System.Threading.Tasks.Task.Delay(500);
                    RenderAllTabs(win, vm, outDir);
                    win.Close();
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void RenderAllTabs(MainWindow win, MainWindowViewModel vm, string outDir)
    {
        System.IO.Directory.CreateDirectory(outDir);

        // Individual character pages first
        vm.SelectTab(Models.LauncherTab.Overview);
        for (var i = 0; i < vm.Roster.Count; i++)
        {
            vm.SelectFighter(vm.Roster[i]);
            Shot($"char_{vm.Roster[i].IndexCode}_{vm.Roster[i].Id}.png", 1280, 720);
        }

        // These shots read Roster[0] and Roster[1] directly, so the roster must hold at least two
        // fighters.
        vm.SelectFighter(vm.Roster[0]);
        Shot("overview_1280x720.png", 1280, 720);
        Shot("overview_1600x900.png", 1600, 900);

        vm.SelectFighter(vm.Roster[1]);
        Shot("overview_nyxar_1280x720.png", 1280, 720);

        vm.SelectTab(Models.LauncherTab.NewsPatches);
        Shot("news_1280x720.png", 1280, 720);

        vm.SelectTab(Models.LauncherTab.Settings);
        Shot("settings_1280x720.png", 1280, 720);

        void Shot(string fileName, int w, int h)
        {
            win.Width = w;
            win.Height = h;
            // Forces layout at the new size before rendering, so a 1600x900 shot taken after a
            // 1280x720 one isn't drawn with the old layout.
            win.UpdateLayout();
            using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize(w, h));
            bmp.Render(win);
            bmp.Save(System.IO.Path.Combine(outDir, fileName));
        }
    }
}
