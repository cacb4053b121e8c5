// Stand-in for the TDLib .NET binding's client: each TdClient is one device of the stand-in Telegram
// service (TelegramService.cs) shared by every client in the process. Updates are raised in order on the
// client's own receive thread, as the binding does.
#nullable disable

using System.Collections.Concurrent;
using TdLib.Bindings;

namespace TdLib
{
    public class TdClient : IDisposable
    {
        private readonly BlockingCollection<TdApi.Update> _updates = new BlockingCollection<TdApi.Update>();

        public TdClient()
        {
            Bindings = new TdLibBindings();
            new Thread(ReceiveUpdates) { IsBackground = true, Name = "TdClient updates" }.Start();
            TelegramService.Instance.Connect(this);
        }

        public event EventHandler<TdApi.Update> UpdateReceived;

        public ITdLibBindings Bindings { get; }

        public Task<TResult> ExecuteAsync<TResult>(TdApi.Function<TResult> function) where TResult : TdApi.Object
        {
            return Task.Run(async () => (TResult)await TelegramService.Instance.ExecuteAsync(this, function));
        }

        // Called by the service with its lock held, which Dispose also takes before completing the queue.
        internal void Send(TdApi.Update update)
        {
            _updates.Add(update);
        }

        private void ReceiveUpdates()
        {
            foreach (var update in _updates.GetConsumingEnumerable())
            {
                UpdateReceived?.Invoke(this, update);
            }
        }

        public void Dispose()
        {
            TelegramService.Instance.Disconnect(this);
            _updates.CompleteAdding();
        }
    }

    public class TdException : Exception
    {
        public TdException(TdApi.Error error) : base(error.Message)
        {
            Error = error;
        }

        public TdApi.Error Error { get; }
    }
}

namespace TdLib.Bindings
{
    public enum TdLogLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug,
        Verbose
    }

    public interface ITdLibBindings
    {
        void SetLogVerbosityLevel(TdLogLevel level);
    }

    internal class TdLibBindings : ITdLibBindings
    {
        // The stand-in writes no log, so there is no level to set.
        public void SetLogVerbosityLevel(TdLogLevel level)
        {
        }
    }
}
