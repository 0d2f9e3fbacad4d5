/*
 * Marks a file executable on macOS or Unix by starting /bin/chmod +x on it; on any other platform
 * it returns at once.
 */
using System;
using System.Diagnostics;

namespace AoE3ImpModPatcher.Helpers
{
    internal static class Chmod
    {
        public static void SetExecutable(string path)
        {
            if (Environment.OSVersion.Platform != PlatformID.MacOSX &&
                Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return;
            }

            // Escaping backslashes and double quotes keeps the path as one quoted argument; a null
            // path becomes an empty one.
            var escapedPath = (path ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            var processStartInfo = new ProcessStartInfo
            {
                FileName = "/bin/chmod",
                Arguments = $"+x \"{escapedPath}\"",
                CreateNoWindow = true
            };

            var process = new Process();
            process.StartInfo = processStartInfo;
            process.Start();
        }
    }
}
