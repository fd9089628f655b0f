// Stand-in for the outside library LogLib (the logging library the project links against).
// It holds only the members the project uses: LogManager.OutputDebugString in the overloads the
// project calls, the LOG_LEVEL and DEBUG_LOG_TYPE enums. Each call writes one line to standard
// error; a line whose level number is above SystemConfig "Log" (default 3) is dropped.
using System;
using CommonLib;

namespace LogLib
{
    /// <summary>Log levels; a lower number is more important.</summary>
    public enum LOG_LEVEL
    {
        EXCEPTION = 0,
        ERROR = 1,
        WARNING = 2,
        INFO = 3,
        DEBUG = 4,
        TRACE = 5,
    }

    /// <summary>The kind of log line (only the one the project uses).</summary>
    public enum DEBUG_LOG_TYPE
    {
        DEV = 0,
    }

    public static class LogManager
    {
        /// <summary>Default for SystemConfig "Log" when it is not set.</summary>
        private const int DEFAULT_LEVEL = 3;

        /// <summary>A plain message, logged at the ERROR level.</summary>
        public static void OutputDebugString(string message)
        {
            Write((int)LOG_LEVEL.ERROR, LOG_LEVEL.ERROR.ToString(), null, message, null);
        }

        public static void OutputDebugString(LOG_LEVEL level, object sender, string message)
        {
            Write((int)level, level.ToString(), sender, message, null);
        }

        /// <summary>A numeric level (0 = EXCEPTION ... 5 = TRACE), as the SDK's log callback gives it.</summary>
        public static void OutputDebugString(int level, object sender, string message)
        {
            Write(level, LevelName(level), sender, message, null);
        }

        public static void OutputDebugString(DEBUG_LOG_LEVEL level, object sender, string message)
        {
            Write(Convert.ToInt32(level), level.ToString(), sender, message, null);
        }

        public static void OutputDebugString(DEBUG_LOG_LEVEL level, object sender, string message, DEBUG_LOG_TYPE type)
        {
            Write(Convert.ToInt32(level), level.ToString(), sender, message, type.ToString());
        }

        private static string LevelName(int level)
        {
            return Enum.IsDefined(typeof(LOG_LEVEL), level) ? ((LOG_LEVEL)level).ToString() : level.ToString();
        }

        /// <summary>The level set by SystemConfig "Log", read on each call.</summary>
        private static int CurrentLevel()
        {
            try
            {
                return SystemConfig.GetValue("Log", DEFAULT_LEVEL);
            }
            catch (Exception)
            {
                return DEFAULT_LEVEL;
            }
        }

        private static void Write(int level, string levelName, object sender, string message, string type)
        {
            if (level > CurrentLevel())
                return;

            try
            {
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}]{2}{3} {4}",
                    DateTime.Now,
                    levelName,
                    type == null ? "" : "[" + type + "]",
                    sender == null ? "" : " " + sender.GetType().Name + ":",
                    message);
                Console.Error.WriteLine(line);
            }
            catch (Exception)
            {
                // Logging never throws into the caller.
            }
        }
    }
}
