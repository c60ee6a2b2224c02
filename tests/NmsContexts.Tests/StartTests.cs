/*
 * Checks setup without starting threads. Initialize must build each configured entity once, the
 * forcing ranges from the settings file must be inclusive, and LoggerTest must write one line per
 * level to the named logger.
 */
using System;
using System.IO;
using System.Linq;
using DRAVEVIA.CIU.Configuration;
using DRAVEVIA.CIU.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    public class StartTests
    {
        [Fact]
        public void InitializeBuildsEveryConfiguredEntityOnce()
        {
            Settings.Use();
            var context = new NmsContext();
            context.Initialize();

            var dump = JObject.Parse(context.Dumpsys());
            string[] Ids(string kind) => dump[kind].Select(e => (string)e["Id"]).ToArray();
            Assert.Equal(new[] { "CAM01", "CAM02", "CAM03" }, Ids("Cameras"));
            Assert.Equal(new[] { "SW01" }, Ids("Switchs"));
            Assert.Equal(new[] { "PC01" }, Ids("Computers"));
            Assert.Equal(new[] { "UPS01" }, Ids("Upses"));
            // Before Start the channel isn't connected, and a second Initialize throws.
            Assert.False((bool)dump["Connected"]);

            Assert.Throws<Exception>(() => context.Initialize());
        }

        [Fact]
        public void ForcingRangesAreInclusive()
        {
            var dir = Settings.Use();
            var forcing = NmsSettings.Load(Path.Combine(dir, "appsettings.config")).Forcing;

            // Cameras are forced for indexes 1 to 10 and computers for 11 to 20, with both ends
            // included.
            Assert.Equal(new[] { false, true, true, false }, new[] { 0, 1, 10, 11 }.Select(forcing.IsCameraForcing));
            Assert.Equal(new[] { false, true, true, false }, new[] { 10, 11, 20, 21 }.Select(forcing.IsComputerForcing));
        }

        [Fact]
        public void LoggerTestWritesEveryLevelToTheNamedLogger()
        {
            Settings.Use();
            var text = XlogManager.LoggerTest("nms_switch");
            var path = XlogManager.Logger_NMS_SWITCH.FilePath;

            Assert.Contains(path, text);
            var lines = File.ReadAllLines(path);
            // The level tag is the third space-separated field of each line, in the order DEBUG,
            // INFO, WARN, ERROR.
            Assert.Equal(new[] { "[DEBUG]", "[INFO]", "[WARN]", "[ERROR]" }, lines.Select(l => l.Split(' ')[2]));

            // An unknown logger name returns a message instead of throwing.
            Assert.Contains("Unknown logger", XlogManager.LoggerTest("NOSUCH"));
        }
    }
}
