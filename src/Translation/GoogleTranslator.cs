using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelegramClient.Translation
{
    /// <summary>
    /// Google Cloud Translation v2 (POST {endpoint}/language/translate/v2). The endpoint comes from
    /// TELEGRAMCLIENT_TRANSLATION_ENDPOINT, so the program can be pointed at a local server.
    /// </summary>
    public sealed class GoogleTranslator : ITranslator
    {
        private const string DefaultEndpoint = "https://translation.googleapis.com";

        private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

        private readonly string _apiKey;

        public GoogleTranslator(string apiKey)
        {
            _apiKey = apiKey;
        }

        public async Task<string> TranslateAsync(
            string text,
            string targetLanguage,
            string? sourceLanguage = null,
            CancellationToken cancellationToken = default)
        {
            string endpoint = Environment.GetEnvironmentVariable("TELEGRAMCLIENT_TRANSLATION_ENDPOINT") ?? "";
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                endpoint = DefaultEndpoint;
            }

            var fields = new List<KeyValuePair<string, string>>
            {
                new("key", _apiKey),
                new("q", text),
                new("target", targetLanguage),
                // Plain text keeps quotes and ampersands from coming back as HTML entities.
                new("format", "text")
            };
            if (!string.IsNullOrWhiteSpace(sourceLanguage))
            {
                fields.Add(new("source", sourceLanguage!));
            }

            string body;
            bool success;
            try
            {
                using var content = new FormUrlEncodedContent(fields);
                using var response = await HttpClient.PostAsync(
                    endpoint.TrimEnd('/') + "/language/translate/v2",
                    content,
                    cancellationToken).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                success = response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                // The bare HttpRequestException text does not say what failed; the inner one does.
                throw new InvalidOperationException(
                    $"无法连接翻译服务 {endpoint}：{ex.InnerException?.Message ?? ex.Message}", ex);
            }

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (!success)
            {
                string message = root.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var errorMessage)
                    ? errorMessage.GetString() ?? body
                    : body;
                throw new InvalidOperationException("翻译失败：" + message);
            }

            return root.GetProperty("data").GetProperty("translations")[0].GetProperty("translatedText").GetString() ?? string.Empty;
        }
    }
}
