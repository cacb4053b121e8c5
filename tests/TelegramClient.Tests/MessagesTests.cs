using System.Reflection;
using TelegramClient.Controls;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using static TdLib.TdApi;

namespace TelegramClient.Tests;

/// <summary>
/// The chat jobs through MainForm itself, run on a UI thread with a message loop as Program runs
/// it; the user's clicks and keys are raised on the form's own controls.
/// </summary>
public class MessagesTests
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    private sealed class Window
    {
        public MainForm Form = null!;
        public TelegramAccountManager Manager = null!;
        public TelegramAccountSession Alice = null!;
        public TelegramAccountSession? Bob;

        public TextBox Input => Get<TextBox>(Form, "txtMessage");
        public FlowLayoutPanel List => Get<FlowLayoutPanel>(Form, "lstMessages");
        public long ChatId => Get<long>(Form, "_currentChatId");

        public MessageBubbleControl[] Bubbles => List.Controls.OfType<MessageBubbleControl>().ToArray();

        public MessageBubbleControl Last => Bubbles.Last();

        public async Task OpenChatAsync(string title)
        {
            var chats = Get<ListBox>(Form, "lstChats");
            await Until(() => chats.Items.OfType<ChatInfo>().Any(c => c.Title == title));
            chats.SelectedItem = chats.Items.OfType<ChatInfo>().Single(c => c.Title == title);
            await Until(() => Get<TelegramChatService?>(Form, "_chatService") is { } service
                && service.CurrentChatId == ChatId && Bubbles.Length > 0);
        }

        /// <summary>
        /// Makes the session current by clicking its row in the account list.
        /// </summary>
        public async Task SwitchToAsync(TelegramAccountSession session)
        {
            var accounts = Get<ListBox>(Form, "lstAccounts");
            accounts.SelectedItem = accounts.Items.Cast<object>().Single(row => row.ToString()!.Contains(session.User!.Id.ToString()));
            await Until(() => Manager.CurrentSession == session);
        }

        /// <summary>
        /// Focus moves into the box, and the picker's check for focus leaving it has passed.
        /// </summary>
        public async Task ClickIntoBoxAsync()
        {
            Input.Focus();
            await Task.Delay(300);
        }

        public void Press(Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", Hidden)!.Invoke(Input, [new KeyEventArgs(keys)]);
        }

        /// <summary>
        /// Types the text, presses Enter and waits for its bubble to carry the server's id.
        /// </summary>
        public async Task<MessageBubbleControl> SendAsync(string text)
        {
            Input.AppendText(text);
            string sent = Input.Text.Trim();
            Press(Keys.Enter);
            await Until(() => Bubbles.Any(b => Message(b).Text == sent));
            MessageBubbleControl bubble = Bubbles.Single(b => Message(b).Text == sent);
            await Until(async () => (await NewestAsync(Manager.CurrentSession!, ChatId)).Id == bubble.MessageId);
            return bubble;
        }
    }

    /// <summary>
    /// One UI thread for all the tests, with its message loop, as Program has.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiThread = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        })
        {
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>
    /// Opens MainForm with Alice signed in (and Bob after her, then Alice made current again).
    /// </summary>
    private static Task WithWindowAsync(bool withBob, Func<Window, Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Value.Post(async _ =>
        {
            StandIn.NewManager().Dispose();
            var window = new Window { Form = new MainForm() };
            window.Manager = Get<TelegramAccountManager>(window.Form, "_accountManager");
            try
            {
                window.Form.Show();
                await Until(() => !Application.OpenForms.OfType<TelegramAccountLoadingForm>().Any());
                window.Alice = await StandIn.SignInAsync(window.Manager);
                if (withBob)
                {
                    window.Bob = await StandIn.SignInAsync(window.Manager);
                    // The new account's row is selected once its avatar is in, which makes it current.
                    await Until(() => Get<ListBox>(window.Form, "lstAccounts").SelectedItem?.ToString()!.Contains(StandIn.BobId.ToString()) == true);
                    await window.SwitchToAsync(window.Alice);
                }
                await body(window);
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
            finally
            {
                window.Manager.Dispose();
                window.Form.Dispose();
            }
        }, null);
        return done.Task;
    }

    private static T Get<T>(object owner, string field)
    {
        return (T)owner.GetType().GetField(field, Hidden)!.GetValue(owner)!;
    }

    private static MessageInfo Message(MessageBubbleControl bubble)
    {
        return Get<MessageInfo>(bubble, "_message");
    }

    private static Task Until(Func<bool> condition)
    {
        return Until(() => Task.FromResult(condition()));
    }

    private static async Task Until(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 200; i++)
        {
            if (await condition())
            {
                return;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("The window did not get there.");
    }

    private static async Task<TdLib.TdApi.Message> NewestAsync(TelegramAccountSession session, long chatId)
    {
        Messages page = await session.ExecuteAsync(new GetChatHistory { ChatId = chatId, Limit = 1 });
        return page.Messages_[0];
    }

    /// <summary>
    /// Picks an item of the bubble's right-click menu.
    /// </summary>
    private static void Menu(MessageBubbleControl bubble, string item)
    {
        ContextMenuStrip menu = Descendants(bubble).First(c => c.ContextMenuStrip != null).ContextMenuStrip!;
        menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item).PerformClick();
    }

    private static IEnumerable<Control> Descendants(Control control)
    {
        return control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
    }

    private static bool IsShown(FlowLayoutPanel list, Control control)
    {
        return control.Bottom > 0 && control.Top < list.ClientSize.Height;
    }

    [Fact]
    public Task ChatOpensWithItsLastMessagesAndScrollingToTheTopPagesOlderOnesUntilHistoryEnds()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            MessageInfo[] firstPage = w.Bubbles.Select(Message).ToArray();
            Assert.Equal(50, firstPage.Length);
            Assert.Contains(firstPage, m => m.IsReply && m.ReplyToSenderName == "Alice Chen" && m.ReplyToText == "老城区的街道");
            Assert.All(firstPage.Where(m => m.IsPhoto || m.IsSticker || m.IsAnimatedEmoji), m => Assert.True(m.IsMediaDownloaded));
            Assert.Equal(".tgs", Path.GetExtension(firstPage.Single(m => m.IsAnimatedEmoji).MediaFilePath));
            await Until(() => IsShown(w.List, w.Last));

            var service = Get<TelegramChatService>(w.Form, "_chatService");
            while (service.HasMoreHistory)
            {
                int count = w.Bubbles.Length;
                w.List.AutoScrollPosition = Point.Empty;
                typeof(ScrollableControl).GetMethod("OnScroll", Hidden)!
                    .Invoke(w.List, [new ScrollEventArgs(ScrollEventType.ThumbPosition, 0)]);
                await Until(() => w.Bubbles.Length > count || !service.HasMoreHistory);
            }

            long[] ids = w.Bubbles.Select(b => b.MessageId).ToArray();
            Assert.True(ids.Length > 50);
            Assert.Equal(ids.OrderBy(id => id), ids);
            Assert.Equal(ids.Length, ids.Distinct().Count());
            Assert.Equal("Hi Alice, are you free this weekend?", Message(w.Bubbles[0]).Text);
        });
    }

    [Theory]
    [InlineData(1, Keys.Enter, "x", true)]
    [InlineData(1, Keys.Enter | Keys.Control, "x", false)]
    [InlineData(0, Keys.Enter, "x", false)]
    [InlineData(0, Keys.Enter | Keys.Control, "x", true)]
    [InlineData(1, Keys.Enter, "   ", false)]
    public Task EnterOrCtrlEnterSendsTheBoxAsTheModeSaysAndAnEmptyBoxSendsNothing(int mode, Keys keys, string text, bool sent)
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            long newestBefore = (await NewestAsync(w.Alice, w.ChatId)).Id;
            Get<ComboBox>(w.Form, "cboSelectSend").SelectedIndex = mode;
            string typed = text + (text.Trim().Length > 0 ? Guid.NewGuid().ToString("N") : "");
            w.Input.AppendText(typed);

            w.Press(keys);

            if (sent)
            {
                await Until(() => Message(w.Last).Text == typed);
                Assert.Equal("", w.Input.Text);
            }
            else
            {
                await Task.Delay(1000);
                Assert.Equal(newestBefore, (await NewestAsync(w.Alice, w.ChatId)).Id);
            }
        });
    }

    [Fact]
    public Task ReplyToAJustSentMessageShowsTheReplyBarAndTheSentReplysHeader()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            MessageBubbleControl original = await w.SendAsync("reply to me " + Guid.NewGuid().ToString("N"));

            Menu(original, "回复");
            Assert.True(Get<Panel>(Get<ReplyInputBar>(w.Form, "_replyInputBar"), "_panel").Visible);
            MessageInfo reply = Message(await w.SendAsync("the reply"));

            Assert.True(reply.IsReply);
            Assert.Equal(original.MessageId, reply.ReplyToMessageId);
            Assert.Equal(("Alice Chen", Message(original).Text), (reply.ReplyToSenderName, reply.ReplyToText));
            Assert.False(Get<Panel>(Get<ReplyInputBar>(w.Form, "_replyInputBar"), "_panel").Visible);
        });
    }

    [Fact]
    public Task ClickingAReplyHeaderScrollsToTheOriginal()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            MessageBubbleControl reply = w.Bubbles.Last(b => Message(b).ReplyToText == "我晚上整理一下发给你。");
            MessageBubbleControl original = w.Bubbles.Single(b => b.MessageId == Message(reply).ReplyToMessageId);
            await Until(() => IsShown(w.List, w.Last));
            Assert.False(IsShown(w.List, original));

            Label header = Descendants(reply).OfType<Label>().Single(l => l.Text == "Alice Chen");
            typeof(Control).GetMethod("OnClick", Hidden)!.Invoke(header, [EventArgs.Empty]);

            await Until(() => IsShown(w.List, original));
        });
    }

    [Fact]
    public Task AtSignInAGroupOffersItsMembersAndThePickedOneIsSentAsAMentionOfThatUser()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("周末徒步群");
            long newestBefore = (await NewestAsync(w.Alice, w.ChatId)).Id;
            var picker = Get<MentionPickerController>(w.Form, "_mentionPickerController");
            await w.ClickIntoBoxAsync();
            w.Input.AppendText("@bo");
            await Until(() => Get<Panel>(picker, "_popup").Visible);
            Assert.Equal("Bob Miller    @bob_miller", Assert.Single(Get<ListBox>(picker, "_listBox").Items.Cast<object>()).ToString());

            w.Press(Keys.Enter);
            Assert.Equal("@bob_miller ", w.Input.Text);
            // Text typed in front of the mention moves it along.
            w.Input.Text = "hi " + w.Input.Text;
            await w.SendAsync("bring water");

            // Enter went to the picker only: the mention is the one message sent.
            Messages sent = await w.Alice.ExecuteAsync(new GetChatHistory { ChatId = w.ChatId, Limit = 2 });
            Assert.Equal(newestBefore, sent.Messages_[1].Id);
            var text = (MessageContent.MessageText)sent.Messages_[0].Content;
            Assert.Equal("hi @bob_miller bring water", text.Text.Text);
            TextEntity mention = Assert.Single(text.Text.Entities);
            Assert.Equal((3, 11, StandIn.BobId), (mention.Offset, mention.Length, ((TextEntityType.TextEntityTypeMentionName)mention.Type).UserId));
        });
    }

    [Theory]
    [InlineData("Bob Miller", "@bo")]
    [InlineData("周末徒步群", "@bo ")]
    public Task AtSignOffersNoMembersInAPrivateChatOrOnceTheQueryHasEnded(string chat, string typed)
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync(chat);
            var picker = Get<MentionPickerController>(w.Form, "_mentionPickerController");
            await w.ClickIntoBoxAsync();

            // One keystroke at a time, faster than the member search answers.
            foreach (char c in typed)
            {
                w.Input.AppendText(c.ToString());
            }
            await Task.Delay(1000);

            Assert.False(Get<Panel>(picker, "_popup").Visible);
        });
    }

    [Fact]
    public Task EmojiPickedInThePickerGoesIntoTheBoxAtTheCaret()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            w.Input.AppendText("ok ");
            Get<Button>(w.Form, "btnEmoji").PerformClick();
            var picker = Get<EmojiPicker>(w.Form, "_emojiPicker");
            Control grid = picker.Controls[0];

            // The fifth cell of the first row.
            typeof(Control).GetMethod("OnMouseDown", Hidden)!
                .Invoke(grid, [new MouseEventArgs(MouseButtons.Left, 1, 4 * 46 + 10, 10, 0)]);

            Assert.Equal("ok 👍", w.Input.Text);
            Assert.Equal(w.Input.TextLength, w.Input.SelectionStart);
        });
    }

    [Fact]
    public Task SentImageAppearsAsAPhotoBubble()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            string path = Path.Combine(AppContext.BaseDirectory, "TdLibStandIn", "photo2.png");

            await Get<TelegramMessageSendHandler>(w.Form, "_messageSendHandler").SendPhotoAsync(w.Alice, w.ChatId, path);

            await Until(() => Message(w.Last).IsPhoto);
            Assert.Equal(System.IO.File.ReadAllBytes(path), System.IO.File.ReadAllBytes(Message(w.Last).MediaFilePath!));
        });
    }

    [Fact]
    public Task EditedOwnMessageChangesInTheBubbleAndInTheOtherAccount()
    {
        return WithWindowAsync(true, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            MessageBubbleControl bubble = await w.SendAsync("typo " + Guid.NewGuid().ToString("N"));

            Menu(bubble, "编辑");
            Assert.Equal(Message(bubble).Text, w.Input.Text);
            w.Input.Text = "fixed";
            w.Press(Keys.Enter);
            await Until(() => Message(bubble).Text == "fixed");
            Assert.True(Message(bubble).IsEdited);

            await w.SwitchToAsync(w.Bob!);
            await w.OpenChatAsync("Alice Chen");
            MessageInfo seen = Message(w.Bubbles.Single(b => b.MessageId == bubble.MessageId));
            Assert.Equal(("fixed", true), (seen.Text, seen.IsEdited));
        });
    }

    [Fact]
    public Task MessageDeletedByItsSenderLeavesTheOtherAccountsOpenChat()
    {
        return WithWindowAsync(true, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            MessageBubbleControl bubble = await w.SendAsync("delete me " + Guid.NewGuid().ToString("N"));
            MessageInfo sent = Message(bubble);
            await w.SwitchToAsync(w.Bob!);
            await w.OpenChatAsync("Alice Chen");
            Assert.Contains(w.Bubbles, b => b.MessageId == sent.MessageId);

            await Get<TelegramMessageDeleteHandler>(w.Form, "_messageDeleteHandler").DeleteAsync(w.Alice, sent, revoke: true);

            await Until(() => w.Bubbles.All(b => b.MessageId != sent.MessageId));
            Assert.NotEqual(sent.MessageId, (await NewestAsync(w.Alice, sent.ChatId)).Id);
        });
    }

    [Fact]
    public Task MessageArrivingInTheOpenChatAppearsAtOnceAndTheChatIsRead()
    {
        return WithWindowAsync(true, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            string text = "live " + Guid.NewGuid().ToString("N");

            await new TelegramMessageSendHandler().SendTextAsync(w.Bob!, StandIn.AliceId, text);

            await Until(() => Message(w.Last).Text == text && !Message(w.Last).IsOutgoing);
            await Until(async () => (await w.Alice.ExecuteAsync(new GetChat { ChatId = w.ChatId })).UnreadCount == 0);
        });
    }

    [Fact]
    public Task CopyInTheBubbleMenuPutsItsTextOnTheClipboard()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            MessageBubbleControl bubble = w.Bubbles.Last(b => Message(b).IsText);

            Menu(bubble, "复制");

            Assert.Equal(Message(bubble).Text, Clipboard.GetText());
        });
    }

    [Fact]
    public async Task ChatListShowsPrivateChatsGroupsAndChannelsUnderTheirCategory()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);

        List<ChatInfo> chats = await session.LoadChatsAsync();

        Assert.Equal(
            new[] { ("Bob Miller", ChatCategory.Private), ("Carlos Mendes", ChatCategory.Private), ("Global Traders 国际贸易交流", ChatCategory.Group), ("Tech Daily", ChatCategory.Channel), ("周末徒步群", ChatCategory.Group) },
            chats.Select(c => (c.Title, c.Category)).OrderBy(c => c.Title, StringComparer.Ordinal));
    }

    [Fact]
    public async Task ReplyToADeletedMessageKeepsItsHeaderWithoutTheOriginal()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        long chatId = StandIn.BobId;
        var messages = new TelegramMessageService(session);
        await messages.SendTextMessageAsync(chatId, "gone soon", [], 0);
        await Until(async () => (await NewestAsync(session, chatId)).Content is MessageContent.MessageText { Text.Text: "gone soon" });
        long originalId = (await NewestAsync(session, chatId)).Id;
        await messages.SendTextMessageAsync(chatId, "about that", [], originalId);
        await Until(async () => (await NewestAsync(session, chatId)).Content is MessageContent.MessageText { Text.Text: "about that" });

        await messages.DeleteMessageAsync(chatId, originalId, true);
        MessageInfo reply = (await new TelegramChatService(session).LoadChatAsync(chatId)).Last();

        Assert.Equal((true, originalId, null, null), (reply.IsReply, reply.ReplyToMessageId, reply.ReplyToSenderName, reply.ReplyToText));
    }
}
