namespace TelegramClient.Forms;

partial class MainForm
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        splitContainerMain = new System.Windows.Forms.SplitContainer();
        splitContainerLeft = new System.Windows.Forms.SplitContainer();
        panelAccounts = new System.Windows.Forms.Panel();
        lstAccounts = new System.Windows.Forms.ListBox();
        btnAddAccount = new System.Windows.Forms.Button();
        lblAccounts = new System.Windows.Forms.Label();
        panelChatList = new System.Windows.Forms.Panel();
        lstChats = new System.Windows.Forms.ListBox();
        tabChatFilter = new System.Windows.Forms.TabControl();
        tabAll = new System.Windows.Forms.TabPage();
        tabContacts = new System.Windows.Forms.TabPage();
        tabGroups = new System.Windows.Forms.TabPage();
        tabChannels = new System.Windows.Forms.TabPage();
        txtSearch = new System.Windows.Forms.TextBox();
        panelConversation = new System.Windows.Forms.Panel();
        lstMessages = new System.Windows.Forms.FlowLayoutPanel();
        panelInput = new System.Windows.Forms.Panel();
        lblLink = new System.Windows.Forms.LinkLabel();
        btnSendMessage = new System.Windows.Forms.Button();
        cboSelectSend = new System.Windows.Forms.ComboBox();
        btnEmoji = new System.Windows.Forms.Button();
        btnSendImage = new System.Windows.Forms.Button();
        txtMessage = new System.Windows.Forms.TextBox();
        btnSend = new System.Windows.Forms.Button();
        panelChatHeader = new System.Windows.Forms.Panel();
        lblChatName = new System.Windows.Forms.Label();
        lblLanguageDirection = new System.Windows.Forms.Label();
        ((System.ComponentModel.ISupportInitialize)splitContainerMain).BeginInit();
        splitContainerMain.Panel1.SuspendLayout();
        splitContainerMain.Panel2.SuspendLayout();
        splitContainerMain.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitContainerLeft).BeginInit();
        splitContainerLeft.Panel1.SuspendLayout();
        splitContainerLeft.Panel2.SuspendLayout();
        splitContainerLeft.SuspendLayout();
        panelAccounts.SuspendLayout();
        panelChatList.SuspendLayout();
        tabChatFilter.SuspendLayout();
        panelConversation.SuspendLayout();
        panelInput.SuspendLayout();
        panelChatHeader.SuspendLayout();
        SuspendLayout();
        // 
        // splitContainerMain
        // 
        splitContainerMain.Dock = System.Windows.Forms.DockStyle.Fill;
        splitContainerMain.Location = new System.Drawing.Point(0, 0);
        splitContainerMain.Name = "splitContainerMain";
        // 
        // splitContainerMain.Panel1
        // 
        splitContainerMain.Panel1.Controls.Add(splitContainerLeft);
        splitContainerMain.Panel1MinSize = 300;
        // 
        // splitContainerMain.Panel2
        // 
        splitContainerMain.Panel2.Controls.Add(panelConversation);
        splitContainerMain.Panel2MinSize = 500;
        splitContainerMain.Size = new System.Drawing.Size(1516, 918);
        splitContainerMain.SplitterDistance = 784;
        splitContainerMain.TabIndex = 0;
        // 
        // splitContainerLeft
        // 
        splitContainerLeft.Dock = System.Windows.Forms.DockStyle.Fill;
        splitContainerLeft.Location = new System.Drawing.Point(0, 0);
        splitContainerLeft.Name = "splitContainerLeft";
        // 
        // splitContainerLeft.Panel1
        // 
        splitContainerLeft.Panel1.Controls.Add(panelAccounts);
        splitContainerLeft.Panel1MinSize = 160;
        // 
        // splitContainerLeft.Panel2
        // 
        splitContainerLeft.Panel2.Controls.Add(panelChatList);
        splitContainerLeft.Panel2MinSize = 260;
        splitContainerLeft.Size = new System.Drawing.Size(784, 918);
        splitContainerLeft.SplitterDistance = 299;
        splitContainerLeft.TabIndex = 0;
        // 
        // panelAccounts
        // 
        panelAccounts.Controls.Add(lstAccounts);
        panelAccounts.Controls.Add(btnAddAccount);
        panelAccounts.Controls.Add(lblAccounts);
        panelAccounts.Dock = System.Windows.Forms.DockStyle.Fill;
        panelAccounts.Location = new System.Drawing.Point(0, 0);
        panelAccounts.Name = "panelAccounts";
        panelAccounts.Size = new System.Drawing.Size(299, 918);
        panelAccounts.TabIndex = 0;
        // 
        // lstAccounts
        // 
        lstAccounts.BorderStyle = System.Windows.Forms.BorderStyle.None;
        lstAccounts.Dock = System.Windows.Forms.DockStyle.Fill;
        lstAccounts.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        lstAccounts.IntegralHeight = false;
        lstAccounts.ItemHeight = 19;
        lstAccounts.Location = new System.Drawing.Point(0, 38);
        lstAccounts.Name = "lstAccounts";
        lstAccounts.Size = new System.Drawing.Size(299, 842);
        lstAccounts.TabIndex = 0;
        // 
        // btnAddAccount
        // 
        btnAddAccount.Dock = System.Windows.Forms.DockStyle.Bottom;
        btnAddAccount.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        btnAddAccount.Location = new System.Drawing.Point(0, 880);
        btnAddAccount.Name = "btnAddAccount";
        btnAddAccount.Size = new System.Drawing.Size(299, 38);
        btnAddAccount.TabIndex = 1;
        btnAddAccount.Text = "＋ 添加账号";
        btnAddAccount.UseVisualStyleBackColor = true;
        // 
        // lblAccounts
        // 
        lblAccounts.Dock = System.Windows.Forms.DockStyle.Top;
        lblAccounts.Font = new System.Drawing.Font("Microsoft YaHei UI", 11F, System.Drawing.FontStyle.Bold);
        lblAccounts.Location = new System.Drawing.Point(0, 0);
        lblAccounts.Name = "lblAccounts";
        lblAccounts.Size = new System.Drawing.Size(299, 38);
        lblAccounts.TabIndex = 2;
        lblAccounts.Text = "账号";
        lblAccounts.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // panelChatList
        // 
        panelChatList.Controls.Add(lstChats);
        panelChatList.Controls.Add(tabChatFilter);
        panelChatList.Controls.Add(txtSearch);
        panelChatList.Dock = System.Windows.Forms.DockStyle.Fill;
        panelChatList.Location = new System.Drawing.Point(0, 0);
        panelChatList.Name = "panelChatList";
        panelChatList.Size = new System.Drawing.Size(481, 918);
        panelChatList.TabIndex = 0;
        // 
        // lstChats
        // 
        lstChats.BorderStyle = System.Windows.Forms.BorderStyle.None;
        lstChats.Dock = System.Windows.Forms.DockStyle.Fill;
        lstChats.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        lstChats.IntegralHeight = false;
        lstChats.ItemHeight = 19;
        lstChats.Location = new System.Drawing.Point(0, 60);
        lstChats.Name = "lstChats";
        lstChats.Size = new System.Drawing.Size(481, 858);
        lstChats.TabIndex = 0;
        // 
        // tabChatFilter
        // 
        tabChatFilter.Controls.Add(tabAll);
        tabChatFilter.Controls.Add(tabContacts);
        tabChatFilter.Controls.Add(tabGroups);
        tabChatFilter.Controls.Add(tabChannels);
        tabChatFilter.Dock = System.Windows.Forms.DockStyle.Top;
        tabChatFilter.Location = new System.Drawing.Point(0, 24);
        tabChatFilter.Name = "tabChatFilter";
        tabChatFilter.SelectedIndex = 0;
        tabChatFilter.Size = new System.Drawing.Size(481, 36);
        tabChatFilter.TabIndex = 1;
        // 
        // tabAll
        // 
        tabAll.Location = new System.Drawing.Point(4, 26);
        tabAll.Name = "tabAll";
        tabAll.Size = new System.Drawing.Size(473, 6);
        tabAll.TabIndex = 0;
        tabAll.Text = "全部";
        // 
        // tabContacts
        // 
        tabContacts.Location = new System.Drawing.Point(4, 26);
        tabContacts.Name = "tabContacts";
        tabContacts.Size = new System.Drawing.Size(473, 6);
        tabContacts.TabIndex = 1;
        tabContacts.Text = "联系人";
        // 
        // tabGroups
        // 
        tabGroups.Location = new System.Drawing.Point(4, 26);
        tabGroups.Name = "tabGroups";
        tabGroups.Size = new System.Drawing.Size(473, 6);
        tabGroups.TabIndex = 2;
        tabGroups.Text = "群组";
        // 
        // tabChannels
        // 
        tabChannels.Location = new System.Drawing.Point(4, 26);
        tabChannels.Name = "tabChannels";
        tabChannels.Size = new System.Drawing.Size(473, 6);
        tabChannels.TabIndex = 3;
        tabChannels.Text = "频道";
        // 
        // txtSearch
        // 
        txtSearch.Dock = System.Windows.Forms.DockStyle.Top;
        txtSearch.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        txtSearch.Location = new System.Drawing.Point(0, 0);
        txtSearch.Margin = new System.Windows.Forms.Padding(7);
        txtSearch.Name = "txtSearch";
        txtSearch.PlaceholderText = "搜索聊天...";
        txtSearch.Size = new System.Drawing.Size(481, 24);
        txtSearch.TabIndex = 2;
        // 
        // panelConversation
        // 
        panelConversation.Controls.Add(lstMessages);
        panelConversation.Controls.Add(panelInput);
        panelConversation.Controls.Add(panelChatHeader);
        panelConversation.Dock = System.Windows.Forms.DockStyle.Fill;
        panelConversation.Location = new System.Drawing.Point(0, 0);
        panelConversation.Name = "panelConversation";
        panelConversation.Size = new System.Drawing.Size(728, 918);
        panelConversation.TabIndex = 0;
        // 
        // lstMessages
        // 
        lstMessages.AutoScroll = true;
        lstMessages.Dock = System.Windows.Forms.DockStyle.Fill;
        lstMessages.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
        lstMessages.Location = new System.Drawing.Point(0, 60);
        lstMessages.Name = "lstMessages";
        lstMessages.Size = new System.Drawing.Size(728, 719);
        lstMessages.TabIndex = 3;
        lstMessages.WrapContents = false;
        // 
        // panelInput
        // 
        panelInput.Controls.Add(lblLink);
        panelInput.Controls.Add(btnSendMessage);
        panelInput.Controls.Add(cboSelectSend);
        panelInput.Controls.Add(btnEmoji);
        panelInput.Controls.Add(btnSendImage);
        panelInput.Controls.Add(txtMessage);
        panelInput.Controls.Add(btnSend);
        panelInput.Dock = System.Windows.Forms.DockStyle.Bottom;
        panelInput.Location = new System.Drawing.Point(0, 779);
        panelInput.Name = "panelInput";
        panelInput.Size = new System.Drawing.Size(728, 139);
        panelInput.TabIndex = 1;
        // 
        // lblLink
        // 
        lblLink.AutoSize = true;
        lblLink.Location = new System.Drawing.Point(13, 113);
        lblLink.Name = "lblLink";
        lblLink.Size = new System.Drawing.Size(176, 17);
        lblLink.TabIndex = 8;
        lblLink.TabStop = true;
        lblLink.Text = "一款智能的飞机软件：秘圈团队";
        lblLink.LinkClicked += lblLink_LinkClicked;
        // 
        // btnSendMessage
        // 
        btnSendMessage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        btnSendMessage.Location = new System.Drawing.Point(671, 102);
        btnSendMessage.Name = "btnSendMessage";
        btnSendMessage.Size = new System.Drawing.Size(45, 27);
        btnSendMessage.TabIndex = 7;
        btnSendMessage.Text = "发送";
        btnSendMessage.UseVisualStyleBackColor = true;
        btnSendMessage.Click += btnSendMessage_Click;
        // 
        // cboSelectSend
        // 
        cboSelectSend.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        cboSelectSend.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        cboSelectSend.FormattingEnabled = true;
        cboSelectSend.Items.AddRange(new object[] { "Ctrl + Enter发送", "Enter 发送" });
        cboSelectSend.Location = new System.Drawing.Point(595, 4);
        cboSelectSend.Name = "cboSelectSend";
        cboSelectSend.Size = new System.Drawing.Size(121, 25);
        cboSelectSend.TabIndex = 6;
        // 
        // btnEmoji
        // 
        btnEmoji.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        btnEmoji.Location = new System.Drawing.Point(545, 102);
        btnEmoji.Name = "btnEmoji";
        btnEmoji.Size = new System.Drawing.Size(45, 27);
        btnEmoji.TabIndex = 5;
        btnEmoji.Text = "表情";
        btnEmoji.UseVisualStyleBackColor = true;
        btnEmoji.Click += BtnEmoji_Click;
        // 
        // btnSendImage
        // 
        btnSendImage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        btnSendImage.Location = new System.Drawing.Point(608, 102);
        btnSendImage.Name = "btnSendImage";
        btnSendImage.Size = new System.Drawing.Size(45, 27);
        btnSendImage.TabIndex = 4;
        btnSendImage.Text = "发图";
        btnSendImage.UseVisualStyleBackColor = true;
        btnSendImage.Click += BtnSendImage_Click;
        // 
        // txtMessage
        // 
        txtMessage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        txtMessage.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        txtMessage.Location = new System.Drawing.Point(13, 41);
        txtMessage.Multiline = true;
        txtMessage.Name = "txtMessage";
        txtMessage.PlaceholderText = "输入消息...";
        txtMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        txtMessage.Size = new System.Drawing.Size(703, 55);
        txtMessage.TabIndex = 2;
        txtMessage.KeyPress += TxtMessage_KeyPress;
        // 
        // btnSend
        // 
        btnSend.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        btnSend.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, System.Drawing.FontStyle.Bold);
        btnSend.Location = new System.Drawing.Point(1148, 37);
        btnSend.Name = "btnSend";
        btnSend.Size = new System.Drawing.Size(79, 31);
        btnSend.TabIndex = 3;
        btnSend.Text = "发送";
        btnSend.UseVisualStyleBackColor = true;
        // 
        // panelChatHeader
        // 
        panelChatHeader.Controls.Add(lblChatName);
        panelChatHeader.Controls.Add(lblLanguageDirection);
        panelChatHeader.Dock = System.Windows.Forms.DockStyle.Top;
        panelChatHeader.Location = new System.Drawing.Point(0, 0);
        panelChatHeader.Name = "panelChatHeader";
        panelChatHeader.Size = new System.Drawing.Size(728, 60);
        panelChatHeader.TabIndex = 2;
        // 
        // lblChatName
        // 
        lblChatName.Font = new System.Drawing.Font("Microsoft YaHei UI", 13F, System.Drawing.FontStyle.Bold);
        lblChatName.Location = new System.Drawing.Point(18, 7);
        lblChatName.Name = "lblChatName";
        lblChatName.Size = new System.Drawing.Size(350, 26);
        lblChatName.TabIndex = 0;
        lblChatName.Text = "张三";
        lblChatName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblLanguageDirection
        // 
        lblLanguageDirection.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);
        lblLanguageDirection.Location = new System.Drawing.Point(394, 9);
        lblLanguageDirection.Name = "lblLanguageDirection";
        lblLanguageDirection.Size = new System.Drawing.Size(306, 24);
        lblLanguageDirection.TabIndex = 1;
        lblLanguageDirection.Text = "🇯🇵 日语  ⇄  🇨🇳 中文";
        lblLanguageDirection.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // MainForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1516, 918);
        Controls.Add(splitContainerMain);
        Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
        MinimumSize = new System.Drawing.Size(877, 516);
        Name = "MainForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "Telegram Client";
        splitContainerMain.Panel1.ResumeLayout(false);
        splitContainerMain.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainerMain).EndInit();
        splitContainerMain.ResumeLayout(false);
        splitContainerLeft.Panel1.ResumeLayout(false);
        splitContainerLeft.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitContainerLeft).EndInit();
        splitContainerLeft.ResumeLayout(false);
        panelAccounts.ResumeLayout(false);
        panelChatList.ResumeLayout(false);
        panelChatList.PerformLayout();
        tabChatFilter.ResumeLayout(false);
        panelConversation.ResumeLayout(false);
        panelInput.ResumeLayout(false);
        panelInput.PerformLayout();
        panelChatHeader.ResumeLayout(false);
        ResumeLayout(false);
    }

    private System.Windows.Forms.SplitContainer splitContainerMain;
    private System.Windows.Forms.SplitContainer splitContainerLeft;
    private System.Windows.Forms.Panel panelAccounts;
    private System.Windows.Forms.Label lblAccounts;
    private System.Windows.Forms.ListBox lstAccounts;
    private System.Windows.Forms.Button btnAddAccount;
    private System.Windows.Forms.Panel panelChatList;
    private System.Windows.Forms.TabControl tabChatFilter;
    private System.Windows.Forms.TabPage tabAll;
    private System.Windows.Forms.TabPage tabContacts;
    private System.Windows.Forms.TabPage tabGroups;
    private System.Windows.Forms.TabPage tabChannels;
    private System.Windows.Forms.ListBox lstChats;
    private System.Windows.Forms.Panel panelConversation;
    private System.Windows.Forms.Panel panelChatHeader;
    private System.Windows.Forms.Label lblChatName;
    private System.Windows.Forms.Label lblLanguageDirection;
    private System.Windows.Forms.Panel panelInput;
    private System.Windows.Forms.TextBox txtMessage;
    private System.Windows.Forms.Button btnSend;
    private System.Windows.Forms.FlowLayoutPanel lstMessages;
    private System.Windows.Forms.TextBox txtSearch;
    private System.Windows.Forms.Button btnSendImage;
    private System.Windows.Forms.Button btnEmoji;
    private System.Windows.Forms.ComboBox cboSelectSend;
    private System.Windows.Forms.Button btnSendMessage;
    private System.Windows.Forms.LinkLabel lblLink;
}
