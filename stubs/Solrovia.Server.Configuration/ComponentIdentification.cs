// Replacement of the maker's Solrovia.Server.Configuration library, written for this project.
using System.Configuration;
using Solrovia.Emcs.MessageBus;

namespace Solrovia.Server.Configuration
{
    /// <summary>
    /// The &lt;componentIdentification name="Example" instance="1" /&gt; section of the
    /// application's .config file: who this component is on the message bus.
    /// </summary>
    public class ComponentIdentification : ConfigurationSection
    {
        public static ComponentIdentification Current
        {
            get { return (ComponentIdentification)ConfigurationManager.GetSection("componentIdentification") ?? new ComponentIdentification(); }
        }

        [ConfigurationProperty("name", DefaultValue = "Component")]
        public string Name
        {
            get { return (string)this["name"]; }
        }

        [ConfigurationProperty("instance", DefaultValue = 1)]
        public int Instance
        {
            get { return (int)this["instance"]; }
        }

        public BaseLogicalAddress Address()
        {
            return new BaseLogicalAddress(Name, Instance);
        }

        /// <summary>
        /// The base name of this component's log files.
        /// </summary>
        public static string String()
        {
            return Current.Name;
        }
    }
}
