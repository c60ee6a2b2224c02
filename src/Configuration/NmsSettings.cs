/*
 * Model of the settings file, read whole by XmlSerializer in Load: crane identity, the data center
 * link, the devices of each kind, force ranges, log cleanup and how often each kind of status is
 * published. XmlSerializer needs the public setters and parameterless constructors of every type
 * here. An element missing from the file leaves its member at the default, which is null for the
 * lists and nested settings.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DRAVEVIA.CIU.Configuration
{
    /// <summary>
    /// appsettings.config: XML whose element names are the member names. Intervals are in
    /// milliseconds, the log file settings in days.
    /// </summary>
    public class NmsSettings
    {
        public uint CraneIndex { get; set; }

        public string CraneId { get; set; }

        public string CraneName { get; set; }

        public DataCenterSettings DataCenter { get; set; }

        public List<NmsCameraConfig> NmsCameras { get; set; }

        public List<NmsSwitchConfig> NmsSwitches { get; set; }

        public List<NmsComputerConfig> NmsComputers { get; set; }

        public List<NmsUpsConfig> NmsUpses { get; set; }

        public ForcingSettings Forcing { get; set; }

        public int LogFileCleanInterval { get; set; }

        public int LogFileCacheDays { get; set; }

        public int PublishInterval_Alarm { get; set; }

        public int PublishInterval_Camera { get; set; }

        public int PublishInterval_Switch { get; set; }

        public int PublishInterval_Computer { get; set; }

        public int PublishInterval_Ups { get; set; }

        public static NmsSettings Load(string path)
        {
            // A missing file or malformed XML throws out of Load; nothing is caught.
            using (var stream = File.OpenRead(path))
            {
                return (NmsSettings)new XmlSerializer(typeof(NmsSettings)).Deserialize(stream);
            }
        }
    }

    public class DataCenterSettings
    {
        public bool UsingEsbClient { get; set; }

        public EsbClientSettings EsbClient { get; set; }

        public MqttClientSettings MqttClient { get; set; }

        public string TransId_Force { get; set; }

        public string TransId_AlarmStatus { get; set; }

        public string TransId_Status { get; set; }
    }

    public class EsbClientSettings
    {
        public string ConfigFile { get; set; }

        public bool SubscribeStringMessage { get; set; }

        public bool SubscribeBinaryMessage { get; set; }

        /// <summary>
        /// Wait between connect tries, the same unit as MqChannelBase.ReconnectInterval.
        /// </summary>
        public int ReconnectInterval { get; set; }
    }

    public class MqttClientSettings
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Spelled ClientID here, so the XML element must be ClientID too.
        /// </summary>
        public string ClientID { get; set; }

        public byte PublishQosLevels { get; set; }

        public byte SubscribeQosLevels { get; set; }

        /// <summary>
        /// Topics the data center sends on, separated by commas.
        /// </summary>
        public string SubscriberTopics { get; set; }

        public int ReconnectInterval { get; set; }

        /// <summary>
        /// Example: "force, status,," gives ["force", "status"]; a null or empty setting gives an
        /// empty array.
        /// </summary>
        public string[] GetSubscriberTopics()
        {
            return (SubscriberTopics ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        }
    }

    /// <summary>
    /// The force indexes, inclusive ranges, that the data center uses for cameras and computers.
    /// </summary>
    public class ForcingSettings
    {
        public int CameraStart { get; set; }

        public int CameraEnd { get; set; }

        public int ComputerStart { get; set; }

        public int ComputerEnd { get; set; }

        /// <summary>
        /// Inclusive at both ends: with CameraStart 10 and CameraEnd 19, indexes 10 and 19 match
        /// and 20 does not; a Start above its End matches nothing.
        /// </summary>
        public bool IsCameraForcing(int index) => index >= CameraStart && index <= CameraEnd;

        public bool IsComputerForcing(int index) => index >= ComputerStart && index <= ComputerEnd;
    }
}
