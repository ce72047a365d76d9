/*
 * Exercises the launcher's sign-in, registration and saved-session logic through its main view
 * model, against a local stub server started per test. Each view model comes from
 * Stub.NewViewModel and reaches the server through environment variables. The saved session lives
 * in SharedSessionStore under the test run's config folder.
 */
using Avalonia.Headless.XUnit;
using Calretia.Launcher.Services;

namespace Calretia.Launcher.Tests;

public class AuthTests
{
    /// <summary>
    /// Fills the register form with matching passwords and submits it. Callers check the feedback
    /// or authentication state it leaves behind.
    /// </summary>
    private static async Task Register(Calretia.Launcher.ViewModels.MainWindowViewModel vm, string name, string email)
    {
        vm.ShowRegisterMode();
        vm.AuthUsername = name;
        vm.AuthEmail = email;
        vm.AuthPassword = vm.AuthConfirmPassword = "password1";
        await vm.SubmitAuthAsync();
    }

    [AvaloniaFact]
    public async Task Start_shows_sign_in_and_the_server_status()
    {
        await using var stub = new Stub();
        var vm = stub.NewViewModel();
        await vm.InitializeAsync();
        // With no saved session, start-up ends signed out, while the server status still reads
        // ONLINE.
        Assert.True(vm.IsUnauthenticated);
        Assert.Equal("ONLINE", vm.ServerStatusWord);
    }

    [AvaloniaFact]
    public async Task Register_signs_in_and_refuses_differing_passwords_and_short_names()
    {
        await using var stub = new Stub();
        var vm = stub.NewViewModel();
        vm.ShowRegisterMode();
        vm.AuthUsername = "pilot";
        vm.AuthEmail = "pilot@mail.example";
        vm.AuthPassword = "password1";
        vm.AuthConfirmPassword = "password2";
        await vm.SubmitAuthAsync();
        Assert.Equal("Passwords do not match.", vm.AuthFeedback);

        // The two-letter name fails the three-character minimum.
        await Register(vm, "ab", "pilot@mail.example");
        Assert.Equal("Username must be at least 3 characters.", vm.AuthFeedback);

        await Register(vm, "pilot", "pilot@mail.example");
        Assert.True(vm.IsAuthenticated);
        // The label shows the username in capitals.
        Assert.Equal("SIGNED IN // PILOT", vm.SignedInLabel);
    }

    [AvaloniaFact]
    public async Task Sign_in_saves_the_session_and_a_wrong_password_shows_in_the_feedback_line()
    {
        await using var stub = new Stub();
        await Register(stub.NewViewModel(), "pilot", "pilot@mail.example");
        // Clearing the session saved by registration makes the next view model start signed out.
        SharedSessionStore.Clear();

        var vm = stub.NewViewModel();
        vm.AuthEmail = "pilot@mail.example";
        vm.AuthPassword = "wrongpass1";
        await vm.SubmitAuthAsync();
        Assert.Equal("Invalid credentials.", vm.AuthFeedback);
        Assert.False(vm.IsAuthenticated);

        vm.AuthPassword = "password1";
        // With RememberSession off, signing in leaves no session file.
        vm.RememberSession = false;
        await vm.SubmitAuthAsync();
        Assert.True(vm.IsAuthenticated);
        Assert.False(File.Exists(SharedSessionStore.FilePath));

        vm.AuthPassword = "password1";
        vm.RememberSession = true;
        await vm.SubmitAuthAsync();
        Assert.True(SharedSessionStore.TryLoad(out var saved));
        Assert.Equal("pilot", saved.Username);
    }

    [AvaloniaFact]
    public async Task Restart_restores_the_session_by_token_or_refresh_and_logout_clears_it()
    {
        // --token-lifetime 2 goes to the stub server, and the 2.2 second wait below outlasts it.
        await using var stub = new Stub(null, "--token-lifetime", "2");
        await Register(stub.NewViewModel(), "pilot", "pilot@mail.example");
        SharedSessionStore.TryLoad(out var first);

        var restored = stub.NewViewModel();
        await restored.InitializeAsync();
        // A view model made right after registration restores the saved session.
        Assert.True(restored.IsAuthenticated);

        await Task.Delay(2200);
        var refreshed = stub.NewViewModel();
        await refreshed.InitializeAsync();
        Assert.True(refreshed.IsAuthenticated);
        SharedSessionStore.TryLoad(out var second);
        // After the wait the session is renewed, and the saved token differs from the first one.
        Assert.NotEqual(first.AuthToken, second.AuthToken);

        refreshed.Logout();
        Assert.True(refreshed.IsUnauthenticated);
        // Logout signs out and deletes the session file.
        Assert.False(File.Exists(SharedSessionStore.FilePath));
    }
}
