namespace TelegramClient.Update;

/// <summary>
/// The content of update.json: the offered version, its notes and the package the download
/// fetches and verifies.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    public bool Mandatory { get; set; }

    public string Url { get; set; } = string.Empty;

    public long Size { get; set; }

    public string Sha256 { get; set; } = string.Empty;
}
