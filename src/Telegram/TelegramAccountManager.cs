/*
 * Manages the logged-in Telegram accounts, one TelegramAccountSession per user id. Each account
 * has a folder under data/accounts beside the application, holding a database folder, a files
 * folder and an account.json. A login starts in a temp_ folder from CreateLoginSession;
 * CompleteLoginSessionAsync disposes that session, moves its data into a folder named after the
 * user id, reopens it and waits for the user before registering it. LoadExistingSessionsAsync
 * reopens each folder that has a database folder and an authorized account.json. The add, switch,
 * remove and logout methods keep CurrentSession on a registered session or null and raise the
 * account events.
 */
using System.Text.Json;
using TdLib;
using static TdLib.TdApi;

namespace TelegramClient.Telegram;

public class TelegramAccountManager : IDisposable
{
    private readonly string _accountsDirectory;
    /// <summary>
    /// Keyed by Telegram user id, so each user has at most one registered session.
    /// </summary>
    private readonly Dictionary<long, TelegramAccountSession> _sessions = [];

    private bool _disposed;

    /// <summary>
    /// ToList copies the values, so a caller can enumerate the result while sessions are added or
    /// removed.
    /// </summary>
    public IReadOnlyCollection<TelegramAccountSession> Sessions => _sessions.Values.ToList().AsReadOnly();

    public TelegramAccountSession? CurrentSession { get; private set; }

    public event Action<TelegramAccountSession>? AccountAdded;

    public event Action<TelegramAccountSession>? AccountRemoved;

    public event Action<TelegramAccountSession>? CurrentAccountChanged;

    public TelegramAccountManager()
    {
        _accountsDirectory = Path.Combine(
            AppContext.BaseDirectory,
            "data",
            "accounts"
        );

        Directory.CreateDirectory(_accountsDirectory);
    }

    public async Task<TelegramAccountSession> CompleteLoginSessionAsync(
        TelegramAccountSession temporarySession,
        User user)
    {
        ThrowIfDisposed();

        if (temporarySession == null)
        {
            throw new ArgumentNullException(nameof(temporarySession));
        }

        if (user == null)
        {
            throw new ArgumentNullException(nameof(user));
        }

        if (user.Id <= 0)
        {
            throw new ArgumentException(
                "Telegram UserId 无效。",
                nameof(user)
            );
        }

        // Checked before any folder is touched, so a repeated login of the same user leaves every
        // folder on disk unchanged.
        if (_sessions.ContainsKey(user.Id))
        {
            throw new InvalidOperationException(
                "这个 Telegram 账号已经登录。"
            );
        }

        // Relies on the layout CreateLoginSession builds, accounts/temp_x/database, so the parent
        // of the database folder is the temp account folder.
        var temporaryDirectory = Path.GetDirectoryName(
            temporarySession.DatabaseDirectory
        );

        if (string.IsNullOrWhiteSpace(temporaryDirectory))
        {
            throw new InvalidOperationException("无法获取临时账号目录。");
        }

        // For user id 12345 the final paths are accounts/12345/database and accounts/12345/files.
        var finalAccountId = user.Id.ToString();
        var finalDirectory = Path.Combine(
            _accountsDirectory,
            finalAccountId
        );

        var finalDatabaseDirectory = Path.Combine(
            finalDirectory,
            "database"
        );

        var finalFilesDirectory = Path.Combine(
            finalDirectory,
            "files"
        );

        // The temporary session is disposed before its folder is moved because the folder holds
        // that session's database; the 300 ms pause follows the dispose and comes before any move.
        temporarySession.MarkAsPersistent();
        temporarySession.Dispose();

        await Task.Delay(300);

        // With no folder for this user yet, the whole temp folder is renamed. Otherwise the
        // existing database and files folders are replaced by the temp ones and the temp folder is
        // deleted; the old account.json stays until SaveAccountJson overwrites it.
        if (!Directory.Exists(finalDirectory))
        {
            Directory.Move(
                temporaryDirectory,
                finalDirectory
            );
        }
        else
        {
            Directory.CreateDirectory(finalDirectory);

            if (Directory.Exists(finalDatabaseDirectory))
            {
                Directory.Delete(
                    finalDatabaseDirectory,
                    recursive: true
                );
            }

            if (Directory.Exists(finalFilesDirectory))
            {
                Directory.Delete(
                    finalFilesDirectory,
                    recursive: true
                );
            }

            var temporaryDatabaseDirectory = Path.Combine(
                temporaryDirectory,
                "database"
            );

            var temporaryFilesDirectory = Path.Combine(
                temporaryDirectory,
                "files"
            );

            if (Directory.Exists(temporaryDatabaseDirectory))
            {
                Directory.Move(
                    temporaryDatabaseDirectory,
                    finalDatabaseDirectory
                );
            }

            if (Directory.Exists(temporaryFilesDirectory))
            {
                Directory.Move(
                    temporaryFilesDirectory,
                    finalFilesDirectory
                );
            }

            if (Directory.Exists(temporaryDirectory))
            {
                Directory.Delete(
                    temporaryDirectory,
                    recursive: true
                );
            }
        }

        // A new session is opened on the moved data, with 30000 passed to the wait below.
        var finalSession = new TelegramAccountSession(
            finalAccountId,
            finalDatabaseDirectory,
            finalFilesDirectory,
            persistent: true
        );

        var authorizedUser = await finalSession.WaitForAuthorizedUserAsync(
            30000
        );

        // On failure only the session is disposed; the moved data stays in the final folder.
        if (authorizedUser == null)
        {
            finalSession.Dispose();

            throw new InvalidOperationException(
                "登录成功后重新加载 Telegram Session 失败。"
            );
        }

        finalSession.User = authorizedUser;
        SaveAccountJson(finalDirectory, authorizedUser);
        // SetCurrentSession ignores sessions missing from _sessions, so the Add must come first;
        // AccountAdded fires after the session has become current.
        _sessions.Add(authorizedUser.Id, finalSession);
        SetCurrentSession(finalSession);
        AccountAdded?.Invoke(finalSession);
        return finalSession;
    }

