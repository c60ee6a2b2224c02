using System;
using System.IO;
using System.Threading;
using DRAVEVIA.CIU.Logging;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    static class Log
    {
        /// <summary>
        /// Waits until the CIU log holds the text; returns whether it came within the time.
        /// </summary>
        public static bool WaitFor(string text, int milliseconds = 10000)
        {
            var path = XlogManager.Logger_CIU.FilePath;
            for (var waited = 0; ; waited += 100)
            {
                if (File.Exists(path) && File.ReadAllText(path).Contains(text)) return true;
                if (waited >= milliseconds) return false;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A force frame: 8 bytes of time, then index and value, big-endian.
        /// </summary>
        public static byte[] Force(int index, int value)
        {
            var frame = new byte[12];
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(frame, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            frame[8] = (byte)(index >> 8);
            frame[9] = (byte)index;
            frame[10] = (byte)(value >> 8);
            frame[11] = (byte)value;
            return frame;
        }
    }
}
