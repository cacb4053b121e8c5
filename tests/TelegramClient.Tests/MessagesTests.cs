/*
 * Tests chat behaviour through MainForm with the MainWindow helpers. WithWindowAsync supplies the
 * window, and OpenChatAsync, SendAsync and Press act on it. Until waits for a condition, and Get
 * and Raise reach private fields and protected event methods by name. Several tests switch between
 * the Alice and Bob accounts to check what the other side sees. The last three tests call
 * TelegramChatService and TelegramMessageService directly on a signed-in session. Message ids and
 * TdLib chat history are used to confirm what actually reached the server.
 */
using System.Reflection;
using TelegramClient.Controls;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using static TdLib.TdApi;
using static TelegramClient.Tests.MainWindow;

namespace TelegramClient.Tests;

// The chat jobs through MainForm itself (MainWindow).
public class MessagesTests
{
    /// <summary>
    /// Uses the first descendant that has a context menu; Single throws unless exactly one item has
    /// that exact text.
    /// </summary>
    private static void Menu(MessageBubbleControl bubble, string item)
    {
        ContextMenuStrip menu = Descendants(bubble).First(c => c.ContextMenuStrip != null).ContextMenuStrip!;
        menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == item).PerformClick();
    }

    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>
    /// True when any part of the control lies in the list's visible area: with a client height of
    /// 400, a control at Top -30 and Bottom 10 counts as shown.
    /// </summary>
    private static bool IsShown(FlowLayoutPanel list, Control control) => control.Bottom > 0 && control.Top < list.ClientSize.Height;

    // Also lets the mention picker's check for focus leaving the box pass first.
    private static Task ClickIntoAsync(TextBox box)
    {
        box.Focus();
        return Task.Delay(300);
    }

    [Fact]
    public Task ChatOpensWithItsLastMessagesAndScrollingUpPagesOlderOnesUntilHistoryEnds()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            MessageInfo[] firstPage = w.Bubbles.Select(Message).ToArray();
            // A chat opens with a first page of exactly 50 messages.
            Assert.Equal(50, firstPage.Length);
            Assert.Contains(firstPage, m => m.IsReply && m.ReplyToSenderName == "Alice Chen" && m.ReplyToText == "老城区的街道");
            Assert.All(firstPage.Where(m => m.IsPhoto || m.IsSticker || m.IsAnimatedEmoji), m => Assert.True(m.IsMediaDownloaded));
            // The chat opens scrolled to its end, so the last bubble becomes visible.
            await Until(() => IsShown(w.List, w.Last));

            var service = Get<TelegramChatService>(w.Form, "_chatService");
            // Each pass scrolls to the top and waits for more bubbles. Including !HasMoreHistory
            // in the wait stops the loop once the history ends.
            while (service.HasMoreHistory)
            {
                int count = w.Bubbles.Length;
                w.List.AutoScrollPosition = Point.Empty;
                // The scroll event is raised by hand, as a drag of the scroll thumb to position 0
                // would raise it.
                Raise(w.List, "OnScroll", new ScrollEventArgs(ScrollEventType.ThumbPosition, 0));
                await Until(() => w.Bubbles.Length > count || !service.HasMoreHistory);
            }

            long[] ids = w.Bubbles.Select(b => b.MessageId).ToArray();
            // More than 50 ids means at least one older page was added, and every id must be
            // greater than the one before it.
            Assert.True(ids.Length > 50 && ids.Zip(ids.Skip(1), (older, newer) => older < newer).All(x => x));
            Assert.Equal("Hi Alice, are you free this weekend?", Message(w.Bubbles[0]).Text);

            // Another chat's bubbles take their place, and theirs are freed.
            MessageBubbleControl[] left = w.Bubbles;
            await w.OpenChatAsync("Carlos Mendes");
            // Every bubble from the earlier chat must be disposed.
            Assert.All(left, b => Assert.True(b.IsDisposed));
        });
    }

    [Fact]
    public Task OlderMessagesStillLoadingWhenAnotherChatOpensStayOutOfIt()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            var loader = Get<ChatMessageLoader>(w.Form, "_chatMessageLoader");
            w.List.AutoScrollPosition = Point.Empty;
            Raise(w.List, "OnScroll", new ScrollEventArgs(ScrollEventType.ThumbPosition, 0));
            // Checked right after the scroll with no await between, so the older page is still
            // pending when the next chat opens.
            Assert.True(loader.IsLoadingOlderMessages);

            await w.OpenChatAsync("Carlos Mendes");
            // Waits for the late page to finish, giving it the chance to land in the wrong chat
            // before the check.
            await Until(() => !loader.IsLoadingOlderMessages);

            Assert.All(w.Bubbles, b => Assert.Equal(w.ChatId, b.ChatId));
        });
    }

    [Fact]
    public Task ChatPickedAfterSwitchingAccountsOpensWhileTheEarlierAccountsChatStillLoads()
    {
        return WithWindowAsync(true, async w =>
        {
            var chats = Get<ListBox>(w.Form, "lstChats");
            var loader = Get<ChatMessageLoader>(w.Form, "_chatMessageLoader");
            // Checked at every turn of the message loop, so Alice's chat is still loading meanwhile.
            async Task SoonAsync(Func<bool> condition)
            {
                // Polls on each turn of the message loop and stops after 10 seconds without
                // failing. A condition that never came true is caught by the later asserts.
                for (DateTime deadline = DateTime.Now.AddSeconds(10); !condition() && DateTime.Now < deadline;)
                {
                    await Task.Yield();
                }
            }
            await Until(() => chats.Items.OfType<ChatInfo>().Any(c => c.Title == "Bob Miller"));
            chats.SelectedItem = chats.Items.OfType<ChatInfo>().Single(c => c.Title == "Bob Miller");
            await SoonAsync(() => loader.IsLoadingChatMessages);

            // As a click on Bob's row, without waiting for Alice's chat.
            var accounts = Get<ListBox>(w.Form, "lstAccounts");
            // Bob's account row is found by its text containing his id.
            accounts.SelectedItem = accounts.Items.Cast<object>().Single(row => row.ToString()!.Contains(StandIn.BobId.ToString()));
            await SoonAsync(() => chats.Items.OfType<ChatInfo>().Any(c => c.Title == "Alice Chen"));

            await w.OpenChatAsync("Alice Chen");
            // TdLib gives a private chat the other user's id, so every bubble in Bob's chat with
            // Alice carries Alice's id.
            Assert.All(w.Bubbles, b => Assert.Equal(StandIn.AliceId, b.ChatId));
        });
    }

    /// <summary>
    /// Mode 1 sends on Enter and not on Ctrl+Enter, mode 0 does the reverse, and a blank box sends
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(1, Keys.Enter, "x", true)]
    [InlineData(1, Keys.Enter | Keys.Control, "x", false)]
    [InlineData(0, Keys.Enter, "x", false)]
    [InlineData(0, Keys.Enter | Keys.Control, "x", true)]
    [InlineData(1, Keys.Enter, "   ", false)]
    public Task EnterOrCtrlEnterSendsAsTheModeSaysAndAnEmptyBoxSendsNothing(int mode, Keys keys, string text, bool sent)
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            Get<ComboBox>(w.Form, "cboSelectSend").SelectedIndex = mode;
            // A non-blank text gets 32 unique hex digits, so only this run's bubble can match; "x"
            // becomes "x" plus that suffix, while "   " is left as it is.
            string typed = text + (text.Trim().Length > 0 ? Guid.NewGuid().ToString("N") : "");
            w.Input.AppendText(typed);

            w.Press(keys);

            // A sent text leaves the box as a bubble; an unsent one stays in the box.
            await (sent ? Until(() => Message(w.Last).Text == typed && w.Input.Text == "") : Task.Delay(1000));
            // A sent message must clear the box; an unsent one must leave the typed text in it.
            Assert.Equal(sent ? "" : typed, w.Input.Text);
        });
    }

    [Fact]
    public Task LongTextWrapsAtTheBubblesWidthInABoxTallEnoughForAllItsLines()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");

            // 12 copies of the 29-character phrase plus 32 hex digits make 380 characters.
            MessageBubbleControl bubble = await w.SendAsync(string.Concat(Enumerable.Repeat("a long line of words to wrap ", 12)) + Guid.NewGuid().ToString("N"));

            TextBox text = Get<TextBox>(bubble, "_textBox");
            Point last = text.GetPositionFromCharIndex(text.TextLength - 1);
            // The last character must be at least two line heights down, so the text wrapped onto
            // three or more lines. It must also leave a full line height below it. With a font
            // height of 15 and a box 60 high, Y must fall between 30 and 45.
            Assert.InRange(last.Y, 2 * text.Font.Height, text.Height - text.Font.Height);
        });
    }

    [Fact]
    public Task ReplyToAJustSentMessageShowsTheReplyBarThenTheReplysHeader()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            MessageBubbleControl original = await w.SendAsync("reply to me " + Guid.NewGuid().ToString("N"));

            var bar = Get<Panel>(Get<ReplyInputBar>(w.Form, "_replyInputBar"), "_panel");

            // The menu item must show the reply bar.
            Menu(original, "回复");
            Assert.True(bar.Visible);
            MessageInfo reply = Message(await w.SendAsync("the reply"));

            // Sending the reply hides the bar.
            Assert.False(bar.Visible);
            // The reply must point to the original's id and carry Alice's name and the original
            // text.
            Assert.Equal((true, original.MessageId, "Alice Chen", Message(original).Text),
                (reply.IsReply, reply.ReplyToMessageId, reply.ReplyToSenderName, reply.ReplyToText));
        });
    }

    [Fact]
    public Task ClickingAReplyHeaderScrollsToTheOriginal()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            // The last bubble that replies to that text; the next line finds its original by id.
            MessageBubbleControl reply = w.Bubbles.Last(b => Message(b).ReplyToText == "我晚上整理一下发给你。");
            MessageBubbleControl original = w.Bubbles.Single(b => b.MessageId == Message(reply).ReplyToMessageId);
            await Until(() => IsShown(w.List, w.Last));
            // The original must start off screen, so that the scroll after the click can be seen.
            Assert.False(IsShown(w.List, original));

            Label header = Descendants(reply).OfType<Label>().Single(l => l.Text == "Alice Chen");
            Raise(header, "OnClick", EventArgs.Empty);

            await Until(() => IsShown(w.List, original));
        });
    }

    [Fact]
    public Task AtSignInAGroupOffersMembersAndThePickedOneIsSentAsTheirMention()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("周末徒步群");
            // The newest id before sending, so the test can tell later that exactly one message
            // was sent.
            long newestBefore = (await NewestAsync(w.Alice, w.ChatId)).Id;
            var picker = Get<MentionPickerController>(w.Form, "_mentionPickerController");
            await ClickIntoAsync(w.Input);
            w.Input.AppendText("@bo");
            await Until(() => Get<Panel>(picker, "_popup").Visible);
            // Exactly one member must match "@bo", shown with the name and username in this form.
            Assert.Equal("Bob Miller    @bob_miller", Assert.Single(Get<ListBox>(picker, "_listBox").Items.Cast<object>()).ToString());

            w.Press(Keys.Enter);
            // Picking replaces "@bo" with the username and a trailing space.
            Assert.Equal("@bob_miller ", w.Input.Text);
            // Text typed in front of the mention moves it along, and so does a mention picked there.
            w.Input.Text = "hi " + w.Input.Text;
            w.Input.SelectionStart = 0;
            // The box now reads "@cahi @bob_miller ", so picking Carlos must move Bob's mention
            // from offset 3 to offset 18.
            w.Input.SelectedText = "@ca";
            await Until(() => Get<Panel>(picker, "_popup").Visible);
            w.Press(Keys.Enter);
            // SendAsync adds "bring water" after the mentions already in the box.
            await w.SendAsync("bring water");

            // Enter went to the picker only: the mention is the one message sent.
            Messages sent = await w.Alice.ExecuteAsync(new GetChatHistory { ChatId = w.ChatId, Limit = 2 });
            // Two messages, newest first: index 1 must be the message that was newest before, so
            // only one message went out.
            Assert.Equal(newestBefore, sent.Messages_[1].Id);
            var text = (MessageContent.MessageText)sent.Messages_[0].Content;
            Assert.Equal("@carlos_mendes hi @bob_miller bring water", text.Text.Text);
            // Offsets and lengths must match the text: "@carlos_mendes" is 14 characters at offset
            // 0, and "@bob_miller" is 11 characters after "@carlos_mendes hi ".
            Assert.Equal([(0, 14, StandIn.CarlosId), (18, 11, StandIn.BobId)],
                text.Text.Entities.Select(m => (m.Offset, m.Length, ((TextEntityType.TextEntityTypeMentionName)m.Type).UserId)).OrderBy(m => m.Offset));
        });
    }

    [Theory]
    [InlineData("Bob Miller", "@bo")]
    [InlineData("周末徒步群", "@bo ")]
    public Task AtSignOffersNoMembersInAPrivateChatOrAfterTheQueryEnded(string chat, string typed)
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync(chat);
            var picker = Get<MentionPickerController>(w.Form, "_mentionPickerController");
            await ClickIntoAsync(w.Input);

            // One keystroke at a time, faster than the member search answers.
            foreach (char c in typed)
            {
                w.Input.AppendText(c.ToString());
            }
            // Gives any late search answer time to open the popup before the check.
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
            Raise(grid, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 4 * 46 + 10, 10, 0));

            Assert.Equal("ok 👍", w.Input.Text);
            // The caret must end just after the inserted emoji.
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

            // Sends through the form's own send handler, bypassing the file dialog.
            await Get<TelegramMessageSendHandler>(w.Form, "_messageSendHandler").SendPhotoAsync(w.Alice, w.ChatId, path);

            await Until(() => Message(w.Last).IsPhoto);
            // The photo's downloaded file must match the sent file byte for byte.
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
            // The edit item must load the message's text into the input box.
            Assert.Equal(Message(bubble).Text, w.Input.Text);
            w.Input.Text = "fixed";
            // In edit mode, Enter must change the message rather than send a new one.
            w.Press(Keys.Enter);
            await Until(() => Message(bubble).Text == "fixed");
            // The same bubble object must be updated and marked as edited.
            Assert.True(Message(bubble).IsEdited);

            await w.SwitchToAsync(w.Bob!);
            await w.OpenChatAsync("Alice Chen");
            // Bob must see the same message id with the new text and the edited mark.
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

            // Alice deletes with revoke set, so the message is removed for Bob too.
            await Get<TelegramMessageDeleteHandler>(w.Form, "_messageDeleteHandler").DeleteAsync(w.Alice, sent, revoke: true);

            // The bubble must leave Bob's open chat without him reopening it.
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

            // A separate send handler under Bob's session writes to his private chat with Alice.
            await new TelegramMessageSendHandler().SendTextAsync(w.Bob!, StandIn.AliceId, text);

            // The message must appear as incoming, not as Alice's own.
            await Until(() => Message(w.Last).Text == text && !Message(w.Last).IsOutgoing);
            // Showing the message in the open chat must bring Alice's unread count to 0.
            await Until(async () => (await w.Alice.ExecuteAsync(new GetChat { ChatId = w.ChatId })).UnreadCount == 0);
        });
    }

    [Fact]
    public Task CopyInTheBubbleMenuPutsItsTextOnTheClipboard()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            // The last text bubble in the chat.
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
            "Bob Miller Private, Carlos Mendes Private, Global Traders 国际贸易交流 Group, Tech Daily Channel, 周末徒步群 Group",
            string.Join(", ", chats.Select(c => c.Title + " " + c.Category).OrderBy(c => c, StringComparer.Ordinal)));
    }

    [Fact]
    public async Task ChatServiceLoadingAnotherChatHoldsOnlyThatChatAndPagesItsHistoryAnew()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        var service = new TelegramChatService(session);

        // Two chats opened at once: only the later one's messages are held.
        Task<IReadOnlyList<MessageInfo>> first = service.LoadChatAsync(StandIn.BobId);
        await service.LoadChatAsync(StandIn.CarlosId);
        await first;
        Assert.All(service.CurrentMessages, m => Assert.Equal(StandIn.CarlosId, m.ChatId));

        // Carlos's history ends within the first page; Bob's older one is still there to page.
        Assert.Empty(await service.LoadMoreHistoryAsync());
        Assert.False(service.HasMoreHistory);
        await service.LoadChatAsync(StandIn.BobId);
        // Opening Bob's chat must reset paging for that chat.
        Assert.True(service.HasMoreHistory);

        // An older page still on its way when another chat opens is not put into that chat.
        Task<IReadOnlyList<MessageInfo>> older = service.LoadMoreHistoryAsync();
        await service.LoadChatAsync(StandIn.CarlosId);
        await older;
        // The late older page from Bob's chat must not appear among Carlos's messages.
        Assert.All(service.CurrentMessages, m => Assert.Equal(StandIn.CarlosId, m.ChatId));
    }

    [Fact]
    public async Task ReplyToADeletedMessageKeepsItsHeaderWithoutTheOriginal()
    {
        using var manager = StandIn.NewManager();
        TelegramAccountSession session = await StandIn.SignInAsync(manager);
        long chatId = StandIn.BobId;
        var messages = new TelegramMessageService(session);
        async Task<long> SendAsync(string text, long replyTo)
        {
            await messages.SendTextMessageAsync(chatId, text, [], replyTo);
            // Waits until the newest message in the chat is a text with exactly this content, then
            // returns its id.
            await Until(async () => (await NewestAsync(session, chatId)).Content is MessageContent.MessageText t && t.Text.Text == text);
            return (await NewestAsync(session, chatId)).Id;
        }
        // The original goes out with replyTo 0 and the reply with the original's id.
        long originalId = await SendAsync("gone soon", 0);
        await SendAsync("about that", originalId);

        await messages.DeleteMessageAsync(chatId, originalId, true);
        // Last() takes the reply as the final message in the loaded list.
        MessageInfo reply = (await new TelegramChatService(session).LoadChatAsync(chatId)).Last();

        // The reply keeps its flag and the original's id, but the sender name and text are null.
        Assert.Equal((true, originalId, null, null), (reply.IsReply, reply.ReplyToMessageId, reply.ReplyToSenderName, reply.ReplyToText));
    }
}