    public TelegramAccountSession CreateLoginSession()
    {
        ThrowIfDisposed();

        // Guid format "N" gives 32 hex digits with no dashes. A temp folder has no account.json,
        // so LoadExistingSessionsAsync skips it.
        var accountId = "temp_" + Guid.NewGuid().ToString("N");

        var accountDirectory = Path.Combine(
            _accountsDirectory,
            accountId
        );

        Directory.CreateDirectory(accountDirectory);

        var databaseDirectory = Path.Combine(
            accountDirectory,
            "database"
        );

        var filesDirectory = Path.Combine(
            accountDirectory,
            "files"
        );

        Directory.CreateDirectory(databaseDirectory);
        Directory.CreateDirectory(filesDirectory);

        return new TelegramAccountSession(
            accountId,
            databaseDirectory,
            filesDirectory,
            persistent: false
        );
    }

    public async Task LoadExistingSessionsAsync()
    {
        ThrowIfDisposed();

        if (!Directory.Exists(_accountsDirectory))
        {
            return;
        }

        var accountDirectories = Directory.GetDirectories(_accountsDirectory);

        // Folders are opened one after another, and each waits for its user before the next one
        // starts.
        foreach (var accountDirectory in accountDirectories)
        {
            // Checked between folders so a disposed manager stops opening sessions.
            if (_disposed)
            {
                return;
            }

            var accountId = Path.GetFileName(accountDirectory);

            if (string.IsNullOrWhiteSpace(accountId))
            {
                continue;
            }

            var databaseDirectory = Path.Combine(
                accountDirectory,
                "database"
            );

            var filesDirectory = Path.Combine(
                accountDirectory,
                "files"
            );

            // A folder without a database folder is skipped and left on disk; a missing files
            // folder is simply recreated.
            if (!Directory.Exists(databaseDirectory))
            {
                continue;
            }

            if (!Directory.Exists(filesDirectory))
            {
                Directory.CreateDirectory(filesDirectory);
            }

            // An exception for one folder skips that folder, and the loop moves on to the next.
            try
            {
                var accountInfo = LoadAccountJson(accountDirectory);

                // A missing or unreadable account.json, or one with Authorized false or a
                // non-positive UserId, skips the folder without deleting it.
                if (
                    accountInfo == null ||
                    !accountInfo.Authorized ||
                    accountInfo.UserId <= 0
                )
                {
                    continue;
                }

                var session = new TelegramAccountSession(
                    accountId,
                    databaseDirectory,
                    filesDirectory,
                    persistent: true
                );

                // The stored UserId only filters folders; the dictionary key comes from the user
                // this session reports.
                var user = await session.WaitForAuthorizedUserAsync(30000);

                // The manager was disposed during the wait, so nothing else will dispose this session.
                if (_disposed)
                {
                    session.Dispose();
                    return;
                }

                // A session that produces no user has its whole account folder deleted.
                if (user == null)
                {
                    session.Dispose();
                    DeleteAccountDirectory(accountDirectory);
                    continue;
                }

                // When two folders hold the same user, the one enumerated first is kept and the
                // later folder is deleted.
                if (_sessions.ContainsKey(user.Id))
                {
                    session.Dispose();
                    DeleteAccountDirectory(accountDirectory);
                    continue;
                }

                session.User = user;
                // Rewrites account.json so that the names and username match the freshly loaded
                // user.
                SaveAccountJson(accountDirectory, user);

                _sessions.Add(user.Id, session);

                // The first session loaded becomes current unless one is already set; the change
                // event is raised once, after the loop.
                CurrentSession ??= session;

                AccountAdded?.Invoke(session);
            }
            catch (Exception ex)
            {
            }
        }

        // Raised whenever a current session exists at the end of the scan, even if it was set
        // before this call.
        if (CurrentSession != null)
        {
            CurrentAccountChanged?.Invoke(CurrentSession);
        }
    }

