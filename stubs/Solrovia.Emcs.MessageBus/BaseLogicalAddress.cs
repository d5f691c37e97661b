// Replacement of the maker's Solrovia.Emcs.MessageBus library, written for this project.
using System;
using System.Runtime.Serialization;

namespace Solrovia.Emcs.MessageBus
{
    /// <summary>
    /// A component's address on the message bus: its name and instance, written as "Name-Instance".
    /// Compared by value.
    /// </summary>
    [DataContract]
    public struct BaseLogicalAddress : IEquatable<BaseLogicalAddress>
    {
        public BaseLogicalAddress(string name, int instance) : this()
        {
            Name = name;
            Instance = instance;
        }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public int Instance { get; private set; }

        /// <summary>
        /// Parses the text of ToString back; success is false for any other text, such as one
        /// holding a dot.
        /// </summary>
        public static BaseLogicalAddress CreateFromString(string text, ref bool success)
        {
            int dash = text.LastIndexOf('-');
            int instance = 0;
            success = dash > 0 && text.IndexOf('.') < 0 && int.TryParse(text.Substring(dash + 1), out instance);
            return success ? new BaseLogicalAddress(text.Substring(0, dash), instance) : default(BaseLogicalAddress);
        }

        public bool Equals(BaseLogicalAddress other)
        {
            return Name == other.Name && Instance == other.Instance;
        }

        public override bool Equals(object obj)
        {
            return obj is BaseLogicalAddress && Equals((BaseLogicalAddress)obj);
        }

        public override int GetHashCode()
        {
            return (Name ?? "").GetHashCode() ^ Instance;
        }

        public static bool operator ==(BaseLogicalAddress a, BaseLogicalAddress b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(BaseLogicalAddress a, BaseLogicalAddress b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return Name + "-" + Instance;
        }
    }
}
