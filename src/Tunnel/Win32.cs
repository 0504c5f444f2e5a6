/*
 * The Service Control Manager calls of advapi32.dll that Service makes, with the values they take.
 */
using System;
using System.Runtime.InteropServices;

namespace Tunnel
{
    public static class Win32
    {
        /// <summary>
        /// Each enum carries only the raw values these imports are called with; most declare one
        /// member, and ServiceConfigType declares two, one for each ChangeServiceConfig2 overload.
        /// </summary>
        public enum ScmAccessRights : uint { AllAccess = 0xF003F }

        public enum ServiceAccessRights : uint { AllAccess = 0xF01FF }

        public enum ServiceType : uint { Win32OwnProcess = 0x10 }

        public enum ServiceStartType : uint { Demand = 3 }

        public enum ServiceError : uint { Normal = 1 }

        public enum ServiceSidType : uint { Unrestricted = 1 }

        public enum ServiceConfigType : uint { Description = 1, SidInfo = 5 }

        public enum ServiceControl : uint { Stop = 1 }

        public enum ServiceState : uint { Stopped = 1 }

        /// <summary>
        /// Marshalled as a struct holding one pointer to a UTF-16 string, which suits the wide
        /// ChangeServiceConfig2W entry point that receives it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ServiceDescription
        {
            public string lpDescription;
        }

        /// <summary>
        /// A class rather than a struct, so it is passed by reference and the [In, Out] parameters
        /// below copy what the service manager writes back into the caller's object; the fields
        /// must keep this order for the sequential layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class ServiceStatus
        {
            public uint dwServiceType;
            /// <summary>
            /// Typed as ServiceState so callers can compare it with Stopped directly; other state
            /// values still fit, since the enum's underlying type is uint.
            /// </summary>
            public ServiceState dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        /// <summary>
        /// Handle-returning imports yield IntPtr.Zero on failure, and SetLastError lets
        /// Marshal.GetLastWin32Error read the reason afterwards; each handle obtained should be
        /// released with CloseServiceHandle.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, ScmAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr scManager, string serviceName, ServiceAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, ServiceAccessRights desiredAccess, ServiceType serviceType, ServiceStartType startType, ServiceError errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);

        /// <summary>
        /// Both overloads bind to one entry point and differ only in the info type passed by
        /// reference; infoLevel must match it, SidInfo with ServiceSidType and Description with
        /// ServiceDescription.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        public static extern bool ChangeServiceConfig2(IntPtr service, ServiceConfigType infoLevel, ref ServiceSidType info);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        public static extern bool ChangeServiceConfig2(IntPtr service, ServiceConfigType infoLevel, ref ServiceDescription info);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool StartService(IntPtr service, int numServiceArgs, string[] serviceArgVectors);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool ControlService(IntPtr service, ServiceControl control, [In, Out] ServiceStatus serviceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool QueryServiceStatus(IntPtr service, [In, Out] ServiceStatus serviceStatus);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr handle);
    }
}
