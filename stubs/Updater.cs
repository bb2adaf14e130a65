// Stand-in for the Updater Application Block 2.0 (Microsoft.ApplicationBlocks.Updater), which no registry serves:
// only the types and members that HttpDownloader and its host (the example, the tests) call, written from those callers.
using System;
using System.Collections.Generic;

namespace Microsoft.ApplicationBlocks.Updater
{
    public interface IDownloader
    {
        event DownloadTaskStartedEventHandler DownloadStarted;
        event DownloadTaskProgressEventHandler DownloadProgress;
        event DownloadTaskCompletedEventHandler DownloadCompleted;
        event DownloadTaskErrorEventHandler DownloadError;

        void Download(UpdaterTask task, TimeSpan maxWaitTime);
        void BeginDownload(UpdaterTask task);
        bool CancelDownload(UpdaterTask task);
    }

    public class UpdaterTask
    {
        private Manifest _manifest = new Manifest();

        public Manifest Manifest { get { return _manifest; } }
        public string DownloadFilesBase { get; set; }
    }

    public class Manifest
    {
        private FileManifestCollection _files = new FileManifestCollection();

        public FileManifestCollection Files { get { return _files; } }
    }

    public class FileManifestCollection : List<FileManifest>
    {
        public string Base { get; set; }
    }

    public class FileManifest
    {
        public string Source { get; set; }
    }

    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs(UpdaterTask task)
        {
            Task = task;
        }

        public UpdaterTask Task { get; private set; }
    }

    public class DownloadTaskProgressEventArgs : TaskEventArgs
    {
        public DownloadTaskProgressEventArgs(long bytesTotal, long bytesTransferred, int filesTotal, int filesTransferred, UpdaterTask task)
            : base(task)
        {
            BytesTotal = bytesTotal;
            BytesTransferred = bytesTransferred;
            FilesTotal = filesTotal;
            FilesTransferred = filesTransferred;
        }

        public long BytesTotal { get; private set; }
        public long BytesTransferred { get; private set; }
        public int FilesTotal { get; private set; }
        public int FilesTransferred { get; private set; }
    }

    public class DownloadTaskErrorEventArgs : TaskEventArgs
    {
        public DownloadTaskErrorEventArgs(UpdaterTask task, Exception exception)
            : base(task)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public delegate void DownloadTaskStartedEventHandler(object sender, TaskEventArgs e);
    public delegate void DownloadTaskProgressEventHandler(object sender, DownloadTaskProgressEventArgs e);
    public delegate void DownloadTaskCompletedEventHandler(object sender, TaskEventArgs e);
    public delegate void DownloadTaskErrorEventHandler(object sender, DownloadTaskErrorEventArgs e);

    public class ApplicationUpdaterException : Exception
    {
        public ApplicationUpdaterException(string message)
            : base(message)
        {
        }
    }
}

namespace Microsoft.ApplicationBlocks.Updater.Configuration
{
    public class UpdaterConfigurationView
    {
    }

    public class DownloaderProviderData
    {
    }
}
