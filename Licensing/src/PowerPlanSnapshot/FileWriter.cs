using System;
using System.IO;

namespace PowerPlanSnapshot
{
    internal static class FileWriter
    {
        /// <summary>
        /// Writes a unique temp file beside path and moves it over path, so a failed write leaves
        /// the earlier file whole.
        /// </summary>
        internal static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var tmp = path + ".tmp." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(tmp, text); File.Move(tmp, path, true); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
