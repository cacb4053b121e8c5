namespace TelegramClient.Forms;

/// <summary>
/// TextBox.PlaceholderText arrived after .NET Framework 4.8; the designer's hints are shown by a
/// grey label inside the box instead, hidden while the box has text.
/// </summary>
internal static class TextBoxPlaceholder
{
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            set
            {
                var hint = new Label
                {
                    Text = value,
                    AutoSize = true,
                    Location = new Point(1, 1),
                    ForeColor = SystemColors.GrayText,
                    BackColor = textBox.BackColor,
                    Cursor = Cursors.IBeam
                };

                hint.Click += (_, _) => textBox.Focus();
                textBox.TextChanged += (_, _) => hint.Visible = textBox.TextLength == 0;
                textBox.Controls.Add(hint);
            }
        }
    }
}
