/*
 * Translation contract that returns text translated into targetLanguage, with an optional source
 * language and cancellation support for each call.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TelegramClient.Translation
{
    /// <summary>
    /// 翻译器统一接口。
    /// 新增翻译平台时只需要实现该接口。
    /// </summary>
    public interface ITranslator
    {
        Task<string> TranslateAsync(
            string text,
            string targetLanguage,
            string? sourceLanguage = null,
            CancellationToken cancellationToken = default);
    }
}
