/*
 * Drives translation through the real main window: each window test goes through WithWindowAsync,
 * opens a chat, changes that chat's settings through the form's own TranslationSettingsService or
 * through the language dialog, then polls with Until until the bubbles, the chat's stored messages
 * or the TranslationDatabase show the expected text. The translation server's answers can be
 * recognised by a "[language] " prefix before the source text, and bubbles show them after "译文：".
 * The endpoint comes from an environment variable that the constructor resets before each test, so
 * a test that points it at StoppedEndpoint does not leave the next test in this class without a
 * server. The last theories call TranslationService and TranslationDatabase directly, without a
 * window.
 */
using System.Net;
using System.Net.Sockets;
using TelegramClient.Controls;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using TelegramClient.Translation;
using static TdLib.TdApi;
using static TelegramClient.Tests.MainWindow;

namespace TelegramClient.Tests;

/// <summary>
/// The translation jobs through MainForm as Program runs it, with the stand-in translation server
/// on a free local port; a second free port stands for a stopped server.
/// </summary>
public class TranslationTests
{
    /// <summary>
    /// The variable these tests set to choose which translation server is used.
    /// </summary>
    private const string EndpointSetting = "TELEGRAMCLIENT_TRANSLATION_ENDPOINT";

    /// <summary>
    /// Static initializers run once and in declaration order, so every test of the class shares
    /// this one started server, and StoppedEndpoint's port is taken only after it has started.
    /// </summary>
    private static readonly string Endpoint = StartServer();
    /// <summary>
    /// A port that was free and then released, with nothing in these tests listening on it; it is
    /// used wherever a test needs the translation server unreachable.
    /// </summary>
    private static readonly string StoppedEndpoint = "http://127.0.0.1:" + FreePort();

    /// <summary>
    /// xUnit creates a new instance for each test, so this undoes any switch to StoppedEndpoint
    /// made by an earlier test of the class.
    /// </summary>
    public TranslationTests()
    {
        Environment.SetEnvironmentVariable(EndpointSetting, Endpoint);
    }

