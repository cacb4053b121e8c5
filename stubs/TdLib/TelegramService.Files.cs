// Stand-in for the Telegram service's file transfers (part of the TdLib stand-in): downloads copy a stored
// file into the device's files directory in small chunks, as a network download would arrive, sending
// UpdateFile as the downloaded part grows; sent photos are uploaded into the state folder.
#nullable disable

using System.Drawing;
using static TdLib.TdApi;

namespace TdLib
{
    internal partial class TelegramService
    {
        /// <summary>
        /// Each 16 KiB chunk is copied from the stored file on the local disk; no network transfer
        /// takes place in this stub.
        /// </summary>
        private const int ChunkSize = 16 * 1024;
        private const int ChunkDelayMilliseconds = 15;

        private class Download
        {
            public StoredFile File;
            public string Path;
            public bool[] Chunks;
            public long Offset;
            public long Limit;
            public bool Active;
            public readonly List<(long Start, long End, TaskCompletionSource<bool> Done)> Waiters =
                new List<(long Start, long End, TaskCompletionSource<bool> Done)>();
        }

        private StoredFile FindFile(int fileId)
        {
            return _state.Files.FirstOrDefault(f => f.Id == fileId) ?? throw Error(400, "Invalid file identifier");
        }

        private string StoredPath(StoredFile file)
        {
            return file.Uploaded
                ? Path.Combine(_stateDirectory, "files", file.Id + "_" + file.Name)
                : Path.Combine(_dataDirectory, file.Name);
        }

        private static string LocalPath(Device device, StoredFile file)
        {
            return Path.Combine(device.FilesDirectory, file.Folder, file.Id + "_" + file.Name);
        }

        private Download GetDownload(Device device, StoredFile file)
        {
            if (!device.Downloads.TryGetValue(file.Id, out var download))
            {
                var path = LocalPath(device, file);
                // A download still unfinished keeps a .part marker beside the file; without one, a file of
                // full size was completed earlier, maybe by an earlier run of the program.
                var complete = System.IO.File.Exists(path) && !System.IO.File.Exists(path + ".part")
                    && new FileInfo(path).Length == file.Size;
                download = new Download
                {
                    File = file,
                    Path = path,
                    Chunks = Enumerable.Repeat(complete, (int)((file.Size + ChunkSize - 1) / ChunkSize)).ToArray()
                };
                device.Downloads.Add(file.Id, download);
            }
            return download;
        }

        private static long ChunkLength(Download download, int chunk)
        {
            return Math.Min(ChunkSize, download.File.Size - (long)chunk * ChunkSize);
        }

        private static long PrefixSize(Download download, long offset)
        {
            var end = offset;
            for (var chunk = (int)(offset / ChunkSize); chunk < download.Chunks.Length && download.Chunks[chunk]; chunk++)
            {
                end = (long)chunk * ChunkSize + ChunkLength(download, chunk);
            }
            return end - offset;
        }

        private static bool RangeDone(Download download, long start, long end)
        {
            return start + PrefixSize(download, start) >= end;
        }

        private TdApi.File ComposeFile(Device device, StoredFile file)
        {
            var download = GetDownload(device, file);
            // Remote, IsDownloadingActive and CanBeDownloaded keep their default values here, so a
            // download that is still running reports as inactive. TDLib fills in these fields.
            return new TdApi.File
            {
                Id = file.Id,
                Size = file.Size,
                ExpectedSize = file.Size,
                Local = new LocalFile
                {
                    Path = download.Active || download.Chunks.Any(c => c) ? download.Path : "",
                    IsDownloadingCompleted = download.Chunks.All(c => c),
                    DownloadOffset = download.Offset,
                    DownloadedPrefixSize = PrefixSize(download, download.Offset)
                }
            };
        }

