using System;
using System.Globalization;
using Newtonsoft.Json;

namespace DRAVEVIA.CIU.Message
{
    /// <summary>
    /// Status message of one device: a header and the device's body, serialized to JSON.
    /// </summary>
    public class NmsMsg
    {
        public NmsMsgHeader Gtosplus_ops_header { get; set; }

        /// <summary>
        /// Serialized with the members of its concrete body type.
        /// </summary>
        public NmsMsgBody Gtosplus_ops_body { get; set; }

        public void SetEventTime(DateTime time)
        {
            Gtosplus_ops_header.Event_time = time;
        }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class NmsMsgHeader
    {
        public string Trans_id { get; set; }

        public DateTime Event_time { get; set; }
    }

    /// <summary>
    /// Members common to every device body.
    /// </summary>
    public abstract class NmsMsgBody
    {
        public string Name { get; set; }

        public string Ip { get; set; }

        public string SysName { get; set; }

        public string SysDescription { get; set; }

        public byte NetworkState { get; set; }

        public byte Alarms { get; set; }

        /// <summary>
        /// Clears every value and list, ready for the next poll.
        /// </summary>
        public virtual void Default()
        {
            Name = null;
            Ip = null;
            SysName = null;
            SysDescription = null;
            NetworkState = 0;
            Alarms = 0;
        }
    }

    /// <summary>
    /// Readings are the agents' texts; a missing or non-numeric one parses to null, and every
    /// computation on null gives null, so an alarm on it is false.
    /// </summary>
    internal static class Readings
    {
        public static double? Parse(string text)
        {
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Null when either is missing or the whole is not above 0.
        /// </summary>
        public static double? Percent(double? part, double? whole)
        {
            return whole > 0 ? part / whole * 100 : null;
        }

        /// <summary>
        /// Two decimals at most, invariant culture; null stays null.
        /// </summary>
        public static string Format(double? value)
        {
            return value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : null;
        }
    }
}
