using DiscoveryService.DTO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection.Emit;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace DiscoveryService.Operations
{
    class Common
    {
        internal const string GO_APPLICATION_NAME = "Discovery.exe";

        internal static string CreateConfigFileForGo(object obj)
        {
            //Create JSON string from C# object, skipping null value fields.
            string item = JsonConvert.SerializeObject(obj, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // The round trip through a dynamic object re-serializes with default settings, so the
            // written text is compact JSON with null fields already dropped.
            dynamic parsedItem = JsonConvert.DeserializeObject<dynamic>(item);
            string serializedItem = JsonConvert.SerializeObject(parsedItem);

            // Encode with Base64
            var plainTextBytes = Encoding.UTF8.GetBytes(serializedItem);
            string encodedItem = Convert.ToBase64String(plainTextBytes);

            //Write current datetime as file name and input request in .txt format within context folder - below
            string configFileName = DateTime.Now.ToString("yyyyMMddhhmmssfffffff") + ".txt";

            File.WriteAllText(Path.Combine(Shared.DiscoveryContextPath, configFileName), encodedItem);

            // Only the bare file name is returned, not the full path; it is what gets passed to
            // the Go program as its argument.
            return configFileName;
        }

        /// <summary>
        /// Writes the string exactly as given, with no JSON step and no Base64 encoding.
        /// </summary>
        internal static string CreateConfigFileForGoAsItIs(string strToWriteInfile)
        {
            //Write current datetime as file name and input request in .txt format within context folder - below
            string configFileName = DateTime.Now.ToString("yyyyMMddhhmmssfffffff") + ".txt";

            File.WriteAllText(Path.Combine(Shared.DiscoveryContextPath, configFileName), strToWriteInfile);

            return configFileName;
        }

        /// <summary>
        /// Returns the stdout lines that carried "Response=&gt;", with that text removed.
        /// Exceptions are logged, not thrown, so a failed run returns whatever was collected,
        /// possibly an empty list.
        /// </summary>
        internal static List<string> InvokeGoProcessAndWaitForOutput(string argumentFileName, bool iswmiSSHCall = false)
        {
            //name of the file which has input in it - got from method - formatInput
            //populate and return the list
            var output = new List<string>();
            try
            {
                //Invoke Go Application with filename as arguments
                var p = new Process();

                p.StartInfo.FileName = GO_APPLICATION_NAME;

                //passing path for wmi exe creation - path where user can write files 
                p.StartInfo.Arguments = argumentFileName + " \"" + Shared.DiscoveryCommandPath + "\"";

                // Redirecting the output streams and setting environment variables both require
                // UseShellExecute to be false.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.Verb = "runas";

                p.StartInfo.WorkingDirectory = Shared.CurrentWorkingDirectory;


                //  Point the SSH working directory to Runtime folder by Copying GoPath and GoRoot
                if (iswmiSSHCall)
                {

                    string gopath = System.IO.Path.Combine(Shared.CurrentWorkingDirectory, "runtime", "go");
                    string gobinpath = System.IO.Path.Combine(Shared.CurrentWorkingDirectory, "runtime", "go", "bin");
                    if (System.IO.Directory.Exists(gopath))
                    {
                        p.StartInfo.EnvironmentVariables[@"GOPATH"] = gopath;
                        // GOROOT and GOPATH both point at the same bundled runtime folder.
                        p.StartInfo.EnvironmentVariables[@"GOROOT"] = gopath;
                    }
                    if (System.IO.Directory.Exists(gobinpath))
                    {
                        string path = System.Environment.GetEnvironmentVariable(@"PATH");
                        p.StartInfo.EnvironmentVariables[@"PATH"] = path + ";" + gobinpath;

                    }
                }
                if (!string.IsNullOrEmpty(Shared.NMAPPATH))
                {

                    // This runs after the block above, so it extends the PATH assigned there
                    // (this process's PATH, with the Go bin folder) by the nmap folder.
                    p.StartInfo.Environment["PATH"] = p.StartInfo.Environment["PATH"] + ";" + Shared.NMAPPATH;
                }




                p.Start();


                // Cleared back to 0 only after a normal exit; if anything throws first, the id
                // stays set.
                Shared.GoProcessID = p.Id;

                Shared.Logger.Debug($"GO Application Started with Id : {Shared.GoProcessID}");

                // Stderr is collected meanwhile, so a child that fills it cannot block; it is
                // logged once stdout has ended.
                var stderr = p.StandardError.ReadToEndAsync();
                while (!p.StandardOutput.EndOfStream)
                {
                    var line = p.StandardOutput.ReadLine();

                    if (line != null && line.StartsWith("Response=>"))
                    {
                        //capturing response from Go app
                        output.Add(line.Replace("Response=>", ""));
                    }
                    else
                    {
                        if (line != null )
                        {
                            Shared.Logger.Debug($"[GO - {Shared.GoProcessID}] - {line}");
                        }
                    }
                }



                var errorReader = new StringReader(stderr.Result);
                while (errorReader.Peek() >= 0)
                {
                    var line = errorReader.ReadLine();

                    if (!string.IsNullOrEmpty(line))
                    {
                        Shared.Logger.Debug($"[GO - {Shared.GoProcessID} - ERROR] - {line}");
                    }
                }

                p.WaitForExit();

                Shared.GoProcessID = 0;
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while invoking application and processing data.", ex);
            }
            return output;
        }

        internal static string CheckIfHostExistOrNot(DiscoverDataInput input, RestService restService)
        {
            string resp = "";
            try
            {
                Dictionary<string, string> resIpBasedDic = new Dictionary<string, string>();

                resIpBasedDic.Add("uuid", input.uuid);
                resIpBasedDic.Add("ipAddress", input.ipAddress);
                resIpBasedDic.Add("hostName", input.hostName);
                resIpBasedDic.Add("domainName", input.domainName);
                resIpBasedDic.Add("macAddress", input.macAddress);
                resIpBasedDic.Add("serialNumber", input.serialNumber);
                resIpBasedDic.Add("biosSerialNumber", input.biosSerialNumber);

                // The match is case-sensitive, and any other value, including null, is reported as
                // "wmi".
                if (input?.type != null && input?.type == @"snmp")
                {
                    resIpBasedDic.Add("discoveryDeviceProtocol", "snmp");
                }
                else if (input?.type != null && input?.type == @"ssh")
                {
                    resIpBasedDic.Add("discoveryDeviceProtocol", "ssh");
                }
                else
                {
                    resIpBasedDic.Add("discoveryDeviceProtocol", "wmi");
                }

                return restService.CheckIfHostExist("", resIpBasedDic);

            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error while checking host exist : ", ex);
            }
            // Reached only when building or sending the request threw.
            return resp;
        }
    }


}
