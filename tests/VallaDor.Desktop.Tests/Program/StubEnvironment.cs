/*
 * Shared setup for every test in the Program collection: once for the whole collection, it starts
 * three stub servers as dotnet child processes, trusts their certificates and puts stubs/bin first
 * on PATH. Process-wide environment changes go through SetEnv, so managed code, native code and
 * later child processes all see them. StubServer collects each server's output lines for
 * WaitForLineAsync. Further helpers build program service providers, sign them in through the
 * device-code flow, approve sign-in links the program opened, call admin endpoints and compute
 * TOTP codes from the two-factor server's secret.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VallaDor.Desktop.Core.Configuration;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Core.State;

namespace VallaDor.Desktop.Tests.Program;

/// <summary>
/// Tests in this collection share one StubEnvironment and run one at a time, because they change
/// process-wide variables such as SECURITY_STUB_DIR and mount under the same /Volumes.
/// </summary>
[CollectionDefinition("Program", DisableParallelization = true)]
public sealed class ProgramCollection : ICollectionFixture<StubEnvironment>;

/// <summary>One running stub server and what it printed.</summary>
public sealed class StubServer(Process process, int port)
{
    /// <summary>
    /// Filled from the process's output event on another thread while tests read it, hence a
    /// concurrent queue.
    /// </summary>
    public readonly ConcurrentQueue<string> Lines = new();
    public Process Process { get; } = process;
    public int Port { get; } = port;
    public string BaseUrl => $"https://localhost:{Port}";

    /// <summary>
    /// Scans every line so far, skips the first skip matches and returns capture group 1, so each
    /// pattern needs a group. 200 polls of 50 ms allow about 10 s before TimeoutException.
    /// </summary>
    public async Task<string> WaitForLineAsync(Regex pattern, int skip = 0)
    {
        for (var i = 0; i < 200; i++)
        {
            var match = Lines.Select(l => pattern.Match(l)).Where(m => m.Success).Skip(skip).FirstOrDefault();
            if (match is not null) return match.Groups[1].Value;
            await Task.Delay(50);
        }
        throw new TimeoutException("Server never printed " + pattern);
    }
}

/// <summary>
/// Starts the stub servers the program's jobs run against (plain, two-factor, and one whose sign-in
/// codes expire in five seconds, time enough to approve one before a poll finds it expired),
/// trusts their certificates, and puts stubs/bin first on PATH.
/// </summary>
public sealed class StubEnvironment : IAsyncLifetime
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Release when the test binaries sit under a /Release/ path, otherwise Debug; the program and
    /// the server are looked up in the same configuration.
    /// </summary>
    public static readonly string Configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
    public static readonly string ProgramPath = Path.Combine(Root, "001_VallaDorDesktop", "bin", Configuration, "net10.0", "VallaDor.Desktop");
    /// <summary>
    /// Unique per fixture; SetEnv hands it to processes as XDG_OPEN_LOG, and OpenedLinks reads it
    /// one link per line.
    /// </summary>
    public readonly string XdgOpenLog = Path.Combine(Path.GetTempPath(), $"xdg-open-{Guid.NewGuid():N}.log");
    public StubServer Plain { get; private set; } = null!;
    public StubServer TwoFactor { get; private set; } = null!;
    public StubServer ShortCodes { get; private set; } = null!;
    public byte[] TotpSecret { get; private set; } = [];
    public HttpClient Browser { get; } = new();

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnv(string name, string value, int overwrite);

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "VallaDor.Desktop.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public static void SetEnv(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        // On Unix, Environment.SetEnvironmentVariable updates only .NET's own copy; setenv with
        // overwrite 1 also writes the C environment that native libraries read.
        SetNativeEnv(name, value, 1);
    }

    public async Task InitializeAsync()
    {
        // As Program.Main does before anything else, so the update service can locate the app.
        Velopack.VelopackApp.Build().Run();
        // Prepended, so a tool in stubs/bin wins over a system tool of the same name.
        SetEnv("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        SetEnv("XDG_OPEN_LOG", XdgOpenLog);
        Plain = await StartAsync();
        // Servers start one after another, and each StartAsync returns only after its server
        // printed its Certificate line.
        TwoFactor = await StartAsync("--TwoFactor", "true");
        ShortCodes = await StartAsync("--CodeLifetimeSeconds", "5");
        var secret = await TwoFactor.WaitForLineAsync(new Regex("TOTP secret ([A-Z2-7]+)"));
        // The secret is printed in Base32 and decoded to raw key bytes for Totp.
        TotpSecret = Base32Decode(secret);

        // The three certificates go in one bundle, trusted before the first TLS connection is made.
        var bundle = Path.Combine(Path.GetTempPath(), $"vallador-stubs-{Guid.NewGuid():N}.pem");
        // Each server wrote its certificate to the per-port path passed as --CertPath; the three
        // are concatenated in Plain, TwoFactor, ShortCodes order.
        await File.WriteAllTextAsync(bundle, string.Concat(new[] { Plain, TwoFactor, ShortCodes }.Select(s => File.ReadAllText(CertPath(s.Port)))));
        SetEnv("SSL_CERT_FILE", bundle);
    }

    private static string CertPath(int port) => Path.Combine(Path.GetTempPath(), $"vallador-stub-{port}.pem");

    private static async Task<StubServer> StartAsync(params string[] settings)
    {
        // Binding to port 0 lets the OS pick a free loopback port, which is read and then released
        // for the server to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var dll = Path.Combine(Root, "stubs", "server", "bin", Configuration, "net10.0", "VallaDor.StubServer.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Fixed arguments come first, then the caller's settings, e.g. --TwoFactor true; every
        // server gets --Interval 1.
        foreach (var arg in new[] { dll, "--Port", port.ToString(), "--CertPath", CertPath(port), "--Interval", "1" }.Concat(settings))
            psi.ArgumentList.Add(arg);
        var server = new StubServer(Process.Start(psi)!, port);
        server.Process.OutputDataReceived += (_, e) => { if (e.Data is not null) server.Lines.Enqueue(e.Data); };
        server.Process.BeginOutputReadLine();
        // InitializeAsync reads the certificate file only after this line has been seen.
        await server.WaitForLineAsync(new Regex("^(Certificate)"));
        return server;
    }

    public Task DisposeAsync()
    {
        foreach (var s in new[] { Plain, TwoFactor, ShortCodes })
            if (s is { Process.HasExited: false }) s.Process.Kill();
        return Task.CompletedTask;
    }

    /// <summary>The program's services, set up as AppBootstrapper does, against one stub server.</summary>
    public ServiceProvider CreateProgram(StubServer server)
    {
        // Two retries with no delay between them.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["VallaDor:Retry:MaxRetries"] = "2",
            ["VallaDor:Retry:RetryDelaySeconds"] = "0",
        }).Build();
        // Points the program at one server's HTTPS and WSS endpoints on its port, with a
        // one-second heartbeat and reconnect waits capped at two seconds.
        var opts = new VallaDorOptions
        {
            ApiBaseUrl = server.BaseUrl,
            WsBaseUrl = $"wss://localhost:{server.Port}",
            UpdateBaseUrl = server.BaseUrl + "/updates",
            HeartbeatIntervalSeconds = 1,
            WsReconnectMaxSeconds = 2,
            RsaKeySize = 2048,
        };
        return AppBootstrapper.CreateServices(opts, config).BuildServiceProvider();
    }

    /// <summary>A fresh keychain, so each test starts as a new user of this machine.</summary>
    public static string NewKeychain()
    {
        var dir = Directory.CreateTempSubdirectory("keychain-").FullName;
        // Set process-wide, so any program created afterwards, in process or as a child, sees this
        // directory in SECURITY_STUB_DIR.
        SetEnv("SECURITY_STUB_DIR", dir);
        return dir;
    }

    /// <summary>
    /// A missing file means nothing has been opened yet.
    /// </summary>
    public string[] OpenedLinks() => File.Exists(XdgOpenLog) ? File.ReadAllLines(XdgOpenLog) : [];

    /// <summary>Whether the program asked the desktop to open this, within a few seconds.</summary>
    public async Task<bool> WasOpenedAsync(string target)
    {
        // 100 polls of 50 ms, about 5 s.
        for (var i = 0; i < 100 && !OpenedLinks().Contains(target); i++) await Task.Delay(50);
        return OpenedLinks().Contains(target);
    }

    /// <summary>
    /// Waits for the program to open a new sign-in link, then approves it for the account (or denies
    /// it) as the browser would.
    /// </summary>
    public async Task<string> ApproveNextCodeAsync(int seenLinks, string account, bool deny = false)
    {
        // seenLinks is how many links were logged before; the loop waits up to about 10 s for one
        // more, then takes the link at that index, the first new one.
        for (var i = 0; i < 200 && OpenedLinks().Length <= seenLinks; i++) await Task.Delay(50);
        var link = OpenedLinks()[seenLinks];
        // The link already carries a query string, so the answer is appended with &: either
        // deny=true or the account to approve for.
        var response = await Browser.GetAsync(link + (deny ? "&deny=true" : "&account=" + account));
        response.EnsureSuccessStatusCode();
        return link;
    }

    /// <summary>Signs the program's session in and registers the device, as the CLI's sign-in does.</summary>
    public async Task SignInAsync(IServiceProvider program, string account)
    {
        await program.GetRequiredService<IIdentityService>().InitializeAsync();
        // Identity is initialized first, then the session is moved to SignedOut before a device
        // code is requested.
        program.GetRequiredService<AppSession>().TransitionTo(AppState.SignedOut);
        var api = program.GetRequiredService<IApiClient>();
        var code = await api.RequestDeviceCodeAsync();
        await Browser.GetAsync(code.VerificationUriComplete + "&account=" + account);
        // Polled only once, a little over a second after approval, so the token must be ready by
        // then.
        await Task.Delay(1100);
        var token = await api.PollDeviceTokenAsync(code.DeviceCode);
        var sessions = program.GetRequiredService<ISessionService>();
        await sessions.SaveTokenAsync(token.AccessToken!);
        // Device registration must succeed for the sign-in to count.
        Assert.True(await sessions.RegisterDeviceAsync());
    }

    public Task<HttpResponseMessage> AdminAsync(StubServer server, string path) =>
        Browser.PostAsync(server.BaseUrl + path, null);

    public string Totp()
    {
        // Time step: Unix seconds divided by 30, as an 8-byte counter, reversed to big-endian on
        // little-endian machines.
        var counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = System.Security.Cryptography.HMACSHA1.HashData(TotpSecret, counter);
        // The low four bits of the last hash byte choose an offset from 0 to 15; the four bytes
        // from there, with the top bit cleared, form a 31-bit number.
        var o = hash[^1] & 0x0f;
        var value = ((hash[o] & 0x7f) << 24) | (hash[o + 1] << 16) | (hash[o + 2] << 8) | hash[o + 3];
        // Keeps the last six decimal digits, zero-padded, so 1234 becomes 001234.
        return (value % 1_000_000).ToString("D6");
    }

    private static byte[] Base32Decode(string text)
    {
        // Each Base32 letter becomes its 5-bit index in the alphabet, e.g. 'C' is 2, written
        // 00010, and all the bits are concatenated.
        var bits = string.Concat(text.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // Every full 8 bits make one byte and leftover bits are dropped, so 16 letters, 80 bits,
        // give 10 bytes.
        return Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
    }
}
