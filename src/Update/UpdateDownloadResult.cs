/*
 * Result of a download: FilePath on success, ErrorMessage otherwise.
 */
namespace TelegramClient.Update;

public sealed class UpdateDownloadResult
{
    public bool Success { get; set; }

    public string? ErrorMessage { get; set; }

    public string? FilePath { get; set; }
}
