/*
 * Keeps downloaded Go runtime, executor and agent build binaries on disk under the application
 * base folder, each kind with its own store folder and a JSON manifest of OS, architecture and
 * file path. Init reads the runtime and executor manifests lazily on first use, while the agent
 * build list starts empty in memory and is only written out. Executor and agent entries change
 * under executorLock. A new executor checksum beyond a platform's variant count, or a new agent
 * version for a triple, drops older entries, and the first access after 48 hours clears both
 * stores. A separate in-memory map holds JsonElement version details by key.
 */
using DiscoveryService.Utils;
using Newtonsoft.Json;
using System.Text.Json;

namespace DiscoveryService.Services
{
    public class LocalFileStoreService
    {
        /// <summary>
        /// Null until first use; null is the signal for Init, or for agentBuilds the find and
        /// update methods, to load or create the list.
        /// </summary>
        List<GoRuntime>? goRuntimes;
        List<GoExecutor>? goExecutors;
        List<AgentBuild>? agentBuilds;

        // Executor builds kept per platform before a build outside them purges the platform:
        // two on Windows, one elsewhere.
        private const int WINDOWS_EXECUTOR_VARIANTS = 2;
        private const int DEFAULT_EXECUTOR_VARIANTS = 1;

        // Once this long has passed since the last purge, all binary stores are
        // cleared on the next access.
        private static readonly TimeSpan STORE_LIFETIME = TimeSpan.FromHours(48);

        /// <summary>
        /// Version details live only in memory and are not guarded by executorLock.
        /// </summary>
        Dictionary<string, JsonElement> versionDetails = new Dictionary<string, JsonElement>();

        /// <summary>
        /// Guards goExecutors, agentBuilds and lastPurgeUtc. C# lock is reentrant, so
        /// ExpireStoresIfDue can call PurgeAllStores while already holding it.
        /// </summary>
        private readonly object executorLock = new object();
        /// <summary>
        /// Starts at construction, so the first expiry falls 48 hours after the service is created;
        /// PurgeAllStores resets it.
        /// </summary>
        private DateTime lastPurgeUtc = DateTime.UtcNow;

        public LocalFileStoreService()
        {

        }

        /// <summary>
        /// Every store path is under AppDomain.CurrentDomain.BaseDirectory, not the data folder,
        /// and is built anew on each read.
        /// </summary>
        private string GORUNTIME_FILEPATH
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoRuntime.json"); }
        }

