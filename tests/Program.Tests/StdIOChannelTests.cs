using BRIVIREN.StdIOControl;

namespace Program.Tests;

public class StdIOChannelTests : IDisposable
{
    // The child: echoes each line, answers nothing to "silent", answers "twice" twice in one write, and dies with an error
    // line on "die".
    const string Script = "#!/bin/sh\nwhile read -r line; do\n  case \"$line\" in\n    silent) ;;\n    twice) printf '%s\\n%s\\n' \"$line\" \"$line\" ;;\n    die) echo \"cannot go on\" >&2; exit 3 ;;\n    *) echo \"$line\" ;;\n  esac\ndone\n";
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A fresh name per instance, so tests running side by side never share or delete each other's
    /// script.
    /// </summary>
    readonly string _child = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n") + ".sh");

    public StdIOChannelTests()
    {
        File.WriteAllText(_child, Script);
        // The channel runs the script file directly, so on Unix it needs the execute bit; the
        // first line then hands it to /bin/sh.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_child, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose() => File.Delete(_child);

    [UnixFact]
    public async Task EachLineGetsItsOwnAnswer()
    {
        using var channel = new StdIOChannel(_child);
        Assert.Equal("one", await channel.SendLine("one", Wait));
        Assert.Equal("two", await channel.SendLine("two", Wait));
        // A caller that resumes late, as a busy UI thread does, is still waiting when the second line of a double answer
        // comes; that line finds no request left to complete.
        var outer = SynchronizationContext.Current;
        // Set only around the call, so that SendLine's internal awaits capture LateContext. The
        // outer context is restored before this test awaits.
        SynchronizationContext.SetSynchronizationContext(new LateContext());
        Task<string> twice = channel.SendLine("twice", Wait);
        SynchronizationContext.SetSynchronizationContext(outer);
        Assert.Equal("twice", await twice);
        Assert.Equal("three", await channel.SendLine("three", Wait));
        // An embedded newline would reach the child as two lines and get two answers, so the
        // request is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => channel.SendLine("a\nb", Wait));
    }

    [UnixFact]
    public async Task ATimeoutFailsTheRequestAndAFreshProcessTakesTheNext()
    {
        using var channel = new StdIOChannel(_child);
        await Assert.ThrowsAsync<TimeoutException>(() => channel.SendLine("silent", TimeSpan.FromMilliseconds(300)));
        Assert.Equal("after", await channel.SendLine("after", Wait));
    }

    [UnixFact]
    public async Task ADeathCarriesTheErrorOutputAndTheNextLineRestarts()
    {
        using var channel = new StdIOChannel(_child);
        var died = await Assert.ThrowsAsync<SubProcessDiedException>(() => channel.SendLine("die", Wait));
        Assert.Contains("cannot go on", died.StdError);
        Assert.Equal("again", await channel.SendLine("again", Wait));
    }

    /// <summary>
    /// Runs what is posted to it half a second late.
    /// </summary>
    sealed class LateContext : SynchronizationContext
    {
        /// <summary>
        /// A 500 ms delay, long enough for the second "twice" line to arrive while the caller is
        /// still pending.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => Task.Delay(500).ContinueWith(_ => d(state));
    }
}

/// <summary>
/// The child above is a shell script.
/// </summary>
public sealed class UnixFactAttribute : FactAttribute
{
    public UnixFactAttribute()
    {
        // Setting Skip in the constructor makes xUnit report every such test as skipped on
        // Windows.
        if (OperatingSystem.IsWindows()) Skip = "Needs /bin/sh";
    }
}
