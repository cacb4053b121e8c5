/*
 * Checks that an update check against a loopback port where nothing listens returns an
 * unsuccessful result instead of throwing.
 */
using TelegramClient.Update;

namespace TelegramClient.Tests;

public class StartupTests
{
    [Fact]
    public async Task UpdateCheckFailsQuietlyWhenNoServerAnswers()
    {
        using var service = new UpdateService();

        UpdateCheckResult result = await service.CheckAsync("http://127.0.0.1:1/update.json");

        Assert.False(result.Success);
    }
}
