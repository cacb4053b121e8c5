using System.Reflection;
using TelegramClient.Controls;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using static TdLib.TdApi;

namespace TelegramClient.Tests;

public class AccountsTests
{
    private const string AliceRow = "🟢 Alice Chen [5000000001]";
    private const string BobRow = "🟢 Bob Miller [5000000002]";

    /// <summary>
    /// The program's main window on this thread, with a message loop pumped while the test waits
    /// and a user who answers every message box and types Bob's password when asked.
    /// </summary>
    private sealed class Window : IDisposable
    {
        private readonly SynchronizationContext? _oldContext = SynchronizationContext.Current;
        private readonly System.Windows.Forms.Timer _user = new() { Interval = 50 };
        private readonly HashSet<Form> _answered = [];

        public readonly MainForm Form;
        public readonly List<string> MessageBoxes = [];
        public DialogResult Answer = DialogResult.OK;
        public readonly bool LoadingShown;

        public Window(bool keepSavedAccounts = false)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            if (!keepSavedAccounts)
            {
                StandIn.NewManager().Dispose();
            }
            _user.Tick += (_, _) => ActAsUser();
            _user.Start();
            System.IO.File.AppendAllText("/tmp/acc/dbg.log", "ctor " + DateTime.Now.ToString("ss.fff") + "\n");
            Form = new MainForm();
            System.IO.File.AppendAllText("/tmp/acc/dbg.log", "new " + DateTime.Now.ToString("ss.fff") + "\n");
            Form.Show();
            System.IO.File.AppendAllText("/tmp/acc/dbg.log", "shown " + DateTime.Now.ToString("ss.fff") + "\n");
            // Load restores the saved accounts with the loading window shown until they are back.
            LoadingShown = Application.OpenForms.OfType<TelegramAccountLoadingForm>().Any();
            Pump(() => !Application.OpenForms.OfType<TelegramAccountLoadingForm>().Any());
        }

        public ListBox Accounts => Find<ListBox>("lstAccounts");
        public ListBox Chats => Find<ListBox>("lstChats");
        public TelegramAccountManager Manager => Field<TelegramAccountManager>("_accountManager");
        public AccountUnreadManager Unread => Field<AccountUnreadManager>("_accountUnreadManager");
        public string[] Rows => Accounts.Items.Cast<object>().Select(i => i.ToString()!).ToArray();
        public bool ChatsLoaded => Chats.Enabled && Chats.Items.Count > 0 && Chats.Items[0] is ChatInfo;

        public T Find<T>(string name) where T : Control => (T)Form.Controls.Find(name, true).Single();

        public T Field<T>(string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

        public void AddAccount(int expectedRows)
        {
            System.IO.File.AppendAllText("/tmp/acc/dbg.log", "click " + DateTime.Now.ToString("ss.fff") + "\n");
            Find<Button>("btnAddAccount").PerformClick();
            System.IO.File.AppendAllText("/tmp/acc/dbg.log", "clicked " + DateTime.Now.ToString("ss.fff") + "\n");
            Pump(() => Rows.Length == expectedRows && ChatsLoaded
                && Rows.Last().EndsWith($"[{Manager.CurrentSession?.User?.Id}]"));
        }

        public void SelectRow(string row)
        {
            Accounts.SelectedIndex = Array.IndexOf(Rows, row);
            Pump(() => ChatsLoaded);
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

        private void ActAsUser()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                // Mono's message box is a form of this name.
                if (form.GetType().Name == "MessageBoxForm" && form.Visible && _answered.Add(form))
                {
                    MessageBoxes.Add(form.Text); System.IO.File.AppendAllText("/tmp/acc/dbg.log", "box " + DateTime.Now.ToString("ss.fff") + "\n");
                    form.DialogResult = Answer;
                }
                if (form is TelegramQrLoginForm && _answered.Add(form))
                {
                    var am = (AuthorizationManager)typeof(TelegramQrLoginForm).GetField("_authorizationManager", BindingFlags.NonPublic|BindingFlags.Instance)!.GetValue(form)!;
                    System.IO.File.AppendAllText("/tmp/acc/dbg.log", "hook cur=" + am.CurrentState?.GetType().Name + "\n");
                    am.AuthorizationStateChanged += st => System.IO.File.AppendAllText("/tmp/acc/dbg.log", "state " + st.GetType().Name + " " + DateTime.Now.ToString("ss.fff") + " t" + Thread.CurrentThread.ManagedThreadId + "\n");
                }
                if (form is TelegramQrLoginForm) { var tb = form.Controls.OfType<TextBox>().First(); System.IO.File.AppendAllText("/tmp/acc/dbg.log", "tick pw visible=" + tb.Visible + " enabled=" + tb.Enabled + "\n"); }
                TextBox? password = form.Controls.OfType<TextBox>().FirstOrDefault(t => t.UseSystemPasswordChar && t.Visible && t.Enabled);
                if (form is TelegramQrLoginForm && password != null)
                {
                    password.Text = StandIn.BobPassword;
                    form.Controls.OfType<Button>().Single(b => b.Text == "确认登录").PerformClick();
                }
            }
        }

