using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using AoE3ImpModPatcher.Patching;
using AoE3ImpModPatcher.Stubs;
using Xunit;

namespace AoE3ImpModPatcher.Tests
{
    // The patching jobs through PatchingInstance, as PatcherEngine joins it, against the stand-in on loopback.
    public class PatchingInstanceTests : IDisposable
    {
        private static readonly HttpClient Client = new();
        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _content;
        private readonly string _local;
        private readonly List<PatchingProgress> _reports = new();
        private readonly PatchServer _server;
        private readonly string _webRoot;

        public PatchingInstanceTests()
        {
            _content = Path.Combine(_root, "content", "main");
            _local = Path.Combine(_root, "game");
            Directory.CreateDirectory(Path.Combine(_content, "AI3"));
            Directory.CreateDirectory(Path.Combine(_content, "data", "strings"));
            File.WriteAllText(Path.Combine(_content, "AI3", "aiImpMod.xs"), "void main(void) { }");
            File.WriteAllText(Path.Combine(_content, "data", "strings", "impmod.xml"), "<strings />");
            File.WriteAllText(Path.Combine(_content, "readme.txt"), "Improvement Mod");
            File.WriteAllText(Path.Combine(_root, "patcher.exe"), "patcher");

            var port = FreePort();
            _webRoot = $"http://127.0.0.1:{port}/";
            _server = new PatchServer(Path.Combine(_root, "content"), Path.Combine(_root, "patcher.exe"), port);
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_root, true);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private PatchingInstance Instance(string webRoot = null)
        {
            var progress = new SynchronousProgress(report => { lock (_reports) _reports.Add(report); });
            return new PatchingInstance("main", _local, Client, progress, webRoot ?? _webRoot, "Main");
        }

        private string Local(string fileName) => Path.Combine(_local, fileName);

        private void AssertSameAsServer(string fileName)
        {
            Assert.Equal(File.ReadAllText(Path.Combine(_content, fileName)), File.ReadAllText(Local(fileName)));
        }

        [Fact]
        public async Task Patch_brings_every_listed_file_into_an_empty_folder()
        {
            await Instance().PatchFiles();

            AssertSameAsServer("AI3/aiImpMod.xs");
            AssertSameAsServer("data/strings/impmod.xml");
            AssertSameAsServer("readme.txt");
            lock (_reports)
                Assert.Contains(_reports, report => report.Status.StartsWith("[Main]: "));
        }

        [Fact]
        public async Task Local_change_is_noticed_and_only_the_changed_files_are_patched_again()
        {
            var instance = Instance();
            instance.Monitor.EnableRaisingEvents = false; // as PatcherEngine does while it patches
            await instance.PatchFiles();
            var untouchedWriteTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Local("readme.txt"), untouchedWriteTime);
            instance.Monitor.EnableRaisingEvents = true;
            await instance.PatchFiles(); // all files match now: nothing is extracted again

            File.WriteAllText(Local("AI3/aiImpMod.xs"), "changed");
            File.Delete(Local("data/strings/impmod.xml"));
            // The monitor rebuilds the index once the folder has been quiet for a second.
            for (var attempt = 0; attempt < 20 && !File.Exists(Local("data/strings/impmod.xml")); attempt++)
            {
                await Task.Delay(500);
                await instance.PatchFiles();
            }

            AssertSameAsServer("AI3/aiImpMod.xs");
            AssertSameAsServer("data/strings/impmod.xml");
            Assert.Equal(untouchedWriteTime, File.GetLastWriteTimeUtc(Local("readme.txt")));
        }

        [Fact]
        public async Task Uninstall_removes_listed_files_and_emptied_folders_and_keeps_the_users_files()
        {
            await Instance().PatchFiles();
            File.WriteAllText(Local("AI3/myOwnAI.xs"), "mine");

            await Instance().Uninstall();

            Assert.Equal(new[] { Local("AI3/myOwnAI.xs") },
                Directory.GetFiles(_local, "*", SearchOption.AllDirectories).Select(file => file.Replace('\\', '/')));
            Assert.False(Directory.Exists(Local("data/strings")));
        }

        [Fact]
        public async Task Patch_and_uninstall_fail_when_the_server_is_down()
        {
            var instance = Instance($"http://127.0.0.1:{FreePort()}/");

            await Assert.ThrowsAnyAsync<HttpRequestException>(() => instance.PatchFiles());
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => instance.Uninstall());
        }

        [Fact]
        public async Task Crypto_hash_of_the_offered_patcher_equals_the_servers_filehash()
        {
            var update = await Client.GetStringAsync(_webRoot + "update");

            Assert.Contains($"\"filehash\":\"{await Crypto.GetSha1Hash(new FileInfo(Path.Combine(_root, "patcher.exe")))}\"", update);
            Assert.DoesNotContain(await Crypto.GetSha1Hash(new FileInfo(Path.Combine(_content, "readme.txt"))), update);
        }

        private class SynchronousProgress : IProgress<PatchingProgress>
        {
            private readonly Action<PatchingProgress> _report;
            public SynchronousProgress(Action<PatchingProgress> report) => _report = report;
            public void Report(PatchingProgress value) => _report(value);
        }
    }
}
