/*
 * Polls single entities once each, as their thread would, and checks the JSON status body produced
 * from the SNMP agents reachable from the test host. Poll finds the entity by kind and Id through
 * Entities, calls its private UpdateStatus, and reads Gtosplus_ops_body from NmsStatus, so no
 * context threads are started.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    public class SnmpTests
    {
        private static NmsContext Context(Action<XElement> edit = null)
        {
            Settings.Use(edit);
            var context = new NmsContext();
            context.Initialize();
            return context;
        }

        private static JToken Poll(NmsContext context, string kind, string id)
        {
            var entity = Entities.Get(context, kind, id);
            Entities.Poll(entity);
            return JObject.Parse(entity.NmsStatus)["Gtosplus_ops_body"];
        }

        [Fact]
        public void CamerasCarryTheAgentsSysNameOverV2cV1AndV3AuthPriv()
        {
            var context = Context();
            foreach (var id in new[] { "CAM01", "CAM02", "CAM03" })
            {
                var body = Poll(context, "Camera", id);
                Assert.Equal(Dns.GetHostName(), (string)body["SysName"]);
                Assert.Equal(1, (int)body["NetworkState"]);
                Assert.Equal(0, (int)body["Alarms"]);
            }
        }

        [Fact]
        public void SwitchCarriesItsPortsAndReadings()
        {
            var body = Poll(Context(), "Switch", "SW01");

            // The switch's interfaces must match the host's: each /sys/class/net entry's ifindex,
            // compared as sorted sets.
            var ifIndexes = Directory.GetDirectories("/sys/class/net").Select(d => File.ReadAllText(Path.Combine(d, "ifindex")).Trim());
            Assert.Equal(ifIndexes.OrderBy(i => i), body["NetworkInterfaces"].Select(p => (string)p["Index"]).OrderBy(i => i));
            // MAC addresses come out as upper-case hex pairs joined by dashes.
            Assert.Contains(body["NetworkInterfaces"], p => (string)p["PhysAddress"] == "02-00-4E-4D-53-01");
            // These readings give 35 percent CPU and 60000000 of 60000000 + 40000000 = 60 percent
            // memory, which the next test relies on.
            Assert.Equal(new[] { "35", "60000000", "40000000", "42" },
                new[] { "CpuUtilization", "MemoryAllocated", "MemoryFree", "Temperature" }.Select(k => (string)body[k]));
        }

        [Fact]
        public void SwitchThresholdsRaiseTheirOwnBits()
        {
            var context = Context();
            var config = ((NmsSwitch)Entities.Get(context, "Switch", "SW01")).Config;

            (config.AlarmCpuLoad, config.AlarmMemoryUtilization, config.AlarmTemperature) = (34, 60, 42);
            Assert.Equal(0x02, (int)Poll(context, "Switch", "SW01")["Alarms"]);
            (config.AlarmCpuLoad, config.AlarmMemoryUtilization, config.AlarmTemperature) = (35, 59, 42);
            Assert.Equal(0x04, (int)Poll(context, "Switch", "SW01")["Alarms"]);
            (config.AlarmCpuLoad, config.AlarmMemoryUtilization, config.AlarmTemperature) = (35, 60, 41);
            Assert.Equal(0x10, (int)Poll(context, "Switch", "SW01")["Alarms"]);
            (config.AlarmCpuLoad, config.AlarmMemoryUtilization, config.AlarmTemperature) = (0, 0, 0);
            Assert.Equal(0x00, (int)Poll(context, "Switch", "SW01")["Alarms"]);
        }

        [Fact]
        public void ComputerCarriesStoragesMemoryAndItsHostAdapterOverV3AuthOnly()
        {
            var body = Poll(Context(), "Computer", "PC01");

            Assert.NotEmpty(body["Storages"]);
            // The value is a string parsed with the invariant culture, and it must be above zero.
            Assert.InRange(double.Parse((string)body["MemoryUtilization"], System.Globalization.CultureInfo.InvariantCulture), 0.01, 100);
            var adapter = Assert.Single(body["NetworkInterfaces"]);
            Assert.Equal("127.0.0.1", (string)adapter["Ip"]);
            Assert.Equal("lo", (string)adapter["Description"]);
        }

        [Fact]
        public void UpsCarriesItsFiveReadings()
        {
            var body = Poll(Context(), "Ups", "UPS01");

            Assert.Equal(new[] { "2", new string('0', 32), "0", "100", "48" },
                new[] { "BasicStateOutputState", "AdvStateSmartUPSSpecificFaults", "BatteryStatsTimeOnBattery", "AdvBatteryCapacity", "AdvBatteryNominalVoltage" }
                    .Select(k => (string)body[k]));
        }

        [Fact]
        public void WrongPassPhraseOrNoAgentLeavesTheValuesEmpty()
        {
            var context = Context(root =>
            {
                // GetTimeout is cut to 500 ms so the failing polls end quickly. The first camera's
                // port, 1162, has no agent, and the last camera gets a wrong pass phrase.
                foreach (var e in root.Descendants("GetTimeout")) e.Value = "500";
                root.Descendants("NmsCameraConfig").First().Element("Port").Value = "1162";
                root.Descendants("NmsCameraConfig").Last().Element("AuthPhrase").Value = "wrongPass1";
            });

            foreach (var id in new[] { "CAM01", "CAM03" })
            {
                var body = Poll(context, "Camera", id);
                // A failed poll leaves SysName null and sets no alarm bits.
                Assert.Null((string)body["SysName"]);
                Assert.Equal(0, (int)body["Alarms"]);
            }
        }
    }
}
