using TdLib;
using TdLib.Bindings;
using static TdLib.TdApi;
namespace TelegramClient.Telegram;
using Update = TdLib.TdApi.Update;
/// <summary>
/// Owns one TDLib client and forwards its updates to a single async handler chain.
/// </summary>
public class TdClientWrapper : IDisposable
{
    private readonly TdClient _client;
    private bool _disposed;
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
        // Each update is dispatched on its own task so slow handlers do not block TDLib's receive
        // loop; ordering between updates is therefore not kept.
        _ = Task.Run(async () =>
        {
            try
            {
                if (UpdateReceived != null)
                {
                    // Invoking a multicast Func awaits only the last subscriber's task.
                    await UpdateReceived(update);
                }
            }
            catch (Exception ex)
            {
            }
        });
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
        _client.Dispose();
    }
}
