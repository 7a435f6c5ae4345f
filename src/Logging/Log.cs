/*
 * Puts the logger's name in brackets before each message and passes the result to the engine's
 * Debug log at info, warning or error level.
 */
using UnityEngine;

namespace Blaze.Logging
{
    /// <summary>
    /// A logger named after a type; writes through the engine's log.
    /// </summary>
    public class Log
    {
        private readonly string mName;

        public Log(string name)
        {
            mName = name;
        }

        public void Info(string message)
        {
            Debug.Log(format(message));
        }

        public void Warn(string message)
        {
            Debug.LogWarning(format(message));
        }

        public void Error(string message)
        {
            Debug.LogError(format(message));
        }

        private string format(string message)
        {
            // No space is added after the bracket, so name "Net" and message "down" give
            // "[Net]down".
            return "[" + mName + "]" + message;
        }
    }
}
