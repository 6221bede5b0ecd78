/*
 * Checks single-instance hand-off. The first call claims the instance for this identity, and
 * Listen installs a handler for the lines that later starts send. A second call from another
 * thread finds the instance held and passes this process's arguments to that handler.
 */
using BelraRex.Ui.Models;
using BelraRex.Ui.Platform;

namespace BelraRex.Tests.Ui;

public sealed class SingleInstanceTests
{
    [Fact]
    public async Task ASecondStartHandsItsArgumentsToTheFirst()
    {
        using var home = new TempHome();
        // Both folders are the temporary data folder, so the identity cannot collide with a real
        // running copy.
        var identity = InstanceIdentity.For(false, home.Data, home.Data);
        var heard = new TaskCompletionSource<string>();

        // The first call finds nobody holding the instance, takes it, and returns false: this
        // process carries on as the running one.
        Assert.False(SingleInstance.RedirectedToRunning(identity, false));
        Assert.True(SingleInstance.Held);
        // The first callback completes the TaskCompletionSource with the line received; the second
        // callback is ignored.
        SingleInstance.Listen(line => heard.TrySetResult(line), _ => { });

        // The second start runs on its own thread, as another process would hold no mutex.
        Assert.True(await Task.Run(() => SingleInstance.RedirectedToRunning(identity, false)));
        // The line expected is the test host's own command-line arguments after the executable,
        // joined by spaces, and WaitAsync fails the test if nothing arrives within five seconds.
        Assert.Equal(string.Join(" ", Environment.GetCommandLineArgs().Skip(1)), await heard.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
