/*
 * Downloads the files listed in an updater task's manifest over HTTP, running the transfer on a
 * background thread. The thread first sends a HEAD request per file to add up the total size, then
 * fetches each file into the task's download folder, reporting progress through delegates that
 * forward to this class's events. Download blocks and polls until the worker finishes or the wait
 * time runs out, while BeginDownload returns at once. The most recently started thread is kept in
 * one field, which CancelDownload aborts. The configuration element and its assembler supply the
 * buffer size and progress throttle.
 */
using System;
using Microsoft.ApplicationBlocks.Updater;
using System.Threading;
using Microsoft.ApplicationBlocks.Updater.Configuration;
using System.Net;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration.ObjectBuilder;
using Microsoft.Practices.ObjectBuilder;

namespace Priravel.HttpDownloader
{
    /// <summary>
    /// Implements IDownloader; each Download or BeginDownload call builds a new AsyncDownloader and
    /// replaces the stored worker thread.
    /// </summary>
    public sealed class HttpDownloader : IDownloader
    {
        private const string CONFIGURATION_NAME = "downloader";
        private const string DOWNLOAD_PROVIDER_NAME = "HTTPDownloader";
        private Thread _downloaderThread;
        private HttpDownloaderProviderData _configuration;

        public HttpDownloader()
        {
        }

