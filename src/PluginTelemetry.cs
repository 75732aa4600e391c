using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace GarsaLor
{
    /// <summary>
    /// Local error log of the add-in, one JSON line per exception in DataFolder\logs. Called from
    /// catch blocks, so it never throws.
    /// </summary>
    internal static class PluginTelemetry
    {
        private static readonly object Sync = new object();

        internal static string FilePath => Path.Combine(AlredexSettings.DataFolder, "logs", "errors.jsonl");

        public static void ReportException(Exception ex, string area, string operation)
        {
            try
            {
                var entry = new
                {
                    utc = DateTime.UtcNow,
                    area = area ?? "",
                    operation = operation ?? "",
                    type = ex == null ? "" : ex.GetType().FullName,
                    message = ex == null ? "" : ex.Message,
                    stack = ex == null ? "" : ex.ToString()
                };
                var line = JsonConvert.SerializeObject(entry, Formatting.None);
                lock (Sync)
                {
                    string folder = Path.GetDirectoryName(FilePath);
                    Directory.CreateDirectory(folder);
                    var info = new FileInfo(FilePath);
                    // Same rotation as the agent's log: past 2 MiB the file becomes the single previous one.
                    if (info.Exists && info.Length >= 2L * 1024L * 1024L)
                    {
                        var previous = Path.Combine(folder, "errors.previous.jsonl");
                        if (File.Exists(previous)) File.Delete(previous);
                        File.Move(FilePath, previous);
                    }
                    File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // El registro de errores nunca debe alterar el comportamiento de SolidWorks.
            }
        }
    }
}
