/*
 * Retrying and best-effort file-system helpers: deleting one file with pauses between attempts,
 * building a directory path one backslash segment at a time, removing a directory tree depth
 * first, and copying a folder's top-level files. Delete and create errors are mostly logged to
 * Shared.Logger instead of thrown. Failed copies are retried once and then dropped without a log
 * entry.
 */
using log4net;
using System.Collections.Generic;
using System.Threading;

namespace DiscoveryService.Utils
{
    internal class IOUtil
    {
        /// <summary>
        /// Try to delete file upto retries
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="maxAttempt"></param>
        /// <returns></returns>
        internal static bool DeleteFile(string filePath, int maxAttempt = 3)
        {
            // Set return variable false.
            bool result = false;
            // Attempts left; zero or less returns false without trying. With 3, the file gets
            // three tries and a three-second pause after each failure, the last one included.
            int count = maxAttempt;
            while (true)
            {
                if (count <= 0)
                {
                    break;
                }

                try
                {
                    File.Delete(filePath);
                    // Zeroing count makes the next pass break, so a success ends the loop.
                    count = 0;
                    result = true;
                }
                catch (Exception e)
                {
                    count--;

                    // Sleep for 3 seconds
                    Thread.Sleep(TimeSpan.FromSeconds(3));

                    if (count == 0)
                    {
                        Shared.Logger.Error("Error while Deleting File. ", e);
                    }
                }
            }

            return result;
        }

        public static void CreateDirectoryIfNotExist(string directoryName)
        {
            // Ancestors are created first, and that step only logs its errors, so the check below
            // still tries the full path and any error there reaches the caller.
            PrepareDirectoryInChunk(directoryName);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
        }

        private static void CreateDirectoryIfNotExistLocal(string directoryName)
        {
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
        }

        private static void PrepareDirectoryInChunk(string directoryName)
        {
            try
            {
                // Splitting C:\a\b on backslashes gives C:, a and b, and the loop creates C:, C:\a
                // and C:\a\b in turn.
                var chunks = directoryName.Split(['\\'], StringSplitOptions.RemoveEmptyEntries);
                int chunksCount = chunks.Length;
                string prefixPath = string.Empty;
                if (chunksCount > 0)
                {
                    for (int i = 0; i < chunksCount; i++)
                    {
                        prefixPath += i == 0 ? chunks[i] : @"\" + chunks[i];
                        CreateDirectoryIfNotExistLocal(prefixPath);
                    }
                }
            }
            catch (Exception e)
            {
                Shared.Logger.Error("Error while Preparing Directory In Chunk : " + directoryName, e);
            }
        }

        /// <summary>
        /// Each recursion level catches its own errors, so a failed child is logged there and the
        /// parent goes on. The parent then also logs its own delete failing if anything was left
        /// inside.
        /// </summary>
        public static void DeleteDirectory(string directoryName)
        {
            try
            {
                // Delete all files first
                string[] files = Directory.GetFiles(directoryName, "*", SearchOption.TopDirectoryOnly);
                if (files?.Length > 0)
                {
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                }

                // and then subdirectories with recursive call
                var dirs = Directory.GetDirectories(directoryName, "*", SearchOption.TopDirectoryOnly);
                if (dirs?.Length > 0)
                {
                    foreach (var dir in dirs)
                    {
                        DeleteDirectory(dir);
                    }
                }

                // And finally delete root directory which passed in an argument
                Directory.Delete(directoryName);
            }
            catch (Exception e)
            {
                Shared.Logger.Error("Error while deleting Directory : " + directoryName, e);
            }
        }

        public static void DeleteDirectory(IEnumerable<string> directoryNames)
        {
            foreach (var directoryName in directoryNames)
            {
                DeleteDirectory(directoryName);
            }
        }

        public static void CopyFiles(string sourceDir, string destinationDir)
        {
            var files = Directory.GetFiles(sourceDir);
            foreach (var file in files)
            {
                // retries drops before each attempt and zero ends the loop, so 3 allows two copy
                // attempts per file, with no pause between them.
                int retries = 3;
                while (true)
                {
                    try
                    {
                        retries--;
                        if (retries == 0)
                        {
                            break;
                        }

                        // Copy runs without overwrite, so a name already in the destination fails
                        // both attempts and that file is skipped.
                        File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)));
                    }
                    catch
                    {
                        continue;
                    }

                    break;
                }
            }
        }
    }
}
