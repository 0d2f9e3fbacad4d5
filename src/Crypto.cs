using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace AoE3ImpModPatcher
{
    internal static class Crypto
    {
        public static Task<string> GetSha1Hash(FileInfo file)
        {
            return Task.Run(() =>
            {
                using var sha1 = SHA1.Create();
                using var stream = file.OpenRead();
                return BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            });
        }
    }
}
