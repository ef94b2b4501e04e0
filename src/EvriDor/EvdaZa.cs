using System;
using System.Collections;
using System.ServiceProcess;

namespace EvriDor
{
    /// <summary>
    /// The service: runs the socket server and carries out the commands its clients send. Line 1
    /// of a command names a public method of MachineSettings or RegistryEntry, each following line
    /// is one of its arguments; a string[] is comma-separated and a bool is true or false.
    /// </summary>
    public class EvdaZa : ServiceBase
    {
        SocketServer socketServer;

        public EvdaZa()
        {
            ServiceName = "EvdaZa";
        }

        protected override void OnStart(string[] args)
        {
            socketServer = new SocketServer();
            socketServer.StartServer();
        }

        protected override void OnStop()
        {
            socketServer.StopServer();
        }

        public bool ProcessLinuxCommand(string command, bool fromClient, ref string description)
        {
            string[] lines = command.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string name = lines[0];
            MachineSettings machine = new MachineSettings();
            RegistryEntry registry = new RegistryEntry();
            description = "";
            try
            {
                switch (name)
                {
                    case "changeComputerName":
                        return machine.changeComputerName(Argument(lines, 1));
                    case "restartComputer":
                        machine.restartComputer();
                        return true;
                    case "changeAdminPassword":
                        return machine.changeAdminPassword(Argument(lines, 1), Argument(lines, 2));
                    case "getPysicalNICNames":
                        description = string.Join("\r\n", (string[])machine.getPysicalNICNames().ToArray(typeof(string)));
                        return true;
                    case "GetPhysicalNICTCPIPSettings":
                        ArrayList settings = machine.GetPhysicalNICTCPIPSettings(Argument(lines, 1));
                        ArrayList settingLines = new ArrayList();
                        foreach (string[] setting in settings)
                            settingLines.Add(setting == null ? "" : string.Join(",", setting));
                        description = string.Join("\r\n", (string[])settingLines.ToArray(typeof(string)));
                        return settings.Count > 0;
                    case "ChangePhysicalNICTCPIPSettings":
                        return machine.ChangePhysicalNICTCPIPSettings(Argument(lines, 1), List(lines, 2), List(lines, 3), List(lines, 4), List(lines, 5));
                    case "AddIPAddress":
                        return machine.AddIPAddress(Argument(lines, 1), List(lines, 2), List(lines, 3), List(lines, 4));
                    case "DeleteIPAddress":
                        return machine.DeleteIPAddress(Argument(lines, 1), List(lines, 2));
                    case "Read":
                        description = lines.Length > 2 ? registry.Read(lines[1], bool.Parse(lines[2])) : registry.Read(Argument(lines, 1));
                        return true;
                    case "Write":
                        return registry.Write(Argument(lines, 1), Argument(lines, 2), bool.Parse(Argument(lines, 3)));
                    case "DeleteKey":
                        return registry.DeleteKey(Argument(lines, 1), bool.Parse(Argument(lines, 2)));
                    case "DeleteSubKeyTree":
                        return registry.DeleteSubKeyTree();
                    case "SubKeyCount":
                        description = registry.SubKeyCount().ToString();
                        return true;
                    case "ValueCount":
                        description = registry.ValueCount().ToString();
                        return true;
                    case "ReadEvdaZaKey":
                        description = registry.ReadEvdaZaKey(Argument(lines, 1));
                        return true;
                    case "WriteEvdaZaKey":
                        return registry.WriteEvdaZaKey(Argument(lines, 1), Argument(lines, 2));
                    default:
                        description = "Unknown command: " + name;
                        return false;
                }
            }
            catch (Exception e)
            {
                description = e.Message;
                return false;
            }
        }

        private static string Argument(string[] lines, int index)
        {
            if (index >= lines.Length)
                throw new ArgumentException("Too few arguments for " + lines[0]);
            return lines[index];
        }

        private static string[] List(string[] lines, int index)
        {
            string line = Argument(lines, index);
            return line == "" ? new string[0] : line.Split(',');
        }
    }
}
