/*
 * Lists four translation backends as enum values, numbered implicitly from zero.
 */
namespace TelegramClient.Translation
{
    /// <summary>
    /// 当前支持的翻译平台。
    /// 后续新增平台请在这里追加枚举值。
    /// </summary>
    public enum TranslationProvider
    {
        Google,
        OpenAI,
        DeepSeek,
        Gemini
    }
}
