/*
 * Keeps one local folder in step with one server file list. The constructor creates the folder and
 * starts fetching the list into a cached ClientPatchIndex task. That task is rebuilt whenever the
 * folder monitor reports a quiet period after changes. PatchFiles awaits the cached index and
 * hands it to MasterZip. Uninstall fetches the list afresh and deletes each listed file. All
 * progress is relayed with a [reportFor] prefix.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AoE3ImpModPatcher.Extensions;
using AoE3ImpModPatcher.Helpers;
using AoE3ImpModPatcher.Patching.PatchingMethods;

namespace AoE3ImpModPatcher.Patching
{
    internal class PatchingInstance
    {
        public readonly FileSystemMonitor Monitor;
        public IProgress<PatchingProgress> ProgressChanged;
        private readonly string _apiEndpointName;
        private readonly HttpClient _client;
        private readonly string _localBasePath;
        private readonly string _reportFor;
        private readonly string _webRoot;
        /// <summary>
        /// Each RebuildCache replaces this task without awaiting it, so PatchFiles awaits whichever
        /// task is newest.
        /// </summary>
        private Task<ClientPatchIndex> _clientPatchIndex;
        private PatchIndex _patchIndex;

        public PatchingInstance(string apiEndpointName, string localBasePath, HttpClient client,
            IProgress<PatchingProgress> progress, string webRoot, string reportFor)
        {
            _apiEndpointName = apiEndpointName;
            _localBasePath = localBasePath;
            Directory.CreateDirectory(_localBasePath);

            _client = client;
            ProgressChanged = progress;
            _webRoot = webRoot;
            _reportFor = reportFor;

            // The folder is polled every 100 ms, and the rebuild fires after 1 s without further
            // changes.
            Monitor = new FileSystemMonitor(_localBasePath, TimeSpan.FromMilliseconds(100),
                TimeSpan.FromSeconds(1));
            Monitor.GenericSomethingHappened += (_, args) => { RebuildCache(); };

            RebuildCache();
        }

        public async Task PatchFiles()
        {
            ReportProgress(-1, "Awaiting patching data...");
            var clientPatchIndex = await _clientPatchIndex;
            // If Length is zero, no patch request is made.
            if (clientPatchIndex.Length == 0)
                return;

            // Relays MasterZip's progress through this instance's prefixed reporter.
            Progress<PatchingProgress> progress = new Progress<PatchingProgress>();
            progress.ProgressChanged += (_, patchingProgress) =>
            {
                ReportProgress(patchingProgress.Progress, patchingProgress.Status);
            };

            var patcher = new MasterZip(_localBasePath, _client, _webRoot, _apiEndpointName);
            await patcher.PatchFiles(clientPatchIndex, progress);
            RebuildCache(); // The monitor is off while patching, so it doesn't see the patched files.
        }

        public void RebuildCache()
        {
            _clientPatchIndex = BuildClientPatchIndex();
        }

        public async Task Uninstall()
        {
            ReportProgress(-1, "Gathering data for uninstall...");
            var data = await GetPatchingDataAsync();
            ReportProgress(0, "Uninstalling...");

            for (var i = 0; i < data.Length; i++)
            {
                // Progress is reported before each file, so with 4 files it reports 0, 25, 50 and
                // 75, then 100 after the loop.
                ReportProgress((double)i / data.Length * 100.0, "Uninstalling...");
                var file = data.FileList[i];
                var localFile = new FileInfo(Path.Combine(_localBasePath, file.FileName));

                // Each file gets up to 100 tries, 100 ms apart.
                await Helpers.Retry.Do(() => { CleanupFile(localFile); }, TimeSpan.FromMilliseconds(100), 100);
            }

            ReportProgress(100, "Uninstalled.");
        }

        /// <summary>
        /// Clears read-only before deleting, then removes the file's immediate directory if it is
        /// now empty; empty directories higher up stay.
        /// </summary>
        private static void CleanupFile(FileInfo fi)
        {
            if (fi.Exists)
            {
                fi.IsReadOnly = false;
                fi.Delete();
            }

            // Refresh drops cached state so that Exists and the enumeration see the deletion.
            fi.Directory?.Refresh();

            if (fi.Directory?.Exists == true && !fi.Directory.EnumerateFileSystemInfos().Any())
                fi.Directory.Delete();
        }

        private async Task<ClientPatchIndex> BuildClientPatchIndex()
        {
            // Also stores the raw index in _patchIndex as a side effect.
            _patchIndex = await GetPatchingDataAsync();
            return new ClientPatchIndex(_patchIndex, _localBasePath);
        }

        private async Task<PatchIndex> GetPatchingDataAsync()
        {
            var listEndpoint = $"{_webRoot}list/{_apiEndpointName}";
            return await _client.GetJson<PatchIndex>(listEndpoint);
        }

        private void ReportProgress(double progress, string text)
        {
            // With reportFor set to Main, a status reads like [Main]: Uninstalled.
            ProgressChanged.Report(new PatchingProgress(progress, $"[{_reportFor}]: {text}"));
        }
    }
}
