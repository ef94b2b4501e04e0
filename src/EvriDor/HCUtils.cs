using System;
using System.Diagnostics;
using System.Net;

namespace EvriDor
{
    /// <summary>
    /// Settings and helpers shared by the server and the network settings: the port the service
    /// listens on, the callers it serves and the broadcast-mask workaround for older Windows versions.
    /// </summary>
    public class HCUtils
    {
        public const int DefaultServerPort = 9753;
        public const string BroadCastSubnetMask = "255.255.255.255";

        // Only the addresses in the comma-separated AllowedClients value of the component's key may
        // send commands; while it is not set, only this machine.
        public static bool IsAllowedClient(IPAddress caller)
        {
            string allowed = new RegistryEntry().ReadEvdaZaKey("AllowedClients");
            if (allowed == "")
                allowed = IPAddress.Loopback.ToString();
            return Array.Exists(allowed.Split(','), address => address.Trim() == caller.ToString());
        }

        public static bool IsWindowOS()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        // Adds the address with the given mask to the interface of that index outside WMI, which
        // accepts only one address in the broadcast network.
        public static void SettingBroadcastNetMask(int ifIndex, string ip, string mask)
        {
            string args = "interface ipv4 add address " + ifIndex + " " + ip + " " + mask;
            using (Process netsh = Process.Start(new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                netsh.WaitForExit();
            }
        }
    }
}
