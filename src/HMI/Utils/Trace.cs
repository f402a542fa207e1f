/*
 * Writes log messages to the console through static methods that share one process-wide setting.
 * Error, Warning and Info print only when the current level is at or above their own level, while
 * Debug ignores the level and follows its own flag. The If variants first test a caller-supplied
 * condition, then pass the message to the matching method.
 */
using System;

namespace HMI.Utils
{
    public class Trace
    {
        public static readonly int Off = 0;
        public static readonly int ErrorLevel = 1;
        public static readonly int WarningLevel = 2;
        public static readonly int InfoLevel = 3;

        /// <summary>
        /// Starts at Off (0), so Error, Warning and Info print nothing until SetTraceLevel raises
        /// it, while Debug still prints because its flag starts true.
        /// </summary>
        private static int currLevel = Off;
        private static bool debugEnabled = true;

        /// <summary>
        /// Any int is stored as given: 2 enables Error and Warning but not Info, and 3 or more
        /// enables all three.
        /// </summary>
        public static void SetTraceLevel(int newLevel)
        {
            currLevel = newLevel;
        }

        public static void EnableDebug(bool isEnabled)
        {
            debugEnabled = isEnabled;
        }

        public static void Info(String message)
        {
            if (currLevel >= InfoLevel)
            {
                Console.WriteLine(message);
            }
        }

        public static void Warning(String message)
        {
            if (currLevel >= WarningLevel)
            {
                Console.WriteLine(message);
            }
        }

        public static void Error(String message)
        {
            if (currLevel >= ErrorLevel)
            {
                Console.WriteLine(message);
            }
        }

        public static void Debug(String message)
        {
            if (debugEnabled)
            {
                Console.WriteLine(message);
            }
        }

        public static void InfoIf(String message, bool traceIf)
        {
            if (traceIf)
            {
                Info(message);
            }
        }

        public static void WarningIf(String message, bool traceIf)
        {
            if (traceIf)
            {
                Warning(message);
            }
        }

        public static void ErrorIf(String message, bool traceIf)
        {
            if (traceIf)
            {
                Error(message);
            }
        }

        public static void DebugIf(String message, bool traceIf)
        {
            if (traceIf)
            {
                Debug(message);
            }
        }
    }
}
