/*
 * Device bodies of the status messages, holding SNMP readings as the agents' texts. The switch and
 * computer bodies turn those texts into alarm decisions through Readings, where any unreadable
 * value ends as no alarm. The computer body also derives CPU and memory percents, which stay null,
 * and so raise no alarm, until their Compute methods run. The interface, processor and storage
 * lists are get-only and reused across polls, so Default empties them rather than replacing them.
 */
using System.Collections.Generic;
using System.Linq;

namespace DRAVEVIA.CIU.Message
{
    public class NmsMsgBody_CAMERA : NmsMsgBody
    {
    }

    /// <summary>
    /// Each alarm is true only when its reading is a number strictly above the limit.
    /// </summary>
    public class NmsMsgBody_SWITCH : NmsMsgBody
    {
        public string CpuUtilization { get; set; }

        public string MemoryAllocated { get; set; }

        public string MemoryFree { get; set; }

        public string Temperature { get; set; }

        public List<NetworkInterface> NetworkInterfaces { get; } = new List<NetworkInterface>();

        public override void Default()
        {
            base.Default();
            CpuUtilization = null;
            MemoryAllocated = null;
            MemoryFree = null;
            Temperature = null;
            NetworkInterfaces.Clear();
        }

        public bool ContainsNetworkInterface(string index)
        {
            // Compares Index as exact ordinal text, so "1" and "01" count as different interfaces.
            return NetworkInterfaces.Exists(n => n.Index == index);
        }

        public bool AlarmHighCpuLoad(int limit)
        {
            // A null from Parse makes the lifted comparison false. Example: "85.5" with limit 80
            // alarms, and "80" with limit 80 does not.
            return Readings.Parse(CpuUtilization) > limit;
        }

        /// <summary>
        /// Utilization is allocated / (allocated + free) in percent.
        /// </summary>
        public bool AlarmHighMemoryUtilization(int limit)
        {
            var allocated = Readings.Parse(MemoryAllocated);
            // Example: allocated 300 and free 700 give 300 / 1000 * 100 = 30, which alarms at
            // limit 25. If either text fails to parse, the sum is null; a sum of 0 is also refused
            // by Percent.
            return Readings.Percent(allocated, allocated + Readings.Parse(MemoryFree)) > limit;
        }

        public bool AlarmHighTemperature(int limit)
        {
            return Readings.Parse(Temperature) > limit;
        }
    }

    /// <summary>
    /// CpuUtilization and MemoryUtilization are computed percents (see Readings.Format), null when
    /// they can't be computed; each alarm is true only when its percent is strictly above the limit.
    /// </summary>
    public class NmsMsgBody_COMPUTER : NmsMsgBody
    {
        /// <summary>
        /// hrStorageRam, as the agent's OID prints without its leading dot.
        /// </summary>
        public const string HR_STORAGE_RAM = "1.3.6.1.2.1.25.2.1.2";

        public string CpuUtilization { get; set; }

        public string MemoryUtilization { get; set; }

        public List<Processor> Processors { get; } = new List<Processor>();

        public List<Storage> Storages { get; } = new List<Storage>();

        public List<NetworkInterface> NetworkInterfaces { get; } = new List<NetworkInterface>();

        public override void Default()
        {
            base.Default();
            CpuUtilization = null;
            MemoryUtilization = null;
            Processors.Clear();
            Storages.Clear();
            NetworkInterfaces.Clear();
        }

        public bool ContainsNetworkInterface(string index)
        {
            return NetworkInterfaces.Exists(n => n.Index == index);
        }

        /// <summary>
        /// Mean load of the processors whose load is a number.
        /// </summary>
        public void ComputeCpuUtilization()
        {
            // Average over double? skips nulls and returns null when no load parses or the list is
            // empty. Example: loads "10", "x" and "25" give 17.5, formatted "17.5".
            CpuUtilization = Readings.Format(Processors.Select(p => Readings.Parse(p.Load)).Average());
        }

        /// <summary>
        /// Percent used of the first RAM storage.
        /// </summary>
        public void ComputeMemoryUtilization()
        {
            // Type must match the constant's text exactly.
            var ram = Storages.FirstOrDefault(s => s.Type == HR_STORAGE_RAM);
            if (ram != null)
            {
                // Also refreshes that storage entry's own Utilization, so the message shows the
                // same value in both places.
                ram.ComputeStorage();
            }
            // With no RAM storage the value is null, so the memory alarm stays false.
            MemoryUtilization = ram == null ? null : ram.Utilization;
        }

        public bool AlarmHighCpuLoad(int limit)
        {
            return Readings.Parse(CpuUtilization) > limit;
        }

        public bool AlarmHighMemoryUtilization(int limit)
        {
            // Parses the formatted two-decimal text back, so a percent of 80.004 becomes "80" and
            // does not alarm at limit 80.
            return Readings.Parse(MemoryUtilization) > limit;
        }
    }

    public class NmsMsgBody_UPS : NmsMsgBody
    {
        public string BasicStateOutputState { get; set; }

        public string AdvStateSmartUPSSpecificFaults { get; set; }

        public string BatteryStatsTimeOnBattery { get; set; }

        public string AdvBatteryCapacity { get; set; }

        public string AdvBatteryNominalVoltage { get; set; }

        public override void Default()
        {
            base.Default();
            BasicStateOutputState = null;
            AdvStateSmartUPSSpecificFaults = null;
            BatteryStatsTimeOnBattery = null;
            AdvBatteryCapacity = null;
            AdvBatteryNominalVoltage = null;
        }
    }

    public class NetworkInterface
    {
        public string Index { get; set; }

        public string Ip { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string Mtu { get; set; }

        public string Speed { get; set; }

        public string PhysAddress { get; set; }

        public string OperStatus { get; set; }

        public string InOctets { get; set; }

        public string InUcastPkts { get; set; }

        public string OutOctets { get; set; }

        public string OutUcastPkts { get; set; }
    }

    public class Processor
    {
        public string Index { get; set; }

        public string Load { get; set; }
    }

    public class Storage
    {
        public string Index { get; set; }

        public string Type { get; set; }

        public string Description { get; set; }

        public string AllocationUnits { get; set; }

        public string Size { get; set; }

        public string Used { get; set; }

        public string AllocationFailures { get; set; }

        /// <summary>
        /// Percent used, Used / Size * 100; null when either is missing or Size is 0.
        /// </summary>
        public string Utilization { get; set; }

        public void ComputeStorage()
        {
            // Example: Used "512" and Size "2048" give "25"; Used "1" and Size "3" give "33.33";
            // Size "0" gives null.
            Utilization = Readings.Format(Readings.Percent(Readings.Parse(Used), Readings.Parse(Size)));
        }
    }
}
