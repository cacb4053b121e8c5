using System.Reflection;
using TelegramClient.Controls;
using TelegramClient.Forms;
using TelegramClient.Models;
using TelegramClient.Telegram;
using static TdLib.TdApi;

namespace TelegramClient.Tests;

/// <summary>
/// MainForm on the tests' one UI thread with its message loop, as Program runs it, with the
/// stand-in's accounts signed in; the user's clicks and keys are raised on the form's own controls.
/// </summary>
internal sealed class MainWindow
{
    public const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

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

    // As a click on the session's row in the account list.
    public async Task SwitchToAsync(TelegramAccountSession session)
    {
        var accounts = Get<ListBox>(Form, "lstAccounts");
        accounts.SelectedItem = accounts.Items.Cast<object>().Single(row => row.ToString()!.Contains(session.User!.Id.ToString()));
        await Until(() => Manager.CurrentSession == session);
    }

    public void Press(Keys keys) => Raise(Input, "OnKeyDown", new KeyEventArgs(keys));

    // Types the text, presses Enter and waits for its bubble to carry the server's id.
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

    // Mono's WinForms takes no second UI thread, so every test that makes a control runs on this one.
    private static readonly Lazy<SynchronizationContext> UiThread = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    /// <summary>
    /// Runs the body on the UI thread.
    /// </summary>
    public static Task OnUiThreadAsync(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// MainForm with Alice signed in (and Bob after her, then Alice made current again).
    /// </summary>
    public static Task WithWindowAsync(bool withBob, Func<MainWindow, Task> body)
    {
        return OnUiThreadAsync(async () =>
        {
            StandIn.NewManager().Dispose();
            var window = new MainWindow { Form = new MainForm() };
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
            }
            finally
            {
                window.Manager.Dispose();
                window.Form.Dispose();
            }
        });
    }

    public static T Get<T>(object owner, string field) => (T)owner.GetType().GetField(field, Hidden)!.GetValue(owner)!;

    public static MessageInfo Message(MessageBubbleControl bubble) => Get<MessageInfo>(bubble, "_message");

    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    public static async Task Until(Func<Task<bool>> condition)
    {
        for (int i = 0; !await condition(); i++)
        {
            await (i < 200 ? Task.Delay(50) : throw new TimeoutException("The window did not get there."));
        }
    }

    public static async Task<TdLib.TdApi.Message> NewestAsync(TelegramAccountSession session, long chatId)
    {
        Messages page = await session.ExecuteAsync(new GetChatHistory { ChatId = chatId, Limit = 1 });
        return page.Messages_[0];
    }

    // Calls the control's On... method, which raises the event as a user's input does.
    public static void Raise(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, Hidden, null, [e.GetType()], null)!.Invoke(control, [e]);
}