        private string GORUNTIME_STORE
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoRuntime"); }
        }


        private string GOEXECUTOR_FILEPATH
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoExecutor.json"); }
        }

        private string GOEXECUTOR_STORE
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoExecutor"); }
        }

        private string AGENTBUILD_FILEPATH
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentBuild.json"); }
        }

        private string AGENTBUILD_STORE
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentBuild"); }
        }

        // Deletes the stored executor and agent builds with their manifests, then
        // resets the in-memory lists.
        public void PurgeAllStores()
        {
            lock (executorLock)
            {
                // The GoRuntime store and manifest stay in place; only executor and agent builds
                // are cleared. Entries that could not be removed are still dropped from the lists,
                // so nothing refers to such leftovers afterwards.
                ClearStoreDirectory(GOEXECUTOR_STORE);
                ClearStoreDirectory(AGENTBUILD_STORE);
                DeleteStoreFile(GOEXECUTOR_FILEPATH);
                DeleteStoreFile(AGENTBUILD_FILEPATH);

                goExecutors = new List<GoExecutor>();
                agentBuilds = new List<AgentBuild>();
                lastPurgeUtc = DateTime.UtcNow;

                Shared.Logger?.Info("Poller binary stores cleared (executor + agent build).");
            }
        }

        // Time-driven counterpart to the signature-driven PurgePlatform: once the
        // stores have outlived their lifetime everything is dropped, bounding the
        // binaries kept for operating systems that never report a new version.
        private void ExpireStoresIfDue()
        {
            lock (executorLock)
            {
                // Example: with lastPurgeUtc 47 hours ago this returns at once; at 48 hours or
                // more both stores are purged and the clock restarts.
                if (DateTime.UtcNow - lastPurgeUtc < STORE_LIFETIME) return;

                Shared.Logger?.Info($"Poller binary stores reached the {STORE_LIFETIME.TotalHours:F0}h lifetime - clearing.");
                PurgeAllStores();
            }
        }

        // Empties a binary store entry by entry, so entries still in use are skipped
        // and logged; the root itself is removed only when nothing was skipped.
        private void ClearStoreDirectory(string root)
        {
            try
            {
                if (!Directory.Exists(root)) return;

                int skipped = 0;

                foreach (string dir in Directory.GetDirectories(root))
                {
                    try { Directory.Delete(dir, true); }
                    catch (Exception ex)
                    {
                        skipped++;
                        Shared.Logger?.Error($"Could not clear poller store directory {dir}. {ex.Message}");
                    }
                }

                foreach (string file in Directory.GetFiles(root))
                {
                    try { File.Delete(file); }
                    catch (Exception ex)
                    {
                        skipped++;
                        Shared.Logger?.Error($"Could not delete {file} from poller store. {ex.Message}");
                    }
                }

                if (skipped == 0)
                {
                    // A failure to remove the root is ignored; the next write reuses an existing
                    // root, since CreateDirectory accepts a folder that already exists.
                    try { Directory.Delete(root, true); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-entry loops, such as a failure to list the root, are
                // logged and the method returns without throwing.
                Shared.Logger?.Error($"Could not clear poller store at {root}. {ex.Message}");
            }
        }

        /// <summary>
        /// A missing manifest is not an error. A failed delete is logged rather than thrown, so the
        /// purge goes on to reset the lists.
        /// </summary>
        private void DeleteStoreFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Shared.Logger?.Error($"Could not delete poller store manifest {path}. {ex.Message}");
            }
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison; two nulls count as equal, while null and an empty
        /// string do not.
        /// </summary>
        private static bool SameToken(string? a, string? b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // Makes a server-supplied string safe to use as one path segment. The values
        // (version numbers, file names, architecture names) come from the discovery
        // server - a hostile or corrupt one could otherwise smuggle in ".." or a
        // rooted path and escape the store directory.
        private static string SafeSegment(string? value)
        {
            // Null or empty becomes a single underscore, so Path.Combine never receives an empty
            // segment.
            if (string.IsNullOrEmpty(value)) return "_";

            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // Only ASCII letters, digits, dot, dash and underscore survive. Every other
                // character, including both slash kinds, the colon and non-ASCII letters, becomes
                // an underscore.
                bool keep = (c >= 'a' && c <= 'z')
                        || (c >= 'A' && c <= 'Z')
                        || (c >= '0' && c <= '9')
                        || c == '.' || c == '-' || c == '_';
                if (!keep) chars[i] = '_';
            }

            // Trimming dots removes leading and trailing ones, so a segment cannot be . or ... For
            // example, ../x becomes .._x and then _x, and a name of only dots becomes empty and
            // falls back to _.
            string safe = new string(chars).Trim('.');
            return string.IsNullOrEmpty(safe) ? "_" : safe;
        }

        /// <summary>
        /// Loads each list once, only while it is still null, under executorLock. The executor list
        /// is cleaned after loading, and the cleaned list is what SweepOrphanedExecutorDirs
        /// compares the disk against, so the on-disk builds of dropped entries are deleted.
        /// </summary>
        void Init()
        {
            lock (executorLock)
            {

                if (goRuntimes == null)
                {
                    if (File.Exists(GORUNTIME_FILEPATH))
                    {
                        string jsonstring = File.ReadAllText(GORUNTIME_FILEPATH);
                        goRuntimes = JsonConvert.DeserializeObject<List<GoRuntime>>(jsonstring);
                    }
                    else
                    {
                        goRuntimes = new List<GoRuntime>();
                    }
                }

                if (goExecutors == null)
                {
                    if (File.Exists(GOEXECUTOR_FILEPATH))
                    {
                        string jsonstring = File.ReadAllText(GOEXECUTOR_FILEPATH);
                        goExecutors = JsonConvert.DeserializeObject<List<GoExecutor>>(jsonstring);
                    }
                    else
                    {
                        goExecutors = new List<GoExecutor>();
                    }

                    // Drop incomplete entries and collapse duplicate (os, arch, checksum)
                    // entries, keeping the last one of each.
                    int rawCount = goExecutors.Count;
                    // Example: entries windows/amd64/AB12 and Windows/AMD64/ab12 share the key
                    // windows|amd64|ab12, so only one remains. The manifest file is not rewritten
                    // here; the compacted list reaches disk on the next PersistExecutors.
                    goExecutors = goExecutors
                        .Where(oe => oe != null && oe.OS != null && oe.Arch != null && !string.IsNullOrEmpty(oe.FileCheckSum))
                        .GroupBy(oe => $"{oe.OS.ToLower()}|{oe.Arch.ToLower()}|{oe.FileCheckSum.ToLower()}")
                        .Select(g => g.Last())
                        .ToList();

                    if (goExecutors.Count != rawCount)
                    {
                        Shared.Logger?.Info($"Compacted GoExecutor manifest from {rawCount} to {goExecutors.Count} entries in memory.");
                    }

                    SweepOrphanedExecutorDirs();
                }
            }
        }

        /// <summary>
        /// Returns a new list of matching runtime entries, with OS and architecture compared after
        /// lower-casing both sides.
        /// </summary>
        public List<GoRuntime> GoRuntimes(string os, string arch)
        {
            if (goRuntimes == null || goRuntimes == null)
            {
                Init();
            }

            return goRuntimes.FindAll(oe => oe.OS.ToLower() == os.ToLower() && oe.Arch.ToLower() == arch.ToLower());
        }

        /// <summary>
        /// FindAll returns a new list, so callers can iterate it outside the lock, though its
        /// entries are the shared objects.
        /// </summary>
        public List<GoExecutor> GoExecutors(string os, string arch)
        {
            lock (executorLock)
            {
                if (goExecutors == null)
                {
                    Init();
                }

                return goExecutors.FindAll(oe => oe.OS.ToLower() == os.ToLower() && oe.Arch.ToLower() == arch.ToLower());
            }
        }

        /// <summary>
        /// Only the in-memory entries go. The binaries stay on disk and the manifest keeps them
        /// until the next PersistExecutors writes the list; after that, the sweep at the next start
        /// deletes their folders.
        /// </summary>
        public void DeleteGoExecutors(string os, string arch)
        {
            lock (executorLock)
            {
                if (goExecutors == null)
                {
                    Init();
                }

                goExecutors.RemoveAll(oe => oe.OS.ToLower() == os.ToLower() && oe.Arch.ToLower() == arch.ToLower());
            }
        }

        /// <summary>
        /// Writes the file to GoRuntime/{os}/{arch}/{filename}, overwriting any file of that name,
        /// then appends an entry and rewrites GoRuntime.json with the whole list. Runtimes are not
        /// touched by expiry or PurgeAllStores.
        /// </summary>
        public void UpdateRuntime(string os, string arch, string filename, byte[] filedata)
        {
            if (goRuntimes == null)
            {
                Init();
            }

            string path = Path.Combine(this.GORUNTIME_STORE, SafeSegment(os), SafeSegment(arch), SafeSegment(filename));

            goRuntimes.Add(new GoRuntime() { OS = os, Arch = arch, FilePath = path });

            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            using (var fs = new BinaryWriter(File.Open(path, FileMode.Create)))
            {
                fs.Write(filedata);
                fs.Close();
            }
            Shared.Logger.Info("Runtime file saved at " + path);

            File.WriteAllText(GORUNTIME_FILEPATH, JsonConvert.SerializeObject(goRuntimes));
        }

        public GoExecutor? FindExecutor(string os, string arch, string checksum)
        {
            // An empty checksum returns null before the expiry check runs.
            if (string.IsNullOrEmpty(checksum)) return null;

            // Runs before the lock is taken; a due expiry empties the list, so the lookup below
            // then misses.
            ExpireStoresIfDue();

            lock (executorLock)
            {
                if (goExecutors == null)
                {
                    Init();
                }

                GoExecutor? executor = goExecutors.Find(oe => oe.OS.ToLower() == os.ToLower()
                                        && oe.Arch.ToLower() == arch.ToLower()
                                        && string.Equals(oe.FileCheckSum, checksum, StringComparison.OrdinalIgnoreCase));

                if (executor == null) return null;

                // Only hand back an entry whose binary still exists on disk.
                if (!File.Exists(executor.FilePath))
                {
                    // The entry for the missing binary is removed and the manifest rewritten at
                    // once, so later lookups and the next start no longer see it.
                    goExecutors.Remove(executor);
                    PersistExecutors();
                    return null;
                }

                return executor;
            }
        }

        /// <summary>
        /// Example: windows, Windows or WINDOWS give 2, while linux gives 1.
        /// </summary>
        private static int VariantCapacity(string os)
        {
            return string.Equals(os, "windows", StringComparison.OrdinalIgnoreCase) ? WINDOWS_EXECUTOR_VARIANTS : DEFAULT_EXECUTOR_VARIANTS;
        }

        // Drops every stored executor entry for a platform. The files stay on disk
        // and are removed by SweepOrphanedExecutorDirs on the next start.
        private void PurgePlatform(string os)
        {
            // Matches on OS only, so every architecture of the platform goes; for example, a new
            // Windows build removes both the amd64 and arm64 entries. The caller holds
            // executorLock and has already loaded goExecutors.
            int removed = goExecutors.RemoveAll(oe => oe.OS != null && oe.OS.ToLower() == os.ToLower());

            Shared.Logger?.Info($"New executor build detected for {os} - dropped {removed} stale cache entr(ies); " +
                                $"their files are swept on next start.");
        }

        // Executor binaries live in per-build directories under
        // {os}/{arch}/{checksum}/{name}. Every checksum directory that no manifest
        // entry points at is deleted. Caller holds executorLock.
        private void SweepOrphanedExecutorDirs()
        {
            try
            {
                if (!Directory.Exists(GOEXECUTOR_STORE)) return;

                // Holds the full paths of the checksum folders that manifest entries point into;
                // lookups ignore case.
                var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in goExecutors)
                {
                    string? dir = Path.GetDirectoryName(e.FilePath);
                    if (!string.IsNullOrEmpty(dir)) keep.Add(Path.GetFullPath(dir));
                }

                int swept = 0;

                // Only folders exactly three levels deep are considered. Files at any level, and
                // the os or arch folders themselves, are left in place even when empty.
                foreach (string osDir in Directory.GetDirectories(GOEXECUTOR_STORE))
                {
                    foreach (string archDir in Directory.GetDirectories(osDir))
                    {
                        foreach (string checksumDir in Directory.GetDirectories(archDir))
                        {
                            if (!keep.Contains(Path.GetFullPath(checksumDir)))
                            {
                                try
                                {
                                    Directory.Delete(checksumDir, true);
                                    swept++;
                                }
                                catch (Exception ex)
                                {
                                    Shared.Logger?.Error($"Could not sweep orphaned executor dir {checksumDir}. {ex.Message}");
                                }
                            }
                        }
                    }
                }

                if (swept > 0)
                {
                    Shared.Logger?.Info($"Swept {swept} orphaned executor build(s) from the poller store.");
                }
            }
            catch (Exception ex)
            {
                Shared.Logger?.Error($"Executor store sweep failed. {ex.Message}");
            }
        }

        /// <summary>
        /// Stores an executor build and returns its content checksum. Example on Windows with
        /// entries amd64 A and arm64 B: a new amd64 build C is unknown and 2 entries meet the
        /// capacity of 2, so both go and only C remains. An arm64 build D then finds 1 entry, below
        /// 2, and is simply added. On Linux with entry A, any new checksum purges A first.
        /// Re-sending a known checksum purges nothing; its file is overwritten and its entry
        /// replaced.
        /// </summary>
        public string UpdateExecutor(string os, string arch, string filename, byte[] filedata)
        {
            // Builds are keyed by a checksum of their content, so two builds that
            // share a name and platform do not overwrite one another.
            string checksum = CryptoUtil.GetSHAChecksum(filedata);

            ExpireStoresIfDue();

            // Server-supplied strings (platform, architecture, file name) become
            // path segments; SafeSegment keeps them from escaping the store.
            string path = Path.Combine(GOEXECUTOR_STORE,
                                       SafeSegment(os),
                                       SafeSegment(arch),
                                       SafeSegment(checksum),
                                       SafeSegment(filename));

            lock (executorLock)
            {
                if (goExecutors == null)
                {
                    Init();
                }

                // A build that falls outside the platform's known variants (the Windows
                // amd64/arm64 pair, or a single binary elsewhere) means a new version has
                // rolled out - anything cached for that platform is stale, so drop it
                // rather than letting it be served again.
                var whatsCached = goExecutors.FindAll(oe => oe.OS != null && oe.Arch != null
                                          && oe.OS.ToLower() == os.ToLower());

                bool knownBuild = whatsCached.Exists(oe => string.Equals(oe.FileCheckSum, checksum, StringComparison.OrdinalIgnoreCase));

                // The count covers all architectures of the OS, not only arch.
                if (!knownBuild && whatsCached.Count >= VariantCapacity(os))
                {
                    PurgePlatform(os);
                }

                // If the write below throws, a purge already done stays in memory only; the
                // manifest changes on the next successful persist.
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                using (var fs = new BinaryWriter(File.Open(path, FileMode.Create)))
                {
                    fs.Write(filedata);
                    fs.Close();
                }
                Shared.Logger.Info("Executor file saved at " + path);

                // Removing the same os, arch and checksum before adding keeps one entry per build,
                // so repeated uploads do not grow the manifest.
                goExecutors.RemoveAll(oe => oe.OS.ToLower() == os.ToLower()
                            && oe.Arch.ToLower() == arch.ToLower()
                            && string.Equals(oe.FileCheckSum, checksum, StringComparison.OrdinalIgnoreCase));

                goExecutors.Add(new GoExecutor() { OS = os, Arch = arch, FilePath = path, FileCheckSum = checksum });

                PersistExecutors();
            }

            return checksum;
        }

        /// <summary>
        /// Rewrites the whole GoExecutor.json from the in-memory list; callers hold executorLock.
        /// </summary>
        private void PersistExecutors()
        {
            File.WriteAllText(GOEXECUTOR_FILEPATH, JsonConvert.SerializeObject(goExecutors));
        }

        /// <summary>
        /// Matches all four tokens through SameToken, so case is ignored and a null token matches
        /// only a null stored value. A null or empty version returns null before the expiry check.
        /// </summary>
        public AgentBuild? FindAgentBuild(string? os, string? arch, string? agentType, string? version)
        {
            if (string.IsNullOrEmpty(version)) return null;

            ExpireStoresIfDue();

            lock (executorLock)
            {
                // The list is created empty here rather than loaded from AgentBuild.json, so a new
                // process finds only builds stored since it started.
                if (agentBuilds == null)
                {
                    agentBuilds = new List<AgentBuild>();
                }

                AgentBuild? build = agentBuilds.Find(ab => SameToken(ab.OS, os)
                                        && SameToken(ab.Arch, arch)
                                        && SameToken(ab.AgentType, agentType)
                                        && SameToken(ab.Version, version));

                if (build == null) return null;

                // Only hand back an entry whose binary still exists on disk.
                if (!File.Exists(build.FilePath))
                {
                    agentBuilds.Remove(build);
                    PersistAgentBuilds();
                    return null;
                }

                return build;
            }
        }

        // Agent builds are keyed by version. Storing a version for an
        // (os, arch, agent type) drops the entries cached for any other version.
        public void UpdateAgentBuild(string? os, string? arch, string? agentType, string? version, string? filename, byte[] filedata)
        {
            // A null or empty version stores nothing and writes no file.
            if (string.IsNullOrEmpty(version)) return;

            ExpireStoresIfDue();

            // The path is AgentBuild/{os}/{arch}/{agentType}/{version}/{filename}, with each
            // segment passed through SafeSegment.
            string path = Path.Combine(AGENTBUILD_STORE, SafeSegment(os), SafeSegment(arch), SafeSegment(agentType), SafeSegment(version), SafeSegment(filename));

            lock (executorLock)
            {
                if (agentBuilds == null)
                {
                    agentBuilds = new List<AgentBuild>();
                }

                // Example: with 1.0 cached for one os, arch and agent type and 1.1 now being
                // stored, the 1.0 entry is dropped, superseded is 1, and only 1.1 remains. Files
                // of dropped versions are not deleted here; they go when the store is cleared.
                int superseded = agentBuilds.RemoveAll(ab => SameToken(ab.OS, os)
                                    && SameToken(ab.Arch, arch)
                                    && SameToken(ab.AgentType, agentType)
                                    && !SameToken(ab.Version, version));

                if (superseded > 0)
                {
                    Shared.Logger?.Info($"Agent build rolled to {version} for {os}/{arch}/{agentType} - dropped {superseded} superseded cache entr(ies).");
                }

                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                using (var fs = new BinaryWriter(File.Open(path, FileMode.Create)))
                {
                    fs.Write(filedata);
                    fs.Close();
                }

                Shared.Logger?.Info("Agent build file saved at " + path);

                // Replaces any entry for the same version, so storing it again leaves one entry
                // pointing at the rewritten file.
                agentBuilds.RemoveAll(ab => SameToken(ab.OS, os)
                            && SameToken(ab.Arch, arch)
                            && SameToken(ab.AgentType, agentType)
                            && SameToken(ab.Version, version));

                agentBuilds.Add(new AgentBuild() { OS = os, Arch = arch, AgentType = agentType, Version = version, FilePath = path });

                PersistAgentBuilds();
            }
        }

        private void PersistAgentBuilds()
        {
            File.WriteAllText(AGENTBUILD_FILEPATH, JsonConvert.SerializeObject(agentBuilds));
        }

        /// <summary>
        /// Adds the value or overwrites it, so a second call with the same key replaces the first.
        /// </summary>
        public void AddVersionDetails(string key, JsonElement val)
        {
            if (versionDetails.ContainsKey(key))
            {
                versionDetails[key] = val;
            }
            else
            {
                versionDetails.TryAdd(key, val);
            }
        }

        /// <summary>
        /// A missing key yields default(JsonElement), whose ValueKind is Undefined, rather than
        /// throwing.
        /// </summary>
        public JsonElement GetVersionDetails(string key)
        {
            JsonElement val;
            versionDetails.TryGetValue(key, out val);

            return val;
        }

        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
        public void ClearVersionDetails(string key)
        {
            versionDetails.Remove(key);
        }

    }

    /// <summary>
    /// Manifest entry of GoRuntime.json; UpdateRuntime fills OS, Arch and FilePath.
    /// </summary>
    public class GoRuntime
    {
        public string? Version { get; set; }
        public string? OS { get; set; }
        public string? Arch { get; set; }
        public string? FilePath { get; set; }
    }

    /// <summary>
    /// Manifest entry of GoExecutor.json. FilePath ends in {os}/{arch}/{checksum}/{name}, and the
    /// sweep keeps the parent folder of each one.
    /// </summary>
    public class GoExecutor
    {
        public string? FileCheckSum { get; set; }
        public string? OS { get; set; }
        public string? Arch { get; set; }
        public string? FilePath { get; set; }
    }

    /// <summary>
    /// Manifest entry of AgentBuild.json, matched on its first four fields without regard to case.
    /// </summary>
    public class AgentBuild
    {
        public string? OS { get; set; }
        public string? Arch { get; set; }
        public string? AgentType { get; set; }
        public string? Version { get; set; }
        public string? FilePath { get; set; }
    }
}
