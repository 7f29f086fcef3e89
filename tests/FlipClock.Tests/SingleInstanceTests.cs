/*
 * Runs SingleInstance inside the test process by claiming one name twice: the first claim stands
 * in for the running instance and the second for a later launch. Listen delivers into a
 * BlockingCollection, and Next takes one delivery, failing the test if none comes within thirty
 * seconds. Each test claims its own name so the tests do not collide.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using Xunit;

namespace FlipClock.Tests;

// Tests are async: under Wine, a failure thrown out of a synchronous test hangs the next test.
public class SingleInstanceTests
{
    private static string[] Next(BlockingCollection<string[]> received)
    {
        Assert.True(received.TryTake(out var args, TimeSpan.FromSeconds(30)));
        return args;
    }

    [Fact]
    public async Task ArgumentsWithANewlineAreDroppedAndAnOversizedMessageArrivesEmpty()
    {
        var received = new BlockingCollection<string[]>();
        using var first = SingleInstance.Claim("FlipClock.Tests.Message");
        first.Listen(received.Add);
        using var second = SingleInstance.Claim("FlipClock.Tests.Message");
        Assert.True(second.SendToFirst(["a", "b\nc", "d"]));
        // Only the argument holding a newline is dropped, and a and d still arrive in their
        // original order.
        Assert.Equal(["a", "d"], Next(received));
        Assert.True(second.SendToFirst([new string('x', 4097)]));
        Assert.Empty(Next(received));
    }

    [Fact]
    public async Task ASilentClientIsCutOffAndListeningGoesOn()
    {
        var received = new BlockingCollection<string[]>();
        using var first = SingleInstance.Claim("FlipClock.Tests.Silent");
        first.Listen(received.Add);
        // The test relies on the pipe name being the claim name, the user's SID and the session
        // id, so this client connects straight to the listener.
        var pipe = "FlipClock.Tests.Silent." + WindowsIdentity.GetCurrent().User!.Value + "." +
                   System.Diagnostics.Process.GetCurrentProcess().SessionId;
        using var silent = new NamedPipeClientStream(".", pipe, PipeDirection.Out, PipeOptions.CurrentUserOnly);
        silent.Connect(5000);
        // Wine's pipe client does not wait out a busy pipe, so the hand-off starts after the cut-off.
        await Task.Delay(3000, TestContext.Current.CancellationToken);
        using var second = SingleInstance.Claim("FlipClock.Tests.Silent");
        Assert.True(second.SendToFirst(["after"]));
        Assert.Equal(["after"], Next(received));
    }

    [Fact]
    public async Task SendToFirstFailsWhenTheFirstIsNotListening()
    {
        using var first = SingleInstance.Claim("FlipClock.Tests.Deaf");
        using var second = SingleInstance.Claim("FlipClock.Tests.Deaf");
        // Nothing listens on first, so the arguments cannot be delivered and SendToFirst returns
        // false.
        Assert.False(second.SendToFirst(["lost"]));
    }
}
