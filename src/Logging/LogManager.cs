/*
 * Each call makes a new Log, named by the type's short name without its namespace.
 */
using System;

namespace Blaze.Logging
{
    public static class LogManager
    {
        public static Log GetLogger(Type type)
        {
            return new Log(type.Name);
        }
    }
}
