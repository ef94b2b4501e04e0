// Stands in for Windows: the machine that WMI and the WinNT provider report on is an XML file,
// named by the variable EVRIDOR_MACHINE, read at each call and written back at each change.
using System;
using System.Xml;

namespace System.Management
{
    internal static class MachineFile
    {
        public const string Variable = "EVRIDOR_MACHINE";

        static string Path
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(Variable);
                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException(Variable + " does not name the machine file");
                return path;
            }
        }

        public static XmlDocument Load()
        {
            XmlDocument machine = new XmlDocument();
            machine.Load(Path);
            return machine;
        }

        public static void Save(XmlDocument machine)
        {
            machine.Save(Path);
        }

        // The instances of a WMI class are the elements of that name.
        public static XmlNodeList Instances(XmlDocument machine, string className)
        {
            return machine.DocumentElement.SelectNodes(className);
        }
    }
}
