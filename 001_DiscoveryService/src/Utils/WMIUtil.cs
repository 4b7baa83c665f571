/*
 * Runs WMI queries on the local machine and reads the OS name, the OS architecture and installed
 * product details from remote hosts. Local queries go through System.Management searchers.
 * JsonRunQuery flattens each result through GetList into lowercase-keyed dictionaries, while
 * RunQuery returns the raw ManagementObject instances. Remote details come one of two ways: by
 * launching RemCom.exe with a wmic command and splitting its output on "_$_", or by opening a
 * WSMan CimSession with the supplied credentials and querying Win32_OperatingSystem or
 * Win32_Product. The remote methods catch their exceptions and return empty strings for any value
 * they could not read.
 */
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security;
using System.Text;

namespace DiscoveryService.Utils
{
    public class WMIUtil
    {

        /// <summary>
        /// Searches the default scope and hands the results to GetList; props is an optional
        /// comma-separated filter of property names, such as "Name,Caption", matched without regard
        /// to case.
        /// </summary>
        public static object JsonRunQuery(string squery, string props = null)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(squery);
            ManagementObjectCollection queryCollection = searcher.Get();
            return GetList(queryCollection, props);
        }

        /// <summary>
        /// Both the scope and the searcher use the path \\host\namespace built from the local host
        /// name. Isnamespace only decides whether the scope connects first, because the searcher is
        /// built from the path string rather than from the scope. The result is a List of
        /// dictionaries returned as object.
        /// </summary>
        public static object JsonRunQuery(string squery, bool Isnamespace, string wminamespace, string props = null)
        {
            List<Dictionary<string, object>> dict;
            string host = SysUtility.GetHostName();
            ManagementScope scope = new ManagementScope(
                   string.Format(@"\\{0}\{1}", host, wminamespace), null);
            if (Isnamespace)
            {
                scope.Connect();
            }
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                string.Format(@"\\{0}\{1}", host, wminamespace), squery);
            ManagementObjectCollection queryCollection = searcher.Get();

            dict = GetList(queryCollection, props);

