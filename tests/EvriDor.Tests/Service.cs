using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace EvriDor.Tests
{
    // Runs the service as mono-service does, through OnStart and OnStop.
    public class Service : EvdaZa
    {
        public void StartListening()
        {
            OnStart(new string[0]);
            Thread.Sleep(200);
        }

        public void StopListening()
        {
            OnStop();
            Thread.Sleep(200);
        }

        readonly string registry;

        public Service()
        {
            // Mono's registry for HKLM, in a folder of the tests' own.
            registry = Path.Combine(Path.GetTempPath(), "evridor-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
            StartListening();
        }

        protected override void Dispose(bool disposing)
        {
            StopListening();
            if (Directory.Exists(registry))
                Directory.Delete(registry, true);
            base.Dispose(disposing);
        }

        // Sends one command and returns all that the server writes before it closes.
        public static string Exchange(string command)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", HCUtils.DefaultServerPort))
            {
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(command + "\r\n.\r\n");
                stream.Write(bytes, 0, bytes.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        // Sends the lines of one command and returns the XML reply.
        public static XmlElement Send(params string[] lines)
        {
            string text = Exchange(string.Join("\r\n", lines));
            Assert.StartsWith("connected\r\n.\r\n", text);
            Assert.EndsWith("\r\n.\r\n", text);
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(text.Substring(14, text.Length - 19));
            return reply.DocumentElement;
        }

        public static void AssertReply(XmlElement reply, string result, string description)
        {
            Assert.Equal(result, reply["result"].InnerText);
            Assert.Equal(description, reply["description"].InnerText);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }
}