        public void Dispose()
        {
            Answer = DialogResult.Yes;
            Form.Close();
            _user.Dispose();
            SynchronizationContext.SetSynchronizationContext(_oldContext);
        }
    }

    private static void Pump(Func<bool> done)
    {
        DateTime until = DateTime.Now.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.Now < until, "Timed out waiting for the window.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static T Run<T>(Task<T> task)
    {
        Pump(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    private static readonly string AccountsDirectory = Path.Combine(AppContext.BaseDirectory, "data", "accounts");

    [Fact]
    public void SavedAccountIsRestoredAtStartUnderTheLoadingWindow()
    {
        using (TelegramAccountManager earlier = StandIn.NewManager())
        {
            Run(StandIn.SignInAsync(earlier));
        }

        using var window = new Window(keepSavedAccounts: true);
        Pump(() => window.ChatsLoaded);

        Assert.True(window.LoadingShown);
        Assert.Equal([AliceRow], window.Rows);
        Assert.Equal(StandIn.AliceId, window.Manager.CurrentSession!.User!.Id);
        Assert.Equal("Telegram Client - Alice Chen", window.Form.Text);
    }

    [Fact]
    public void LoadFailureIsShownInsteadOfThrown()
    {
        using var window = new Window();
        window.Manager.Dispose();

        AggregateException? thrown = Run(new AccountStartupLoader(window.Form, window.Manager).LoadAsync().ContinueWith(t => t.Exception));

        Assert.Null(thrown);
        Assert.Equal(["Telegram"], window.MessageBoxes);
        Assert.Empty(Application.OpenForms.OfType<TelegramAccountLoadingForm>());
    }

    [Fact]
    public void AddedAccountSignsInByQrCodeAndBecomesCurrentWithItsAvatar()
    {
        using var window = new Window();

        window.AddAccount(1);

        Assert.Equal([AliceRow], window.Rows);
        Assert.Equal(["登录成功"], window.MessageBoxes);
        Assert.True(window.Field<Dictionary<long, Image>>("_accountAvatarCache").ContainsKey(StandIn.AliceId));
        Assert.Contains(window.Chats.Items.Cast<ChatInfo>(), c => c.Title == "Bob Miller");
    }

    [Fact]
    public void SecondAccountNeedsItsPasswordAndASignedInAccountIsRefused()
    {
        using var window = new Window();
        window.AddAccount(1);

        window.AddAccount(2);
        window.MessageBoxes.Clear();
        window.Find<Button>("btnAddAccount").PerformClick();
        Pump(() => window.MessageBoxes.Count > 0);
        Pump(() => Directory.GetDirectories(AccountsDirectory, "temp_*").Length == 0);

        Assert.Equal([AliceRow, BobRow], window.Rows);
        Assert.Equal(["添加账号"], window.MessageBoxes);
        Assert.Equal(StandIn.BobId, window.Manager.CurrentSession!.User!.Id);
    }

    [Fact]
    public void ClickingAnAccountSwitchesTheChatListWhichTabsAndSearchNarrow()
    {
        using var window = new Window();
        window.AddAccount(1);
        window.AddAccount(2);

        System.IO.File.AppendAllText("/tmp/acc/dbg.log", "a\n");
        window.SelectRow(AliceRow);
        System.IO.File.AppendAllText("/tmp/acc/dbg.log", "b\n");
        ChatInfo[] all = window.Chats.Items.Cast<ChatInfo>().ToArray();
        window.Find<TabControl>("tabChatFilter").SelectedIndex = 2;
        System.IO.File.AppendAllText("/tmp/acc/dbg.log", "c\n");
        ChatInfo[] groups = window.Chats.Items.Cast<ChatInfo>().ToArray();
        window.Find<TextBox>("txtSearch").Text = "Glo";
        System.IO.File.AppendAllText("/tmp/acc/dbg.log", "d\n");

        Assert.Equal(StandIn.AliceId, window.Manager.CurrentSession!.User!.Id);
        Assert.Contains(all, c => c.Title == "Bob Miller");
        Assert.DoesNotContain(all, c => c.Title == "Alice Chen");
        Assert.All(groups, c => Assert.Equal(ChatCategory.Group, c.Category));
        Assert.Equal(["Global Traders 国际贸易交流"], window.Chats.Items.Cast<ChatInfo>().Select(c => c.Title));
    }

    [Theory]
    [InlineData("尚未登录账号")]
    [InlineData("🟢 Someone [42]")]
    [InlineData(BobRow)]
    public void SelectingThePlaceholderAnUnknownOrTheCurrentAccountChangesNothing(string row)
    {
        using var window = new Window();
        window.AddAccount(1);
        window.AddAccount(2);
        int changes = 0;
        window.Manager.CurrentAccountChanged += _ => changes++;

        new AccountSelectionHandler(window.Form, window.Manager).SelectAccount(row);

        Assert.Equal(0, changes);
        Assert.Equal(StandIn.BobId, window.Manager.CurrentSession!.User!.Id);
    }

    [Fact]
    public void MessageForTheOtherAccountRaisesItsBadgeUntilItBecomesCurrent()
    {
        using var window = new Window();
        window.AddAccount(1);
        window.AddAccount(2);

        Run(window.Manager.CurrentSession!.ExecuteAsync(new SendMessage
        {
            ChatId = StandIn.AliceId,
            InputMessageContent = new InputMessageContent.InputMessageText { Text = new FormattedText { Text = "你好" } }
        }));
        Pump(() => window.Unread.GetUnreadCount(StandIn.AliceId) == 1);
        int bobUnread = window.Unread.GetUnreadCount(StandIn.BobId);
        window.SelectRow(AliceRow);

        Assert.Equal(0, bobUnread);
        Assert.Equal(0, window.Unread.GetUnreadCount(StandIn.AliceId));
    }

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
    public void LogOutRemovesTheAccountAndItsDataAndAfterTheLastTheWindowIsEmpty()
    {
        using var window = new Window();
        window.AddAccount(1);
        window.AddAccount(2);
        window.Answer = DialogResult.Yes;

        window.LogOut(BobRow);
        Pump(() => window.Rows.Length == 1 && window.ChatsLoaded);
        string[] rowsAfterBob = window.Rows;
        long? currentAfterBob = window.Manager.CurrentSession?.User?.Id;
        window.LogOut(AliceRow);
        Pump(() => window.Manager.Sessions.Count == 0);

        Assert.Equal([AliceRow], rowsAfterBob);
        Assert.Equal(StandIn.AliceId, currentAfterBob);
        Assert.False(Directory.Exists(Path.Combine(AccountsDirectory, StandIn.BobId.ToString(), "database")));
        Assert.Equal(["尚未登录账号"], window.Rows);
        Assert.Empty(window.Chats.Items);
        Assert.Equal("Telegram Client", window.Form.Text);
    }

    [Fact]
    public void LogOutAnsweredNoKeepsTheAccount()
    {
        using var window = new Window();
        window.AddAccount(1);
        window.Answer = DialogResult.No;

        window.LogOut(AliceRow);
        Pump(() => window.MessageBoxes.Contains("退出登录"));

        Assert.Equal([AliceRow], window.Rows);
        Assert.True(Directory.Exists(Path.Combine(AccountsDirectory, StandIn.AliceId.ToString(), "database")));
    }

    [Fact]
    public void AvatarWithoutPhotoOrFailingDownloadIsEmptyAndUnreadableFileDrawsTheInitial()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = Run(StandIn.SignInAsync(manager));
        var drawer = new AvatarDrawer([], [], manager);
        string notAnImage = Path.GetTempFileName();
        using var bitmap = new Bitmap(48, 48);

        string none = Run(drawer.GetAccountAvatarPathAsync(session, new User { Id = 1 }));
        string failed = Run(drawer.GetAccountAvatarPathAsync(session, new User
        {
            Id = 1,
            ProfilePhoto = new ProfilePhoto { Small = new TdLib.TdApi.File { Id = 999999 } }
        }));
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            drawer.DrawChatAvatar(g, new ChatInfo { ChatId = 7, Title = "😀 Fun", AvatarPath = notAnImage }, new Rectangle(0, 0, 48, 48));
        }

        Assert.Equal(("", ""), (none, failed));
        Assert.NotEqual(0, bitmap.GetPixel(24, 4).A);
        Assert.Equal(0, bitmap.GetPixel(1, 1).A);
    }
}
