using System;
using System.Collections.Generic;
using System.Management;
using System.Collections;
using System.DirectoryServices;

namespace EvriDor
{
    /// <summary>
    /// Guest configuration through WMI and the WinNT directory provider: computer name, restart,
    /// local account password and IPv4 settings of IP-enabled adapters.
    /// </summary>
    class MachineSettings
    {
        public bool changeComputerName(string szNewName)
        {
            // Targets the local Win32_ComputerSystem instance by its current name. Rename returns
            // 0 on success, and the new name takes effect only after a restart, see
            // restartComputer.
            string computerPath = "Win32_ComputerSystem.Name='" + System.Environment.MachineName + "'";
            using (ManagementObject managementObject = new ManagementObject(new ManagementPath(computerPath)))
            {
                var parameters = managementObject.GetMethodParameters("Rename");

                parameters["Name"] = szNewName;
                var output = managementObject.InvokeMethod("Rename", parameters, null);
                // ReturnValue is a uint in WMI. Any nonzero code is reported as false and the code
                // itself is dropped.
                var ret_val = (uint)output.Properties["ReturnValue"].Value;
                if (ret_val == 0)
                    return true;
                else
                    return false;
            }
        }
       
        public void restartComputer()
        {
            //Reboot the machine 
            ManagementClass os_class = new ManagementClass("Win32_OperatingSystem");
            // EnablePrivileges must be set before Win32Shutdown is invoked, or the call runs
            // without the shutdown privilege and does not reboot.
            os_class.Get();

            //Yup, thats all that were doing here "Enable Reboot"
            os_class.Scope.Options.EnablePrivileges = true;

            //Sadly, we need to get the param set for "Win32Shutdown" 
            ManagementBaseObject os_params = os_class.GetMethodParameters("Win32Shutdown");

            //Now here we go with the "magic numbers"
            //"6" is a combination of shutting down any running executable files, and rebooting
            //"0" is reserved

            os_params["Flags"] = "6";
            // Flags 6 is forced (4) plus reboot (2), so open applications cannot hold up the
            // restart.
            os_params["Reserved"] = "0";

            //Well, lets do it!
            foreach (ManagementObject os in os_class.GetInstances())
            {
                // A single operating system instance is expected. No outcome is reported to the
                // caller.
                os.InvokeMethod("Win32Shutdown", os_params, null);
            }
        }

