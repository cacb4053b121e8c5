/*
 * Tests the update path against a local StandInServer.Server that serves files from a folder owned
 * by the test. Offer writes package.zip and an update.json describing it. UpdateService.CheckAsync
 * reads that JSON and compares versions, UpdateDownloadService.DownloadAsync fetches the package
 * and checks its size and SHA-256, and TelegramUpdater.exe runs as a separate process to replace
 * the files. xUnit builds a new instance for each test, so the constructor gives every test its
 * own folder, port and running server, and Dispose stops the server and deletes the folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TelegramClient.Update;
using UpdateServer = StandInServer.Server;

namespace TelegramClient.Tests;

/// <summary>
/// The update job as StartupForm runs it: check update.json, download and verify the package, hand
/// it to TelegramUpdater.exe. Each test serves its own folder of update files from the stand-in
/// server. The program is version 1.0.0 (src/TelegramClient.csproj).
/// </summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// The GUID keeps this folder apart from those of other runs; everything a test writes goes
    /// under it, so Dispose can remove it in one call.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "telegramclient-tests-update-" + Guid.NewGuid().ToString("N"));
    private readonly string _updates;
    private readonly int _port;
    private readonly UpdateServer _server;

    public UpdateTests()
    {
        // The server is given this folder; UpdateJsonUrl and the url in Offer show that "/update/"
        // paths map onto it.
        _updates = Path.Combine(_folder, "updates");
        Directory.CreateDirectory(_updates);

        // Port 0 lets the OS choose a free port, and stopping the probe releases it for the server
        // to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _server = new UpdateServer(_port, _updates);
        _server.Start();
    }

    /// <summary>
    /// The server is stopped before the folder is deleted; the folder includes the app and package
    /// folders that the updater test creates.
    /// </summary>
    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_folder, true);
    }

    private string UpdateJsonUrl => $"http://127.0.0.1:{_port}/update/update.json";

    /// <summary>
    /// Offers the package as version in update.json; size and sha256 describe the package unless
    /// given.
    /// </summary>
    private void Offer(string version, byte[] package, bool mandatory = false, long? size = null, string? sha256 = null)
    {
        // The package is always written as package.zip, so each Offer replaces the previous one.
        File.WriteAllBytes(Path.Combine(_updates, "package.zip"), package);
        // The $$ raw string makes single braces literal JSON while {{ }} mark the holes. By
        // default, size and sha256 describe the real package; passing them lets a test offer a
        // mismatch.
        File.WriteAllText(Path.Combine(_updates, "update.json"), $$"""
            {
              "version": "{{version}}",
              "notes": "修复若干问题",
              "mandatory": {{(mandatory ? "true" : "false")}},
              "url": "http://127.0.0.1:{{_port}}/update/package.zip",
              "size": {{size ?? package.Length}},
              "sha256": "{{sha256 ?? Sha256(package)}}"
            }
            """);
    }

    /// <summary>
    /// BitConverter produces text like "AB-CD-…"; removing the dashes and lowercasing gives 64
    /// lowercase hex characters for a SHA-256 hash.
    /// </summary>
    private static string Sha256(byte[] data)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] RandomPackage()
    {
        var package = new byte[300_000];
        // The fixed seed 8 makes every call return the same bytes.
        new Random(8).NextBytes(package);
        return package;
    }

    /// <summary>
    /// Records each report at once (Progress&lt;T&gt; would post them later).
    /// </summary>
    private sealed class RecordingProgress : IProgress<UpdateDownloadProgress>
    {
        public List<UpdateDownloadProgress> Reports { get; } = [];

        /// <summary>
        /// Reports are added synchronously, in the order they arrive.
        /// </summary>
        public void Report(UpdateDownloadProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task CheckFindsTheHigherVersionOfferedInUpdateJson()
    {
        byte[] package = RandomPackage();
        Offer("1.0.1", package, mandatory: true);

        using var service = new UpdateService();
        UpdateCheckResult result = await service.CheckAsync(UpdateJsonUrl);

        Assert.True(result.Success);
        Assert.True(result.HasUpdate);
        Assert.Equal("1.0.0.0", result.CurrentVersion);
        Assert.Equal("1.0.1", result.LatestVersion);
        Assert.Equal("1.0.1", result.UpdateInfo!.Version);
        Assert.Equal("修复若干问题", result.UpdateInfo.Notes);
        Assert.True(result.UpdateInfo.Mandatory);
        Assert.Equal($"http://127.0.0.1:{_port}/update/package.zip", result.UpdateInfo.Url);
        Assert.Equal(package.Length, result.UpdateInfo.Size);
        Assert.Equal(Sha256(package), result.UpdateInfo.Sha256);
    }

    [Theory]
    [InlineData("1.0.0.1", true)]
    [InlineData("2.0", true)]
    [InlineData("1.0", false)] // missing parts count as 0: the same version
    [InlineData("1.0.0.0", false)]
    [InlineData("0.9.9", false)]
    public async Task OnlyAHigherVersionIsAnUpdate(string offered, bool hasUpdate)
    {
        Offer(offered, RandomPackage());

        using var service = new UpdateService();
        UpdateCheckResult result = await service.CheckAsync(UpdateJsonUrl);

        Assert.True(result.Success);
        Assert.Equal(hasUpdate, result.HasUpdate);
        // UpdateInfo is set only when there is an update, not just when the check succeeds.
        Assert.Equal(hasUpdate, result.UpdateInfo != null);
    }

    /// <summary>
    /// A version that does not parse, such as "1.0.1-beta", fails the check just as a missing file
    /// does, and no update info is returned.
    /// </summary>
    [Theory]
    [InlineData(null)] // no update.json offered: the server answers 404
    [InlineData("1.0.1-beta")]
    public async Task CheckFailsQuietlyWithoutAUsableUpdateJson(string? offered)
    {
        if (offered != null)
        {
            Offer(offered, RandomPackage());
        }

        using var service = new UpdateService();
        UpdateCheckResult result = await service.CheckAsync(UpdateJsonUrl);

        Assert.False(result.Success);
        Assert.Null(result.UpdateInfo);
    }

    [Fact]
    public async Task DownloadStreamsThePackageOutsideTheProgramFolderAndVerifiesIt()
    {
        byte[] package = RandomPackage();
        // Hex case does not matter.
        Offer("1.0.1", package, sha256: Sha256(package).ToUpperInvariant());

        using var service = new UpdateService();
        UpdateCheckResult check = await service.CheckAsync(UpdateJsonUrl);
        var progress = new RecordingProgress();
        using var download = new UpdateDownloadService();
        // RecordingProgress keeps every report, so the last one can be checked as the final state
        // at 100 percent.
        UpdateDownloadResult result = await download.DownloadAsync(check.UpdateInfo!, progress);

        Assert.True(result.Success, result.ErrorMessage);
        // Both checks are needed: StartsWith pins the file to the temp folder, and DoesNotContain
        // rules out the program folder even if it lies under temp.
        Assert.StartsWith(Path.GetTempPath(), result.FilePath);
        Assert.DoesNotContain(AppContext.BaseDirectory, result.FilePath);
        Assert.Equal(package, File.ReadAllBytes(result.FilePath!));
        Assert.Equal(100, progress.Reports.Last().Percentage);
        Assert.Equal(package.Length, progress.Reports.Last().DownloadedBytes);
        Assert.Equal(package.Length, progress.Reports.Last().TotalBytes);
        // The test deletes the download itself, because it lies outside the folder that Dispose
        // removes.
        File.Delete(result.FilePath!);
    }

    [Theory]
    [InlineData("size", "更新包校验失败")]
    [InlineData("sha256", "更新包校验失败")]
    [InlineData("missing", "更新包下载失败")]
    public async Task APackageThatDoesNotMatchUpdateJsonIsRefusedAndDeleted(string fault, string message)
    {
        byte[] package = RandomPackage();
        // For "size", update.json claims one byte more than the package has; for "sha256", it
        // gives the hash of a different one-byte array; for "missing", the package is deleted
        // below, so the download itself fails.
        Offer(
            "1.0.1",
            package,
            size: fault == "size" ? package.Length + 1 : null,
            sha256: fault == "sha256" ? Sha256(new byte[] { 1 }) : null);

        if (fault == "missing")
        {
            File.Delete(Path.Combine(_updates, "package.zip"));
        }

        using var service = new UpdateService();
        UpdateCheckResult check = await service.CheckAsync(UpdateJsonUrl);
        using var download = new UpdateDownloadService();
        UpdateDownloadResult result = await download.DownloadAsync(check.UpdateInfo!, new RecordingProgress());

        Assert.False(result.Success);
        Assert.StartsWith(message, result.ErrorMessage);
        // A refused package must not be left in the temp TelegramClientUpdate folder under its
        // version name, which is TelegramClient_1.0.1.zip for version 1.0.1.
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "TelegramClientUpdate"), "TelegramClient_1.0.1.zip"));
    }

    /// <summary>
    /// The "program" is a shell script (the tests run under Mono on Linux) that writes which
    /// version started; a `sleep` stands for the running process the updater waits for. A package
    /// that cannot be opened leaves the files as they were and starts the program all the same.
    /// </summary>
    [Theory]
    [InlineData(true, "new", 0)]
    [InlineData(false, "old", 1)]
    public void UpdaterWaitsForTheProgramThenReplacesItsFilesAndStartsItAgain(bool validPackage, string started, int exitCode)
    {
        // The app folder starts with only the old program.sh; the package adds lib/version.txt,
        // whose presence afterwards shows that the files were replaced.
        string app = Path.Combine(_folder, "app");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "program.sh"), "#!/bin/sh\necho old > started.txt\n");
        // The script has to be executable for the updater to start it.
        Process.Start("chmod", "+x " + Path.Combine(app, "program.sh"))!.WaitForExit();

        string package = Path.Combine(_folder, "package");
        Directory.CreateDirectory(Path.Combine(package, "lib"));
        File.WriteAllText(Path.Combine(package, "program.sh"), "#!/bin/sh\necho new > started.txt\n");
        File.WriteAllText(Path.Combine(package, "lib", "version.txt"), "1.0.1");
        string zip = Path.Combine(_folder, "package.zip");
        if (validPackage)
        {
            ZipFile.CreateFromDirectory(package, zip);
        }
        else
        {
            // In the invalid case, random bytes are saved under the .zip name, so the file cannot
            // be opened as an archive.
            File.WriteAllBytes(zip, RandomPackage());
        }

        using Process program = Process.Start("sleep", "2")!;
        // Timing starts just after sleep 2 starts. The updater gets that process's id through
        // --pid and should return no earlier than about 2 seconds later; the check allows a margin
        // down to 1.5 seconds.
        var elapsed = Stopwatch.StartNew();
        using Process updater = Process.Start(new ProcessStartInfo
        {
            FileName = Path.Combine(AppContext.BaseDirectory, "TelegramUpdater.exe"),
            Arguments = $"--pid {program.Id} --zip \"{zip}\" --app \"{app}\" --exe program.sh --version 1.0.1",
            UseShellExecute = false
        })!;
        updater.WaitForExit();

        // The updater exits with 0 after a replacement and with 1 when the package could not be
        // opened.
        Assert.Equal(exitCode, updater.ExitCode);
        Assert.True(elapsed.Elapsed >= TimeSpan.FromSeconds(1.5), "the updater did not wait for the program to exit");
        Assert.Equal(validPackage, File.Exists(Path.Combine(app, "lib", "version.txt")));

        string marker = Path.Combine(app, "started.txt");
        // The restarted program may write its marker after the updater exits, so the test polls
        // for up to 100 × 100 ms, which is 10 seconds.
        for (int i = 0; i < 100 && !File.Exists(marker); i++)
        {
            Thread.Sleep(100);
        }

        // The shell creates the file before echo writes to it, so a short pause lets the write
        // finish before the file is read.
        Thread.Sleep(100);
        // "new" shows that the package's script ran; "old" shows that the untouched program was
        // started anyway.
        Assert.Equal(started, File.ReadAllText(marker).Trim());
    }
}