            return dict;
        }

        private static List<Dictionary<string, object>> GetList(ManagementObjectCollection queryCollection, string props = null)
        {
            List<string> propertiesList = new List<string>();
            if (props != null)
            {
                // Entries are lowercased but not trimmed, so in "Name, Caption" the second entry
                // is " caption" and never matches a property.
                propertiesList = props.ToLower().Split(',').ToList();
            }

            List<Dictionary<string, object>> dict = new List<Dictionary<string, object>>();

            foreach (ManagementObject m in queryCollection)
            {

                Dictionary<string, object> objectProperties = new Dictionary<string, object>();
                foreach (PropertyData p in m.Properties)
                {

                    try
                    {
                        // Keys are lowercased so that callers find properties whatever their case.
                        // Any property that throws here is skipped by the empty catch, and the
                        // rest of the object is still kept.
                        if (props == null || propertiesList.Contains(p.Name.ToLower()))
                        {
                            // Null becomes "", a string is stored as it is, and any other value is
                            // stored as its JSON text; for example 42 becomes "42" and true
                            // becomes "true".
                            if (p.Value == null)
                            { objectProperties.Add(p.Name.ToLower(), ""); }
                            else if (p.Value.GetType() == typeof(string))
                            { objectProperties.Add(p.Name.ToLower(), p.Value); }
                            else
                            {
                                string data = JsonConvert.SerializeObject(p.Value);
                                // Arrays serialize to JSON ending in "]", so they are rewritten
                                // without quotes and with parentheses: ["a","b"] becomes (a,b).
                                // Every bracket and quote in that text is replaced, including
                                // those inside elements.
                                if (data.EndsWith("]"))
                                {
                                    data = data.Replace("[", "(").Replace("]", ")").Replace("\"", "");
                                }
                                objectProperties.Add(p.Name.ToLower(), data);

                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // A dictionary is added for each object, even when the filter leaves it empty, so
                // the list length matches the result count.
                dict.Add(objectProperties);
            }

            return dict;
        }


        /// <summary>
        /// Collects every result of a default-scope query into a list, casting each item to
        /// ManagementObject.
        /// </summary>
        public static List<ManagementObject> RunQuery(string squery)
        {
            List<ManagementObject> resultList = new List<ManagementObject>();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(squery);
            ManagementObjectCollection queryCollection = searcher.Get();

            foreach (var item in queryCollection)
            {
                resultList.Add((ManagementObject)item);
            }

            return resultList;
        }

        /// <summary>
        /// A null namespace falls back to the default-scope overload. Otherwise the scope is
        /// connected before the query runs against \\host\namespace.
        /// </summary>
        public static List<ManagementObject> RunQuery(string wminamespace, string squery)
        {
            if (wminamespace != null)
            {
                string host = SysUtility.GetHostName();
                ManagementScope scope = new ManagementScope(
                       string.Format(@"\\{0}\{1}", host, wminamespace), null);
                scope.Connect();

                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    string.Format(@"\\{0}\{1}", host, wminamespace), squery);
                ManagementObjectCollection queryCollection = searcher.Get();

                List<ManagementObject> wmiResult = new List<ManagementObject>();

                foreach (var item in queryCollection)
                {
                    wmiResult.Add((ManagementObject)item);
                }

                return wmiResult;
            }
            else
                return RunQuery(squery);
        }

        /// <summary>
        /// Runs two separate RemCom.exe invocations, one for the OS name and one for the
        /// architecture. Host, user and password are escaped and wrapped in quotes, so embedded
        /// quotes or trailing backslashes cannot split the arguments. If an exception occurs, it is
        /// logged and whatever was read so far is returned, for example a name with an empty
        /// architecture.
        /// </summary>
        internal static (string, string) ExecuteWMIAndGetMachineDetailUsingRemCom(string host, string user, string password)
        {
            var machineName = "";
            var machineArch = "";

            try
            {
                // GET OS NAME
                string arguments = $"\"\\\\{EscapeArg(host)}\" /user:\"{EscapeArg(user)}\" /pwd:\"{EscapeArg(password)}\" wmic os get name";
                var commandResult = ProcessUtil.StartProcessRemComAndReadOutput("RemCom.exe", arguments);

                machineName = getOSNameFromCommandResult(commandResult);
                Shared.Logger.Debug($"[OS Name]. " + machineName);

                // GET ARCHITECTURE
                arguments = $"\"\\\\{EscapeArg(host)}\" /user:\"{EscapeArg(user)}\" /pwd:\"{EscapeArg(password)}\" wmic os get OSArchitecture";
                commandResult = ProcessUtil.StartProcessRemComAndReadOutput("RemCom.exe", arguments);

                machineArch = getOSArchFromCommandResult(commandResult);
                Shared.Logger.Debug($"[OS Architecture]. " + machineArch);
            }
            catch(Exception ex)
            {
                Shared.Logger.Error($"Error while getting WMI Detail.", ex);
            }

            return (machineName, machineArch);
        }

        #region INTERNAL Methods

        /// <summary>
        /// Takes the second non-empty "_$_" segment and keeps the text before its first '|'. For
        /// "Name_$_X|C:\WINDOWS|..." this gives "X", without trimming. Fewer than two segments
        /// cause an index error, which yields "".
        /// </summary>
        private static string getOSNameFromCommandResult(string commandResult)
        {
            try
            {
                string[] commandOutput = commandResult.Split(new string[] { "_$_" }, StringSplitOptions.RemoveEmptyEntries);
                string[] nameParts = commandOutput[1].Split(new char[] { '|' });

                var osName = nameParts[0];

                return osName;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Any second segment containing "32" maps to "bit_32", and every other value, even a blank
        /// one, maps to "bit_64". If the second segment is missing, the result is "".
        /// </summary>
        private static string getOSArchFromCommandResult(string commandResult)
        {
            try
            {
                string[] commandOutput = commandResult.Split(new string[] { "_$_" }, StringSplitOptions.RemoveEmptyEntries);
                var architecture = commandOutput[1];
                if (architecture.IndexOf("32") != -1)
                {
                    architecture = "bit_32";
                }
                else
                    architecture = "bit_64";
                return architecture;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies the password into a SecureString for a CimCredential with an empty domain, opens
        /// a WSMan CimSession to the host and queries Win32_OperatingSystem. A null password throws
        /// inside the try block and produces two empty strings.
        /// </summary>
        internal static (string, string) ExecuteWMIAndGetMachineDetail(string host, string user, string password)
        {
            var machineName = "";
            var machineArch = "";

            try
            {
                SecureString newpass = new SecureString();
                foreach (char c in password)
                    newpass.AppendChar(c);

                Shared.Logger.Debug("Trying to connect Wmi connections..");
                //Getting the CIM credential object
                CimCredential credObject = new CimCredential(PasswordAuthenticationMechanism.Default, "", user, newpass);
                //Creating the WSMAN session option object
                WSManSessionOptions sessionOptions = new WSManSessionOptions();
                //Add the credential for the remote computer into the session options object
                sessionOptions.AddDestinationCredentials(credObject);
                //Create a Cim session using the session option object
                CimSession sessionObject = CimSession.Create(host, sessionOptions);


                IEnumerable<CimInstance> osInstances = sessionObject.QueryInstances(@"root\cimv2", "WQL", @"SELECT Name, OSArchitecture FROM Win32_OperatingSystem");
                if (osInstances == null)
                {
                    Shared.Logger.Debug($"Os Details is null here.");
                }
                else
                {
                    Shared.Logger.Debug($"Count of Os Details : {osInstances.Count()}");
                }
                //Process Each Results
                foreach (CimInstance instanceObj in osInstances)
                {
                    // Get Machine Name
                    if (instanceObj.CimInstanceProperties["Name"].ToString()[0] > ' ')
                    {
                        // Name and architecture are read from the same instance. If several
                        // instances pass the check, the last one wins.
                        machineName = instanceObj.CimInstanceProperties["Name"].Value.ToString();
                        machineArch = instanceObj.CimInstanceProperties["OSArchitecture"].Value.ToString();

                        // Uses the same mapping as the RemCom path: "32-bit" gives "bit_32", and
                        // anything else gives "bit_64".
                        if (machineArch.IndexOf("32") != -1)
                        {
                            machineArch = "bit_32";
                        }
                        else
                            machineArch = "bit_64";

                        // The name is cut at the first '|' and trimmed, so "X |C:\WINDOWS|..."
                        // becomes "X".
                        string firstPart = machineName.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries)[0];
                        machineName = firstPart.Trim();
                    }
                }


            }
            catch(Exception ex) 
            {
                Shared.Logger.Error($"Error while getting wmi details.", ex);
            }
            return (machineName, machineArch);
        }

        /// <summary>
        /// Asks wmic for products whose Name matches productName with LIKE, in list format, which
        /// prints Property=Value lines. The where clause is wrapped in \" so that wmic receives it
        /// as one quoted argument. Every failure is swallowed, and the method returns two empty
        /// strings.
        /// </summary>
        internal static (string identifyingNumber, string version) GetProductIdentifyingNumberUsingRemCom(string host, string user, string password, string productName)
        {
            var identifyingNumber = "";
            var version = "";
            
            try
            {
                // A null name becomes an empty pattern. Double quotes become '_', which in LIKE
                // matches any single character, so a name containing a quote can still match.
                string namePattern = (EscapeWql(productName) ?? string.Empty).Replace("\"", "_");
                string arguments = $"\"\\\\{EscapeArg(host)}\" /user:\"{EscapeArg(user)}\" /pwd:\"{EscapeArg(password)}\" wmic product where \\\"Name like '{namePattern}'\\\" list /format:list";
                var commandResult = ProcessUtil.StartProcessRemComAndReadOutput("RemCom.exe", arguments);

                GetIdentifyingNumberAndVersionFromCommandResult(commandResult, ref identifyingNumber, ref version);
                Shared.Logger.Debug($"Identifying Number : {identifyingNumber} \t Version : {version}");
            }
            catch
            { }
            return (identifyingNumber, version);
        }

        /// <summary>
        /// Picks the first segment containing "IdentifyingNumber" and the first containing
        /// "Version=" or "Version =", and keeps the text after the first '=', so "Version=1.2.3"
        /// gives "1.2.3". Values are not trimmed and are cut at any second '='. An empty value such
        /// as "Version=" leaves one split element, so [1] throws, the error is logged, and any
        /// number already set is kept.
        /// </summary>
        private static void GetIdentifyingNumberAndVersionFromCommandResult(string commandResult, ref string identifyingNumber, ref string version)
        {
            try
            {
                string[] commandOutput = commandResult.Split(new string[] { "_$_" }, StringSplitOptions.RemoveEmptyEntries);

                string identifyingNumberString = commandOutput.Where(x => x.IndexOf("IdentifyingNumber") != -1).FirstOrDefault();
                if (!string.IsNullOrEmpty(identifyingNumberString))
                {
                    identifyingNumber = identifyingNumberString.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)[1];
                }

                string versionString = commandOutput.Where(x => x.IndexOf("Version=") != -1 || x.IndexOf("Version =") != -1).FirstOrDefault();
                if (!string.IsNullOrEmpty(versionString))
                {
                    version = versionString.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries)[1];
                }
            }
            catch (Exception ex)
            {
                Shared.Logger.Debug("Unable to fetch Identifying Number and Version.", ex);
            }
        }

        /// <summary>
        /// Doubles backslashes and escapes apostrophes so that the value stays inside a
        /// single-quoted WQL literal: a'b\c becomes a\'b\\c. A null input returns null. The LIKE
        /// wildcards % and _ are left as they are.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Escapes a value for a double-quoted Windows command-line argument, where backslashes are
        /// literal unless they precede a quote. For example, a"b becomes a\"b, a\"b becomes a\\\"b,
        /// and dir\ becomes dir\\ so that the closing quote added by the caller is not escaped.
        /// Null or empty input gives "".
        /// </summary>
        private static string EscapeArg(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                // A run of backslashes is only counted here, because how many to emit depends on
                // the next character.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same CimSession setup as ExecuteWMIAndGetMachineDetail, then queries
        /// Win32_Product by name with LIKE. Because % and _ are not escaped, "App%" matches every
        /// name starting with App. Exceptions are swallowed, and the method returns empty strings.
        /// </summary>
        internal static (string identifyingNumber, string version) GetProductIdentifyingNumberUsingWMI(string host, string user, string password, string productName)
        {
            var identifyingNumber = "";
            var version = "";
            try
            {
                SecureString newpass = new SecureString();
                foreach (char c in password)
                    newpass.AppendChar(c);

                //Getting the CIM credential object
                CimCredential credObject = new CimCredential(PasswordAuthenticationMechanism.Default, "", user, newpass);
                //Creating the WSMAN session option object
                var options = new WSManSessionOptions();
                //Add the credential for the remote computer into the session options object
                options.AddDestinationCredentials(credObject);
                //Create a Cim session using the session option object
                CimSession session = CimSession.Create(host, options);

         
                IEnumerable<CimInstance> products = session.QueryInstances(@"root\cimv2", "WQL", "SELECT IdentifyingNumber,Version FROM Win32_Product WHERE Name like '" + EscapeWql(productName) + "'");

                //Process Each Results
                foreach (CimInstance instanceObj in products)
                {
                    foreach (CimProperty prop in instanceObj.CimInstanceProperties)
                    {
                        // Writes every property of each returned product to the console.
                        Console.WriteLine($"{prop.Name} \t {prop.Value}");
                    }

                    // Gett IdentifyingNumber
                    if (instanceObj.CimInstanceProperties["IdentifyingNumber"].ToString()[0] > ' ')
                    {
                        // When the first character of the property's string form is above a space,
                        // the value is copied. Each passing instance overwrites the previous one,
                        // so if several products match, the values of the last one returned are
                        // kept.
                        identifyingNumber = instanceObj.CimInstanceProperties["IdentifyingNumber"].Value.ToString();
                    }
                    // Get Version
                    if (instanceObj.CimInstanceProperties["Version"].ToString()[0] > ' ')
                    {
                        version = instanceObj.CimInstanceProperties["Version"].Value.ToString();
                    }
                }
            }
            catch { }
            return (identifyingNumber, version);
        }
        #endregion
    }
}
