using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

namespace EvriDor.Tests
{
    // Each test runs on its own copy of the sample machine that stubs/ stands in for.
    [Collection("service")]
    public class MachineCommandTests : IDisposable
    {
        const string Second = "Adapter #2";
        readonly string machineFile = Path.GetTempFileName();

        public MachineCommandTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.xml"), machineFile, true);
            Environment.SetEnvironmentVariable("EVRIDOR_MACHINE", machineFile);
        }

        public void Dispose()
        {
            File.Delete(machineFile);
        }

        XmlElement Machine(string xpath)
        {
            XmlDocument machine = new XmlDocument();
            machine.Load(machineFile);
            return (XmlElement)machine.DocumentElement.SelectSingleNode(xpath);
        }

        string[] List(string adapter, string property)
        {
            return Machine("Win32_NetworkAdapterConfiguration[contains(@Caption, '" + adapter + "')]").SelectNodes(property).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void RenameTakesEffectOnRestart()
        {
            Service.AssertReply(Service.Send("changeComputerName", ""), "False", "");
            Service.AssertReply(Service.Send("changeComputerName", "GUEST02"), "True", "");
            Assert.Equal("GUEST01", Machine("Win32_ComputerSystem").GetAttribute("Name"));
            Service.AssertReply(Service.Send("restartComputer"), "True", "");
            Assert.Equal("GUEST02", Machine("Win32_ComputerSystem").GetAttribute("Name"));
            Assert.Equal("1", Machine("Win32_OperatingSystem").GetAttribute("Restarts"));
        }

        [Fact]
        public void PasswordOfKnownAccountOnly()
        {
            Service.AssertReply(Service.Send("changeAdminPassword", "Nobody", "S3cret!"), "False", "");
            Service.AssertReply(Service.Send("changeAdminPassword", "Administrator", "S3cret!"), "True", "");
            using (SHA256 sha = SHA256.Create())
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("S3cret!"))).Replace("-", ""),
                    Machine("Win32_UserAccount[@Name='Administrator']").GetAttribute("PasswordHash"));
        }

        [Fact]
        public void ListsIPEnabledAdapters()
        {
            Service.AssertReply(Service.Send("getPysicalNICNames"), "True",
                "[00000001] Microsoft Hyper-V Network Adapter\r\n[00000002] Microsoft Hyper-V Network Adapter #2");
        }

        [Fact]
        public void ReadsSettingsOfFirstMatchingAdapter()
        {
            Service.AssertReply(Service.Send("GetPhysicalNICTCPIPSettings", "Hyper-V"), "True",
                "192.0.2.10,fe80::215:5dff:fe00:101\r\n255.255.255.0,64\r\n192.0.2.1\r\n192.0.2.53,198.51.100.53");
            Service.AssertReply(Service.Send("GetPhysicalNICTCPIPSettings", Second), "True", "198.51.100.20\r\n255.255.255.0\r\n\r\n");
            Service.AssertReply(Service.Send("GetPhysicalNICTCPIPSettings", "WAN Miniport"), "False", "");
        }

        [Fact]
        public void ReplacesSettings()
        {
            Service.AssertReply(Service.Send("ChangePhysicalNICTCPIPSettings", "No such adapter", "198.51.100.30", "255.255.255.0", "", ""), "False", "");
            Service.AssertReply(Service.Send("ChangePhysicalNICTCPIPSettings", Second, "198.51.100.30,198.51.100.31", "255.255.255.0,255.255.0.0", "198.51.100.1", "192.0.2.53"), "True", "");
            Assert.Equal(new[] { "198.51.100.30", "198.51.100.31" }, List(Second, "IPAddress"));
            Assert.Equal(new[] { "255.255.255.0", "255.255.0.0" }, List(Second, "IPSubnet"));
            Assert.Equal(new[] { "198.51.100.1" }, List(Second, "DefaultIPGateway"));
            Assert.Equal(new[] { "192.0.2.53" }, List(Second, "DNSServerSearchOrder"));
        }

        [Fact]
        public void AddsOnlyNewAddresses()
        {
            Service.AssertReply(Service.Send("AddIPAddress", Second, "198.51.100.20", "255.255.255.0", ""), "False", "");
            Service.AssertReply(Service.Send("AddIPAddress", Second, "198.51.100.20,198.51.100.21", "255.255.255.0,255.255.255.128", ""), "True", "");
            Assert.Equal(new[] { "198.51.100.20", "198.51.100.21" }, List(Second, "IPAddress"));
            Assert.Equal(new[] { "255.255.255.0", "255.255.255.128" }, List(Second, "IPSubnet"));
            Service.AssertReply(Service.Send("AddIPAddress", "No such adapter", "198.51.100.22", "255.255.255.0", ""), "False", "");
        }

        [Fact]
        public void DeletesPresentAddressesAndKeepsIPv6()
        {
            Service.AssertReply(Service.Send("DeleteIPAddress", "Hyper-V", "192.0.2.99"), "False", "");
            Service.AssertReply(Service.Send("AddIPAddress", "Hyper-V", "192.0.2.11", "255.255.255.0", ""), "True", "");
            Service.AssertReply(Service.Send("DeleteIPAddress", "Hyper-V", "192.0.2.10"), "True", "");
            Assert.Equal(new[] { "192.0.2.11", "fe80::215:5dff:fe00:101" }, List("Hyper-V", "IPAddress"));
            Assert.Equal(new[] { "255.255.255.0", "64" }, List("Hyper-V", "IPSubnet"));
        }
    }
}
