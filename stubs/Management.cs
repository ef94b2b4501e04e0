// Stands in for Windows' WMI (System.Management), which Mono lacks: the instances are the
// elements of the machine file, their attributes the properties and their repeated child
// elements the array properties; the methods that MachineSettings calls change that file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    public class ManagementPath
    {
        internal readonly string Path;

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; } = new ConnectionOptions();
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData { Value = owner[propertyName] }; }
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // A property the instance has no value for is null, as WMI reports an empty array.
        public object this[string propertyName]
        {
            get
            {
                object value;
                properties.TryGetValue(propertyName, out value);
                return value;
            }
            set { properties[propertyName] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        internal readonly string className;
        readonly int ordinal;

        public ManagementScope Scope { get; internal set; } = new ManagementScope();

        internal ManagementObject(string className, int ordinal, XmlElement instance)
        {
            this.className = className;
            this.ordinal = ordinal;
            if (instance == null)
                return;
            foreach (XmlAttribute property in instance.Attributes)
                this[property.Name] = property.Value;
            foreach (XmlElement item in instance.SelectNodes("*"))
                if (this[item.Name] == null)
                    this[item.Name] = Values(instance, item.Name);
        }

        static string[] Values(XmlElement instance, string property)
        {
            return instance.SelectNodes(property).Cast<XmlElement>().Select(e => e.InnerText).ToArray();
        }

        // Binds the local computer system, Win32_ComputerSystem.Name='<this machine>'.
        public ManagementObject(ManagementPath path)
            : this("Win32_ComputerSystem", 0, null)
        {
            Match key = Regex.Match(path.Path, @"^Win32_ComputerSystem\.Name='([^']*)'$");
            if (!key.Success || !key.Groups[1].Value.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Not found: " + path.Path);
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            XmlDocument machine = MachineFile.Load();
            XmlElement instance = (XmlElement)MachineFile.Instances(machine, className)[ordinal];
            ManagementBaseObject outParameters = new ManagementBaseObject();
            outParameters["ReturnValue"] = Invoke(machine, instance, methodName, inParameters);
            MachineFile.Save(machine);
            return outParameters;
        }

        uint Invoke(XmlDocument machine, XmlElement instance, string methodName, ManagementBaseObject parameters)
        {
            switch (methodName)
            {
                case "Rename":
                    string name = (string)parameters["Name"];
                    if (name == null || !Regex.IsMatch(name, "^(?![0-9]+$)[A-Za-z0-9-]{1,15}$"))
                        return 123;
                    instance.SetAttribute("PendingName", name);
                    return 0;
                case "Win32Shutdown":
                    if (!Scope.Options.EnablePrivileges)
                        return 1314;
                    if ((Convert.ToInt32(parameters["Flags"]) & 2) != 0)
                    {
                        XmlElement computer = (XmlElement)MachineFile.Instances(machine, "Win32_ComputerSystem")[0];
                        if (computer.HasAttribute("PendingName"))
                            computer.SetAttribute("Name", computer.GetAttribute("PendingName"));
                        computer.RemoveAttribute("PendingName");
                        instance.SetAttribute("Restarts", (int.Parse(instance.GetAttribute("Restarts")) + 1).ToString());
                    }
                    return 0;
                case "SetDNSServerSearchOrder":
                    Replace(instance, "DNSServerSearchOrder", (string[])parameters["DNSServerSearchOrder"]);
                    return 0;
                case "SetGateways":
                    Replace(instance, "DefaultIPGateway", (string[])parameters["DefaultIPGateway"]);
                    return 0;
                case "EnableStatic":
                    string[] addresses = (string[])parameters["IPAddress"];
                    string[] masks = (string[])parameters["SubnetMask"];
                    if (addresses.Length != masks.Length)
                        return 66;
                    IPAddress parsed;
                    if (addresses.Any(a => !IPAddress.TryParse(a, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork))
                        return 70;
                    // EnableStatic sets the IPv4 addresses; the IPv6 ones and their prefixes stay.
                    string[] currentAddresses = Values(instance, "IPAddress");
                    string[] currentMasks = Values(instance, "IPSubnet");
                    int[] ipv6 = Enumerable.Range(0, currentAddresses.Length).Where(i => currentAddresses[i].Contains(":")).ToArray();
                    Replace(instance, "IPAddress", addresses.Concat(ipv6.Select(i => currentAddresses[i])).ToArray());
                    Replace(instance, "IPSubnet", masks.Concat(ipv6.Select(i => currentMasks[i])).ToArray());
                    return 0;
                default:
                    throw new InvalidOperationException("Method not found: " + methodName);
            }
        }

        static void Replace(XmlElement instance, string property, string[] values)
        {
            foreach (XmlNode old in instance.SelectNodes(property))
                instance.RemoveChild(old);
            foreach (string value in values)
                instance.AppendChild(instance.OwnerDocument.CreateElement(property)).InnerText = value;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path)
            : base(path, -1, null)
        {
        }

        public void Get()
        {
            if (MachineFile.Instances(MachineFile.Load(), className).Count == 0)
                throw new InvalidOperationException("Invalid class: " + className);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(className, Scope, instance => true);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> instances = new List<ManagementObject>();

        internal ManagementObjectCollection(string className, ManagementScope scope, Func<ManagementObject, bool> where)
        {
            XmlNodeList elements = MachineFile.Instances(MachineFile.Load(), className);
            for (int i = 0; i < elements.Count; i++)
            {
                ManagementObject instance = new ManagementObject(className, i, (XmlElement)elements[i]) { Scope = scope };
                if (where(instance))
                    instances.Add(instance);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }
    }

    // Runs WQL of the form SELECT * FROM class [WHERE property = 'value' [AND ...]].
    public class ManagementObjectSearcher
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match select = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+\s*=\s*'[^']*'(?:\s+AND\s+\w+\s*=\s*'[^']*')*))?\s*$", RegexOptions.IgnoreCase);
            if (!select.Success)
                throw new InvalidOperationException("Invalid query: " + query);
            Match[] conditions = Regex.Matches(select.Groups[2].Value, @"(\w+)\s*=\s*'([^']*)'").Cast<Match>().ToArray();
            return new ManagementObjectCollection(select.Groups[1].Value, new ManagementScope(),
                instance => conditions.All(c => string.Equals(instance[c.Groups[1].Value] as string, c.Groups[2].Value, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