    private static string StartServer()
    {
        int port = FreePort();
        new StandInServer.Server(port, null).Start();
        return "http://127.0.0.1:" + port;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, and stopping the listener at once releases
    /// it for the caller to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Goes through the form's own private instance, fetched by field name with Get, rather than a
    /// new service.
    /// </summary>
    private static TranslationSettingsService Settings(MainWindow w) => Get<TranslationSettingsService>(w.Form, "_translationSettingsService");

    /// <summary>
    /// The label that shows the open chat's receive and send directions, for example "接收：关闭  |
    /// 发送：关闭" with both turned off.
    /// </summary>
    private static Label LanguageLabel(MainWindow w) => Get<Label>(w.Form, "lblLanguageDirection");

    /// <summary>
    /// Clicks the language label; the dialog it opens modally is handled by the given action.
    /// </summary>
    private static void OpenLanguageDialog(MainWindow w, Action<ChatTranslationSettingsForm> act)
    {
        // The click opens the dialog modally, so OnClick does not return until the dialog closes.
        // Posting the handler first lets it run inside the dialog's modal message loop, where it
        // waits for the dialog to become visible and then acts on it; without the post, Raise
        // would block before the action could run. The caller must be on a thread with a
        // SynchronizationContext, which the ! asserts.
        SynchronizationContext.Current!.Post(async _ =>
        {
            await Until(() => Application.OpenForms.OfType<ChatTranslationSettingsForm>().Any(f => f.Visible));
            // Single throws if more than one such dialog is open, so a dialog left open by an
            // earlier step fails the test here.
            act(Application.OpenForms.OfType<ChatTranslationSettingsForm>().Single());
        }, null);
        Raise(LanguageLabel(w), "OnClick", EventArgs.Empty);
    }

    /// <summary>
    /// The text is appended, so anything already in the input box is sent along with it.
    /// </summary>
    private static void Send(MainWindow w, string text)
    {
        w.Input.AppendText(text);
        w.Press(Keys.Enter);
    }

    /// <summary>
    /// Yields null while the bubble has no translation box, which the Until conditions and the Null
    /// assertions depend on.
    /// </summary>
    private static string? Translation(MessageBubbleControl bubble) => Get<TextBox?>(bubble, "_translatedTextBox")?.Text;

    /// <summary>
    /// Only valid for text messages; any other content makes the cast throw InvalidCastException.
    /// </summary>
    private static string TextOf(TdLib.TdApi.Message message) => ((MessageContent.MessageText)message.Content).Text.Text;

    /// <summary>
    /// Single throws if no button, or more than one, has this caption.
    /// </summary>
    private static Button Button(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

    [Fact]
    public Task LanguageLabelOpensTheDialogAndItsChoiceIsSavedForThatChat()
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Bob Miller");
            string[] found = [];

            OpenLanguageDialog(w, dialog =>
            {
                // After OK, the saved settings show receive on and send off, which ties this first
                // check box to receiving.
                dialog.Controls.OfType<CheckBox>().First().Checked = true;
                ComboBox combo = dialog.Controls.OfType<ComboBox>().First();
                // Typed a key at a time, a name of two words is searched with its space.
                combo.Text = "";
                foreach (char key in "Bahasa I")
                {
                    combo.Text += key;
                    combo.SelectionStart = combo.Text.Length;
                    // Setting Text does not raise TextUpdate, which is meant for user edits, so
                    // the test raises OnTextUpdate itself after each key, with the caret at the
                    // end as it would be after a keystroke.
                    Raise(combo, "OnTextUpdate", EventArgs.Empty);
                }
                // The items left after typing "Bahasa I"; the assertion below expects only the
                // code "id".
                found = combo.Items.Cast<LanguageInfo>().Select(l => l.Code).ToArray();
                // The target is then chosen by typing a display name instead of picking an item;
                // the label and the saved "en" show which language it matched.
                combo.Text = "英语";
                // Closing with OK saves the choice and ends the modal call in OpenLanguageDialog,
                // so the assertions run after the dialog has closed.
                Button(dialog, "确定").PerformClick();
            });

            Assert.Equal(["id"], found);
            Assert.Equal("接收：🇬🇧 英语  |  发送：关闭", LanguageLabel(w).Text);
            // A new service instance reads the setting back, so the check covers what was stored
            // and not only what the form holds.
            ChatLanguageInfo saved = new TranslationSettingsService().GetChatSettings(w.Alice, StandIn.BobId);
            Assert.Equal((true, "en", false), (saved.ReceiveTranslationEnabled, saved.ReceiveTargetLanguage, saved.SendTranslationEnabled));
        });
    }

    [Fact]
    public Task ReceivedTextIsTranslatedInHistoryAndWhenItArrivesWithTheChatOpenOrClosed()
    {
        return WithWindowAsync(true, async w =>
        {
            // Receive translation is turned on before the chat opens, so loading the history
            // translates the messages already there.
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.BobId, ReceiveTranslationEnabled = true });
            await w.OpenChatAsync("Bob Miller");
            // The last incoming text bubble is taken because outgoing and non-text messages are
            // not translated.
            MessageBubbleControl history = w.Bubbles.Last(b => !Message(b).IsOutgoing && Message(b).IsText);
            // With no target language set, the expected result is the text prefixed with "[zh-CN]
            // ".
            await Until(() => Translation(history) == "译文：[zh-CN] " + Message(history).Text);

            // The GUID tells this message apart from messages left in the shared state by earlier
            // tests.
            string open = "open " + Guid.NewGuid().ToString("N");
            // Bob's session sends through the real send handler, so the message reaches Alice as
            // an incoming update while her chat with Bob is open.
            await new TelegramMessageSendHandler().SendTextAsync(w.Bob!, StandIn.AliceId, open);
            await Until(() => Message(w.Last).Text == open && Translation(w.Last) == "译文：[zh-CN] " + open);

            // Switching to another chat leaves Bob's chat closed for the next message.
            await w.OpenChatAsync("Carlos Mendes");
            string closed = "closed " + Guid.NewGuid().ToString("N");
            await new TelegramMessageSendHandler().SendTextAsync(w.Bob!, StandIn.AliceId, closed);
            long closedId = 0;
            // This polls storage rather than the window: the message must be the newest in Alice's
            // chat with Bob and have a received translation stored under its id. The assignment
            // inside the condition captures that id; the != 0 comparison only keeps it in the &&
            // chain.
            await Until(async () => TextOf(await NewestAsync(w.Alice, StandIn.BobId)) == closed
                && (closedId = (await NewestAsync(w.Alice, StandIn.BobId)).Id) != 0
                && await new TranslationDatabase(w.Alice).GetLatestReceivedTranslationAsync(StandIn.BobId, closedId) != null);

            // With the server stopped the reopened chat can only show what was stored on arrival.
            Environment.SetEnvironmentVariable(EndpointSetting, StoppedEndpoint);
            await w.OpenChatAsync("Bob Miller");
            await Until(() => w.Last.MessageId == closedId && Translation(w.Last) == "译文：[zh-CN] " + closed);
        });
    }

    [Fact]
    public Task SentTextGoesOutTranslatedAndTheOwnBubbleKeepsTheOriginalWithItAfterReopening()
    {
        return WithWindowAsync(false, async w =>
        {
            // With send translation on, the text is translated before it goes out.
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.BobId, SendTranslationEnabled = true });
            await w.OpenChatAsync("Bob Miller");
            string text = "今晚一起吃饭吗 " + Guid.NewGuid().ToString("N");

            Send(w, text);

            // The message that went out holds the translation, marked with the "[en] " prefix, not
            // the typed text.
            await Until(async () => TextOf(await NewestAsync(w.Alice, StandIn.BobId)) == "[en] " + text);
            long sentId = (await NewestAsync(w.Alice, StandIn.BobId)).Id;
            // The bubble shows the typed original as its text, with the translation of it beneath.
            await Until(() => w.Last.MessageId == sentId && Message(w.Last).Text == text && Translation(w.Last) == "译文：[en] " + text);

            await w.OpenChatAsync("Carlos Mendes");
            // Reopening reloads the history, in which the sent message holds only the translation,
            // so the original shown again has to come from what was saved when the message was
            // sent.
            await w.OpenChatAsync("Bob Miller");
            await Until(() => Message(w.Last).Text == text && Translation(w.Last) == "译文：[en] " + text);
        });
    }

    [Fact]
    public Task EditingWithSendTranslationOnSendsTheNewTextTranslated()
    {
        return WithWindowAsync(false, async w =>
        {
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.BobId, SendTranslationEnabled = true });
            await w.OpenChatAsync("Bob Miller");
            Send(w, "first " + Guid.NewGuid().ToString("N"));
            // The test waits until the first send has finished and been translated, so the edit
            // starts from a settled bubble.
            await Until(async () => w.Last.MessageId == (await NewestAsync(w.Alice, StandIn.BobId)).Id && Translation(w.Last) != null);
            MessageBubbleControl bubble = w.Last;

            Get<MessageSendController>(w.Form, "_messageSendController").BeginEdit(Message(bubble));
            // The box is cleared first because Send appends to whatever the input box already
            // holds.
            w.Input.Clear();
            Send(w, "second");

            // The edited message now holds the translation of the new text.
            await Until(async () => TextOf(await NewestAsync(w.Alice, StandIn.BobId)) == "[en] second");
            await Until(() => Message(bubble).Text == "second" && Translation(bubble) == "译文：[en] second");
            // TDLib's report of the new content arrives on its own; it must not replace the typed text.
            await Task.Delay(500);
            // After the wait, the bubble still shows the typed text and its translation, not the
            // "[en] second" that the message itself now holds.
            Assert.Equal(("second", "译文：[en] second"), (Message(bubble).Text, Translation(bubble)));
        });
    }

    [Fact]
    public Task DisableAllInTheDialogTurnsOffEveryChatOfThatAccountOnly()
    {
        return WithWindowAsync(true, async w =>
        {
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.BobId, ReceiveTranslationEnabled = true, SendTranslationEnabled = true });
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.CarlosId, ReceiveTranslationEnabled = true });
            // A setting on Bob's account for his chat with Alice, used to check that disabling
            // stays within one account.
            Settings(w).SaveChatSettings(w.Bob!, new ChatLanguageInfo { ChatId = StandIn.AliceId, ReceiveTranslationEnabled = true });
            await w.OpenChatAsync("Bob Miller");

            // After the dialog's disable-all button is clicked, the label shows both directions
            // off for the open chat.
            OpenLanguageDialog(w, dialog => Button(dialog, "全部关闭").PerformClick());

            Assert.Equal("接收：关闭  |  发送：关闭", LanguageLabel(w).Text);
            Assert.All(new[] { StandIn.BobId, StandIn.CarlosId }.Select(id => Settings(w).GetChatSettings(w.Alice, id)),
                s => Assert.False(s.ReceiveTranslationEnabled || s.SendTranslationEnabled));
            // Bob's setting is unchanged: only Alice's chats were turned off.
            Assert.True(Settings(w).GetChatSettings(w.Bob!, StandIn.AliceId).ReceiveTranslationEnabled);
        });
    }

    [Fact]
    public Task WithTheTranslationServerStoppedSendingSaysWhyAndSendsNothing()
    {
        return WithWindowAsync(false, async w =>
        {
            // The endpoint is switched after the window has been built; the error text below,
            // which names StoppedEndpoint, shows that the send reads the new value.
            Environment.SetEnvironmentVariable(EndpointSetting, StoppedEndpoint);
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.BobId, SendTranslationEnabled = true });
            await w.OpenChatAsync("Bob Miller");
            // The newest message id before the send, kept to show afterwards that nothing new went
            // out.
            long newestBefore = (await NewestAsync(w.Alice, StandIn.BobId)).Id;

            // Answered by a watch started before the send: a failure that comes at once opens the box
            // inside Send, whose modal loop then runs the watch. Mono's message box is a form of this name.
            string? shown = null;
            Task answered = Until(() =>
            {
                Form? box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                if (box == null)
                {
                    return false;
                }
                // The box's text is read from its private msgbox_text field by reflection. Setting
                // DialogResult on a modal form closes it, which lets Send return.
                shown = (string)box.GetType().GetField("msgbox_text", Hidden)!.GetValue(box)!;
                box.DialogResult = DialogResult.OK;
                return true;
            });
            Send(w, "not without translation");
            await answered;

            // The message names the failed send and the unreachable endpoint. The typed text stays
            // in the box for another try, and the chat gains no message.
            Assert.StartsWith("发送消息失败：", shown);
            Assert.Contains("无法连接翻译服务 " + StoppedEndpoint, shown);
            Assert.Equal("not without translation", w.Input.Text);
            Assert.Equal(newestBefore, (await NewestAsync(w.Alice, StandIn.BobId)).Id);
        });
    }

    [Theory]
    [InlineData("", "en", "The request is missing a valid API key.")]
    [InlineData("key", "", "Missing required field target.")]
    public async Task TranslatorReportsTheServersErrorMessage(string key, string target, string message)
    {
        // No window is used: the translator is built directly with a Google credential. For
        // example, an empty key yields "翻译失败：The request is missing a valid API key.", which is
        // the server's message after the fixed prefix.
        var credentials = new TranslationCredentialManager();
        credentials.Set(new TranslationCredential { Provider = TranslationProvider.Google, ApiKey = key });
        var service = new TranslationService(credentials, TranslationProvider.Google);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.TranslateAsync("你好", target));

        Assert.Equal("翻译失败：" + message, error.Message);
    }

    /// <summary>
    /// In the first case the stored text "stored" is shown. If the source text differs, or the
    /// stored target "en" differs from the chat's zh-CN, a fresh translation such as "译文：[zh-CN] "
    /// plus the text is shown instead.
    /// </summary>
    [Theory]
    [InlineData(true, "zh-CN", "译文：stored")]
    [InlineData(false, "zh-CN", "译文：[zh-CN] {0}")]
    [InlineData(true, "en", "译文：[zh-CN] {0}")]
    public Task HistoryUsesTheStoredTranslationOnlyForTheSameTextAndLanguage(bool sameText, string storedLanguage, string expected)
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            MessageBubbleControl bubble = w.Bubbles.Last(b => !Message(b).IsOutgoing && Message(b).IsText);
            MessageInfo message = Message(bubble);
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.CarlosId, ReceiveTranslationEnabled = true });
            // A record is planted under the bubble's message id. Whether it is reused depends on
            // SourceText matching the message and TargetLanguage matching the chat's target.
            await new TranslationDatabase(w.Alice).SaveTranslationAsync(new TranslationRecord
            {
                ChatId = StandIn.CarlosId,
                MessageId = message.MessageId,
                SourceText = sameText ? message.Text : "older text",
                TranslatedText = "stored",
                TargetLanguage = storedLanguage
            });

            // Passing isHistoryMessage: true selects the path that can reuse a stored translation.
            Get<MessageTranslationHandler>(w.Form, "_messageTranslationHandler").TranslateReceivedMessage(w.Alice, message, isHistoryMessage: true, isVisible: false);

            await Until(() => Translation(bubble) == string.Format(expected, message.Text));
        });
    }

    /// <summary>
    /// Each case breaks exactly one condition while the others hold: the first message is outgoing,
    /// the second is not text, and the third is in a chat with receive turned off.
    /// </summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, false, true)]
    [InlineData(false, true, false)]
    public Task OwnMessagesNonTextAndChatsWithReceiveOffAreNotTranslated(bool outgoing, bool isText, bool receiveOn)
    {
        return WithWindowAsync(false, async w =>
        {
            await w.OpenChatAsync("Carlos Mendes");
            MessageBubbleControl bubble = w.Bubbles.Last(b => !Message(b).IsOutgoing && Message(b).IsText);
            Settings(w).SaveChatSettings(w.Alice, new ChatLanguageInfo { ChatId = StandIn.CarlosId, ReceiveTranslationEnabled = receiveOn });
            // A constructed message is given a real bubble's id, so any translation would show up
            // in that bubble.
            var message = new MessageInfo { ChatId = StandIn.CarlosId, MessageId = bubble.MessageId, Text = Message(bubble).Text, IsOutgoing = outgoing, IsText = isText };

            Get<MessageTranslationHandler>(w.Form, "_messageTranslationHandler").TranslateReceivedMessage(message);

            // Nothing can be awaited here, so a fixed second gives any translation time to appear
            // before the test asserts that none did.
            await Task.Delay(1000);
            Assert.Null(Translation(bubble));
        });
    }

    /// <summary>
    /// The snapshot is saved under the temporary id 10, and id 10 is moved to 11. Whichever of the
    /// two happens first, the record must end up under 11 and nothing must remain under 10.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SentSnapshotEndsUpUnderTheFinalIdWhicheverComesFirst(bool savedFirst)
    {
        string folder = Path.Combine(Path.GetTempPath(), "translation-" + Guid.NewGuid().ToString("N"));
        // A persistent session in a fresh temporary folder gives the database its own storage.
        using var session = new TelegramAccountSession("t", Path.Combine(folder, "database"), Path.Combine(folder, "files"), persistent: true);
        var database = new TranslationDatabase(session);
        var snapshot = new TranslationRecord { ChatId = 1, MessageId = 10, IsSelf = true, SourceText = "你好", TranslatedText = "[en] 你好" };

        if (savedFirst)
        {
            await database.SaveTranslationAsync(snapshot);
        }
        // A second TranslationDatabase on the same session makes the move. When savedFirst is
        // false, the later save must still land under 11, so the id change cannot be held only by
        // the instance that saves.
        await new TranslationDatabase(session).UpdateMessageIdAsync(1, 10, 11);
        if (!savedFirst)
        {
            await database.SaveTranslationAsync(snapshot);
        }

        Assert.Null(await database.GetLatestSelfTranslationAsync(1, 10));
        Assert.Equal("[en] 你好", (await database.GetLatestSelfTranslationAsync(1, 11))!.TranslatedText);
    }
}
