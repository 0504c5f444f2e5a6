/*
 * Registers, starts and deletes a Windows service that reruns the current executable with /service
 * and a config path, working through Service Control Manager handles. Add first removes any
 * service already registered under the same name by calling Remove, then creates, configures and
 * starts a fresh one. Every SCM and service handle opened here is closed in a finally block on
 * every path.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Tunnel
{
    public class Service
    {
        private const string LongName = "BelneRio VPN Driver";
        private const string Description = "BelneRio VPN service allows BelneRio VPN to operate on a system level. Do not modify that service";

        [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Run([MarshalAs(UnmanagedType.LPWStr)]string configFile);

        /// <summary>
        /// The adapter is named after the config file's base name, so C:\cfg\wgpreconf.conf gives
        /// wgpreconf.
        /// </summary>
        public static Driver.Adapter GetAdapter(string configFile)
        {
            return new Driver.Adapter(Path.GetFileNameWithoutExtension(configFile));
        }

        public static void Add(string configFile, bool ephemeral)
        {
            // The name does not depend on configFile, so each Add replaces the one existing
            // service, and Remove builds the identical name to find it.
            var serviceName = "BelneRioVPN$wgpreconf";
            string displayName = $"{LongName}: wgpreconf";

            if(new FileInfo(configFile).Length == 0)
                throw new FileLoadException("Configuration file is empty!");

            string exe = Process.GetCurrentProcess().MainModule.FileName;
            // Both paths are quoted so that spaces in them do not split the SCM command line.
            string binPath = $"\"{exe}\" /service \"{configFile}\"";

            var scmHandle = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
            if (scmHandle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var svcHandle = Win32.OpenService(scmHandle, serviceName, Win32.ServiceAccessRights.AllAccess);
                if (svcHandle != IntPtr.Zero)
                {
                    Win32.CloseServiceHandle(svcHandle);
                    // The existing service is stopped and deleted before CreateService reuses its
                    // name, with up to 180 seconds of waiting for it to stop.
                    Remove(true);
                }
                // With demand start the service runs only when started explicitly, as below. The
                // double-null-terminated list makes it depend on Nsi and TcpIp.
                svcHandle = Win32.CreateService(scmHandle, serviceName, displayName, Win32.ServiceAccessRights.AllAccess, Win32.ServiceType.Win32OwnProcess, Win32.ServiceStartType.Demand, Win32.ServiceError.Normal, binPath, null, IntPtr.Zero, "Nsi\0TcpIp\0", null, null);
                if (svcHandle == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    Win32.ServiceSidType sidType = Win32.ServiceSidType.Unrestricted;
                    if (!Win32.ChangeServiceConfig2(svcHandle, Win32.ServiceConfigType.SidInfo, ref sidType))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    Win32.ServiceDescription description = new Win32.ServiceDescription { lpDescription = Description };
                    if (!Win32.ChangeServiceConfig2(svcHandle, Win32.ServiceConfigType.Description, ref description))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (!Win32.StartService(svcHandle, 0, null))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // For an ephemeral service, deletion only marks the entry, and the SCM removes
                    // it once the running instance stops.
                    if (ephemeral && !Win32.DeleteService(svcHandle))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    Win32.CloseServiceHandle(svcHandle);
                }
            }
            finally
            {
                Win32.CloseServiceHandle(scmHandle);
            }
        }

        public static void Remove(bool waitForStop)
        {
            var serviceName = "BelneRioVPN$wgpreconf";

            var scmHandle = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
            if (scmHandle == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var svcHandle = Win32.OpenService(scmHandle, serviceName, Win32.ServiceAccessRights.AllAccess);
                // If the service does not exist, there is nothing to remove, so this returns
                // without error.
                if (svcHandle == IntPtr.Zero)
                    return;
                try
                {
                    var status = new Win32.ServiceStatus();
                    // The result of the stop request is ignored, so a service that is already
                    // stopped still goes on to deletion.
                    Win32.ControlService(svcHandle, Win32.ServiceControl.Stop, status);
                    // Polls once a second, up to 180 times, and stops early when the state reads
                    // Stopped or the status query fails. When waitForStop is false, it does not
                    // wait at all.
                    for (int i = 0; waitForStop && i < 180 && Win32.QueryServiceStatus(svcHandle, status) && status.dwCurrentState != Win32.ServiceState.Stopped; ++i)
                        System.Threading.Thread.Sleep(1000);

                    // Error 1072 from DeleteService is tolerated. Any other failure throws after
                    // the finally blocks close both handles.
                    if (!Win32.DeleteService(svcHandle) && Marshal.GetLastWin32Error() != 1072)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    Win32.CloseServiceHandle(svcHandle);
                }
            }
            finally
            {
                Win32.CloseServiceHandle(scmHandle);
            }
        }
    }
}
