/*
 * Passes each request to a translator built for that call by CreateTranslator. A credential saved
 * after the service was created is picked up on the next call. A missing credential or an
 * unsupported provider therefore shows up at translation time, not at construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelegramClient.Translation
{
    /// <summary>
    /// Translates with the platform chosen at construction. The translator is created per call
    /// from the credential stored at that moment.
    /// </summary>
    public sealed class TranslationService
    {
        private readonly TranslationCredentialManager _credentialManager;
        private readonly TranslationProvider _provider;

        public TranslationService(TranslationCredentialManager credentialManager, TranslationProvider provider)
        {
            _credentialManager = credentialManager ?? throw new ArgumentNullException(nameof(credentialManager));
            // The provider is not checked here; a value other than Google fails only on the first
            // TranslateAsync call.
            _provider = provider;
        }

        public Task<string> TranslateAsync(
            string text,
            string targetLanguage,
            string? sourceLanguage = null,
            CancellationToken cancellationToken = default)
        {
            return CreateTranslator().TranslateAsync(text, targetLanguage, sourceLanguage, cancellationToken);
        }

        /// <summary>
        /// TranslateAsync is not async, so both exceptions below reach its caller directly, before
        /// any Task exists, rather than as a faulted task.
        /// </summary>
        private ITranslator CreateTranslator()
        {
            var credential = _credentialManager.Get(_provider)
                ?? throw new InvalidOperationException("未配置翻译 API Key。");

            return _provider switch
            {
                TranslationProvider.Google => new GoogleTranslator(credential.ApiKey),
                _ => throw new NotSupportedException($"暂不支持的翻译平台：{_provider}")
            };
        }
    }
}
