using System;
using System.Net;

namespace AoE3ImpModPatcher
{
    internal class GZipWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            // A null from the base class passes the cast and reaches the null check below.
            HttpWebRequest httpWebRequest = (HttpWebRequest)base.GetWebRequest(address);
            if (httpWebRequest != null)
            {
                // Setting Proxy to null sends the request directly, without the system's default
                // proxy.
                httpWebRequest.Proxy = null;
                httpWebRequest.UserAgent = "AoE3 Improvement Mod Patcher";
                // Responses compressed with gzip or deflate are decompressed automatically, so
                // callers receive the plain bytes.
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                return httpWebRequest;
            }

            return null;
        }
    }
}
