// A stand-in for the AoE3 Improvement Mod's patch server, which can't be reached from here.
// It serves, on 127.0.0.1, only the endpoints that the patcher calls, and computes every answer
// from a content folder (main/ and mygames/ hold the mod's files by relative path):
//   GET  update              {"filehash": SHA-1 of the offered patcher, "filename": its path under the web root}
//   GET  patcher/<name>      the offered patcher's bytes
//   GET  list/<endpoint>     {"FileList": [{"FileName", "Hash", "Size", "CompressedSize"}, ...]}
//   POST archive/<endpoint>  a zip of the files named in the body's FileList
// Usage: mono PatchServer.exe <content folder> <offered patcher file> [port, 8080 if left out]

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AoE3ImpModPatcher.Stubs
{
    public class PatchServer : IDisposable
    {
        private readonly string _contentFolder;
        private readonly string _patcherFile;
        private readonly HttpListener _listener = new();
        private readonly JavaScriptSerializer _json = new();

        public PatchServer(string contentFolder, string patcherFile, int port)
        {
            _contentFolder = Path.GetFullPath(contentFolder);
            _patcherFile = patcherFile;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private string PatcherPath => "patcher/" + Path.GetFileName(_patcherFile);

        public static void Main(string[] args)
        {
            var port = args.Length > 2 ? int.Parse(args[2]) : 8080;
            using var server = new PatchServer(args[0], args[1], port);
            Console.WriteLine($"Serving {server._contentFolder} and offering {args[1]} on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath.TrimStart('/');
            Console.WriteLine($"{request.HttpMethod} {path}");
            try
            {
                byte[] body;
                if (path == "update")
                    body = Json(new { filehash = Sha1(_patcherFile), filename = PatcherPath });
                else if (path == PatcherPath)
                    body = File.ReadAllBytes(_patcherFile);
                else if (path.StartsWith("list/"))
                    body = Json(new { FileList = List(EndpointFolder(path)) });
                else if (path.StartsWith("archive/") && request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                    var fileList = _json.Deserialize<ArchiveRequest>(reader.ReadToEnd()).FileList;
                    Console.WriteLine($"  requested: {string.Join(", ", fileList)}");
                    body = Archive(EndpointFolder(path), fileList);
                    response.ContentType = "application/zip";
                }
                else
                {
                    response.StatusCode = 404;
                    body = new byte[0];
                }

                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine($"  failed: {e.Message}");
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private string EndpointFolder(string path)
        {
            return Path.Combine(_contentFolder, path.Substring(path.IndexOf('/') + 1));
        }

        private byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(_json.Serialize(value));
        }

        private static IEnumerable<object> List(string folder)
        {
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(file => new
            {
                FileName = file.Substring(folder.Length + 1).Replace('\\', '/'),
                Hash = Sha1(file),
                Size = new FileInfo(file).Length,
                CompressedSize = CompressedSize(file)
            });
        }

        private static byte[] Archive(string folder, IEnumerable<string> fileNames)
        {
            using var zipStream = new MemoryStream();
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                foreach (var fileName in fileNames)
                {
                    using var file = File.OpenRead(Path.Combine(folder, fileName));
                    using var entry = zip.CreateEntry(fileName).Open();
                    file.CopyTo(entry);
                }
            }

            return zipStream.ToArray();
        }

        private static string Sha1(string file)
        {
            using var sha1 = SHA1.Create();
            using var stream = File.OpenRead(file);
            return string.Concat(sha1.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        private static long CompressedSize(string file)
        {
            using var compressed = new MemoryStream();
            using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal))
            using (var stream = File.OpenRead(file))
                stream.CopyTo(deflate);
            return compressed.ToArray().Length;
        }

        public class ArchiveRequest
        {
            public List<string> FileList { get; set; }
        }
    }
}
