/*
 * Runs external executables as child processes and reports exit codes, parsed output or logged
 * error lines. Most helpers build a Process with Shared.CurrentWorkingDirectory as its working
 * directory, start it, hand its error stream to the shared log handlers through
 * BeginErrorReadLine, and block until it exits. Two remote-oriented variants read standard output
 * line by line for a marker, "Response=>" or "Response :", to pull out a result string or integer
 * code. ExtractZip delegates to 7z. The instance StartProcess collects output, error and exit code
 * into a ProcessData. Exceptions are caught and become -1 or an empty string.
 */
using System;
using System.Diagnostics;
using DiscoveryService.DTO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace DiscoveryService.Utils
{
    class ProcessUtil
    {
        /// <summary>
        /// Returns the child's exit code, or -1 if configuring, starting or waiting throws. The
        /// remote AgentData is used only for its MachineName in log lines.
        /// </summary>
        internal static int StartProcess(string fileName, string argument, AgentData remote)
        {
            try
            {
                Shared.Logger.Debug("Starting Process in [" + remote.MachineName + "] with argument => " + argument);

                Process proc = new Process();
                proc.StartInfo.FileName = fileName;
                proc.StartInfo.Arguments = argument;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.WorkingDirectory = Shared.CurrentWorkingDirectory;
                proc.StartInfo.CreateNoWindow = true;
                proc.OutputDataReceived += Process_OutputDataReceived;
                proc.ErrorDataReceived += Process_ErrorDataReceived;

                proc.Start();
                // Starts asynchronous reading of the error stream, so each error line is passed to
                // Process_ErrorDataReceived and logged while this thread waits for exit.
                proc.BeginErrorReadLine();
                Shared.Logger.Debug($"Process Started in [{remote.MachineName}] with local Id: {proc.Id}");
                proc.WaitForExit();

                Shared.Logger.Debug($" Process ID : {proc.Id} \t Exit code : {proc.ExitCode}");
                return proc.ExitCode;
            }
            catch (Exception e)
            {
                Shared.Logger.Error("Error While starting Process: ", e);
                return -1;
            }
        }

        internal static string StartProcessRemComAndReadOutput(string fileName, string argument)
        {
            try
            {
                var output = string.Empty;
                // The argument is UTF-8 encoded and then Base64 encoded before it is passed to
                // ExecuteWMI.exe. For example, "ab" becomes "YWI=", which is then wrapped in
                // quotes.
                var data = Convert.ToBase64String(Encoding.UTF8.GetBytes(argument));
                Shared.Logger.Debug("Starting Process in  with argument => " + Convert.ToBase64String(Encoding.UTF8.GetBytes(argument)));

                Process proc = new Process();
                proc.StartInfo.FileName = "ExecuteWMI.exe";
                Shared.Logger.Debug("updated file Name => " + proc.StartInfo.FileName);
                proc.StartInfo.Arguments = "\"" + data + "\"";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.WorkingDirectory = Shared.CurrentWorkingDirectory;

                proc.Start();
                proc.BeginErrorReadLine();
                Shared.Logger.Debug($"Process Started in with local Id: {proc.Id}");


                // Reading until EndOfStream blocks until the child closes its output. A later
                // matching line overwrites an earlier one, so the last match is what the method
                // returns.
                while (!proc.StandardOutput.EndOfStream)
                {

                    string line = proc.StandardOutput.ReadLine();
                    if (line?.IndexOf("Response=>") != -1)
                    {
                        Shared.Logger.Debug("Found Response : " + line);
                        // Drops the first ten characters, which is the length of "Response=>". For
                        // example, "Response=>OK" yields "OK". If no line matches, the method
                        // returns the empty string.
                        output = line.Substring(10);
                    }
                }
                proc.WaitForExit();

                Shared.Logger.Debug($" Process ID : {proc.Id} \t Exit code : {proc.ExitCode}");
                return output;
            }
            catch (Exception e)
            {
                Shared.Logger.Error("Error While starting Process: ", e);
                return string.Empty;
            }
        }
        /// <summary>
        /// Returns 11 when the output never carries a parseable response line. With a positive
        /// timeout it returns the process exit code instead. It returns -1 on any exception.
        /// </summary>
        internal static int StartProcessRemCom(string fileName, string argument, AgentData remote, int timeout = -1)
        {
            try
            {
                // 11 is the result kept when no "Response :" line is read, for example when
                // timeout is 0 or below -1 and the output is never scanned.
                var returnCode = 11;
                Shared.Logger.Debug("Starting Process in [" + remote.MachineName + "] with argument => " +
                                    Convert.ToBase64String(Encoding.UTF8.GetBytes(argument)));

                Process proc = new Process();
                proc.StartInfo.FileName = fileName;
                proc.StartInfo.Arguments = argument;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.WorkingDirectory = Shared.CurrentWorkingDirectory;

                proc.Start();
                proc.BeginErrorReadLine();
                Shared.Logger.Debug($"Process Started in [{remote.MachineName}] with local Id: {proc.Id}");

                // Standard output is scanned only for an unlimited wait; otherwise it is drained
                // unread. Reading to EndOfStream blocks until the child closes its output.
                if (timeout == -1)
                {
                    while (!proc.StandardOutput.EndOfStream)
                    {
                        string line = proc.StandardOutput.ReadLine();
                        if (line != null && line.StartsWith("Response :"))
                        {
                            string value = line;
                            value = value.Replace("Response :", "");
                            // Trims the remaining text and parses it. For example, "Response : 3"
                            // gives 3. If parsing fails, TryParse sets returnCode to 0, so a
                            // malformed response replaces the default 11.
                            int.TryParse(value.Trim(), out returnCode);
                        }
                        else if (line != null)
                        {
                            Shared.Logger.Debug($"[remote Output - {proc.Id}] - {line}");
                        }
                    }
                }
                else
                {
                    proc.BeginOutputReadLine();
                }

                Shared.Logger.Debug("Waiting for Process to be complete.");
                // With -1 this waits with no limit. If the process is still running when a finite
                // wait ends, reading ExitCode below throws InvalidOperationException, and the
                // catch returns -1.
                proc.WaitForExit(timeout);

                Shared.Logger.Debug($" Process ID : {proc.Id} \t Exit code : {proc.ExitCode}");

                // Only a positive timeout makes the exit code the result. On that path the output
                // was never parsed for a response.
                if (timeout > 0)
                {
                    Shared.Logger.Debug("Updating returnCode in UnInstallation Process.");
                    returnCode = proc.ExitCode;
                }
                return returnCode;
            }
            catch (Exception e)
            {
                Shared.Logger.Error("Error While starting Process: ", e);
                return -1;
            }
        }

        /// <summary>
        /// Logs each asynchronous error line tagged with the sender's process Id. The Id falls back
        /// to 0 when the sender is not a Process. Any exception inside the handler is swallowed, so
        /// it never leaves the event.
        /// </summary>
        private static void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                int procid = 0;
                Process process = sender as Process;
                if (process != null)
                {
                    procid = process.Id;
                }
                Shared.Logger.Debug($"[REMOTE PROCESS]: {procid} =>  {e.Data} ");
            }
            catch { }
        }

        /// <summary>
        /// Returns the exit code of the launched command, or -1 if it throws. Error lines are read
        /// asynchronously but go to no handler.
        /// </summary>
        internal static int DeleteInstallerInRemote(string fileName, string argument)
        {
            try
            {
                Process proc = new Process();
                proc.StartInfo.FileName = fileName;
                proc.StartInfo.Arguments = argument;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardInput = true;
                proc.StartInfo.WorkingDirectory = Shared.CurrentWorkingDirectory;
                proc.StartInfo.CreateNoWindow = true;

                proc.OutputDataReceived += Process_OutputDataReceived;

                proc.Start();
                proc.BeginErrorReadLine();
                proc.WaitForExit();
                return proc.ExitCode;
            }
            catch (Exception e)
            {
                Shared.Logger.Error("Error While starting Process: ", e);
                return -1;
            }
        }

        /// <summary>
        /// Same logging as Process_ErrorDataReceived, but used for standard-output events.
        /// </summary>
        private static void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                int procid = 0;
                Process process = sender as Process;
                if (process != null)
                {
                    procid = process.Id;
                }
                Shared.Logger.Debug($"[REMOTE PROCESS]: {procid} =>  {e.Data} ");
            }
            catch { }
        }
        /// <summary>
        /// Returns 7z's exit code, or -1 if the process cannot be started or awaited. The failure
        /// is logged with only the exception message.
        /// </summary>
        internal static int ExtractZip(string zipfilepath, string outputDirectory)
        {
            try
            {
                Process p = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                // x extracts with full paths, -r recurses, -aoa overwrites existing files without
                // asking, and -o takes the target folder with no space. For example, ("a.zip",
                // "out") gives: x "a.zip" -r -aoa -o"out".
                psi.Arguments = string.Format("x \"{0}\" -r -aoa -o\"{1}\"", zipfilepath, outputDirectory);
                psi.FileName = "7z.exe";
                p.StartInfo = psi;

                p.Start();
                p.WaitForExit();
                return p.ExitCode;
            }
            catch (Exception e)
            {
                Shared.Logger.Error($"Error occured while ExtractZip file {zipfilepath} Error : {e.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Unlike the static helpers, this is an instance method. It always returns a ProcessData.
        /// If an exception occurs, that object keeps its defaults (ExitCode -1) plus any output
        /// already captured.
        /// </summary>
        internal ProcessData StartProcess(string exename, string argument, string user)
        {
            ProcessData pd = new ProcessData();
            try
            {

                Process proc = new Process();
                proc.StartInfo.FileName = exename;
                proc.StartInfo.Arguments = argument;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;
                // The "runas" verb is set only when user is exactly "admin". The comparison is
                // case-sensitive.
                if (user == "admin")
                {
                    proc.StartInfo.Verb = "runas";
                }
                proc.StartInfo.WorkingDirectory = Shared.CurrentWorkingDirectory;
                proc.OutputDataReceived += (s, e) =>
                {
                    // Lines are appended with no separator, so "a" then "b" becomes "ab". The
                    // final end-of-stream event carries null data, which appends nothing.
                    pd.Output += e.Data;
                };
                proc.ErrorDataReceived += (s, e) =>
                {
                    pd.Error += e.Data;
                };

                proc.Start();
                // Both streams are read asynchronously. Reading them this way keeps either pipe
                // from filling while WaitForExit blocks.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                int procid = proc.Id;

                Shared.Logger.Debug($"GO Application Started with Id : {procid}");
                proc.WaitForExit();
                pd.ExitCode = proc.ExitCode;

            }
            catch (Exception e)
            {
                Shared.Logger.Error("Error while invoking application and processing data.", e);
            }

            return pd;
        }

    }
    /// <summary>
    /// Holds the result of one run. ExitCode starts at -1 and Output and Error start empty, so an
    /// empty result can be told apart from one that received no exit code.
    /// </summary>
    public class ProcessData
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }

        public ProcessData()
        {
            Output = "";
            Error = "";
            ExitCode = -1;
        }
    }
}
