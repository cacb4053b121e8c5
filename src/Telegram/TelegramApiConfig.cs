namespace TelegramClient.Telegram
{
    /// <summary>
    /// Telegram API 编译期常量配置。
    /// 必须通过 my.telegram.org 获取自己的 API ID 和 API Hash。
    /// </summary>
    public static class TelegramApiConfig
    {
        public const int ApiId = 0;
        public const string ApiHash = "YOUR_API_HASH";
    }
}
