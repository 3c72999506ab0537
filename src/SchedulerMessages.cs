using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Pegasus.Scheduler
{
    /// <summary>
    /// The answer of a command: whether it worked, and its text.
    /// </summary>
    [DataContract]
    public class SimpleMessage
    {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string MessageText { get; set; }
    }

    [DataContract]
    public class NamedString
    {
        [DataMember] public string ItemName { get; set; }
        [DataMember] public string ItemValue { get; set; }
    }

    /// <summary>
    /// The named parameters of a command.
    /// </summary>
    [DataContract]
    public class NamedStringsMessage
    {
        [DataMember] public List<NamedString> NamedStrings { get; set; } = new List<NamedString>();

        public string this[string name] => GetItem(name);

        /// <summary>
        /// The value of the first item of that name, or null when there is none.
        /// </summary>
        public string GetItem(string name)
        {
            return NamedStrings.FirstOrDefault(x => x.ItemName == name)?.ItemValue;
        }
    }
}
