/*
 * Holds the program's fixed set of named loggers, plus a console test that writes to one of them
 * by name.
 */
using System;
using System.Linq;

namespace DRAVEVIA.CIU.Logging
{
    public static class XlogManager
    {
        public static Xlogger Logger_CIU { get; } = new Xlogger("CIU");

        public static Xlogger Logger_NMS_CAMERA { get; } = new Xlogger("NMS_CAMERA");

        public static Xlogger Logger_NMS_SWITCH { get; } = new Xlogger("NMS_SWITCH");

        public static Xlogger Logger_NMS_COMPUTER { get; } = new Xlogger("NMS_COMPUTER");

        public static Xlogger Logger_NMS_UPS { get; } = new Xlogger("NMS_UPS");

        /// <summary>
        /// Writes a line at each level to the named logger and tells where they went.
        /// </summary>
        public static string LoggerTest(string name)
        {
            // The lookup ignores case, so "nms_ups" finds NMS_UPS; only these five loggers are
            // searched.
            var logger = new[] { Logger_CIU, Logger_NMS_CAMERA, Logger_NMS_SWITCH, Logger_NMS_COMPUTER, Logger_NMS_UPS }
                .FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (logger == null) return $"Unknown logger of {name}.";

            // One line at each of the four levels, all going to the same file, since Xlogger does
            // no level filtering.
            logger.Debug("Logger test.");
            logger.Info("Logger test.");
            logger.Warn("Logger test.");
            logger.Error("Logger test.");
            return $"Logger {logger.Name} test written to {logger.FilePath}.";
        }
    }
}
