namespace DRAVEVIA.CIU.Common
{
    /// <summary>
    /// The equipment identity, set from the settings at start so the channel and entities can use it.
    /// </summary>
    public static class GlobalSettings
    {
        public static int EqptIndex { get; set; }

        public static string EqptId { get; set; }

        public static string EqptName { get; set; }
    }
}
