/*
 * Shows a fixed dialog with no close box, a title, a status line and a looping progress bar, while
 * SetStatus changes the status line from any thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TelegramClient.Forms
{
    public class TelegramAccountLoadingForm : Form
    {
        private Label _labelTitle;
        private Label _labelStatus;
        private ProgressBar _progressBar;

        public TelegramAccountLoadingForm()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            SuspendLayout();

            this.Text = "Telegram";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 180);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;

            _labelTitle = new Label();
            _labelTitle.AutoSize = false;
            _labelTitle.Text = "正在加载 Telegram 账号";
            _labelTitle.TextAlign = ContentAlignment.MiddleCenter;
            _labelTitle.Font = new Font("Microsoft YaHei", 15, FontStyle.Bold);
            _labelTitle.Location = new Point(20, 25);
            _labelTitle.Size = new Size(380, 35);
            Controls.Add(_labelTitle);

            _labelStatus = new Label();
            _labelStatus.AutoSize = false;
            _labelStatus.Text = "正在恢复账号，请稍候...";
            _labelStatus.TextAlign = ContentAlignment.MiddleCenter;
            _labelStatus.Font = new Font("Microsoft YaHei", 10);
            _labelStatus.Location = new Point(20, 70);
            _labelStatus.Size = new Size(380, 30);
            Controls.Add(_labelStatus);

            _progressBar = new ProgressBar();
            _progressBar.Style = ProgressBarStyle.Marquee;
            _progressBar.MarqueeAnimationSpeed = 30;
            _progressBar.Location = new Point(40, 120);
            _progressBar.Size = new Size(340, 18);
            Controls.Add(_progressBar);

            ResumeLayout(false);
        }

        public void SetStatus(string text)
        {
            if (IsDisposed)
                return;

            // Calls from other threads re-run SetStatus on the UI thread without waiting, and any
            // error while posting is ignored.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        SetStatus(text);
                    }));
                }
                catch { }

                return;
            }

            // The label may be disposed by the time a posted call runs.
            if (_labelStatus.IsDisposed)
                return;

            _labelStatus.Text = text;
        }
    }
}
