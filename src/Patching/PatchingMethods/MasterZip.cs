/*
 * Patches a folder in one request. It posts the serialized client index as JSON to the archive
 * endpoint, reads the whole zip the server returns into memory, and extracts it over the local
 * folder. Download and extraction progress both go through the same IProgress, as percentages, or
 * as -1 with a megabyte count when the download length is 100 or less.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AoE3ImpModPatcher.Extensions;

namespace AoE3ImpModPatcher.Patching.PatchingMethods
{
    internal class MasterZip : IPatchingMethod
    {
        private readonly string _apiEndpointName;
        private readonly HttpClient _client;
        private readonly string _localBasePath;
        private readonly string _webRoot;

        public MasterZip(string localBasePath, HttpClient client, string webRoot, string apiEndpointName)
        {
            _localBasePath = localBasePath;
            _client = client;
            _webRoot = webRoot;
            _apiEndpointName = apiEndpointName;
        }

        public async Task PatchFiles(ClientPatchIndex clientPatchIndex, IProgress<PatchingProgress> progress)
        {
            // The memory stream holds the whole archive and is disposed once extraction finishes.
            using var ms = await DownloadPatchArchive(clientPatchIndex, progress);
            await ExtractFiles(ms, progress);
        }

        private async Task<Stream> DownloadPatchArchive(ClientPatchIndex clientPatchIndex,
            IProgress<PatchingProgress> progress)
        {
            // JavaScriptSerializer turns the whole client index into the request body.
            var js = new JavaScriptSerializer();
            var body = js.Serialize(clientPatchIndex);

            progress.Report(new PatchingProgress(-1, "Waiting for server to generate a patch for us..."));

            Progress<HttpClientExtension.HttpClientRequestProgress>
                downloadProgress = new Progress<HttpClientExtension.HttpClientRequestProgress>();
            downloadProgress.ProgressChanged += (_, requestProgress) =>
            {
                // When the reported length is 100 or less, only megabytes read are shown; for
                // example, 5,242,880 bytes shows as 5.00mb.
                if (requestProgress.ContentLength > 100)
                {
                    // For example, 2,500,000 of 10,000,000 bytes gives 25.00%.
                    var perc = (double)requestProgress.Downloaded / requestProgress.ContentLength * 100.0;
                    progress.Report(new PatchingProgress(perc, $"Downloading patch... {perc:F2}%"));
                }
                else
                {
                    progress.Report(new PatchingProgress(-1,
                        $"Downloading patch... {requestProgress.Downloaded / 1024.0 / 1024.0:F2}mb read."));
                }
            };

            var ms = new MemoryStream();

            await _client.HandleRequestWithProgress(
                new HttpRequestMessage(HttpMethod.Post, $"{_webRoot}archive/{_apiEndpointName}")
                    { Content = new StringContent(body, Encoding.UTF8, "application/json") },
                ms,
                downloadProgress, new byte[4096]);

            return ms;
        }

        private async Task ExtractFiles(Stream ms, IProgress<PatchingProgress> progress)
        {
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);

            Progress<ZipArchiveProgress> extractProgress = new Progress<ZipArchiveProgress>();
            extractProgress.ProgressChanged += (_, archiveProgress) =>
            {
                // BytesExtracted over TotalBytes; for example, 12.345 is shown as 12.35 by the .##
                // format.
                var perc = (double)archiveProgress.BytesExtracted / archiveProgress.TotalBytes * 100.0;
                progress.Report(new PatchingProgress(perc, $"Extracting patch ({perc:.##}%) completed."));
            };

            // Entries are written under the local base path, the same folder the instance indexes
            // and monitors.
            await archive.ExtractWithProgress(_localBasePath, extractProgress, new byte[4096]);
        }
    }
}
