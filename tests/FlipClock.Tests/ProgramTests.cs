/*
 * Starts FlipClock.exe from the test output folder as real processes with redirected console
 * streams, and checks the hand-off through their output lines and exit codes. Line waits at most
 * sixty seconds for each read. End runs from finally and kills and disposes whatever was started,
 * so a failed assertion leaves no process running.
 */
using System.Diagnostics;
using Xunit;

namespace FlipClock.Tests;

// Async for the reason given in SingleInstanceTests.
public class ProgramTests
{
    private static Process Launch(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FlipClock.exe"), args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        return Process.Start(start)!;
    }

    private static Task<string?> Line(Process process) =>
        process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));

    private static void End(Process? process)
    {
        if (process is null) return;
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }

    [Fact]
    public async Task SecondLaunchHandsItsArgumentsToTheFirstAndTheNextLaunchAfterItIsFirst()
    {
        Process? first = null, second = null, third = null;
        try
        {
            first = Launch();
            Assert.StartsWith("FlipClock is running", await Line(first));
            second = Launch("one", "two");
            Assert.True(second.WaitForExit(30000));
            Assert.Equal(0, second.ExitCode);
            Assert.Equal("Arguments: one two", await Line(first));
            // An empty input line ends the first process's ReadLine, so it exits with 0 and
            // releases its claim, which lets the third launch become first.
            first.StandardInput.WriteLine();
            Assert.True(first.WaitForExit(30000));
            Assert.Equal(0, first.ExitCode);
            third = Launch();
            Assert.StartsWith("FlipClock is running", await Line(third));
        }
        finally
        {
            End(first);
            End(second);
            End(third);
        }
    }
}
