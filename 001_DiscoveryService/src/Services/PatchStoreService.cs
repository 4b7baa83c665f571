using DiscoveryService.DTO;
using DiscoveryService.Operations;
using DiscoveryService.Utils;
using log4net;

namespace DiscoveryService.Services
{
    // Download per-platform patch XML archives from the server and stage the extracted
    // folders in a per-platform patch data location. On success each extracted folder fully
    // replaces (or, for platforms that share the generic "windows" folder, is merged into)
    // the live patch data folder; on a download or extraction failure the existing data is
    // left untouched. A failure on one platform does not stop the others.
    public class PatchStoreService
    {
        private readonly ILog _logger;
        private readonly RestService _rest;

        public PatchStoreService(ILog logger, RestService rest)
        {
            _rest = rest;
            _logger = logger;
        }

        /// <summary>
        /// Returns at once; the sync runs on a thread-pool task, and every per-platform exception
        /// is caught and logged. target.platforms maps a platform key to its folder name under
        /// PATCH_REPO_PATH.
        /// </summary>
        public void Execute(ResolveCommandTarget target)
        {
            Task.Run(() =>
            {
                _logger?.Info($"Patch sync started. -> {target.platforms}");

                Constants.TENANT = target.tenantIdentifier;
                bool genericWindowsSeen = false;

                // When both SUSE variants are requested, only unix_open_suse is synced.
                if (target.platforms.Keys.Contains("unix_suse") &&
                    target.platforms.Keys.Contains("unix_open_suse"))
                {
                    target.platforms.Remove("unix_suse");
                }

                // Removing keys inside this loop would throw on the next step, so the SUSE removal
                // happens before enumeration.
                foreach (string platform in target.platforms.Keys)
                {
                    // Staging sits under the same root as the live folders because Directory.Move,
                    // used by ReplaceDirectory, cannot move across volumes.
                    string staging = Path.Combine(Constants.PATCH_REPO_PATH, ".staging", target.platforms[platform]);
                    // Both keys land in the single "windows" folder. Which one replaces it and
                    // which one merges depends on their order in the dictionary.
                    bool isGenericWindows = platform == "windows" || platform == "third_party_application";
                    try
                    {
                        string zip = _rest.PatchSyncRequest(Shared.Configuration.ServerURL, platform);
                        if (string.IsNullOrEmpty(zip))
                        {
                            _logger?.Warn($"No patch file received from server for platform {platform}. Existing patch data retained.");
                            continue;
                        }

                        string outdir = isGenericWindows
                            ? Path.Combine(Constants.PATCH_REPO_PATH, "windows")
                            : Path.Combine(Constants.PATCH_REPO_PATH, target.platforms[platform]);

                        // Clears leftovers from an earlier interrupted run so they are not swapped
                        // in with the new files.
                        ResetDirectory(staging);

                        int exitCode = ProcessUtil.ExtractZip(zip, staging);
                        if (exitCode != 0)
                        {
                            _logger?.Error($"Extraction failed for platform {platform}. 7z exit code '{exitCode}'. Existing patch data retained.");
                            continue;
                        }

                        // A zero exit code with an empty folder would otherwise replace the live
                        // data with nothing.
                        if (!Directory.EnumerateFileSystemEntries(staging).Any())
                        {
                            _logger?.Error($"Extraction produced no files for platform {platform}. Existing patch data retained.");
                            continue;
                        }

                        // Only "windows" is flattened; the "third_party_application" staging goes
                        // in as extracted.
                        if (platform == "windows")
                        {
                            FlattenPatchXmlsTemp(staging);
                        }

                        // Example: with "windows" first and then "third_party_application", the
                        // first replaces the folder and the second copies over it, so both sets
                        // stay.
                        if (isGenericWindows && genericWindowsSeen)
                        {
                            MergeDirectory(staging, outdir);
                        }
                        else
                        {
                            ReplaceDirectory(staging, outdir);
                        }

                        // The archive is removed only after a successful swap or merge. A failure
                        // here is logged, and the sync still counts as done.
                        try { File.Delete(zip); }
                        catch (Exception ex) { _logger?.Warn($"Unable to remove staged archive {zip}. {ex.Message}"); }

                        _logger?.Info($"Patch sync done for platform {platform}.");
                    }
                    catch (Exception e)
                    {
                        _logger?.Error($"Error '{e.Message}' while patch sync for platform {platform}.");
                    }
                    finally
                    {
                        // Set whether the platform succeeded or failed: a later generic windows platform
                        // then merges into the shared folder instead of replacing the data kept there.
                        genericWindowsSeen |= isGenericWindows;
                        // After a replace, the staging folder has already been moved away and
                        // Exists is false. After a merge or a skipped platform, it is removed
                        // here.
                        try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                    }
                }
                _logger?.Info("Patch sync completed.");
            });
        }

        private static void ResetDirectory(string dir)
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
        }

        // Directory swap: move the live folder aside as "<outdir>.old", move the staging
        // folder into place, then remove the old folder.
        private static void ReplaceDirectory(string staging, string outdir)
        {
            // Directory.Move needs the parent of the destination to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(outdir));
            var old = outdir + ".old";
            // Directory.Move fails if the destination exists, so a leftover ".old" from an
            // interrupted run is cleared first.
            if (Directory.Exists(old)) Directory.Delete(old, true);
            if (Directory.Exists(outdir)) Directory.Move(outdir, old);
            // Between the previous move and this one, the live folder does not exist.
            Directory.Move(staging, outdir);
            if (Directory.Exists(old)) Directory.Delete(old, true);
        }

        // Used only for the generic "windows" folder when it is already populated: copy the
        // freshly staged files over the existing data, overwriting as needed.
        private static void MergeDirectory(string staging, string outdir)
        {
            // Only files are copied. Anything present only in outdir is kept, and empty staged
            // folders are not recreated.
            foreach (var file in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(outdir, Path.GetRelativePath(staging, file));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, true);
            }
        }

        // The Windows patchxmlstemp archive nests its xml files inside one folder; lift
        // them directly into the staging root before the swap.
        private void FlattenPatchXmlsTemp(string dir)
        {
            // Only top-level files are lifted, overwriting same-named ones; subfolders are dropped
            // along with the folder.
            var tempDir = Path.Combine(dir, "patchxmlstemp");
            if (!Directory.Exists(tempDir)) return;
            foreach (var file in Directory.GetFiles(tempDir))
            {
                try { File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true); }
                catch (Exception ex) { _logger?.Warn($"Unable to copy {file}. {ex.Message}"); }
            }
            // Runs even when some copies failed, so those files are removed with the folder.
            try { Directory.Delete(tempDir, true); }
            catch (Exception ex) { _logger?.Warn($"Unable to remove {tempDir}. {ex.Message}"); }
        }
    }
}
