using Microsoft.UI.Dispatching;
using Xunit;
using Xunit.Abstractions;
namespace FakeDilation.Tests;
public class DispatchProbe(ITestOutputHelper output)
{
    [Fact]
    public async Task Probe()
    {
        var current = DispatcherQueue.GetForCurrentThread();
        output.WriteLine("current: " + (current is null ? "null" : "ok"));
        var controller = DispatcherQueueController.CreateOnDedicatedThread();
        var q = controller.DispatcherQueue;
        var tcs = new TaskCompletionSource<int>();
        output.WriteLine("enqueue: " + q.TryEnqueue(() => tcs.TrySetResult(Environment.CurrentManagedThreadId)));
        var done = await Task.WhenAny(tcs.Task, Task.Delay(3000));
        output.WriteLine("ran: " + (done == tcs.Task) + " thread " + Environment.CurrentManagedThreadId);
        var timer = q.CreateTimer(); timer.Interval = TimeSpan.FromMilliseconds(100);
        var ticks = 0; timer.Tick += (_, _) => ticks++; timer.Start();
        await Task.Delay(1000);
        output.WriteLine("ticks: " + ticks);
    }
}
