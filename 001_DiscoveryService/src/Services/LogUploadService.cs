/*
 * Execute reports progress through RestService and builds a zip of every file under the base
 * folder's Logs in the temp folder. It then uploads the zip and, in a finally block, tries to
 * delete it. A missing or empty Logs folder throws inside the try, so the command is reported as
 * failed, and an upload that returns false is reported as failed too.
 */
using System.IO.Compression;
using DiscoveryService.DTO;
using DiscoveryService.Operations;

namespace DiscoveryService.Services
{
    // Handles a log upload command: reports the run as in progress,
    // zips the poller's Logs tree, uploads it, and settles the command.
    internal static class LogUploadService
    {
        internal static void Execute(Configuration config, RestService restService, int commandId)
        {
            // The name depends only on the poller id, so a zip left from an earlier run is the
            // same file and gets replaced.
            string zipFilePath = Path.Combine(Path.GetTempPath(), $"poller_{Shared.PollerId}_logs.zip");

            try
            {
                restService.UpdateCommandStatus(config, commandId, "in_progress");

                CreateLogArchive(zipFilePath);

                bool uploaded = restService.UploadPollerLogs(config, zipFilePath);
                Shared.Logger.Info($"Poller log upload {(uploaded ? "succeeded" : "failed")}.");

                restService.UpdateCommandStatus(config, commandId, uploaded ? "success" : "failed");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Could not upload poller logs. {ex.Message}.");
                // If this status call throws as well, the exception leaves Execute, but the
                // finally block still removes the zip.
                restService.UpdateCommandStatus(config, commandId, "failed");
            }
            finally
            {
                try
                {
                    if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
                }
                catch (Exception ex)
                {
                    Shared.Logger.Error($"Could not delete {zipFilePath}. {ex.Message}.");
                }
            }
        }

        // Archives the poller's whole Logs tree. Every file is shared/read-write
        // so a log the poller still holds open can be included without skipping.
        private static void CreateLogArchive(string zipFilePath)
        {
            string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

            if (!Directory.Exists(logDir))
                throw new DirectoryNotFoundException($"No poller log folder at '{logDir}'.");

            var files = Directory.GetFiles(logDir, "*", SearchOption.AllDirectories);
            if (files.Length == 0)
                throw new FileNotFoundException($"No poller log files under '{logDir}'.");

            // ZipFile.Open in Create mode fails when the file already exists, so a leftover
            // archive is removed first.
            if (File.Exists(zipFilePath)) File.Delete(zipFilePath);

            using (ZipArchive archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Entry names are paths relative to Logs, so the subfolder layout is kept
                    // inside the archive.
                    using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    using (Stream zipEntry = archive.CreateEntry(GetRelativePath(logDir, file)).Open())
                    {
                        fileStream.CopyTo(zipEntry);
                    }
                }
            }
        }

        /// <summary>
        /// Example: for root Logs and file Logs/sub/app.log the result is sub/app.log, with the
        /// platform separator. A file outside the root, checked by a case-insensitive prefix test,
        /// falls back to its bare file name.
        /// </summary>
        private static string GetRelativePath(string root, string file)
        {
            string dir = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;

            return file.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ? file.Substring(dir.Length) : Path.GetFileName(file);
        }
    }
}
