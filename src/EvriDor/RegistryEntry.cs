/*
 * Reads, writes and deletes values under three fixed subkeys of HKEY_LOCAL_MACHINE: the Virtual
 * Machine External and Guest keys and the component's own key. Each method opens the subkey it
 * needs, does one operation and closes it. Every method catches its exceptions and reports failure
 * as an empty string, false or zero instead of throwing, so callers cannot tell a missing key from
 * an access error. None of them creates a subkey, so writes need the key to exist.
 */
using System;
using Microsoft.Win32;
namespace EvriDor
{
    class RegistryEntry
    {
        /// <summary>
        /// Left false here, so getErrorMessage yields an empty string rather than the exception
        /// text.
        /// </summary>
        private bool showError = false;
        string subKeyExternal = @"SOFTWARE\Microsoft\Virtual Machine\External\";
        string subKeyGuest = @"SOFTWARE\Microsoft\Virtual Machine\Guest\";
        string subKeyHC = @"SOFTWARE\EvriDor\HyperVComponent";
        /// <summary>
        /// All three subkey paths are resolved relative to HKEY_LOCAL_MACHINE.
        /// </summary>
        RegistryKey baseRegistryKey = Registry.LocalMachine;

        public string Read(string KeyName, bool external)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;
            // Open a subKey as read-only
            try
            {
                // external selects the External key, otherwise Guest. A missing subkey throws inside
                // the try and a missing value reads as empty, so the caller gets an empty string
                // instead of an exception.
                string sk1 = subKeyExternal;
                if (!external) sk1 = subKeyGuest;
                RegistryKey sk2 = rk.OpenSubKey(sk1);
                // If the RegistrySubKey doesn't exist -> (null)
                string s = sk2.GetValue(KeyName, "").ToString();
                sk2.Close();
                rk.Close();
                return s;
            }
            catch (Exception)
            {
                return "";
            }
        }
        /// <summary>
        /// Same as Read(KeyName, true): this overload always reads the External key.
        /// </summary>
        public string Read(string KeyName)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;
            // Open a subKey as read-only
            try
            {
                // GetValue falls back to an empty string for a missing value, and ToString turns
                // other kinds into text, so a DWORD 5 comes back as "5".
                RegistryKey sk2 = rk.OpenSubKey(subKeyExternal);
                // If the RegistrySubKey doesn't exist -> (null)
                string s = sk2.GetValue(KeyName, "").ToString();
                sk2.Close();
                rk.Close();
                return s;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// external picks External over Guest. If the subkey is missing, OpenSubKey returns null,
        /// SetValue throws and the result is false. SetValue infers the value kind from Value, so
        /// an int is stored as a DWORD.
        /// </summary>
        public bool Write(string KeyName, object Value, bool external)
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1;
                if (external)
                    sk1 = rk.OpenSubKey(subKeyExternal, true);
                else
                    sk1 = rk.OpenSubKey(subKeyGuest, true);
                sk1.SetValue(KeyName, Value);
                sk1.Close();
                rk.Close();
                return true;
            }
            catch (Exception e)
            {
                getErrorMessage(e, "Writing registry " + KeyName);
                return false;
            }
        }

        /// <summary>
        /// Despite its name this removes one value, not a key, from External or Guest.
        /// </summary>
        public bool DeleteKey(string KeyName, bool external)
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1;
                if (external)
                    sk1 = rk.OpenSubKey(subKeyExternal, true);
                else
                    sk1 = rk.OpenSubKey(subKeyGuest, true);

                if (sk1 == null) return true; //key doesn't exists
                // DeleteValue throws when the value is absent, so a missing value returns false
                // while a missing subkey returns true.
                using (sk1) sk1.DeleteValue(KeyName);
                rk.Close();
                return true;
            }
            catch (Exception exc)
            {
                getErrorMessage(exc, "Writing registry " + KeyName.ToUpper());
                return false;
            }
        }
        /// <summary>
        /// Removes the External key with all its subkeys and values; the Guest and component keys
        /// are untouched.
        /// </summary>
        public bool DeleteSubKeyTree()
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // Opening read-only first tests existence, since DeleteSubKeyTree throws on a
                // missing key; the handle is closed before the delete.
                RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                if (sk1 != null)
                {
                    sk1.Close();
                    rk.DeleteSubKeyTree(subKeyExternal);
                }
                return true;
            }
            catch (Exception e)
            {
                getErrorMessage(e, "Deleting SubKey " + subKeyExternal);
                return false;
            }
        }
        /// <summary>
        /// Counts direct subkeys of External; a missing key and an error both give 0.
        /// </summary>
        public int SubKeyCount()
        {
            try
            {
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                // The using block disposes sk1 after the count is read, even though it returns
                // from inside.
                if (sk1 != null) using (sk1) return sk1.SubKeyCount;
                return 0;
            }
            catch (Exception e)
            {
                getErrorMessage(e, "Retriving subkeys of " + subKeyExternal);
                return 0;
            }
        }
        /// <summary>
        /// Counts values directly under External, with the same 0 for a missing key or an error.
        /// </summary>
        public int ValueCount()
        {
            try
            {
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                if (sk1 != null) using (sk1) return sk1.ValueCount;
                return 0;
            }
            catch (Exception e)
            {
                getErrorMessage(e, "Retriving keys of " + subKeyExternal);
                return 0;

            }
        }
        /// <summary>
        /// Returns the exception message only when showError is set; Title plays no part in the
        /// result.
        /// </summary>
        public string getErrorMessage(Exception e, string Title)
        {
            if (showError)
                return e.Message;
            else
                return "";
        }

        /// <summary>
        /// Reads from the component key with the same rules as Read, so a missing key or value
        /// gives an empty string.
        /// </summary>
        public string ReadEvdaZaKey(string keyName)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;
            // Open a subKey as read-only
            try
            {
                RegistryKey sk2 = rk.OpenSubKey(subKeyHC);
                // If the RegistrySubKey doesn't exist -> (null)
                string s = sk2.GetValue(keyName, "").ToString();
                sk2.Close();
                rk.Close();
                return s;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Writes to the component key; like Write, it needs the key to exist and returns false
        /// otherwise.
        /// </summary>
        public bool WriteEvdaZaKey(string keyName, object Value)
        {
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1;
                sk1 = rk.OpenSubKey(subKeyHC, true);
                sk1.SetValue(keyName, Value);
                sk1.Close();
                rk.Close();
                return true;
            }
            catch (Exception e)
            {
                getErrorMessage(e, "Writing registry " + keyName);
                return false;
            }
        }
    }
}
