using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace VallaDor.Desktop.Tests.Program;

/// <summary>
/// A terminal for the CLI: keys typed by the test are read by its prompts, and what it printed can
/// be waited for, in order.
/// </summary>
public sealed partial class ScriptedConsole : IAnsiConsole, IAnsiConsoleInput
{
    private readonly StringWriter _writer = new();
    private readonly TextWriter _out;
    private readonly IAnsiConsole _inner;
    private readonly BlockingCollection<ConsoleKeyInfo> _keys = new();
    private int _seen;

    public ScriptedConsole()
    {
        _out = TextWriter.Synchronized(_writer);
        _inner = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.Yes,
            ColorSystem = ColorSystemSupport.NoColors,
            Interactive = InteractionSupport.Yes,
            Out = new AnsiConsoleOutput(_out),
        });
        _inner.Profile.Width = 160;
        AnsiConsole.Console = this;
    }

    public Profile Profile => _inner.Profile;
    public IAnsiConsoleCursor Cursor => _inner.Cursor;
    public IAnsiConsoleInput Input => this;
    public IExclusivityMode ExclusivityMode => _inner.ExclusivityMode;
    public RenderPipeline Pipeline => _inner.Pipeline;
    public void Clear(bool home) => _inner.Clear(home);
    public void Write(IRenderable renderable) => _inner.Write(renderable);
    public void WriteAnsi(Action<AnsiWriter> action) => _inner.WriteAnsi(action);

    public bool IsKeyAvailable() => _keys.Count > 0;
    public ConsoleKeyInfo? ReadKey(bool intercept) => _keys.Take();
    public Task<ConsoleKeyInfo?> ReadKeyAsync(bool intercept, CancellationToken ct) =>
        Task.Run(() => (ConsoleKeyInfo?)_keys.Take(ct), ct);

    /// <summary>Everything printed so far, without escape sequences.</summary>
    public string Text
    {
        // The synchronized writer locks on itself, so reading under that lock never sees a half write.
        get { lock (_out) return Escapes().Replace(_writer.ToString(), ""); }
    }

    public void Type(string text)
    {
        foreach (var c in text) _keys.Add(new ConsoleKeyInfo(c, (ConsoleKey)char.ToUpperInvariant(c), false, false, false));
        _keys.Add(new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false));
    }

    /// <summary>Picks the item at this position in a selection prompt.</summary>
    public void Choose(int index)
    {
        for (var i = 0; i < index; i++) _keys.Add(new ConsoleKeyInfo('\0', ConsoleKey.DownArrow, false, false, false));
        _keys.Add(new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false));
    }

    /// <summary>Waits until the text appears after what earlier waits matched.</summary>
    public async Task<string> WaitForAsync(string text, int seconds = 30)
    {
        for (var i = 0; i < seconds * 20; i++)
        {
            var all = Text;
            var at = all.IndexOf(text, _seen, StringComparison.Ordinal);
            if (at >= 0)
            {
                _seen = at + text.Length;
                return all;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException($"Never printed '{text}'. Output:\n{Text[_seen..]}");
    }

    [GeneratedRegex(@"\x1b\[[0-9;?]*[A-Za-z]|\x1b\][^\x07]*\x07")]
    private static partial Regex Escapes();
}
