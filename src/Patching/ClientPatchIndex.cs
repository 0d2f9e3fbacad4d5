using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AoE3ImpModPatcher.Patching
{
    // The files of a PatchIndex that are missing locally or differ from the server's; sent to archive/<endpoint>.
    internal class ClientPatchIndex
    {
        public ClientPatchIndex(PatchIndex patchIndex, string localBasePath)
        {
            // The hashes are computed on the thread pool, so waiting here doesn't need the calling thread.
            var localHashes = Task.WhenAll(patchIndex.FileList.Select(file =>
            {
                var localFile = new FileInfo(Path.Combine(localBasePath, file.FileName));
                return localFile.Exists ? Crypto.GetSha1Hash(localFile) : Task.FromResult<string>(null);
            })).Result;

            var outdatedFiles = patchIndex.FileList.Where((file, i) => localHashes[i] != file.Hash).ToList();
            FileList = outdatedFiles.Select(file => file.FileName).ToList();
            UncompressedSize = outdatedFiles.Sum(file => file.Size);
            CompressedSize = outdatedFiles.Sum(file => file.CompressedSize);
        }

        public List<string> FileList { get; }
        public int Length => FileList.Count;
        public long UncompressedSize { get; }
        public long CompressedSize { get; }
    }
}
