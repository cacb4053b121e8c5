/*
 * Streams the package to disk, reporting progress after each chunk, then checks the finished file.
 * Every way out but the verified one goes through Fail, including a bad status, a size or hash
 * mismatch and any exception. Fail deletes the file and returns only a message, so a FilePath in
 * the result names a package that passed both checks.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace TelegramClient.Update;

/// <summary>
/// Downloads the update package into the temp folder (the updater extracts it over the program's
/// folder, so it must not live there) and verifies its size and SHA-256 against update.json.
/// </summary>
public sealed class UpdateDownloadService : IDisposable
{
    private readonly HttpClient _httpClient = new HttpClient();

    public async Task<UpdateDownloadResult> DownloadAsync(
        UpdateInfo info,
        IProgress<UpdateDownloadProgress> progress)
    {
        string folder = Path.Combine(Path.GetTempPath(), "TelegramClientUpdate");
        // One name per version, and FileMode.Create below overwrites any file left by an earlier
        // attempt at the same version.
        string filePath = Path.Combine(folder, "TelegramClient_" + info.Version + ".zip");

        try
        {
            Directory.CreateDirectory(folder);

            // ResponseHeadersRead returns once the headers arrive, so the body is copied to disk
            // in chunks instead of being buffered whole in memory.
            using (HttpResponseMessage response = await _httpClient
                .GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return Fail(filePath, $"更新包下载失败：服务器返回 {(int)response.StatusCode}。");
                }

                // Prefers the server's Content-Length and falls back to the size in update.json;
                // when neither is known, total is null and no percentage is reported.
                long? total = response.Content.Headers.ContentLength ?? (info.Size > 0 ? info.Size : null);

                using Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using FileStream output = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);

                byte[] buffer = new byte[81920];
                long downloaded = 0;
                int read;

                while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    downloaded += read;

                    // The multiplication is done in long. Example: 5,000,000 of 20,000,000 bytes
                    // gives 500,000,000 / 20,000,000 = 25. A null or zero total gives a null
                    // Percentage.
                    progress.Report(new UpdateDownloadProgress
                    {
                        Percentage = total > 0 ? (int)(downloaded * 100 / total.Value) : null,
                        DownloadedBytes = downloaded,
                        TotalBytes = total
                    });
                }
            }

            // The output stream was closed when the using block ended, so every written byte is
            // flushed and counted here.
            long size = new FileInfo(filePath).Length;

            if (size != info.Size)
            {
                return Fail(filePath, $"更新包校验失败：文件大小为 {size} 字节，应为 {info.Size} 字节。");
            }

            string sha256 = ComputeSha256(filePath);

            if (!string.Equals(sha256, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return Fail(filePath, "更新包校验失败：SHA-256 不一致，更新包可能已损坏或被篡改。");
            }

            return new UpdateDownloadResult { Success = true, FilePath = filePath };
        }
        catch (Exception ex)
        {
            return Fail(filePath, "更新包下载失败：" + ex.Message);
        }
    }

    private static string ComputeSha256(string filePath)
    {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = File.OpenRead(filePath);

        // Upper-case hex without dashes; the ordinal ignore-case comparison above also accepts a
        // lower-case digest in update.json.
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
    }

    /// <summary>
    /// A partial or unverified package is removed so that it can never be handed to the updater.
    /// </summary>
    private static UpdateDownloadResult Fail(string filePath, string message)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (Exception)
        {
            // The message below matters more than a leftover file in the temp folder.
        }

        return new UpdateDownloadResult { ErrorMessage = message };
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
