/*
 * Shows a small captionless, non-resizable white window whose only content is a centered status
 * label. SetStatus can be called from any thread: off the UI thread it queues itself through
 * BeginInvoke and ignores any failure to queue, and it does nothing once the form or label is
 * disposed.
 */
namespace TelegramClient.Forms;

public sealed class TelegramMessageLoadingForm : Form
{
    private readonly Label _labelStatus;

    public TelegramMessageLoadingForm()
    {
        Text = "";
        Width = 320;
        Height = 130;

        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;

        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ControlBox = false;

        BackColor = Color.White;

        _labelStatus = new Label
        {
            Dock = DockStyle.Fill,
            Text = "正在加载消息...",
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei", 11),
            ForeColor = Color.FromArgb(70, 70, 70)
        };

        Controls.Add(_labelStatus);
    }

    public void SetStatus(string text)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                // BeginInvoke can throw if the window handle doesn't exist yet or is being
                // destroyed; the update is then dropped.
                BeginInvoke(() => SetStatus(text));
            }
            catch
            {
            }

            return;
        }

        if (_labelStatus.IsDisposed)
        {
            return;
        }

        _labelStatus.Text = text;
    }
}
