using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;

namespace DiscoveryService.Utils
{
    /// <summary>
    /// The timed RunScript keeps its state in static fields, so only one timed run at a time
    /// returns correct output.
    /// </summary>
    public class PowerShell
    {
        static string result = string.Empty;
        static System.Timers.Timer tmr = null;
        static DateTime dtStart;
        static DateTime dtEnd;
        static Runspace runspace = null;
        static Pipeline pipeline = null;

        /// <summary>
        /// Returns the output stream as text. Non-terminating errors the script writes are not part
        /// of the returned string.
        /// </summary>
        public static string RunScript(string scriptText)
        {
            string _result;

            // create Powershell runspace
            Runspace runspace = RunspaceFactory.CreateRunspace();

            // open it
            runspace.Open();

            // create a pipeline and feed it the script text
            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(scriptText);

            // add an extra command to transform the script output objects into nicely formatted strings
            // remove this line to get the actual objects that the script returns. For example, the script
            // "Get-Process" returns a collection of System.Diagnostics.Process instances.
            pipeline.Commands.Add("Out-String");

            // execute the script
            System.Collections.ObjectModel.Collection<PSObject> results = pipeline.Invoke();


            // convert the script result into a single string
            StringBuilder stringBuilder = new StringBuilder();
            foreach (PSObject obj in results)
            {
                stringBuilder.AppendLine(obj.ToString());
            }
            _result = stringBuilder.ToString();


            // close the runspace
            runspace.Close();

            // return the results of the script that has
            // now been converted to text
            return _result;
        }

        public static string GetPackageName(string kbid)
        {
            // The KB number is bound as a parameter instead of being joined into the script text.
            // The script returns dism package lines that contain "Package_for" and the KB, with
            // "Package Identity : " removed.
            string script = "param($KbId)" +
                            "\n$SearchUpdates = dism /online /get-packages | findstr \"Package_for\"" +
                            "\n$updates = $SearchUpdates.replace(\"Package Identity : \", \"\") | findstr \"KB$KbId\"" +
                            "\nWrite-Output $updates";

            // For example, "kb5005565" becomes "5005565", and the script adds the KB prefix back.
            var output = RunScriptWithParameter(script, "KbId", kbid.ToUpper().Replace("KB", ""));
            return output;
        }

        private static string RunScriptWithParameter(string scriptText, string parameterName, string parameterValue)
        {
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();

            Pipeline pipeline = runspace.CreatePipeline();
            // The second argument marks the text as a script, so its param block binds KbId.
            var command = new Command(scriptText, true);
            command.Parameters.Add(parameterName, parameterValue);
            pipeline.Commands.Add(command);
            pipeline.Commands.Add("Out-String");

            System.Collections.ObjectModel.Collection<PSObject> results = pipeline.Invoke();

            StringBuilder stringBuilder = new StringBuilder();
            foreach (PSObject obj in results)
            {
                stringBuilder.AppendLine(obj.ToString());
            }

            runspace.Close();
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The wait ends only when the runspace closes, either from the state handler when the
        /// pipeline completes or fails, or from the timer. A timeout of zero or less sets no timer.
        /// </summary>
        public static string RunScript(string scriptText, int timeoutseconds)
        {
            result = string.Empty;

            // create Powershell runspace

            runspace = RunspaceFactory.CreateRunspace();
            runspace.StateChanged += Runspace_StateChanged;
            // open it

            runspace.Open();

            // create a pipeline and feed it the script text

            pipeline = runspace.CreatePipeline();
            pipeline.StateChanged -= Pipeline_StateChanged;
            pipeline.StateChanged += Pipeline_StateChanged;
            pipeline.Commands.AddScript(scriptText);

            // add an extra command to transform the script

            // output obyects into nicely formatted strings

            pipeline.Commands.Add("Out-String");
            pipeline.Output.DataReady -= Output_DataReady;
            pipeline.Output.DataReady += Output_DataReady;

            if (timeoutseconds > 0)
            {
                tmr = new System.Timers.Timer();
                tmr.Interval = timeoutseconds * 1000;
                tmr.Elapsed -= Tmr_Elapsed;
                tmr.Elapsed += Tmr_Elapsed;
                // Fires once.
                tmr.AutoReset = false;
                tmr.Start();
            }

            dtStart = DateTime.Now;

            pipeline.InvokeAsync();
            // Closing input tells the pipeline that no input will arrive, so commands waiting for
            // input do not block.
            pipeline.Input.Close();

            while (runspace.RunspaceStateInfo.State != RunspaceState.Closed)
            {
                System.Threading.Thread.Sleep(5);
            }
            // A timer left running would stop and close the next run's pipeline.
            tmr?.Dispose();

            return result;
        }

        static private void Output_DataReady(object sender, EventArgs e)
        {
            var reader = sender as PipelineReader<PSObject>;

            if (reader != null)
            {
                while (reader.Count > 0)
                {
                    // Output arrives here as it is produced and is appended to the static result.
                    result += reader.Read() + Environment.NewLine;
                }

                return;
            }
        }

        private static void Pipeline_StateChanged(object sender, PipelineStateEventArgs e)
        {
            if (e.PipelineStateInfo.State == System.Management.Automation.Runspaces.PipelineState.Completed ||
                e.PipelineStateInfo.State == System.Management.Automation.Runspaces.PipelineState.Failed)
            {
                Pipeline _pipeline = sender as Pipeline;
                _pipeline.StopAsync();
                // Closing the runspace ends the polling loop in RunScript.
                _pipeline.Runspace.Close();
            }
        }

        static private void Runspace_StateChanged(object sender, RunspaceStateEventArgs e)
        {
            if (e.RunspaceStateInfo.State == RunspaceState.Closed)
            {
                dtEnd = DateTime.Now;
            }
        }


        static void Tmr_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // After a timeout, RunScript returns the output collected so far.
            pipeline.StopAsync();
            pipeline.Runspace.Close();
        }
    }
}
