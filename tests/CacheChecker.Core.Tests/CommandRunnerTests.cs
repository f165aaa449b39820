/*
 * Runs /bin/sh through CommandRunner.Run. The result pairs the exit code with stdout followed by
 * stderr, joined by a newline with trailing newlines dropped. A token cancelled after 200 ms stops
 * a 30-second sleep.
 */
using CacheChecker.Core.Services;

namespace CacheChecker.Core.Tests;

public sealed class CommandRunnerTests
{
    [Fact]
    public void RunReturnsTheExitCodeWithStdoutThenStderr() =>
        Assert.Equal((3, "hi\nerr"),
            CommandRunner.Run("/bin/sh", "-c \"echo err >&2; echo hi; exit 3\"", CancellationToken.None));

    [Fact]
    public void RunStopsTheCommandWhenCancelled()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        Assert.ThrowsAny<OperationCanceledException>(() => CommandRunner.Run("/bin/sh", "-c \"sleep 30\"", cts.Token));
    }
}