        // Synchronous waits until the asked part is there; otherwise the answer is the file as it is now
        // and UpdateFile follows as the download goes on. A new Offset moves a running download.
        private async Task<TdApi.Object> DownloadFileAsync(TdClient client, DownloadFile request)
        {
            Device device;
            Download download;
            TaskCompletionSource<bool> done = null;
            lock (_lock)
            {
                if (!_devices.TryGetValue(client, out device))
                {
                    throw Error(500, "Request aborted");
                }
                if (!(device.State is AuthorizationState.AuthorizationStateReady))
                {
                    throw Error(401, "Unauthorized");
                }
                // Priority is ignored in this stub. TDLib rejects a download priority outside 1 to
                // 32.
                download = GetDownload(device, FindFile(request.FileId));
                var end = request.Limit > 0 ? Math.Min(download.File.Size, request.Offset + request.Limit) : download.File.Size;
                download.Offset = request.Offset;
                download.Limit = request.Limit;
                if (!RangeDone(download, request.Offset, end))
                {
                    if (request.Synchronous)
                    {
                        done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        download.Waiters.Add((request.Offset, end, done));
                    }
                    if (!download.Active)
                    {
                        download.Active = true;
                        Directory.CreateDirectory(Path.GetDirectoryName(download.Path));
                        System.IO.File.WriteAllText(download.Path + ".part", "");
                        if (!download.Chunks.Any(c => c))
                        {
                            System.IO.File.Create(download.Path).Dispose();
                        }
                        _ = Task.Run(() => RunDownloadAsync(device, download));
                    }
                }
                if (done == null)
                {
                    return ComposeFile(device, download.File);
                }
            }
            await done.Task;
            lock (_lock)
            {
                return ComposeFile(device, download.File);
            }
        }

        private async Task RunDownloadAsync(Device device, Download download)
        {
            while (true)
            {
                int chunk;
                lock (_lock)
                {
                    chunk = IsReady(device) ? NextChunk(download) : -1;
                    if (chunk < 0)
                    {
                        download.Active = false;
                        if (download.Chunks.All(c => c))
                        {
                            System.IO.File.Delete(download.Path + ".part");
                        }
                        foreach (var waiter in download.Waiters)
                        {
                            waiter.Done.TrySetResult(false);
                        }
                        download.Waiters.Clear();
                        if (IsReady(device))
                        {
                            Push(device, new Update.UpdateFile { File = ComposeFile(device, download.File) });
                        }
                        return;
                    }
                }

                var position = (long)chunk * ChunkSize;
                var buffer = new byte[ChunkLength(download, chunk)];
                using (var source = new FileStream(StoredPath(download.File), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    source.Position = position;
                    var read = 0;
                    while (read < buffer.Length)
                    {
                        read += source.Read(buffer, read, buffer.Length - read);
                    }
                }
                // Shared, so a player can read the part already there while the rest arrives.
                using (var target = new FileStream(download.Path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                {
                    target.Position = position;
                    target.Write(buffer, 0, buffer.Length);
                }

                lock (_lock)
                {
                    download.Chunks[chunk] = true;
                    foreach (var waiter in download.Waiters.Where(w => RangeDone(download, w.Start, w.End)).ToList())
                    {
                        waiter.Done.TrySetResult(true);
                        download.Waiters.Remove(waiter);
                    }
                    if (IsReady(device))
                    {
                        Push(device, new Update.UpdateFile { File = ComposeFile(device, download.File) });
                    }
                }
                await Task.Delay(ChunkDelayMilliseconds);
            }
        }

        // The first missing chunk of the part last asked for, then of the parts synchronous calls still
        // wait for.
        private static int NextChunk(Download download)
        {
            var end = download.Limit > 0 ? Math.Min(download.File.Size, download.Offset + download.Limit) : download.File.Size;
            foreach (var (start, stop) in new[] { (download.Offset, end) }.Concat(download.Waiters.Select(w => (w.Start, w.End))))
            {
                for (var chunk = (int)(start / ChunkSize); (long)chunk * ChunkSize < stop; chunk++)
                {
                    if (!download.Chunks[chunk])
                    {
                        return chunk;
                    }
                }
            }
            return -1;
        }

        // The photo goes to the service's storage; the sender's device keeps its own copy as already downloaded.
        private void UploadPhoto(Device device, StoredMessage message, InputMessageContent.InputMessagePhoto photo)
        {
            // Only a photo given as a local path is handled here, and any other InputFile kind
            // fails the cast. TDLib also accepts photos given by file id, by remote id or as a
            // generated file.
            var sourcePath = ((InputFile.InputFileLocal)photo.Photo).Path;
            var file = new StoredFile
            {
                Id = _state.NextFileId++,
                Name = Path.GetFileName(sourcePath),
                Folder = "photos",
                Size = new FileInfo(sourcePath).Length,
                Uploaded = true
            };
            Directory.CreateDirectory(Path.GetDirectoryName(StoredPath(file)));
            System.IO.File.Copy(sourcePath, StoredPath(file));
            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath(device, file)));
            System.IO.File.Copy(sourcePath, LocalPath(device, file), true);
            _state.Files.Add(file);
            message.FileId = file.Id;
            using (var image = Image.FromFile(sourcePath))
            {
                message.Width = image.Width;
                message.Height = image.Height;
            }
        }
    }
}
