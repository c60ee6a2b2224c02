using System;
using System.Buffers.Binary;
using System.Text;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Frame to or from the data center: 8 bytes of DateTime (UTC, big-endian Unix
    /// milliseconds), then the data.
    /// </summary>
    public class DcMsg
    {
        protected const int TIME_LENGTH = 8;

        protected byte[] m_Data;

        protected DcMsg()
        {
        }

        /// <summary>
        /// A local time is converted to UTC; an unspecified one is taken as UTC.
        /// </summary>
        public DateTime DateTime { get; set; }

        /// <summary>
        /// A frame whose data is the UTF-8 text, stamped now.
        /// </summary>
        public static DcMsg CreateFromBody(string text)
        {
            return new DcMsg { m_Data = Encoding.UTF8.GetBytes(text), DateTime = DateTime.UtcNow };
        }

        public byte[] GetPayload()
        {
            var time = DateTime.Kind == DateTimeKind.Local ? DateTime.ToUniversalTime() : DateTime.SpecifyKind(DateTime, DateTimeKind.Utc);
            var bytes = new byte[TIME_LENGTH + m_Data.Length];
            BinaryPrimitives.WriteInt64BigEndian(bytes, new DateTimeOffset(time).ToUnixTimeMilliseconds());
            Buffer.BlockCopy(m_Data, 0, bytes, TIME_LENGTH, m_Data.Length);
            return bytes;
        }
    }

    /// <summary>
    /// Frame of a fixed number of data bytes, set one by one and kept between encodes.
    /// </summary>
    public class DcMsg_Output : DcMsg
    {
        public DcMsg_Output(int length)
        {
            m_Data = new byte[length];
        }

        public void SetByte(int index, byte value)
        {
            m_Data[index] = value;
        }

        public byte[] Encode()
        {
            return GetPayload();
        }
    }

    /// <summary>
    /// Force command: data bytes 0-1 are the force index, 2-3 the value, both big-endian.
    /// </summary>
    public class DcMsg_Input_FORCE : DcMsg
    {
        private const int DATA_LENGTH = 4;

        public ushort Index { get; private set; }

        public ushort Value { get; private set; }

        /// <summary>
        /// Reads the first length bytes; throws when they are too few for the frame or more than
        /// the array holds.
        /// </summary>
        public void Decode(byte[] bytes, int length)
        {
            if (length < TIME_LENGTH + DATA_LENGTH || length > bytes.Length)
            {
                throw new ArgumentException($"Force frame of {length} bytes: {TIME_LENGTH + DATA_LENGTH} needed.");
            }

            var frame = new ReadOnlySpan<byte>(bytes, 0, length);
            DateTime = DateTimeOffset.FromUnixTimeMilliseconds(BinaryPrimitives.ReadInt64BigEndian(frame)).UtcDateTime;
            Index = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(TIME_LENGTH));
            Value = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(TIME_LENGTH + 2));
        }
    }
}
