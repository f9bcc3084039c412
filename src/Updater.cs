/*
 * Downloads a zip archive into a temporary file, extracts it over the application's base
 * directory, then deletes the file, while tracking errors and retry attempts. WebClient progress
 * and completion events are forwarded through ProgressChanged and Completed, so callers subscribe
 * before calling DownloadUpdateFile. ExtractUpdate records a failure message instead of throwing.
 * CanRestarted combines PreviousFinished (set when the file is deleted), the recorded errors and
 * the attempt counter to decide whether another download may start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Ionic.Zip;

namespace EstateCard.Launcher
{
    class Updater
    {
        private Uri _url;
        /// <summary>
        /// Holds the distinct messages from the latest extraction only, because each ExtractUpdate
        /// call clears it first; IsCurrentSucess reads it.
        /// </summary>
        private List<string> _currentErrors = new List<string>();

        public Updater(string url)
        {
            _url = new Uri(url);
        }

        public event DownloadProgressChangedEventHandler ProgressChanged;

        public event AsyncCompletedEventHandler Completed;

        private void RaiseProgressChanged(object sender, DownloadProgressChangedEventArgs args)
        {
            var handlerCopy = ProgressChanged;
            if (handlerCopy != null)
                handlerCopy(sender, args);
        }

        private void RaiseCompleted(object sender, AsyncCompletedEventArgs args)
        {
            var handlerCopy = Completed;
            if (handlerCopy != null)
                handlerCopy(sender, args);
        }

        public string DownloadedUpdateFile { get; private set; }

        public bool PreviousFinished { get; set; }

        public bool IsAttemptsSpent
        {
            // The comparison is strictly greater, so with a limit of 3 the counter must reach 4
            // before attempts count as spent.
            get { return TryUpdateCount > TryMaxUpdateCount; }
        }

        public bool IsCurrentSucess
        {
            get { return _currentErrors.Count == 0; }
        }

        public bool CanRestarted
        {
            get
            {
                // A restart needs the previous file deleted, a failed extraction and attempts
                // left; for example, PreviousFinished true, one error and TryUpdateCount 2 give
                // true.
                if (!PreviousFinished)
                    return false;
                if (IsCurrentSucess)
                    return false;
                if (IsAttemptsSpent)
                    return false;
                return true;
            }
        }


        public int TryMaxUpdateCount
        {
            get { return 3; }
        }

        public int TryUpdateCount { get; set; }

        public string Url
        {
            get { return _url.ToString(); }
        }

        public void DownloadUpdateFile()
        {
            var wc = new WebClient();
            wc.DownloadProgressChanged += RaiseProgressChanged;
            wc.DownloadFileCompleted += RaiseCompleted;
            // GetTempFileName creates an empty file that the download overwrites. Its path is kept
            // for extraction and DeleteFile, and each call uses a new WebClient and a new name.
            DownloadedUpdateFile = Path.GetTempFileName();
            wc.DownloadFileAsync(_url, DownloadedUpdateFile);
        }

        public void ExtractUpdate()
        {
            try
            {
                _currentErrors.Clear();
                ExtractUpdate(AppDomain.CurrentDomain.BaseDirectory);
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                if (!_currentErrors.Contains(message))
                    _currentErrors.Add(message);
            }
        }

        private void ExtractUpdate(string baseDir)
        {
            // Entry names are decoded with code page 866 instead of the library's default
            // encoding.
            var readOptions = new ReadOptions {Encoding = Encoding.GetEncoding(866)};
            using (var zip = ZipFile.Read(DownloadedUpdateFile, readOptions))
            {
                // Every entry is checked before any is written, so a single name resolving outside
                // baseDir aborts the update with nothing extracted.
                foreach (var entry in zip)
                {
                    if (!IsInsideFolder(baseDir, entry.FileName))
                        throw new InvalidOperationException("Недопустимый путь в архиве обновления: " + entry.FileName);
                }
                foreach (var entry in zip)
                {
                    entry.Extract(baseDir, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }

        private static bool IsInsideFolder(string baseDir, string fileName)
        {
            // The trailing separator stops a sibling folder sharing the prefix from passing, for
            // example C:\App2 against root C:\App\. GetFullPath resolves ".." segments before the
            // comparison.
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(Path.Combine(root, fileName));
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public void DeleteFile()
        {
            // PreviousFinished becomes true only when an existing temporary file is actually
            // deleted.
            if (!String.IsNullOrEmpty(DownloadedUpdateFile) && File.Exists(DownloadedUpdateFile))
            {
                File.Delete(DownloadedUpdateFile);
                PreviousFinished = true;
            }
        }
    }
}
