/*
 * Polls a network switch over SNMP and turns the replies into a serialized status message and an
 * alarm bitmask. Initialize opens the channel and builds a fixed OID list from the configuration.
 * UpdateStatus refills one reused message body from a GET of that list and a walk of the interface
 * table when the device is online, then derives network state and alarms and publishes both.
 * PoeRestart separately power-cycles one PoE port with two SNMP SETs, and an interlocked flag lets
 * only one restart run per switch. Config must be set before Initialize, and Initialize must run
 * before UpdateStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Lextm.SharpSnmpLib;

using DRAVEVIA.CIU.Configuration;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.NmsContexts
{
    internal class NmsSwitch : NmsEntity
    {
        #region Data
        /// <summary>
        /// Bit flags combined by ComputeAlarms and cast to byte; all five non-null flags together
        /// make 31, so any combination fits.
        /// </summary>
        [Flags]
        private enum Alarms : int
        {
            Null = 0,
            NetworkFailed = 1 << 0,
            HighCpuLoad = 1 << 1,
            HighMemoryUtilization = 1 << 2,
            HighStorageUtilization = 1 << 3,
            HighTemperature = 1 << 4,
        }

        /// <summary>
        /// Variables requested by every GET in GetStatus_Common; filled once by Initialize, so a
        /// second Initialize call would append the same OIDs again.
        /// </summary>
        private readonly List<Variable> m_CommonVariables;
        /// <summary>
        /// One message reused across polls; only its body fields change, and the header's Trans_id
        /// stays fixed.
        /// </summary>
        private readonly NmsMsg m_Status;
        /// <summary>
        /// Restart guard for PoeRestart: 0 when idle, raised by Interlocked.Increment on entry and
        /// set back to 0 when the owning call finishes.
        /// </summary>
        private int m_RebootFlag;
        #endregion

        #region Static
        /// <summary>
        /// The mode written to switch port power off.
        /// </summary>
        private const int POE_MODE_CLOSE = 0;
        /// <summary>
        /// Returned by SetPoeModeAsync when no echoed mode could be read; it equals neither mode
        /// PoeRestart checks for, so it always counts as failure.
        /// </summary>
        private const int POE_MODE_NaN = -1;
        /// <summary>
        /// Mode PoeRestart writes to power the port back on; the restart reports success only if
        /// the device echoes this same value.
        /// </summary>
        private const int POE_MODE_START_PLUS = 2;
        #endregion

        #region Constructor/Destructor
        public NmsSwitch() : base()
        {
            m_CommonVariables = new List<Variable>();

            m_Status = new NmsMsg()
            {
                Gtosplus_ops_header = new NmsMsgHeader()
                {
                    Trans_id = "switch"
                },
                Gtosplus_ops_body = new NmsMsgBody_SWITCH()
            };
        }
        #endregion

        #region NmsEntity
        /// <summary>
        /// Initialize and UpdateStatus dereference this without a null check; only the identity
        /// properties below fall back to empty or zero when it is null.
        /// </summary>
        public NmsSwitchConfig Config { get; set; }

        public override string Id => this.Config != null ? this.Config.Id : string.Empty;

        public override int Index => this.Config != null ? this.Config.Index : 0;

        public override int ForceIndex => this.Config != null ? this.Config.ForceIndex : 0;

        /// <summary>
        /// Lists the two system OIDs and four configured OIDs that each status poll requests
        /// together in a single GET.
        /// </summary>
        public override void Initialize()
        {
            InitSnmpChannel(this.Config);

            m_CommonVariables.Add(new Variable(new ObjectIdentifier(OID_SYS_DESCRIPTION)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(OID_SYS_NAME)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidCpuAverageUtilization)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidAllocatedMemory)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidFreeMemory)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidTemperature)));
        }

        protected override void UpdateStatus()
        {
            NmsMsgBody_SWITCH status = (NmsMsgBody_SWITCH)m_Status.Gtosplus_ops_body;
            // Default is applied to the reused body first, so the values set below and by the
            // readers overwrite whatever it leaves.
            status.Default();
            status.Name = this.Config.Name;
            status.Ip = this.Config.Host;

            // When Online returns false both SNMP reads are skipped, and the body carries only its
            // defaults plus name and IP into the later steps.
            bool online = this.Online();
            if (online)
            {
                GetStatus_Common(status);
                GetStatus_Ports(status);
            }

            status.NetworkState = ComputeNetworkState(online);
            // ComputeAlarms reads NetworkState, so the assignment above must come first.
            status.Alarms = ComputeAlarms(status);

            m_Status.SetEventTime(DateTime.UtcNow);
            this.NmsStatus = m_Status.Serialize();
            this.NmsAlarms = status.Alarms;
        }

        /// <summary>
        /// Matches each returned variable to a field by exact ordinal OID comparison; unmatched
        /// OIDs are ignored, and if two configured OIDs were equal only the first matching branch
        /// gets the value. Any exception, including a failed GET, is logged at debug level and
        /// leaves unfilled fields as they were.
        /// </summary>
        private void GetStatus_Common(NmsMsgBody_SWITCH body)
        {
            try
            {
                IList<Variable> variables = SnmpGet(m_CommonVariables);
                foreach (Variable var in variables)
                {
                    string oid = var.Id.ToString();
                    if (string.Equals(oid, OID_SYS_DESCRIPTION, StringComparison.Ordinal))
                    {
                        // NUL characters are trimmed from both ends of the text values; numeric
                        // readings below are stored as the raw string of the SNMP value.
                        body.SysDescription = var.Data.ToString().Trim(new char[] { '\0' });
                    }
                    else if (string.Equals(oid, OID_SYS_NAME, StringComparison.Ordinal))
                    {
                        body.SysName = var.Data.ToString().Trim(new char[] { '\0' });
                    }
                    else if (string.Equals(oid, this.Config.OidCpuAverageUtilization, StringComparison.Ordinal))
                    {
                        body.CpuUtilization = var.Data.ToString();
                    }
                    else if (string.Equals(oid, this.Config.OidAllocatedMemory, StringComparison.Ordinal))
                    {
                        body.MemoryAllocated = var.Data.ToString();
                    }
                    else if (string.Equals(oid, this.Config.OidFreeMemory, StringComparison.Ordinal))
                    {
                        body.MemoryFree = var.Data.ToString();
                    }
                    else if (string.Equals(oid, this.Config.OidTemperature, StringComparison.Ordinal))
                    {
                        body.Temperature = var.Data.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Switch " + this.Config.Id + " get common status fail.", ex);
            }
        }

        /// <summary>
        /// Builds the port list from one walk of the IF-MIB interface table, then reads each wanted
        /// column for each port by composing the column prefix with the port index; for index "3"
        /// the description comes from "1.3.6.1.2.1.2.2.1.2.3". A column missing from the walk
        /// leaves that field untouched, and any exception stops the remaining ports and is only
        /// logged.
        /// </summary>
        private void GetStatus_Ports(NmsMsgBody_SWITCH body)
        {
            try
            {
                IList<Variable> variables = SnmpWalk(".1.3.6.1.2.1.2.2.1");

                // Step 1. find port indexs
                IEnumerable<Variable> port_indexes = variables.Where((v) => { return v.Id.ToString().StartsWith("1.3.6.1.2.1.2.2.1.1."); });
                // The ifIndex filter above keeps its trailing dot so columns 10, 11, 16 and 17 are
                // not taken as indexes: "1.3.6.1.2.1.2.2.1.10.3" fails at the character after
                // "1.1".
                foreach (Variable var in port_indexes)
                {
                    string index = var.Data.ToString();
                    // A repeated index is skipped so it does not create a second interface entry.
                    if (body.ContainsNetworkInterface(index))
                    {
                        continue;
                    }
                    body.NetworkInterfaces.Add(new NetworkInterface() { Index = index });
                }

                // Step2. get port response
                foreach (NetworkInterface port in body.NetworkInterfaces)
                {
                    Variable port_item;
                    // Each lookup scans the whole walk result, so cost grows with ports times
                    // variables; the match is exact, so index "1" never picks up the entry for
                    // index "11".
                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.2." + port.Index); });
                    if (port_item != null)
                    {
                        port.Description = port_item.Data.ToString().Trim(new char[] { '\0' });
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.3." + port.Index); });
                    if (port_item != null)
                    {
                        port.Type = port_item.Data.ToString();
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.4." + port.Index); });
                    if (port_item != null)
                    {
                        port.Mtu = port_item.Data.ToString();
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.5." + port.Index); });
                    if (port_item != null)
                    {
                        port.Speed = port_item.Data.ToString();
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.6." + port.Index); });
                    if (port_item != null)
                    {
                        // ToBytes yields the BER encoding, whose first two bytes are the type tag
                        // and a short length, so starting at offset 2 formats only the address
                        // octets as dash-separated hex pairs such as "00-1A-2B-3C-4D-5E".
                        port.PhysAddress = BitConverter.ToString(port_item.Data.ToBytes(), 2);
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.8." + port.Index); });
                    if (port_item != null)
                    {
                        port.OperStatus = port_item.Data.ToString();
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.10." + port.Index); });
                    if (port_item != null)
                    {
                        port.InOctets = port_item.Data.ToString();
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.11." + port.Index); });
                    if (port_item != null)
                    {
                        port.InUcastPkts = port_item.Data.ToString();
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.16." + port.Index); });
                    if (port_item != null)
                    {
                        port.OutOctets = port_item.Data.ToString();
                    }

                    port_item = variables.FirstOrDefault((s) => { return string.Equals(s.Id.ToString(), "1.3.6.1.2.1.2.2.1.17." + port.Index); });
                    if (port_item != null)
                    {
                        port.OutUcastPkts = port_item.Data.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Switch " + this.Config.Id + " get ports fail.", ex);
            }
        }

        /// <summary>
        /// Returns only the NetworkFailed bit (1) when not connected and skips every threshold
        /// check; otherwise ORs in each exceeded threshold, so high CPU plus high temperature gives
        /// 2 | 16 = 18.
        /// </summary>
        private byte ComputeAlarms(NmsMsgBody_SWITCH data)
        {
            Alarms alarms = Alarms.Null;
            if (data.NetworkState != NETWORK_CONNECTED)
            {
                alarms |= Alarms.NetworkFailed;
                return (byte)alarms;
            }

            // A configured threshold of 0 disables that check; the comparison itself is done by
            // the message body.
            if (this.Config.AlarmCpuLoad != 0 && data.AlarmHighCpuLoad(this.Config.AlarmCpuLoad))
            {
                alarms |= Alarms.HighCpuLoad;
            }
            if (this.Config.AlarmMemoryUtilization != 0 && data.AlarmHighMemoryUtilization(this.Config.AlarmMemoryUtilization))
            {
                alarms |= Alarms.HighMemoryUtilization;
            }
            if (this.Config.AlarmTemperature != 0 && data.AlarmHighTemperature(this.Config.AlarmTemperature))
            {
                alarms |= Alarms.HighTemperature;
            }

            return (byte)alarms;
        }

        /// <summary>
        /// Power-cycles one PoE port: writes the close mode, waits, then writes the start mode, and
        /// returns true only when both writes are echoed back with the requested mode. The port
        /// argument is used only in log text.
        /// </summary>
        public async Task<bool> PoeRestart(string port, string oid)
        {
            // Only a caller whose own increment returns 1 proceeds. Other concurrent callers get
            // false without touching the port.
            if (Interlocked.Increment(ref m_RebootFlag) != 1)
            {
                // already rebooting...
                Logger.Warn("Switch " + this.Id + " poe is rebooting, Port:" + port + ".");
                return false;
            }

            try
            {
                Logger.Debug("Switch " + this.Id + " poe try close, Port:" + port + ".");
                int result_mode = await SetPoeModeAsync(oid, POE_MODE_CLOSE);
                // If the close is not confirmed, the start step is skipped, so this call does not
                // power the port back on.
                if (result_mode != POE_MODE_CLOSE)
                {
                    Logger.Warn(string.Format("Switch {0} poe close fail, return mode can not be {1}, Port:{2}.", this.Id, result_mode, port));
                    return false;
                }

                // Waits at least 200 ms between the writes: a PoeInterval of 0 or 150 gives 200
                // ms, 1500 gives 1500 ms.
                await Task.Delay(Math.Max(this.Config.PoeInterval, 200));
                Logger.Debug("Switch " + this.Id + " poe try start, Port:" + port + ".");
                result_mode = await SetPoeModeAsync(oid, POE_MODE_START_PLUS);
                Logger.Debug(string.Format("Switch {0} poe started, Port:{1}, ResultMode:{2}.", this.Id, port, result_mode));
                return result_mode == POE_MODE_START_PLUS;
            }
            finally
            {
                // Runs on every exit of the owning call, including the failed-close return and
                // exceptions, so a later call can proceed; rejected callers never reach this
                // block.
                m_RebootFlag = 0;
            }
        }

        /// <summary>
        /// Sends one SET and reads the mode back from the response: the first variable whose OID
        /// equals the requested one and whose NUL-trimmed text parses as an integer wins. Without
        /// such a variable it logs a warning and returns POE_MODE_NaN.
        /// </summary>
        private async Task<int> SetPoeModeAsync(string oid, int in_mode)
        {
            IList<Variable> variables = await SnmpSetAsync(oid, new Integer32(in_mode));
            foreach (Variable var in variables)
            {
                int out_mode;
                if (string.Equals(var.Id.ToString(), oid, StringComparison.Ordinal) &&
                    int.TryParse(var.Data.ToString().Trim(new char[] { '\0' }), out out_mode))
                {
                    return out_mode;
                }
            }
            Logger.Warn("Switch " + this.Id + " poe mode set fail, can not get response mode of oid " + oid + ".");
            return POE_MODE_NaN;
        }
        #endregion
    }
}
