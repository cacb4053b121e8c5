/*
 * Runs the main window of a multi-account Telegram client on TdLib. The constructor builds many
 * handlers and controllers, wires their events to one another and to the designer's controls, and
 * the form's own methods mostly pass UI events on to them. Shared state lives in a few fields: the
 * current chat id, the open chat service, the chat list and the avatar caches. Helpers read these
 * through lambdas, so they see the value at call time. Account switches and removals reset chat
 * state through callbacks the form hands to the account handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TdApi = TdLib.TdApi;
using TelegramClient.Telegram;
using TelegramClient.Models;
using TelegramClient.Controls;
using TelegramClient.Translation;

namespace TelegramClient.Forms;

public partial class MainForm : Form
{
    /// <summary>
    /// Passed in the constructor as the ApiKey of the Google translation credential; the
    /// translation service is then created for that provider.
    /// </summary>
    private string googleKey = "YOUR_GOOGLE_TRANSLATE_API_KEY";
    private readonly TelegramMessageSendHandler _messageSendHandler = new();
    private readonly TelegramMessageDeleteHandler _messageDeleteHandler = new();
    private readonly TelegramMessageEditHandler _messageEditHandler = new();
    /// <summary>
    /// Zero means no chat is open: the reset paths set it back to 0, and handlers compare incoming
    /// chat ids against it to ignore other chats.
    /// </summary>
    private long _currentChatId = 0;
    /// <summary>
    /// Set only after a chat is selected successfully; the mention picker reads it through a lambda
    /// to know which chat it works in.
    /// </summary>
    private ChatInfo? _currentChatInfo;
    /// <summary>
    /// Keyed by id and shared by reference with the AvatarDrawer; the account cache is also handed
    /// to the lifecycle handler, which fills it when accounts are added.
    /// </summary>
    private readonly Dictionary<long, Image> _accountAvatarCache = new();
    private readonly Dictionary<long, Image> _chatAvatarCache = new();
    /// <summary>
    /// A single list instance that is never replaced: the account-change callbacks clear and refill
    /// it in place, so the update handler and the chat list controller, which read it through ()
    /// =&gt; _chatInfos, always see the same contents.
    /// </summary>
    private readonly List<ChatInfo> _chatInfos = new();
    private readonly MessageReplyHandler _messageReplyHandler = new();
    private readonly ChatMessageUpdateHandler _chatMessageUpdateHandler;
    private readonly CurrentChatMessageHandler _currentChatMessageHandler;
    private readonly MessageBubbleEventHandler _messageBubbleEventHandler;
    private readonly BackgroundMessageTranslationHandler _backgroundMessageTranslationHandler;
    private readonly AvatarDrawer _avatarDrawer;
    private readonly ChatListItemDrawer _chatListItemDrawer;
    private readonly AccountListItemDrawer _accountListItemDrawer;
    /// <summary>
    /// The service for the open chat, or null when none is open; scrolling and reply navigation
    /// need it to load older messages.
    /// </summary>
    private TelegramChatService? _chatService;
    private readonly OutgoingMessageTranslationRestoreHandler _outgoingTranslationRestoreHandler;
    private readonly TranslationCredentialManager _translationCredentialManager;
    private readonly TranslationSettingsService _translationSettingsService;
    private readonly TranslationService _translationService;
    private readonly MessageTranslationHandler _messageTranslationHandler;
    private readonly MessageDeleteTranslationHandler _messageDeleteTranslationHandler;
    private readonly ChatSelectionHandler _chatSelectionHandler;
    private readonly AccountSelectionHandler _accountSelectionHandler;
    private readonly MessageReplyNavigationHandler _messageReplyNavigationHandler;
    private readonly MessageMediaHandler _messageMediaHandler;
    private readonly MessageSyncHandler _messageSyncHandler;
    private readonly AccountLifecycleHandler _accountLifecycleHandler;
    private readonly AccountLoginController _accountLoginController;
    private readonly CurrentChatMessageDisplayHandler _currentChatMessageDisplayHandler;
    private readonly AccountUnreadDisplayHandler _accountUnreadDisplayHandler;
    private readonly MessageListController _messageListController;
    private readonly MessageSendController _messageSendController;
    private readonly EmojiPickerController _emojiPickerController;
    private readonly ChatListController _chatListController;
    private readonly MessageDeleteController _messageDeleteController;
    private readonly AccountLogoutController _accountLogoutController;
    private readonly ChatTranslationSettingsController _translationSettingsController;
    private EmojiPicker _emojiPicker;
    private readonly MessageEditTranslationHandler _messageEditTranslationHandler;
    private readonly TelegramAccountManager _accountManager;
    private readonly AccountUnreadManager _accountUnreadManager;
    private readonly AccountStartupLoader _accountStartupLoader;
    private readonly ReplyInputBar _replyInputBar;
    private readonly ChatMessageLoader _chatMessageLoader;
    private readonly AccountChangeHandler _accountChangeHandler;
    private readonly MessageEditBar _messageEditBar;
    private MentionPickerController? _mentionPickerController;
    /// <summary>
    /// Set by TxtMessage_KeyDown when Enter sends, and cleared by the next KeyPress; it swallows a
    /// carriage return or newline that reaches KeyPress after a send.
    /// </summary>
    private bool _blockEnterKeyPress;
    public MainForm()
    {
        // The controller and handler fields are readonly, so they are all created here; each one
        // is built after the objects it takes, so this order carries the dependencies.
        InitializeComponent();
        InitializeChatListStyle();
        // Version may be null; concatenating a null Version into the label adds nothing.
        Version? version = Assembly.GetEntryAssembly()?.GetName().Version;

        lblLink.Text = "秘圈智能飞机： renretix.example "+version;
        // Index 1 of the designer's items is Enter-to-send; index 0 is Ctrl+Enter-to-send, which
        // TxtMessage_KeyDown checks.
        cboSelectSend.SelectedIndex = 1;
        _replyInputBar = new ReplyInputBar(txtMessage);
        _replyInputBar.CancelRequested += OnReplyInputCancelRequested;
        // Accounts are owner-drawn at 46 px rows by LstAccounts_DrawItem; IntegralHeight off lets
        // the list fill its panel exactly.
        lstAccounts.DrawMode = DrawMode.OwnerDrawFixed;
        lstAccounts.ItemHeight = 46;
        lstAccounts.IntegralHeight = false;
        lstAccounts.Font = new Font("Microsoft YaHei", 10.5f);
        lstAccounts.DrawItem += LstAccounts_DrawItem;
        _messageEditBar = new MessageEditBar(txtMessage);
        _messageEditBar.CancelRequested += OnMessageEditCancelRequested;
        _accountManager = new TelegramAccountManager();

        _translationSettingsService = new TranslationSettingsService();
        _translationSettingsController = new ChatTranslationSettingsController(
            this,
            lblLanguageDirection,
            _accountManager,
            _translationSettingsService);

        _accountStartupLoader = new AccountStartupLoader(
            this,
            _accountManager);
        _accountLoginController = new AccountLoginController(
            this,
            _accountManager);
        _accountUnreadManager = new AccountUnreadManager();
        _accountUnreadDisplayHandler = new AccountUnreadDisplayHandler(
            this,
            lstAccounts,
            _accountUnreadManager);

        // Each unread count change for an account id is passed on to the display handler, which
        // repaints the account list.
        _accountUnreadManager.UnreadChanged += AccountUnreadManager_UnreadChanged;
        _accountChangeHandler = new AccountChangeHandler(
            this,
            lstAccounts,
            lstChats,
            _accountManager,
            _accountUnreadManager);
        _avatarDrawer = new AvatarDrawer(
            _accountAvatarCache,
            _chatAvatarCache,
            _accountManager);
        _chatListItemDrawer = new ChatListItemDrawer(_avatarDrawer);
        _accountListItemDrawer = new AccountListItemDrawer(
            _avatarDrawer,
            _accountUnreadManager);
        // Central fan-out for message updates. It reads the chat list, the current session and the
        // current chat lazily, and refreshes the chat list through RefreshChatListFromMessage,
        // which moves the call onto the UI thread.
        _chatMessageUpdateHandler = new ChatMessageUpdateHandler(
            getChats: () => _chatInfos,
            isCurrentChat: IsCurrentChat,
            getCurrentSession: () => _accountManager.CurrentSession,
            accountUnreadManager: _accountUnreadManager,
            invalidateChatList: RefreshChatListFromMessage);

        _currentChatMessageHandler = new CurrentChatMessageHandler(() => _accountManager.CurrentSession, () => _currentChatId);
        // Messages for the open chat go to the current-chat handler, whose MessageReady event then
        // passes them on to the display handler.
        _chatMessageUpdateHandler.CurrentChatMessageReceived += _currentChatMessageHandler.HandleAsync;
        _chatMessageUpdateHandler.CurrentChatMessageContentChanged += OnCurrentChatMessageContentChanged;
        _currentChatMessageHandler.MessageReady += CurrentChatMessageHandler_MessageReady;
        _messageMediaHandler = new MessageMediaHandler(this);

        _messageBubbleEventHandler = new MessageBubbleEventHandler();
        _messageBubbleEventHandler.ImageClicked += OnMessageImageClicked;
        _messageBubbleEventHandler.VideoClicked += OnMessageVideoClicked;
        _messageBubbleEventHandler.VoiceClicked += OnMessageVoiceClicked;
        _messageBubbleEventHandler.ReplyRequested += OnMessageReplyRequested;
        _messageBubbleEventHandler.ReplyPreviewClicked += OnReplyPreviewClicked;
        _messageBubbleEventHandler.DeleteRequested += OnMessageDeleteRequested;
        _messageBubbleEventHandler.EditRequested += OnMessageEditRequested;
        _messageBubbleEventHandler.DocumentClicked += OnMessageDocumentClicked;
        _messageBubbleEventHandler.DocumentFolderClicked += OnMessageDocumentFolderClicked;
        _messageListController = new MessageListController(
            lstMessages,
            _messageBubbleEventHandler);
        _translationCredentialManager = new TranslationCredentialManager();

        // Translation only works with credentials registered here; the same manager backs both the
        // display-side and send-side translation services.
        _translationCredentialManager.Set(new TranslationCredential
        {
            Provider = TranslationProvider.Google,
            ApiKey = googleKey
        });

        _translationService = new TranslationService(_translationCredentialManager, TranslationProvider.Google);

        _messageTranslationHandler = new MessageTranslationHandler(
            this,
            _accountManager,
            _messageListController,
            _translationSettingsService,
            _translationService);

        _backgroundMessageTranslationHandler = new BackgroundMessageTranslationHandler(
            () => _accountManager.CurrentSession,
            () => _currentChatId,
            _messageTranslationHandler);

        _messageEditTranslationHandler = new MessageEditTranslationHandler(
            () => _accountManager.CurrentSession,
            () => _currentChatId,
            _messageTranslationHandler);

        // Edits, deletions and new messages in any chat also reach the translation handlers, so
        // translations stay in step with the update stream.
        _chatMessageUpdateHandler.MessageContentChanged += _messageEditTranslationHandler.HandleAsync;

        _messageDeleteTranslationHandler = new MessageDeleteTranslationHandler();

        _chatMessageUpdateHandler.MessagesDeleted += _messageDeleteTranslationHandler.HandleAsync;
        _chatMessageUpdateHandler.MessageReceived += _backgroundMessageTranslationHandler.HandleAsync;
        _currentChatMessageDisplayHandler = new CurrentChatMessageDisplayHandler(
            this,
            lstMessages,
            _messageListController,
            () => _currentChatId,
            _messageTranslationHandler);

        _messageDeleteController = new MessageDeleteController(
            this,
            _accountManager,
            _messageDeleteHandler,
            _messageListController,
            () => _currentChatId);
        _outgoingTranslationRestoreHandler = new OutgoingMessageTranslationRestoreHandler(
            _accountManager,
            _messageListController);
        _chatMessageLoader = new ChatMessageLoader(
            this,
            lstMessages,
            _messageListController,
            _currentChatMessageHandler,
            _accountManager,
            _messageTranslationHandler,
            _outgoingTranslationRestoreHandler);
        _chatListController = new ChatListController(
            lstChats,
            txtSearch,
            () => _chatInfos,
            () => _currentChatId);
        _messageReplyNavigationHandler = new MessageReplyNavigationHandler(
            _messageListController,
            _chatMessageLoader);
        _messageSyncHandler = new MessageSyncHandler(
            this,
            _accountManager,
            _messageListController,
            () => _currentChatId);
        _accountLifecycleHandler = new AccountLifecycleHandler(
            this,
            lstAccounts,
            _avatarDrawer,
            _accountUnreadManager,
            _chatMessageUpdateHandler,
            _messageSyncHandler,
            _accountAvatarCache,
            GetUserDisplayName);
        _chatSelectionHandler = new ChatSelectionHandler(
            this,
            lstChats,
            lblChatName,
            lblLanguageDirection,
            _accountManager,
            _currentChatMessageHandler,
            _chatMessageLoader);
        _accountSelectionHandler = new AccountSelectionHandler(
            this,
            _accountManager);
        _accountLogoutController = new AccountLogoutController(
            this,
            lstAccounts,
            _accountManager,
            _chatMessageUpdateHandler);
        var sendTranslationHandler = new MessageSendTranslationHandler(
            _translationSettingsService,
            _translationService);

        _mentionPickerController = new MentionPickerController(
            this,
            txtMessage,
            () => _accountManager.CurrentSession,
            () => _currentChatInfo);
        _messageSendController = new MessageSendController(
            this,
            txtMessage,
            btnSend,
            btnSendImage,
            _accountManager,
            _messageSendHandler,
            _messageEditHandler,
            _messageReplyHandler,
            _replyInputBar,
            sendTranslationHandler,
            () => _currentChatId,
            _mentionPickerController);

        _emojiPicker = new EmojiPicker();
        _emojiPickerController = new EmojiPickerController(
            this,
            txtMessage,
            btnEmoji,
            _emojiPicker);

        // After text is sent, the emoji picker closes without taking focus from the message box.
        _messageSendController.TextSent += () =>
        {
            _emojiPickerController.HideWithoutFocus();
        };
        _messageSendController.TextEdited += OnMessageTextEdited;
        // Outgoing messages sent with translation are shown through the display handler, which can
        // render the translated version.
        _messageSendController.TranslatedTextSent += _currentChatMessageDisplayHandler.HandleOutgoingTranslatedMessage;


        // The edit bar starts hidden and is shown only by OnMessageEditRequested.
        _messageEditBar.Hide();

        // Runs before BindEvents, so setting the initial list and tab selections here does not
        // fire the selection handlers.
        InitializeDemoData();
        BindEvents();

        // Saved accounts are loaded in Load rather than in the constructor, once the form and its
        // handle exist.
        Load += MainForm_Load;
        FormClosing += MainForm_FormClosing;
        FormClosed += MainForm_FormClosed;
    }
    private async void MainForm_Load(object? sender, EventArgs e)
    {
        await _accountStartupLoader.LoadAsync();
    }

    /// <summary>
    /// Opens a document that is already downloaded. Otherwise it downloads the document while its
    /// bubble shows a busy state. The bubble is looked up by chat and message id among the list's
    /// controls and may be absent, hence the null-conditional calls. A failed download shows a
    /// warning and leaves the bubble's document state unchanged.
    /// </summary>
    private async void OnMessageDocumentClicked(MessageInfo? message)
    {
        if (message == null)
        {
            return;
        }

        if (message.IsMediaDownloaded)
        {
            _messageMediaHandler.OpenDocumentFile(message);
            return;
        }

        var bubble = lstMessages.Controls
            .OfType<MessageBubbleControl>()
            .FirstOrDefault(x =>
                x.ChatId == message.ChatId &&
                x.MessageId == message.MessageId);

        bubble?.SetDocumentDownloading(true);

        var ok = await _messageMediaHandler.DownloadDocumentAsync(
            _accountManager.CurrentSession,
            message);

        bubble?.SetDocumentDownloading(false);

        if (!ok)
        {
            MessageBox.Show(
                this,
                "文件下载失败。",
                "文件",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        bubble?.UpdateDocumentState();
    }
    private void OnMessageDocumentFolderClicked(MessageInfo? message)
    {
        _messageMediaHandler.OpenDocumentFolder(message);
    }

    /// <summary>
    /// Editing applies only to the open chat. The scroll position is read before the send
    /// controller and edit bar change and restored afterwards, so the list stays where the user
    /// was.
    /// </summary>
    private void OnMessageEditRequested(MessageInfo message)
    {
        if (message.ChatId != _currentChatId)
        {
            return;
        }

        var oldScroll = _messageListController.GetScrollPosition();

        _messageSendController.BeginEdit(message);
        _messageEditBar.Show(message);

        _messageListController.RestoreScrollPosition(oldScroll);
    }
    /// <summary>
    /// Handles the edit bar's cancel button. It keeps the scroll position like
    /// OnMessageEditRequested and returns focus to the input box.
    /// </summary>
    private void OnMessageEditCancelRequested()
    {
        var oldScroll = _messageListController.GetScrollPosition();

        _messageSendController.CancelEdit();
        _messageEditBar.Hide();

        _messageListController.RestoreScrollPosition(oldScroll);
        txtMessage.Focus();
    }
    /// <summary>
    /// Quiet cancel used before replying, switching chat or account, or clearing state; unlike
    /// OnMessageEditCancelRequested it neither restores scroll nor moves focus, and does nothing
    /// when no edit is in progress.
    /// </summary>
    private void CancelMessageEdit()
    {
        if (!_messageSendController.IsEditing)
        {
            return;
        }

        _messageSendController.CancelEdit();
        _messageEditBar.Hide();
    }
    private void OnCurrentChatMessageContentChanged(
        long chatId,
        long messageId,
        TdApi.MessageContent newContent)
    {
        // Update events can arrive off the UI thread, so the method posts itself back with the
        // same arguments and the second call passes this check.
        if (InvokeRequired)
        {
            BeginInvoke(
                new Action<long, long, TdApi.MessageContent>(
                    OnCurrentChatMessageContentChanged),
                chatId,
                messageId,
                newContent);
            return;
        }

        if (chatId != _currentChatId)
        {
            return;
        }

        // Only text content updates the bubble. Other content kinds and empty text are ignored, so
        // a message never shows a blank text.
        if (newContent is not TdApi.MessageContent.MessageText text)
        {
            return;
        }

        var newText = text.Text?.Text ?? "";

        if (string.IsNullOrEmpty(newText))
        {
            return;
        }

        _messageListController.UpdateEditedMessage(
            chatId,
            messageId,
            newText);

        // An own message edited with send translation shows its typed text again; the store
        // holds a sender's snapshot only for own messages.
        if (_accountManager.CurrentSession is { } session)
        {
            _ = _outgoingTranslationRestoreHandler.RestoreAsync(session, new MessageInfo { ChatId = chatId, MessageId = messageId, IsOutgoing = true, IsText = true });
        }
    }
    /// <summary>
    /// Raised by the send controller once an edit of an own message succeeds. The in-memory
    /// MessageInfo takes the new text and server message, then the bubble is updated. For another
    /// chat or an empty result the method returns early and the edit bar stays as it is.
    /// </summary>
    private void OnMessageTextEdited(MessageInfo? originalMessage, TdApi.Message? editedMessage)
    {
        if (originalMessage == null ||
            editedMessage == null)
        {
            return;
        }

        if (originalMessage.ChatId != _currentChatId)
        {
            return;
        }

        var text = "";

        if (editedMessage.Content is TdApi.MessageContent.MessageText messageText)
        {
            text = messageText.Text?.Text ?? "";
        }

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        originalMessage.Text = text;
        originalMessage.SourceMessage = editedMessage;

        _messageListController.UpdateEditedMessage(
            originalMessage.ChatId,
            originalMessage.MessageId,
            text);

        _messageEditBar.Hide();
    }

    /// <summary>
    /// Drops the pending reply and hides its bar; the scroll position is restored because hiding
    /// the bar may change the layout around the list.
    /// </summary>
    private void OnReplyInputCancelRequested()
    {
        var oldScroll = _messageListController.GetScrollPosition();

        _messageReplyHandler.Clear();
        _replyInputBar?.Hide();

        _messageListController.RestoreScrollPosition(oldScroll);
    }
    private void CurrentChatMessageHandler_MessageReady(MessageInfo message)
    {
        _currentChatMessageDisplayHandler.HandleMessageReady(message);
    }

    private bool IsCurrentChat(long chatId)
    {
        return _currentChatId == chatId;
    }

    /// <summary>
    /// Guarded against a disposed form or list because updates can still arrive while the window
    /// closes. Exceptions from BeginInvoke, as when the handle is already gone, are dropped and
    /// that refresh is skipped.
    /// </summary>
    private void RefreshChatListFromMessage()
    {
        if (IsDisposed || lstChats.IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(RefreshChatListFromMessage));
            }
            catch
            {
            }

            return;
        }

        RefreshChatList();
    }


    /// <summary>
    /// Chat rows are owner-drawn at a fixed 68 px height by LstChats_DrawItem.
    /// </summary>
    private void InitializeChatListStyle()
    {
        lstChats.DrawMode = DrawMode.OwnerDrawFixed;
        lstChats.DrawItem += LstChats_DrawItem;
        lstChats.ItemHeight = 68;
        lstChats.BorderStyle = BorderStyle.None;
        lstChats.HorizontalScrollbar = false;
        lstChats.IntegralHeight = false;
    }

    private void LstAccounts_DrawItem(object? sender, DrawItemEventArgs e)
    {
        // DrawItem can fire with index -1, for example on an empty list, so out-of-range indexes
        // draw nothing.
        if (e.Index < 0 || e.Index >= lstAccounts.Items.Count)
        {
            return;
        }

        _accountListItemDrawer.Draw(
            lstAccounts,
            e,
            lstAccounts.Items[e.Index]);
    }

    private void LstChats_DrawItem(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= lstChats.Items.Count)
        {
            return;
        }

        var item = lstChats.Items[e.Index];

        // Items that are not ChatInfo, such as plain strings, are drawn as grey text 10 px in from
        // the row's corner instead of going to the chat drawer.
        if (item is not ChatInfo chat)
        {
            e.DrawBackground();
            using Brush brush = new SolidBrush(Color.Gray);
            e.Graphics.DrawString(item?.ToString() ?? "", lstChats.Font, brush, e.Bounds.X + 10, e.Bounds.Y + 10);
            return;
        }

        var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
        _chatListItemDrawer.Draw(e.Graphics, e.Bounds, chat, selected);
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // The default button is Button2 (No), so pressing Enter cancels; anything other than Yes
        // keeps the form open.
        var result = MessageBox.Show(this, "确定要退出软件吗？", "退出提示", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Disposes in this order. An exception from any one is swallowed and skips the disposals after
    /// it.
    /// </summary>
    private void MainForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        try
        {
            _mentionPickerController?.Dispose();
            _mentionPickerController = null;
            _accountLogoutController.Dispose();
            _chatMessageUpdateHandler.Dispose();
            _accountManager.Dispose();
            _translationSettingsController.Dispose();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Leaves a single placeholder string in the account list, selected, and clears the header
    /// labels that carry sample text from the designer.
    /// </summary>
    private void InitializeDemoData()
    {
        lstAccounts.Items.Clear();
        lstAccounts.Items.Add("尚未登录账号");
        if (lstAccounts.Items.Count > 0)
        {
            lstAccounts.SelectedIndex = 0;
        }

        if (tabChatFilter.TabPages.Count > 0)
        {
            tabChatFilter.SelectedIndex = 0;
        }

        _chatListController.Refresh();

        lblChatName.Text = "";
        lblLanguageDirection.Text = "";
    }

    /// <summary>
    /// Hooks UI and account-manager events once every controller exists, since the handlers call
    /// into them right away.
    /// </summary>
    private void BindEvents()
    {
        lstMessages.Scroll += LstMessages_Scroll;
        lstAccounts.SelectedIndexChanged += LstAccounts_SelectedIndexChanged;
        lstChats.SelectedIndexChanged += LstChats_SelectedIndexChanged;
        tabChatFilter.SelectedIndexChanged += TabChatFilter_SelectedIndexChanged;
        btnAddAccount.Click += BtnAddAccount_Click;
        btnSend.Click += BtnSend_Click;
        txtMessage.KeyDown += TxtMessage_KeyDown;
        txtSearch.TextChanged += TxtSearch_TextChanged;

        _accountManager.AccountAdded += AccountManager_AccountAdded;
        _accountManager.CurrentAccountChanged += AccountManager_CurrentAccountChanged;
        _accountManager.AccountRemoved += AccountManager_AccountRemoved;
    }

    private void AccountUnreadManager_UnreadChanged(long userId)
    {
        _accountUnreadDisplayHandler.HandleUnreadChanged(userId);
    }

    /// <summary>
    /// Loads history when the user scrolls near the top of a non-empty list with an open chat; the
    /// loading flag stops repeated scroll events from starting overlapping loads.
    /// </summary>
    private async void LstMessages_Scroll(object? sender, ScrollEventArgs e)
    {
        if (_chatMessageLoader.IsLoadingOlderMessages)
        {
            return;
        }

        if (_chatService == null)
        {
            return;
        }

        if (!_messageListController.HasMessages)
        {
            return;
        }

        if (!_messageListController.IsNearTop())
        {
            return;
        }

        await LoadOlderMessagesAsync();
    }

    private async Task LoadOlderMessagesAsync()
    {
        if (_chatService == null)
        {
            return;
        }

        await _chatMessageLoader.LoadOlderMessagesAsync(_chatService, () => _currentChatId);
    }

    /// <summary>
    /// Edit and reply are exclusive: any edit in progress is cancelled before the reply target is
    /// set and shown.
    /// </summary>
    private void OnMessageReplyRequested(MessageInfo message)
    {
        if (message == null)
        {
            return;
        }
        if (message.ChatId != _currentChatId)
        {
            return;
        }

        CancelMessageEdit();

        _messageReplyHandler.SetReply(message);
        _replyInputBar?.Show(message);
        txtMessage.Focus();
    }

    private async void OnMessageDeleteRequested(MessageInfo? message)
    {
        await _messageDeleteController.DeleteAsync(message);
    }
    private void OnMessageVideoClicked(MessageInfo? message)
    {
        var session = _accountManager.CurrentSession;
        _messageMediaHandler.PlayVideo(session, message);
    }

    private void OnMessageVoiceClicked(MessageInfo? message)
    {
        var session = _accountManager.CurrentSession;
        _messageMediaHandler.PlayVoice(session, message);
    }

    private void OnMessageImageClicked(string filePath)
    {
        _messageMediaHandler.OpenImage(filePath);
    }

    private async void AccountManager_AccountAdded(TelegramAccountSession session)
    {
        await _accountLifecycleHandler.HandleAccountAddedAsync(session);
    }

    /// <summary>
    /// When another session remains current nothing more is reset. When none remains, the chat id,
    /// chat service, chat and message lists, reply and edit state, header labels, input text and
    /// window title all go back to their empty state.
    /// </summary>
    private void AccountManager_AccountRemoved(TelegramAccountSession session)
    {
        _accountLifecycleHandler.HandleAccountRemoved(session);

        if (_accountManager.CurrentSession != null)
        {
            return;
        }

        _currentChatId = 0;
        _chatService = null;
        _currentChatMessageHandler.Reset();
        _translationSettingsController.Clear();

        _chatInfos.Clear();
        _chatListController.Refresh();
        _messageListController.Clear();

        _messageReplyHandler.Clear();
        _replyInputBar.Hide();
        CancelMessageEdit();

        lblChatName.Text = "";
        lblLanguageDirection.Text = "";
        txtMessage.Clear();
        Text = "Telegram Client";
    }

    /// <summary>
    /// The account change handler does the work and changes form state only through these
    /// callbacks: resetCurrentChat clears the open chat, while clearChats and setChats change
    /// _chatInfos in place.
    /// </summary>
    private async void AccountManager_CurrentAccountChanged(TelegramAccountSession? session)
    {
        await _accountChangeHandler.HandleAccountChangedAsync(
            session,
            resetCurrentChat: () =>
            {
                _currentChatId = 0;
                _chatService = null;
                _currentChatMessageHandler.Reset();
                _translationSettingsController.Clear();
                _messageListController.Clear();
                lblChatName.Text = "";
            },
            clearChats: () =>
            {
                _chatInfos.Clear();
            },
            setChats: chats =>
            {
                _chatInfos.Clear();
                _chatInfos.AddRange(chats);
            },
            refreshChatList: RefreshChatList,
            getUserDisplayName: GetUserDisplayName);
    }

    /// <summary>
    /// An edit in progress is cancelled first, so the edit cannot carry over into another account.
    /// </summary>
    private void LstAccounts_SelectedIndexChanged(object? sender, EventArgs e)
    {
        CancelMessageEdit();
        _accountSelectionHandler.SelectAccount(lstAccounts.SelectedItem);
    }

    private void TabChatFilter_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // The index follows the designer's tab order: tabAll, tabContacts, tabGroups, tabChannels.
        _chatListController.SetFilterByTabIndex(tabChatFilter.SelectedIndex);
    }

    private void RefreshChatList()
    {
        _chatListController.Refresh();
    }

    /// <summary>
    /// Only ChatInfo rows open a chat. The selection handler sets or resets the current chat id
    /// through the callbacks. A null result leaves _chatService and _currentChatInfo unchanged,
    /// while success stores them and applies that chat's translation settings.
    /// </summary>
    private async void LstChats_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (lstChats.SelectedItem is not ChatInfo chat)
        {
            return;
        }

        CancelMessageEdit();

        var chatService = await _chatSelectionHandler.SelectChatAsync(
            chat: chat,
            getCurrentChatId: () => _currentChatId,
            setCurrentChatId: chatId => _currentChatId = chatId,
            resetChatService: () => _chatService = null);

        if (chatService is null)
        {
            return;
        }
        _chatService = chatService;
        _currentChatInfo = chat;
        _translationSettingsController.SetCurrentChat(_currentChatId);
    }

    private async void BtnAddAccount_Click(object? sender, EventArgs e)
    {
        try
        {
            await _accountLoginController.LoginAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "添加 Telegram 账号失败：" + Environment.NewLine + ex.Message, "Telegram", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Joins first and last name and trims, falling back to the numeric id. For example, FirstName
    /// "Ann" with a null LastName gives "Ann"; both empty gives " ", which trims to "", so the id
    /// (say 12345) is returned as "12345".
    /// </summary>
    private string GetUserDisplayName(TdApi.User user)
    {
        var name = ((user.FirstName ?? "") + " " + (user.LastName ?? "")).Trim();
        return string.IsNullOrWhiteSpace(name) ? user.Id.ToString() : name;
    }

    private void BtnSend_Click(object? sender, EventArgs e)
    {
        SendMessage();
    }

    /// <summary>
    /// With Enter-to-send (index 1), plain Enter sends and Ctrl+Enter is left to the text box. With
    /// Ctrl+Enter-to-send (index 0), only Ctrl+Enter sends and plain Enter is left to the text box.
    /// On a send the key press is suppressed and the flag is set for TxtMessage_KeyPress.
    /// </summary>
    private void TxtMessage_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter || e.Handled)
        {
            return;
        }

        var ctrlEnterSend =
            cboSelectSend.SelectedIndex == 0 &&
            e.Control;

        var enterSend =
            cboSelectSend.SelectedIndex == 1 &&
            !e.Control;

        if (!ctrlEnterSend && !enterSend)
        {
            return;
        }

        _blockEnterKeyPress = true;

        e.Handled = true;
        e.SuppressKeyPress = true;

        SendMessage();
    }


    /// <summary>
    /// Only acts while the flag is set: a carriage return or newline is marked handled, and the
    /// flag is cleared on the first KeyPress whatever its character.
    /// </summary>
    private void TxtMessage_KeyPress(object? sender, KeyPressEventArgs e)
    {
        if (!_blockEnterKeyPress)
        {
            return;
        }

        if (e.KeyChar == '\r' || e.KeyChar == '\n')
        {
            e.Handled = true;
        }

        _blockEnterKeyPress = false;
    }

    /// <summary>
    /// Shared by the Enter keys and both send buttons; each call starts a send without waiting, and
    /// the send controller reads the text box and current chat itself.
    /// </summary>
    private async void SendMessage()
    {
        await _messageSendController.SendTextAsync();
    }

    private void btnSendMessage_Click(object sender, EventArgs e)
    {
        SendMessage();
    }

    private void BtnEmoji_Click(object? sender, EventArgs e)
    {
        _emojiPickerController.Toggle();
    }


    private async void BtnSendImage_Click(object? sender, EventArgs e)
    {
        await _messageSendController.SendImageAsync();
    }

    /// <summary>
    /// The chat list controller reads txtSearch itself, so every change in the text just re-runs
    /// its filtering refresh.
    /// </summary>
    private void TxtSearch_TextChanged(object? sender, EventArgs e)
    {
        _chatListController.Refresh();
    }


    /// <summary>
    /// _chatService may be null here; it is passed as is to the navigation handler, which may need
    /// to load older messages to reach the replied-to message.
    /// </summary>
    private async void OnReplyPreviewClicked(MessageInfo message)
    {
        await _messageReplyNavigationHandler.NavigateAsync(
            message,
            _chatService,
            () => _currentChatId);
    }


    /// <summary>
    /// Wired from the designer's LinkClicked event.
    /// </summary>
    private void lblLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            // As documents are opened: Mono's shell execute refuses a URL instead of handing it on.
            FileName = "explorer.exe",
            Arguments = "https://renretix.example",
            UseShellExecute = true
        });
    }
}
