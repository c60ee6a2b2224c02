namespace DRAVEVIA.CIU.Logging
{
    public enum AppKind
    {
        NmsContext_Switch,
    }

    /// <summary>
    /// One line for each start and close of an application, in the System log beside the others.
    /// </summary>
    public static class Syslogger
    {
        private static readonly Xlogger s_Logger = new Xlogger("System");

        public static void AppStart(AppKind kind) => s_Logger.Info($"{kind} start.");

        public static void AppClose(AppKind kind) => s_Logger.Info($"{kind} close.");
    }
}
