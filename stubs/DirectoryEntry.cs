// Stands in for Windows' WinNT directory provider (System.DirectoryServices), which Mono lacks:
// the local accounts are the Win32_UserAccount elements of the machine file.
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        readonly string path;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        // Binds WinNT://<this machine>/<account>.
        public object Invoke(string methodName, params object[] args)
        {
            Match user = Regex.Match(path, "^WinNT://([^/]+)/([^/]+)$");
            if (!user.Success || !user.Groups[1].Value.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new COMException("The network path was not found.");
            XmlDocument machine = MachineFile.Load();
            foreach (XmlElement account in MachineFile.Instances(machine, "Win32_UserAccount"))
            {
                if (!account.GetAttribute("Name").Equals(user.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (methodName != "SetPassword")
                    throw new NotSupportedException("Unknown method: " + methodName);
                using (SHA256 sha = SHA256.Create())
                    account.SetAttribute("PasswordHash", BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((string)args[0]))).Replace("-", ""));
                MachineFile.Save(machine);
                return null;
            }
            throw new COMException("The user name could not be found.");
        }

        // SetPassword takes effect at once: there is no property cache to commit.
        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }
}
