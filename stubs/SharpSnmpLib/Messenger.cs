// Stand-in for Lextm.SharpSnmpLib, written from its callers in src/ and the SNMP RFCs: GET, GETNEXT walk,
// GETBULK walk and SET, the v3 discovery and the message and request IDs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// Issues GET, SET, GETNEXT walks and GETBULK walks through SnmpMessageExtension.Send, drawing
    /// message and request IDs from two process-wide counters, and throws ErrorException on a
    /// nonzero error status; only BulkWalk reaches SNMP v3.
    /// </summary>
    public static class Messenger
    {
        // The timeout of the calls that take none (SetAsync, GetResponseAsync), in milliseconds.
        internal const int DefaultTimeout = 5000;

        private static int s_MessageId = RandomNumberGenerator.GetInt32(1, 1 << 24);
        private static int s_RequestId = RandomNumberGenerator.GetInt32(1, 1 << 24);

        // usmStats 1 to 6 (RFC 3414).
        private static readonly string[] s_Reports =
        {
            "unsupported security level", "not in time window", "unknown user name", "unknown engine ID",
            "wrong digest (check the authentication pass phrase)", "decryption error (check the privacy pass phrase)"
        };

        public static int NextMessageId => Interlocked.Increment(ref s_MessageId);

        public static int NextRequestId => Interlocked.Increment(ref s_RequestId);

        public static int MaxMessageSize => 65507;

        // usmStatsNotInTimeWindows.0
        public static ObjectIdentifier NotInTimeWindow { get; } = new ObjectIdentifier("1.3.6.1.6.3.15.1.1.2.0");

        // The text of a report's first variable.
        public static string GetErrorMessage(ObjectIdentifier id)
        {
            var n = id.ToNumerical();
            return id.ToString().StartsWith("1.3.6.1.6.3.15.1.1.") && n.Length == 11 && n[9] >= 1 && n[9] <= 6 ? s_Reports[n[9] - 1] : "unknown report " + id;
        }

        public static Discovery GetNextDiscovery(SnmpType type) => new Discovery(NextMessageId, NextRequestId, type);

        // v1 and v2c; an error status from the agent throws ErrorException.
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout) =>
            Check(Exchange(version, SnmpType.GetRequestPdu, endpoint, community, variables, timeout, 0), endpoint);

        public static Task<IList<Variable>> SetAsync(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables) =>
            Task.Run(() => Check(Exchange(version, SnmpType.SetRequestPdu, endpoint, community, variables, DefaultTimeout, 0), endpoint));

        // GETNEXT from table until an answer leaves it, the end of the MIB view or (v1) noSuchName.
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table,
            IList<Variable> list, int timeout, WalkMode mode)
        {
            // mode is ignored in this stub, and the walk always stops at the first answer outside
            // table, unlike SharpSnmpLib, where only WalkMode.WithinSubtree stops there and
            // WalkMode.Default walks on to the end of the MIB view.
            var start = list.Count;
            var next = table;
            while (true)
            {
                var response = Exchange(version, SnmpType.GetNextRequestPdu, endpoint, community, new List<Variable> { new Variable(next) }, timeout, 0);
                if (version == VersionCode.V1 && response.Envelope.Status == 2) return list.Count - start;
                var answer = Check(response, endpoint);
                if (answer.Count == 0 || !Within(answer[0], table) || answer[0].Id == next) return list.Count - start;
                list.Add(answer[0]);
                next = answer[0].Id;
            }
        }

        // GETBULK (v2c, or v3 with privacy and the discovery report; community is then the user name)
        // from table until an answer leaves it or the end of the MIB view. A v3 report throws.
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName, ObjectIdentifier table,
            IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
        {
            // As in Walk, mode is ignored in this stub, unlike SharpSnmpLib: each bulk walk stops
            // at the first variable outside table.
            var start = list.Count;
            var next = table;
            maxRepetitions = Math.Max(1, maxRepetitions);
            while (true)
            {
                var variables = new List<Variable> { new Variable(next) };
                var response = version == VersionCode.V3
                    ? SnmpMessageExtension.Send(Envelope.V3(version, SnmpType.GetBulkRequestPdu, NextMessageId, NextRequestId, community, contextName,
                        variables, privacy, MaxMessageSize, report, maxRepetitions), timeout, endpoint)
                    : Exchange(version, SnmpType.GetBulkRequestPdu, endpoint, community, variables, timeout, maxRepetitions);
                if (response is ReportMessage)
                    throw new InvalidOperationException(response.Pdu().Variables.Count == 0 ? "wrong report message received" : GetErrorMessage(response.Pdu().Variables[0].Id));
                var answer = Check(response, endpoint);
                if (answer.Count == 0) return list.Count - start;
                foreach (var variable in answer)
                {
                    if (!Within(variable, table)) return list.Count - start;
                    list.Add(variable);
                }
                if (answer[answer.Count - 1].Id == next) return list.Count - start;
                next = answer[answer.Count - 1].Id;
            }
        }

        private static ISnmpMessage Exchange(VersionCode version, SnmpType type, IPEndPoint endpoint, OctetString community,
            IList<Variable> variables, int timeout, int repetitions)
        {
            if (version == VersionCode.V3) throw new NotSupportedException("SNMP v3 goes through the message classes and a discovery");
            var request = new Envelope
            {
                Version = version, Type = type, RequestId = NextRequestId, Community = community.GetRaw(), Vars = variables, Index = repetitions
            };
            return SnmpMessageExtension.Send(request, timeout, endpoint);
        }

        private static IList<Variable> Check(ISnmpMessage response, IPEndPoint endpoint)
        {
            if (response.Pdu().ErrorStatus.ToInt32() != 0) throw ErrorException.Create("error in response", endpoint.Address, response);
            return response.Pdu().Variables;
        }

        private static bool Within(Variable variable, ObjectIdentifier table) =>
            variable.Data.TypeCode != SnmpType.EndOfMibView && variable.Id.IsUnder(table);
    }
}
