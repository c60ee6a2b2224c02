/*
 * Carries channel traffic over MQTT with MQTTnet, using the transId as the topic in both
 * directions. Initialize builds the connection options and the client and hooks its events;
 * OpenAsync then connects and subscribes each configured topic. Because subscribing is part of
 * OpenAsync, every reconnect through the base class subscribes again.
 */
using System;
using System.Buffers;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;

namespace DRAVEVIA.CIU.Channels
{
    /// <summary>
    /// Channel to the data center's MQTT broker: topic = transId.
    /// </summary>
    public class MqttClientChannel : MqChannelBase
    {
        private IMqttClient m_Client;
        private MqttClientOptions m_Options;

        public string Host { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// Cast straight to MqttQualityOfServiceLevel, so it should be 0, 1 or 2.
        /// </summary>
        public byte PublishQosLevels { get; set; }

        public byte SubscribeQosLevels { get; set; }

        public string[] SubscribeTopics { get; set; }

        public override void Initialize()
        {
            // A connect taking more than 10 seconds fails, and the base class tries again later.
            var builder = new MqttClientOptionsBuilder().WithTcpServer(Host, Port).WithTimeout(TimeSpan.FromSeconds(10));
            if (!string.IsNullOrEmpty(ClientId)) builder.WithClientId(ClientId);
            if (!string.IsNullOrEmpty(UserName)) builder.WithCredentials(UserName, Password);
            m_Options = builder.Build();

            m_Client = new MqttClientFactory().CreateMqttClient();
            m_Client.ApplicationMessageReceivedAsync += e =>
            {
                // The payload is copied to an array for the handler; this channel delivers no text
                // form.
                Call(() => ChannelHandler?.ChannelReceive(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            m_Client.DisconnectedAsync += e =>
            {
                // Only the loss of a live connection reports ChannelInactive, not a failed connect
                // attempt.
                if (e.ClientWasConnected) Inactive();
                return Task.CompletedTask;
            };
        }

        public override bool IsConnected()
        {
            return m_Client != null && m_Client.IsConnected;
        }

        protected override async Task OpenAsync()
        {
            await m_Client.ConnectAsync(m_Options);
            // No topics configured: connect only.
            foreach (var topic in SubscribeTopics ?? Array.Empty<string>())
            {
                await m_Client.SubscribeAsync(topic, (MqttQualityOfServiceLevel)SubscribeQosLevels);
            }
        }

        protected override Task CloseAsync()
        {
            // Also used after a failed connect, when the link may be only half open.
            return m_Client.TryDisconnectAsync();
        }

        protected override async Task SendAsync(string transId, byte[] message)
        {
            var result = await m_Client.PublishBinaryAsync(transId, message, (MqttQualityOfServiceLevel)PublishQosLevels);
            // A broker rejection becomes an exception, so Publish reports it through Fail.
            if (!result.IsSuccess) throw new Exception($"Publish {transId}: {result.ReasonCode} {result.ReasonString}");
        }
    }
}
