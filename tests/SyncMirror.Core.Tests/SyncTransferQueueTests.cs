/*
 * Exercises the transfer queue with a processor that records "Operation:path:localPath" for each
 * item. Items are mostly enqueued before the worker runs. DrainAsync then starts RunAsync, waits
 * until enough entries are seen or 10 s pass, and stops and disposes the queue. Tests cover
 * ordering and deduplication, clearing deletions, pause and resume, disposal during an item, and
 * failure reporting.
 */
using System.Collections.Concurrent;
using SyncMirror.Core.Engine;

namespace SyncMirror.Core.Tests;

public sealed class SyncTransferQueueTests
{
    /// <summary>
    /// head sets RequiresCycle, which moves an item forward.
    /// </summary>
    private static QueueItem Up(string path, bool head = false) =>
        new() { RelativePath = path, Operation = TransferOperation.Upload, LocalFullPath = "/l/" + path, RequiresCycle = head };

    /// <summary>
    /// Deletions carry no local path, so they record as "Delete:x:".
    /// </summary>
    private static QueueItem Del(string path) => new() { RelativePath = path, Operation = TransferOperation.Delete };

    /// <summary>Runs the queue until <paramref name="expected"/> items were handled, returning them in order.</summary>
    private static async Task<List<string>> DrainAsync(SyncTransferQueue queue, ConcurrentQueue<string> seen, int expected)
    {
        // The 10-second token only bounds the wait; StopAsync is what ends the worker.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var worker = queue.RunAsync(cts.Token);
        while (seen.Count < expected && !cts.IsCancellationRequested) await Task.Delay(10);
        await queue.StopAsync();
        queue.Dispose();
        return seen.ToList();
    }

    private static (SyncTransferQueue, ConcurrentQueue<string>) Recording()
    {
        var seen = new ConcurrentQueue<string>();
        var queue = new SyncTransferQueue
        {
            ItemProcessor = (item, _) => { seen.Enqueue($"{item.Operation}:{item.RelativePath}:{item.LocalFullPath}"); return Task.CompletedTask; }
        };
        return (queue, seen);
    }

    /// <summary>
    /// Trace: Up "/A/" replaces Up "a" in its first slot (matched ignoring case and slashes) but
    /// keeps its own path and local path; the head copy of c replaces the plain one and moves
    /// forward; Del a and Up b stay apart from Up a and Del b, leaving 5 pending. EnqueueHead puts
    /// Del b ahead of everything, including the RequiresCycle item.
    /// </summary>
    [Fact]
    public async Task Ordering_dedupes_in_place_and_moves_cycle_and_head_items_first()
    {
        var (queue, seen) = Recording();
        queue.Enqueue(Up("a"));
        queue.Enqueue(Up("b"));
        queue.Enqueue(Del("a"));
        queue.Enqueue(new QueueItem { RelativePath = "/A/", Operation = TransferOperation.Upload, LocalFullPath = "/new" });
        queue.Enqueue(Up("c"));
        queue.Enqueue(Up("c", head: true));
        queue.EnqueueHead(Del("b"));
        Assert.Equal(5, queue.PendingCount);

        var order = await DrainAsync(queue, seen, 5);

        Assert.Equal(["Delete:b:", "Upload:c:/l/c", "Upload:/A/:/new", "Upload:b:/l/b", "Delete:a:"], order);
    }

    [Fact]
    public async Task ClearDeletions_keeps_only_uploads()
    {
        var (queue, seen) = Recording();
        queue.Enqueue(Del("x"));
        queue.Enqueue(Up("y"));
        queue.Enqueue(Del("z"));

        // Only the pending deletions x and z go; an upload enqueued afterwards still runs.
        queue.ClearDeletions();
        queue.Enqueue(Up("y2"));

        Assert.Equal(["Upload:y:/l/y", "Upload:y2:/l/y2"], await DrainAsync(queue, seen, 2));
    }

    [Fact]
    public async Task Paused_queue_holds_items_until_resumed()
    {
        var (queue, seen) = Recording();
        // The queue is paused before its worker starts, so the item stays pending.
        queue.Pause();
        queue.Enqueue(Up("p"));
        using var cts = new CancellationTokenSource();
        var worker = queue.RunAsync(cts.Token);

        await Task.Delay(300);
        Assert.Empty(seen);
        Assert.Equal(1, queue.PendingCount);

        queue.Resume();
        Assert.Equal(["Upload:p:/l/p"], await DrainAsync(queue, seen, 1));
        // Ends the token of the worker started in this test.
        cts.Cancel();
    }

    [Fact]
    public async Task Dispose_while_an_item_runs_ends_the_worker_without_a_fault()
    {
        var started = new TaskCompletionSource();
        var finish = new TaskCompletionSource();
        // The processor signals that it started, then blocks, so Dispose lands while the item is
        // running.
        var queue = new SyncTransferQueue { ItemProcessor = async (_, _) => { started.SetResult(); await finish.Task; } };
        queue.Enqueue(Up("slow"));
        var worker = queue.RunAsync(CancellationToken.None);
        await started.Task;

        // After dispose the item is released; WaitAsync would rethrow a fault, so the worker must
        // end cleanly within 5 s.
        queue.Dispose();
        finish.SetResult();

        await worker.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Failed_items_raise_ItemFailed_and_are_dropped_and_a_missing_processor_fails_items()
    {
        var failures = new ConcurrentQueue<string>();
        var attempts = 0;
        // The processor always throws; one attempt and zero pending show that a failed item is
        // dropped, not retried.
        var queue = new SyncTransferQueue { ItemProcessor = (_, _) => { Interlocked.Increment(ref attempts); throw new IOException("boom"); } };
        queue.ItemFailed += (item, ex) => failures.Enqueue(item.RelativePath + ":" + ex.Message);
        queue.Enqueue(Up("f"));
        await DrainAsync(queue, failures, 1);

        // With no ItemProcessor set, the item fails with InvalidOperationException and
        // ItemSucceeded is never raised.
        var bare = new SyncTransferQueue();
        var succeeded = 0;
        bare.ItemSucceeded += _ => succeeded++;
        bare.ItemFailed += (item, ex) => failures.Enqueue(item.RelativePath + ":" + ex.GetType().Name);
        bare.Enqueue(Up("g"));
        // Two, because failures already holds "f:boom".
        await DrainAsync(bare, failures, 2);

        Assert.Equal(["f:boom", "g:InvalidOperationException"], failures.ToList());
        Assert.Equal(1, attempts);
        Assert.Equal(0, queue.PendingCount);
        Assert.Equal(0, succeeded);
    }
}
