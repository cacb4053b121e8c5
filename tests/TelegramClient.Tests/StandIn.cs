using System.Runtime.CompilerServices;
using TelegramClient.Telegram;
using static TdLib.TdApi;

namespace TelegramClient.Tests;

/// <summary>
/// Runs the tests on a fresh state of the Telegram stand-in (one service per process) and signs
/// its seeded accounts in as TelegramQrLoginForm does, without the window.
/// </summary>
internal static class StandIn
{
    public const long AliceId = 5000000001;
    public const long BobId = 5000000002;
    public const long CarlosId = 5000000003;
    public const string BobPassword = "secret123";

    // Runs when the test assembly loads, so the stand-in's state and QR delay are set before the
    // first client, whichever test makes it.
    [ModuleInitializer]
    internal static void SetUp()
    {
        Environment.SetEnvironmentVariable(
            "TDLIB_STANDIN_STATE",
            Path.Combine(Path.GetTempPath(), "telegramclient-tests-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("TDLIB_STANDIN_QR_DELAY", "0.5");
    }

    /// <summary>
    /// A manager with no saved accounts, as at the program's first start. Dispose it at the end of
    /// the test, so that the next test can sign the same account in again.
    /// </summary>
    public static TelegramAccountManager NewManager()
    {
        string accountsDirectory = Path.Combine(AppContext.BaseDirectory, "data", "accounts");

        if (Directory.Exists(accountsDirectory))
        {
            Directory.Delete(accountsDirectory, true);
        }

        return new TelegramAccountManager();
    }

    /// <summary>
    /// Signs in the first seeded account that no client is signed in as (Alice, then Bob, who
    /// needs the password).
    /// </summary>
    public static async Task<TelegramAccountSession> SignInAsync(
        TelegramAccountManager manager,
        string password = BobPassword)
    {
        TelegramAccountSession session = manager.CreateLoginSession();

        session.AuthorizationManager.AuthorizationStateChanged += state =>
        {
            if (state is AuthorizationState.AuthorizationStateWaitPassword)
            {
                _ = session.AuthorizationManager.CheckPasswordAsync(password);
            }
        };

        User user = await session.WaitForAuthorizedUserAsync(10000)
            ?? throw new TimeoutException("The stand-in did not sign the account in.");

        return await manager.CompleteLoginSessionAsync(session, user);
    }
}
