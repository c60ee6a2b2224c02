/*
 * Per-device settings read from the XML settings: a common base with identity, SNMP access and
 * timings, and one subclass for each kind of device that adds its own OIDs, alarm limits or
 * control data.
 */
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Configuration
{
    /// <summary>
    /// One device: its identity, its SNMP agent (Version 1, 2 or 3) and its timings in milliseconds.
    /// </summary>
    public class NmsEntityConfig
    {
        public string Id { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// The index the data center's force commands use; ForcingSettings holds the ranges for
        /// cameras and computers.
        /// </summary>
        public int ForceIndex { get; set; }

        public string Name { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// SNMP community string, used by Version 1 and 2 agents.
        /// </summary>
        public string Community { get; set; }

        /// <summary>
        /// SNMPv3 context name; User is the SNMPv3 user name.
        /// </summary>
        public string ContextName { get; set; }

        public string User { get; set; }

        public bool EnableAuthentication { get; set; }

        public bool EnablePrivacyEncryption { get; set; }

        /// <summary>
        /// MD5 or SHA.
        /// </summary>
        public string Authentication { get; set; }

        /// <summary>
        /// SNMPv3 passphrases for authentication and for privacy.
        /// </summary>
        public string AuthPhrase { get; set; }

        public string PrivPhrase { get; set; }

        public int Interval { get; set; }

        public int PingTimeout { get; set; }

        public int PingRetryTimes { get; set; }

        public int GetTimeout { get; set; }

        public int WalkTimeout { get; set; }

        public int SetTimeout { get; set; }

        public int Repetitions { get; set; }
    }

    public enum CameraControlMode
    {
        HTTP,
        POE,
        HTTPS,
    }

    public class NmsCameraConfig : NmsEntityConfig
    {
        public CameraControlMode ControlMode { get; set; }

        public string SwitchId { get; set; }

        public string SwitchPort { get; set; }

        public string SwitchPortControlOid { get; set; }

        public string HttpUserName { get; set; }

        public string HttpPassword { get; set; }
    }

    /// <summary>
    /// An alarm limit of 0 turns that alarm off.
    /// </summary>
    public class NmsSwitchConfig : NmsEntityConfig
    {
        /// <summary>
        /// OIDs of the switch readings; memory is read as allocated and free amounts, from which
        /// NmsMsgBody_SWITCH derives a utilization.
        /// </summary>
        public string OidCpuAverageUtilization { get; set; }

        public string OidAllocatedMemory { get; set; }

        public string OidFreeMemory { get; set; }

        public string OidTemperature { get; set; }

        /// <summary>
        /// Compared by NmsMsgBody_SWITCH, which alarms only on a reading strictly above the limit.
        /// </summary>
        public int AlarmCpuLoad { get; set; }

        public int AlarmMemoryUtilization { get; set; }

        public int AlarmTemperature { get; set; }

        public int PoeInterval { get; set; }
    }

    public class NmsComputerConfig : NmsEntityConfig
    {
        /// <summary>
        /// Percent limits; NmsMsgBody_COMPUTER alarms only when its computed percent is strictly
        /// above the limit.
        /// </summary>
        public int AlarmCpuLoad { get; set; }

        public int AlarmMemoryUtilization { get; set; }

        public AppPlatform OsPlatform { get; set; }

        public string AdminName { get; set; }

        public string AdminPassword { get; set; }
    }

    public class NmsUpsConfig : NmsEntityConfig
    {
        /// <summary>
        /// Each OID matches the NmsMsgBody_UPS member of the same name.
        /// </summary>
        public string OidBasicStateOutputState { get; set; }

        public string OidAdvStateSmartUPSSpecificFaults { get; set; }

        public string OidBatteryStatsTimeOnBattery { get; set; }

        public string OidAdvBatteryCapacity { get; set; }

        public string OidAdvBatteryNominalVoltage { get; set; }
    }
}
