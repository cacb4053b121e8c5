/*
 * Result of one update check; UpdateService fills UpdateInfo only when HasUpdate is true.
 */
namespace TelegramClient.Update;

public sealed class UpdateCheckResult
{
    public bool Success { get; set; }

    public bool HasUpdate { get; set; }

    public UpdateInfo? UpdateInfo { get; set; }

    public string CurrentVersion { get; set; } = string.Empty;

    public string LatestVersion { get; set; } = string.Empty;
}
