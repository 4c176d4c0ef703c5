// The channel is owned, listened on and released by one thread, so these tests block on purpose
// instead of awaiting (an await may resume on another thread).
#pragma warning disable xUnit1031

namespace Kiln.Core.Tests;

public class InstanceChannelTests
{
    static string NewName() => "Kiln.Test." + Guid.NewGuid().ToString("N");

    /// <summary>Runs on a thread of its own (a waited-on task may run inline on the waiting thread).</summary>
    static T OnAnotherThread<T>(Func<T> work)
    {
        T result = default!;
        var thread = new Thread(() => result = work());
        thread.Start();
        thread.Join();
        return result;
    }

    [Fact]
    public void TheOwnerReceivesALinkSentFromAnotherThread()
    {
        var name = NewName();
        using var owner = new InstanceChannel(name);
        Assert.True(owner.TryOwn());
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        owner.Listen(m => received.TrySetResult(m));

        var serverProcess = 0;
        Assert.True(OnAnotherThread(() => InstanceChannel.Send(name, "kiln://launch/Vanilla", beforeSend: pid => serverProcess = pid)
            .Wait(TimeSpan.FromSeconds(10))));

        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("kiln://launch/Vanilla", received.Task.Result);
        Assert.Equal(Environment.ProcessId, serverProcess);
        // Another side can't take the channel while it is owned.
        using var second = new InstanceChannel(name);
        Assert.False(OnAnotherThread(second.TryOwn));
    }

    [Fact]
    public void OnlyLaunchLinksAndPlainActivationsAreAccepted()
    {
        var name = NewName();
        using var owner = new InstanceChannel(name);
        Assert.True(owner.TryOwn());
        var received = new List<string>();
        owner.Listen(m => { lock (received) received.Add(m); });

        var refused = OnAnotherThread(() => Assert.ThrowsAsync<ArgumentException>(() => InstanceChannel.Send(name, "https://example.com/")));
        Assert.True(refused.Wait(TimeSpan.FromSeconds(10)));
        Assert.True(OnAnotherThread(() => InstanceChannel.Send(name, "").Wait(TimeSpan.FromSeconds(10))));
        var tooLong = Assert.ThrowsAsync<ArgumentException>(() => InstanceChannel.Send(name, "kiln://launch/" + new string('a', 33 * 1024)));
        Assert.True(tooLong.Wait(TimeSpan.FromSeconds(10)));

        lock (received) Assert.Equal([""], received);
        Assert.Throws<InvalidOperationException>(() => owner.Listen(_ => { }));
        Assert.Throws<ArgumentException>(() => new InstanceChannel("no spaces or slashes/"));
    }
}