        internal HttpDownloader(HttpDownloaderProviderData configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The setter discards its value, so the name always reads back as the constant.
        /// </summary>
        public string ConfigurationName
        {
            get { return CONFIGURATION_NAME; }
            set { /* Read only */ }
        }

        public void Initialize(UpdaterConfigurationView configurationView)
        {
        }

        /// <summary>
        /// Synchronous download: passes null as the worker's error delegate so the worker never
        /// raises DownloadError itself, and this method raises it once after waiting instead.
        /// </summary>
        public void Download(UpdaterTask task, TimeSpan maxWaitTime)
        {
            try
            {
                OnDownloadStarted(new TaskEventArgs(task));
                AsyncDownloader downloader = new AsyncDownloader(task, _configuration,
                    new OnDownloadProgressEventHandler(OnDownloadProgress), 
                    new OnDownloadTotalSizeCalculationStartedEventHandler(OnDownloadTotalSizeCalculationStarted),
                    new OnDownloadTotalSizeCalculationProgressEventHandler(OnDownloadTotalSizeCalculationProgress),
                    new OnDownloadTotalSizeCalculationCompletedEventHandler(OnDownloadTotalSizeCalculationCompleted),
                    new OnDownloadCompletedEventHandler(OnDownloadCompleted), null);
                CreateDownloaderThread(downloader);
                _downloaderThread.Start();

                // The worker's IsComplete flag is checked every 100 ms, so completion is noticed
                // at most about a tenth of a second late.
                DateTime maxTime = DateTime.Now + maxWaitTime;
                while (maxTime > DateTime.Now && !downloader.IsComplete)
                    Thread.Sleep(100);
                // On timeout the worker thread is aborted, and the thrown exception is caught by
                // the catch below, which reports it through DownloadError rather than letting it
                // reach the caller.
                if (!downloader.IsComplete)
                {
                    _downloaderThread.Abort();
                    throw new ApplicationUpdaterException("Download surpassed time out of " + maxWaitTime);
                }
                // The worker records its failure instead of raising it in this mode, so the error
                // is read here after IsComplete became true.
                if (downloader.Exception != null)
                    OnDownloadError(new DownloadTaskErrorEventArgs(task, downloader.Exception));
            }
            catch (Exception ex)
            {
                OnDownloadError(new DownloadTaskErrorEventArgs(task, ex));
            }
        }

        /// <summary>
        /// Asynchronous download: the worker gets the error delegate and reports completion or
        /// failure on its own thread; only setup failures are reported by the catch here.
        /// </summary>
        public void BeginDownload(UpdaterTask task)
        {
            try
            {
                OnDownloadStarted(new TaskEventArgs(task));
                AsyncDownloader downloader = new AsyncDownloader(task, _configuration,
                    new OnDownloadProgressEventHandler(OnDownloadProgress),
                    new OnDownloadTotalSizeCalculationStartedEventHandler(OnDownloadTotalSizeCalculationStarted),
                    new OnDownloadTotalSizeCalculationProgressEventHandler(OnDownloadTotalSizeCalculationProgress),
                    new OnDownloadTotalSizeCalculationCompletedEventHandler(OnDownloadTotalSizeCalculationCompleted),
                    new OnDownloadCompletedEventHandler(OnDownloadCompleted), new OnDownloadErrorEventHandler(OnDownloadError));
                CreateDownloaderThread(downloader);
                _downloaderThread.Start();
            }
            catch (Exception ex)
            {
                OnDownloadError(new DownloadTaskErrorEventArgs(task, ex));
            }
        }

        /// <summary>
        /// Ignores the task argument and aborts whichever thread the last Download or BeginDownload
        /// call created; it always returns true.
        /// </summary>
        public bool CancelDownload(UpdaterTask task)
        {
            _downloaderThread.Abort();
            return true;
        }

        #region "Download thread"

        /// <summary>
        /// Background threads do not keep the process alive, so a running download ends with the
        /// application.
        /// </summary>
        private void CreateDownloaderThread(AsyncDownloader downloader)
        {
            _downloaderThread = new Thread(new ThreadStart(downloader.Download));
            _downloaderThread.Name = "Downloader";
            _downloaderThread.IsBackground = true;
        }

        #endregion

        #region "Events"

        /// <summary>
        /// Serializes DownloadProgress handler calls for this instance, since they are raised from
        /// the worker thread.
        /// </summary>
        private readonly object LOCK = new object();

        public delegate void DownloadTotalSizeCalculationStartedEventHandler(object sender, TaskEventArgs e);
        public delegate void DownloadTotalSizeCalculationProgressEventHandler(object sender, DownloadTotalSizeCalculationProgressEventArgs e);
        public delegate void DownloadTotalSizeCalculationCompletedEventHandler(object sender, TaskEventArgs e);

        /// <summary>
        /// These three events are static, so subscribers receive size-calculation notices from
        /// every HttpDownloader instance; the sender argument identifies which one.
        /// </summary>
        public static event DownloadTotalSizeCalculationStartedEventHandler DownloadTotalSizeCalculationStarted;
        public static event DownloadTotalSizeCalculationProgressEventHandler DownloadTotalSizeCalculationProgress;
        public static event DownloadTotalSizeCalculationCompletedEventHandler DownloadTotalSizeCalculationCompleted;

        public event DownloadTaskStartedEventHandler DownloadStarted;
        public event DownloadTaskProgressEventHandler DownloadProgress;
        public event DownloadTaskCompletedEventHandler DownloadCompleted;
        public event DownloadTaskErrorEventHandler DownloadError;

        private void OnDownloadTotalSizeCalculationStarted(TaskEventArgs e)
        {
            if (DownloadTotalSizeCalculationStarted != null)
                DownloadTotalSizeCalculationStarted(this, e);
        }
        private void OnDownloadTotalSizeCalculationProgress(DownloadTotalSizeCalculationProgressEventArgs e)
        {
            if (DownloadTotalSizeCalculationProgress != null)
                DownloadTotalSizeCalculationProgress(this, e);
        }
        private void OnDownloadTotalSizeCalculationCompleted(TaskEventArgs e)
        {
            if (DownloadTotalSizeCalculationCompleted != null)
                DownloadTotalSizeCalculationCompleted(this, e);
        }
        private void OnDownloadStarted(TaskEventArgs e)
        {
            if (DownloadStarted != null)
                DownloadStarted(this, e);
        }

        private void OnDownloadProgress(DownloadTaskProgressEventArgs e)
        {
            lock (LOCK)
            {
                if (DownloadProgress != null)
                    DownloadProgress(this, e);
            }
        }

        private void OnDownloadCompleted(TaskEventArgs e)
        {
            if (DownloadCompleted != null)
                DownloadCompleted(this, e);
        }

        private void OnDownloadError(DownloadTaskErrorEventArgs e)
        {
            if (DownloadError != null)
                DownloadError(this, e);
        }

        #endregion


        #region "Nested Classes"

        /// <summary>
        /// Callback signatures the worker uses to call back into the owning HttpDownloader without
        /// holding a reference to it.
        /// </summary>
        internal delegate void OnDownloadTotalSizeCalculationStartedEventHandler(TaskEventArgs e);
        internal delegate void OnDownloadTotalSizeCalculationProgressEventHandler(DownloadTotalSizeCalculationProgressEventArgs e);
        internal delegate void OnDownloadTotalSizeCalculationCompletedEventHandler(TaskEventArgs e);
        internal delegate void OnDownloadProgressEventHandler(DownloadTaskProgressEventArgs e);
        internal delegate void OnDownloadCompletedEventHandler(TaskEventArgs e);
        internal delegate void OnDownloadErrorEventHandler(DownloadTaskErrorEventArgs e);

        /// <summary>
        /// Runs on the worker thread and performs the actual transfers; its IsComplete and
        /// Exception are the only state read from the waiting thread.
        /// </summary>
        private class AsyncDownloader
        {
            private UpdaterTask _task;
            private HttpDownloaderProviderData _configuration;
            private DateTime _lastProgressReport;
            private OnDownloadProgressEventHandler _progressDelegate;
            private OnDownloadTotalSizeCalculationStartedEventHandler _totalSizeStarted;
            private OnDownloadTotalSizeCalculationProgressEventHandler _totalSizeProgress;
            private OnDownloadTotalSizeCalculationCompletedEventHandler _totalSizeCompleted;
            private OnDownloadCompletedEventHandler _downloadCompleted;
            private OnDownloadErrorEventHandler _downloadError;
            private byte[] _buffer;
            private bool _isComplete;
            private Exception _exception;
            private readonly object LOCK = new object();

            /// <summary>
            /// Guarded by LOCK because Download polls this flag from another thread.
            /// </summary>
            internal bool IsComplete { 
                get { 
                    lock(LOCK) 
                        return _isComplete;
                }
                set { 
                    lock(LOCK)
                        _isComplete = value; 
                } }
            internal Exception Exception { 
                get {
                    lock (LOCK)
                        return _exception;
                }
                set { 
                    lock(LOCK)
                        _exception = value; 
                } }

            internal AsyncDownloader(UpdaterTask task, HttpDownloaderProviderData configuration, OnDownloadProgressEventHandler progressDelegate,
                OnDownloadTotalSizeCalculationStartedEventHandler totalSizeStarted, OnDownloadTotalSizeCalculationProgressEventHandler totalSizeProgress, 
                OnDownloadTotalSizeCalculationCompletedEventHandler totalSizeCompleted, OnDownloadCompletedEventHandler downloadCompleted, OnDownloadErrorEventHandler downloadError)
            {
                _task = task;
                _configuration = configuration;
                _progressDelegate = progressDelegate;
                _totalSizeStarted = totalSizeStarted;
                _totalSizeProgress = totalSizeProgress;
                _totalSizeCompleted = totalSizeCompleted;
                _downloadCompleted = downloadCompleted;
                _downloadError = downloadError;
                // One buffer, between 256 and 10240 bytes per configuration, is reused for every
                // read of every file.
                _buffer = new byte[_configuration.DownloadBufferSize];
                // Starting at MinValue makes the first chunk always pass the throttle check,
                // because the elapsed time is huge.
                _lastProgressReport = DateTime.MinValue;
            }

            internal void Download()
            {
                long totalSize = 0;
                long received = 0;
                // The system default proxy is used with the process's default credentials for
                // every request.
                WebProxy proxy = WebProxy.GetDefaultProxy();
                if (proxy != null)
                    proxy.Credentials = CredentialCache.DefaultCredentials;

                try
                {
                    _totalSizeStarted(new TaskEventArgs(_task));
                    // First pass: HEAD requests only, summing ContentLength so progress can be
                    // reported against the whole download.
                    for(int i = 0;i<_task.Manifest.Files.Count;i++)
                    {
                        FileManifest file = _task.Manifest.Files[i];
                        string uriString = GetUri(file);
                        WebRequest webRequest = WebRequest.Create(uriString);
                        webRequest.Proxy = proxy;
                        webRequest.Method = "HEAD";
                        WebResponse webResponse = webRequest.GetResponse();
                        totalSize += webResponse.ContentLength;
                        webResponse.Close();
                        // CalculatedFiles is i + 1, so the last notice has it equal to TotalFiles.
                        _totalSizeProgress(new DownloadTotalSizeCalculationProgressEventArgs(_task.Manifest.Files.Count,i + 1));
                    }
                    _totalSizeCompleted(new TaskEventArgs(_task));
                    // Second pass: each file is fetched with a normal request and streamed to
                    // disk.
                    for (int i = 0; i < _task.Manifest.Files.Count; i++)
                    {
                        FileManifest file = _task.Manifest.Files[i];
                        string uriString = GetUri(file);
                        WebRequest webRequest = WebRequest.Create(uriString);
                        webRequest.Proxy = proxy;
                        WebResponse webResponse = webRequest.GetResponse();
                        string targetLocation = GetTargetLocation(file);
                        int read = 0;
                        // Missing parent folders of the target are created first, since FileStream
                        // does not create them.
                        if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(targetLocation)))
                            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(targetLocation));
                        // FileMode.Create overwrites any existing file at the target path.
                        using (System.IO.Stream readingStream = webResponse.GetResponseStream())
                        using (System.IO.Stream writingStream = new System.IO.FileStream(targetLocation, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            while ((read = readingStream.Read(_buffer, 0, _buffer.Length)) != 0)
                            {
                                // received is never reset between files, so it counts bytes across
                                // the whole manifest to match totalSize.
                                received += read;
                                writingStream.Write(_buffer, 0, read);
                                TimeSpan reportSpan = DateTime.Now - _lastProgressReport;

                                // A frequency of 0 reports every chunk; otherwise reports are
                                // spaced by more than that many milliseconds. For example, with
                                // 500 and chunks every 100 ms, a report fires on the sixth chunk
                                // after the last one (600 ms > 500).
                                if (_configuration.DownloadProgressMaximumFrequency == 0 || reportSpan.TotalMilliseconds > _configuration.DownloadProgressMaximumFrequency)
                                {
                                    _lastProgressReport = DateTime.Now;
                                    _progressDelegate(new DownloadTaskProgressEventArgs(totalSize, received, _task.Manifest.Files.Count, i, _task));
                                }
                            }
                            // Reported unconditionally after each file so its final byte count is
                            // always delivered, even when throttling skipped the last chunks.
                            _progressDelegate(new DownloadTaskProgressEventArgs(totalSize, received, _task.Manifest.Files.Count, i, _task));
                        }
                        webResponse.Close();
                    }
                }
                catch (Exception ex)
                {
                    // An abort is not recorded as a failure; the runtime rethrows
                    // ThreadAbortException at the end of this catch, so the completion code below
                    // does not run and IsComplete stays false.
                    if (!(ex is ThreadAbortException))
                        Exception = ex;
                }
                // Completion and error are exclusive; the error delegate is null in the
                // synchronous path, where Download reports the error instead.
                if (Exception == null)
                    _downloadCompleted(new TaskEventArgs(_task));
                else if (_downloadError != null)
                    _downloadError(new DownloadTaskErrorEventArgs(_task, Exception));
                // Set last so a poller that sees IsComplete true also sees Exception already
                // assigned.
                IsComplete = true;
            }

