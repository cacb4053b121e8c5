namespace TelegramClient.Forms;

/// <summary>
/// Reusable window that shows one picture at a time, scaled to fit the window.
/// </summary>
public sealed class ImagePreviewForm : Form
{
    private readonly PictureBox _pictureBox;

    public ImagePreviewForm()
    {
        Text = "图片预览";
        Width = 900;
        Height = 680;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;

        _pictureBox = new PictureBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            SizeMode = PictureBoxSizeMode.Zoom
        };

        Controls.Add(_pictureBox);
    }

    /// <summary>
    /// Replaces the picture shown and makes the window visible.
    /// </summary>
    public void ShowImage(string filePath)
    {
        Image? oldImage = _pictureBox.Image;
        // A copy is shown so the file itself is not kept locked while the window is open.
        using (var image = Image.FromFile(filePath))
        {
            _pictureBox.Image = new Bitmap(image);
        }
        oldImage?.Dispose();

        if (!Visible)
        {
            Show();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _pictureBox.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
