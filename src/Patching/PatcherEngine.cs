/*
 * Drives the patcher as a whole, sharing one HttpClient and two PatchingInstance objects: one for
 * the application folder and one under the user's personal folder. Patch first replaces the
 * patcher itself if the server's hash differs, then patches the main folder, then the My Games
 * folder, then refreshes AIOptions. Update information is fetched as a task when the engine is
 * built and again on RebuildCache, and only SelfUpdate awaits it. While a patch runs, both folder
 * monitors are switched off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using AoE3ImpModPatcher.Extensions;
using AoE3ImpModPatcher.Patching.PatchingMethods;

namespace AoE3ImpModPatcher.Patching
{
    internal class PatcherEngine
    {
        private static readonly HttpClient Client;
        private static readonly string MyGamesBasePath;
        private readonly PatchingInstance _mainPatchingInstance;
        private readonly PatchingInstance _myGamesPatchingInstance;
        private readonly string _webRoot;
        public readonly AIOptions AIOptions = new();
        private bool _isRunning;
        /// <summary>
        /// Started without awaiting, so the request runs alongside other work; a failed request
        /// surfaces only where the task is awaited.
        /// </summary>
        private Task<Dictionary<string, string>> _updateInformation;
        public Action<Exception> ExceptionHappened;
        public readonly IProgress<PatchingProgress> ProgressChanged = new Progress<PatchingProgress>();

        public PatcherEngine(string webRoot)
        {
            _webRoot = webRoot;
            _updateInformation = Client.GetJson<Dictionary<string, string>>(_webRoot + "update");
            _mainPatchingInstance =
                new PatchingInstance("main", Application.StartupPath, Client, ProgressChanged, _webRoot,
                    "Main");
            _myGamesPatchingInstance =
                new PatchingInstance("mygames", MyGamesBasePath, Client, ProgressChanged, _webRoot,
                    "MyGames");
        }

        /// <summary>
        /// Setting this also flips both monitors, off while running and on afterwards, so the
        /// patcher's own writes don't trigger cache rebuilds during a patch.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                _isRunning = value;
                _myGamesPatchingInstance.Monitor.EnableRaisingEvents = !value;
                _mainPatchingInstance.Monitor.EnableRaisingEvents = !value;
            }
        }

        /// <summary>
        /// Returns true after any successful download of the page; a failed request throws from
        /// GetStringAsync instead of returning false.
        /// </summary>
        public async Task<bool> CheckConnectivity()
        {
            var link = "https://google.com";
            var data = await Client.GetStringAsync(link);

            return data is not null;
        }

        /// <summary>
        /// Builds the one HttpClient used by the engine, both instances and their downloaders, with
        /// gzip and deflate decoding, a proxy and a 60-minute timeout.
        /// </summary>
        static PatcherEngine()
        {
            var client = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseProxy = true
            });
            client.Timeout = TimeSpan.FromMinutes(60);
            client.DefaultRequestHeaders.Add("User-Agent", "AoE3 Improvement Mod Patcher");
            Client = client;

            // SpecialFolder.Personal is the Documents folder on Windows; each PatchingInstance
            // creates its base folder if it is missing.
            var personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            MyGamesBasePath = Path.Combine(personalFolder, "My Games", "AoE3 Improvement Mod");
        }

        public async Task Patch()
        {
            IsRunning = true;
            try
            {
                await SelfUpdate();

                await _mainPatchingInstance.PatchFiles();
                await _myGamesPatchingInstance.PatchFiles();

                AIOptions.Refresh();
            }
            catch (Exception e)
            {
                ExceptionHappened?.Invoke(e);
                // Breaks into an attached debugger before rethrowing; the finally block still
                // turns the monitors back on.
                if (Debugger.IsAttached)
                    Debugger.Break();
                throw;
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Replaces the update-information task and both instances' index tasks with fresh ones,
        /// which are awaited later.
        /// </summary>
        public void RebuildCache()
        {
            _updateInformation = Client.GetJson<Dictionary<string, string>>(_webRoot + "update");

            _mainPatchingInstance.RebuildCache();
            _myGamesPatchingInstance.RebuildCache();
        }

        public async Task Uninstall()
        {
            RebuildCache();

            await _mainPatchingInstance.Uninstall();
            await _myGamesPatchingInstance.Uninstall();

            ProgressChanged.Report(new PatchingProgress(100, "Mod uninstalled :( ."));
        }

        /// <summary>
        /// Removes any backup left by an earlier run. If the server's filehash differs from the
        /// SHA-1 of the patcher file, it moves that file to the backup name and downloads the new
        /// one in its place. It then marks the new file executable, starts it with the argument
        /// update, and asks the application to exit.
        /// </summary>
        private async Task SelfUpdate()
        {
            var response = await _updateInformation;
            try
            {
                // Up to 100 attempts 100 ms apart, so roughly 10 s of waiting before giving up.
                await Helpers.Retry.Do(() =>
                {
                    if (File.Exists(Program.PatcherBackupName))
                        File.Delete(Program.PatcherBackupName);
                }, TimeSpan.FromMilliseconds(100), 100);
            }
            catch (Exception e)
            {
                // Listeners get a wrapped exception, while the caller gets the original
                // AggregateException from the rethrow.
                ExceptionHappened?.Invoke(new Exception("Attempt limit exceeded (this shouldn't happen).", e));
                throw;
            }

            var remotePatcherSha1Hash = response["filehash"];
            var localPatcherSha1Hash = await Crypto.GetSha1Hash(new FileInfo(Program.PatcherStartupName));

            if (remotePatcherSha1Hash != localPatcherSha1Hash)
            {
                try
                {
                    await Helpers.Retry.Do(() =>
                    {
                        // Frees the startup name for the download; the backup is removed at the
                        // start of the next SelfUpdate.
                        File.Move(Program.PatcherStartupName, Program.PatcherBackupName);
                        File.SetAttributes(Program.PatcherBackupName, FileAttributes.Temporary);
                    }, TimeSpan.FromMilliseconds(100), 100);
                }
                catch (Exception e)
                {
                    ExceptionHappened?.Invoke(e);
                    throw;
                }

                try
                {
                    await Client.DownloadFile(_webRoot + response["filename"], Program.PatcherStartupName);
                }
                catch (Exception)
                {
                    // Put the running patcher back, so that one stays under the startup name.
                    File.Delete(Program.PatcherStartupName);
                    File.Move(Program.PatcherBackupName, Program.PatcherStartupName);
                    throw;
                }
                Helpers.Chmod.SetExecutable(Program.PatcherStartupName);

                // The new patcher receives the argument update; Application.Exit then asks this
                // process's message loops to close.
                Process.Start(Program.PatcherStartupName, "update");
                Application.Exit();
            }
        }
    }
}
