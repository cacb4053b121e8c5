namespace TelegramClient.Update;

/// <summary>
/// Percentage and TotalBytes are null while the package size is unknown.
/// </summary>
public sealed class UpdateDownloadProgress
{
    public int? Percentage { get; set; }

    public long DownloadedBytes { get; set; }

    public long? TotalBytes { get; set; }
}
