/*
 * Extracts every entry of a zip archive under a base folder, copying each one through a shared
 * buffer and reporting progress after every chunk. A single report object accumulates the bytes
 * written against the summed uncompressed size of all entries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using AoE3ImpModPatcher.Helpers;

// ReSharper disable LoopCanBePartlyConvertedToQuery

namespace AoE3ImpModPatcher.Extensions;

internal static class ZipArchiveExtensions
{
    public static async Task ExtractWithProgress(this ZipArchive zipArchive, string localBasePath, IProgress<ZipArchiveProgress> progress, byte[] buffer)
    {
        var report = new ZipArchiveProgress
        {
            TotalBytes = zipArchive.Entries.Sum(entry => entry.Length)
        };

        foreach (var entry in zipArchive.Entries)
        {
            report.CurrentFilePath = entry.FullName;
            var extractFile = new FileInfo(Path.Combine(localBasePath, entry.FullName));
            // Skips entries whose resolved path does not begin with localBasePath, such as names
            // that climb out with "..".
            if (!extractFile.FullName.StartsWith(localBasePath, StringComparison.Ordinal))
                continue;

            extractFile.Directory?.Create(); // This will create directories as necessary
            // Clearing the read-only flag lets Create overwrite an existing file.
            if (extractFile.Exists)
                extractFile.IsReadOnly = false;
            using var entryStream = entry.Open();
            // Creation is wrapped in Retry.Do, given a 100 ms TimeSpan and a count of 100.
            using var fileStream = await Retry.Do(() => extractFile.Create(), TimeSpan.FromMilliseconds(100), 100);

            while (await entryStream.ReadAsync(buffer, 0, buffer.Length) is var read and > 0)
            {
                await fileStream.WriteAsync(buffer, 0, read);
                report.BytesExtracted += read;
                progress.Report(report);
            }
        }
    }
}

internal record ZipArchiveProgress
{
    internal string CurrentFilePath { get; set; }
    internal long BytesExtracted { get; set; }
    internal long TotalBytes { get; set; }
}
