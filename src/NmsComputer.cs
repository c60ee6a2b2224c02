/*
 * Polls a computer over SNMP and can force a Windows reboot through WMI. After Initialize opens
 * the channel, each UpdateStatus resets one reused body. When the host answers, it fills system
 * info (cached after the first success), per-processor load, storage rows with derived CPU and
 * memory utilization, and the network adapters that carry the configured host address. Each step
 * catches and logs its own errors, so one failing walk does not stop the rest. Alarm bits are then
 * computed and the body is serialized into NmsStatus and NmsAlarms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Configuration;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.NmsContexts
{
	class NmsComputer : NmsEntity
	{
		/// <summary>
		/// Remains null until a system-info get succeeds, then replaces every later SNMP query for
		/// name and description.
		/// </summary>
		private SysInfo m_SysInfo;
		private readonly List<Variable> m_SysInfoVariables;
		private readonly NmsMsg m_Status;

		public NmsComputer()
		    : base()
		{
			m_SysInfoVariables = new List<Variable>();
			m_Status = new NmsMsg
			{
				Gtosplus_ops_header = new NmsMsgHeader
				{
					Trans_id = "ipc"
				},
				Gtosplus_ops_body = new NmsMsgBody_COMPUTER()
			};
		}

		public NmsComputerConfig Config {get; set;}

		public override string Id { get { return null == Config ? string.Empty : Config.Id; } }

		public override int Index { get { return null == Config ? 0 : Config.Index; } }
        public override int ForceIndex { get { return null == Config ? 0 : Config.ForceIndex; } }

        public override void Initialize()
		{
			InitSnmpChannel(Config);

			m_SysInfoVariables.Add(new Variable(new ObjectIdentifier(OID_SYS_DESCRIPTION)));
			m_SysInfoVariables.Add(new Variable(new ObjectIdentifier(OID_SYS_NAME)));
		}

		protected override void UpdateStatus()
		{
			var data = m_Status.Gtosplus_ops_body as NmsMsgBody_COMPUTER;
			data.Default();
			data.Name = Config.Name;
			data.Ip = Config.Host;

			var online = Online();
			if(online)
			{
				GetStatus_SysInfo(data);
				GetStatus_Processor(data);
				GetStatus_Storage(data);
				GetStatus_Adapters(data);
			}
			
			data.NetworkState = ComputeNetworkState(online);
			data.Alarms = ComputeAlarms(data);

			m_Status.SetEventTime(DateTime.UtcNow);
			NmsStatus = m_Status.Serialize();
			NmsAlarms = data.Alarms;
		}

		/// <summary>
		/// Copies the cached name and description once a query has succeeded. Otherwise it gets
		/// both OIDs and stores the cache even if one was absent. On an exception it only logs, so
		/// the next update retries.
		/// </summary>
		private void GetStatus_SysInfo(NmsMsgBody_COMPUTER body)
		{
			if (null != m_SysInfo)
			{
				body.SysName = m_SysInfo.Name;
				body.SysDescription = m_SysInfo.Description;
				return;
			}

			try
			{
				var variables = SnmpGet(m_SysInfoVariables);
				foreach (var item in variables)
				{
					var oid = item.Id.ToString();
					if (string.Equals(oid, OID_SYS_DESCRIPTION))
					{
						body.SysDescription = item.Data.ToString().Trim('\x0');
					}
					else if (string.Equals(oid, OID_SYS_NAME))
					{
						body.SysName = item.Data.ToString().Trim('\x0');
					}
				}

				m_SysInfo = new SysInfo
				{
					Name = body.SysName,
					Description = body.SysDescription
				};
			}
			catch (Exception ex)
			{
				Logger.Debug("Computer " + Config.Id + " get common status fail.", ex);
			}
		}

		private class SysInfo
		{
			public string Name { get; set; }

			public string Description { get; set; }
		}

		/// <summary>
		/// Adds one Processor per row of the walked load column. Index is the position in walk
		/// order, not the SNMP row index: rows ending in .5 and .7 become processors "0" and "1".
		/// Load is kept as the raw value's string.
		/// </summary>
		private void GetStatus_Processor(NmsMsgBody_COMPUTER status)
		{
			try{
				var variables = SnmpWalk("1.3.6.1.2.1.25.3.3.1.2");
				for(var i=0; i<variables.Count; ++i)
				{
					status.Processors.Add(new Processor(){
						Index = i.ToString(),
						Load = variables[i].Data.ToString()
					});
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Computer " + Config.Id + " get processors fail.", ex);
			}
		}

		/// <summary>
		/// Walks the whole storage table once, treats the value of each column-1 entry as a row
		/// index, and looks up columns 2 through 7 by exact OID. For index "3", Description comes
		/// from 1.3.6.1.2.1.25.2.3.1.3.3. A missing column leaves that property unset, and each
		/// lookup scans the full walk result.
		/// </summary>
		private void GetStatus_Storage(NmsMsgBody_COMPUTER status)
		{
			try{
				var variables = SnmpWalk("1.3.6.1.2.1.25.2.3.1");
				var hrStorages = variables.Where(s=>s.Id.ToString().StartsWith("1.3.6.1.2.1.25.2.3.1.1"));
				foreach (var hrStorage in hrStorages)
				{
					var disc = new Storage{
						Index = hrStorage.Data.ToString()
					};

					var variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.25.2.3.1.2." + disc.Index));
					if(null != variable)
					{
						disc.Type = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.25.2.3.1.3." + disc.Index));
					if(null != variable)
					{
						// NUL characters are trimmed from both ends of the description.
						disc.Description = variable.Data.ToString().Trim('\x0');
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.25.2.3.1.4." + disc.Index));
					if(null != variable)
					{
						disc.AllocationUnits = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.25.2.3.1.5." + disc.Index));
					if(null != variable)
					{
						disc.Size = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.25.2.3.1.6." + disc.Index));
					if(null != variable)
					{
						disc.Used = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.25.2.3.1.7." + disc.Index));
					if(null != variable)
					{
						disc.AllocationFailures = variable.Data.ToString();
					}

					// ComputeStorage runs once every column found for this row has been set.
					disc.ComputeStorage();
					status.Storages.Add(disc);
				}

				// These run only after all storage rows are added. They sit in the same try block,
				// so a throwing walk or row skips them entirely.
				status.ComputeCpuUtilization();
				status.ComputeMemoryUtilization();
			}
			catch(Exception ex)
			{
				Logger.Debug("Computer " + Config.Id + " get storages fail.", ex);
			}
		}

		/// <summary>
		/// Adds only interfaces whose index appears in the address map, meaning those bound to the
		/// configured host address, and skips indexes the body already reports. It then fills each
		/// interface from exact OID lookups in one walk of the interface table. Any exception ends
		/// this step and is logged.
		/// </summary>
		private void GetStatus_Adapters(NmsMsgBody_COMPUTER body)
		{
			try{
				var dicNetwork = BrowseIpAdEntIfIndex();
				var variables = SnmpWalk(".1.3.6.1.2.1.2.2.1");
				foreach(var network in variables.Where(s=>s.Id.ToString().StartsWith("1.3.6.1.2.1.2.2.1.1.")))
				{
					var index = network.Data.ToString();
					if(!body.ContainsNetworkInterface(index) && dicNetwork.ContainsKey(index))
					{
						body.NetworkInterfaces.Add(new NetworkInterface
						{
							Index = index,
							Ip = dicNetwork[index]
						});
					}
				}

                foreach(var port in body.NetworkInterfaces)
				{
					var variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.2." + port.Index));
					if(null != variable)
					{
						port.Description = variable.Data.ToString().Trim('\x0');
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.3." + port.Index));
					if(null != variable)
					{
						port.Type = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.4." + port.Index));
					if(null != variable)
					{
						port.Mtu = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.5." + port.Index));
					if(null != variable)
					{
						port.Speed = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.6." + port.Index));
					if(null != variable)
					{
						// Formats the physical address as hyphen-separated hex, starting at offset
						// 2 of the bytes ToBytes() returns, so the first two bytes are left out.
						port.PhysAddress = BitConverter.ToString(variable.Data.ToBytes(), 2);
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.8." + port.Index));
					if(null != variable)
					{
						port.OperStatus = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.10." + port.Index));
					if(null != variable)
					{
						port.InOctets = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.11." + port.Index));
					if(null != variable)
					{
						port.InUcastPkts = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.16." + port.Index));
					if(null != variable)
					{
						port.OutOctets = variable.Data.ToString();
					}

					variable = variables.FirstOrDefault(s=>string.Equals(
						s.Id.ToString()
						, "1.3.6.1.2.1.2.2.1.17." + port.Index));
					if(null != variable)
					{
						port.OutUcastPkts = variable.Data.ToString();
					}
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Computer " + Config.Id + " get adapters fail.", ex);
			}
		}

		private Dictionary<string, string> BrowseIpAdEntIfIndex()
		{
			var dic = new Dictionary<string, string>();
			var items = SnmpWalk(".1.3.6.1.2.1.4.20.1.2");
			foreach(var item in items)
			{
				var arrkey = item.Id.ToNumerical();
				var value = item.Data.ToString();
				if(string.IsNullOrEmpty(value))
				{
					continue;
				}

				var len = arrkey.Length;
				if(len < 4)
				{
					continue;
				}

				var ip = string.Format("{0}.{1}.{2}.{3}", arrkey[len - 4], arrkey[len - 3], arrkey[len - 2], arrkey[len - 1]);
				if(string.Equals(ip, Config.Host, StringComparison.Ordinal))
				{
					// Dictionary.Add throws on a repeated key, and that exception ends
					// GetStatus_Adapters through its catch.
					dic.Add(value, ip);
				}
			}

			return dic;
		}

		/// <summary>
		/// Network loss sets only NetworkFailed and skips the threshold checks. Otherwise a
		/// threshold of 0 disables its check. With both CPU and memory reported high, the result is
		/// 2 | 4 = 6.
		/// </summary>
		private byte ComputeAlarms(NmsMsgBody_COMPUTER data)
		{
			var alarms = Alarms.Null;

			if(NETWORK_CONNECTED != data.NetworkState)
			{
				alarms |= Alarms.NetworkFailed;
			}
			else
			{
				if(0 != Config.AlarmCpuLoad && data.AlarmHighCpuLoad(Config.AlarmCpuLoad))
				{
					alarms |= Alarms.HighCpuLoad;
				}
				if(0 != Config.AlarmMemoryUtilization && data.AlarmHighMemoryUtilization(Config.AlarmMemoryUtilization))
				{
					alarms |= Alarms.HighMemoryUtilization;
				}
			}

			return (byte)alarms;
		}

		[Flags]
		private enum Alarms
		{
			Null = 0,
			NetworkFailed = 1,
			HighCpuLoad = 2,
			HighMemoryUtilization = 4,
			HighStorageUtilization = 8
		}

        #region Force Reboot 强行重启
        private const int Forcing_Reboot = 1;
        private int m_RebootFlag;
		/// <summary>
		/// Validates the request before touching the counter: any value other than Forcing_Reboot,
		/// or a platform other than Windows_NT, throws. A call made while a reboot is running logs
		/// and returns. The WMI reboot runs synchronously on the caller's thread, and its
		/// exceptions propagate after the counter is reset to 0.
		/// </summary>
		public void Forcing(int forcing)
		{
			if(Forcing_Reboot != forcing)
			{
				throw new Exception(string.Format("Unknown forcing value of {0}.", forcing));
			}

            if (AppPlatform.Windows_NT != Config.OsPlatform)
            {
                throw new Exception(string.Format("Platform {0} not support forcing.", Config.OsPlatform));
            }

			if(1 != System.Threading.Interlocked.Increment(ref m_RebootFlag))
			{
				Logger.Debug("Already rebooting.");
				return;
			}

			try
			{
                ComputerUtils.ForceReboot(Config.Host
                    , Config.AdminName
                    , Config.AdminPassword);
			}
			finally
			{
				m_RebootFlag = 0;
			}
		}
        #endregion
    }
}
