/*
 * Renders one chat message as a rounded WinForms bubble and picks a single content kind from the
 * message's flags: animated emoji, sticker, photo, video, voice note, document, or text as the
 * catch-all. The constructor builds the child controls once through CreateMessageContent.
 * LayoutMessage then runs at construction and on every Resize, dispatching to a per-kind layout
 * method that sizes the bubble panel and sets this control's Height, then aligns the bubble left
 * for incoming and right for outgoing messages. Clicks and context-menu items raise events that
 * carry the shared MessageInfo instance. The public Update methods mutate that same instance and
 * relay out, but only when the given chat and message ids match.
 */
using TelegramClient.Models;

namespace TelegramClient.Controls
{
    public class MessageBubbleControl : UserControl
    {
        /// <summary>
        /// The message shown by this bubble. UpdateMessageId, UpdateDisplayText and
        /// UpdateEditedMessage change this object's properties in place, and every event hands out
        /// this same instance.
        /// </summary>
        private readonly TelegramClient.Models.MessageInfo _message;
        /// <summary>
        /// Created as a RoundedPanel in CreateMessageContent. It parents every content control and
        /// carries the shared context menu. Each layout method sets its size, and LayoutMessage
        /// sets its Left.
        /// </summary>
        private Panel _bubblePanel;
        /// <summary>
        /// Exists only after UpdateTranslatedText receives non-blank text, and is removed again on
        /// blank text. It is given its own Font, which is disposed together with it.
        /// </summary>
        private TextBox _translatedTextBox;
        private TextBox _textBox;
        private Panel _replyPanel;
        private Label _replySenderLabel;
        private Label _replyTextLabel;
        /// <summary>
        /// For animated emoji, at most one of this label and the TGS control below is set. The
        /// label is the fallback when no .tgs file loads.
        /// </summary>
        private Label _animatedEmojiLabel;
        private TgsAnimationControl _animatedEmojiControl;
        private Label _labelTime;
        private PictureBox _pictureBox;
        /// <summary>
        /// Sticker content uses this picture box for ordinary image files and the TGS control below
        /// for .tgs files. On failure both stay null and a text control is built instead.
        /// </summary>
        private PictureBox _stickerPictureBox;
        private TgsAnimationControl? _stickerTgsControl;

        /// <summary>
        /// Pixel sizes shared by the layout methods. BubblePadding is the inner margin on each side
        /// of the bubble. BubbleMaxWidth caps the bubble and also bounds text measurement.
        /// TimeHeight is the height reserved for the time row. The outer paddings separate the
        /// bubble from this control's edges, and twice OuterVerticalPadding is added to the bubble
        /// height to give Height.
        /// </summary>
        private const int BubblePadding = 10;
        private const int BubbleMaxWidth = 520;
        private const int BubbleMinWidth = 80;
        private const int TimeHeight = 18;
        private const int TimeSpacing = 3;
        private const int OuterHorizontalPadding = 12;
        private const int OuterVerticalPadding = 4;

        /// <summary>
        /// ImageClicked passes the photo's file path. The other events pass the whole message so
        /// the handler can read its ids and media fields.
        /// </summary>
        public event Action<string>? ImageClicked;
        public event Action<TelegramClient.Models.MessageInfo>? VideoClicked;
        public event Action<MessageInfo>? VoiceClicked;

        private Panel _videoPanel;
        private Button _videoPlayButton;
        private Label _videoInfoLabel;
        private Panel _voicePanel;
        private Button _voicePlayButton;
        private Label _voiceInfoLabel;
        
        private Panel _documentPanel;
        private Label _documentIconLabel;
        private Label _documentNameLabel;
        private Label _documentInfoLabel;
        private Button _documentDownloadButton;
        private Button _documentFolderButton;
        
        public event Action<MessageInfo>? DocumentDownloadClicked;
        public event Action<MessageInfo>? DocumentFolderClicked;

        /// <summary>
        /// Reads through to the message, so after a successful UpdateMessageId this reports the new
        /// id.
        /// </summary>
        public long MessageId => _message.MessageId;
        public long ChatId => _message.ChatId;

        public event Action<MessageInfo>? ReplyRequested;
        public event Action<MessageInfo>? DeleteRequested;
        public event Action<MessageInfo>? ReplyPreviewClicked;
        public event Action<MessageInfo>? EditRequested;

        /// <summary>
        /// Throws ArgumentNullException for a null message. Content is created before the Resize
        /// handler is attached, then laid out once with whatever ClientSize the control has at that
        /// moment. Later Resize events recompute the layout.
        /// </summary>
        public MessageBubbleControl(TelegramClient.Models.MessageInfo message)
        {
            _message = message ?? throw new ArgumentNullException(nameof(message));
            DoubleBuffered = true;
            BackColor = Color.Transparent;
            Margin = new Padding(0, 3, 0, 3);
            // Height is set explicitly by every layout method, so automatic sizing is turned off
            // so it cannot override it.
            AutoSize = false;

            CreateMessageContent();
            Resize += MessageBubbleControl_Resize;
            LayoutMessage();
        }

        /// <summary>
        /// Returns false and changes nothing when either id is zero, when the ids do not match this
        /// message, when the message is not text, or when the bubble panel is gone. Blank
        /// translated text removes any existing translation box and still returns true. Otherwise
        /// the box is created on first use, its text is replaced and the layout is redone, so
        /// repeated calls reuse one box.
        /// </summary>
        public bool UpdateTranslatedText(long chatId, long messageId, string? translatedText)
        {
            if (chatId == 0 || messageId == 0)
                return false;
            
            if (_message.ChatId != chatId || _message.MessageId != messageId)
                return false;
            
            if (!_message.IsText)
                return false;
            
            if (_bubblePanel == null || _bubblePanel.IsDisposed)
                return false;
            
            if (string.IsNullOrWhiteSpace(translatedText))
            {
                if (_translatedTextBox != null)
                {
                    // The box is taken out of the panel before it is disposed, and its Font is
                    // released separately because it was created for this box alone. Setting the
                    // field to null makes LayoutTextMessage skip the translation block and lets a
                    // later call build a fresh box.
                    _bubblePanel.Controls.Remove(_translatedTextBox);
                    _translatedTextBox.Dispose();
                    _translatedTextBox.Font.Dispose();
                    _translatedTextBox = null;
                    LayoutMessage();
                    Invalidate();
                }
                return true;
            }
            
            if (_translatedTextBox == null)
            {
                _translatedTextBox = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    Enabled = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = _bubblePanel.BackColor,
                    ForeColor = Color.FromArgb(34, 139, 34),
                    Font = new Font("Microsoft YaHei UI", 10.5f),
                    ScrollBars = ScrollBars.None,
                    WordWrap = true,
                    ShortcutsEnabled = true,
                    HideSelection = false,
                    TabStop = true,
                    Cursor = Cursors.IBeam,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                _translatedTextBox.KeyDown += TranslatedTextBox_KeyDown;
                // Shares the HandleCreated handler with the main text box, so the translation also
                // re-wraps once its window handle exists.
                _translatedTextBox.HandleCreated += TextBox_HandleCreated;
                _bubblePanel.Controls.Add(_translatedTextBox);
                
                // BindMessageContextMenu ran at construction, before this box existed, so the
                // message menu is copied onto the box here. Without this step, right-clicking the
                // translation would not show the message menu.
                if (_bubblePanel.ContextMenuStrip != null)
                {
                    _translatedTextBox.ContextMenuStrip = _bubblePanel.ContextMenuStrip;
                }
            }
            // The displayed text is a fixed prefix plus the translation. LayoutTextMessage
            // measures this combined string to find the bubble width.
            _translatedTextBox.Text = "译文：" + translatedText;
            LayoutMessage();
            Invalidate();
            _bubblePanel.Invalidate();
            
            return true;
        }