    public void AddSession(
        TelegramAccountSession session,
        User user)
    {
        ThrowIfDisposed();

        // A duplicate user causes the passed session to be disposed and nothing else to happen, so
        // the caller must not keep using it.
        if (_sessions.ContainsKey(user.Id))
        {
            session.Dispose();
            return;
        }

        session.MarkAsPersistent();
        session.User = user;

        // account.json is written into the session's own folder; for a temp session that folder
        // keeps its temp_ name, which is also stored as the AccountId.
        var accountDirectory = Path.GetDirectoryName(
            session.DatabaseDirectory
        );

        if (!string.IsNullOrWhiteSpace(accountDirectory))
        {
            SaveAccountJson(
                accountDirectory,
                user
            );
        }

        _sessions.Add(user.Id, session);

        SetCurrentSession(session);

        AccountAdded?.Invoke(session);
    }

    public void SetCurrentSession(
        TelegramAccountSession session)
    {
        ThrowIfDisposed();

        // A session that is not registered is ignored silently, and no event is raised.
        if (!_sessions.ContainsValue(session))
        {
            return;
        }

        CurrentSession = session;

        CurrentAccountChanged?.Invoke(session);
    }

    public TelegramAccountSession? GetSession(long userId)
    {
        // Returns null when the user id has no session.
        _sessions.TryGetValue(userId, out var session);

        return session;
    }

    public void RemoveSession(long userId)
    {
        ThrowIfDisposed();

        if (!_sessions.TryGetValue(userId, out var session))
        {
            return;
        }

        var wasCurrent = ReferenceEquals(
            CurrentSession,
            session
        );

        // The session is disposed but its folder and account.json stay on disk, so
        // LoadExistingSessionsAsync opens it again on the next scan.
        _sessions.Remove(userId);

        session.Dispose();

        // The replacement is the first value in the dictionary's enumeration. AccountRemoved fires
        // before CurrentAccountChanged, and removing the last session leaves CurrentSession null
        // with no change event.
        CurrentSession = wasCurrent ? _sessions.Values.FirstOrDefault() : CurrentSession;
        AccountRemoved?.Invoke(session);

        if (wasCurrent)
        {
            if (CurrentSession != null)
            {
                CurrentAccountChanged?.Invoke(CurrentSession);
            }
        }
    }

    public async Task<bool> LogoutSessionAsync(long userId)
    {
        ThrowIfDisposed();

        if (!_sessions.TryGetValue(userId, out var session))
        {
            return false;
        }

        var wasCurrent = ReferenceEquals(
            CurrentSession,
            session
        );

        // Captured before the session is disposed, because cleanup runs after the dispose.
        var accountDirectory = Path.GetDirectoryName(
            session.DatabaseDirectory
        );

        try
        {
            // If LogOut throws, the method returns false and the session stays registered, with
            // CurrentSession unchanged.
            await session.ExecuteAsync(
                new LogOut()
            );
        }
        catch (Exception ex)
        {
            return false;
        }

        _sessions.Remove(userId);

        session.Dispose();

        if (!string.IsNullOrWhiteSpace(accountDirectory))
        {
            // Deletes the database, files and account.json but keeps the empty account folder,
            // which LoadExistingSessionsAsync then skips for lack of a database folder.
            CleanupLoggedOutAccount(
                accountDirectory
            );
        }

        CurrentSession = wasCurrent ? _sessions.Values.FirstOrDefault() : CurrentSession;
        AccountRemoved?.Invoke(session);

        if (wasCurrent)
        {
            if (CurrentSession != null)
            {
                CurrentAccountChanged?.Invoke(
                    CurrentSession
                );
            }
        }

        return true;
    }

