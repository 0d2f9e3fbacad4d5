using System.Collections.Generic;

namespace AoE3ImpModPatcher.Patching
{
    // What the server lists for an endpoint (list/main, list/mygames).
    internal class PatchIndex
    {
        public List<PatchFile> FileList { get; set; } = new();
        public int Length => FileList.Count;

        internal class PatchFile
        {
            public string FileName { get; set; }
            public string Hash { get; set; }
            public long Size { get; set; }
            public long CompressedSize { get; set; }
        }
    }
}
