using Sybevel.App.Services;

namespace Sybevel.Tests.App;

public class AppServicesTests
{
    [Fact]
    public async Task A_second_launch_finds_the_first_and_asks_it_to_show()
    {
        var name = SingleInstanceGuard.MutexNameFor(Directory.CreateTempSubdirectory("sybevel-one-").FullName);
        var shown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var first = SingleInstanceGuard.TryAcquire(name, TimeSpan.Zero);
        Assert.NotNull(first);
        using var listener = SingleInstanceGuard.ListenForShow(name, () => shown.TrySetResult());

        // The mutex is held (by another thread here, as by another process), so a second launch
        // only gets to signal.
        SingleInstanceGuard? second = null;
        var launch = new Thread(() => second = SingleInstanceGuard.TryAcquire(name, TimeSpan.Zero));
        launch.Start();
        launch.Join();
        Assert.Null(second);
        // The listener starts on the pool; under a loaded machine its pipe may come up after the
        // first one-second connect.
        Assert.True(await Task.Run(() => SpinWait.SpinUntil(() => SingleInstanceGuard.SignalShow(name), TimeSpan.FromSeconds(10))));
        await shown.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
