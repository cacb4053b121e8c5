using System.Diagnostics;
using System.IO.Compression;

namespace TelegramUpdater;

/// <summary>
/// Started by TelegramClient's StartupForm with --pid --zip --app --exe --version: waits for the
/// program to exit, extracts the downloaded package over the program's folder and starts the
/// program again.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        Dictionary<string, string> options = ParseArguments(args);

        if (!options.TryGetValue("pid", out string? pidText)
            || !options.TryGetValue("zip", out string? zipPath)
            || !options.TryGetValue("app", out string? appDir)
            || !options.TryGetValue("exe", out string? exeName))
        {
            Console.Error.WriteLine("用法：TelegramUpdater --pid <进程号> --zip <更新包> --app <程序目录> --exe <程序文件名> --version <版本>");
            return 2;
        }

        options.TryGetValue("version", out string? version);
        Console.WriteLine($"正在安装 TelegramClient {version}...");

        int exitCode = 0;

        try
        {
            WaitForExit(int.Parse(pidText));
            Extract(zipPath, appDir);
            Console.WriteLine("更新完成。");
        }
        catch (Exception ex)
        {
            // The program is started again either way, so the user is not left without it.
            Console.Error.WriteLine("更新失败：" + ex.Message);
            exitCode = 1;
        }

        StartProgram(Path.Combine(appDir, exeName), appDir);

        return exitCode;
    }

    private static Dictionary<string, string> ParseArguments(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            options[args[i].TrimStart('-')] = args[i + 1];
        }

        return options;
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);

            // Polled: under Mono WaitForExit returns at once for a process that is not our child.
            while (!process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
        catch (ArgumentException)
        {
            // The process has already exited.
        }
    }

    private static void Extract(string zipPath, string appDir)
    {
        // Windows cannot overwrite a running executable, and the package holds this updater too.
        string self = Path.GetFullPath(typeof(Program).Assembly.Location);

        using ZipArchive archive = ZipFile.OpenRead(zipPath);

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(appDir, entry.FullName));

            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            if (string.Equals(target, self, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private static void StartProgram(string exePath, string appDir)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = appDir,
            UseShellExecute = true
        });
    }
}
