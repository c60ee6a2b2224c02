/*
 * Reboots a remote Windows machine through WMI. It connects to the root\cimv2 namespace at the
 * given address with the supplied credentials, then invokes Win32Shutdown with fixed flags on each
 * Win32_OperatingSystem instance it returns.
 */
using System;
using System.Management;

namespace DRAVEVIA.CIU.NmsContexts
{
    class ComputerUtils
    {
        public static void ForceReboot(string ip, string user, string password)
        {
            var connOptions = new ConnectionOptions()
            {
                Username = user,
                Password = password,
            };
            using var mgmtClas = new ManagementClass(new ManagementScope($@"\\{ip}\root\cimv2", connOptions), new ManagementPath("Win32_OperatingSystem"), null);
            mgmtClas.Get();
            // Privileges are enabled on the scope before the method is invoked, because
            // Win32Shutdown needs the caller's shutdown privilege to be active.
            mgmtClas.Scope.Options.EnablePrivileges = true;
            using var inParams = mgmtClas.GetMethodParameters("Win32Shutdown");
            inParams["Flags"] = "6";
            inParams["Reserved"] = "0";
            using var instances = mgmtClas.GetInstances();
            foreach (ManagementObject operatingSystem in instances)
            {
                // Each enumerated instance is disposed right after its call, so the loop holds no
                // more than one instance at a time.
                using (operatingSystem) operatingSystem.InvokeMethod("Win32Shutdown", inParams, null);
            }
        }
    }
}
