/*
 * Runs NmsContext with a live channel, either the plain MQTT client or the ESB client. It checks
 * what the context publishes, how it handles incoming force frames, and how StopChannel and
 * StartChannel change the connection state that Dumpsys reports. Every test writes fresh settings
 * through Settings.Use first. Tests that start a context stop it in a finally block, so a failed
 * assertion doesn't leave its threads running.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    public class ChannelTests
    {
        private static NmsContext Start(bool esb)
        {
            Settings.Use(root =>
            {
                Settings.Element(root, "UsingEsbClient").Value = esb ? "true" : "false";
                Settings.Element(root, "SubscriberTopics").Value = "ciu/nms/force,ciu/nms/other";
                // Every interval setting is cut to 1000, so alarm and status frames arrive well
                // within the waits.
                foreach (var e in root.Descendants().Where(e => e.Name.LocalName.EndsWith("Interval") || e.Name.LocalName.StartsWith("PublishInterval_")))
                    e.Value = "1000";
            });
            var context = new NmsContext();
            context.Initialize();
            context.Start();
            return context;
        }

        private static bool Connected(NmsContext context, bool connected)
        {
            // Up to 100 polls, 100 ms apart, give the channel about 10 seconds to reach the wanted
            // state.
            for (var i = 0; i < 100; i++)
            {
                if ((bool)JObject.Parse(context.Dumpsys())["ChannelConnected"] == connected) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PublishesAlarmsAndEveryStatusAndObeysForce(bool esb)
        {
            using (var broker = new Broker())
            {
                var context = Start(esb);
                try
                {
                    Assert.True(broker.WaitFor((topic, payload) => topic == "ciu/nms/alarm" && payload.Length == 8 + 240));
                    foreach (var kind in new[] { "Cameras", "Switches", "Computers", "Upses" })
                    {
                        // A status payload is JSON after the 8 time bytes. Each kind must be a
                        // non-empty array, and the kind name serves as the failure message.
                        Assert.True(broker.WaitFor((topic, payload) => topic == "ciu/nms/status"
                            && JObject.Parse(Encoding.UTF8.GetString(payload, 8, payload.Length - 8))[kind] is JArray list && list.Count > 0), kind);
                    }

                    // A 5-byte frame is shorter than the 12-byte force frame. The log must show
                    // that this channel exception was ignored and that the valid frame after it,
                    // with unknown value 2, was still handled.
                    broker.Publish("ciu/nms/force", new byte[5]);
                    broker.Publish("ciu/nms/force", Log.Force(2, 2));
                    Assert.True(Log.WaitFor("Unknown camera forcing value of 2."));
                    Assert.True(Log.WaitFor("Ignor channel exception now."));
                }
                finally
                {
                    context.Stop();
                }
            }
        }

        [Fact]
        public void StopChannelKeepsItDownUntilStartChannel()
        {
            var context = Start(false);
            try
            {
                Assert.True(Connected(context, true));
                context.StopChannel("CMS");
                // The pause outlasts the 1000 ms intervals, so a channel that reconnected on its
                // own would be caught.
                Thread.Sleep(2500);
                Assert.True(Connected(context, false));

                // It is stopped as CMS and started as cms, so the channel name is matched without
                // regard to case.
                context.StartChannel("cms");
                Assert.True(Connected(context, true));
                using (var broker = new Broker())
                {
                    // ciu/nms/other is subscribed through SubscriberTopics but isn't a known
                    // topic, so its frame is only logged.
                    broker.Publish("ciu/nms/other", Log.Force(2, 2));
                    Assert.True(Log.WaitFor("Unknown or not support topic of ciu/nms/other."));
                }
                Assert.Throws<Exception>(() => context.StopChannel("ESB"));
            }
            finally
            {
                context.Stop();
            }
        }

        [Fact]
        public void EsbChannelNeedsItsConfigFile()
        {
            Settings.Use(root =>
            {
                Settings.Element(root, "UsingEsbClient").Value = "true";
                Settings.Element(root, "ConfigFile").Value = "missing.config";
            });

            // With the ESB client chosen, Initialize must fail with the missing file's name in the
            // message.
            var error = Assert.Throws<Exception>(() => new NmsContext().Initialize());
            Assert.Contains("missing.config", error.Message);
        }
    }
}
