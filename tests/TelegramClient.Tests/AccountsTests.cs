using TelegramClient.Controls;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using static TdLib.TdApi;
using static TelegramClient.Tests.MainWindow;

namespace TelegramClient.Tests;

public class AccountsTests
{
    private const string AliceRow = "🟢 Alice Chen [5000000001]";
    private const string BobRow = "🟢 Bob Miller [5000000002]";

    private static readonly string AccountsDirectory = Path.Combine(AppContext.BaseDirectory, "data", "accounts");

    /// <summary>
    /// MainForm as Program starts it, with a user who answers every message box with Answer.
    /// </summary>
    private sealed class Window : IDisposable
    {
        private readonly System.Windows.Forms.Timer _user = new() { Interval = 50 };
        private readonly HashSet<Form> _answered = [];

        public readonly MainForm Form = new();
        public readonly List<string> MessageBoxes = [];
        public DialogResult Answer = DialogResult.OK;
        public bool LoadingShown;

        public ListBox Accounts => Find<ListBox>("lstAccounts");
        public ListBox Chats => Find<ListBox>("lstChats");
        public TelegramAccountManager Manager => Get<TelegramAccountManager>(Form, "_accountManager");
        public AccountUnreadManager Unread => Get<AccountUnreadManager>(Form, "_accountUnreadManager");
        public string[] Rows => Accounts.Items.Cast<object>().Select(i => i.ToString()!).ToArray();
        public bool ChatsLoaded => Chats.Enabled && Chats.Items.Count > 0 && Chats.Items[0] is ChatInfo;

        public static async Task<Window> OpenAsync(bool keepSavedAccounts = false)
        {
            if (!keepSavedAccounts)
            {
                StandIn.NewManager().Dispose();
            }
            var window = new Window();
            window._user.Tick += (_, _) => window.AnswerMessageBoxes();
            window._user.Start();
            window.Form.Show();
            // Load restores the saved accounts under the loading window.
            window.LoadingShown = Application.OpenForms.OfType<TelegramAccountLoadingForm>().Any();
            await Until(() => !Application.OpenForms.OfType<TelegramAccountLoadingForm>().Any());
            return window;
        }

        public T Find<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();

        public async Task AddAccountAsync(int expectedRows)
        {
            Find<Button>("btnAddAccount").PerformClick();
            await Until(() => Rows.Length == expectedRows && ChatsLoaded
                && Rows.Last().EndsWith($"[{Manager.CurrentSession?.User?.Id}]"));
        }

        /// <summary>
        /// Signs Bob in without the QR window, into whose password box the tests do not type.
        /// </summary>
        public async Task SignInBobAsync()
        {
            await StandIn.SignInAsync(Manager);
            await Until(() => Rows.Length == 2 && ChatsLoaded);
        }

        public async Task SelectRowAsync(string row)
        {
            Accounts.SelectedIndex = Array.IndexOf(Rows, row);
            await Until(() => ChatsLoaded);
        }

        /// <summary>
        /// Right-clicks the row and picks "退出登录" in its menu.
        /// </summary>
        public void LogOut(string row)
        {
            Rectangle bounds = Accounts.GetItemRectangle(Array.IndexOf(Rows, row));
            var point = new Point(bounds.X + 20, bounds.Y + bounds.Height / 2);
            Cursor.Position = Accounts.PointToScreen(point);
            ContextMenuStrip menu = Accounts.ContextMenuStrip!;
            menu.Show(Accounts, point);
            ToolStripItem item = Assert.Single(menu.Items.Cast<ToolStripItem>());
            Assert.Equal("退出登录", item.Text);
            item.PerformClick();
            menu.Close();
        }

        private void AnswerMessageBoxes()
        {
            // Mono's message box is a form of this name.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
            {
                if (box.Visible && _answered.Add(box))
                {
                    MessageBoxes.Add(box.Text);
                    box.DialogResult = Answer;
                }
            }
        }

        public void Dispose()
        {
            _user.Dispose();
            Manager.Dispose();
            Form.Dispose();
        }
    }

    [Fact]
    public Task SavedAccountIsRestoredAtStartUnderTheLoadingWindow() => OnUiThreadAsync(async () =>
    {
        using (TelegramAccountManager earlier = StandIn.NewManager())
        {
            await StandIn.SignInAsync(earlier);
        }

        using Window window = await Window.OpenAsync(keepSavedAccounts: true);
        await Until(() => window.ChatsLoaded);

        Assert.True(window.LoadingShown);
        Assert.Equal([AliceRow], window.Rows);
        Assert.Equal(StandIn.AliceId, window.Manager.CurrentSession!.User!.Id);
        Assert.Equal("Telegram Client - Alice Chen", window.Form.Text);
    });

