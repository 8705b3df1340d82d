/*
 * Runs the code between construction and Dispose under a Windows logon made from the task's
 * destination account, if one is set. The constructor calls LogonUser and impersonates the token
 * it returns. Dispose undoes the impersonation and closes the token. For a task without a user
 * name, both do nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using NORREMEX.ExtraBackup.Common;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    /// <summary>
    /// Když úloha uvádí účet Windows pro svůj cíl, přihlásí se pod ním a do Dispose jej
    /// zastupuje; bez účtu nic nemění.
    /// </summary>
    public class WindowsImpersonation : IDisposable
    {
        /// <summary>
        /// With a new-credentials logon the local identity stays the same; the given account is
        /// used only for outbound network access, such as a share at the destination.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private IntPtr token = IntPtr.Zero;
        private WindowsImpersonationContext context;

        public WindowsImpersonation(TaskWork task)
        {
            Task settings = task.Settings;
            if (string.IsNullOrEmpty(settings.Task_destinationUserName))
                return;

            if (!LogonUser(settings.Task_destinationUserName, settings.Task_destinationUserDomain, settings.Task_destinationUserPassword,
                LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            context = WindowsIdentity.Impersonate(token);
        }

        public void Dispose()
        {
            if (context != null)
                context.Undo();
            if (token != IntPtr.Zero)
                CloseHandle(token);
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