            /// <summary>
            /// Plain concatenation with no separator, so the base must end with a slash: a base
            /// ending "/v2/" and source "bin/a.dll" gives ".../v2/bin/a.dll".
            /// </summary>
            private string GetUri(FileManifest file)
            {
                return string.Format("{0}{1}", _task.Manifest.Files.Base, file.Source);
            }

            /// <summary>
            /// Resolves where a file is saved and rejects any manifest source whose full path lands
            /// outside the download folder, for example one climbing out with "..".
            /// </summary>
            private string GetTargetLocation(FileManifest file)
            {
                string targetLocation = System.IO.Path.Combine(_task.DownloadFilesBase, file.Source);
                // An empty or null base resolves to the current directory.
                string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(_task.DownloadFilesBase) ? "." : _task.DownloadFilesBase);
                // The trailing separator keeps a sibling such as "dl2" from passing a prefix test
                // against base "dl".
                if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    baseFull += System.IO.Path.DirectorySeparatorChar;
                string targetFull = System.IO.Path.GetFullPath(targetLocation);
                // The comparison ignores case; a rooted Source makes Path.Combine return Source
                // itself, which is then rejected unless it lies under the base.
                if (!targetFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    throw new ApplicationUpdaterException("File " + file.Source + " lies outside the download folder");
                // Returns the combined path, not the full one, so a relative base yields a
                // relative target.
                return targetLocation;
            }
        }

