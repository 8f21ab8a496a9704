/*
 * Keeps a single instance that caches FileModel entries carrying base64 icon data, keyed by file
 * path, for six hours. Producers add paths to FilePathsWithoutIcon; a background thread takes them
 * one at a time, drops cache entries for missing files, skips files whose last-write time matches
 * the cached entry, and otherwise extracts the icon, caches a new FileModel and raises
 * OnNewIconRetrieved. Stop cancels the token that both the loop condition and the blocking Take
 * observe. The static helpers hash text, rebuild an Icon from bytes, format byte sizes and read a
 * file's description.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using log4net;
using System;
using System.Runtime.Caching;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace Api
{
    internal class IconManager
    {
        private static readonly ILog log = LogManager.GetLogger("IconManager");

        /// <summary>
        /// Created by the static initializer, so the constructor, and with it the worker thread,
        /// runs when the type is initialized.
        /// </summary>
        private static readonly IconManager _instance = new IconManager();
        public static IconManager Instance { get { return _instance; } }

        /// <summary>
        /// MemoryCache.Default is process-wide, so these path keys share a key space with any other
        /// code using the default cache.
        /// </summary>
        private static readonly MemoryCache Cache = MemoryCache.Default;
        private static readonly TimeSpan IconCacheExpiration = TimeSpan.FromHours(6);

        public bool TryGetFileWithIcon(string key, out FileModel fileModel)
        {
            // The as cast gives null both for a missing key and for an entry that is not a
            // FileModel, and both report false.
            fileModel = Cache[key] as FileModel;
            return fileModel != null;
        }

        public bool TryRemoveFileWithIcon(string key)
        {
            return Cache.Remove(key) != null;
        }

        public void AddFileWithIcon(string key, FileModel fileModel)
        {
            // Set replaces any existing entry and uses an absolute expiry six hours from now, so
            // reading an entry does not extend its life.
            Cache.Set(key, fileModel, DateTimeOffset.Now.Add(IconCacheExpiration));
        }

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private Thread ProcessFilePathsWithoutIconThread;
        /// <summary>
        /// Backed by a FIFO queue, so paths are handled in the order they were added; the worker
        /// blocks on it when it is empty.
        /// </summary>
        public BlockingCollection<string> FilePathsWithoutIcon = new BlockingCollection<string>(new ConcurrentQueue<string>());
        /// <summary>
        /// Invoked on the background worker thread, so a handler that updates WinForms controls has
        /// to marshal to the UI thread.
        /// </summary>
        public Action<FileModel> OnNewIconRetrieved;

        /// <summary>
        /// Private constructor to ensure that only one class can create this object
        /// </summary>
        private IconManager()
        {
            // As a background thread it does not keep the process alive on exit.
            ProcessFilePathsWithoutIconThread = new Thread(new ThreadStart(ProcessFilePathsWithoutIcon))
            {
                IsBackground = true,
                Name = "Process file paths without icon thread"
            };
            ProcessFilePathsWithoutIconThread.Start();
        }

        private void ProcessFilePathsWithoutIcon()
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Take blocks until a path arrives or the token is cancelled; cancellation
                    // throws OperationCanceledException, which is caught below, and the loop
                    // condition then ends the thread.
                    var filePath = FilePathsWithoutIcon.Take(cancellationTokenSource.Token);

                    if (!File.Exists(filePath))
                    {
                        // A path that no longer exists has its stale cache entry removed and
                        // produces no notification.
                        TryRemoveFileWithIcon(filePath);
                        continue;
                    }

                    var fileInfo = new FileInfo(filePath);
                    
                    if (TryGetFileWithIcon(filePath, out var existingFileModel))
                    {
                        // An unchanged last-write time keeps the cached icon; a file rewritten
                        // since it was cached is extracted again and its entry replaced.
                        if (fileInfo.LastWriteTimeUtc.Equals(existingFileModel.LastWriteTimeUtc))
                        {
                            continue;
                        }
                    }

                    var rawData = IconExtractor.GetIconBytes(filePath);
                    // IconExtractor returns null after logging its own error; the path is dropped
                    // and not retried unless queued again.
                    if (rawData == null)
                    {
                        continue;
                    }

                    var base64Data = Convert.ToBase64String(rawData);
                    // Sha256IconData is not filled in here and keeps its empty default.
                    var fileModel = new FileModel
                    {
                        WorkingDirectory = fileInfo.DirectoryName,
                        Name = fileInfo.Name,
                        AddedOn = DateTime.UtcNow,
                        Base64IconData = base64Data,
                        LastWriteTimeUtc = fileInfo.LastWriteTimeUtc,
                        Size = fileInfo.Length,
                        Extension = fileInfo.Extension,
                        Description = GetFileDescription(fileInfo.FullName)
                    };
                    // The entry is cached before the callback runs, so a handler can already read
                    // it through TryGetFileWithIcon.
                    AddFileWithIcon(filePath, fileModel);
                    OnNewIconRetrieved?.Invoke(fileModel);
                }
                catch (OperationCanceledException)
                {
                    // No need to trace
                }
                catch (Exception e)
                {
                    // Any other failure is logged and the loop moves on to the next path instead
                    // of ending the thread.
                    log.Error("An error occurred while processing file paths without icons", e);
                }
            }
        }

        public void Stop()
        {
            // Cancel the thread(s).
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }

            if (ProcessFilePathsWithoutIconThread != null)
            {
                // Waits at most one second for the worker to finish.
                ProcessFilePathsWithoutIconThread.Join(1000);
            }
        }

        public static string GetSha256(string data)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(data));
                StringBuilder builder = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    // Lowercase "x2" gives two hex digits per byte, 64 characters for a SHA-256
                    // digest.
                    builder.Append(bytes[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }

        public static Icon GetIcon(byte[] rawData)
        {
            using (MemoryStream memoryStream = new MemoryStream(rawData))
            {
                return new Icon(memoryStream);
            }
        }

        /// <summary>
        /// Converts an size into a human-readable string
        /// </summary>
        /// <param name="length"></param>
        public static string StrFormatByteSize(long length)
        {
            // Binary units: 1536 gives 1536 / 1024 = 1.5, so "1.5 KB", and 1048576 gives "1 MB";
            // anything under 1024 stays in bytes, such as "1023 B".
            long kb = 1024;
            long mb = kb * 1024;
            long gb = mb * 1024;
            long tb = gb * 1024;

            double size = length;
            string suffix = "B";

            if (length >= tb)
            {
                size = Math.Round(length / (double)tb, 2);
                suffix = "TB";
            }
            else if (length >= gb)
            {
                size = Math.Round(length / (double)gb, 2);
                suffix = "GB";
            }
            else if (length >= mb)
            {
                size = Math.Round(length / (double)mb, 2);
                suffix = "MB";
            }
            else if (length >= kb)
            {
                size = Math.Round(length / (double)kb, 2);
                suffix = "KB";
            }

            // The double is formatted with the current culture, so the decimal separator can be a
            // comma.
            return String.Format("{0} {1}", size, suffix);
        }

        public static string GetFileDescription(string filePath)
        {
            string FileDescription = string.Empty;
            string FileNameDescription = string.Empty;
            try
            {
                // The name without extension is taken before the version lookup, so it is still
                // available as a fallback if GetVersionInfo throws; "C:\Tools\app.exe" gives
                // "app".
                FileNameDescription = Path.GetFileNameWithoutExtension(filePath);
                FileDescription = FileVersionInfo.GetVersionInfo(filePath).FileDescription;
            }
            catch
            {
            }
            // The version-resource description is preferred; an empty or missing description falls
            // back to the bare file name, and an empty string is returned when both are empty.
            if (!string.IsNullOrEmpty(FileDescription))
            {
                return FileDescription;
            }
            else if (!string.IsNullOrEmpty(FileNameDescription))
            {
                return FileNameDescription;
            }
            return string.Empty;
        }
    }
}
