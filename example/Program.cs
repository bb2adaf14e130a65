/*
 * Runs one download from the command line and turns its outcome into an exit code: 2 for too few
 * arguments or settings rejected with an ArgumentException, otherwise 0 unless an error or a
 * cancel set it to 1. Main loads the settings, then builds the task and the downloader with the
 * three public helpers, which the tests also call. It then either blocks in Download with a time
 * limit or starts BeginDownload and waits on ended. In the async mode, ended and exitCode are
 * shared by Main, the event handlers and the input thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.ApplicationBlocks.Updater;
using Microsoft.ApplicationBlocks.Updater.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration.ObjectBuilder;

namespace Priravel.HttpDownloader.Example
{
    // Does the Updater Application Block's part: reads the settings, builds the downloader through
    // its assembler, hands it a task and prints the events it raises.
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Five arguments is the minimum: config file, base URL, download folder, mode and at
            // least one file name.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: Example.exe <config.xml> <base-url> <download-folder> <seconds|async> <file>...");
                return 2;
            }
            HttpDownloaderProviderData settings;
            // Only an InvalidOperationException that wraps an ArgumentException becomes exit code
            // 2; a missing config file or malformed XML still throws.
            try
            {
                using (StreamReader reader = new StreamReader(args[0]))
                    settings = LoadSettings(reader);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is ArgumentException)
            {
                Console.Error.WriteLine(ex.InnerException.Message);
                return 2;
            }
            // Every argument from the fifth on is a file, so seven arguments give args[4] to
            // args[6].
            string[] files = new string[args.Length - 4];
            Array.Copy(args, 4, files, 0, files.Length);
            UpdaterTask task = CreateTask(args[1], args[2], files);
            IDownloader downloader = CreateDownloader(settings);

            ManualResetEvent ended = new ManualResetEvent(false);
            int exitCode = 0;
            HttpDownloader.DownloadTotalSizeCalculationStarted += delegate { Console.WriteLine("size calculation started"); };
            HttpDownloader.DownloadTotalSizeCalculationProgress += (sender, e) => Console.WriteLine("size calculation {0} of {1}", e.CalculatedFiles, e.TotalFiles);
            HttpDownloader.DownloadTotalSizeCalculationCompleted += delegate { Console.WriteLine("size calculation completed"); };
            downloader.DownloadStarted += delegate { Console.WriteLine("download started"); };
            downloader.DownloadProgress += (sender, e) => Console.WriteLine("progress {0} of {1} bytes", e.BytesTransferred, e.BytesTotal);
            downloader.DownloadCompleted += delegate { Console.WriteLine("completed"); ended.Set(); };
            downloader.DownloadError += (sender, e) =>
            {
                Console.WriteLine("error: {0}", e.Exception.Message);
                exitCode = 1;
                ended.Set();
            };

            // Any mode other than "async" must be a whole number of seconds, or int.Parse throws.
            // The code returned then reflects only an error raised before Download returns.
            if (args[3] != "async")
            {
                downloader.Download(task, TimeSpan.FromSeconds(int.Parse(args[3])));
                return exitCode;
            }
            // A line typed on the console cancels the task. End of input (null) ends this thread
            // without cancelling, and IsBackground keeps the thread from holding the process open.
            Thread input = new Thread(delegate()
            {
                if (Console.ReadLine() == null)
                    return;
                downloader.CancelDownload(task);
                Console.WriteLine("cancelled");
                exitCode = 1;
                ended.Set();
            });
            input.IsBackground = true;
            input.Start();
            downloader.BeginDownload(task);
            ended.WaitOne();
            return exitCode;
        }

        public static HttpDownloaderProviderData LoadSettings(TextReader reader)
        {
            return (HttpDownloaderProviderData)new XmlSerializer(typeof(HttpDownloaderProviderData)).Deserialize(reader);
        }

        public static IDownloader CreateDownloader(DownloaderProviderData settings)
        {
            // The assembler comes from the AssemblerAttribute on the runtime type of settings and
            // is built with its parameterless constructor. Context, configuration source and
            // reflection cache are passed as null, so the settings object is all it gets.
            AssemblerAttribute attribute = (AssemblerAttribute)Attribute.GetCustomAttribute(settings.GetType(), typeof(AssemblerAttribute));
            IAssembler<IDownloader, DownloaderProviderData> assembler =
                (IAssembler<IDownloader, DownloaderProviderData>)Activator.CreateInstance(attribute.AssemblerType);
            return assembler.Assemble(null, settings, null, null);
        }

        public static UpdaterTask CreateTask(string baseUrl, string downloadFolder, string[] files)
        {
            UpdaterTask task = new UpdaterTask();
            task.DownloadFilesBase = downloadFolder;
            task.Manifest.Files.Base = baseUrl;
            foreach (string file in files)
                task.Manifest.Files.Add(new FileManifest { Source = file });
            return task;
        }
    }
}
