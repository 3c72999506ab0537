/*
 * Holds the service configuration file name as a constant on a value type that has no other
 * members.
 */
using System.Collections.Concurrent;

namespace Pegasus.Scheduler
{
    public struct Globals
    {
        public const string ServiceConfigFile = @"ServiceConfig.xml";
    }


}
