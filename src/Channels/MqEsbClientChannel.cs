/*
 * Carries channel traffic over an ESB client built from ConfigFile, passing the base class's open,
 * close and send straight to the client. Initialize must run before connecting, since the other
 * members use the client it creates.
 */
using System.Text;
using System.Threading.Tasks;
using Esb.Client;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Channel to the data center's ESB: broker, client id and subscribed transIds come from ConfigFile.
    /// </summary>
    public class MqEsbClientChannel : MqChannelBase
    {
        private EsbClient m_Client;

        public string ConfigFile { get; set; }

        public bool SubscribeStringMessage { get; set; }

        public bool SubscribeBinaryMessage { get; set; }

        public override void Initialize()
        {
            m_Client = new EsbClient(ConfigFile);
            m_Client.MessageReceived += (transId, message) =>
            {
                // With both flags set, each message reaches the handler twice, once as bytes and
                // once as UTF-8 text; with neither set, it is dropped.
                if (SubscribeBinaryMessage) Call(() => ChannelHandler?.ChannelReceive(transId, message));
                if (SubscribeStringMessage) Call(() => ChannelHandler?.ChannelReceive(transId, Encoding.UTF8.GetString(message)));
            };
            // A drop only reports ChannelInactive; the base class's FrameMove does the
            // reconnecting.
            m_Client.Disconnected += Inactive;
        }

        public override bool IsConnected()
        {
            return m_Client != null && m_Client.IsConnected;
        }

        protected override Task OpenAsync()
        {
            return m_Client.ConnectAsync();
        }

        protected override Task CloseAsync()
        {
            return m_Client.DisconnectAsync();
        }

        protected override Task SendAsync(string transId, byte[] message)
        {
            return m_Client.SendAsync(transId, message);
        }
    }
}
