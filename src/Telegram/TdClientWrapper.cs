/*
 * Owns one TdClient and turns its synchronous update event into an awaitable event. Updates are
 * chained so that each handler call starts only after the previous one finishes. Requests pass
 * straight through ExecuteAsync. ExecuteAsync and SetLogVerbosityLevel throw
 * ObjectDisposedException after Dispose, and updates that arrive after Dispose are dropped before
 * they are queued.
 */
using TdLib;
using TdLib.Bindings;
using static TdLib.TdApi;
namespace TelegramClient.Telegram;
using Update = TdLib.TdApi.Update;
public class TdClientWrapper : IDisposable
{
    private readonly TdClient _client;
    private bool _disposed;
    /// <summary>
    /// Holds the last task in the chain; each update replaces it with a continuation of itself.
    /// </summary>
    private Task _dispatching = Task.CompletedTask;
    public TdClient Client => _client;
    public TdClientWrapper()
    {
        _client = new TdClient();
        _client.UpdateReceived += OnTdLibUpdateReceived;
    }
    public event Func<Update, Task>? UpdateReceived;
    private void OnTdLibUpdateReceived(object? sender, Update update)
    {
        if (_disposed)
        {
            return;
        }
        // Each update is dispatched on a task chained to the previous one's, so slow handlers do not
        // block TDLib's receive loop and still get the updates in the order they came.
        _dispatching = _dispatching.ContinueWith(async _ =>
        {
            try
            {
                if (UpdateReceived != null)
                {
                    // Awaiting the handler keeps the next link of the chain from starting until
                    // this update's handling has completed.
                    await UpdateReceived(update);
                }
            }
            catch (Exception ex)
            {
            }
        }, TaskScheduler.Default).Unwrap();
    }
    public async Task<T> ExecuteAsync<T>(Function<T> function) where T : TdApi.Object
    {
        ThrowIfDisposed();
        try
        {
            return await _client.ExecuteAsync(function);
        }
        catch (Exception ex)
        {
            throw;
        }
    }
    public void SetLogVerbosityLevel(TdLogLevel level)
    {
        ThrowIfDisposed();
        _client.Bindings.SetLogVerbosityLevel(level);
    }
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(TdClientWrapper));
        }
    }
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Disposing the wrapper also disposes the TdClient it created.
        _client.Dispose();
    }
}
