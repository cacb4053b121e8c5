using System.Net.Http;
using System.Text.Json;

namespace TelegramClient.Update;

/// <summary>
/// Fetches update.json and compares its version with the running program's version.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    // Short, so that an unreachable server does not keep the splash open.
    private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    public async Task<UpdateCheckResult> CheckAsync(string url)
    {
        Version current = Normalize(typeof(UpdateService).Assembly.GetName().Version);
        var result = new UpdateCheckResult { CurrentVersion = current.ToString() };

        try
        {
            string json = await _httpClient.GetStringAsync(url).ConfigureAwait(false);
            UpdateInfo? info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);

            if (info == null || !System.Version.TryParse(info.Version, out Version? latest))
            {
                return result;
            }

            result.Success = true;
            result.LatestVersion = info.Version;
            result.HasUpdate = Normalize(latest) > current;
            result.UpdateInfo = result.HasUpdate ? info : null;
        }
        catch (Exception)
        {
            // Network errors and malformed update.json both mean "no update known"; the caller
            // then starts the program.
        }

        return result;
    }

    /// <summary>
    /// Missing parts count as 0, so that "1.2" equals "1.2.0.0" (Version would put it below).
    /// </summary>
    private static Version Normalize(Version? version)
    {
        if (version == null)
        {
            return new Version(0, 0, 0, 0);
        }

        return new Version(
            version.Major,
            version.Minor,
            Math.Max(0, version.Build),
            Math.Max(0, version.Revision));
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
