using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AoE3ImpModPatcher
{
    // The AI scripts that the game folder offers: the .xs files directly in its AI3 folder, without extension.
    internal class AIOptions : List<string>
    {
        public AIOptions()
        {
            Refresh();
        }

        public void Refresh()
        {
            Clear();
            var aiFolder = new DirectoryInfo(Path.Combine(Application.StartupPath, "AI3"));
            if (aiFolder.Exists)
                AddRange(aiFolder.GetFiles("*.xs").Select(file => Path.GetFileNameWithoutExtension(file.Name)));
        }
    }
}
