/*
 * Logs on a Windows account by name and password, copies its token at impersonation level and
 * switches the calling thread to that identity. Impersonate wraps ImpersonateUser and keeps the
 * returned context in newUser, which DisImpersonate later reverts, so the two are called as a
 * pair. A failing Win32 call makes ImpersonateUser return null and leave a message in szError,
 * while Impersonate turns both null and exceptions into false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace EvriDor
{
    /// <summary>
    /// This class encapsulates the windows impersonation and does not require the use of administrator privilege
    /// </summary>
    public class Impersonation
    {
        /// <summary>
        /// Logon type 2 (interactive) and provider 0 (the system default) go straight to LogonUser.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Context from the last Impersonate call; a failed call overwrites it with null.
        /// </summary>
        private WindowsImpersonationContext newUser;
        /// <summary>
        /// Set only when LogonUser or DuplicateToken fails and never reset on success, so it is
        /// meaningful only after a false result.
        /// </summary>
        public string szError = string.Empty;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error return the failure code right after a false
        /// result.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(string pszUsername,
                                            string pszDomain,
                                            string pszPassword,
                                            int dwLogonType,
                                            int dwLogonProvider,
                                            ref IntPtr phToken
                                            );

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr ExistingTokenHandle,
                    int SECURITY_IMPERSONATION_LEVEL,
                    ref IntPtr DuplicateTokenHandle);

        public WindowsImpersonationContext ImpersonateUser(string szUsername, string szDomain, string szPassword)
        {
            IntPtr hToken = IntPtr.Zero;
            IntPtr hDupedToken = IntPtr.Zero;

            // An empty domain triggers parsing, so CORP\alice becomes domain CORP and user alice.
            // A null domain skips this whole block.
            if (szDomain == "")
            {
                string domainUser = szUsername;
                if (domainUser.IndexOf("\\") != -1)
                {
                    string[] parts = domainUser.Split(new char[] { '\\' });
                    szDomain = parts[0];
                    szUsername = parts[1];
                }

                // With the domain still empty, the current process identity supplies it: running
                // as HOST\svc gives HOST.
                if (string.IsNullOrEmpty(szDomain))
                {
                    domainUser = WindowsIdentity.GetCurrent().Name;
                    if (domainUser.IndexOf("\\") != -1)
                    {
                        string[] parts = domainUser.Split(new char[] { '\\' });
                        szDomain = parts[0];
                    }
                } 
            }


            try
            {
                // Call LogonUser to obtain a handle to an access token.
                bool returnValue = LogonUser(szUsername, szDomain, szPassword,
                              LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT,
                              ref hToken);

                // Returning from inside try still runs the finally block, which closes hToken.
                if (returnValue == false)
                {
                    int ret = Marshal.GetLastWin32Error();
                    szError = "LogonUser() failed with error code: " + ret + " for credentials (Username = " + szUsername
                          + ")";
                    return null;
                }

                // Copies the logon token at the SecurityImpersonation level; that copy, not the
                // logon token, backs the WindowsIdentity below.
                bool retVal = DuplicateToken(hToken, (int)SECURITY_IMPERSONATION_LEVEL.SecurityImpersonation, ref hDupedToken);
                if (false == retVal)
                {
                    int ret = Marshal.GetLastWin32Error();
                    // The handle is closed and zeroed here so the finally block skips it instead
                    // of closing it a second time.
                    CloseHandle(hToken);
                    hToken = IntPtr.Zero;
                    szError = "DuplicateToken() failed with error code: " + ret + "\r\n";
                    return null;
                }
                else
                {
                    WindowsIdentity newId = new WindowsIdentity(hDupedToken);
                    // Switches the current thread to the new identity; the returned context is
                    // what reverts it.
                    WindowsImpersonationContext impersonatedUser = newId.Impersonate();
                    return impersonatedUser;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on every exit path, including success, so both token handles are closed
                // once the context exists.
                if (hToken != IntPtr.Zero) CloseHandle(hToken);
                if (hDupedToken != IntPtr.Zero) CloseHandle(hDupedToken);
            }
        }

        /// <summary>
        /// Impersonates the specified user, and returns true or false based on if the caller could be impersonated as the user.
        /// </summary>
        /// <param name="szUsername">User Name</param>
        /// <param name="szDomain">User Domain Name</param>
        /// <param name="szPassword">User Password</param>
        /// <returns>Returns if the caller can be impersonated or not</returns>
        public bool Impersonate(string szUsername, string szDomain, string szPassword)
        {
            // Any exception from ImpersonateUser becomes false without touching szError, which
            // then keeps whatever earlier text it had.
            try
            {
                newUser = ImpersonateUser(szUsername, szDomain, szPassword);
                if (newUser != null)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes the impersonated connection.
        /// </summary>
        /// <returns>Returns true or false depending on whether it could close the impersonated connection</returns>
        public bool DisImpersonate()
        {
            // With no stored context, because Impersonate was never called or failed, there is
            // nothing to revert and the method reports true.
            if (newUser != null)
            {
                try
                {
                    // Undo returns the thread to its identity before Impersonate; only an
                    // exception here yields false.
                    newUser.Undo();
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
    }
}
