/*
 * Monitors a network camera over SNMP and restarts it over HTTP or HTTPS. Initialize must run
 * first: it opens the SNMP channel and builds the list of system OIDs. Each UpdateStatus then
 * refills one reused message body with name, address, cached system info, network state and an
 * alarm byte, and serializes it into NmsStatus and NmsAlarms. Both reboot methods share one
 * counter, so only one restart request runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Configuration;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.NmsContexts
{
	class NmsCamera : NmsEntity
	{
		/// <summary>
		/// Stays null until one SNMP get completes without throwing. After that no further
		/// system-info query is sent.
		/// </summary>
		private SysInfo m_SysInfo;
		private readonly List<Variable> m_SysInfoVariables;
		private readonly NmsMsg m_Status;

		public NmsCamera()
		    : base()
		{
			m_SysInfoVariables = new List<Variable>();
			m_Status = new NmsMsg
            {
				Gtosplus_ops_header = new NmsMsgHeader
                {
                    Trans_id = "camera"
                },
				Gtosplus_ops_body = new NmsMsgBody_CAMERA()
            };
		}

		public NmsCameraConfig Config { get; set; }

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
			var data = m_Status.Gtosplus_ops_body as NmsMsgBody_CAMERA;
			// The same body object is reused on every update, so it goes through Default() before
			// its fields are set again.
			data.Default();
			data.Name = Config.Name;
			data.Ip = Config.Host;

			var online = Online();
			// System info is fetched only when the device answers, but the network state and
			// alarms are computed either way.
			if(online)
			{
				GetStatus_SysInfo(data);
			}

			data.NetworkState = ComputeNetworkState(online);
			data.Alarms = ComputeAlarms(data);

			m_Status.SetEventTime(DateTime.UtcNow);
			NmsStatus = m_Status.Serialize();
			NmsAlarms = data.Alarms;
		}

		/// <summary>
		/// Once a query has succeeded, the cached values are copied and SNMP is not used. The cache
		/// is stored even if the reply lacked one of the two OIDs, so that field keeps whatever
		/// Default() left. An exception is only logged at debug level and leaves the cache null, so
		/// the next update tries again.
		/// </summary>
		private void GetStatus_SysInfo(NmsMsgBody_CAMERA body)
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
						// Trim('\x0') strips NUL characters from both ends of the returned string.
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
				Logger.Debug("Camrea:" + Id + " snmp get common status fail.", ex);
			}
		}

		/// <summary>
		/// The result is 1 when the network state is anything other than NETWORK_CONNECTED, and 0
		/// otherwise.
		/// </summary>
		private byte ComputeAlarms(NmsMsgBody_CAMERA data)
		{
			var alarms = Alarms.Null;

			if (NETWORK_CONNECTED != data.NetworkState)
			{
				alarms |= Alarms.NetworkFailed;
			}

			return (byte)alarms;
		}

		[Flags]
		private enum Alarms
		{
			Null = 0,
			NetworkFailed = 1,
		}

		class SysInfo
		{
			public string Name { get; set; }

			public string Description { get; set; }
		}

        #region Reboot
		/// <summary>
		/// The counter is 0 when idle. Interlocked.Increment returns 1 only for the caller that
		/// found it at 0, so a second concurrent call sees 2 and is rejected. It is shared by both
		/// reboot methods.
		/// </summary>
		private int m_RebootFlag;
		/// <summary>
		/// Sends an authenticated GET to restart.cgi on the camera over plain HTTP and returns true
		/// only for a 200 response. If a restart is already running, it returns false without
		/// sending a request. Exceptions from the request propagate after the counter is cleared.
		/// </summary>
		public async Task<bool> Reboot()
		{
			if (1 != Interlocked.Increment(ref m_RebootFlag))
			{
				Logger.Warn("Camrea:" + Id + " is rebooting.");
				return false;
			}

			try{
				var httpUrl = new UriBuilder("http://" + Config.Host + "/");
				httpUrl.Path = "axis-cgi/restart.cgi";
				using(var handler = new HttpClientHandler{
					Credentials = new NetworkCredential(Config.HttpUserName, Config.HttpPassword)
				})
				using(var http = new HttpClient(handler)){
					var response = await http.GetAsync(httpUrl.Uri);
					return response.StatusCode == HttpStatusCode.OK;
				}
			}
			finally
			{
				// The reset sits in finally so that a thrown request does not block later reboots.
				// It also overwrites the increment left by any rejected concurrent caller.
				m_RebootFlag = 0;
			}
		}

        public async Task<bool> Reboot_Https()
        {
            if (1 != Interlocked.Increment(ref m_RebootFlag))
            {
                Logger.Warn("Camrea:" + Id + " is rebooting.");
                return false;
            }

            try
            {
                // These ServicePointManager settings are process-wide, so they apply to every
                // later connection the application makes, not only to this request.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                       | SecurityProtocolType.Tls11
                                                       | SecurityProtocolType.Tls12;

                var httpUrl = new UriBuilder("https://" + Config.Host + "/");
                httpUrl.Path = "axis-cgi/restart.cgi";
                using (var handler = new HttpClientHandler
                {
                    Credentials = new NetworkCredential(Config.HttpUserName, Config.HttpPassword)
                }){
                    using(var http = new HttpClient(handler)){
						Logger.Info("Call start:" + httpUrl.Uri.ToString() + ".");
                        var response = await http.GetAsync(httpUrl.Uri);
						// The response body is read only for the log line; the return value
						// depends on the status code alone.
						Logger.Info($"Call complete:Status:{response.StatusCode},Content:{await response.Content.ReadAsStringAsync()}.");
                        return response.StatusCode == HttpStatusCode.OK;
                    }
                }
            }
            finally
            {
                m_RebootFlag = 0;
            }
        }
        #endregion
    }
}
