/*
 * Drives HttpDownloader end to end against a FileServer, building every downloader and task
 * through the example's LoadSettings, CreateDownloader and CreateTask. xUnit creates a new
 * instance for each test, so each test gets its own server, files, folder and event list. Handlers
 * on the downloader's threads append lines to _events under a lock, tests select those lines by
 * prefix, and both completion and error set _ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.ApplicationBlocks.Updater;
using Priravel.HttpDownloader.Example;
using Xunit;

namespace Priravel.HttpDownloader.Tests
{
    // One class, so that no two tests share the static size-calculation events at once.
    public sealed class HttpDownloaderTests : IDisposable
    {
        private readonly FileServer _server = new FileServer();
        /// <summary>
        /// The download goes into a "download" subfolder of a random temp folder, so a file
        /// escaping through "../" would land in the random folder, which is where the escape test
        /// looks for it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "download");
        private readonly List<string> _events = new List<string>();
        private readonly ManualResetEvent _ended = new ManualResetEvent(false);

        public HttpDownloaderTests()
        {
            // Seed 1 makes the bodies repeatable. slow.bin is 30 KiB so that serving it takes
            // about 1.5 s; the other files are 4096 bytes.
            Random random = new Random(1);
            foreach (string path in new[] { "a.bin", "sub/b.bin", "x.txt", "slow.bin" })
            {
                byte[] body = new byte[path == "slow.bin" ? 30 * 1024 : 4096];
                random.NextBytes(body);
                _server.Files[path] = body;
            }
            HttpDownloader.DownloadTotalSizeCalculationProgress += OnSizeCalculationProgress;
        }

        public void Dispose()
        {
            HttpDownloader.DownloadTotalSizeCalculationProgress -= OnSizeCalculationProgress;
            _server.Dispose();
        }

        private void OnSizeCalculationProgress(object sender, DownloadTotalSizeCalculationProgressEventArgs e)
        {
            Record(string.Format("size {0} of {1}", e.CalculatedFiles, e.TotalFiles));
        }

        private void Record(string line)
        {
            lock (_events)
                _events.Add(line);
        }

        private string[] Events(string prefix)
        {
            lock (_events)
                return _events.Where(line => line.StartsWith(prefix)).ToArray();
        }

        private IDownloader CreateDownloader(int bufferSize, int progressFrequency)
        {
            // Settings go through the same XML deserialization as the example's config file. The
            // tests show that 256 and 5000 are accepted while 255 and 5001 are rejected.
            string xml = string.Format("<HttpDownloaderProviderData><downloadBufferSize>{0}</downloadBufferSize>"
                + "<downloadProgressMaximumFrequency>{1}</downloadProgressMaximumFrequency></HttpDownloaderProviderData>", bufferSize, progressFrequency);
            IDownloader downloader = Program.CreateDownloader(Program.LoadSettings(new StringReader(xml)));
            downloader.DownloadProgress += (sender, e) => Record(string.Format("progress {0} of {1}", e.BytesTransferred, e.BytesTotal));
            // Completion and error both record one "ended:" line and set _ended, and the tests
            // expect exactly one such line.
            downloader.DownloadCompleted += (sender, e) => { Record("ended: completed"); _ended.Set(); };
            downloader.DownloadError += (sender, e) => { Record("ended: error " + e.Exception.Message); _ended.Set(); };
            return downloader;
        }

        private UpdaterTask CreateTask(params string[] files)
        {
            return Program.CreateTask(_server.BaseUrl, _folder, files);
        }

        private void AssertDownloaded(string path)
        {
            Assert.Equal(_server.Files[path], File.ReadAllBytes(Path.Combine(_folder, path)));
        }

        [Fact]
        public void DownloadWritesEachFileAndReportsSizeProgressAndCompletion()
        {
            // Two 4096-byte files: size calculation reports "1 of 2" and then "2 of 2", and the
            // last progress report covers all 8192 bytes.
            CreateDownloader(1024, 0).Download(CreateTask("a.bin", "sub/b.bin"), TimeSpan.FromSeconds(30));

            AssertDownloaded("a.bin");
            AssertDownloaded("sub/b.bin");
            Assert.Equal(new[] { "size 1 of 2", "size 2 of 2" }, Events("size"));
            Assert.Equal("progress 8192 of 8192", Events("progress").Last());
            Assert.Equal(new[] { "ended: completed" }, Events("ended"));
        }

        [Fact]
        public void BeginDownloadReturnsAtOnceAndCompletesLater()
        {
            CreateDownloader(1024, 0).BeginDownload(CreateTask("slow.bin"));

            // This is checked right after BeginDownload returns, while slow.bin still needs about
            // 1.5 s.
            Assert.Empty(Events("ended"));
            Assert.True(_ended.WaitOne(10000));
            Assert.Equal(new[] { "ended: completed" }, Events("ended"));
            AssertDownloaded("slow.bin");
        }

        [Fact]
        public void CancelDownloadStopsItWithoutCompletion()
        {
            IDownloader downloader = CreateDownloader(1024, 0);
            UpdaterTask task = CreateTask("slow.bin");
            downloader.BeginDownload(task);
            // Waits up to 100 × 50 ms = 5 s for the first progress report, so that the cancel hits
            // a transfer in progress.
            for (int i = 0; i < 100 && Events("progress").Length == 0; i++)
                Thread.Sleep(50);

            Assert.True(downloader.CancelDownload(task));
            // A cancelled task raises neither completion nor error within 2 s, and the partial
            // file stays shorter than the 30 KiB body.
            Assert.False(_ended.WaitOne(2000));
            Assert.True(new FileInfo(Path.Combine(_folder, "slow.bin")).Length < _server.Files["slow.bin"].Length);
        }

        /// <summary>
        /// x.txt exists on the server, so "../x.txt" can fail only on the folder check. slow.bin
        /// fails on its 1 s limit because serving it takes about 1.5 s.
        /// </summary>
        [Theory]
        [InlineData("missing.txt", false, "(404)")]
        [InlineData("../x.txt", false, "lies outside the download folder")]
        [InlineData("slow.bin", false, "surpassed time out")]
        [InlineData("missing.txt", true, "(404)")]
        public void FailedDownloadRaisesOneErrorAndNoCompletion(string file, bool begin, string message)
        {
            IDownloader downloader = CreateDownloader(1024, 0);
            if (begin)
            {
                downloader.BeginDownload(CreateTask(file));
                Assert.True(_ended.WaitOne(10000));
            }
            else
            {
                downloader.Download(CreateTask(file), TimeSpan.FromSeconds(file == "slow.bin" ? 1 : 20));
                Thread.Sleep(1000); // nothing more may come from a download that failed or was aborted
            }

            Assert.Contains(message, Assert.Single(Events("ended")));
            Assert.False(File.Exists(Path.Combine(_folder, "../x.txt")));
        }

        [Theory]
        [InlineData("downloadBufferSize", 255)]
        [InlineData("downloadProgressMaximumFrequency", 5001)]
        public void SettingOutOfRangeThrowsArgumentException(string element, int value)
        {
            string xml = string.Format("<HttpDownloaderProviderData><{0}>{1}</{0}></HttpDownloaderProviderData>", element, value);

            Exception ex = Assert.Throws<InvalidOperationException>(() => Program.LoadSettings(new StringReader(xml)));
            Assert.IsType<ArgumentException>(ex.InnerException);
        }

        [Fact]
        public void ProgressFrequencyFromXmlThrottlesProgressReports()
        {
            CreateDownloader(256, 0).Download(CreateTask("a.bin", "sub/b.bin"), TimeSpan.FromSeconds(30));
            // Without throttling, a 256-byte buffer over 8192 bytes means at least 32 reads, and
            // the test demands 2 * 4096 / 256 + 2 = 34 reports or more.
            Assert.True(Events("progress").Length >= 2 * 4096 / 256 + 2);

            _events.Clear();
            CreateDownloader(256, 5000).Download(CreateTask("a.bin", "sub/b.bin"), TimeSpan.FromSeconds(30));
            // With a 5000 ms limit, the first report is skipped whatever its value, and the
            // remaining reports must be exactly the ends of the two files.
            Assert.Equal(new[] { "progress 4096 of 8192", "progress 8192 of 8192" }, Events("progress").Skip(1));
        }
    }
}
