/*
 * Runs posted actions one at a time, in posting order, on a single background loop that the
 * constructor starts. PostAfter posts after a delay. A failing action is logged, and the loop goes
 * on to the next one.
 */
using System.Threading.Channels;

namespace Lorvalor.Core;

public sealed class SerialQueue : IDisposable
{
    private readonly ILog _log;
    private readonly Channel<Action> _work = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
    private readonly AsyncLocal<bool> _onQueue = new();

    public SerialQueue(ILog log)
    {
        _log = log;
        Task.Run(RunAsync);
    }

    /// <summary>True only while running queued work: the one place the
    /// caller's state may be read without holding its lock.</summary>
    public bool IsCurrent => _onQueue.Value;

    /// <summary>
    /// After Dispose completes the channel, TryWrite returns false and the action is not run.
    /// </summary>
    public void Post(Action action) => _work.Writer.TryWrite(action);

    public void PostAfter(TimeSpan delay, Action action) =>
        Task.Delay(delay).ContinueWith(_ => Post(action), TaskScheduler.Default);

    private async Task RunAsync()
    {
        // Set inside the loop's own async flow, so IsCurrent is true for the actions run here and
        // false on posting threads.
        _onQueue.Value = true;
        await foreach (var action in _work.Reader.ReadAllAsync())
        {
            try { action(); }
            catch (Exception ex) { _log.Error("queue work failed", ex); }
        }
    }

    public void Dispose() => _work.Writer.TryComplete();
}