        /// <summary>
        /// This method changes the Administrator password on the server. Allowing the end user have the full administrator rights on the guest machine.
        /// </summary>
        /// <param name="szUserName"> User Name</param>
        /// <param name="szNewPassword">New Password</param>
        /// <returns>
        /// Returns true if it could be able to successfully change the new password of the user account
        /// </returns>
        public bool changeAdminPassword(string szUserName, string szNewPassword)
        {
            try
            {
                string userPath = "WinNT://" + System.Environment.MachineName + "/" + szUserName;
                using (DirectoryEntry ent = new DirectoryEntry(userPath))
                {
                    ent.Invoke("SetPassword", new object[] { szNewPassword });
                    ent.CommitChanges();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method returns all the physical network card and their names. Network card name are required by other methods to retreive and change network setting of that card
        /// </summary>
        /// <returns>Array list of all the network card</returns>
        public ArrayList getPysicalNICNames()
        {
            // Only adapters with IP enabled are listed. The captions returned are what the other
            // NIC methods match against.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            ManagementObjectCollection adapters = searcher.Get();
            ArrayList nicNames = new ArrayList();
            foreach (ManagementObject adapter in adapters)
            {
                string caption = adapter["Caption"].ToString();
                nicNames.Add(caption);
            }
            return nicNames;
        }

        /// <summary>
        /// You can retrieve properties from the network NIC Card such as IP address, Subnetmask, Gateway and DNS
        /// They are stored on arraylist and added sequentially so make sure to take a look before using it. 
        /// The order of arraylist is 1-IP address, 2-Subnetmask, 3-DefaultGateway, 4-DNS
        /// </summary>
        /// <param name="szPhysicalNICName">Name of the physical NIC card. Needs to correct name as shown with second method above or part of the name (Basically the string should be part of the total name of NIC card</param>
        /// <returns></returns>
        public ArrayList GetPhysicalNICTCPIPSettings(string szPhysicalNICName)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            ManagementObjectCollection adapters = searcher.Get();
            ArrayList tcpipSettingProperties = new ArrayList();

            foreach (ManagementObject adapter in adapters)
            {
                string caption = adapter["Caption"].ToString();

                // Matches by substring, so a partial name selects the first IP-enabled adapter
                // whose caption contains it.
                if (caption.Contains(szPhysicalNICName))
                {

                    // IPAddress and IPSubnet are parallel: element i of one pairs with element i
                    // of the other.
                    string[] IPs = (string[])adapter["IPAddress"];
                    tcpipSettingProperties.Add(IPs);
                    string[] IPSubnets = (string[])adapter["IPSubnet"];
                    tcpipSettingProperties.Add(IPSubnets);
                    string[] IPGateways = (string[])adapter["DefaultIPGateway"];
                    tcpipSettingProperties.Add(IPGateways);
                    string[] DNSs = (string[])adapter["DNSServerSearchOrder"];
                    tcpipSettingProperties.Add(DNSs);
                    break;
                }

            }

            // Empty when no adapter matches. Otherwise exactly four string arrays in the order IP
            // addresses, subnets, gateways, DNS servers. An array is null when WMI reports no
            // value, for example no default gateway.
            return tcpipSettingProperties;
        }
        /// <summary>
        /// Changes the Network TCP/IP Settings of the physical NIC. Loads the setting from wmi and the changes it based on the supplied settings.
        /// </summary>
        /// <param name="szPhysicalNICName">Name of the network NIC to change the setting</param>
        /// <param name="szIPAddresses">String array containing IPs to set on machine</param>
        /// <param name="szSubnets">String array containing the corrosponding subnet masks</param>
        /// <param name="szGateways">String array containing the gateway addresses</param>
        /// <param name="szDNSServer">String array containing DNS Servers</param>
        /// <returns>True or False based on operation success of failures. </returns>
        public bool ChangePhysicalNICTCPIPSettings(string szPhysicalNICName, string[] szIPAddresses, string[] szSubnets, string[] szGateways, string[] szDNSServer)
        {
            // Replaces DNS, gateways and static addresses on the first adapter whose caption
            // contains the given name. szIPAddresses and szSubnets are paired by index. Returns
            // false when no adapter matches or a WMI call throws; true means the calls completed,
            // not that each WMI method returned 0.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            ManagementObjectCollection adapters = searcher.Get();
            bool ipConfigured = false;
            try
            {
                foreach (ManagementObject adapter in adapters)
                {
                    string caption = adapter["Caption"].ToString();
                    string interfaceIndex = adapter["InterfaceIndex"].ToString();
                    int ifc = -1;
                    // The interface index is needed later to add broadcast-mask addresses outside
                    // EnableStatic. It stays -1 if it does not parse.
                    Int32.TryParse(interfaceIndex, out ifc);
                    if (caption.Contains(szPhysicalNICName))
                    {
                        ManagementBaseObject newIP = null;
                        ManagementBaseObject setGateway = null;
                        ManagementBaseObject newDNS = null;
                        // Tell management objects to set the DNS servers for this NIC
                        newDNS = adapter.GetMethodParameters("SetDNSServerSearchOrder");
                        newDNS["DNSServerSearchOrder"] = szDNSServer;
                        newDNS = adapter.InvokeMethod("SetDNSServerSearchOrder", newDNS, null);
                        // Gateways first
                        setGateway = adapter.GetMethodParameters("SetGateways");
                        setGateway["DefaultIPGateway"] = szGateways;
                        // Each gateway is given a metric of 1.
                        setGateway["GatewayCostMetric"] = Array.ConvertAll(szGateways, gateway => 1);
                        setGateway = adapter.InvokeMethod("SetGateways", setGateway, null);

                        /***************************************
                       *  Win 2003 supports only one ip address in the broadcast network 255.255.255.255 so removing additional ip address added in that netowrk id
                       **************************************/
                        ArrayList broadcastIPs = new ArrayList();
                        if (HCUtils.IsWindowOS())
                        {
                            for (int i = 0; i < szSubnets.Length; i++)
                            {
                                if (szSubnets[i] == HCUtils.BroadCastSubnetMask)
                                {
                                    // Index i must exist in szIPAddresses, so that array needs at
                                    // least as many entries as szSubnets.
                                    broadcastIPs.Add(szIPAddresses[i]);
                                    szSubnets[i] = "255.255.255.0";
                                }
                            }
                        }
                        // EnableStatic replaces the whole address list, so it has to run before
                        // the broadcast addresses are added back.
                        newIP = adapter.GetMethodParameters("EnableStatic");
                        newIP["IPAddress"] = szIPAddresses;
                        newIP["SubnetMask"] = szSubnets;
                        adapter.InvokeMethod("EnableStatic", newIP, null);

                        // for Win2003 and windows 2000 adding secondary ipaddress to Broadcast (255.255.255.255) netowrk id
                        if (broadcastIPs != null && broadcastIPs.Count > 0)
                        {
                            //Adding all Ip address pool to NetworkConfiguration of all the addresses
                            foreach (string item in broadcastIPs)
                            {
                                HCUtils.SettingBroadcastNetMask(ifc, item, HCUtils.BroadCastSubnetMask);
                            }
                        }
                        ipConfigured = true;
                        break;
                    }

                }
            }
            catch
            {
                ipConfigured = false;
            }
            return ipConfigured;
        }
        /// <summary>
        /// Appends a secondary TCP/IP settings to the current network card. Needs to supply next avaialble IP address, subnet and gatway to attach with the network card
        /// </summary>
        /// <param name="physicalNICName">Name of the network NIC to change the setting</param>
        /// <param name="ipAddressesToAdd">String array containing IPs to add on the machine</param>
        /// <param name="subnetsToAdd">String array containing the corrosponding subnet masks</param>
        /// <param name="gatewaysToAdd">String array containing Gatways to attach</param>
        /// <returns></returns>
        public bool AddIPAddress(string physicalNICName, string[] ipAddressesToAdd, string[] subnetsToAdd, string[] gatewaysToAdd)
        {

            //Retreiving curretn settings
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            // Merges new IPv4 addresses into the adapter's current ones and rewrites the list with
            // EnableStatic. Returns true only when at least one address was actually added.
            ManagementObjectCollection adapters = searcher.Get();

            bool ipConfigured = false;
            try
            {
                foreach (ManagementObject adapter in adapters)
                {
                    string caption = adapter["Caption"].ToString();
                    //Retreivinf index of current network id
                    string interfaceIndex = adapter["InterfaceIndex"].ToString();
                    int iface = -1;
                    Int32.TryParse(interfaceIndex, out iface);
                    //Checking with whether current NIC match with the NIC we need to chnage
                    if (caption.Contains(physicalNICName))
                    {
                        int i = 0;
                        string[] currentIPs = (string[])adapter["IPAddress"];
                        string[] currentSubnets = (string[])adapter["IPSubnet"];
                        int currentIPCount = 0;
                        //Keep existing networkconfiguration in here
                        List<string> existingIPAddressList = new List<string>();
                        List<string> existingSubnetList = new List<string>();

                        /***************************************
                        *  Retreiving existing addresses
                        **************************************/
                        i = 0;
                        // IPSubnet is read at the same index as IPAddress, so both arrays must be
                        // parallel. Only IPv4 entries are kept for EnableStatic.
                        for (; i < currentIPs.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(currentIPs[i]) && !string.IsNullOrEmpty(currentSubnets[i]))
                            {
                                System.Net.IPAddress ip;
                                if (System.Net.IPAddress.TryParse(currentIPs[i], out ip)) //Filter if its ipv4 only we are interested in that.
                                {
                                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        existingIPAddressList.Add(currentIPs[i]);
                                        existingSubnetList.Add(currentSubnets[i]);
                                    }
                                }
                            }
                        }
                        currentIPCount = existingIPAddressList.Count;

                        /***************************************
                         *  Adding new adresses parameters to network nic configurations
                         **************************************/
                        i = 0;
                        for (; i < ipAddressesToAdd.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(ipAddressesToAdd[i]) && !string.IsNullOrEmpty(subnetsToAdd[i]))
                            {
                                if (!existingIPAddressList.Contains(ipAddressesToAdd[i]))
                                {
                                    existingIPAddressList.Add(ipAddressesToAdd[i]);
                                    existingSubnetList.Add(subnetsToAdd[i]);
                                }
                            }
                        }

                        /***************************************
                         *  If the count has changed after comparision with addtion of new items then using wmi class to set new network configuration values
                         **************************************/
                        if (existingIPAddressList.Count > currentIPCount)
                        {
                            // If every requested address was blank or already present, the adapter
                            // is left as it was and the method returns false.
                            ArrayList netConfigArrayList = new ArrayList();
                            /***************************************
                           *  Win 2003 supports only one ip address in the broadcast network 255.255.255.255 so removing additional ip address added in that netowrk id
                           **************************************/
                            if (HCUtils.IsWindowOS())
                            {
                                // Same broadcast-mask handling as ChangePhysicalNICTCPIPSettings,
                                // applied to the merged lists.
                                for (int j = 0; j < existingSubnetList.Count; j++)
                                {
                                    if (existingSubnetList[j] == HCUtils.BroadCastSubnetMask)
                                    {
                                        netConfigArrayList.Add(existingIPAddressList[j]);
                                        existingSubnetList[j] = "255.255.255.0";
                                    }
                                }
                            }

                            ManagementBaseObject newIP = null;
                            newIP = adapter.GetMethodParameters("EnableStatic");
                            newIP["IPAddress"] = existingIPAddressList.ToArray();
                            newIP["SubnetMask"] = existingSubnetList.ToArray();
                            adapter.InvokeMethod("EnableStatic", newIP, null);

                            // for Win2003 and windows 2000 adding secondary ipaddress to Broadcast (255.255.255.255) netowrk id
                            if (netConfigArrayList.Count > 0)
                            {
                                foreach (string item in netConfigArrayList)
                                {
                                    HCUtils.SettingBroadcastNetMask(iface, item, HCUtils.BroadCastSubnetMask);
                                }
                            }
                            ipConfigured = true;
                        }
                        // Only the first matching adapter is changed.
                        break; // we found network id of intrest and finished working on that so break loop here..
                    }
                }
            }
            catch (Exception)
            {
                ipConfigured = false;
            }

