using System;

namespace SmartCard.Core.Models
{
    /// <summary>
    /// Helper class for logging that can be easily searched with "ZENRITRO"
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Logs a message with "ZENRITRO" prefix for easy searching
        /// </summary>
        /// <param name="message">Message to log</param>
        public static void Log(string message)
        {
            Console.WriteLine($"ZENRITRO: {message}");
        }
    }
}
