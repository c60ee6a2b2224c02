/*
 * Polls a UPS over SNMP and publishes its readings as a serialized status message with an alarm
 * byte. Initialize opens the SNMP channel and lists the two system OIDs and five configured UPS
 * OIDs. UpdateStatus refills one reused message body, GETs those OIDs only when the device is
 * online, then sets network state and alarms and stores the results in NmsStatus and NmsAlarms.
 * Config must be set before Initialize, and Initialize must run before UpdateStatus.
 */
using System;
using System.Collections.Generic;

using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Configuration;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

using Lextm.SharpSnmpLib;

namespace DRAVEVIA.CIU.NmsContexts
{
    internal class NmsUps : NmsEntity
    {
        #region Data
        /// <summary>
        /// Only NetworkFailed is defined, so the alarm byte is either 0 or 1.
        /// </summary>
        [Flags]
        private enum Alarms : int
        {
            Null = 0,
            NetworkFailed = 1 << 0,
        }

        /// <summary>
        /// Filled once by Initialize and reused by every GET; another Initialize call would append
        /// the same seven OIDs again.
        /// </summary>
        private readonly List<Variable> m_CommonVariables;
        private readonly NmsMsg m_Status;
        #endregion

        #region Constructor/Destructor
        public NmsUps() : base()
        {
            m_CommonVariables = new List<Variable>();

            // The same message object is reused by every poll; only its body fields are rewritten,
            // and the header's Trans_id stays fixed.
            m_Status = new NmsMsg()
            {
                Gtosplus_ops_header = new NmsMsgHeader()
                {
                    Trans_id = "ups"
                },
                Gtosplus_ops_body = new NmsMsgBody_UPS()
            };
        }
        #endregion

        #region NmsEntity
        /// <summary>
        /// Initialize and UpdateStatus read this without a null check; only the identity properties
        /// below fall back to empty or zero.
        /// </summary>
        public NmsUpsConfig Config { get; set; }

        public override string Id => this.Config != null ? this.Config.Id : string.Empty;

        public override int Index => this.Config != null ? this.Config.Index : 0;

        public override int ForceIndex => this.Config != null ? this.Config.ForceIndex : 0;

        public override void Initialize()
        {
            InitSnmpChannel(this.Config);

            m_CommonVariables.Add(new Variable(new ObjectIdentifier(OID_SYS_DESCRIPTION)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(OID_SYS_NAME)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidBasicStateOutputState)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidAdvStateSmartUPSSpecificFaults)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidBatteryStatsTimeOnBattery)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidAdvBatteryCapacity)));
            m_CommonVariables.Add(new Variable(new ObjectIdentifier(this.Config.OidAdvBatteryNominalVoltage)));
        }

        /// <summary>
        /// NetworkState has to be set before ComputeAlarms reads it; when offline the GET is
        /// skipped and the body keeps only its defaults with name and IP.
        /// </summary>
        protected override void UpdateStatus()
        {
            NmsMsgBody_UPS status = (NmsMsgBody_UPS)m_Status.Gtosplus_ops_body;
            status.Default();
            status.Name = this.Config.Name;
            status.Ip = this.Config.Host;

            bool online = this.Online();
            if (online)
            {
                GetStatus_Common(status);
            }

            status.NetworkState = ComputeNetworkState(online);
            status.Alarms = ComputeAlarms(status);

            m_Status.SetEventTime(DateTime.UtcNow);
            this.NmsStatus = m_Status.Serialize();
            this.NmsAlarms = status.Alarms;
        }

        /// <summary>
        /// Dispatches each returned variable to one body field by exact ordinal OID match;
        /// unmatched OIDs are ignored, and if two configured OIDs coincide only the first branch
        /// gets the value. A failed GET is logged at debug level and the poll continues with
        /// whatever was filled.
        /// </summary>
        private void GetStatus_Common(NmsMsgBody_UPS body)
        {
            try
            {
                IList<Variable> variables = this.SnmpGet(m_CommonVariables);
                foreach (Variable var in variables)
                {
                    string oid = var.Id.ToString();
                    if (string.Equals(oid, OID_SYS_DESCRIPTION, StringComparison.Ordinal))
                    {
                        // NUL characters are trimmed from the two text identity values; the UPS
                        // readings below are kept as the raw string of each SNMP value.
                        body.SysDescription = var.Data.ToString().Trim(new char[] { '\0' });
                    }
                    else if (string.Equals(oid, OID_SYS_NAME, StringComparison.Ordinal))
                    {
                        body.SysName = var.Data.ToString().Trim(new char[] { '\0' });
                    }
                    else if (string.Equals(oid, this.Config.OidBasicStateOutputState, StringComparison.Ordinal))
                    {
                        body.BasicStateOutputState = var.Data.ToString();
                    }
                    else if (string.Equals(oid, this.Config.OidAdvStateSmartUPSSpecificFaults, StringComparison.Ordinal))
                    {
                        body.AdvStateSmartUPSSpecificFaults = var.Data.ToString();
                    }
                    else if (string.Equals(oid, this.Config.OidBatteryStatsTimeOnBattery, StringComparison.Ordinal))
                    {
                        body.BatteryStatsTimeOnBattery = var.Data.ToString();
                    }
                    else if (string.Equals(oid, this.Config.OidAdvBatteryCapacity, StringComparison.Ordinal))
                    {
                        body.AdvBatteryCapacity = var.Data.ToString();
                    }
                    else if (string.Equals(oid, this.Config.OidAdvBatteryNominalVoltage, StringComparison.Ordinal))
                    {
                        body.AdvBatteryNominalVoltage = var.Data.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Ups " + this.Config.Id + " get common status fail.", ex);
            }
        }

        /// <summary>
        /// Returns 1 when not connected and 0 otherwise; none of the values read by the GET affect
        /// the result.
        /// </summary>
        private byte ComputeAlarms(NmsMsgBody_UPS data)
        {
            Alarms alarms = Alarms.Null;
            if (data.NetworkState != NETWORK_CONNECTED)
            {
                alarms |= Alarms.NetworkFailed;
                return (byte)alarms;
            }

            return (byte)alarms;
        }
        #endregion
    }
}
