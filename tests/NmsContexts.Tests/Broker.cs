using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    /// <summary>
    /// The data center's side of the broker: sees what the program publishes on ciu/nms/# and sends it frames.
    /// </summary>
    sealed class Broker : IDisposable
    {
        private readonly IMqttClient m_Client = new MqttClientFactory().CreateMqttClient();
        private readonly ConcurrentQueue<(string Topic, byte[] Payload)> m_Messages = new ConcurrentQueue<(string, byte[])>();

        public Broker()
        {
            m_Client.ApplicationMessageReceivedAsync += e =>
            {
                m_Messages.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            // The constructor blocks on connect and subscribe, so it throws if no broker is
            // listening.
            m_Client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).Build()).Wait();
            m_Client.SubscribeAsync("ciu/nms/#").Wait();
        }

        public void Publish(string topic, byte[] payload) => m_Client.PublishBinaryAsync(topic, payload).Wait();

        public bool WaitFor(Func<string, byte[], bool> match, int milliseconds = 20000)
        {
            // Scans the whole queue every 100 ms. With the default 20000 ms, that is at most 200
            // scans before it gives up.
            for (var waited = 0; waited < milliseconds; waited += 100)
            {
                if (m_Messages.Any(m => match(m.Topic, m.Payload))) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose() => m_Client.Dispose();
    }
}
