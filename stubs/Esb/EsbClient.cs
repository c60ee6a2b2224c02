// Stand-in for the data center's ESB client library, which can't be had: it reads the ESB config file and
// carries ESB messages (transId = MQTT topic) through an MQTT broker with MQTTnet.
using System;
using System.Buffers;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MQTTnet;
using MQTTnet.Protocol;

namespace Esb.Client
{
    public class EsbClient
    {
        private readonly IMqttClient m_Client = new MqttClientFactory().CreateMqttClient();
        private readonly MqttClientOptions m_Options;
        private readonly string[] m_TransIds;

        // configFile: <EsbClient> with Host, Port, ClientId and one Subscribe element per transId.
        public EsbClient(string configFile)
        {
            var root = XDocument.Load(configFile).Root;
            m_Options = new MqttClientOptionsBuilder()
                .WithTcpServer((string)root.Element("Host"), (int)root.Element("Port"))
                .WithClientId((string)root.Element("ClientId"))
                .WithTimeout(TimeSpan.FromSeconds(10))
                .Build();
            m_TransIds = root.Elements("Subscribe").Select(e => e.Value.Trim()).ToArray();
            m_Client.ApplicationMessageReceivedAsync += e =>
            {
                MessageReceived?.Invoke(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray());
                return Task.CompletedTask;
            };
            m_Client.DisconnectedAsync += e =>
            {
                if (e.ClientWasConnected) Disconnected?.Invoke();
                return Task.CompletedTask;
            };
        }

        // (transId, data) of a message on a subscribed transId.
        public event Action<string, byte[]> MessageReceived;

        public event Action Disconnected;

        public bool IsConnected => m_Client.IsConnected;

        public async Task ConnectAsync()
        {
            await m_Client.ConnectAsync(m_Options);
            foreach (var transId in m_TransIds)
            {
                await m_Client.SubscribeAsync(transId, MqttQualityOfServiceLevel.AtLeastOnce);
            }
        }

        public Task DisconnectAsync()
        {
            return m_Client.TryDisconnectAsync();
        }

        public Task SendAsync(string transId, byte[] data)
        {
            return m_Client.PublishBinaryAsync(transId, data, MqttQualityOfServiceLevel.AtLeastOnce);
        }
    }
}
