using LorbeLia.Windows.Logic;

namespace LorbeLia.Windows.Tests;

public class QueueTests
{
    [Fact]
    public async Task SerialQueueRunsInOrderAndSurvivesFailures()
    {
        var seen = new List<int>();
        var errors = 0;
        using var q = new SerialQueue("test", _ => Interlocked.Increment(ref errors));
        q.Post(() => seen.Add(1));
        q.Post(() => throw new InvalidOperationException());
        q.Post(() => seen.Add(2));
        await q.Drain().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal([1, 2], seen);
        Assert.Equal(1, errors);
    }

    [Fact]
    public async Task CoalescerCollapsesABurstIntoOneMoreRun()
    {
        var runs = 0;
        var gate = new TaskCompletionSource();
        var c = new Coalescer(async () => { Interlocked.Increment(ref runs); await gate.Task; });
        var first = c.RunAsync();
        var burst = Enumerable.Range(0, 5).Select(_ => c.RunAsync()).ToList();
        gate.SetResult();
        await Task.WhenAll(burst.Append(first)).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(2, runs);
        await c.RunAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(3, runs);
    }
}
