using System.IO;
using AoE3ImpModPatcher.Patching;
using Xunit;

namespace AoE3ImpModPatcher.Tests
{
    public class ClientPatchIndexTests
    {
        private const string Sha1OfAbc = "a9993e364706816aba3e25717850c26c9cd0d89d";

        [Fact]
        public void Holds_the_missing_and_differing_files_and_leaves_out_the_matching_ones()
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "AI3"));
            File.WriteAllText(Path.Combine(folder, "AI3", "matching.xs"), "abc");
            File.WriteAllText(Path.Combine(folder, "differing.txt"), "abd");
            var patchIndex = new PatchIndex();
            foreach (var name in new[] { "AI3/matching.xs", "differing.txt", "data/missing.xml" })
                patchIndex.FileList.Add(new PatchIndex.PatchFile { FileName = name, Hash = Sha1OfAbc, Size = 3, CompressedSize = 2 });

            var clientPatchIndex = new ClientPatchIndex(patchIndex, folder);
            Directory.Delete(folder, true);

            Assert.Equal(new[] { "differing.txt", "data/missing.xml" }, clientPatchIndex.FileList);
            Assert.Equal(2, clientPatchIndex.Length);
            Assert.Equal(6, clientPatchIndex.UncompressedSize);
            Assert.Equal(4, clientPatchIndex.CompressedSize);
        }
    }
}