    [Fact]
    public Task LoadFailureIsShownInsteadOfThrown() => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();
        window.Manager.Dispose();

        Exception? thrown = await Record.ExceptionAsync(() => new AccountStartupLoader(window.Form, window.Manager).LoadAsync());

        Assert.Null(thrown);
        Assert.Equal(["Telegram"], window.MessageBoxes);
        Assert.Empty(Application.OpenForms.OfType<TelegramAccountLoadingForm>());
    });

    [Fact]
    public Task AddedAccountSignsInByQrCodeAndBecomesCurrentWithItsAvatar() => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();

        await window.AddAccountAsync(1);

        Assert.Equal([AliceRow], window.Rows);
        Assert.Equal(["登录成功"], window.MessageBoxes);
        Assert.True(Get<Dictionary<long, Image>>(window.Form, "_accountAvatarCache").ContainsKey(StandIn.AliceId));
        Assert.Contains(window.Chats.Items.Cast<ChatInfo>(), c => c.Title == "Bob Miller");
    });

    [Fact]
    public async Task UpdatesReachTheHandlersInTheOrderTdLibSentThem()
    {
        using var client = new TdClientWrapper();
        var seen = new List<string>();
        client.UpdateReceived += update =>
        {
            // The first update's handler is slow; the next one still comes after it.
            if (update is TdLib.TdApi.Update.UpdateAuthorizationState)
            {
                Thread.Sleep(300);
            }
            lock (seen)
            {
                seen.Add(update.GetType().Name);
            }
            return Task.CompletedTask;
        };

        await Until(() => seen.Count == 2);

        Assert.Equal(["UpdateAuthorizationState", "UpdateConnectionState"], seen);
    }

    [Fact]
    public Task AccountSignedInAlreadyIsRefusedAndItsTemporarySessionRemoved() => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();
        await window.AddAccountAsync(1);
        await window.SignInBobAsync();
        window.MessageBoxes.Clear();

        window.Find<Button>("btnAddAccount").PerformClick();
        await Until(() => window.MessageBoxes.Count > 0 && Directory.GetDirectories(AccountsDirectory, "temp_*").Length == 0);

        Assert.Equal([AliceRow, BobRow], window.Rows);
        Assert.Equal(["添加账号"], window.MessageBoxes);
        Assert.Equal(StandIn.BobId, window.Manager.CurrentSession!.User!.Id);
    });

    [Fact]
    public Task ClickingAnAccountSwitchesTheChatListWhichTabsAndSearchNarrow() => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();
        await window.AddAccountAsync(1);
        await window.SignInBobAsync();
        var messages = Get<MessageListController>(window.Form, "_messageListController");
        window.Chats.SelectedIndex = 0;
        await Until(() => messages.HasMessages && window.Chats.Enabled);

        await window.SelectRowAsync(AliceRow);
        bool bobsChatStillShown = messages.HasMessages || window.Find<Label>("lblChatName").Text != "";
        ChatInfo[] all = window.Chats.Items.Cast<ChatInfo>().ToArray();
        window.Find<TabControl>("tabChatFilter").SelectedIndex = 2;
        ChatInfo[] groups = window.Chats.Items.Cast<ChatInfo>().ToArray();
        window.Find<TextBox>("txtSearch").Text = "Glo";

        Assert.Equal(StandIn.AliceId, window.Manager.CurrentSession!.User!.Id);
        Assert.False(bobsChatStillShown);
        Assert.Contains(all, c => c.Title == "Bob Miller");
        Assert.DoesNotContain(all, c => c.Title == "Alice Chen");
        Assert.All(groups, c => Assert.Equal(ChatCategory.Group, c.Category));
        Assert.Equal(["Global Traders 国际贸易交流"], window.Chats.Items.Cast<ChatInfo>().Select(c => c.Title));
    });

    [Theory]
    [InlineData("尚未登录账号")]
    [InlineData("🟢 Someone [42]")]
    [InlineData(BobRow)]
    public Task SelectingThePlaceholderAnUnknownOrTheCurrentAccountChangesNothing(string row) => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();
        await window.AddAccountAsync(1);
        await window.SignInBobAsync();
        int changes = 0;
        window.Manager.CurrentAccountChanged += _ => changes++;

        new AccountSelectionHandler(window.Form, window.Manager).SelectAccount(row);

        Assert.Equal(0, changes);
        Assert.Equal(StandIn.BobId, window.Manager.CurrentSession!.User!.Id);
    });

    [Fact]
    public Task MessageForTheOtherAccountRaisesItsBadgeUntilItBecomesCurrent() => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();
        await window.AddAccountAsync(1);
        await window.SignInBobAsync();

        await window.Manager.CurrentSession!.ExecuteAsync(new SendMessage
        {
            ChatId = StandIn.AliceId,
            InputMessageContent = new InputMessageContent.InputMessageText { Text = new FormattedText { Text = "你好" } }
        });
        await Until(() => window.Unread.GetUnreadCount(StandIn.AliceId) == 1);
        int bobUnread = window.Unread.GetUnreadCount(StandIn.BobId);
        await window.SelectRowAsync(AliceRow);

        Assert.Equal(0, bobUnread);
        Assert.Equal(0, window.Unread.GetUnreadCount(StandIn.AliceId));
    });

    [Fact]
    public void UnreadCountsAreKeptPerAccountAcrossThreadsAndChangesAreAnnounced()
    {
        var unread = new AccountUnreadManager();
        var announced = new System.Collections.Concurrent.ConcurrentBag<long>();
        unread.UnreadChanged += announced.Add;

        Parallel.For(0, 1000, i => unread.Increment(i % 2 == 0 ? 1 : 2));
        unread.Clear(1);
        unread.Clear(1);
        unread.Remove(2);
        unread.Remove(2);

        Assert.Equal((0, 0), (unread.GetUnreadCount(1), unread.GetUnreadCount(2)));
        Assert.Equal((501, 501), (announced.Count(id => id == 1), announced.Count(id => id == 2)));
    }

    [Fact]
    public Task LogOutRemovesTheAccountAndItsDataAndAfterTheLastTheWindowIsEmpty() => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();
        await window.AddAccountAsync(1);
        await window.SignInBobAsync();
        window.Answer = DialogResult.Yes;

        window.LogOut(BobRow);
        await Until(() => window.Rows.Length == 1 && window.ChatsLoaded);
        string[] rowsAfterBob = window.Rows;
        long? currentAfterBob = window.Manager.CurrentSession?.User?.Id;
        window.LogOut(AliceRow);
        await Until(() => window.Manager.Sessions.Count == 0);

        Assert.Equal([AliceRow], rowsAfterBob);
        Assert.Equal(StandIn.AliceId, currentAfterBob);
        Assert.False(Directory.Exists(Path.Combine(AccountsDirectory, StandIn.BobId.ToString(), "database")));
        Assert.Equal(["尚未登录账号"], window.Rows);
        Assert.Empty(window.Chats.Items);
        Assert.Equal("Telegram Client", window.Form.Text);
    });

    [Fact]
    public Task LogOutAnsweredNoKeepsTheAccount() => OnUiThreadAsync(async () =>
    {
        using Window window = await Window.OpenAsync();
        await window.AddAccountAsync(1);
        window.Answer = DialogResult.No;

        window.LogOut(AliceRow);
        await Until(() => window.MessageBoxes.Contains("退出登录"));

        Assert.Equal([AliceRow], window.Rows);
        Assert.True(Directory.Exists(Path.Combine(AccountsDirectory, StandIn.AliceId.ToString(), "database")));
    });

    [Fact]
    public async Task AvatarWithoutPhotoOrFailingDownloadIsEmptyAndUnreadableFileDrawsTheInitial()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        var drawer = new AvatarDrawer([], [], manager);
        string notAnImage = Path.GetTempFileName();
        using var bitmap = new Bitmap(48, 48);

        string none = await drawer.GetAccountAvatarPathAsync(session, new User { Id = 1 });
        string failed = await drawer.GetAccountAvatarPathAsync(session, new User
        {
            Id = 1,
            ProfilePhoto = new ProfilePhoto { Small = new TdLib.TdApi.File { Id = 999999 } }
        });
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            drawer.DrawChatAvatar(g, new ChatInfo { ChatId = 7, Title = "😀 Fun", AvatarPath = notAnImage }, new Rectangle(0, 0, 48, 48));
        }

        Assert.Equal(("", ""), (none, failed));
        Assert.NotEqual(0, bitmap.GetPixel(24, 4).A);
        Assert.Equal(0, bitmap.GetPixel(1, 1).A);
    }
}