        /// <summary>
        /// With Ctrl+C and a non-empty selection, copies the selection and marks the key handled.
        /// With no selection, the key passes through unchanged. If the clipboard throws, the
        /// exception is swallowed before SuppressKeyPress runs, so the key is not suppressed.
        /// </summary>
        private void TranslatedTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                if (_translatedTextBox != null && _translatedTextBox.SelectionLength > 0)
                {
                    try
                    {
                        Clipboard.SetText(_translatedTextBox.SelectedText);
                        e.SuppressKeyPress = true;
                        e.Handled = true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the id only when both ids are non-zero and the current id equals oldMessageId.
        /// ChatId is not compared. After this call, the other Update methods must be given the new
        /// id to match.
        /// </summary>
        public bool UpdateMessageId(long oldMessageId, long newMessageId)
        {
            if (oldMessageId == 0 || newMessageId == 0)
                return false;

            if (_message.MessageId != oldMessageId)
                return false;

            _message.MessageId = newMessageId;
            return true;
        }

        /// <summary>
        /// Returns early when there is no panel, when the message is not a reply, or when a preview
        /// already exists. That last check matters because CreateImageControl and
        /// CreateStickerControl can fall back to CreateTextControl, which calls this method again
        /// and would otherwise add a second preview.
        /// </summary>
        private void CreateReplyPreviewControl()
        {
            if (_bubblePanel == null)
                return;

            if (!_message.IsReply)
                return;

            if (_replyPanel != null)
                return;

            _replyPanel = new Panel
            {
                BackColor = _message.IsOutgoing
                    ? Color.FromArgb(205, 238, 185)
                    : Color.FromArgb(232, 232, 232),
                Margin = new Padding(0),
                Padding = new Padding(BubblePadding + 0, 5, 8, 5),
                Cursor = Cursors.Hand
            };

            _replyPanel.Paint += ReplyPanel_Paint;

            // A blank sender name is replaced by a fixed caption so the preview always has a
            // heading.
            var senderName = _message.ReplyToSenderName;
            if (string.IsNullOrWhiteSpace(senderName))
                senderName = "回复消息";

            _replySenderLabel = new Label
            {
                AutoSize = false,
                Text = senderName,
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 135, 80),
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                Margin = new Padding(0),
                Cursor = Cursors.Hand
            };

            // A blank quoted text is replaced by a fixed placeholder, so the second label is never
            // empty.
            var replyText = _message.ReplyToText;
            if (string.IsNullOrWhiteSpace(replyText))
                replyText = "[原消息不可用]";

            _replyTextLabel = new Label
            {
                AutoSize = false,
                Text = replyText,
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Color.FromArgb(80, 80, 80),
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                Margin = new Padding(0),
                Cursor = Cursors.Hand
            };

            _replyPanel.Controls.Add(_replySenderLabel);
            _replyPanel.Controls.Add(_replyTextLabel);

            // Labels do not forward their clicks to the parent panel, so the same handler is
            // attached to the panel and both labels. This makes the whole preview clickable.
            _replyPanel.Click += ReplyPreviewControl_Click;
            _replySenderLabel.Click += ReplyPreviewControl_Click;
            _replyTextLabel.Click += ReplyPreviewControl_Click;

            _bubblePanel.Controls.Add(_replyPanel);
        }

        /// <summary>
        /// Draws a 4-pixel accent stripe down the left edge over the panel's full height, on top of
        /// the background colour already painted.
        /// </summary>
        private void ReplyPanel_Paint(object? sender, PaintEventArgs e)
        {
            if (_replyPanel == null)
                return;

            using var accentBrush = new SolidBrush(Color.FromArgb(60, 165, 95));
            e.Graphics.FillRectangle(accentBrush, 0, 0, 4, _replyPanel.Height);
        }

        /// <summary>
        /// Raises ReplyPreviewClicked only for a reply with a non-zero target id. Clicks on
        /// previews with no known original do nothing.
        /// </summary>
        private void ReplyPreviewControl_Click(object? sender, EventArgs e)
        {
            if (!_message.IsReply)
                return;

            if (_message.ReplyToMessageId == 0)
                return;

            ReplyPreviewClicked?.Invoke(_message);
        }

        /// <summary>
        /// Darkens the bubble, and the text box with it, for 450 ms and then restores the colour
        /// captured at the start. After the await the control may have been disposed, so that is
        /// checked before touching it again. An ObjectDisposedException raised during the restore
        /// is swallowed.
        /// </summary>
        public async void FlashHighlight()
        {
            if (_bubblePanel == null || _bubblePanel.IsDisposed)
                return;

            var originalColor = _bubblePanel.BackColor;
            try
            {
                _bubblePanel.BackColor = _message.IsOutgoing
                    ? Color.FromArgb(190, 225, 165)
                    : Color.FromArgb(220, 220, 220);

                // The text box has its own BackColor copied from the bubble at creation. It has to
                // follow the highlight, or it would show a patch of the old colour.
                if (_textBox != null)
                {
                    _textBox.BackColor = _bubblePanel.BackColor;
                }

                _bubblePanel.Invalidate();

                await Task.Delay(450);

                if (this.IsDisposed || _bubblePanel == null || _bubblePanel.IsDisposed)
                    return;

                _bubblePanel.BackColor = originalColor;

                if (_textBox != null)
                {
                    _textBox.BackColor = originalColor;
                }

                _bubblePanel.Invalidate();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Clears existing children, adds the rounded panel, and builds the content for the first
        /// matching flag in a fixed order. Sticker and photo also require a non-blank media path.
        /// For example, a photo with no path, and no video, voice or document flag, falls through
        /// to CreateTextControl and shows the photo placeholder from GetMessageText. The context
        /// menu is bound last so it reaches every child created here.
        /// </summary>
        private void CreateMessageContent()
        {
            Controls.Clear();

            // The radius of 12 and the 1-pixel light border are drawn by RoundedPanel.OnPaint.
            // Outgoing and incoming messages get different fill colours.
            _bubblePanel = new RoundedPanel
            {
                Radius = 12,
                BackColor = _message.IsOutgoing
                    ? Color.FromArgb(220, 248, 198)
                    : Color.FromArgb(245, 245, 245),
                BorderColor = Color.FromArgb(225, 225, 225),
                BorderWidth = 1,
                Padding = new Padding(BubblePadding)
            };

            Controls.Add(_bubblePanel);

            if (_message.IsAnimatedEmoji)
            {
                CreateAnimatedEmojiControl();
            }
            else if (_message.IsSticker && !string.IsNullOrWhiteSpace(_message.MediaFilePath))
            {
                CreateStickerControl();
            }
            else if (_message.IsPhoto && !string.IsNullOrWhiteSpace(_message.MediaFilePath))
            {
                CreateImageControl();
            }
            else if (_message.IsVideo)
            {
                CreateVideoControl();
            }
            else if (_message.IsVoiceNote)
            {
                CreateVoiceNoteControl();
            }
            else if (_message.IsDocument)
            {
                CreateDocumentControl();
            }
            else
            {
                CreateTextControl();
            }

            BindMessageContextMenu();
        }

        /// <summary>
        /// Builds an optional reply preview and a document row holding an icon, file name,
        /// size/type line, and two buttons, plus the time label. The download button's caption and
        /// the folder button's enabled state come from IsMediaDownloaded at this moment.
        /// UpdateDocumentState refreshes both later.
        /// </summary>
        private void CreateDocumentControl()
        {
            if (_bubblePanel == null)
                return;

            CreateReplyPreviewControl();

            _documentPanel = new Panel
            {
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };

            _documentIconLabel = new Label
            {
                Text = "📄",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI Emoji", 24f, FontStyle.Regular),
                BackColor = Color.Transparent
            };

            var fileName = _message.MediaFileName;
            // A blank file name is shown as a fixed generic label so the name row is never empty.
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "文件";

            _documentNameLabel = new Label
            {
                Text = fileName,
                AutoSize = false,
                AutoEllipsis = true,
                Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 40, 40),
                BackColor = Color.Transparent
            };

            _documentInfoLabel = new Label
            {
                Text = GetDocumentInfoText(),
                AutoSize = false,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(110, 110, 110),
                BackColor = Color.Transparent
            };

            // Width and Height match btnWidth and btnHeight in LayoutDocumentMessage, which only
            // sets the buttons' locations and relies on these sizes.
            _documentDownloadButton = new Button
            {
                Text = _message.IsMediaDownloaded ? "打开" : "下载",
                Width = 70,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9f),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            _documentDownloadButton.FlatAppearance.BorderSize = 1;
            _documentDownloadButton.Click += DocumentDownloadButton_Click;

            _documentFolderButton = new Button
            {
                Text = "文件夹",
                Width = 70,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 9f),
                Cursor = Cursors.Hand,
                TabStop = false,
                Enabled = _message.IsMediaDownloaded
            };
            _documentFolderButton.FlatAppearance.BorderSize = 1;
            _documentFolderButton.Click += DocumentFolderButton_Click;

            _documentPanel.Controls.Add(_documentIconLabel);
            _documentPanel.Controls.Add(_documentNameLabel);
            _documentPanel.Controls.Add(_documentInfoLabel);
            _documentPanel.Controls.Add(_documentDownloadButton);
            _documentPanel.Controls.Add(_documentFolderButton);
            _bubblePanel.Controls.Add(_documentPanel);

            _labelTime = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(130, 130, 130),
                BackColor = Color.Transparent,
                Text = GetTimeText(),
                Margin = new Padding(0)
            };
            _bubblePanel.Controls.Add(_labelTime);
        }

