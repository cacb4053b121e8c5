using TelegramClient.Forms;

namespace TelegramClient;

internal static class Program
{
    /// <summary>
    /// StartupForm checks for an update before the main window opens; when it hands over to the
    /// updater, this process must end at once, because the updater waits for it to exit.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        using (var startupForm = new StartupForm())
        {
            startupForm.ShowDialog();

            if (!startupForm.StartMainForm)
            {
                return;
            }
        }

        Application.Run(new MainForm());
    }
}
