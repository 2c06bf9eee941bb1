using System.Threading.Channels;

namespace SwissRealtimeServer.Tests.Support;

/// <summary>
/// What a test client received, in arrival order. A wait takes the first message of its type
/// that matches; the others stay queued for later waits.
/// </summary>
internal abstract class Inbox
{
    private readonly Channel<object> _inbox = Channel.CreateUnbounded<object>();
    private readonly List<object> _held = new();

    protected void Post(object item) => _inbox.Writer.TryWrite(item);

    protected void Complete() => _inbox.Writer.TryComplete();

    /// <summary>True when nothing matching arrives within the wait.</summary>
    public async Task<bool> NoneAsync<T>(Func<T, bool> match, int milliseconds = 300)
    {
        try { await NextAsync(match, milliseconds); return false; }
        catch (TimeoutException) { return true; }
    }

    public async Task<T> NextAsync<T>(Func<T, bool> match, int milliseconds = 10000)
    {
        lock (_held)
        {
            var found = _held.OfType<T>().Where(match).Cast<object>().FirstOrDefault();
            if (found is not null) { _held.Remove(found); return (T)found; }
        }
        using var timeout = new CancellationTokenSource(milliseconds);
        try
        {
            while (true)
            {
                var item = await _inbox.Reader.ReadAsync(timeout.Token);
                if (item is T typed && match(typed)) return typed;
                lock (_held) _held.Add(item);
            }
        }
        catch (OperationCanceledException) { throw new TimeoutException($"no {typeof(T).Name} arrived"); }
    }
}