        /// <summary>
        /// Raises DocumentFolderClicked with the message. This button is enabled only while
        /// IsMediaDownloaded was true at the last state update.
        /// </summary>
        private void DocumentFolderButton_Click(object? sender, EventArgs e)
        {
            DocumentFolderClicked?.Invoke(_message);
        }

        /// <summary>
        /// When called off the UI thread, it queues itself through BeginInvoke and returns before
        /// the change takes effect. True disables the download button and appends a busy marker to
        /// the info line. False hands over to UpdateDocumentState, which rebuilds both from the
        /// message. It has no effect on non-document bubbles, because the button field is null.
        /// </summary>
        public void SetDocumentDownloading(bool downloading)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetDocumentDownloading), downloading);
                return;
            }

            if (_documentDownloadButton == null)
                return;

            if (downloading)
            {
                _documentDownloadButton.Text = "下载中...";
                _documentDownloadButton.Enabled = false;
                if (_documentInfoLabel != null)
                {
                    _documentInfoLabel.Text = GetDocumentInfoText() + "  ·  下载中";
                }
            }
            else
            {
                UpdateDocumentState();
            }
        }

        /// <summary>
        /// Reads _message.IsMediaDownloaded, so the caller must update that flag before calling. It
        /// always re-enables the download button and switches its caption between download and
        /// open. The folder button follows the flag, and the info line is rebuilt without the busy
        /// marker. Like SetDocumentDownloading, it marshals to the UI thread when needed.
        /// </summary>
        public void UpdateDocumentState()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateDocumentState));
                return;
            }

            bool downloaded = _message.IsMediaDownloaded;
            if (_documentDownloadButton != null)
            {
                _documentDownloadButton.Enabled = true;
                _documentDownloadButton.Text = downloaded ? "打开" : "下载";
            }

            if (_documentFolderButton != null)
            {
                _documentFolderButton.Enabled = downloaded;
            }

            if (_documentInfoLabel != null)
            {
                _documentInfoLabel.Text = GetDocumentInfoText();
            }
        }

        /// <summary>
        /// Joins the formatted size and the MIME type with a separator, or returns the size alone
        /// when the type is null or blank. For example, 2048 bytes and a PDF type give "2 KB  ·
        /// application/pdf".
        /// </summary>
        private string GetDocumentInfoText()
        {
            string sizeText = FormatFileSize(_message.MediaFileSize);
            string mime = _message.MediaMimeType ?? "";
            if (!string.IsNullOrWhiteSpace(mime))
            {
                return $"{sizeText}  ·  {mime}";
            }
            return sizeText;
        }

        /// <summary>
        /// Zero or negative sizes give a fixed unknown-size text. The value is divided by 1024
        /// while it is at least 1024, stopping at TB. For example, 1536 becomes "1.5 KB" and
        /// 5,000,000 becomes "4.77 MB". Whole bytes print with no decimals, such as "500 B". Larger
        /// units show up to two decimals, using the current culture's decimal separator.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes <= 0) return "未知大小";
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return order == 0 ? $"{len:0} {sizes[order]}" : $"{len:0.##} {sizes[order]}";
        }

        private void DocumentDownloadButton_Click(object? sender, EventArgs e)
        {
            DocumentDownloadClicked?.Invoke(_message);
        }

        /// <summary>
        /// Returns without changes if any document control is missing. The panel width is
        /// maxBubbleWidth minus 20, clamped to 360..460, so it can be wider than the available
        /// width on narrow controls. With maxBubbleWidth 520: panelWidth is 460, the folder button
        /// sits at x 390, the download button at 314, and the name and info labels start at x 60
        /// with width 244. The bubble is then 480 wide.
        /// </summary>
        private void LayoutDocumentMessage(int maxBubbleWidth)
        {
            if (_bubblePanel == null || _documentPanel == null || _documentIconLabel == null ||
                _documentNameLabel == null || _documentInfoLabel == null ||
                _documentDownloadButton == null || _documentFolderButton == null || _labelTime == null)
                return;

            const int iconWidth = 52;
            const int iconHeight = 52;
            const int btnWidth = 70;
            const int btnHeight = 30;
            const int gap = 6;
            const int padding = BubblePadding;

            int panelWidth = Math.Min(460, Math.Max(360, maxBubbleWidth - 20));
            int y = padding;

            if (_replyPanel != null)
            {
                _replyPanel.Location = new Point(padding, y);
                // The reply preview has a fixed height of 52, with the sender label at y 5 and the
                // quoted text at y 27. Both labels are narrowed by TimeHeight from the panel
                // width.
                _replyPanel.Size = new Size(panelWidth, 52);
                if (_replySenderLabel != null)
                {
                    _replySenderLabel.Location = new Point(padding, 5);
                    _replySenderLabel.Size = new Size(Math.Max(20, panelWidth - TimeHeight), 20);
                }
                if (_replyTextLabel != null)
                {
                    _replyTextLabel.Location = new Point(padding, 27);
                    _replyTextLabel.Size = new Size(Math.Max(20, panelWidth - TimeHeight), 19);
                }
                // Content below the reply preview starts 6 pixels under its bottom edge.
                y = _replyPanel.Bottom + 6;
            }

            int docPanelHeight = 72;
            _documentPanel.Location = new Point(padding, y);
            _documentPanel.Size = new Size(panelWidth, docPanelHeight);

            _documentIconLabel.Location = new Point(0, 8);
            _documentIconLabel.Size = new Size(iconWidth, iconHeight);

            int rightX = panelWidth - btnWidth;
            int downloadButtonX = rightX - gap - btnWidth;
            // Both buttons sit at y 21, which centres their 30-pixel height in the 72-pixel row:
            // (72 − 30) / 2 = 21.
            _documentDownloadButton.Location = new Point(downloadButtonX, 21);
            _documentFolderButton.Location = new Point(rightX, 21);

            _documentNameLabel.Location = new Point(iconWidth + 8, padding);
            // The name and info labels fill the space between the icon (52 plus an 8-pixel gap)
            // and the download button, but never get narrower than 50.
            _documentNameLabel.Size = new Size(Math.Max(50, downloadButtonX - padding - iconWidth - 8), 25);

            _documentInfoLabel.Location = new Point(iconWidth + 8, padding + 28);
            _documentInfoLabel.Size = new Size(Math.Max(50, downloadButtonX - padding - iconWidth - 8), 22);

            _labelTime.AutoSize = true;
            // Right-aligns the time with the document row's right edge, clamps it to the left
            // padding when it is wider than the row, and places it 3 pixels below the row.
            _labelTime.Location = new Point(Math.Max(padding, panelWidth + padding - _labelTime.PreferredWidth),
                _documentPanel.Bottom + 3);

            int bubbleWidth = panelWidth + padding * 2;
            int bubbleHeight = _labelTime.Bottom + padding;

            _bubblePanel.Width = bubbleWidth;
            _bubblePanel.Height = bubbleHeight;
            // Adds 8, the same value as the two OuterVerticalPadding margins used by the other
            // layouts.
            Height = _bubblePanel.Height + 8;
        }

        /// <summary>
        /// Builds one menu and assigns it to the bubble panel and to every descendant that exists
        /// at this call. Controls added later, such as the translation box, must copy it
        /// themselves. Dispose releases this menu through the panel's ContextMenuStrip property.
        /// </summary>
        private void BindMessageContextMenu()
        {
            if (_bubblePanel == null)
                return;

            var menu = CreateMessageContextMenu();
            ApplyContextMenuRecursive(_bubblePanel, menu);
        }

        /// <summary>
        /// The items depend on flags read once here. Reply is always present. Edit appears only for
        /// outgoing text. Copy and select-all appear only for text. Delete is always present. Each
        /// handler raises its event with this bubble's message.
        /// </summary>
        private ContextMenuStrip CreateMessageContextMenu()
        {
            var menu = new ContextMenuStrip();

            var replyItem = new ToolStripMenuItem("回复");
            replyItem.Click += (_, _) => { ReplyRequested?.Invoke(_message); };
            menu.Items.Add(replyItem);

            if (_message.IsOutgoing && _message.IsText)
            {
                var editItem = new ToolStripMenuItem("编辑");
                editItem.Click += (_, _) => { EditRequested?.Invoke(_message); };
                menu.Items.Add(editItem);
            }

            menu.Items.Add(new ToolStripSeparator());

            if (_message.IsText)
            {
                var copyItem = new ToolStripMenuItem("复制");
                // Copies the main text box's selection, or its whole text when nothing is
                // selected. It does nothing when the box is missing or the text is empty.
                // Clipboard exceptions are swallowed, so a busy clipboard makes the item do
                // nothing.
                copyItem.Click += (_, _) =>
                {
                    if (_textBox == null) return;
                    string text;
                    if (_textBox.SelectionLength > 0)
                        text = _textBox.SelectedText;
                    else
                        text = _textBox.Text;
                    if (string.IsNullOrEmpty(text)) return;
                    try { Clipboard.SetText(text); }
                    catch (Exception) { }
                };
                menu.Items.Add(copyItem);

                var selectAllItem = new ToolStripMenuItem("全选");
                selectAllItem.Click += (_, _) => { _textBox?.SelectAll(); };
                menu.Items.Add(selectAllItem);

                menu.Items.Add(new ToolStripSeparator());
            }

            var deleteItem = new ToolStripMenuItem("删除消息");
            deleteItem.Click += (_, _) => { DeleteRequested?.Invoke(_message); };
            menu.Items.Add(deleteItem);

            return menu;
        }

        /// <summary>
        /// Depth-first walk that gives the same ContextMenuStrip instance to the control and all of
        /// its children, however deeply they are nested.
        /// </summary>
        private void ApplyContextMenuRecursive(Control control, ContextMenuStrip menu)
        {
            control.ContextMenuStrip = menu;
            foreach (Control child in control.Controls)
            {
                ApplyContextMenuRecursive(child, menu);
            }
        }

        /// <summary>
        /// A loaded TGS control is fixed at 140×140. The fallback label uses its preferred size
        /// with a floor of 70 on each side. The time sits 3 pixels below the emoji, right-aligned
        /// to it. With TGS and a time label of 35×15, the bubble is 10+140+10 = 160 wide and
        /// 8+140+3+15+6 = 172 high, so Height is 178. The width is then capped at maxBubbleWidth,
        /// while child positions stay unchanged.
        /// </summary>
        private void LayoutAnimatedEmojiMessage(int maxBubbleWidth)
        {
            if (_bubblePanel == null)
                return;

            const int bubbleHorizontalPadding = BubblePadding;

            int emojiWidth;
            int emojiHeight;

            if (_animatedEmojiControl != null)
            {
                _animatedEmojiControl.Size = new Size(140, 140);
                _animatedEmojiControl.Location = new Point(bubbleHorizontalPadding, 8);
                emojiWidth = 140;
                emojiHeight = 140;
            }
            else if (_animatedEmojiLabel != null)
            {
                var preferred = _animatedEmojiLabel.GetPreferredSize(Size.Empty);
                int width = Math.Max(70, preferred.Width);
                int height = Math.Max(70, preferred.Height);

                _animatedEmojiLabel.Size = new Size(width, height);
                _animatedEmojiLabel.Location = new Point(bubbleHorizontalPadding, 8);
                emojiWidth = width;
                emojiHeight = height;
            }
            else
            {
                emojiWidth = 70;
                emojiHeight = 70;
            }

            int timeWidth = 0;
            int timeHeight = 0;

            if (_labelTime != null)
            {
                var timeSize = _labelTime.GetPreferredSize(Size.Empty);
                timeWidth = timeSize.Width;
                timeHeight = timeSize.Height;

                // Right-aligns the time with the emoji. With an emoji 140 wide and a time 35 wide,
                // x = 10 + 105 = 115. A time wider than the emoji starts at the padding instead.
                int timeX = bubbleHorizontalPadding + Math.Max(0, emojiWidth - timeWidth);
                int timeY = 8 + emojiHeight + 3;

                _labelTime.Location = new Point(timeX, timeY);
            }

            int contentWidth = Math.Max(emojiWidth, timeWidth);
            int bubbleWidth = bubbleHorizontalPadding + contentWidth + bubbleHorizontalPadding;
            int bubbleHeight = 8 + emojiHeight + 3 + timeHeight + 6;

            bubbleWidth = Math.Min(bubbleWidth, maxBubbleWidth);

            _bubblePanel.Size = new Size(bubbleWidth, bubbleHeight);
            Height = bubbleHeight + 6;
        }

        /// <summary>
        /// Uses the TGS control only when the path is non-blank, the file exists, the extension is
        /// .tgs (compared case-insensitively), and LoadTgs returns true. Every other case disposes
        /// any partly created control and shows the emoji text instead. In every case, the time
        /// label is created afterwards, showing plain HH:mm with no edited marker.
        /// </summary>
        private void CreateAnimatedEmojiControl()
        {
            if (_bubblePanel == null)
                return;

            if (!string.IsNullOrWhiteSpace(_message.MediaFilePath) &&
                File.Exists(_message.MediaFilePath) &&
                string.Equals(Path.GetExtension(_message.MediaFilePath), ".tgs", StringComparison.OrdinalIgnoreCase))
            {
                _animatedEmojiControl = new TgsAnimationControl
                {
                    Width = 140,
                    Height = 140,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0)
                };

                bool loaded = _animatedEmojiControl.LoadTgs(_message.MediaFilePath);

                if (loaded)
                {
                    _bubblePanel.Controls.Add(_animatedEmojiControl);
                }
                else
                {
                    _animatedEmojiControl.Dispose();
                    _animatedEmojiControl = null;
                    CreateAnimatedEmojiFallback();
                }
            }
            else
            {
                CreateAnimatedEmojiFallback();
            }

            _labelTime = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(130, 130, 130),
                BackColor = Color.Transparent,
                Text = _message.DateTime.ToString("HH:mm"),
                Margin = new Padding(0)
            };

            _bubblePanel.Controls.Add(_labelTime);
        }

        /// <summary>
        /// Shows the message text, or a default emoji when the text is blank. The font size is
        /// given in pixels rather than points, so it is not converted from points at the display's
        /// DPI.
        /// </summary>
        private void CreateAnimatedEmojiFallback()
        {
            if (_bubblePanel == null)
                return;

            var emojiText = _message.Text ?? "";
            if (string.IsNullOrWhiteSpace(emojiText))
            {
                emojiText = "🙂";
            }

            _animatedEmojiLabel = new Label
            {
                AutoSize = true,
                Text = emojiText,
                Font = new Font("Segoe UI Emoji", 42f, FontStyle.Regular, GraphicsUnit.Pixel),
                ForeColor = Color.FromArgb(35, 35, 35),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            _bubblePanel.Controls.Add(_animatedEmojiLabel);
        }

        /// <summary>
        /// .tgs files go to the TGS control. Other files are loaded as images. A failed load or any
        /// exception disposes the TGS control and falls back to CreateTextControl. In that case
        /// both sticker fields stay null, so LayoutMessage skips the sticker layout and lays out
        /// the text control.
        /// </summary>
        private void CreateStickerControl()
        {
            if (_bubblePanel == null)
                return;

            if (string.IsNullOrWhiteSpace(_message.MediaFilePath))
            {
                CreateTextControl();
                return;
            }

            var stickerPath = _message.MediaFilePath;

            try
            {
                if (string.Equals(Path.GetExtension(stickerPath), ".tgs", StringComparison.OrdinalIgnoreCase))
                {
                    _stickerTgsControl = new TgsAnimationControl
                    {
                        BackColor = Color.Transparent,
                        Margin = new Padding(0)
                    };

                    if (!_stickerTgsControl.LoadTgs(stickerPath))
                    {
                        _stickerTgsControl.Dispose();
                        _stickerTgsControl = null;
                        CreateTextControl();
                        return;
                    }

                    _bubblePanel.Controls.Add(_stickerTgsControl);
                }
                else
                {
                    // The file is decoded, copied into a new Bitmap, and the original is disposed
                    // by the using statement. Image.FromFile keeps its file locked while it lives,
                    // so only the copy is kept.
                    using var stickerImage = Image.FromFile(stickerPath);
                    var stickerBitmap = new Bitmap(stickerImage);

                    _stickerPictureBox = new PictureBox
                    {
                        Image = stickerBitmap,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BackColor = Color.Transparent,
                        Margin = new Padding(0)
                    };

                    _bubblePanel.Controls.Add(_stickerPictureBox);
                }

                _labelTime = new Label
                {
                    AutoSize = true,
                    Font = new Font("Microsoft YaHei UI", 8.5f),
                    ForeColor = Color.FromArgb(130, 130, 130),
                    BackColor = Color.Transparent,
                    Text = _message.DateTime.ToString("HH:mm")
                };

                _bubblePanel.Controls.Add(_labelTime);
            }
            catch (Exception)
            {
                _stickerTgsControl?.Dispose();
                _stickerTgsControl = null;
                CreateTextControl();
            }
        }

        /// <summary>
        /// Unlike the other creators, there is no null guard and no reply preview. The
        /// null-forgiving operator relies on CreateMessageContent having created the panel first.
        /// The 280×60 size set here is replaced by LayoutVoiceNoteMessage.
        /// </summary>
        private void CreateVoiceNoteControl()
        {
            _voicePanel = new Panel
            {
                BackColor = Color.FromArgb(245, 245, 245),
                Size = new Size(280, 60)
            };

            _voicePlayButton = new Button
            {
                Text = "▶",
                Width = 44,
                Height = 44,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };

            _voicePlayButton.FlatAppearance.BorderSize = 0;
            _voicePlayButton.Click += VoicePlayButton_Click;

            // The label text is a fixed caption followed by the duration in FormatDuration's
            // format, for example a caption followed by "0:07" for a 7-second note.
            _voiceInfoLabel = new Label
            {
                AutoSize = true,
                Text = "语音  " + FormatDuration(_message.MediaDuration),
                Font = new Font("Segoe UI", 9),
                ForeColor = Color.DimGray
            };

            _voicePanel.Controls.Add(_voicePlayButton);
            _voicePanel.Controls.Add(_voiceInfoLabel);
            _bubblePanel!.Controls.Add(_voicePanel);

            _labelTime = new Label
            {
                AutoSize = true,
                Text = _message.DateTime.ToString("HH:mm"),
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Gray
            };

            _bubblePanel.Controls.Add(_labelTime);
        }

        /// <summary>
        /// Builds a dark 200-pixel-high area with a play button, a size/duration label and a time
        /// label below it. VideoClicked is raised from the play button's Click handler.
        /// </summary>
        private void CreateVideoControl()
        {
            if (_bubblePanel == null)
                return;

            _videoPanel = new Panel
            {
                BackColor = Color.FromArgb(35, 35, 35),
                Cursor = Cursors.Hand,
                Margin = new Padding(0)
            };

            _videoPlayButton = new Button
            {
                Text = "▶",
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 220, 220),
                ForeColor = Color.FromArgb(40, 40, 40),
                Font = new Font("Microsoft YaHei UI", 18f, FontStyle.Bold),
                Width = 60,
                Height = 60,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            _videoPlayButton.FlatAppearance.BorderSize = 0;
            _videoPlayButton.Click += VideoPlayButton_Click;

            _videoPanel.Controls.Add(_videoPlayButton);

            _videoInfoLabel = new Label
            {
                AutoSize = true,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                Text = GetVideoInfoText()
            };

            _videoPanel.Controls.Add(_videoInfoLabel);
            _bubblePanel.Controls.Add(_videoPanel);

            _labelTime = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(130, 130, 130),
                BackColor = Color.Transparent,
                Text = _message.DateTime.ToString("HH:mm")
            };

            _bubblePanel.Controls.Add(_labelTime);
        }

        /// <summary>
        /// Shows width × height followed by the duration when both dimensions are positive, and the
        /// duration alone otherwise. For example, 1280×720 at 95 seconds gives "1280 × 720
        /// 1:35".
        /// </summary>
        private string GetVideoInfoText()
        {
            var duration = FormatDuration(_message.MediaDuration);
            if (_message.MediaWidth > 0 && _message.MediaHeight > 0)
                return $"{_message.MediaWidth} × {_message.MediaHeight}    {duration}";
            return duration;
        }

        /// <summary>
        /// Negative values are clamped to zero, giving "0:00". Under an hour, the format is minutes
        /// and two-digit seconds, so 95 becomes "1:35". From an hour upward, hours are added, so
        /// 3725 becomes "1:02:05".
        /// </summary>
        private string FormatDuration(int seconds)
        {
            if (seconds < 0)
                seconds = 0;

            var ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalHours >= 1)
                return ts.ToString(@"h\:mm\:ss");
            return ts.ToString(@"m\:ss");
        }

        private void VideoPlayButton_Click(object? sender, EventArgs e)
        {
            VideoClicked?.Invoke(_message);
        }

        /// <summary>
        /// Also serves as the fallback when photo or sticker loading fails. The reply preview is
        /// added first so it can sit above the text. The text comes from GetMessageText, so a
        /// non-text message reaching here shows a bracketed placeholder. The time uses GetTimeText
        /// and so shows the edited marker, unlike the media creators.
        /// </summary>
        private void CreateTextControl()
        {
            if (_bubblePanel == null)
                return;

            CreateReplyPreviewControl();

            // Being read-only but enabled lets the user select and copy text without editing it.
            // The border is removed and the colour matches the bubble, so the box looks like plain
            // text.
            _textBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Enabled = true,
                BorderStyle = BorderStyle.None,
                BackColor = _bubblePanel.BackColor,
                ForeColor = Color.FromArgb(35, 35, 35),
                Font = new Font("Microsoft YaHei UI", 10.5f),
                Text = GetMessageText(),
                ScrollBars = ScrollBars.None,
                WordWrap = true,
                ShortcutsEnabled = true,
                HideSelection = false,
                TabStop = true,
                Cursor = Cursors.IBeam,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            _textBox.KeyDown += TextBox_KeyDown;
            _textBox.HandleCreated += TextBox_HandleCreated;
            _bubblePanel.Controls.Add(_textBox);

            _labelTime = new Label
            {
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(130, 130, 130),
                BackColor = Color.Transparent,
                Text = GetTimeText(),
                Margin = new Padding(0)
            };
            _bubblePanel.Controls.Add(_labelTime);
        }

        /// <summary>
        /// Adds nothing when the path is blank. A load failure falls back to the text control,
        /// which shows the photo placeholder. _pictureBox then stays null, so LayoutMessage passes
        /// over the photo branch and uses LayoutTextMessage.
        /// </summary>
        private void CreateImageControl()
        {
            if (_bubblePanel == null)
                return;

            if (string.IsNullOrWhiteSpace(_message.MediaFilePath))
                return;

            CreateReplyPreviewControl();

            try
            {
                using var image = Image.FromFile(_message.MediaFilePath);
                var bitmap = new Bitmap(image);

                _pictureBox = new PictureBox
                {
                    Image = bitmap,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0)
                };
                // A click on the image raises ImageClicked with the file path, through
                // PictureBox_Click.
                _pictureBox.Click += PictureBox_Click;

                _bubblePanel.Controls.Add(_pictureBox);

                _labelTime = new Label
                {
                    AutoSize = true,
                    Font = new Font("Microsoft YaHei UI", 8.5f),
                    ForeColor = Color.FromArgb(130, 130, 130),
                    BackColor = Color.Transparent,
                    Text = _message.DateTime.ToString("HH:mm")
                };

                _bubblePanel.Controls.Add(_labelTime);
            }
            catch (Exception)
            {
                CreateTextControl();
            }
        }

        /// <summary>
        /// Uses the same matching rules as UpdateTranslatedText, apart from the panel check. It
        /// stores the text on the message (null becomes empty) without setting IsEdited, copies it
        /// into the text box if one exists, and redoes the layout so the bubble width and height
        /// follow the new text.
        /// </summary>
        public bool UpdateDisplayText(long chatId, long messageId, string? text)
        {
            if (chatId == 0 || messageId == 0)
                return false;

            if (_message.ChatId != chatId || _message.MessageId != messageId)
                return false;

            if (!_message.IsText)
                return false;

            _message.Text = text ?? string.Empty;

            if (_textBox != null && !_textBox.IsDisposed)
            {
                _textBox.Text = _message.Text;
            }

            LayoutMessage();
            Invalidate();
            _bubblePanel?.Invalidate();

            return true;
        }

        /// <summary>
        /// Same as UpdateDisplayText, but it also sets IsEdited and rebuilds the time label, so the
        /// edited marker appears before the time.
        /// </summary>
        public bool UpdateEditedMessage(long chatId, long messageId, string? text)
        {
            if (chatId == 0 || messageId == 0)
                return false;

            if (_message.ChatId != chatId || _message.MessageId != messageId)
                return false;

            if (!_message.IsText)
                return false;

            _message.Text = text ?? "";
            _message.IsEdited = true;

            if (_textBox != null && !_textBox.IsDisposed)
            {
                _textBox.Text = _message.Text;
            }

            if (_labelTime != null && !_labelTime.IsDisposed)
            {
                _labelTime.Text = GetTimeText();
            }

            LayoutMessage();
            Invalidate();
            _bubblePanel?.Invalidate();

            return true;
        }

        /// <summary>
        /// Text and animated-emoji messages return their raw text. The other kinds get a fixed
        /// bracketed placeholder for photo, video or document, and a generic one for everything
        /// else, including stickers and voice notes.
        /// </summary>
        private string GetMessageText()
        {
            if (_message.IsText || _message.IsAnimatedEmoji)
                return _message.Text;

            if (_message.IsPhoto)
                return "[图片]";

            if (_message.IsVideo)
                return "[视频]";

            if (_message.IsDocument)
                return "[文件]";

            return "[消息]";
        }

        /// <summary>
        /// The natural size comes from the message, then from the loaded bitmap, and finally
        /// defaults to 512×512, which covers a TGS sticker with no known size. The sticker is
        /// scaled down, never up, to fit a width of at most 220, then shrunk further if its height
        /// would exceed 220. For example, 300×600 gives a scale of 0.733 and a height of 440, so it
        /// is rescaled by 220/600 to 110×220.
        /// </summary>
        private void LayoutStickerMessage(int maxBubbleWidth)
        {
            if (_bubblePanel == null || _labelTime == null)
                return;

            if (_stickerPictureBox == null && _stickerTgsControl == null)
                return;

            int stickerNaturalWidth = _message.MediaWidth;
            int stickerNaturalHeight = _message.MediaHeight;

            if (stickerNaturalWidth <= 0 || stickerNaturalHeight <= 0)
            {
                if (_stickerPictureBox?.Image != null)
                {
                    stickerNaturalWidth = _stickerPictureBox.Image.Width;
                    stickerNaturalHeight = _stickerPictureBox.Image.Height;
                }
            }

            if (stickerNaturalWidth <= 0 || stickerNaturalHeight <= 0)
            {
                stickerNaturalWidth = 512;
                stickerNaturalHeight = 512;
            }

            // With maxBubbleWidth 520, this is min(220, 500) = 220. A 512×512 sticker therefore
            // scales by 0.4297 to 220×220, giving a bubble 240 wide and 10+220+3+18+10 = 261 high.
            int maxStickerSize = Math.Min(220, Math.Max(BubbleMinWidth, maxBubbleWidth - 20));
            double scale = Math.Min(1.0, (double)maxStickerSize / stickerNaturalWidth);

            if (stickerNaturalHeight * scale > 220)
                scale = 220.0 / stickerNaturalHeight;

            int stickerWidth = Math.Max(1, (int)Math.Round(stickerNaturalWidth * scale));
            int stickerHeight = Math.Max(1, (int)Math.Round(stickerNaturalHeight * scale));

            var stickerLocation = new Point(BubblePadding, BubblePadding);
            var stickerSize = new Size(stickerWidth, stickerHeight);

            if (_stickerTgsControl != null)
            {
                _stickerTgsControl.Location = stickerLocation;
                _stickerTgsControl.Size = stickerSize;
            }

            if (_stickerPictureBox != null)
            {
                _stickerPictureBox.Location = stickerLocation;
                _stickerPictureBox.Size = stickerSize;
            }

            _labelTime.AutoSize = true;
            // Right-aligns the time with the sticker's right edge, 3 pixels below it. A sticker
            // narrower than the time label pushes the label to the left padding.
            _labelTime.Location = new Point(
                Math.Max(BubblePadding, stickerWidth + BubblePadding - _labelTime.PreferredWidth),
                BubblePadding + stickerHeight + TimeSpacing);

            int bubbleWidth = stickerWidth + BubblePadding * 2;
            int bubbleHeight = BubblePadding + stickerHeight + TimeSpacing + TimeHeight + BubblePadding;

            _bubblePanel.Width = bubbleWidth;
            _bubblePanel.Height = bubbleHeight;
            Height = bubbleHeight + OuterVerticalPadding * 2;
        }

        /// <summary>
        /// The available width is ClientSize.Width minus 24, at least 80, and capped at 520. For
        /// example, a width of 400 gives 376, and 1000 gives 520. Emoji, sticker and photo are
        /// dispatched only when their controls exist, so failed media falls through to the text
        /// layout. Video, voice and document are dispatched on the flag alone, and their layouts
        /// return early if their controls are missing.
        /// </summary>
        private void LayoutMessage()
        {
            if (_bubblePanel == null)
                return;

            int maxTotalWidth = Math.Max(BubbleMinWidth, ClientSize.Width - OuterHorizontalPadding * 2);
            int bubbleMaxWidth = Math.Min(BubbleMaxWidth, maxTotalWidth);

            if (_message.IsAnimatedEmoji && (_animatedEmojiControl != null || _animatedEmojiLabel != null))
            {
                LayoutAnimatedEmojiMessage(bubbleMaxWidth);
            }
            else if (_message.IsSticker && (_stickerPictureBox != null || _stickerTgsControl != null))
            {
                LayoutStickerMessage(bubbleMaxWidth);
            }
            else if (_message.IsPhoto && _pictureBox != null)
            {
                LayoutImageMessage(bubbleMaxWidth);
            }
            else if (_message.IsVideo)
            {
                LayoutVideoMessage(bubbleMaxWidth);
            }
            else if (_message.IsVoiceNote)
            {
                LayoutVoiceNoteMessage(bubbleMaxWidth);
            }
            else if (_message.IsDocument)
            {
                LayoutDocumentMessage(bubbleMaxWidth);
            }
            else
            {
                LayoutTextMessage(bubbleMaxWidth);
            }

            int bubbleWidth = _bubblePanel.Width;

            // Incoming bubbles sit 12 pixels from the left edge. Outgoing bubbles end 12 pixels
            // from the right edge, so on a control narrower than the bubble their Left is
            // negative.
            if (!_message.IsOutgoing)
            {
                _bubblePanel.Left = OuterHorizontalPadding;
            }
            else
            {
                _bubblePanel.Left = ClientSize.Width - bubbleWidth - OuterHorizontalPadding;
            }
        }

        /// <summary>
        /// The parameter is the maximum bubble width. The voice row is that width minus 20, clamped
        /// to 240..320. With 520 this gives 320, a bubble 340 wide, and a height of 10+60+3+18+10 =
        /// 101, so Height is 109. The 44-pixel button at (8, 8) is centred in the 60-pixel row.
        /// </summary>
        private void LayoutVoiceNoteMessage(int bubbleWidth)
        {
            if (_bubblePanel == null || _voicePanel == null ||
                _voicePlayButton == null || _voiceInfoLabel == null || _labelTime == null)
                return;

            int voiceWidth = Math.Min(320, Math.Max(240, bubbleWidth - 20));
            int voiceHeight = 60;

            _voicePanel.Location = new Point(BubblePadding, BubblePadding);
            _voicePanel.Size = new Size(voiceWidth, voiceHeight);

            _voicePlayButton.Location = new Point(8, 8);

            // The info label starts 12 pixels right of the button (x = 52 + 12 = 64) and is
            // vertically centred using its preferred height.
            _voiceInfoLabel.Location = new Point(
                _voicePlayButton.Right + OuterHorizontalPadding,
                (voiceHeight - _voiceInfoLabel.PreferredHeight) / 2);

            _labelTime.AutoSize = true;
            _labelTime.Location = new Point(
                Math.Max(BubblePadding, voiceWidth + BubblePadding - _labelTime.PreferredWidth),
                _voicePanel.Bottom + TimeSpacing);

            int bubbleHeight = BubblePadding + voiceHeight + TimeSpacing + TimeHeight + BubblePadding;

            _bubblePanel.Width = voiceWidth + BubblePadding * 2;
            _bubblePanel.Height = bubbleHeight;
            Height = bubbleHeight + OuterVerticalPadding * 2;
        }

        private void VoicePlayButton_Click(object? sender, EventArgs e)
        {
            VoiceClicked?.Invoke(_message);
        }

        /// <summary>
        /// The inner width is the widest of the unwrapped text, the time label and any translation.
        /// It is capped at maxBubbleWidth minus 20 (never below 80), with a floor of 60. A reply
        /// widens it to fit the sender or quoted text plus 22, with a minimum of 180. The contents
        /// then stack downward, and the bubble height ends 10 pixels below the time. For example,
        /// with short text measuring 52 and a 35-pixel time, the inner width is 60 and the bubble
        /// is 80 wide.
        /// </summary>
        private void LayoutTextMessage(int maxBubbleWidth)
        {
            if (_bubblePanel == null || _textBox == null || _labelTime == null)
                return;

            string text = _textBox.Text ?? "";

            // The local 20 equals the BubblePadding on both sides, so the inner width plus this
            // value gives the bubble width.
            int bubblePadding = 20;
            int bubbleMaxWidth = Math.Max(BubbleMinWidth, maxBubbleWidth - bubblePadding);

            int naturalTextWidth = CalculateNaturalTextWidth(text, _textBox.Font);

            int requiredTimeWidth = _labelTime.PreferredWidth;

            int innerWidth = Math.Min(Math.Max(naturalTextWidth, requiredTimeWidth), bubbleMaxWidth);

            if (_translatedTextBox != null && !string.IsNullOrWhiteSpace(_translatedTextBox.Text))
            {
                int translatedNaturalWidth = CalculateNaturalTextWidth(_translatedTextBox.Text, _translatedTextBox.Font);
                innerWidth = Math.Min(Math.Max(innerWidth, translatedNaturalWidth), bubbleMaxWidth);
            }

            innerWidth = Math.Max(60, innerWidth);

            if (_replyPanel != null)
            {
                int senderWidth = 0;
                int replyTextWidth = 0;

                if (_replySenderLabel != null)
                {
                    var senderSize = TextRenderer.MeasureText(
                        _replySenderLabel.Text ?? "",
                        _replySenderLabel.Font,
                        new Size(bubbleMaxWidth, int.MaxValue),
                        TextFormatFlags.NoPadding);
                    senderWidth = senderSize.Width;
                }

                if (_replyTextLabel != null)
                {
                    var replySize = TextRenderer.MeasureText(
                        _replyTextLabel.Text ?? "",
                        _replyTextLabel.Font,
                        new Size(bubbleMaxWidth, int.MaxValue),
                        TextFormatFlags.NoPadding);
                    replyTextWidth = replySize.Width;
                }

                int minReplyPanelWidth = Math.Max(senderWidth, replyTextWidth) + 22;
                innerWidth = Math.Min(Math.Max(innerWidth, minReplyPanelWidth), bubbleMaxWidth);
                // The 180 floor applies after the cap, so a reply bubble can be wider than
                // bubbleMaxWidth on narrow controls.
                innerWidth = Math.Max(180, innerWidth);
            }

            int nextY = BubblePadding;

            if (_replyPanel != null)
            {
                _replyPanel.Location = new Point(BubblePadding, nextY);
                _replyPanel.Size = new Size(innerWidth, 52);

                if (_replySenderLabel != null)
                {
                    _replySenderLabel.Location = new Point(BubblePadding, 5);
                    _replySenderLabel.Size = new Size(Math.Max(20, innerWidth - TimeHeight), 20);
                }

                if (_replyTextLabel != null)
                {
                    _replyTextLabel.Location = new Point(BubblePadding, 27);
                    _replyTextLabel.Size = new Size(Math.Max(20, innerWidth - TimeHeight), 19);
                }

                nextY = _replyPanel.Bottom + 6;
            }

            _textBox.Width = innerWidth;

            // The width is set before asking for the preferred size, so the returned height
            // reflects wrapping at innerWidth. The height has a floor of 26, and 6 is added as
            // room below the last line.
            Size textPreferredSize = _textBox.GetPreferredSize(new Size(innerWidth, 0));
            int textHeight = Math.Max(26, textPreferredSize.Height);
            textHeight += 6;

            _textBox.Height = textHeight;
            _textBox.Location = new Point(BubblePadding, nextY);

            nextY = _textBox.Bottom;

            // The translation box is laid out only when it holds non-blank text. It sits 6 pixels
            // under the original text, gets the same width, and uses the same height rule.
            if (_translatedTextBox != null && !_translatedTextBox.IsDisposed && !string.IsNullOrWhiteSpace(_translatedTextBox.Text))
            {
                nextY += 6;

                _translatedTextBox.Width = innerWidth;

                Size translatedPreferredSize = _translatedTextBox.GetPreferredSize(new Size(innerWidth, 0));
                int translatedHeight = Math.Max(26, translatedPreferredSize.Height);
                translatedHeight += 6;

                _translatedTextBox.Height = translatedHeight;
                _translatedTextBox.Location = new Point(BubblePadding, nextY);

                nextY = _translatedTextBox.Bottom;
            }

            _labelTime.AutoSize = true;

            // The time is right-aligned with the text column and placed 3 pixels below the last
            // text box, but never moved left of the padding.
            _labelTime.Location = new Point(
                Math.Max(BubblePadding, innerWidth + BubblePadding - _labelTime.PreferredWidth),
                nextY + TimeSpacing);

            int bubbleWidth = innerWidth + bubblePadding;
            int bubbleHeight = _labelTime.Bottom + BubblePadding;

            _bubblePanel.Width = bubbleWidth;
            _bubblePanel.Height = bubbleHeight;
            Height = bubbleHeight + OuterVerticalPadding * 2;
        }

        /// <summary>
        /// The video area is the parameter minus 20, clamped to 240..360, and fixed at 200 high.
        /// With 520, the play button is centred at ((360−60)/2, (200−60)/2) = (150, 70). The info
        /// label sits 8 pixels above the bottom, and the bubble is 380×241 with Height 249.
        /// </summary>
        private void LayoutVideoMessage(int bubbleWidth)
        {
            if (_bubblePanel == null || _videoPanel == null || _videoPlayButton == null ||
                _videoInfoLabel == null || _labelTime == null)
                return;

            int innerWidth = Math.Min(360, Math.Max(240, bubbleWidth - 20));
            int innerHeight = 200;

            _videoPanel.Location = new Point(BubblePadding, BubblePadding);
            _videoPanel.Size = new Size(innerWidth, innerHeight);

            _videoPlayButton.Location = new Point(
                (innerWidth - _videoPlayButton.Width) / 2,
                (innerHeight - _videoPlayButton.Height) / 2);

            _videoInfoLabel.Location = new Point(
                BubblePadding,
                innerHeight - _videoInfoLabel.PreferredHeight - 8);

            _labelTime.AutoSize = true;
            _labelTime.Location = new Point(
                Math.Max(BubblePadding, innerWidth + BubblePadding - _labelTime.PreferredWidth),
                _videoPanel.Bottom + TimeSpacing);

            int bubbleHeight = BubblePadding + innerHeight + TimeSpacing + TimeHeight + BubblePadding;

            _bubblePanel.Width = innerWidth + BubblePadding * 2;
            _bubblePanel.Height = bubbleHeight;
            Height = bubbleHeight + OuterVerticalPadding * 2;
        }

        /// <summary>
        /// Blank text returns 60. Otherwise CRLF is normalised to LF, each line is measured on its
        /// own, and an empty line is measured as a single space. The widest line plus 12 is
        /// returned, with a floor of 60. Only widths matter here; the height comes from the text
        /// box's preferred size in LayoutTextMessage.
        /// </summary>
        private int CalculateNaturalTextWidth(string text, Font font)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 60;

            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            int maxLineWidth = 0;

            foreach (string line in lines)
            {
                Size lineSize = TextRenderer.MeasureText(
                    string.IsNullOrEmpty(line) ? " " : line,
                    font,
                    new Size(BubbleMaxWidth, int.MaxValue),
                    TextFormatFlags.NoPadding);

                maxLineWidth = Math.Max(maxLineWidth, lineSize.Width);
            }

            // TextBox 本身有少量左右空白，加一点安全空间。
            return Math.Max(60, maxLineWidth + 12);
        }

        /// <summary>
        /// The image is scaled down only to fit the inner width (the parameter minus 20, at least
        /// 80); its height is not limited. For example, 1920×1080 with 520 becomes 500×281. The
        /// natural size falls back from the message to the bitmap and then to 300×200. The bubble
        /// always takes the full width passed in, whatever the image width.
        /// </summary>
        private void LayoutImageMessage(int bubbleWidth)
        {
            if (_bubblePanel == null || _pictureBox == null || _labelTime == null)
                return;

            int innerWidth = Math.Max(BubbleMinWidth, bubbleWidth - 20);
            int imageNaturalWidth = _message.MediaWidth;
            int imageNaturalHeight = _message.MediaHeight;

            if (imageNaturalWidth <= 0 || imageNaturalHeight <= 0)
            {
                if (_pictureBox.Image != null)
                {
                    imageNaturalWidth = _pictureBox.Image.Width;
                    imageNaturalHeight = _pictureBox.Image.Height;
                }
            }

            if (imageNaturalWidth <= 0 || imageNaturalHeight <= 0)
            {
                imageNaturalWidth = 300;
                imageNaturalHeight = 200;
            }

            double scale = Math.Min(1.0, (double)innerWidth / imageNaturalWidth);
            int displayWidth = Math.Max(1, (int)Math.Round(imageNaturalWidth * scale));
            int displayHeight = Math.Max(1, (int)Math.Round(imageNaturalHeight * scale));

            int nextY = BubblePadding;

            // The reply preview is laid out only when all three reply controls exist. Here it is
            // 48 high, with labels at y 4 and 24.
            if (_replyPanel != null && _replySenderLabel != null && _replyTextLabel != null)
            {
                int replyPanelWidth = Math.Max(BubbleMinWidth, bubbleWidth - 20);

                _replyPanel.Location = new Point(BubblePadding, nextY);
                _replyPanel.Size = new Size(replyPanelWidth, 48);

                _replySenderLabel.Location = new Point(BubblePadding, 4);
                _replySenderLabel.Size = new Size(Math.Max(20, replyPanelWidth - TimeHeight), TimeHeight);

                _replyTextLabel.Location = new Point(BubblePadding, 24);
                _replyTextLabel.Size = new Size(Math.Max(20, replyPanelWidth - TimeHeight), TimeHeight);

                nextY = _replyPanel.Bottom + 6;
            }

            _pictureBox.Location = new Point(BubblePadding, nextY);
            _pictureBox.Size = new Size(displayWidth, displayHeight);
            // The box already has the computed aspect ratio, so stretching fills it exactly. It
            // avoids the empty bands that Zoom leaves when the sizes differ by rounding.
            _pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            _pictureBox.Margin = new Padding(0);

            _labelTime.AutoSize = true;

            // Right-aligns the time with the bubble's inner right edge; for example, with a 520
            // bubble and a 35-pixel label, x = 475.
            _labelTime.Location = new Point(
                Math.Max(BubblePadding, bubbleWidth - BubblePadding - _labelTime.PreferredWidth),
                _pictureBox.Bottom + TimeSpacing);

            int bubbleHeight = _labelTime.Bottom + BubblePadding;

            _bubblePanel.Width = bubbleWidth;
            _bubblePanel.Height = bubbleHeight;
            Height = bubbleHeight + OuterVerticalPadding * 2;
        }

        /// <summary>
        /// Every width change redoes the layout, so text re-wraps and outgoing bubbles stay against
        /// the right edge.
        /// </summary>
        private void MessageBubbleControl_Resize(object? sender, EventArgs e)
        {
            if (_bubblePanel == null)
                return;

            LayoutMessage();
        }

        /// <summary>
        /// Clicks are ignored when the message has no path. Otherwise ImageClicked receives that
        /// path.
        /// </summary>
        private void PictureBox_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_message.MediaFilePath))
                return;

            ImageClicked?.Invoke(_message.MediaFilePath);
        }

        /// <summary>
        /// The layout sizes the text boxes before they have a handle, and Mono's TextBox keeps
        /// wrapping at the width it was made with until it is re-wrapped with a handle, which
        /// setting Multiline does. On Windows the box is made at its current width and this
        /// changes nothing.
        /// </summary>
        private void TextBox_HandleCreated(object? sender, EventArgs e)
        {
            ((TextBox)sender!).Multiline = true;
        }

        /// <summary>
        /// Copies the main text box's selection on Ctrl+C and suppresses the key only when the copy
        /// succeeds. With no selection, the key is left to the text box.
        /// </summary>
        private void TextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                if (_textBox == null) return;
                if (_textBox.SelectionLength <= 0) return;
                try
                {
                    Clipboard.SetText(_textBox.SelectedText);
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Detaches the handlers attached in the create methods and disposes the translation font
        /// and both picture boxes' bitmaps. It then disposes the shared menu, which is in no
        /// Controls collection, and finally the bubble panel together with its children, before the
        /// base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_translatedTextBox != null)
                {
                    _translatedTextBox.KeyDown -= TranslatedTextBox_KeyDown;
                    // A control does not dispose the font it was given.
                    _translatedTextBox.Font.Dispose();
                }

                if (_replyPanel != null)
                {
                    _replyPanel.Paint -= ReplyPanel_Paint;
                    _replyPanel.Click -= ReplyPreviewControl_Click;
                }

                if (_replySenderLabel != null)
                {
                    _replySenderLabel.Click -= ReplyPreviewControl_Click;
                }

                if (_replyTextLabel != null)
                {
                    _replyTextLabel.Click -= ReplyPreviewControl_Click;
                }

                if (_pictureBox != null)
                {
                    _pictureBox.Click -= PictureBox_Click;

                    if (_pictureBox.Image != null)
                    {
                        // Image is cleared before the bitmap is disposed, so the picture box never
                        // keeps a reference to a disposed image.
                        var image = _pictureBox.Image;
                        _pictureBox.Image = null;
                        image.Dispose();
                    }
                }

                if (_stickerPictureBox != null && _stickerPictureBox.Image != null)
                {
                    var image = _stickerPictureBox.Image;
                    _stickerPictureBox.Image = null;
                    image.Dispose();
                }

                if (_videoPlayButton != null)
                {
                    _videoPlayButton.Click -= VideoPlayButton_Click;
                }

                if (_textBox != null)
                {
                    _textBox.KeyDown -= TextBox_KeyDown;
                }

                if (_voicePlayButton != null)
                {
                    _voicePlayButton.Click -= VoicePlayButton_Click;
                }

                // The menu is read through the panel's property, so this has to run before the
                // panel itself is disposed on the next line.
                _bubblePanel?.ContextMenuStrip?.Dispose();
                _bubblePanel?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Formats the time on a 24-hour clock. Edited messages get a fixed marker and two spaces
        /// before it, so 09:05 becomes the marker followed by "  09:05".
        /// </summary>
        private string GetTimeText()
        {
            string timeText = _message.DateTime.ToString("HH:mm");
            if (_message.IsEdited)
                return $"已编辑  {timeText}";
            return timeText;
        }

        /// <summary>
        /// A panel that paints its background in the colour of the nearest opaque ancestor, then
        /// fills a rounded path with BackColor and optionally outlines it, so only the rounded
        /// shape shows the bubble colour.
        /// </summary>
        internal sealed class RoundedPanel : Panel
        {
            /// <summary>
            /// Plain auto-properties. Changing them does not trigger a repaint by itself, so a
            /// caller changing them after display must Invalidate.
            /// </summary>
            public int Radius { get; set; } = 12;
            public int BorderWidth { get; set; } = 0;
            public Color BorderColor { get; set; } = Color.Transparent;

            public RoundedPanel()
            {
                DoubleBuffered = true;
            }

            /// <summary>
            /// The corners outside the rounded path show the first opaque colour behind the bubble,
            /// not BackColor, which the default background painting would fill them with.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs e)
            {
                // Walks up the parent chain past any colour with alpha below 255. The host
                // MessageBubbleControl is Transparent and is skipped, so the first opaque
                // container further up supplies the colour. With no opaque ancestor,
                // SystemColors.Control is used.
                Control? behind = Parent;
                while (behind != null && behind.BackColor.A < 255)
                    behind = behind.Parent;

                e.Graphics.Clear(behind?.BackColor ?? SystemColors.Control);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // Paint handlers run inside base.OnPaint, before the rounded fill, so anything
                // they draw inside the path is painted over.
                base.OnPaint(e);

                // One pixel is subtracted from each side so the outline's right and bottom edges
                // fall inside the control's bounds instead of being clipped.
                var rect = new Rectangle(0, 0, Width - 1, Height - 1);
                using var path = CreatePath(rect, Radius);

                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                using var backgroundBrush = new SolidBrush(BackColor);
                e.Graphics.FillPath(backgroundBrush, path);

                if (BorderWidth > 0 && BorderColor != Color.Transparent)
                {
                    using var borderPen = new Pen(BorderColor, BorderWidth);
                    e.Graphics.DrawPath(borderPen, path);
                }
            }

            /// <summary>
            /// Builds a closed outline from four quarter arcs, going clockwise from the top-left
            /// corner. Each arc is a diameter-sized square moved to one corner; with radius 12 the
            /// square is 24×24. The straight edges come from the lines GDI+ adds between
            /// consecutive arcs.
            /// </summary>
            private System.Drawing.Drawing2D.GraphicsPath CreatePath(Rectangle rect, int radius)
            {
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                int diameter = radius * 2;
                var arcRect = new Rectangle(rect.X, rect.Y, diameter, diameter);

                path.AddArc(arcRect, 180, 90);
                arcRect.X = rect.Right - diameter;
                path.AddArc(arcRect, 270, 90);
                arcRect.Y = rect.Bottom - diameter;
                path.AddArc(arcRect, 0, 90);
                arcRect.X = rect.X;
                path.AddArc(arcRect, 90, 90);
                path.CloseFigure();

                return path;
            }
        }
    }
}