        #endregion

    }

    /// <summary>
    /// Carries size-calculation progress as a count of files whose HEAD request has finished, out
    /// of the manifest total.
    /// </summary>
    public sealed class DownloadTotalSizeCalculationProgressEventArgs : EventArgs
    {
        private int _totalFiles;
        private int _calculatedFiles;

        public int TotalFiles { get { return _totalFiles; } }
        public int CalculatedFiles { get { return _calculatedFiles; } }

        public DownloadTotalSizeCalculationProgressEventArgs(int totalFiles, int calculatedFiles)
        {
            _totalFiles = totalFiles;
            _calculatedFiles = calculatedFiles;
        }
    }

    #region "Configuration types"

    /// <summary>
    /// Configuration element for this downloader; the assembler attribute tells Enterprise Library
    /// how to build an HttpDownloader from it.
    /// </summary>
    [AssemblerAttribute(typeof(HttpDownloaderAssembler))]
    [ConfigurationElementType(typeof(HttpDownloaderProviderData))]
    public class HttpDownloaderProviderData : DownloaderProviderData
    {
        /// <summary>
        /// Buffer size bounds in bytes, 256 to 10240.
        /// </summary>
        private const int DOWNLOAD_BUFFER_SIZE_MIN = 256;
        private const int DOWNLOAD_BUFFER_SIZE_MAX = 10 * 1024;

        /// <summary>
        /// Progress throttle bounds in milliseconds, 0 to 5000; 0 disables throttling.
        /// </summary>
        private const int DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MIN = 0;
        private const int DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MAX = 5 * 1000;
        
        private int _downloadBufferSize;
        private int _downloadProgressMaximumFrequency;

        /// <summary>
        /// Buffer size defaults to 1024 bytes; the throttle keeps the int default of 0.
        /// </summary>
        public HttpDownloaderProviderData()
        {
            DownloadBufferSize = 1024;
        }

        /// <summary>
        /// Always reports HttpDownloader's assembly-qualified name; assignments are ignored and it
        /// is excluded from XML serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual string TypeName
        {
            get
            {
                return typeof(HttpDownloader).AssemblyQualifiedName;
            }
            set
            {
                //Read-only
            }
        }

        [System.Xml.Serialization.XmlElement("downloadBufferSize")]
        public int DownloadBufferSize
        {
            get { return _downloadBufferSize; }
            // Values outside the range throw ArgumentException, so a bad configuration fails when
            // loaded rather than when downloading.
            set 
            {
                if (value < DOWNLOAD_BUFFER_SIZE_MIN || value > DOWNLOAD_BUFFER_SIZE_MAX)
                    throw new ArgumentException(string.Format("DownloadBufferSize must be between {0} and {1}",DOWNLOAD_BUFFER_SIZE_MIN,DOWNLOAD_BUFFER_SIZE_MAX));
                _downloadBufferSize = value;
            }
        }

        [System.Xml.Serialization.XmlElement("downloadProgressMaximumFrequency")]
        public int DownloadProgressMaximumFrequency
        {
            get { return _downloadProgressMaximumFrequency; }
            set 
            {
                if (value < DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MIN || value > DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MAX)
                    throw new ArgumentException(string.Format("DownloadProgressMaximumFrequency must be between {0} and {1}",DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MIN,DOWNLOAD_PROGRESS_MAXIMUM_FREQUENCY_MAX));
                _downloadProgressMaximumFrequency = value;
            }
        }
    }

    /// <summary>
    /// Builds HttpDownloader instances from configuration; the cast throws InvalidCastException if
    /// given any other DownloaderProviderData type.
    /// </summary>
    public class HttpDownloaderAssembler : IAssembler<IDownloader, DownloaderProviderData>
    {
        public IDownloader Assemble(IBuilderContext context, DownloaderProviderData objectConfiguration,
            IConfigurationSource configurationSource, ConfigurationReflectionCache reflectionCache)
        {
            HttpDownloaderProviderData configuration = (HttpDownloaderProviderData)objectConfiguration;
            // Uses the internal constructor so the downloader holds the configuration that
            // AsyncDownloader reads for buffer size and throttle.
            return new HttpDownloader(configuration);
        }
    }

    #endregion

}
