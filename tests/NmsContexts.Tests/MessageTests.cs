/*
 * Tests message bodies and frames by themselves: alarm limits on switch and computer bodies,
 * computed computer utilizations, the byte layout of the alarm frame from GetNetworkStatus, and
 * force frame decoding. The alarm frame test sets alarm bits directly through Entities.SetAlarms
 * instead of polling, so each expected byte follows from the bits set.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIA.CIU.Message;
using Xunit;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    public class MessageTests
    {
        [Fact]
        public void SwitchAlarmsOnlyAboveTheirLimitAndNeverOnAMissingReading()
        {
            var body = new NmsMsgBody_SWITCH { CpuUtilization = "80", MemoryAllocated = "80", MemoryFree = "20", Temperature = "70.5" };
            // Limits are strict: a reading of 80 at a limit of 80 raises nothing, while at 79 it
            // does. Memory is 80 allocated out of 80 + 20, which is also 80 percent.
            Assert.False(body.AlarmHighCpuLoad(80));
            Assert.True(body.AlarmHighCpuLoad(79));
            Assert.False(body.AlarmHighMemoryUtilization(80));
            Assert.True(body.AlarmHighMemoryUtilization(79));
            Assert.True(body.AlarmHighTemperature(70));

            // After Default, with the temperature unreadable and the free memory unset, no alarm
            // is raised even at a limit of 0.
            body.Default();
            body.Temperature = "n/a";
            body.MemoryAllocated = "80";
            Assert.False(body.AlarmHighCpuLoad(0));
            Assert.False(body.AlarmHighMemoryUtilization(0));
            Assert.False(body.AlarmHighTemperature(0));
        }

        [Fact]
        public void ComputerUtilizationFromProcessorsAndTheRamStorage()
        {
            var body = new NmsMsgBody_COMPUTER();
            body.ComputeCpuUtilization();
            body.ComputeMemoryUtilization();
            Assert.Null(body.CpuUtilization);
            Assert.Null(body.MemoryUtilization);
            Assert.False(body.AlarmHighCpuLoad(0));
            Assert.False(body.AlarmHighMemoryUtilization(0));

            body.Processors.Add(new Processor { Index = "0", Load = "50" });
            body.Processors.Add(new Processor { Index = "1", Load = "70" });
            body.Storages.Add(new Storage { Index = "31", Type = "1.3.6.1.2.1.25.2.1.4", Size = "100", Used = "99" });
            body.Storages.Add(new Storage { Index = "1", Type = "1.3.6.1.2.1.25.2.1.2", Size = "3", Used = "2" });
            // CPU is the mean load, (50 + 70) / 2 = 60. Memory uses only the storage of the second
            // type, 2 of 3 = 66.67 percent, and ignores the 99 of 100.
            body.ComputeCpuUtilization();
            body.ComputeMemoryUtilization();

            Assert.Equal("60", body.CpuUtilization);
            Assert.Equal("66.67", body.MemoryUtilization);
            Assert.True(body.AlarmHighCpuLoad(59));
            Assert.False(body.AlarmHighCpuLoad(60));
            Assert.True(body.AlarmHighMemoryUtilization(66));
            Assert.False(body.AlarmHighMemoryUtilization(67));
        }

        [Fact]
        public void AlarmFrameCarriesEachKindAtItsBytes()
        {
            Settings.Use(root =>
            {
                var stray = new XElement(Settings.Element(root, "NmsCameraConfig"));
                stray.Element("Id").Value = "CAM99";
                stray.Element("Index").Value = "99";
                Settings.Element(root, "NmsCameras").Add(stray);
            });
            var context = new NmsContext();
            context.Initialize();
            Entities.SetAlarms(Entities.Get(context, "Camera", "CAM01"), 0x01);
            Entities.SetAlarms(Entities.Get(context, "Camera", "CAM03"), 0x04);
            Entities.SetAlarms(Entities.Get(context, "Camera", "CAM99"), 0x80);
            Entities.SetAlarms(Entities.Get(context, "Switch", "SW01"), 0x10);
            Entities.SetAlarms(Entities.Get(context, "Computer", "PC01"), 0x02);
            Entities.SetAlarms(Entities.Get(context, "Ups", "UPS01"), 0x01);

            var frame = context.GetNetworkStatus();
            var data = frame.Skip(8).ToArray();

            Assert.Equal(8 + 240, frame.Length);
            Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - BinaryPrimitives.ReadInt64BigEndian(frame), 0, 5000);
            // Bytes 80 to 83 hold one byte per kind. Cameras give 0x01 | 0x04 = 0x05, without
            // CAM99's 0x80, followed by switch, computer and UPS.
            Assert.Equal(new byte[] { 0x05, 0x10, 0x02, 0x01 }, data[80..84]);
            // Camera n sits at byte 139 + n: CAM01 at 140, CAM02 at 141 holding 0, and CAM03 at
            // 142.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x04 }, data[140..143]);
            Assert.Equal(0, data[139]);
            Assert.Equal(0x10, data[190]);
            Assert.Equal(0x02, data[210]);
            Assert.Equal(0x01, data[230]);
            var version = typeof(NmsContext).Assembly.GetName().Version;
            // Bytes 96 to 99 are the four assembly version parts, each cut to a byte.
            Assert.Equal(new[] { version.Major, version.Minor, version.Build, version.Revision }.Select(v => (byte)v), data[96..100]);
        }

        [Fact]
        public void ForceFrameDecodesIndexAndValueBigEndian()
        {
            var force = new DcMsg_Input_FORCE();
            // After the 8 time bytes, 0x01 0x02 gives index 258 and 0x80 0x01 gives value 32769.
            // The length of 12 leaves out the trailing 0xFF, and 11 bytes is too short.
            force.Decode(new byte[] { 0, 0, 1, 0x8C, 0xC2, 0x51, 0xF4, 0, 0x01, 0x02, 0x80, 0x01, 0xFF }, 12);

            Assert.Equal(258, force.Index);
            Assert.Equal(32769, force.Value);
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), force.DateTime);
            Assert.Throws<ArgumentException>(() => force.Decode(new byte[11], 11));
        }
    }
}
