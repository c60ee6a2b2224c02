/*
 * Polls a networked device over SNMP on a background thread and gives subclasses helpers for
 * reachability checks and for SNMP get, walk and set. A subclass fills the channel fields through
 * InitSnmpChannel. Start then launches a loop that calls WorkFunc about every ThreadInterval
 * milliseconds. WorkFunc calls the subclass's UpdateStatus only once the update interval has
 * passed since the last attempt, and stretches that interval threefold while the network-failed
 * alarm bit is set. The protected SNMP methods choose the v1, v2 or v3 path from the configured
 * version. The v3 requests run engine discovery first and resend once on a time-window report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using DRAVEVIA.CIU.Configuration;
using DRAVEVIA.CIU.Logging;

namespace DRAVEVIA.CIU.NmsContexts
{
    /// <summary>
    /// Base class for one monitored system. Subclasses supply Id, Index, ForceIndex, Initialize and
    /// UpdateStatus, and can set NmsAlarms and NmsStatus because their setters are protected.
    /// </summary>
    internal abstract class NmsEntity
    {
        #region Constants

        /// <summary>
        /// 系统状态--连接
        /// </summary>
        public const byte NETWORK_CONNECTED = 0x01;

        /// <summary>
        /// 系统状态--未连接
        /// </summary>
        public const byte NETWORK_NOTCONNECTED = 0xFF;

        /// <summary>
        /// 系统告警--网络断开
        /// </summary>
        public const byte ALARM_NETWORKFAILED = 0x01;

        /// <summary>
        /// Compared against the upper-cased authentication name in GetAuthenticationProviderByName,
        /// so configuration may use any letter case.
        /// </summary>
        public const string AUTHENTICATION_MD5 = "MD5";
        public const string AUTHENTICATION_SHA = "SHA";

        /// <summary>
        /// Standard MIB-II scalar OIDs for sysDescr and sysName, ending in .0 because they are
        /// single instances.
        /// </summary>
        public const string OID_SYS_DESCRIPTION = "1.3.6.1.2.1.1.1.0";
        public const string OID_SYS_NAME = "1.3.6.1.2.1.1.5.0";

        #endregion

        /// <summary>
        /// 线程
        /// </summary>
        private Thread m_Thread;

        /// <summary>
        /// Used only as a timed wait between worker cycles, so each cycle pauses ThreadInterval
        /// milliseconds unless the event is set.
        /// </summary>
        private readonly AutoResetEvent m_ThreadWaitResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts at construction time, not at Start, so with a positive interval the first
        /// UpdateStatus waits one full interval after the object is created.
        /// </summary>
        private DateTime m_UpdateTime = DateTime.Now;
        /// <summary>
        /// SNMP version 1, 2 or 3; any other value makes every SNMP helper throw.
        /// </summary>
        private int m_Version;
        private IPEndPoint m_Receiver;
        private OctetString m_Community;

        /// <summary>
        /// This field and the three below it are assigned only when the version is 3, and only the
        /// v3 paths read them.
        /// </summary>
        private Levels m_Level;
        private OctetString m_User;
        private OctetString m_ContextName;
        private IPrivacyProvider m_Priv;

        /// <summary>
        /// Timeouts in milliseconds, handed to the library calls or to WaitAsync.
        /// </summary>
        private int m_GetTimeout;
        private int m_WalkTimeout;
        private int m_SetTimeout;
        /// <summary>
        /// Max-repetitions for the bulk walks used by v2 and v3; the v1 walk ignores it.
        /// </summary>
        private int m_Repetitions;

        private int m_PingTimeout;
        private int m_PingRetryTimes;

        /// <summary>
        /// Milliseconds between status updates; zero or less means an update on every worker cycle.
        /// </summary>
        private int m_UpdateInterval;

        /// <summary>
        /// 线程运行状态
        /// </summary>
        public bool ThreadRunning { get; private set; }

        /// <summary>
        /// 心跳，线程正常执行时心跳递增
        /// </summary>
        public int ThreadHeartBeat { get; private set; }

        /// <summary>
        /// 线程休眠时间，默认200ms
        /// </summary>
        public int ThreadInterval { get; private set; } = 200;

        /// <summary>
        /// 网络通讯状态
        /// </summary>
        public byte NmsAlarms { get; protected set; }

        /// <summary>
        /// 系统状态
        /// </summary>
        public string NmsStatus { get; protected set; }

        /// <summary>
        /// 系统ID，需唯一
        /// </summary>
        public abstract string Id { get; }

        /// <summary>
        /// 位置信息
        /// </summary>
        public abstract int Index { get; }

        public abstract int ForceIndex { get; }

        public Xlogger Logger { get; set; }

        public abstract void Initialize();

        /// <summary>
        /// 状态更新有子类实现
        /// </summary>
        protected abstract void UpdateStatus();

        /// <summary>
        /// Must run before Start or any SNMP helper, because the receiver endpoint and credentials
        /// are built here.
        /// </summary>
        protected void InitSnmpChannel(NmsEntityConfig config)
        {
            m_UpdateInterval = config.Interval;

            m_Version = config.Version;
            // IPAddress.Parse throws FormatException unless Host is a literal IPv4 or IPv6
            // address, so host names are not accepted.
            m_Receiver = new IPEndPoint(IPAddress.Parse(config.Host), config.Port);
            // A null or blank community or context becomes an empty octet string rather than
            // failing.
            m_Community = new OctetString(string.IsNullOrWhiteSpace(config.Community) ? string.Empty : config.Community);
            m_ContextName = new OctetString(string.IsNullOrWhiteSpace(config.ContextName) ? string.Empty : config.ContextName);

            if (m_Version == 3)
            {
                m_Level = GetLevels(config.EnableAuthentication, config.EnablePrivacyEncryption);
                m_User = new OctetString(string.IsNullOrWhiteSpace(config.User) ? string.Empty : config.User);
                // Receives the raw config.User, so a null or empty user name throws here for v3.
                m_Priv = GetPrivacyProvider(m_Level, config.User, config.Authentication, config.AuthPhrase, config.PrivPhrase);
            }

            m_PingTimeout = config.PingTimeout;
            m_PingRetryTimes = config.PingRetryTimes;
            m_GetTimeout = config.GetTimeout;
            m_WalkTimeout = config.WalkTimeout;
            m_SetTimeout = config.SetTimeout;
            m_Repetitions = config.Repetitions;
        }

        public bool IsStarted()
        {
            return ThreadRunning;
        }

        /// <summary>
        /// Calling Start again while running does nothing. The background flag means the thread
        /// does not keep the process alive.
        /// </summary>
        public void Start()
        {
            if (ThreadRunning)
                return;

            ThreadRunning = true;

            // 创建自动更新状态线程
            m_Thread = new Thread(WorkThread)
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            m_Thread.Start();
        }

        /// <summary>
        /// 停止线程运行
        /// </summary>
        public void Stop()
        {
            try
            {
                if (!ThreadRunning)
                    return;

                // The flag is cleared first so the loop condition in WorkThread ends the loop.
                ThreadRunning = false;
                if (m_Thread != null)
                {
                    m_Thread.Abort();
                    // 等待线程运行结束
                    m_Thread.Join();
                }
                m_Thread = null;
            }
            catch (Exception ex)
            {
                // Any failure while stopping is only logged at debug level. ThreadRunning has
                // already been cleared, so a later Start creates a fresh thread.
                Logger.Debug("Thread stop fail.", ex);
            }
        }

        /// <summary>
        /// 线程运行状态
        /// </summary>
        private void WorkThread()
        {
            // Exceptions from UpdateStatus are already caught inside WorkFunc, so only failures
            // outside it reach the handlers here.
            while (ThreadRunning)
            {
                try
                {
                    WorkFunc();
                }
                catch (ThreadAbortException) { /*异常不再处理*/ }
                catch (Exception ex)
                {
                    // The heartbeat is reset and then incremented after the wait, so it reads 1
                    // after a failing cycle. A steadily rising value means the loop keeps cycling
                    // cleanly.
                    ThreadHeartBeat = 0;
                    Logger.Error("Thread exception.", ex);
                }

                // 等待下一周期
                m_ThreadWaitResetEvent.WaitOne(ThreadInterval);
                ThreadHeartBeat++;
            }
        }

        protected void WorkFunc()
        {
            // Example: an interval of 5000 with the network-failed bit set gives 15000 ms between
            // update attempts.
            var updateInterval = m_UpdateInterval;

            // 如果是网络中断状态，更新状态期限增加3倍
            if ((NmsAlarms & ALARM_NETWORKFAILED) == ALARM_NETWORKFAILED)
            {
                updateInterval = m_UpdateInterval * 3;
            }

            // A non-positive interval skips the check entirely, so the threefold stretch has no
            // effect in that case.
            if (m_UpdateInterval > 0)
            {
                // 配置更新时间，在更新期限内等待更新
                if ((DateTime.Now - m_UpdateTime).TotalMilliseconds < updateInterval)
                    return;
            }

            try
            {
                UpdateStatus();
            }
            catch (Exception ex)
            {
                // 更新数据异常
                Logger.Error("Update nms " + Id + " status fail.", ex);
            }
            finally
            {
                // Set in finally, so a failed update also waits a full interval before the next
                // try. Because the time is taken after UpdateStatus returns, the real period is
                // the interval plus the update's duration.
                m_UpdateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// 获取系统Ping状态，在线或者离线
        /// </summary>
        /// <param name="conn">在线状态</param>
        /// <returns>状态类型</returns>
        protected byte ComputeNetworkState(bool conn)
        {
            return conn ? NETWORK_CONNECTED : NETWORK_NOTCONNECTED;
        }

        /// <summary>
        /// 获取系统网络检测状态
        /// </summary>
        /// <returns>true：在线  false：离线</returns>
        protected bool Online()
        {
            // At least one ping is sent. Example: with 3 retries and no reply, the code pings
            // three times and sleeps 20, 40 and 60 ms, adding 120 ms on top of the ping timeouts.
            // The sleep also follows the last failed ping.
            var tryTimes = Math.Max(1, m_PingRetryTimes);
            for (var i = 0; i < tryTimes; i++)
            {
                // 已经在线，直接返回
                if (Ping(m_Receiver.Address, m_PingTimeout))
                {
                    return true;
                }

                // 睡眠20,40,60,80...
                Thread.Sleep(20 * (i + 1) );
            }

            return false;
        }

        /// <summary>
        /// Any exception from Ping, such as an unreachable network stack, is logged at debug level
        /// and counted as offline instead of propagating.
        /// </summary>
        private bool Ping(IPAddress address, int timeout)
        {
            try
            {
                using (var sender = new Ping())
                {
                    var reply = sender.Send(address, timeout);
                    Logger.Debug($"Ping replay status is {reply.Status}, {address}.");
                    return reply.Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug($"Ping fail, {address}.", ex);
                return false;
            }
        }

        #region Snmp成员方法

        /// <summary>
        /// Sends a single GET for all variables in the list through the path matching the
        /// configured version. The variables only need their OIDs; the values come from the
        /// response.
        /// </summary>
        protected IList<Variable> SnmpGet(List<Variable> list)
        {
            if (m_Version == 3)
            {
                return SnmpGet3(m_Receiver, m_User, m_ContextName, list, m_Priv, m_GetTimeout);
            }
            else if (m_Version == 2)
            {
                return SnmpGet2(m_Receiver, m_Community, list, m_GetTimeout);
            }
            else if (m_Version == 1)
            {
                return SnmpGet1(m_Receiver, m_Community, list, m_GetTimeout);
            }
            else
            {
                throw new Exception($"Invalid snmp version config of {m_Version}.");
            }
        }

        /// <summary>
        /// Walks the whole subtree under the given OID. v2 and v3 use GETBULK with the configured
        /// repetitions, while v1 steps with GETNEXT.
        /// </summary>
        protected IList<Variable> SnmpWalk(string oid)
        {
            if (m_Version == 3)
            {
                return SnmpWalk3(m_Receiver, m_User, m_ContextName, new ObjectIdentifier(oid), m_WalkTimeout, m_Repetitions, WalkMode.WithinSubtree, m_Priv);
            }
            else if (m_Version == 2)
            {
                return SnmpWalk2(m_Receiver, m_Community, m_ContextName, new ObjectIdentifier(oid), m_WalkTimeout, m_Repetitions, WalkMode.WithinSubtree);
            }
            else if (m_Version == 1)
            {
                return SnmpWalk1(m_Receiver, m_Community, new ObjectIdentifier(oid), m_WalkTimeout, WalkMode.WithinSubtree);
            }
            else
            {
                throw new Exception($"Invalid snmp version config of {m_Version}.");
            }
        }

        /// <summary>
        /// Not async itself, so an invalid version throws synchronously to the caller instead of
        /// producing a faulted task. For v3, errors surface through the returned task.
        /// </summary>
        protected Task<IList<Variable>> SnmpSetAsync(string oid, ISnmpData data)
        {
            if (m_Version == 3)
            {
                return  SnmpSet3(m_Receiver, m_User, m_ContextName, new ObjectIdentifier(oid), data, m_SetTimeout, m_Priv);
            }
            else if (m_Version == 2)
            {
                return SnmpSet2(m_Receiver, m_Community, new ObjectIdentifier(oid), data, m_SetTimeout);
            }
            else if (m_Version == 1)
            {
                return  SnmpSet1(m_Receiver, m_Community, new ObjectIdentifier(oid), data, m_SetTimeout);
            }
            else
            {
                throw new Exception($"Invalid snmp version config of {m_Version}.");
            }
        }

        #region Snmp GET

        private IList<Variable> SnmpGet1(IPEndPoint receiver, OctetString community, IList<Variable> list, int timeout)
        {
            return Messenger.Get(VersionCode.V1, receiver, community, list, timeout);
        }

        private IList<Variable> SnmpGet2(IPEndPoint receiver, OctetString community, IList<Variable> list, int timeout)
        {
            return Messenger.Get(VersionCode.V2, receiver, community, list, timeout);
        }

        private IList<Variable> SnmpGet3(
            IPEndPoint receiver, OctetString user, OctetString context,
            IList<Variable> list, IPrivacyProvider priv, int timeout)
        {
            // do discovery
            var report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu).GetResponse(timeout, receiver);
            // Built with the discovery report, so the message carries the agent's engine ID, boot
            // count and time needed for v3 authentication.
            var request = new GetRequestMessage(
                VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                user, context, list, priv, Messenger.MaxMessageSize, report);
            var response = request.GetResponse(timeout, receiver);
            // A report instead of a response means the agent rejected the message. Only
            // NotInTimeWindow is recovered, by resending once with the time values in this new
            // report. Any other report OID becomes an exception carrying the library's message for
            // that OID.
            if (response is ReportMessage)
            {
                if (response.Pdu().Variables.Count == 0)
                {
                    throw new Exception("wrong report message received");
                }

                var id = response.Pdu().Variables[0].Id;
                if (id != Messenger.NotInTimeWindow)
                {
                    // invalid engine id
                    throw new Exception(Messenger.GetErrorMessage(id));
                }

                request = new GetRequestMessage(
                    VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                    user, context, list, priv, Messenger.MaxMessageSize, response);
                response = request.GetResponse(timeout, receiver);
            }
            // A non-zero error status in the final response, for example noSuchName, is raised as
            // ErrorException carrying the whole response.
            if (response.Pdu().ErrorStatus.ToInt32() != 0) // detect SNMP status
            {
                throw ErrorException.Create(
                    "error in response",
                    receiver.Address,
                    response);
            }

            return response.Pdu().Variables;
        }
        #endregion

        #region Snmp Walk

        /// <summary>
        /// Results are collected into a new list, which is empty when the subtree holds no objects.
        /// </summary>
        private IList<Variable> SnmpWalk1(IPEndPoint receiver, OctetString community,
            ObjectIdentifier oid, int timeout, WalkMode mode)
        {
            var result = new List<Variable>();
            Messenger.Walk(VersionCode.V1,
                receiver,
                community,
                oid,
                result,
                timeout,
                mode);
            return result;
        }

        /// <summary>
        /// The privacy provider and report arguments are null because v2 authenticates by community
        /// only.
        /// </summary>
        private IList<Variable> SnmpWalk2(IPEndPoint receiver, OctetString community, OctetString context,
            ObjectIdentifier oid, int timeout, int repetitions, WalkMode mode)
        {
            var result = new List<Variable>();
            Messenger.BulkWalk(VersionCode.V2,
                receiver,
                community,
                context,
                oid,
                result,
                timeout,
                repetitions,
                mode,
                null,
                null);
            return result;
        }

        private static IList<Variable> SnmpWalk3(IPEndPoint receiver, OctetString user, OctetString context,
            ObjectIdentifier oid, int timeout, int repetitions, WalkMode mode, IPrivacyProvider priv)
        {
            // Discovery is done with a GETBULK PDU type before the walk, and its report supplies
            // the engine parameters that BulkWalk needs for v3.
            var report = Messenger.GetNextDiscovery(SnmpType.GetBulkRequestPdu).GetResponse(timeout, receiver);
            var result = new List<Variable>();
            Messenger.BulkWalk(VersionCode.V3,
                receiver,
                user,
                context,
                oid,
                result,
                timeout,
                repetitions,
                mode,
                priv,
                report);
            return result;
        }
        #endregion

        #region Snmp Set

        public static Task<IList<Variable>> SnmpSet1(IPEndPoint receiver,
            OctetString community,
            ObjectIdentifier oid,
            ISnmpData data,
            int timeout)
        {
            var vList = new List<Variable>()
            {
                new Variable(oid, data)
            };
            // WaitAsync bounds the wait. If the timeout passes first, the returned task faults
            // with TimeoutException.
            return Messenger.SetAsync(VersionCode.V1, receiver, community, vList).WaitAsync(TimeSpan.FromMilliseconds(timeout));
        }

        public static Task<IList<Variable>> SnmpSet2(IPEndPoint receiver,
            OctetString community,
            ObjectIdentifier oid,
            ISnmpData data,
            int timeout)
        {
            var vList = new List<Variable>()
            {
                new Variable(oid, data),
            };
            return Messenger.SetAsync(VersionCode.V2, receiver, community, vList).WaitAsync(TimeSpan.FromMilliseconds(timeout));
        }

        public static async Task<IList<Variable>> SnmpSet3(IPEndPoint receiver,
            OctetString user, OctetString context,
            ObjectIdentifier oid, ISnmpData data,
            int timeout, IPrivacyProvider priv)
        {
            var vList = new List<Variable>()
            {
                new Variable(oid, data),
            };

            // Discovery, the request and any resend each get their own timeout, so a v3 set can
            // take up to three times the configured timeout before failing.
            var report = await Messenger.GetNextDiscovery(SnmpType.SetRequestPdu).GetResponseAsync(receiver).WaitAsync(TimeSpan.FromMilliseconds(timeout));
            var request = new SetRequestMessage(VersionCode.V3,
                Messenger.NextMessageId,
                Messenger.NextRequestId,
                user,
                context,
                vList,
                priv,
                Messenger.MaxMessageSize,
                report);
            var response = await request.GetResponseAsync(receiver).WaitAsync(TimeSpan.FromMilliseconds(timeout));
            // Same report handling as the v3 GET: only a time-window report triggers one resend
            // with the refreshed parameters.
            if (response is ReportMessage)
            {
                if (response.Pdu().Variables.Count == 0)
                {
                    throw new Exception("wrong report message received");
                }

                var id = response.Pdu().Variables[0].Id;
                if (id != Messenger.NotInTimeWindow)
                {
                    // invalid engine id
                    throw new Exception(Messenger.GetErrorMessage(id));
                }
                request = new SetRequestMessage(VersionCode.V3,
                    Messenger.NextMessageId,
                    Messenger.NextRequestId,
                    user,
                    context,
                    vList,
                    priv,
                    Messenger.MaxMessageSize,
                    response);
                response = await request.GetResponseAsync(receiver).WaitAsync(TimeSpan.FromMilliseconds(timeout));
            }
            if (response.Pdu().ErrorStatus.ToInt32() != 0) // detect SNMP status
            {
                throw ErrorException.Create(
                    "error in response", receiver.Address, response);
            }

            return response.Pdu().Variables;
        }

        #endregion

        #endregion

        #region 获取ISnmpUser实体
        /// <summary>
        /// Reportable is always set, and the flags are added on top. Example: authentication on and
        /// privacy off gives Reportable | Authentication, which leads to MD5 or SHA without
        /// encryption.
        /// </summary>
        private static Levels GetLevels(bool authentication, bool privacy)
        {
            Levels level = Levels.Reportable;
            if (authentication)
                level |= Levels.Authentication;
            if (privacy)
                level |= Levels.Privacy;
            return level;
        }

        private static IPrivacyProvider GetPrivacyProvider(Levels level, string user, string authentication, string authPhrase, string privPhrase)
        {
            if (string.IsNullOrEmpty(user))
            {
                throw new Exception("User name need to be specified for v3.");
            }

            // Without the authentication flag the default provider is used, and the auth phrase is
            // ignored.
            var auth = (level & Levels.Authentication) == Levels.Authentication ?
                GetAuthenticationProviderByName(authentication, authPhrase) :
                DefaultAuthenticationProvider.Instance;
            // With authentication but no privacy, messages are signed but not encrypted.
            if ((level & Levels.Privacy) != Levels.Privacy) // no priv
            {
                return new DefaultPrivacyProvider(auth);
            }

            // DES is the only cipher offered. If the platform lacks DES support, enabling privacy
            // throws.
            return DESPrivacyProvider.IsSupported ?
                new DESPrivacyProvider(new OctetString(privPhrase), auth) :
                throw new Exception("DES (ECB) is not supported.");
        }

        /// <summary>
        /// Matching ignores case, so "md5" and "Sha" both work. The phrase becomes the
        /// authentication key, and any other name throws ArgumentException.
        /// </summary>
        private static IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase)
        {
            if (authentication.ToUpperInvariant() == AUTHENTICATION_MD5)
            {
                return new MD5AuthenticationProvider(new OctetString(phrase));
            }
            if (authentication.ToUpperInvariant() == AUTHENTICATION_SHA)
            {
                return new SHA1AuthenticationProvider(new OctetString(phrase));
            }

            throw new ArgumentException("unknown name", nameof(authentication));
        }
        #endregion
    }
}
