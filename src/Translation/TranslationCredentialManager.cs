using System.Collections.Concurrent;

namespace TelegramClient.Translation
{
    /// <summary>
    /// Holds one credential per platform in memory only; MainForm sets the key at every start, so
    /// it is never written to disk.
    /// </summary>
    public sealed class TranslationCredentialManager
    {
        private readonly ConcurrentDictionary<TranslationProvider, TranslationCredential> _credentials = new();

        public void Set(TranslationCredential credential)
        {
            _credentials[credential.Provider] = credential;
        }

        public TranslationCredential? Get(TranslationProvider provider)
        {
            return _credentials.TryGetValue(provider, out var credential) ? credential : null;
        }
    }
}
