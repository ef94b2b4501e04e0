using System;
using System.Diagnostics;

namespace EvriDor
{
    /// <summary>
    /// Settings and helpers shared by the server and the network settings: the port the service
    /// listens on and the broadcast-mask workaround for older Windows versions.
    /// </summary>
    public class HCUtils
    {
        public const int DefaultServerPort = 9753;
        public const string BroadCastSubnetMask = "255.255.255.255";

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
