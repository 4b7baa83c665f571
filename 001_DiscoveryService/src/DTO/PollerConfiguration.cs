/*
 * Loads poller settings from the INI file at Shared.ConfigFilePath into properties when
 * constructed. The constructor calls InitFromINI, which opens the file only if it exists and then
 * calls Refresh to read each value. Refresh also writes defaults or corrected values back through
 * WritetoINI. Errors are logged through Shared.Logger rather than thrown, so a failed load leaves
 * properties at their defaults or earlier values.
 */
using System;
using System.IO;

namespace DiscoveryService.DTO
{
    public class PollerConfiguration
    {
        /// <summary>
        /// Null until InitFromINI finds the file or Refresh's else branch builds one; WritetoINI
        /// depends on it.
        /// </summary>
        private IniFile oINIFile;
        public int PollerId { get; set; }
        public string PollerVersion { get; set; }
        public string ServerURL { get; set; }
        public string SecureAuth { get; set; }
        public int RefreshCycle { get; set; }
        public int Connected { get; set; }
        public int AllowInsecure { get; set; }

        public int LogLevel { get; set; }
        public PollerConfiguration()
        {
            InitFromINI(Shared.ConfigFilePath);
        }

        public void InitFromINI(string inifilepath)
        {
            // A missing file leaves oINIFile null and every property at its default: 0 for numbers
            // and null for strings.
            if (File.Exists(inifilepath))
            {
                Shared.Logger?.Info("Reading config file.");
                try
                {
                    this.oINIFile = new IniFile(inifilepath);

                    this.Refresh();
                    Shared.Logger?.Info("Read config file completed.");
                }
                catch (Exception ex)
                {
                    Shared.Logger?.Error("Error occured while executing InitFromINI : " + ex.Message);
                }
            }
            else
            {
                Shared.Logger?.Error("Config file not exist.");
            }
        }

        public void Refresh()
        {
            try
            {
                if (this.oINIFile != null)
                {
                    // Builds a new IniFile on the same path before reading, so each Refresh works
                    // from a fresh instance.
                    this.oINIFile = new IniFile(this.oINIFile.FilePath);
                    this.ServerURL = this.oINIFile.GetValue("General", "serverurl", "");
                    this.PollerId = this.oINIFile.GetInteger("General", "pollerid", 0);
                    this.PollerVersion = this.oINIFile.GetValue("General", "pollerversion", "");
                    this.RefreshCycle = this.oINIFile.GetInteger("Configuration", "refresh_cycle", 0);
                    this.LogLevel = this.oINIFile.GetInteger("Logging", "log_level", 0);

                    // A missing Connected key is treated as 0 and written back, so later reads
                    // find it.
                    if (this.oINIFile.KeyExist("Configuration", "Connected"))
                    {
                        this.Connected = this.oINIFile.GetInteger("Configuration", "Connected", 0);
                    }
                    else
                    {
                        this.Connected = 0;
                        WritetoINI("Configuration", "Connected", "0");
                    }

                    //reading secure key value
                    if (this.oINIFile.KeyExist("General", "secure_auth"))
                    {
                        // Without the key, SecureAuth keeps its earlier value, which is null on
                        // the first load.
                        this.SecureAuth = this.oINIFile.GetValue("General", "secure_auth", "");
                    }

                    // Patch for to convert old value serverurl755 to  serverurl
                    if (this.ServerURL.EndsWith(":/api"))
                    {
                        // For example, "host:/api" becomes "host/api". The corrected URL is saved,
                        // so this change happens only once.
                        this.ServerURL = this.ServerURL.Replace(":/api", "/api");
                        WritetoINI("General", "serverurl", this.ServerURL);
                    }

                    //read allow insecure value
                    if (this.oINIFile.KeyExist("Configuration", "allow_insecure"))
                    {
                        // Defaults to 1 here and below, unlike the 0 used for the other integers.
                        // A missing key is written back as 1.
                        this.AllowInsecure = this.oINIFile.GetInteger("Configuration", "allow_insecure", 1);
                    }
                    else
                    {
                        this.AllowInsecure = 1;
                        WritetoINI("Configuration", "allow_insecure", "1");
                    }
                }
                else
                {
                    // Only builds the IniFile without reading values, so properties stay unchanged
                    // until Refresh runs again.
                    this.oINIFile = new IniFile(Shared.ConfigFilePath);
                }
            }
            catch (Exception ex)
            {
                // A failure partway through keeps the values already read and leaves the rest as
                // they were.
                Shared.Logger?.Error("Error occured while executing Refresh : " + ex.Message);
            }
        }

        public int WritetoINI(string section, string key, string setvalue)
        {
            try
            {
                // Returns SetValue's result, or -1 on any exception, including a null oINIFile.
                // Refresh ignores this result.
                return this.oINIFile.SetValue(section, key, setvalue);
            }
            catch (Exception ex)
            {
                Shared.Logger?.Error("Error occured while executing WritetoINI : " + ex.Message);
                return -1;
            }
        }
    }
}
