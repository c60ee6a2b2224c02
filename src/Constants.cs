/*
 * Holds the module name and two thread timing periods as public constants.
 */
namespace DRAVEVIA.CIU.NmsContexts
{
    public static class Constants
    {
        public const string MODULE_NAME = "DRAVEVIA.CIU.NmsContexts";
        public const int THREAD_HEARTBEAT_CIRCLE = 180; // in seconds
        public const int THREAD_RESTART_CIRCLE = 300; // in seconds
    }
}
