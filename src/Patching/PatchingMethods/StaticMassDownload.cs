/*
 * Patches a folder by downloading one zip per entry of the client index, all in parallel, and
 * extracting each into the local folder. Each entry runs in its own task, which opens a temporary
 * zip file deleted on close, downloads into it with retries, then extracts from the same stream.
 * Byte counts per entry go into shared arrays by index. One throttled local function turns their
 * sums into an overall percentage and ETA.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AoE3ImpModPatcher.Extensions;

namespace AoE3ImpModPatcher.Patching.PatchingMethods
{
    internal class StaticMassDownload : IPatchingMethod
    {
        private readonly string _apiEndpointName;
        private readonly HttpClient _client;
        private readonly string _localBasePath;
        private readonly string _webRoot;

        public StaticMassDownload(string localBasePath, HttpClient client, string webRoot, string apiEndpointName)
        {
            _localBasePath = localBasePath;
            _client = client;
            _webRoot = webRoot;
            _apiEndpointName = apiEndpointName;
        }

        public async Task PatchFiles(ClientPatchIndex clientPatchIndex, IProgress<PatchingProgress> progress)
        {
            // One slot per entry, indexed by fileIndex, so each handler overwrites its own count
            // and the sums give totals.
            var amountDownloaded = new long[clientPatchIndex.Length];
            var amountToDownload = clientPatchIndex.CompressedSize;

            var amountExtracted = new long[clientPatchIndex.Length];
            var amountToExtract = clientPatchIndex.UncompressedSize;

            var displayWatch = Stopwatch.StartNew();
            var lastUpdate = Stopwatch.StartNew();
            var drawCalls = 0;
            var processedDrawCalls = 0;

            progress.Report(new PatchingProgress(-1, "Patching..."));

            void HandleProgressChange()
            {
                drawCalls++;
                // Nothing is shown in the first second, and after that at most one update per 16
                // ms, about 60 a second.
                if (displayWatch.Elapsed.TotalSeconds < 1 || lastUpdate.Elapsed.TotalMilliseconds < 16)
                    return;

                processedDrawCalls++;
                lastUpdate.Restart();

                var downloadPerc = (double)amountDownloaded.Sum() / amountToDownload * 100.0;
                var extractPerc = (double)amountExtracted.Sum() / amountToExtract * 100.0;

                // The overall figure averages download and extraction; for example, 80% downloaded
                // and 40% extracted gives 60%.
                var sum = Enumerable.Average(new[] { downloadPerc, extractPerc });
                // The ETA scales elapsed time to the remaining share: 30 s elapsed at 60% gives 30
                // / 60 × 40 = 20 s.
                var eta = displayWatch.Elapsed.TotalSeconds / sum * (100 - sum);
                // At 0% the division yields infinity, and zero totals yield NaN; either way the
                // update is skipped.
                if (double.IsNaN(eta) || double.IsInfinity(eta))
                    return;

                progress.Report(new PatchingProgress(sum,
                    $"Patching... {sum:.##}% (eta {TimeSpan.FromSeconds(eta):g})..."));
            }

            var tasks = new List<Task>();
            for (var index = 0; index < clientPatchIndex.FileList.Count; index++)
            {
                var zipNameWithoutExtension = clientPatchIndex.FileList[index];
                // Entries are names without an extension; the same name plus .zip is used both
                // locally and on the server.
                var zipName = zipNameWithoutExtension + ".zip";

                var localZip = new FileInfo(Path.Combine(_localBasePath, zipName));
                localZip.Directory?.Create();
                var buffer = new byte[4096];

                // Copied so each task keeps its own index rather than reading the shared loop
                // variable later.
                var fileIndex = index;

                tasks.Add(Task.Run(async () =>
                {
                    Progress<HttpClientExtension.HttpClientRequestProgress>
                        downloadProgress = new Progress<HttpClientExtension.HttpClientRequestProgress>();
                    downloadProgress.ProgressChanged += (_, requestProgress) =>
                    {
                        amountDownloaded[fileIndex] = requestProgress.Downloaded;
                        HandleProgressChange();
                    };


                    // DeleteOnClose removes the zip when the stream is disposed after extraction;
                    // the open is retried up to 100 times, 100 ms apart.
                    using var zipFs = await Helpers.Retry.Do(() =>
                        new FileStream(localZip.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read,
                            buffer.Length,
                            FileOptions.Asynchronous | FileOptions.DeleteOnClose), TimeSpan.FromMilliseconds(100),
                        100);

                    // Up to 300 attempts one second apart, about five minutes, for each file's
                    // download.
                    var downloadTask = Helpers.Retry.Do(async () =>
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get,
                            $"{_webRoot}{_apiEndpointName}/{zipName}");

                        await _client.HandleRequestWithProgress(req, zipFs, downloadProgress, buffer);
                    }, TimeSpan.FromSeconds(1), 300);

                    Progress<ZipArchiveProgress> extractProgress = new Progress<ZipArchiveProgress>();
                    extractProgress.ProgressChanged += (_, archiveProgress) =>
                    {
                        amountExtracted[fileIndex] = archiveProgress.BytesExtracted;
                        HandleProgressChange();
                    };

                    // The download must finish before the archive is opened on the same stream.
                    await downloadTask;


                    using var zip = new System.IO.Compression.ZipArchive(zipFs,
                        System.IO.Compression.ZipArchiveMode.Read);
                    await zip.ExtractWithProgress(_localBasePath, extractProgress, buffer);
                }));
            }

            await Task.WhenAll(tasks);
        }
    }
}
