/*
 * Downloads HTTP content into files or streams and deserializes JSON responses through the
 * HttpClient passed as the extension target. HandleRequestWithProgress streams a response body
 * through a caller-supplied buffer and reports the running byte count after each chunk is written.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

namespace AoE3ImpModPatcher.Extensions;

internal static class HttpClientExtension
{
    /// <summary>
    /// One serializer instance is shared by every GetJson call.
    /// </summary>
    private static readonly JavaScriptSerializer JavaScriptSerializer = new JavaScriptSerializer();

    internal record HttpClientRequestProgress
    {
        public long Downloaded { get; set; }
        public long ContentLength { get; set; }
    }

    public static async Task DownloadFile(this HttpClient client, string url, string localLocation)
    {
        using var localFileStream = File.Open(localLocation, FileMode.Create);
        using var downloadStream = await client.GetStreamAsync(url);

        await downloadStream.CopyToAsync(localFileStream);
    }

    public static async Task DownloadFileToFileStream(this HttpClient client, FileStream stream, string url)
    {
        using var downloadStream = await client.GetStreamAsync(url);

        await downloadStream.CopyToAsync(stream);
    }

    public static async Task<T> GetJson<T>(this HttpClient client, string url)
    {
        var data = await client.GetStringAsync(url);

        return JavaScriptSerializer.Deserialize<T>(data);
    }

    public static async Task HandleRequestWithProgress(this HttpClient client, HttpRequestMessage request, Stream stream, IProgress<HttpClientRequestProgress> progress, byte[] buffer)
    {
        // Truncates the target so it ends up holding only this response's bytes.
        stream.SetLength(0);

        // ResponseHeadersRead lets the call return once headers arrive, so the body can be read in
        // chunks instead of being buffered whole.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // ContentLength is 0 when the response carries no length header.
        var report = new HttpClientRequestProgress { ContentLength = response.Content.Headers.ContentLength ?? 0 };
        using var contentStream = await response.Content.ReadAsStreamAsync();

        // A read of 0 bytes marks the end of the body and stops the loop. For example, a
        // 10,000-byte body read with an 8,192-byte buffer reports 8,192 and then 10,000, if each
        // read fills the buffer.
        while (await contentStream.ReadAsync(buffer, 0, buffer.Length) is var read and > 0)
        {
            await stream.WriteAsync(buffer, 0, read);
            report.Downloaded += read;
            report.ContentLength = response.Content.Headers.ContentLength ?? 0;
            progress?.Report(report);
        }
    }
}
