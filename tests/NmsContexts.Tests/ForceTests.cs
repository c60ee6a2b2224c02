/*
 * Feeds force frames straight into NmsContext.ChannelReceive, without a broker, and checks that
 * each reboot path runs or is refused. The evidence comes from the CIU log and from outside
 * observers: a camera request log, SNMP reads of a switch port, and console output of a WMI call.
 * Refusals cover unknown values, absent devices, an unsupported platform and a wrong password.
 * Each test loads its own settings copy through Context.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    public class ForceTests
    {
        private const string CameraLog = "/tmp/nms-stubs/camera.log";
        private const string PoeOid = "1.3.6.1.4.1.8072.9999.9999.1.1";

        private static NmsContext Context(Action<XElement> edit = null)
        {
            Settings.Use(edit);
            var context = new NmsContext();
            context.Initialize();
            return context;
        }

        private static string Snmpget(string oid)
        {
            // Reads one value with the net-snmp snmpget tool from the agent on port 1161. -Oqv
            // prints only the value, which is then trimmed.
            var psi = new ProcessStartInfo("snmpget", $"-v2c -c public -Oqv 127.0.0.1:1161 {oid}") { RedirectStandardOutput = true };
            using (var process = Process.Start(psi))
            {
                var text = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return text;
            }
        }

        [Fact]
        public void CameraRebootsByHttpAndHttpsOnTheCameraStandIn()
        {
            var context = Context();
            // Lines already in the camera log are skipped, so only requests from this test are
            // checked.
            var before = File.ReadAllLines(CameraLog).Length;

            context.ChannelReceive("ciu/nms/force", Log.Force(1, 1));
            Assert.True(Log.WaitFor("Camera 1 force 1 by HTTP success."));
            context.ChannelReceive("ciu/nms/force", Log.Force(2, 1));
            Assert.True(Log.WaitFor("Camera 2 force 1 by HTTPS success."));

            var lines = File.ReadAllLines(CameraLog)[before..];
            Assert.Contains(lines, l => l.Contains("http ") || l.Contains("http:"));
            Assert.Contains(lines, l => l.Contains("https"));
        }

        [Fact]
        public void PoeCameraRebootCyclesTheSwitchPort()
        {
            var context = Context();

            context.ChannelReceive("ciu/nms/force", Log.Force(3, 1));
            var seenOff = false;
            // Polls up to 50 times while the reboot runs, because the port reads 0 only during the
            // cycle. Once the log reports success, it reads 2.
            for (var i = 0; i < 50 && !seenOff; i++) seenOff = Snmpget(PoeOid) == "0";

            Assert.True(seenOff);
            Assert.True(Log.WaitFor("Camera 3 force 1 by POE success."));
            Assert.Equal("2", Snmpget(PoeOid));
        }

        [Theory]
        [InlineData("2")]
        [InlineData("3")]
        public void PoeRebootOfASilentSwitchFailsWithinItsSetTimeout(string version)
        {
            var context = Context(root =>
            {
                var sw = Settings.Element(root, "NmsSwitchConfig");
                // Nothing answers on 1162, so the set times out after 500 ms, and the failure must
                // be logged within 2500 ms.
                sw.Element("Port").Value = "1162";
                sw.Element("SetTimeout").Value = "500";
                sw.Element("Version").Value = version;
                // Both versions get the user and authentication elements copied from the computer
                // settings, placed after Version, which a version 3 request needs.
                sw.Element("Version").AddAfterSelf(Settings.Element(root, "NmsComputerConfig").Elements()
                    .Where(e => e.Name.LocalName is "User" or "EnableAuthentication" or "Authentication" or "AuthPhrase"));
            });

            context.ChannelReceive("ciu/nms/force", Log.Force(3, 1));

            Assert.True(Log.WaitFor("Camera 3 force 1 by POE fail.", 2500));
        }

        [Fact]
        public void ComputerRebootReachesWmi()
        {
            var context = Context();
            var output = new StringWriter();
            var console = Console.Out;
            // The WMI call is read from console output, so Console.Out is captured and restored in
            // finally even if the wait throws.
            Console.SetOut(output);
            try
            {
                context.ChannelReceive("ciu/nms/force", Log.Force(11, 1));
                // Waits up to about 5 seconds for the shutdown method name.
                for (var i = 0; i < 50 && !output.ToString().Contains("Win32Shutdown"); i++) System.Threading.Thread.Sleep(100);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains(@"\\127.0.0.1\root\cimv2", output.ToString());
            Assert.Contains("Win32Shutdown", output.ToString());
        }

        [Fact]
        public void ForcesOutsideTheRulesAreRefused()
        {
            var context = Context(root =>
            {
                // A Unix computer can't be forced, and the wrong HTTP password makes camera 1's
                // HTTP reboot fail.
                Settings.Element(root, "NmsComputerConfig").Element("OsPlatform").Value = "Unix";
                Settings.Element(root, "NmsCameraConfig").Element("HttpPassword").Value = "wrong";
            });

            context.ChannelReceive("ciu/nms/force", Log.Force(2, 2));
            Assert.True(Log.WaitFor("Unknown camera forcing value of 2."));
            context.ChannelReceive("ciu/nms/force", Log.Force(5, 1));
            Assert.True(Log.WaitFor("Camera 5 is not exist."));
            context.ChannelReceive("ciu/nms/force", Log.Force(11, 1));
            Assert.True(Log.WaitFor("Computer 11 force 1 fail."));
            Assert.True(Log.WaitFor("Platform Unix not support forcing."));
            context.ChannelReceive("ciu/nms/force", Log.Force(1, 1));
            Assert.True(Log.WaitFor("Camera 1 force 1 by HTTP fail."));
            // Index 30 lies outside both the camera range 1 to 10 and the computer range 11 to 20,
            // so neither force message may appear. The second check uses 0 ms, meaning one read,
            // because the first one already waited.
            context.ChannelReceive("ciu/nms/force", Log.Force(30, 1));
            Assert.False(Log.WaitFor("Force camera: 30", 500) || Log.WaitFor("Force computer: 30", 0));
        }

        [Fact]
        public void PoeCameraWithoutItsSwitchIsNotRebooted()
        {
            // The first SwitchId element belongs to CAM03, so pointing it at SW99 leaves that PoE
            // camera without a switch.
            var context = Context(root => Settings.Element(root, "SwitchId").Value = "SW99");

            context.ChannelReceive("ciu/nms/force", Log.Force(3, 1));

            Assert.True(Log.WaitFor("Camera switch is not exist, Camera:CAM03,Switch:SW99."));
        }
    }
}
