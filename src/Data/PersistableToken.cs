using System;
using Pegasus.HMRCXmlInterfaces;

namespace Pegasus.Scheduler.Data
{
    /// <summary>
    /// A payroll notice gateway token as HostStorageDps keeps it in the DpsToken settings.
    /// </summary>
    public class PersistableToken : IToken
    {
        public string Identity { get; set; }
        public string GGPassword { get; set; }
        public DateTime IssuedAt { get; set; }
        public string Content { get; set; }
    }
}
