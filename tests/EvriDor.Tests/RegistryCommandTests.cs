using Microsoft.Win32;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace EvriDor.Tests
{
    [Collection("service")]
    public class RegistryCommandTests
    {
        const string External = @"SOFTWARE\Microsoft\Virtual Machine\External";
        readonly Service service;

        // The integration services and setup create these keys on a real guest.
        public RegistryCommandTests(Service service)
        {
            this.service = service;
            foreach (string key in new[] { External, @"SOFTWARE\Microsoft\Virtual Machine\Guest", @"SOFTWARE\EvriDor\HyperVComponent" })
                Registry.LocalMachine.CreateSubKey(key).Close();
        }

        [Fact]
        public void WelcomeThenOneXmlReplyAndClose()
        {
            string text = Service.Exchange("ValueCount");
            Assert.StartsWith("connected\r\n.\r\n<Command><action>command-result</action><result>True</result><hc-error-number>1</hc-error-number><description>", text);
            Assert.EndsWith("</description></Command>\r\n.\r\n", text);
        }

        [Fact]
        public void OnlyAllowedCallersAreServed()
        {
            RegistryKey component = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvriDor\HyperVComponent", true);
            try
            {
                component.SetValue("AllowedClients", "192.0.2.1");
                using (TcpClient client = new TcpClient("127.0.0.1", HCUtils.DefaultServerPort))
                {
                    client.ReceiveTimeout = 2000;
                    Assert.Equal("", new StreamReader(client.GetStream()).ReadToEnd());
                }
                component.SetValue("AllowedClients", "192.0.2.1, 127.0.0.1");
                Service.AssertReply(Service.Send("ReadEvdaZaKey", "AllowedClients"), "True", "192.0.2.1, 127.0.0.1");
            }
            finally
            {
                component.DeleteValue("AllowedClients");
                component.Close();
            }
        }

        [Fact]
        public void UnknownCommandAndTooFewArgumentsAnswerFalse()
        {
            Service.AssertReply(Service.Send("Bogus"), "False", "Unknown command: Bogus");
            Service.AssertReply(Service.Send("Write", "name", "value"), "False", "Too few arguments for Write");
            Service.AssertReply(Service.Send("Write", "name", "value", "maybe"), "False", "String was not recognized as a valid Boolean.");
        }

        [Fact]
        public void WriteThenReadExternalAndGuest()
        {
            Service.AssertReply(Service.Send("Write", "Name", "external", "true"), "True", "");
            Service.AssertReply(Service.Send("Write", "Name", "guest", "false"), "True", "");
            Service.AssertReply(Service.Send("Read", "Name"), "True", "external");
            Service.AssertReply(Service.Send("Read", "Name", "true"), "True", "external");
            Service.AssertReply(Service.Send("Read", "Name", "false"), "True", "guest");
            Service.AssertReply(Service.Send("Read", "Missing", "false"), "True", "");
            Service.AssertReply(Service.Send("Write", "City", "Zürich", "true"), "True", "");
            Service.AssertReply(Service.Send("Read", "City"), "True", "Zürich");
        }

        [Fact]
        public void DeleteKeyOfPresentMissingValueAndMissingKey()
        {
            Service.Send("Write", "Gone", "1", "false");
            Service.AssertReply(Service.Send("DeleteKey", "Gone", "false"), "True", "");
            Service.AssertReply(Service.Send("DeleteKey", "Gone", "false"), "False", "");
            Registry.LocalMachine.DeleteSubKeyTree(External);
            Service.AssertReply(Service.Send("DeleteKey", "Gone", "true"), "True", "");
        }

        [Fact]
        public void CountsThenDeleteSubKeyTreeAndWriteToMissingKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(External, false);
            Registry.LocalMachine.CreateSubKey(External + @"\Child").Close();
            Service.Send("Write", "One", "1", "true");
            Service.Send("Write", "Two", "2", "true");
            Service.AssertReply(Service.Send("SubKeyCount"), "True", "1");
            Service.AssertReply(Service.Send("ValueCount"), "True", "2");
            Service.AssertReply(Service.Send("DeleteSubKeyTree"), "True", "");
            Assert.Null(Registry.LocalMachine.OpenSubKey(External));
            Service.AssertReply(Service.Send("SubKeyCount"), "True", "0");
            Service.AssertReply(Service.Send("ValueCount"), "True", "0");
            Service.AssertReply(Service.Send("DeleteSubKeyTree"), "True", "");
            Service.AssertReply(Service.Send("Write", "One", "1", "true"), "False", "");
        }

        [Fact]
        public void WriteThenReadComponentSetting()
        {
            Service.AssertReply(Service.Send("WriteEvdaZaKey", "Interval", "30"), "True", "");
            Service.AssertReply(Service.Send("ReadEvdaZaKey", "Interval"), "True", "30");
            Assert.Equal("30", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvriDor\HyperVComponent").GetValue("Interval"));
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EvriDor");
            Service.AssertReply(Service.Send("WriteEvdaZaKey", "Interval", "30"), "False", "");
        }

        [Fact]
        public void StoppingTheServiceClosesThePort()
        {
            service.StopListening();
            try
            {
                Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", HCUtils.DefaultServerPort));
            }
            finally
            {
                service.StartListening();
            }
            Service.AssertReply(Service.Send("Bogus"), "False", "Unknown command: Bogus");
        }
    }
}