    private void CleanupLoggedOutAccount(
        string accountDirectory)
    {
        try
        {
            if (!Directory.Exists(accountDirectory))
            {
                return;
            }

            var databaseDirectory = Path.Combine(
                accountDirectory,
                "database"
            );

            var filesDirectory = Path.Combine(
                accountDirectory,
                "files"
            );

            var accountInfoPath = Path.Combine(
                accountDirectory,
                "account.json"
            );

            if (Directory.Exists(databaseDirectory))
            {
                Directory.Delete(
                    databaseDirectory,
                    recursive: true
                );
            }

            if (Directory.Exists(filesDirectory))
            {
                Directory.Delete(
                    filesDirectory,
                    recursive: true
                );
            }

            if (System.IO.File.Exists(accountInfoPath))
            {
                System.IO.File.Delete(accountInfoPath);
            }
        }
        catch (Exception ex)
        {
        }
    }

    private void SaveAccountJson(
        string accountDirectory,
        User user)
    {
        try
        {
            // AccountId is the folder's name and Authorized is always written as true; this record
            // is the only input LoadExistingSessionsAsync uses to pick which folders to open.
            var accountInfo = new AccountJsonInfo
            {
                AccountId = Path.GetFileName(
                    accountDirectory
                ),

                UserId = user.Id,

                FirstName = user.FirstName ?? "",

                LastName = user.LastName ?? "",

                Username = GetUsername(user),

                Authorized = true
            };

            var json = JsonSerializer.Serialize(
                accountInfo,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                }
            );

            var filePath = Path.Combine(
                accountDirectory,
                "account.json"
            );

            System.IO.File.WriteAllText(
                filePath,
                json
            );
        }
        catch (Exception ex)
        {
        }
    }

    private AccountJsonInfo? LoadAccountJson(
        string accountDirectory)
    {
        try
        {
            var filePath = Path.Combine(
                accountDirectory,
                "account.json"
            );

            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }

            var json = System.IO.File.ReadAllText(
                filePath
            );

            // Fields missing from the JSON keep their defaults, so a file with no Authorized value
            // reads as false and its folder is skipped.
            return JsonSerializer.Deserialize<AccountJsonInfo>(
                json
            );
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    private void DeleteAccountDirectory(
        string accountDirectory)
    {
        try
        {
            if (!Directory.Exists(accountDirectory))
            {
                return;
            }

            Directory.Delete(
                accountDirectory,
                recursive: true
            );
        }
        catch (Exception ex)
        {
        }
    }

    private string GetUserDisplayName(
        User user)
    {
        // Trim removes the joining space when either name is missing; when both are blank the
        // numeric user id is returned.
        var fullName = (
            (user.FirstName ?? "") +
            " " +
            (user.LastName ?? "")
        ).Trim();

        if (!string.IsNullOrWhiteSpace(fullName))
        {
            return fullName;
        }

        return user.Id.ToString();
    }

    private string GetUsername(
        User user)
    {
        if (
            user.Usernames != null &&
            user.Usernames.ActiveUsernames != null
        )
        {
            // Takes the first active username, or an empty string when there is none.
            var username = user.Usernames.ActiveUsernames.FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(username))
            {
                return username;
            }
        }

        return "";
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(
                nameof(TelegramAccountManager)
            );
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Each session is disposed but no folders are deleted, and no removal or change events are
        // raised.
        foreach (var session in _sessions.Values)
        {
            session.Dispose();
        }

        _sessions.Clear();
        CurrentSession = null;
    }
}

/// <summary>
/// The shape of account.json; each default gives a missing property a value of empty, zero or
/// false.
/// </summary>
public class AccountJsonInfo
{
    public string AccountId { get; set; } = "";

    public long UserId { get; set; }

    public string FirstName { get; set; } = "";

    public string LastName { get; set; } = "";

    public string Username { get; set; } = "";

    public bool Authorized { get; set; }
}
