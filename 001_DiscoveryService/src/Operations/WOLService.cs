/*
 * Carries out Wake-on-LAN commands. SaveCommand stores each target detail with the command's port.
 * HandleWOLRequest starts one background task per target: the task marks the detail in progress
 * and sends wake packets, and if sending succeeded it marks the detail executed and reports the
 * initiated status to the server. WakeUp sends the packet three ways: to the target IP and port,
 * to the broadcast address on that port, and through WakeFunction to the broadcast address on a
 * fixed port. WakeUpClient builds the standard magic packet, six 0xFF bytes followed by the MAC
 * repeated 16 times, and WOLClass exposes the UdpClient state it needs.
 */
using DiscoveryService.DTO;
using System.Collections.Concurrent;

namespace DiscoveryService.Operations
{

    internal class WOLService
    {
        private const int ASSET_UP_WAIT_MINUTE = 1;
        /// <summary>
        /// ASSET_UP_WAIT_MINUTE × 60 × 1000; with the current value of 1 this is 60000 ms.
        /// </summary>
        private const int ONE_MINUTE_MS = ASSET_UP_WAIT_MINUTE * 60 * 1000;
        public Configuration Config { get; }
        public RestService RestService { get; }
        public ResolveCommandTarget CommandTarget { get; }

        public WOLService(Configuration config, RestService restService, ResolveCommandTarget commandTarget)
        {
            Config = config;
            RestService = restService;
            CommandTarget = commandTarget;
        }

        /// <summary>
        /// Queues the wake tasks and then reports the command as successful to the server. The
        /// tasks are not awaited, so that report does not depend on their outcome. A null
        /// wolDetails skips straight to the status update.
        /// </summary>
        internal void HandleWOLRequest()
        {
            try
            {
                Shared.Logger.Info($"Starting Process for Command : {CommandTarget.commandId}");
                if (CommandTarget.wolDetails != null)
                {
                    foreach (WOLDetail target in CommandTarget.wolDetails)
                    {
                        // Each iteration's target is captured separately, so every task works on
                        // its own detail.
                        Task.Run(() =>
                        {
                            try
                            {
                                Shared.dbManager.UpdateWolDetail(target.historyID, (int)WOLCommandStatus.INPROGRESS);
                                // If WakeUp returns false, the detail keeps its in-progress status
                                // and nothing is reported for it.
                                if (WOLService.WakeUp(target.macAddress, target.ipAddress, target.wolport))
                                {
                                    Shared.dbManager.UpdateWolDetail(target.historyID, CommandResult.WOL_EXECUTED);
                                    bool isValidResponse = false;
                                    string str = new RestService().UpdateWolStatus(this.Config, target.historyID, WOLStatus.INITIATED, ref isValidResponse);
                                }
                            }
                            catch (Exception ex)
                            {
                                string message = ex.Message;
                            }
                        });                        
                    }
                }

                RestService.UpdateCommandStatus(Config, CommandTarget.commandId, "success");
            }
            catch (Exception ex)
            {
                Shared.Logger.Error($"Error while Processing WOL request. : {CommandTarget.commandId}", ex);
            }
        }

        /// <summary>
        /// Stores every detail, each with its port replaced by the command-level port. Throws
        /// if wolDetails is null.
        /// </summary>
        internal void SaveCommand()
        {
            foreach (WOLDetail wolDetail in CommandTarget.wolDetails)
            {
                wolDetail.wolport = CommandTarget.wolport;
                Shared.dbManager.InsertWolDetail(wolDetail);
            }
        }


