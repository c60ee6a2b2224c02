// Stand-in for Lextm.SharpSnmpLib, written from its callers in src/ and the SNMP RFCs: the messages of
// v1 (RFC 1157), v2c (RFC 1905/3416) and v3 (RFC 3412, USM of RFC 3414) and their exchange over UDP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    // The msgVersion values on the wire.
    public enum VersionCode
    {
        V1 = 0, V2 = 1, V3 = 3
    }

    public enum WalkMode
    {
        WithinSubtree = 1
    }

    public interface ISnmpPdu
    {
        /// <summary>
        /// Two members only; the library's ISnmpPdu also carries the error index, the request ID
        /// and the type code.
        /// </summary>
        Integer32 ErrorStatus { get; }

        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        /// <summary>
        /// The only member here, and internal; the library's ISnmpMessage also exposes the version,
        /// header, security parameters and scope of the message.
        /// </summary>
        internal Envelope Envelope { get; }
    }

    // SNMP v3 only; report (the discovery's, or a later one) gives the engine ID, boots and time.
    public sealed class GetRequestMessage : ISnmpMessage
    {
        private readonly Envelope m_Envelope;

        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) =>
            m_Envelope = Envelope.V3(version, SnmpType.GetRequestPdu, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report, 0);

        Envelope ISnmpMessage.Envelope => m_Envelope;
    }

    public sealed class SetRequestMessage : ISnmpMessage
    {
        private readonly Envelope m_Envelope;

        public SetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
            IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) =>
            m_Envelope = Envelope.V3(version, SnmpType.SetRequestPdu, messageId, requestId, userName, contextName, variables, privacy, maxMessageSize, report, 0);

        Envelope ISnmpMessage.Envelope => m_Envelope;
    }

    public sealed class ReportMessage : ISnmpMessage
    {
        private readonly Envelope m_Envelope;

        internal ReportMessage(Envelope envelope) => m_Envelope = envelope;

        Envelope ISnmpMessage.Envelope => m_Envelope;
    }

    /// <summary>
    /// Internal here, so callers get answers only as ISnmpMessage, whereas the library's
    /// ResponseMessage is a public class.
    /// </summary>
    internal sealed class ResponseMessage : ISnmpMessage
    {
        private readonly Envelope m_Envelope;

        internal ResponseMessage(Envelope envelope) => m_Envelope = envelope;

        Envelope ISnmpMessage.Envelope => m_Envelope;
    }

    public sealed class Discovery
    {
        private readonly Envelope m_Request;

        // An unauthenticated, reportable request with no user and no engine ID (RFC 3414 4):
        // the agent answers with a report carrying its engine ID, boots and time.
        internal Discovery(int messageId, int requestId, SnmpType type) => m_Request = new Envelope
        {
            Version = VersionCode.V3, Type = type, MessageId = messageId, RequestId = requestId, MaxSize = Messenger.MaxMessageSize,
            Flags = (int)Levels.Reportable, Privacy = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance)
        };

        public ReportMessage GetResponse(int timeout, IPEndPoint receiver) =>
            SnmpMessageExtension.Send(m_Request, timeout, receiver) as ReportMessage
            ?? throw new InvalidOperationException("discovery: the agent " + receiver + " did not answer with a report");

        public Task<ReportMessage> GetResponseAsync(IPEndPoint receiver) =>
            Task.Run(() => GetResponse(Messenger.DefaultTimeout, receiver));
    }

    public static class SnmpMessageExtension
    {
        public static ISnmpPdu Pdu(this ISnmpMessage message) => message.Envelope;

        // Sends the request and waits for the answer with its message ID (v3) or request ID;
        // throws TimeoutException when none comes within timeout milliseconds.
        public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver) =>
            Send(request.Envelope, timeout, receiver);

        // As GetResponse, with Messenger's default timeout.
        public static Task<ISnmpMessage> GetResponseAsync(this ISnmpMessage request, IPEndPoint receiver) =>
            Task.Run(() => Send(request.Envelope, Messenger.DefaultTimeout, receiver));

        internal static ISnmpMessage Send(Envelope request, int timeout, IPEndPoint receiver)
        {
            if (timeout <= 0) timeout = Messenger.DefaultTimeout;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            var buffer = new byte[65536];
            using (var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTo(request.Encode(), receiver);
                while (true)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !socket.Poll(left, SelectMode.SelectRead))
                        throw new TimeoutException($"no answer from {receiver} within {timeout} ms");
                    EndPoint from = new IPEndPoint(receiver.Address, 0);
                    int length;
                    try
                    {
                        length = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        continue; // an ICMP port unreachable (Windows): wait on until the deadline
                    }
                    var response = Envelope.Decode(buffer.Take(length).ToArray(), request.Privacy);
                    if (request.Version == VersionCode.V3 ? response.MessageId != request.MessageId : response.RequestId != request.RequestId)
                        continue;
                    response.Received = DateTime.UtcNow;
                    return response.Type == SnmpType.ReportPdu ? new ReportMessage(response) : new ResponseMessage(response);
                }
            }
        }
    }

    public sealed class ErrorException : Exception
    {
        private static readonly string[] s_Names =
        {
            "noError", "tooBig", "noSuchName", "badValue", "readOnly", "genErr", "noAccess", "wrongType", "wrongLength",
            "wrongEncoding", "wrongValue", "noCreation", "inconsistentValue", "resourceUnavailable", "commitFailed",
            "undoFailed", "authorizationError", "notWritable", "inconsistentName"
        };

        /// <summary>
        /// Carries only its text; the library's ErrorException also exposes the agent and the
        /// answer body as properties.
        /// </summary>
        private ErrorException(string message) : base(message) { }

        // The message tells the error status, the variable it points at and the agent.
        public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
        {
            var pdu = body.Envelope;
            var name = pdu.Status >= 0 && pdu.Status < s_Names.Length ? s_Names[pdu.Status] : "unknown";
            var at = pdu.Index > 0 && pdu.Index <= pdu.Vars.Count ? " at " + pdu.Vars[pdu.Index - 1].Id : string.Empty;
            return new ErrorException($"{message}: error status {name} ({pdu.Status}){at}, agent {agent}");
        }
    }

    // One message, request or answer, of any version, with its PDU.
    internal sealed class Envelope : ISnmpPdu
    {
        internal VersionCode Version;
        internal byte[] Community = new byte[0];
        internal SnmpType Type;
        internal int RequestId;
        internal int Status; // non-repeaters in a GETBULK
        internal int Index; // max-repetitions in a GETBULK
        internal IList<Variable> Vars = new List<Variable>();
        internal int MessageId;
        internal int MaxSize;
        internal int Flags;
        internal byte[] EngineId = new byte[0];
        internal int Boots;
        internal int Time;
        internal byte[] User = new byte[0];
        internal byte[] Context = new byte[0];
        internal IPrivacyProvider Privacy;
        internal DateTime Received;

        public Integer32 ErrorStatus => new Integer32(Status);

        public IList<Variable> Variables => Vars;

        internal static Envelope V3(VersionCode version, SnmpType type, int messageId, int requestId, OctetString user, OctetString context,
            IList<Variable> variables, IPrivacyProvider privacy, int maxSize, ISnmpMessage report, int repetitions)
        {
            if (report == null) throw new ArgumentNullException(nameof(report), "SNMP v3 needs the discovery report");
            var known = report.Envelope;
            var flags = (int)Levels.Reportable;
            if (!(privacy.AuthenticationProvider is DefaultAuthenticationProvider)) flags |= (int)Levels.Authentication;
            if (!(privacy is DefaultPrivacyProvider)) flags |= (int)Levels.Privacy;
            return new Envelope
            {
                Version = version, Type = type, MessageId = messageId, RequestId = requestId, Vars = variables, Index = repetitions,
                MaxSize = maxSize, Flags = flags, EngineId = known.EngineId, Boots = known.Boots,
                Time = known.Time + (int)(DateTime.UtcNow - known.Received).TotalSeconds,
                User = user.GetRaw(), Context = context.GetRaw(), Privacy = privacy
            };
        }

        internal byte[] Encode()
        {
            var pdu = Ber.Seq((int)Type, Ber.Int(RequestId), Ber.Int(Status), Ber.Int(Index),
                Ber.Seq(0x30, Vars.Select(v => Ber.Seq(0x30, v.Id.ToBytes(), v.Data.ToBytes())).ToArray()));
            if (Version != VersionCode.V3) return Ber.Seq(0x30, Ber.Int((int)Version), Ber.Tlv(0x04, Community), pdu);

            var data = Ber.Seq(0x30, Ber.Tlv(0x04, EngineId), Ber.Tlv(0x04, Context), pdu);
            var privParams = new byte[0];
            if ((Flags & (int)Levels.Privacy) != 0) data = Ber.Tlv(0x04, Privacy.Encrypt(data, EngineId, Boots, out privParams));
            var authenticated = (Flags & (int)Levels.Authentication) != 0;
            var head = Ber.Concat(Ber.Tlv(0x04, EngineId), Ber.Int(Boots), Ber.Int(Time), Ber.Tlv(0x04, User));
            var tail = Ber.Concat(Ber.Tlv(0x04, new byte[authenticated ? 12 : 0]), Ber.Tlv(0x04, privParams));
            var security = Ber.Tlv(0x04, Ber.Seq(0x30, head, tail));
            var message = Ber.Seq(0x30, Ber.Int(3),
                Ber.Seq(0x30, Ber.Int(MessageId), Ber.Int(MaxSize), Ber.Tlv(0x04, new[] { (byte)Flags }), Ber.Int(3)),
                security, data);
            if (authenticated)
            {
                // tail ends where data starts; the digest's value follows its 2-byte tag and length.
                var at = message.Length - data.Length - tail.Length + 2;
                Array.Copy(Privacy.AuthenticationProvider.ComputeHash(message, EngineId), 0, message, at, 12);
            }
            return message;
        }

        internal static Envelope Decode(byte[] buffer, IPrivacyProvider privacy)
        {
            var e = new Envelope();
            var pos = 0;
            Ber.Head(buffer, ref pos, out _);
            e.Version = (VersionCode)Ber.ReadInt(buffer, ref pos);
            if (e.Version != VersionCode.V3)
            {
                e.Community = Ber.Read(buffer, ref pos, 0x04);
                e.ReadPdu(buffer, ref pos);
                return e;
            }

            Ber.Head(buffer, ref pos, out _);
            e.MessageId = Ber.ReadInt(buffer, ref pos);
            Ber.ReadInt(buffer, ref pos);
            e.Flags = Ber.Read(buffer, ref pos, 0x04).FirstOrDefault();
            Ber.ReadInt(buffer, ref pos);
            Ber.Head(buffer, ref pos, out _);
            Ber.Head(buffer, ref pos, out _);
            e.EngineId = Ber.Read(buffer, ref pos, 0x04);
            e.Boots = Ber.ReadInt(buffer, ref pos);
            e.Time = Ber.ReadInt(buffer, ref pos);
            Ber.Read(buffer, ref pos, 0x04);
            var digest = Ber.Read(buffer, ref pos, 0x04);
            var digestAt = pos - digest.Length;
            var privParams = Ber.Read(buffer, ref pos, 0x04);
            if ((e.Flags & (int)Levels.Authentication) != 0)
            {
                var zeroed = (byte[])buffer.Clone();
                Array.Clear(zeroed, digestAt, digest.Length);
                if (!digest.SequenceEqual(privacy.AuthenticationProvider.ComputeHash(zeroed, e.EngineId)))
                    throw new CryptographicException("SNMP v3: the answer's digest is wrong");
            }

            var scoped = buffer;
            if ((e.Flags & (int)Levels.Privacy) != 0)
            {
                scoped = privacy.Decrypt(Ber.Read(buffer, ref pos, 0x04), e.EngineId, privParams);
                pos = 0;
            }
            Ber.Head(scoped, ref pos, out _);
            Ber.Read(scoped, ref pos, 0x04);
            Ber.Read(scoped, ref pos, 0x04);
            e.ReadPdu(scoped, ref pos);
            return e;
        }

        private void ReadPdu(byte[] buffer, ref int pos)
        {
            Ber.Head(buffer, ref pos, out var tag);
            Type = (SnmpType)tag;
            RequestId = Ber.ReadInt(buffer, ref pos);
            Status = Ber.ReadInt(buffer, ref pos);
            Index = Ber.ReadInt(buffer, ref pos);
            var end = Ber.Head(buffer, ref pos, out _) + pos;
            while (pos < end)
            {
                Ber.Head(buffer, ref pos, out _);
                var id = (ObjectIdentifier)Ber.Decode(buffer, ref pos);
                Vars.Add(new Variable(id, Ber.Decode(buffer, ref pos)));
            }
        }
    }
}
