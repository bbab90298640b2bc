/*
 * Runs the whole command-line App end to end. Each test builds a program from the shared
 * environment fixture and starts App.RunAsync on a background task. It then drives the program
 * through ScriptedConsole: it waits for a screen text, then picks a menu index or types an answer.
 * Sign-in approval, admin locks, token revocation and emailed codes go through StubEnvironment and
 * its servers. Disk and account names are randomised per test because every test in the "Program"
 * collection shares one environment. Dispose locks all disks and disposes every program built, so
 * no volumes stay mounted.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Tests.Program;

/// <summary>
/// The `--cli` jobs, run through the program's App and services against the stand-ins, with a
/// scripted terminal.
/// </summary>
[Collection("Program")]
public sealed class CliJobTests(StubEnvironment env) : IDisposable
{
    /// <summary>
    /// Passes the strength rules; the create test uses weaker values to check the refusals.
    /// </summary>
    private const string Password = "Str0ng!Passw0rd#1";
    /// <summary>
    /// Every provider built by Program is recorded here so Dispose can clean it up.
    /// </summary>
    private readonly List<ServiceProvider> _programs = [];
    private readonly ScriptedConsole _console = new();
    /// <summary>
    /// "T" plus eight hex digits, so volume folders under /Volumes do not collide with those of
    /// other tests.
    /// </summary>
    private readonly string _disk = "T" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _account = "user-" + Guid.NewGuid().ToString("N");

    private ServiceProvider Program(StubServer? server = null)
    {
        var program = env.CreateProgram(server ?? env.Plain);
        _programs.Add(program);
        return program;
    }

    /// <summary>
    /// Disks are locked before each provider is disposed, while the disk service can still run.
    /// Both calls block with Wait because IDisposable is synchronous.
    /// </summary>
    public void Dispose()
    {
        foreach (var p in _programs)
        {
            p.GetRequiredService<IDiskOperationService>().LockAllAsync().Wait();
            p.DisposeAsync().AsTask().Wait();
        }
    }

    /// <summary>
    /// Run on the thread pool so the test can keep feeding the console while the App blocks waiting
    /// for input.
    /// </summary>
    private static Task RunApp(IServiceProvider program) =>
        Task.Run(() => program.GetRequiredService<App>().RunAsync(CancellationToken.None));

    private static async Task<string> CreateMountedAsync(IServiceProvider program, string name)
    {
        // The error text is used as the assertion message, and the returned id is used later to
        // lock or look up the disk.
        var result = await program.GetRequiredService<IDiskOperationService>().CreateDiskAsync(name, Password);
        Assert.True(result.Success, result.Error);
        return result.DiskId!;
    }

    private async Task ExitAsync(Task app)
    {
        // Index 4 on the main menu ends the App; the 30-second wait makes a hung App fail the test
        // instead of blocking it.
        await _console.WaitForAsync("Main Menu");
        _console.Choose(4);
        await app.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task SignIn_ApprovedRegistersTheDevice_AndARestartRestoresIt()
    {
        // A new keychain per test, so no token saved by an earlier test gets restored.
        StubEnvironment.NewKeychain();
        // The count of links opened so far tells ApproveNextCodeAsync which sign-in link belongs
        // to this run.
        var seen = env.OpenedLinks().Length;
        var first = Program();
        var app = RunApp(first);
        await env.ApproveNextCodeAsync(seen, _account);
        await _console.WaitForAsync("Authorized!");
        await ExitAsync(app);
        Assert.NotNull(first.GetRequiredService<AppSession>().DeviceId);

        var restarted = RunApp(Program());
        await _console.WaitForAsync("Session restored.");
        await ExitAsync(restarted);
        // The restarted program restored the saved session without opening any new sign-in link.
        Assert.Equal(seen + 1, env.OpenedLinks().Length);
    }

    [Fact]
    public async Task SignIn_DeniedEndsWhenTheUserGivesUp()
    {
        StubEnvironment.NewKeychain();
        var seen = env.OpenedLinks().Length;
        var app = RunApp(Program());
        await env.ApproveNextCodeAsync(seen, _account, deny: true);
        await _console.WaitForAsync("Authorization denied.");
        await _console.WaitForAsync("Try signing in again?");
        _console.Type("n");
        await app.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task SignIn_AnExpiredCodeIsReplacedByANewOne()
    {
        StubEnvironment.NewKeychain();
        var seen = env.OpenedLinks().Length;
        // The ShortCodes server lets the first code expire, so the approval targets the next link,
        // which must differ from the first.
        var app = RunApp(Program(env.ShortCodes));
        await _console.WaitForAsync("Code expired. Requesting new code...");
        var second = await env.ApproveNextCodeAsync(seen + 1, _account);
        Assert.NotEqual(env.OpenedLinks()[seen], second);
        await _console.WaitForAsync("Authorized!");
        await ExitAsync(app);
    }

    [Fact]
    public async Task Disks_ListShowsMountedLockedAndNotMounted()
    {
        StubEnvironment.NewKeychain();
        var program = Program();
        await env.SignInAsync(program, _account);
        var ops = program.GetRequiredService<IDiskOperationService>();
        // Three disks: "a [1]" stays mounted, b is locked locally, and c is also locked on the
        // server through the admin endpoint; the bracketed name checks that it is printed as
        // written.
        await CreateMountedAsync(program, _disk + "a [1]");
        await ops.LockDiskAsync(await CreateMountedAsync(program, _disk + "b"));
        var locked = await CreateMountedAsync(program, _disk + "c");
        await ops.LockDiskAsync(locked);
        await env.AdminAsync(env.Plain, $"/admin/disks/{locked}/lock");

        var app = RunApp(program);
        await _console.WaitForAsync("Main Menu");
        _console.Choose(0);
        var screen = await _console.WaitForAsync("← Back");
        Assert.Contains($"{_disk}a [1]  ● Mounted", screen);
        Assert.Contains($"{_disk}b  ○ Not mounted", screen);
        Assert.Contains($"{_disk}c  ● Locked", screen);
        // Opens the first disk's menu; since it is mounted that menu offers Unmount, and the later
        // choices go back out to the main menu.
        _console.Choose(0);
        await _console.WaitForAsync($"{_disk}a [1]");
        await _console.WaitForAsync("Unmount");
        _console.Choose(2);
        await _console.WaitForAsync("← Back");
        _console.Choose(3);
        await ExitAsync(app);
    }

    [Fact]
    public async Task Create_RefusesBadPasswordsThenCreatesAndMounts_AndExitLocksIt()
    {
        StubEnvironment.NewKeychain();
        var program = Program();
        await env.SignInAsync(program, _account);
        // A mounted disk of the same name keeps its volume; the new one mounts beside it.
        await CreateMountedAsync(program, _disk);
        var app = RunApp(program);

        // Each refused password returns to the main menu, so every round starts by waiting for it.
        foreach (var (password, refusal) in new[] { ("short1!", "Must be at least 8 characters."), ("abcdefghij", "Password too weak") })
        {
            await _console.WaitForAsync("Main Menu");
            _console.Choose(1);
            _console.Type(_disk);
            _console.Type(password);
            await _console.WaitForAsync(refusal);
        }
        await _console.WaitForAsync("Main Menu");
        _console.Choose(1);
        _console.Type(_disk);
        _console.Type(Password);
        // The confirmation differs from the password, so creation is refused.
        _console.Type(Password + "x");
        await _console.WaitForAsync("Passwords do not match.");
        await _console.WaitForAsync("Main Menu");
        _console.Choose(1);
        // An empty name ends the create flow and returns to the main menu.
        _console.Type("");
        await _console.WaitForAsync("Main Menu");
        _console.Choose(1);
        _console.Type(_disk);
        _console.Type(Password);
        _console.Type(Password);
        await _console.WaitForAsync($"Disk '{_disk}' created and encrypted.");
        // The earlier disk keeps "/Volumes/<name>", and the new one with the same name is mounted
        // at "<name> 1".
        Assert.True(Directory.Exists($"/Volumes/{_disk}") && Directory.Exists($"/Volumes/{_disk} 1"));

        await ExitAsync(app);
        // Leaving the App locks both volumes and empties the session's mount list.
        Assert.False(Directory.Exists($"/Volumes/{_disk}") || Directory.Exists($"/Volumes/{_disk} 1"));
        Assert.Equal(0, program.GetRequiredService<AppSession>().MountCount);
    }

    [Fact]
    public async Task Unlock_WrongPasswordRefused_RightOneMountsAndReveals_ThenUnmount()
    {
        StubEnvironment.NewKeychain();
        var program = Program();
        await env.SignInAsync(program, _account);
        await program.GetRequiredService<IDiskOperationService>().LockDiskAsync(await CreateMountedAsync(program, _disk));
        var app = RunApp(program);

        await _console.WaitForAsync("Main Menu");
        _console.Choose(0);
        await _console.WaitForAsync("← Back");
        // Picks the locked disk and then its unlock entry; the same two choices are repeated after
        // the wrong password is refused.
        _console.Choose(0);
        _console.Choose(0);
        _console.Type("Wrong-Passw0rd!");
        await _console.WaitForAsync("Invalid disk password");
        await _console.WaitForAsync("← Back");
        _console.Choose(0);
        _console.Choose(0);
        _console.Type(Password);
        await _console.WaitForAsync($"{_disk} mounted.");
        // A successful unlock also opens the volume in the file manager.
        Assert.True(await env.WasOpenedAsync($"/Volumes/{_disk}"));
        Assert.True(Directory.Exists($"/Volumes/{_disk}"));

        await _console.WaitForAsync("● Mounted");
        _console.Choose(0);
        _console.Choose(0);
        // Unmounting asks for confirmation, answered "y".
        _console.Type("y");
        await _console.WaitForAsync($"{_disk} unmounted.");
        Assert.False(Directory.Exists($"/Volumes/{_disk}"));
        await _console.WaitForAsync("← Back");
        _console.Choose(1);
        await ExitAsync(app);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Delete_ConfirmedByEmailedCodeOrTwoFactorCode_RemovesTheImage(bool twoFactor)
    {
        StubEnvironment.NewKeychain();
        // The TwoFactor server asks for a TOTP code; the plain one emails a code.
        var server = twoFactor ? env.TwoFactor : env.Plain;
        var program = Program(server);
        await env.SignInAsync(program, _account);
        var diskId = await CreateMountedAsync(program, _disk);
        var app = RunApp(program);

        await _console.WaitForAsync("Main Menu");
        _console.Choose(0);
        await _console.WaitForAsync("← Back");
        _console.Choose(0);
        _console.Choose(1);
        _console.Type("y");
        _console.Type("account-pass");
        if (twoFactor)
        {
            await _console.WaitForAsync("2FA code");
            _console.Type(env.Totp());
        }
        else
        {
            await _console.WaitForAsync("A confirmation code has been sent to your email.");
            // The six-digit code is read from the server's output line for this disk's deletion.
            _console.Type(await server.WaitForLineAsync(new Regex($"deleting '{_disk}': (\\d{{6}})")));
        }
        await _console.WaitForAsync($"Disk '{_disk}' deleted.");
        // No image slots remain for the disk id, so the image itself is gone and not just
        // unmounted.
        Assert.Empty(program.GetRequiredService<IDiskDiscoveryService>().FindSlots(diskId));
        Assert.False(Directory.Exists($"/Volumes/{_disk}"));
        await ExitAsync(app);
    }

    [Fact]
    public async Task Status_ShowsTheConnectionAndMountedDisks()
    {
        StubEnvironment.NewKeychain();
        var program = Program();
        await env.SignInAsync(program, _account);
        await CreateMountedAsync(program, _disk);
        var app = RunApp(program);

        await _console.WaitForAsync("Main Menu");
        // Index 2 on the main menu is the status screen.
        _console.Choose(2);
        var screen = await _console.WaitForAsync("← Back");
        Assert.Contains("Connection: Connected", screen);
        Assert.Contains("Mounted disks: 1", screen);
        Assert.Contains($"● {_disk}", screen);
        _console.Choose(0);
        await ExitAsync(app);
    }

    [Fact]
    public async Task SignOut_LocksWhatIsMountedAndReturnsToSignIn()
    {
        var keychain = StubEnvironment.NewKeychain();
        var program = Program();
        await env.SignInAsync(program, _account);
        // Kept so the test can check, after sign-out, that the server no longer accepts this
        // token.
        var token = program.GetRequiredService<AppSession>().BearerToken;
        await CreateMountedAsync(program, _disk);
        var seen = env.OpenedLinks().Length;
        var app = RunApp(program);

        await _console.WaitForAsync("Main Menu");
        _console.Choose(3);
        await _console.WaitForAsync("Signed out.");
        Assert.False(Directory.Exists($"/Volumes/{_disk}"));
        // The stored token file is removed from the keychain folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(keychain, "VallaDor.Desktop"), "token.dat"));
        using var request = new HttpRequestMessage(HttpMethod.Get, env.Plain.BaseUrl + "/api/v1/disks");
        request.Headers.Authorization = new("Bearer", token);
        // A direct request with the old token gets 401, so sign-out also revoked the token on the
        // server.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await env.Browser.SendAsync(request)).StatusCode);

        // After sign-out the App starts a new sign-in, which opens the next link; denying it and
        // declining a retry ends the App.
        await env.ApproveNextCodeAsync(seen, _account, deny: true);
        await _console.WaitForAsync("Try signing in again?");
        _console.Type("n");
        await app.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task RevokedToken_SendsTheUserBackToSignIn()
    {
        StubEnvironment.NewKeychain();
        var program = Program();
        await env.SignInAsync(program, _account);
        var token = program.GetRequiredService<AppSession>().BearerToken!;
        var seen = env.OpenedLinks().Length;
        var app = RunApp(program);
        await _console.WaitForAsync("Main Menu");
        // Raised after the App's own handler has recorded the expiry.
        var expired = new TaskCompletionSource();
        // Subscribed after the App is running, so this handler runs after the App's own.
        program.GetRequiredService<WebSocketHandler>().AuthExpired += () => expired.TrySetResult();
        await env.AdminAsync(env.Plain, "/admin/tokens/revoke?token=" + token);
        await expired.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Opening status and going back makes the App act on the recorded expiry and show its
        // message.
        _console.Choose(2);
        _console.Choose(0);
        await _console.WaitForAsync("Session expired. Please sign in again.");
        await env.ApproveNextCodeAsync(seen, _account);
        await _console.WaitForAsync("Authorized!");
        await ExitAsync(app);
    }
}