        internal static bool WakeUp(string macAddress, string ipAddress, int wolport)
        {
            try
            {
                // IsMac accepts only hyphen-separated pairs, so colons are converted. For example,
                // AA:BB:CC:DD:EE:FF becomes AA-BB-CC-DD-EE-FF here, and WakeFunction below gets
                // AABBCCDDEEFF.
                string mac = macAddress.Replace(":", "-");
                // An invalid IP or MAC throws and the method returns false, which skips the
                // remaining sends.
                WakeUpClient.WakeUp(System.Net.IPAddress.Parse(ipAddress), wolport, mac);
                WakeUpClient.WakeUp(wolport, mac);

                WakeUpClient.WakeFunction(mac.Replace("-", ""));

                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Builds magic packets and sends them over UDP. The instance form stores an IP, port and
    /// converted MAC for Wake, while the static overloads take them on each call.
    /// </summary>
    internal class WakeUpClient
    {
        private int wolPort;
        private System.Net.IPAddress wolIp;
        private byte[] wolMac;

        public WakeUpClient(string ip, int port, string mac)
        {
            if (ip == null)
                throw new ArgumentNullException("ip");

            if (mac == null)
                throw new ArgumentNullException("mac");

            if (!IsMac(mac))
                throw new ArgumentOutOfRangeException("mac");

            this.wolIp = System.Net.IPAddress.Parse(ip);
            this.wolPort = port;

            this.wolMac = ConvertMac(mac);
        }

        /// <summary>
        /// Splits on '-' and parses the first six parts as hex bytes. Fewer than six parts, or a
        /// non-hex part, yields null instead of throwing.
        /// </summary>
        private static byte[] ConvertMac(string mac)
        {
            byte[] array;

            try
            {
                string[] mac_bytes = mac.Split('-');
                byte[] mac_convert = new byte[6];

                for (int index = 0; index < mac_convert.Length; ++index)
                    mac_convert[index] = byte.Parse(mac_bytes[index], System.Globalization.NumberStyles.HexNumber);

                array = mac_convert;
            }
            catch (Exception e)
            {
                array = null;
            }

            return array;
        }

        /// <summary>
        /// Matches five 'XX-' hex pairs followed by a final pair at a word boundary. The pattern is
        /// not anchored at the start, so it also matches inside a longer string.
        /// </summary>
        private static bool IsMac(string mac)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(mac, @"(([a-f]|[0-9]|[A-F]){2}\-){5}([a-f]|[0-9]|[A-F]){2}\b");
        }

        public void Wake()
        {
            WakeUpClient.WakeUp(wolIp, wolPort, this.wolMac);
        }

        public static void WakeFunction(string MAC_ADDRESS)
        {
            WOLClass wolClass = new WOLClass();
            // WOLClass is connected to the broadcast address first, so Active is true and
            // SetClientToBroadcastMode does apply the broadcast option.
            wolClass.Connect(System.Net.IPAddress.Broadcast, 12287);
            wolClass.SetClientToBroadcastMode();
            int offset = 0;
            byte[] dgram = new byte[1024];
            // Fills 102 bytes: six 0xFF bytes, then 16 copies of the MAC. Each copy is parsed two
            // hex characters at a time from the start of MAC_ADDRESS, which therefore needs at
            // least 12 hex characters. The rest of the 1024-byte buffer stays zero.
            for (int index = 0; index < 6; ++index)
                dgram[offset++] = byte.MaxValue;
            for (int index1 = 0; index1 < 16; ++index1)
            {
                int startIndex = 0;
                for (int index2 = 0; index2 < 6; ++index2)
                {
                    dgram[offset++] = byte.Parse(MAC_ADDRESS.Substring(startIndex, 2), System.Globalization.NumberStyles.HexNumber);
                    startIndex += 2;
                }
            }
            // All 1024 bytes are sent, trailing zeros included.
            int bytes = wolClass.Send(dgram, 1024);
        }

        public static void WakeUp(int port, string mac)
        {
            WakeUpClient.WakeUp(System.Net.IPAddress.Broadcast, port, mac);
        }

        /// <summary>
        /// Checks the MAC string first; a non-matching string throws ArgumentOutOfRangeException.
        /// </summary>
        public static void WakeUp(System.Net.IPAddress ip, int port, string mac)
        {
            if (!WakeUpClient.IsMac(mac))
                throw new ArgumentOutOfRangeException(nameof(mac));
            WakeUpClient.WakeUp(ip, port, WakeUpClient.ConvertMac(mac));
        }

        private static void WakeUp(System.Net.IPAddress ip, int port, byte[] mac)
        {
            System.Net.Sockets.UdpClient udpClient = new System.Net.Sockets.UdpClient();
            try
            {
                udpClient.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.Broadcast, 1);
                // The header and the 16 MAC copies fill bytes 0 to 101 of the 512-byte buffer; the
                // remaining bytes are zero and are sent too.
                byte[] header = new byte[6]
                {
         byte.MaxValue,
         byte.MaxValue,
         byte.MaxValue,
         byte.MaxValue,
         byte.MaxValue,
         byte.MaxValue
                };
                byte[] buffer = new byte[512];
                header.CopyTo(buffer, 0);
                // Copy n starts at n × 6, so the copies land at 6, 12, … 96, right after the
                // header.
                for (int index = 1; index <= 16; ++index)
                    mac.CopyTo(buffer, index * 6);
                udpClient.EnableBroadcast = true;
                udpClient.Send(buffer, 512, new System.Net.IPEndPoint(ip, port));
            }
            catch (Exception ex)
            {
                // On failure the socket is closed before the exception is rethrown to the caller.
                Exception exception = ex;
                udpClient.Close();
                throw exception;
            }
        }
    }

    /// <summary>
    /// Subclassing gives access to UdpClient's protected Active property, which the broadcast setup
    /// checks before touching the socket.
    /// </summary>
    internal class WOLClass : System.Net.Sockets.UdpClient
    {

        public void SetClientToBroadcastMode()
        {
            // Before Connect the client is not active, so the call does nothing.
            if (!Active)
                return;
            Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.Broadcast, 1);
        }

    }
}