            return ipConfigured;
        }
        /// <summary>
        /// Removes the listed IPv4 addresses from the adapter's current set and applies the rest
        /// with EnableStatic. Returns true only when at least one address was removed; addresses
        /// not present are ignored.
        /// </summary>
        public bool DeleteIPAddress(string physicalNICName, string[] ipAddressToDelete)
        {

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            ManagementObjectCollection adapters = searcher.Get();
            bool ipConfigured = false;

            try
            {
                foreach (ManagementObject adapter in adapters)
                {
                    string caption = adapter["Caption"].ToString();
                    string interfaceIndex = adapter["InterfaceIndex"].ToString();
                    int iface = -1;
                    Int32.TryParse(interfaceIndex, out iface);
                    if (caption.Contains(physicalNICName))
                    {
                        int i = 0;
                        int currentIPCount = 0;
                        string[] currentIPs = (string[])adapter["IPAddress"];
                        string[] currentSubnets = (string[])adapter["IPSubnet"];
                        List<string> existingIPAddressList = new List<string>();
                        List<string> existingSubnetList = new List<string>();
                        i = 0;
                        for (; i < currentIPs.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(currentIPs[i]) && !string.IsNullOrEmpty(currentSubnets[i]))
                            {
                                System.Net.IPAddress ip;
                                if (System.Net.IPAddress.TryParse(currentIPs[i], out ip)) //Filter if its ipv4 only we are interested in that.
                                {
                                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    {
                                        existingIPAddressList.Add(currentIPs[i]);
                                        existingSubnetList.Add(currentSubnets[i]);
                                    }
                                }
                            }
                        }
                        currentIPCount = existingIPAddressList.Count;

                        i = 0;
                        for (; i < ipAddressToDelete.Length; i++)
                        {
                            if (!string.IsNullOrEmpty(ipAddressToDelete[i]))
                            {
                                if (existingIPAddressList.Contains(ipAddressToDelete[i]))
                                {
                                    int ind = existingIPAddressList.IndexOf(ipAddressToDelete[i]);
                                    existingIPAddressList.RemoveAt(ind);
                                    existingSubnetList.RemoveAt(ind);
                                }
                            }
                        }

                        if (existingIPAddressList.Count < currentIPCount)
                        {
                            ManagementBaseObject newIP = null;

                            ArrayList broadcastIPs = new ArrayList();
                            /***************************************
                           *  Win 2003 supports only one ip address in the broadcast network 255.255.255.255 so removing additional ip address added in that netowrk id
                           **************************************/
                            if (HCUtils.IsWindowOS())
                            {
                                for (int j = 0; j < existingSubnetList.Count; j++)
                                {
                                    if (existingSubnetList[j] == HCUtils.BroadCastSubnetMask)
                                    {
                                        broadcastIPs.Add(existingIPAddressList[j]);
                                        existingSubnetList[j] = "255.255.255.0";
                                    }
                                }
                            }
                            // The remaining addresses replace the whole list, which is how the
                            // deleted ones are removed.
                            newIP = adapter.GetMethodParameters("EnableStatic");
                            newIP["IPAddress"] = existingIPAddressList.ToArray();
                            newIP["SubnetMask"] = existingSubnetList.ToArray();
                            adapter.InvokeMethod("EnableStatic", newIP, null);

                            // for Win2003 and windows 2000 adding secondary ipaddress to Broadcast (255.255.255.255) netowrk id
                            if (broadcastIPs.Count > 0)
                            {
                                foreach (string item in broadcastIPs)
                                {
                                    HCUtils.SettingBroadcastNetMask(iface, item, HCUtils.BroadCastSubnetMask);
                                }
                            }
                            ipConfigured = true;
                        }
                        break;
                    }
                }
            }
            catch
            {
                ipConfigured = false;
            }

            return ipConfigured;
        }
     }
}
