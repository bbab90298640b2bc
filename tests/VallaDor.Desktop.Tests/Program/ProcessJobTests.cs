/*
 * Runs the program's executable, sleep, script and the hdiutil found first on PATH as child
 * processes, then judges each job by whether folders under /Volumes appear or vanish. Start
 * launches a child pointed at the plain stub server and pumps its standard output into one shared
 * buffer, which Printed and the prompt loops search under a lock. Dispose kills the process tree
 * of every child still running, which also reaches the CLI that script starts beneath itself.
 * Volume and disk names carry a per-instance random suffix, so separate tests get separate mount
 * points.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using VallaDor.Desktop.Core.Interfaces;
using VallaDor.Desktop.Infrastructure.Platform.MacOS;
using VallaDor.Desktop.Infrastructure.Storage;

namespace VallaDor.Desktop.Tests.Program;

/// <summary>
/// The program's own process jobs, run from its executable: the watchdog, orphan cleanup after a
/// crash, and unmounting on SIGTERM and Ctrl+C.
/// </summary>
[Collection("Program")]
public sealed class ProcessJobTests(StubEnvironment env) : IDisposable
{
    private const string Password = "Str0ng!Passw0rd#1";
    /// <summary>
    /// Eight hex characters of a new GUID, giving names such as P3f9a0c1b for volumes and disks.
    /// </summary>
    private readonly string _name = "P" + Guid.NewGuid().ToString("N")[..8];
    private readonly List<Process> _processes = [];
    /// <summary>
    /// Filled by every reader task that Start launches, so all access goes through lock(_output).
    /// </summary>
    private readonly System.Text.StringBuilder _output = new();

    public void Dispose()
    {
        // Killing the whole tree also takes down what a child launched, such as the CLI running
        // under script.
        foreach (var p in _processes.Where(p => !p.HasExited)) p.Kill(entireProcessTree: true);
    }

    private Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Both URLs are handed over through the environment, so the child talks to the fixture's
        // plain server on its dynamically chosen port.
        psi.Environment["VALLADOR_VallaDor__ApiBaseUrl"] = env.Plain.BaseUrl;
        psi.Environment["VALLADOR_VallaDor__WsBaseUrl"] = $"wss://localhost:{env.Plain.Port}";
        var process = Process.Start(psi)!;
        // Read as it comes: a prompt's last line has no line break until the user answers.
        _ = Task.Run(async () =>
        {
            var buffer = new char[4096];
            int read;
            // ReadAsync returns 0 only at end of stream, when the child closes its output, which
            // ends the reader task.
            while ((read = await process.StandardOutput.ReadAsync(buffer)) > 0)
                lock (_output) _output.Append(buffer, 0, read);
        });
        _processes.Add(process);
        return process;
    }

    /// <summary>An attached image of the hdiutil stand-in; returns its mount point.</summary>
    private static async Task<(string Image, string Volume)> AttachedImageAsync(string name)
    {
        var image = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".sparsebundle");
        foreach (var verb in new[] { "create", "attach" })
        {
            // Create must finish before attach; exit codes are not checked, because the
            // Directory.Exists assert below catches a failed pair.
            var p = Process.Start("hdiutil", verb == "create" ? ["create", "-volname", name, image] : ["attach", image])!;
            await p.WaitForExitAsync();
        }
        // The mount point follows the -volname given at create.
        Assert.True(Directory.Exists("/Volumes/" + name));
        return (image, "/Volumes/" + name);
    }

    private bool Printed(string text)
    {
        lock (_output) return _output.ToString().Contains(text);
    }

    /// <summary>
    /// Polls every 50 ms, seconds × 20 times: the default 20 gives 400 polls, about 20 s. The
    /// condition is then asserted once more, so a success after the last check still passes.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var i = 0; i < seconds * 20 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Watchdog_UnmountsWhenItsParentDies()
    {
        var (_, a) = await AttachedImageAsync(_name + "a");
        var (_, b) = await AttachedImageAsync(_name + "b");
        // A plain sleep serves as the parent whose death the watchdog must notice; killing it is
        // the trigger.
        var parent = Start("sleep", "60");
        // Both mount points go in one --mounts argument, separated by '|'.
        var watchdog = Start(StubEnvironment.ProgramPath, "--watchdog", "--parent-pid", parent.Id.ToString(), "--mounts", $"{a}|{b}");
        await Task.Delay(1000);
        // A second later both the mount and the watchdog must still be there, so nothing is
        // unmounted while the parent lives.
        Assert.True(Directory.Exists(a) && !watchdog.HasExited);

        parent.Kill();
        // WaitAsync throws TimeoutException if the watchdog hasn't exited within 15 s.
        await watchdog.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        Assert.False(Directory.Exists(a) || Directory.Exists(b));
    }

    [Fact]
    public async Task StartAfterACrash_UnmountsTheOrphansInTheMountStore()
    {
        // A fresh keychain directory, inherited by the program started below, so the mount store
        // holds only the entry saved here.
        StubEnvironment.NewKeychain();
        var (image, volume) = await AttachedImageAsync(_name);
        var store = new ActiveMountsStore(new KeychainSecureStorage(), NullLogger<ActiveMountsStore>.Instance);
        // Records the attached image as a crashed run would have left it: image path mapped to
        // mount point.
        await store.SaveAsync(new Dictionary<string, string> { [image] = volume });

        Start(StubEnvironment.ProgramPath, "--cli");
        await Until(() => !Directory.Exists(volume));
        // Cleanup must also clear the stored record, not just unmount the volume.
        await Until(() => !store.ExistsAsync().Result);
    }

    /// <summary>The detach that the orphan cleanup and every lock run, by image path.</summary>
    [Fact]
    public async Task Detach_TakesTheImagesOwnMount_NotOneWhosePathStartsWithIt()
    {
        // disk is a prefix of disk2, so matching mounts by path prefix would pick the wrong
        // volume.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var hdiutil = new HdiutilDiskService(NullLogger<HdiutilDiskService>.Instance);
        // The longer path's volume is listed first.
        Assert.True((await hdiutil.CreateAsync(Path.Combine(dir, "disk2"), volumeLabel: _name + "a")).Success);
        Assert.True((await hdiutil.CreateAsync(Path.Combine(dir, "disk"), volumeLabel: _name + "b")).Success);

        // Detaching disk must remove only volume b and leave disk2's volume a mounted.
        Assert.True((await hdiutil.DetachAsync(Path.Combine(dir, "disk"))).Success);
        Assert.True(Directory.Exists($"/Volumes/{_name}a"));
        Assert.False(Directory.Exists($"/Volumes/{_name}b"));
        // Removes the remaining volume so it does not outlive the test.
        await hdiutil.DetachAsync(Path.Combine(dir, "disk2"));
    }

    [Theory]
    [InlineData("SIGTERM")]
    [InlineData("Ctrl+C")]
    public async Task Signals_UnmountBeforeTheProcessEnds(string signal)
    {
        StubEnvironment.NewKeychain();
        // An in-process copy of the program signs in a new account, then creates and locks the
        // disk, so the CLI later finds exactly one locked disk.
        await using (var setup = env.CreateProgram(env.Plain))
        {
            await env.SignInAsync(setup, "user-" + Guid.NewGuid().ToString("N"));
            var ops = setup.GetRequiredService<IDiskOperationService>();
            await ops.LockDiskAsync((await ops.CreateDiskAsync(_name, Password)).DiskId!);
        }

        // A terminal for the CLI: Disks, the disk, Unlock, then its password, each at its prompt.
        var terminal = Start("script", "-qfec", $"exec '{StubEnvironment.ProgramPath}' --cli", "/dev/null");
        foreach (var (prompt, keys) in new[] { ("Exit", "\r"), ("Back", "\r"), ("Cancel", "\r"), ("Disk password", Password + "\r") })
        {
            // Up to 1200 polls of 50 ms, about a minute, for each prompt text.
            for (var i = 0; i < 1200 && !Printed(prompt); i++) await Task.Delay(50);
            Assert.True(Printed(prompt), _output.ToString());
            // The prompt reads keys only once it has drawn itself.
            await Task.Delay(1000);
            await terminal.StandardInput.WriteAsync(keys);
            await terminal.StandardInput.FlushAsync();
        }
        // The CLI says so only once the mount is recorded in the session, which is what a signal unmounts.
        await Until(() => Printed(_name + " mounted."));
        Assert.True(Directory.Exists("/Volumes/" + _name));
        // The CLI runs as a child of script, so its pid comes from pgrep, where -n takes the
        // newest process whose full command line matches.
        var pgrep = Process.Start(new ProcessStartInfo("pgrep", ["-n", "-f", StubEnvironment.ProgramPath + " --cli"]) { RedirectStandardOutput = true })!;
        var program = Process.GetProcessById(int.Parse(await pgrep.StandardOutput.ReadToEndAsync()));

        if (signal == "SIGTERM")
        {
            // kill -TERM signals the program itself, not script.
            Process.Start("kill", ["-TERM", program.Id.ToString()])!.WaitForExit();
            await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
            Assert.False(Directory.Exists("/Volumes/" + _name));
        }
        else
        {
            // \x03 is the byte Ctrl+C produces, written into the terminal that the CLI reads.
            await terminal.StandardInput.WriteAsync("\x03");
            await terminal.StandardInput.FlushAsync();
            // The volume must vanish while the program is still running; only after that is the
            // exit forced.
            await Until(() => !Directory.Exists("/Volumes/" + _name));
            // A second Ctrl+C forces the exit.
            await terminal.StandardInput.WriteAsync("\x03");
            await terminal.StandardInput.FlushAsync();
            await program.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
        }
    }
}
