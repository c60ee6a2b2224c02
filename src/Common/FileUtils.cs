using System;
using System.IO;

namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// Folders of the running program: its own folder and the log folder below it.
    /// </summary>
    public static class FileUtils
    {
        public static string AppDirectory { get; set; } = AppContext.BaseDirectory;

        public static string LogDirectory => Path.Combine(AppDirectory, "Logs");
    }
}
