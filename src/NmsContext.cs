/*
 * Runs a network-monitoring node. Initialize reads the settings and builds either an ESB or an
 * MQTT channel. It also creates one entity manager for each device kind (cameras, switches,
 * computers, UPSes) and fills each from its config list. Start connects the channel, starts the
 * managers and launches a background polling thread. That thread deletes old log files on a day
 * interval and, while the channel reports active, publishes a binary alarm message and per-kind
 * JSON status messages, each on its own timer. Binary messages under the force transaction id
 * trigger a camera reboot or a computer forcing action. Initialize must run before Start, because
 * Start uses the channel that Initialize creates.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SNMP = Lextm.SharpSnmpLib;
using DRAVEVIA.CIU.Channels;
using DRAVEVIA.CIU.Common;
using DRAVEVIA.CIU.Configuration;
using DRAVEVIA.CIU.Logging;
using DRAVEVIA.CIU.Message;

namespace DRAVEVIA.CIU.NmsContexts
{
    /// <summary>
    /// Acts as the channel's handler, so the channel calls back into ChannelActive,
    /// ChannelInactive, ChannelReceive and ChannelException, possibly from threads other than the
    /// polling thread.
    /// </summary>
    public class NmsContext : IMqClientChannelHandler
    {
        public const int ALARMS_LENGTH = 200;

        private NmsSettings m_Settings;
        private readonly NmsEntityManager m_CameraManager;
        private readonly NmsEntityManager m_SwitchManager;
        private readonly NmsEntityManager m_ComputerManager;
        private readonly NmsEntityManager m_UpsManager;
        /// <summary>
        /// Starts as DateTime.MinValue, so the first polling pass always finds the clean interval
        /// elapsed and cleans logs at once.
        /// </summary>
        private DateTime m_FileCleanTime;
        private IMqChannel m_Channel;

        /// <summary>
        /// These publish stamps start at DateTime.MinValue, so every kind is published on the first
        /// pass after the channel becomes connected; each is reset only when its own kind
        /// publishes.
        /// </summary>
        private DateTime m_NetworkPublishTime;
        private DateTime m_CameraPublishTime;
        private DateTime m_SwitchPublishTime;
        private DateTime m_ComputerPublishTime;
        private DateTime m_UpsPublishTime;

        private Version m_AppVersion;
        /// <summary>
        /// One 240-byte alarm buffer is reused for every alarm publish. Bytes written by earlier
        /// calls stay in it until a later call overwrites them.
        /// </summary>
        private readonly DcMsg_Output m_MsgAlarms;
        /// <summary>
        /// Shared decode target: each binary receive decodes into this one instance and then reads
        /// Index and Value from it.
        /// </summary>
        private readonly DcMsg_Input_FORCE m_MsgForce;

        private readonly NmsStatus m_NmsStatus;

        /// <summary>
        /// Single reused status holder. GetStatus overwrites all four arrays before each serialize,
        /// and the arrays it leaves null come out as JSON nulls under JsonConvert's default
        /// settings.
        /// </summary>
        private class NmsStatus
        {
            public string[] Cameras;
            public string[] Switches;
            public string[] Computers;
            public string[] Upses;

            public string Serialize()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        private bool m_IsInitialized;
        private Thread m_Thread;
        /// <summary>
        /// WorkThread waits on this with ThreadInterval as the timeout, which paces the polling
        /// loop.
        /// </summary>
        private readonly AutoResetEvent m_ThreadWait = new AutoResetEvent(false);
        private readonly Xlogger m_Logger;

        /// <summary>
        /// Polling period in milliseconds; at 200 a healthy loop makes about five passes per
        /// second.
        /// </summary>
        public int ThreadInterval { get; private set; } = 200;

        public NmsContext()
        {
            m_Logger = XlogManager.Logger_CIU;
            m_CameraManager = new NmsEntityManager { Logger = m_Logger };
            m_SwitchManager = new NmsEntityManager { Logger = m_Logger };
            m_ComputerManager = new NmsEntityManager { Logger = m_Logger };
            m_UpsManager = new NmsEntityManager { Logger = m_Logger };

            m_MsgForce = new DcMsg_Input_FORCE();

            m_MsgAlarms = new DcMsg_Output(240);
            m_NmsStatus = new NmsStatus();
        }

        public bool Connected { get; private set; }

        public bool ThreadRunning { get; private set; }

        /// <summary>
        /// Incremented after every polling wait and reset to 0 when a pass throws, so a value that
        /// keeps rising shows the loop is still cycling; Dumpsys reports it as ThreadMonitor.
        /// </summary>
        public int ThreadHeartBeat { get; private set; }

        public void Initialize()
        {
            // A second call throws, so entities cannot be added to the managers twice.
            if (m_IsInitialized) throw new Exception("Already initialized.");

            m_Logger.Info("Load settings...");
            m_Settings = NmsSettings.Load(Path.Combine(FileUtils.AppDirectory, "appsettings.config"));

            GlobalSettings.EqptIndex = (int)m_Settings.CraneIndex;
            GlobalSettings.EqptId = m_Settings.CraneId;
            GlobalSettings.EqptName = m_Settings.CraneName;

            if (m_Settings.DataCenter.UsingEsbClient)
            {
                var configFile = Path.Combine(FileUtils.AppDirectory, m_Settings.DataCenter.EsbClient.ConfigFile);
                // Throws before any channel exists if the configured ESB file is missing, leaving
                // the context uninitialized.
                if (!File.Exists(configFile)) throw new Exception($"Esb config file {m_Settings.DataCenter.EsbClient.ConfigFile} is no exist.");

                m_Channel = new MqEsbClientChannel
                {
                    ConfigFile = configFile,
                    SubscribeStringMessage = m_Settings.DataCenter.EsbClient.SubscribeStringMessage,
                    SubscribeBinaryMessage = m_Settings.DataCenter.EsbClient.SubscribeBinaryMessage,
                    ReconnectInterval = m_Settings.DataCenter.EsbClient.ReconnectInterval,
                    ChannelHandler = this,
                    Logger = XlogManager.Logger_CIU
                };
            }
            else
            {
                m_Channel = new MqttClientChannel
                {
                    Host = m_Settings.DataCenter.MqttClient.Host,
                    Port = m_Settings.DataCenter.MqttClient.Port,
                    UserName = m_Settings.DataCenter.MqttClient.UserName,
                    Password = m_Settings.DataCenter.MqttClient.Password,
                    ClientId = m_Settings.DataCenter.MqttClient.ClientID,
                    PublishQosLevels = m_Settings.DataCenter.MqttClient.PublishQosLevels,
                    SubscribeQosLevels = m_Settings.DataCenter.MqttClient.SubscribeQosLevels,
                    SubscribeTopics = m_Settings.DataCenter.MqttClient.GetSubscriberTopics(),
                    ReconnectInterval = m_Settings.DataCenter.MqttClient.ReconnectInterval,
                    ChannelHandler = this,
                    Logger = XlogManager.Logger_CIU
                };
            }

            m_Logger.Info("Initialize mq channel...");
            // The channel is initialized here but not connected; connection starts only in Start.
            m_Channel.Initialize();

            m_Logger.Info("Build nms entity of cameras...");
            // A null device list in settings is skipped, leaving that manager empty; empty
            // managers still get initialized and started below.
            if (m_Settings.NmsCameras != null)
            {
                foreach (var config in m_Settings.NmsCameras)
                {
                    m_CameraManager.AddEntity(new NmsCamera { Config = config, Logger = XlogManager.Logger_NMS_CAMERA });
                }
            }

            m_Logger.Info("Build nms entity of switches...");
            if (m_Settings.NmsSwitches != null)
            {
                foreach (var config in m_Settings.NmsSwitches)
                {
                    m_SwitchManager.AddEntity(new NmsSwitch { Config = config, Logger = XlogManager.Logger_NMS_SWITCH });
                }
            }

            m_Logger.Info("Build nms entity of computers...");
            if (m_Settings.NmsComputers != null)
            {
                foreach (var config in m_Settings.NmsComputers)
                {
                    m_ComputerManager.AddEntity(new NmsComputer { Config = config, Logger = XlogManager.Logger_NMS_COMPUTER });
                }
            }

            m_Logger.Info("Build nms entity of upses...");
            if (m_Settings.NmsUpses != null)
            {
                foreach (var config in m_Settings.NmsUpses)
                {
                    m_UpsManager.AddEntity(new NmsUps { Config = config, Logger = XlogManager.Logger_NMS_UPS });
                }
            }

            // Managers are initialized only after all their entities have been added.
            m_CameraManager.Initialize();
            m_SwitchManager.Initialize();
            m_ComputerManager.Initialize();
            m_UpsManager.Initialize();

            m_Logger.Info("Initialize alarms message version...");
            // Read once here; GetNetworkStatus later writes its four components, each truncated to
            // a byte, into alarm bytes 96 to 99.
            m_AppVersion = Assembly.GetExecutingAssembly().GetName().Version;

            m_IsInitialized = true;
        }

        public void Start()
        {
            m_Logger.Info("Start mq client...");
            // Not awaited. Connected remains false until the channel calls ChannelActive, and
            // until then the polling loop only drives FrameMove.
            m_Channel.ConnectAsync();

            m_CameraManager.Start();
            m_SwitchManager.Start();
            m_ComputerManager.Start();
            m_UpsManager.Start();

            m_Logger.Info("Start thread...");
            StartThread();

            Syslogger.AppStart(AppKind.NmsContext_Switch);
        }

        public void Stop()
        {
            m_Logger.Info("Stop thread...");
            // Stops the poller first, so no publish reads from managers that are being stopped;
            // the channel is disconnected last.
            StopThread();

            m_CameraManager.Stop();
            m_SwitchManager.Stop();
            m_ComputerManager.Stop();
            m_UpsManager.Stop();

            m_Logger.Info("Stop esb client...");
            m_Channel.DisconnectAsync();

            Syslogger.AppClose(AppKind.NmsContext_Switch);
        }

        public void ChannelActive()
        {
            // Read by WorkFunc on the polling thread to choose between publishing and driving
            // FrameMove.
            Connected = true;
        }

        public void ChannelInactive()
        {
            Connected = false;
        }

        public void ChannelReceive(string transId, byte[] message)
        {
            // Compared case-insensitively against the configured force id; any other id is logged
            // and dropped.
            if (!string.Equals(transId, m_Settings.DataCenter.TransId_Force, StringComparison.OrdinalIgnoreCase))
            {
                m_Logger.Info($"Unknown or not support topic of {transId}.");
                return;
            }

            m_MsgForce.Decode(message, message.Length);

            // The camera range is tested first, so an index inside both ranges forces a camera. An
            // index inside neither range is ignored without a log.
            if (m_Settings.Forcing.IsCameraForcing(m_MsgForce.Index))
            {
                m_Logger.Info($"Force camera: {m_MsgForce.Index}-{m_MsgForce.Value}.");
                ForceCamera(m_MsgForce.Index, m_MsgForce.Value);
            }
            else if (m_Settings.Forcing.IsComputerForcing(m_MsgForce.Index))
            {
                m_Logger.Info($"Force computer: {m_MsgForce.Index}-{m_MsgForce.Value}.");
                ForceComputer(m_MsgForce.Index, m_MsgForce.Value);
            }
        }

        /// <summary>
        /// String messages are accepted but ignored.
        /// </summary>
        public void ChannelReceive(string transId, string message)
        {
        }

        /// <summary>
        /// Logs the exception and always returns true.
        /// </summary>
        public bool ChannelException(Exception exception)
        {
            m_Logger.Info("Ignor channel exception now.");
            return true;
        }

        /// <summary>
        /// The only camera forcing value acted on; ForceCamera logs and ignores any other value.
        /// </summary>
        private const int FORCE_CAMERA_REBOOT = 1;

        /// <summary>
        /// Runs Forcing on the thread pool so the receive callback returns at once. A missing
        /// entity is warned about synchronously, and failures inside the task are logged rather
        /// than surfaced.
        /// </summary>
        private void ForceComputer(int index, int value)
        {
            var computer = m_ComputerManager.GetEntityByForceIndex(index) as NmsComputer;
            if (computer == null)
            {
                m_Logger.Warn($"Computer {index} is not exist.");
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    computer.Forcing(value);
                }
                catch (Exception ex)
                {
                    m_Logger.Warn($"Computer {index} force {value} fail.", ex);
                }
            });
        }

        /// <summary>
        /// async void: the caller resumes at the first await, so every failure must be caught here.
        /// Cameras in POE mode are restarted through their switch port, HTTPS mode uses
        /// Reboot_Https, and any other mode uses Reboot.
        /// </summary>
        private async void ForceCamera(int index, int value)
        {
            var camera = m_CameraManager.GetEntityByForceIndex(index) as NmsCamera;
            if (camera == null)
            {
                m_Logger.Warn($"Camera {index} is not exist.");
                return;
            }

            if (value != FORCE_CAMERA_REBOOT)
            {
                m_Logger.Info($"Unknown camera forcing value of {value}.");
                return;
            }

            var mode = camera.Config.ControlMode;

            try
            {
                if (mode == CameraControlMode.POE)
                {
                    // Finds the switch by the camera's configured SwitchId; the lookup is by id,
                    // not by force index.
                    var @switch = m_SwitchManager.GetEntityById(camera.Config.SwitchId) as NmsSwitch;
                    if (@switch == null)
                    {
                        m_Logger.Warn($"Camera switch is not exist, Camera:{camera.Id},Switch:{camera.Config.SwitchId}.");
                        return;
                    }

                    // Without a port-control OID no restart is attempted and the camera is left as
                    // is.
                    if (string.IsNullOrEmpty(camera.Config.SwitchPortControlOid))
                    {
                        m_Logger.Warn($"Camera switch config can not be null or empty, Camera:{camera.Id},Switch:{camera.Config.SwitchId}.");
                        return;
                    }

                    var success = await @switch.PoeRestart(camera.Config.SwitchPort, camera.Config.SwitchPortControlOid);
                    m_Logger.Info($"Camera {index} force {value} by {mode} {(success ? "success" : "fail")}.");
                }
                else if (mode == CameraControlMode.HTTPS)
                {
                    var success = await camera.Reboot_Https();
                    m_Logger.Info($"Camera {index} force {value} by {mode} {(success ? "success" : "fail")}.");
                }
                else
                {
                    var success = await camera.Reboot();
                    m_Logger.Info($"Camera {index} force {value} by {mode} {(success ? "success" : "fail")}.");
                }
            }
            catch (Exception ex)
            {
                m_Logger.Warn($"Camera {index} force {value} by {mode} fail.", ex);
            }
        }

        #region 轮询线程

        private void StartThread()
        {
            // A second Start does not create a second thread.
            if (ThreadRunning) return;

            ThreadRunning = true;

            m_Thread = new Thread(WorkThread);
            // Background, so the thread does not keep the process alive.
            m_Thread.IsBackground = true;
            m_Thread.Priority = ThreadPriority.Normal;
            m_Thread.Start();
        }

        private void StopThread()
        {
            try
            {
                if (!ThreadRunning) return;

                // Cleared before Abort, so even if Abort fails the loop exits when it next tests
                // ThreadRunning.
                ThreadRunning = false;

                if (m_Thread != null)
                {
                    // Abort raises ThreadAbortException in WorkThread, which catches it; Join then
                    // waits for the thread to end. Any failure here is logged only at Debug level.
                    m_Thread.Abort();
                    m_Thread.Join();
                }
                m_Thread = null;
            }
            catch (Exception ex)
            {
                m_Logger.Debug($"Stop publisher fail.", ex);
            }
        }

        private void WorkThread()
        {
            while (ThreadRunning)
            {
                try
                {
                    CleanFiles();
                    WorkFunc();
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    // Any failed pass resets the heartbeat, and the loop goes on after the normal
                    // wait.
                    ThreadHeartBeat = 0;
                    m_Logger.Error($"Thread publisher exception.", ex);
                }

                m_ThreadWait.WaitOne(ThreadInterval);

                ThreadHeartBeat++;
            }
        }

        private void CleanFiles()
        {
            // Example with an interval of 1: last clean yesterday at 10:00 and now 09:00 gives
            // 0.96 days, which is below 1, so nothing happens. The stamp is updated after
            // CleanLogFiles even if it logged a failure.
            if ((DateTime.Now - m_FileCleanTime).TotalDays < m_Settings.LogFileCleanInterval) return;

            CleanLogFiles();

            m_FileCleanTime = DateTime.Now;
        }

        private void CleanLogFiles()
        {
            // Zero or a negative value turns log cleanup off.
            if (m_Settings.LogFileCacheDays <= 0) return;

            var logPath = FileUtils.LogDirectory;

            try
            {
                var deleted = DeleteFiles(logPath, m_Settings.LogFileCacheDays);
                if (deleted != 0) m_Logger.Info($"Clean {deleted} log items from {logPath}.");
            }
            catch (Exception ex)
            {
                m_Logger.Warn($"Clean log from {logPath} fail.", ex);
            }
        }

        /// <summary>
        /// Scans only the top level of path. An old subdirectory, judged by creation time alone, is
        /// deleted with all its contents, while a file must be older than days by both creation and
        /// last write. Example with days = 7: a file created 10 days ago but written 2 days ago is
        /// kept. Returns how many entries were removed; a missing path gives 0, and each failed
        /// delete is logged and skipped.
        /// </summary>
        protected int DeleteFiles(string path, int days)
        {
            var dirInfo = new DirectoryInfo(path);
            if (!dirInfo.Exists) return 0;

            int deleted = 0;

            foreach (var dir in dirInfo.GetDirectories())
            {
                var diff = (DateTime.Now - dir.CreationTime).TotalDays;
                if (diff <= days) continue;
                try
                {
                    dir.Delete(true);
                    deleted++;
                }
                catch (Exception ex)
                {
                    m_Logger.Warn($"Delete directory {dir.FullName} from {path} fail.", ex);
                }
            }
            foreach (var file in dirInfo.GetFiles())
            {
                var diff = (DateTime.Now - file.CreationTime).TotalDays;
                if (diff <= days) continue;

                var diff1 = (DateTime.Now - file.LastWriteTime).TotalDays;
                if (diff1 <= days) continue;

                try
                {
                    file.Delete();
                    deleted++;
                }
                catch (Exception ex)
                {
                    m_Logger.Warn($"Delete file {file.FullName} from {path} fail.", ex);
                }
            }

            return deleted;
        }

        private void WorkFunc()
        {
            // While disconnected the channel is pumped through FrameMove instead of publishing.
            // Publish stamps are left alone, so overdue kinds publish as soon as the channel
            // connects.
            if (!Connected)
            {
                m_Channel.FrameMove();
                return;
            }

            // All five checks share one timestamp, so kinds that publish in the same pass get
            // identical stamps.
            var current = DateTime.Now;
            // The comparison is strictly greater, so a pass falling exactly on the interval waits
            // for the next pass.
            if ((current - m_NetworkPublishTime).TotalMilliseconds > m_Settings.PublishInterval_Alarm)
            {
                PublishMessage(m_Settings.DataCenter.TransId_AlarmStatus, GetNetworkStatus());
                m_NetworkPublishTime = current;
            }

            if ((current - m_CameraPublishTime).TotalMilliseconds > m_Settings.PublishInterval_Camera)
            {
                // Each status message carries only one device kind; the other three arrays are
                // sent as null.
                PublishMessage(m_Settings.DataCenter.TransId_Status, GetStatus(m_CameraManager.GetNmsStatus().ToArray(), null, null, null));
                m_CameraPublishTime = current;
            }

            if ((current - m_SwitchPublishTime).TotalMilliseconds > m_Settings.PublishInterval_Switch)
            {
                PublishMessage(m_Settings.DataCenter.TransId_Status, GetStatus(null, m_SwitchManager.GetNmsStatus().ToArray(), null, null));
                m_SwitchPublishTime = current;
            }

            if ((current - m_ComputerPublishTime).TotalMilliseconds > m_Settings.PublishInterval_Computer)
            {
                PublishMessage(m_Settings.DataCenter.TransId_Status, GetStatus(null, null, m_ComputerManager.GetNmsStatus().ToArray(), null));
                m_ComputerPublishTime = current;
            }

            if ((current - m_UpsPublishTime).TotalMilliseconds > m_Settings.PublishInterval_Ups)
            {
                PublishMessage(m_Settings.DataCenter.TransId_Status, GetStatus(null, null, null, m_UpsManager.GetNmsStatus().ToArray()));
                m_UpsPublishTime = current;
            }
        }

        public byte[] GetNetworkStatus()
        {
            // Byte ranges per device are cameras 140-189, switches 190-209, computers 210-229 and
            // upses 230-239. These fit inside the 240-byte buffer made in the constructor.
            var cameraAlarm = UpdateAlarms(m_CameraManager.GetNmsAlarms(), 140, 189);
            var switchAlarm = UpdateAlarms(m_SwitchManager.GetNmsAlarms(), 190, 209);
            var computerAlarm = UpdateAlarms(m_ComputerManager.GetNmsAlarms(), 210, 229);
            var upsAlarm = UpdateAlarms(m_UpsManager.GetNmsAlarms(), 230, 239);

            // Each summary byte is the OR of that kind's in-range alarm bytes. Example: alarm
            // bytes 0x01 and 0x04 give 0x05.
            m_MsgAlarms.SetByte(80, cameraAlarm);
            m_MsgAlarms.SetByte(81, switchAlarm);
            m_MsgAlarms.SetByte(82, computerAlarm);
            m_MsgAlarms.SetByte(83, upsAlarm);

            m_MsgAlarms.SetByte(96, (byte)m_AppVersion.Major);
            m_MsgAlarms.SetByte(97, (byte)m_AppVersion.Minor);
            m_MsgAlarms.SetByte(98, (byte)m_AppVersion.Build);
            m_MsgAlarms.SetByte(99, (byte)m_AppVersion.Revision);

            // Stamped in UTC at each encode.
            m_MsgAlarms.DateTime = DateTime.UtcNow;

            return m_MsgAlarms.Encode();
        }

        /// <summary>
        /// An alarm key maps to byte key + 40. Example: camera key 100 goes to byte 140, the first
        /// camera slot, while key 150 maps to 190, which is outside 140 to 189, so it is warned
        /// about and neither written nor ORed. An empty dictionary returns 0 and writes nothing.
        /// </summary>
        private byte UpdateAlarms(Dictionary<int, byte> alarms, int start, int end)
        {
            byte status = 0;
            foreach (var kv in alarms)
            {
                var index = kv.Key + 40;
                if (index < start || index > end)
                {
                    m_Logger.Warn($"Invalid entity index of {index}, not in [{start},{end}].");
                    continue;
                }

                status |= kv.Value;
                m_MsgAlarms.SetByte(index, kv.Value);
            }
            return status;
        }

        /// <summary>
        /// Mutates the shared m_NmsStatus and returns the encoded payload of its JSON. It is called
        /// only from WorkFunc on the polling thread.
        /// </summary>
        private byte[] GetStatus(string[] cameras, string[] switches, string[] computers, string[] upses)
        {
            m_NmsStatus.Cameras = cameras;
            m_NmsStatus.Switches = switches;
            m_NmsStatus.Computers = computers;
            m_NmsStatus.Upses = upses;

            return DcMsg.CreateFromBody(m_NmsStatus.Serialize()).GetPayload();
        }

        /// <summary>
        /// Failures are logged and not rethrown, so one failed publish does not stop the other
        /// publishes in the same pass.
        /// </summary>
        private void PublishMessage(string transId, byte[] message)
        {
            try
            {
                m_Channel.Publish(transId, message);
                m_Logger.Info($"Publish {message.Length}.");
            }
            catch (Exception ex)
            {
                m_Logger.Warn($"Publish fail.", ex);
            }
        }

        #endregion

        public string LoggerTest(string name)
        {
            return XlogManager.LoggerTest(name);
        }

        /// <summary>
        /// Only the name CMS, in any letter case, is accepted. It connects only when the channel
        /// reports not connected, and any other name throws.
        /// </summary>
        public void StartChannel(string channel)
        {
            m_Logger.Info($"User try start channel of {channel}...");

            if (String.Equals(channel, "CMS", StringComparison.OrdinalIgnoreCase))
            {
                if (!m_Channel.IsConnected()) m_Channel.ConnectAsync();
            }
            else
            {
                throw new Exception($"Unknown channel name of {channel}.");
            }
        }

        /// <summary>
        /// Disconnects without first checking the connection state; other names throw.
        /// </summary>
        public void StopChannel(string channel)
        {
            m_Logger.Info($"User try stop channel of {channel}...");
            if (String.Equals(channel, "CMS", StringComparison.OrdinalIgnoreCase))
            {
                m_Channel.DisconnectAsync();
            }
            else
            {
                throw new Exception($"Unknown channel name of {channel}.");
            }
        }

        /// <summary>
        /// Builds an indented JSON snapshot of the channel state, each manager's dump and the
        /// heartbeat. If building it throws, the exception text is returned instead of being
        /// raised.
        /// </summary>
        public string Dumpsys()
        {
            try
            {
                dynamic dumpsys = new ExpandoObject();
                dumpsys.ChannelConnected = m_Channel.IsConnected();
                dumpsys.Connected = Connected;
                dumpsys.Cameras = m_CameraManager.Dumpsys();
                dumpsys.Switchs = m_SwitchManager.Dumpsys();
                dumpsys.Computers = m_ComputerManager.Dumpsys();
                dumpsys.Upses = m_UpsManager.Dumpsys();
                dumpsys.ThreadMonitor = ThreadHeartBeat;
                return JsonConvert.SerializeObject(dumpsys, Formatting.Indented);
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }
    }
}
