/*
 * Upgrades the poller in place when the server offers a newer build. Execute asks the server for
 * the build version and compares it with the configured poller version. If the offered build is
 * newer, it downloads the build, copies the working directory into a fresh backup folder and
 * writes an upgrade.json describing a silent msiexec install. It then waits for the Go discovery
 * process to stop, runs the updater from the backup folder and blocks until the updater exits.
 * Server calls go through new RestService instances, progress is recorded in the passed
 * AutoUpgradeStatus (whose status setter saves it to disk), and any exception stops the run and is
 * only logged.
 */
using DiscoveryService.DTO;
using DiscoveryService.Operations;
using DiscoveryService.Utils;
using Newtonsoft.Json;
using System.Diagnostics;

namespace DiscoveryService.Services
{
    public class AutoUpgradeService
    {
        public void Execute(Configuration config, AutoUpgradeStatus upgradeStatus)
        {
            try
            {
                // If the version request fails, GetBuildVersion returns 0.0.0, so nothing is
                // downloaded unless the configured version is below that. A configured version
                // that Version cannot parse throws and lands in the catch below.
                if (IsUpgradable(config, GetBuildVersion(config, upgradeStatus)))
                {
                    string downloadedFile = DownloadBuild(config);
                    Shared.Logger.Info($"Downloaded build at {downloadedFile}.");

                    CreateBackup();
                    // The installer is looked for under the backup folder by the downloaded file's
                    // name. The upgrade therefore continues only when CreateBackup's copy of the
                    // working directory brought that file along; otherwise Execute ends after the
                    // download log.
                    string releaseOutputDir = Path.Combine(Shared.DATADIR, "backup", Path.GetFileName(downloadedFile));
                    if (!string.IsNullOrEmpty(releaseOutputDir) && File.Exists(releaseOutputDir))
                    {
                        // The in-memory status changes only once the server accepts the update,
                        // and the status setter then writes CMD_{commandID}.json.
                        if (UpdateCommandStatus(config, upgradeStatus.commandID, "in_progress"))
                        {
                            upgradeStatus.status = "in_progress";
                        }

                        List<Executable> executables = new List<Executable>();

                        Executable exe = new Executable();
                        exe.app = "msiexec.exe";
                        // Example: for an https server URL on port 8443 with SecureAuth set, the
                        // tail is URL= plus the host, PROTOCOLS=https, PORT=8443 and AUTH= plus
                        // the secret, each piece with its own leading space.
                        exe.args = $"/i \"{releaseOutputDir}\" /qn {GetURLArgs(config.ServerURL)} {GetAuthArg(config)}";
                        executables.Add(exe);

                        // upgrade.json holds a one-element array of app and args objects and is
                        // handed to the updater with -j.
                        string jsonString = JsonConvert.SerializeObject(executables);
                        string jsonFile = Path.Combine(Shared.DATADIR, "backup", "upgrade.json");
                        using (StreamWriter outputFile = new StreamWriter(jsonFile))
                        {
                            outputFile.Write(jsonString);
                            outputFile.Flush();
                            outputFile.Close();
                        }
                        // The auth value sits inside the msiexec arguments, so it is replaced by
                        // asterisks before the JSON is logged.
                        string loggedJson = string.IsNullOrEmpty(config.SecureAuth) ? jsonString : jsonString.Replace(config.SecureAuth, "****");
                        Shared.Logger.Info($"Json Data : {loggedJson}.");

                        // The install does not start while the Go discovery process id is still
                        // positive.
                        WaitDiscoveryRunning();
                        string output = "";
                        RunProcess(Path.Combine(Shared.DATADIR, "backup", "updater", "ZenrerixUpdater.exe") ?? "", $"-j \"{jsonFile}\" -u \"{releaseOutputDir}\"", ref output);
                    }
                }
            }
            catch(Exception ex)
            {
                Shared.Logger.Error($"Error while upgrade : {ex.Message}.");
            } 
        }

        /// <summary>
        /// Builds the msiexec URL, PROTOCOLS and PORT properties, leaving PORT out for the scheme's
        /// default port. Uri reports 443 for an https URL with no explicit port, so no PORT is
        /// added; http on 8080 adds PORT=8080. A relative or malformed serverurl makes new Uri
        /// throw.
        /// </summary>
        private string GetURLArgs(string serverurl)
        {
            string urlarg = "";
            Uri uri = new Uri(serverurl);
            if (!string.IsNullOrEmpty(uri.Host))
            {
                urlarg = urlarg + " URL=" + uri.Host;
            }

            urlarg = urlarg + " PROTOCOLS=" + uri.Scheme;

            if((uri.Port == 80 && uri.Scheme == "http") || (uri.Port == 443 && uri.Scheme == "https"))
            {
              Shared.Logger.Info($"Standard port {uri.Port} and scheme {uri.Scheme}.");
            }
            else
            {
                urlarg = urlarg + $" PORT={uri.Port}";
            }

            return urlarg;
        }

