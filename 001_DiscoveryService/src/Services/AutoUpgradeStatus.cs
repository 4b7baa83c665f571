/*
 * Holds the state of one upgrade command and mirrors it to CMD_{commandID}.json in the data
 * folder. Setting status to a new value, or calling UpdateBuildVersion, rewrites the file with
 * every public property serialized by Json.NET. Setting status to its current value writes
 * nothing. Set commandID before either of these, or the state lands in CMD_0.json.
 */
using DiscoveryService.Utils;
using Newtonsoft.Json;

namespace DiscoveryService.Services
{
    public class AutoUpgradeStatus
    {
        private string? _status;

        public int commandID { get; set; }
        public string? worktype { get; set; }
        public string? currentVersion { get; set; }
        public string? buildVersion { get; set; }
        public string? status
        { 
            get
            {
                return _status;
            }
            set
            {
                if(_status != value)
                {
                    _status = value;
                    Save();
                }
                else
                {
                    _status = value;
                }
            }
        }

        /// <summary>
        /// Creates the data folder if needed and overwrites the file. Any failure is logged and
        /// returns false instead of throwing.
        /// </summary>
        public bool Save()
        {
            bool saved = false;
            try
            {
                string jsonString = JsonConvert.SerializeObject(this);
                string commandStateFile = Path.Combine(Shared.DATADIR, $"CMD_{commandID}.json");

                if(!Directory.Exists(Shared.DATADIR))
                {
                    Directory.CreateDirectory(Shared.DATADIR);
                }
                File.WriteAllText(commandStateFile, jsonString);

                saved = true;
            }
            catch (Exception ex)
            {
                Shared.Logger.Error("Error While Writing Command State.", ex);
            }

            return saved;
        }

        public bool UpdateBuildVersion(string buildversion)
        {
            buildVersion = buildversion;
            return Save();
        }
    }
}
