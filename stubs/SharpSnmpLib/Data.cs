// Stand-in for Lextm.SharpSnmpLib, written from its callers in src/ and the SNMP RFCs: the data
// types of RFC 2578 / 3416 with their BER encoding, and the variable binding.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    // BER tags of the data types and PDUs.
    public enum SnmpType
    {
        /// <summary>
        /// Only the tags used here; the library's enum also names the trap and inform PDUs, among
        /// others.
        /// </summary>
        Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06,
        IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46,
        NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
        GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, SetRequestPdu = 0xA3,
        GetBulkRequestPdu = 0xA5, ReportPdu = 0xA8
    }

    // msgFlags of SNMP v3 (RFC 3412).
    [Flags]
    public enum Levels
    {
        Authentication = 1, Privacy = 2, Reportable = 4
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }

        // The whole BER encoding: tag, length, value.
        byte[] ToBytes();
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Raw(SnmpType.Null, new byte[0])) { }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; }

        public ISnmpData Data { get; }
    }

    public sealed class ObjectIdentifier : ISnmpData
    {
        private readonly uint[] m_Ids;

        // Takes "1.3.6.1..." with or without a leading dot.
        public ObjectIdentifier(string text)
        {
            m_Ids = text.Trim().TrimStart('.').Split('.').Select(s => uint.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (m_Ids.Length < 2) throw new ArgumentException("invalid object identifier: " + text);
        }

        internal ObjectIdentifier(uint[] ids) => m_Ids = ids;

        public SnmpType TypeCode => SnmpType.ObjectIdentifier;

        public uint[] ToNumerical() => (uint[])m_Ids.Clone();

        internal bool IsUnder(ObjectIdentifier root) =>
            m_Ids.Length > root.m_Ids.Length && root.m_Ids.SequenceEqual(m_Ids.Take(root.m_Ids.Length));

        public byte[] ToBytes()
        {
            var body = new List<byte>();
            Put(body, m_Ids[0] * 40 + m_Ids[1]);
            for (var i = 2; i < m_Ids.Length; i++) Put(body, m_Ids[i]);
            return Ber.Tlv(0x06, body.ToArray());
        }

        // Base 128, high bit set on every byte but the last.
        private static void Put(List<byte> body, uint value)
        {
            var at = body.Count;
            body.Add((byte)(value & 0x7F));
            while ((value >>= 7) != 0) body.Insert(at, (byte)(0x80 | (value & 0x7F)));
        }

        internal static ObjectIdentifier Decode(byte[] value)
        {
            var ids = new List<uint>();
            uint x = 0;
            foreach (var c in value)
            {
                x = (x << 7) | (uint)(c & 0x7F);
                if ((c & 0x80) != 0) continue;
                ids.Add(x);
                x = 0;
            }
            var first = Math.Min(ids[0] / 40, 2); // the first two arcs share a sub-identifier
            ids.Insert(1, ids[0] - first * 40);
            ids[0] = first;
            return new ObjectIdentifier(ids.ToArray());
        }

        public override string ToString() => string.Join(".", m_Ids);

        public override bool Equals(object obj) => obj is ObjectIdentifier other && m_Ids.SequenceEqual(other.m_Ids);

        public override int GetHashCode() => m_Ids.Aggregate(17, (h, i) => h * 31 + (int)i);

        public static bool operator ==(ObjectIdentifier left, ObjectIdentifier right) =>
            left is null ? right is null : left.Equals(right);

        public static bool operator !=(ObjectIdentifier left, ObjectIdentifier right) => !(left == right);
    }

    public sealed class OctetString : ISnmpData
    {
        private readonly byte[] m_Raw;

        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text)) { }

        internal OctetString(byte[] raw) => m_Raw = raw;

        public SnmpType TypeCode => SnmpType.OctetString;

        internal byte[] GetRaw() => m_Raw;

        public byte[] ToBytes() => Ber.Tlv(0x04, m_Raw);

        public override string ToString() => Encoding.UTF8.GetString(m_Raw);
    }

    public sealed class Integer32 : ISnmpData
    {
        private readonly int m_Value;

        public Integer32(int value) => m_Value = value;

        public SnmpType TypeCode => SnmpType.Integer32;

        public int ToInt32() => m_Value;

        public byte[] ToBytes() => Ber.Int(m_Value);

        public override string ToString() => m_Value.ToString(CultureInfo.InvariantCulture);
    }

    // The other types, kept as their raw value: IpAddress (printed dotted), Counter32, Gauge32, TimeTicks
    // (hundredths of a second) and Counter64 (printed as the number), Null and the v2 exceptions (printed
    // by name), Opaque and unknown tags (hex).
    internal sealed class Raw : ISnmpData
    {
        private readonly byte[] m_Raw;

        /// <summary>
        /// One internal class stands in for IpAddress, Counter32, Gauge32, TimeTicks, Counter64,
        /// Opaque, Null and the v2 exceptions, where the library gives each its own public type, so
        /// a decoded value cannot be cast to those types here.
        /// </summary>
        internal Raw(SnmpType type, byte[] raw)
        {
            TypeCode = type;
            m_Raw = raw;
        }

        public SnmpType TypeCode { get; }

        public byte[] ToBytes() => Ber.Tlv((int)TypeCode, m_Raw);

        public override string ToString()
        {
            switch (TypeCode)
            {
                case SnmpType.IPAddress:
                    return string.Join(".", m_Raw);
                case SnmpType.Counter32:
                case SnmpType.Gauge32:
                case SnmpType.TimeTicks:
                case SnmpType.Counter64:
                    return m_Raw.Aggregate(0UL, (x, c) => (x << 8) | c).ToString(CultureInfo.InvariantCulture);
                default:
                    return m_Raw.Length == 0 ? TypeCode.ToString() : BitConverter.ToString(m_Raw);
            }
        }
    }

    // BER (X.690) as SNMP uses it: definite lengths, primitive values.
    internal static class Ber
    {
        internal static byte[] Tlv(int tag, byte[] value)
        {
            var n = value.Length; // at most 65535 in a UDP datagram
            var head = n < 0x80 ? new[] { (byte)tag, (byte)n } : new[] { (byte)tag, (byte)0x82, (byte)(n >> 8), (byte)n };
            return Concat(head, value);
        }

        internal static byte[] Seq(int tag, params byte[][] parts) => Tlv(tag, Concat(parts));

        internal static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        // INTEGER, two's complement in the fewest bytes.
        internal static byte[] Int(long value)
        {
            var bytes = new List<byte> { (byte)value };
            while (value >= 0x80 || value < -0x80)
            {
                value >>= 8;
                bytes.Insert(0, (byte)value);
            }
            return Tlv(0x02, bytes.ToArray());
        }

        // Reads a tag and a length at pos; leaves pos on the value and returns its length.
        internal static int Head(byte[] buffer, ref int pos, out int tag)
        {
            tag = buffer[pos++];
            int length = buffer[pos++];
            if (length >= 0x80)
            {
                var n = length & 0x7F;
                if (n == 0 || n > 3) throw new FormatException("unsupported BER length");
                for (length = 0; n > 0; n--) length = (length << 8) | buffer[pos++];
            }
            if (pos + length > buffer.Length) throw new FormatException("truncated BER data");
            return length;
        }

        internal static byte[] Read(byte[] buffer, ref int pos, int tag)
        {
            var length = Head(buffer, ref pos, out var found);
            if (found != tag) throw new FormatException($"BER tag 0x{found:X2} where 0x{tag:X2} was expected");
            var value = buffer.Skip(pos).Take(length).ToArray();
            pos += length;
            return value;
        }

        internal static int ReadInt(byte[] buffer, ref int pos) => Signed(Read(buffer, ref pos, 0x02));

        private static int Signed(byte[] value) =>
            (int)value.Aggregate(value.Length > 0 && value[0] >= 0x80 ? -1L : 0L, (x, c) => (x << 8) | c);

        internal static ISnmpData Decode(byte[] buffer, ref int pos)
        {
            var type = (SnmpType)buffer[pos];
            var value = Read(buffer, ref pos, buffer[pos]);
            switch (type)
            {
                case SnmpType.Integer32:
                    return new Integer32(Signed(value));
                case SnmpType.OctetString:
                    return new OctetString(value);
                case SnmpType.ObjectIdentifier:
                    return ObjectIdentifier.Decode(value);
                default:
                    return new Raw(type, value);
            }
        }
    }
}