        /// <summary>
        /// An empty SecureAuth yields an empty string, so no AUTH property reaches msiexec.
        /// </summary>
        private string GetAuthArg(Configuration config)
        {
            string auth = "";
            if (!string.IsNullOrEmpty(config.SecureAuth))
            {
                auth = auth + " AUTH=" + config.SecureAuth;
            }

            return auth;
        }

        /// <summary>
        /// Every failure, including a null detail or a REST error, is swallowed and yields 0.0.0,
        /// and a blank or whitespace version also keeps 0.0.0. Only an accepted version is recorded
        /// through UpdateBuildVersion, which saves the status file.
        /// </summary>
        private string GetBuildVersion(Configuration config, AutoUpgradeStatus upgradeStatus)
        {
            string buildVersion = "0.0.0";
            try
            {
                RestService rs = new RestService();
                PollerBuildVersionDetail detail = rs.GetPollerBuildVersion(config);
                if (!string.IsNullOrEmpty(detail.version))
                {
                    string version = detail.version;
                    if (!string.IsNullOrEmpty(version.Trim()))
                    {
                        buildVersion = version;
                        upgradeStatus.UpdateBuildVersion(version);
                    }
                }
            }
            catch
            {

            }
            return buildVersion;
        }

        /// <summary>
        /// Starts the process with both streams redirected and reads standard output to its end
        /// before WaitForExit, so the call blocks for the whole run and then returns the exit code.
        /// </summary>
        private Int32 RunProcess(String exename, String argument, ref String output)
        {
            Shared.Logger.Info($"Run upgrade exe : {exename} args {argument}.");
            Int32 exitCode = -1;
            Process proc = new Process();
            proc.StartInfo.Verb = "runas";
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.FileName = exename;
            proc.StartInfo.Arguments = argument;
            proc.Start();
            // Both pipes are read while the updater runs, so neither can fill and block it.
            _ = proc.StandardError.ReadToEndAsync();
            output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            exitCode = proc.ExitCode;
            return exitCode;
        }

        /// <summary>
        /// Compares with System.Version, so the parts are numeric: 2.10.0 is newer than 2.9.0. Both
        /// strings need at least major.minor, or the constructor throws.
        /// </summary>
        private bool IsUpgradable(Configuration config, string version)
        {
            Version newversion = new Version(version);
            Version currentversion = new Version(config.PollerVersion);

            return newversion > currentversion;
        }

        /// <summary>
        /// Deletes any previous backup, including an old upgrade.json, and recreates the folder
        /// empty before copying the working directory into it. Folders named Logs, patchmirror,
        /// GoRuntime or runtime are skipped at every depth, matched by exact, case-sensitive name.
        /// </summary>
        private void CreateBackup()
        {
            string backuppath = Path.Combine(Shared.DATADIR, "backup");
            if(Directory.Exists(backuppath))
            {
                Directory.Delete(backuppath, true);
            }
            if(!Directory.Exists(backuppath))
            {
                Directory.CreateDirectory(backuppath);
            }
            DirectoryInfo diSource = new DirectoryInfo(Shared.CurrentWorkingDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(backuppath);
            CopyFilesRecursively(diSource, diTarget, new string []{"Logs", "patchmirror", "GoRuntime", "runtime"});
        }

        /// <summary>
        /// Recurses into subfolders first, creating each target folder, then copies the current
        /// folder's files. CopyTo does not overwrite, so a name already in the target would throw;
        /// the freshly emptied backup folder avoids that.
        /// </summary>
        void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target, string[] excludedDirectoryNames)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                if (!excludedDirectoryNames.Contains(dir.Name))
                {
                    CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name), excludedDirectoryNames);
                }
            }           

            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name));
            }
        }

        private string DownloadBuild(Configuration config)
        {
            RestService rs = new RestService();
            return rs.GetPollerBuild(config);
        }

        private bool UpdateCommandStatus(Configuration config, int commandid, string commandstatus)
        {
            RestService rs = new RestService();
            return rs.UpdateCommandStatus(config, commandid, commandstatus);
        }

        /// <summary>
        /// The loop never changes the id, so it returns only when other code sets
        /// Shared.GoProcessID to zero or below.
        /// </summary>
        private void WaitDiscoveryRunning()
        {
            Shared.Logger.Info($"Checking Go discovery processid : {Shared.GoProcessID}.");
            while (Shared.GoProcessID > 0)
            {
                Thread.Sleep(10);
            }
            Shared.Logger.Info($"Go discovery processid : {Shared.GoProcessID}.");
        }
    }

    /// <summary>
    /// Serialized into upgrade.json as the app and args of one command line.
    /// </summary>
    class Executable
    {
        public string? app { get; set; }
        public string? args { get; set; }
    }

    /// <summary>
    /// Response shape for the build version request; only version is read here.
    /// </summary>
    class PollerBuildVersionDetail
    {
        public string? platform { get; set; }
        public string? version { get; set; }
    }
}
