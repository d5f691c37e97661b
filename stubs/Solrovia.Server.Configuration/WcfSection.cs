// Replacement of the maker's Solrovia.Server.Configuration library, written for this project.
using System.Configuration;

namespace Solrovia.Server.Configuration
{
    /// <summary>
    /// The &lt;wcf&gt; section of the application's .config file:
    /// &lt;wcf&gt;&lt;server address="127.0.0.1" port="8750" /&gt;&lt;/wcf&gt;. Without the section
    /// the port is 0, which means no WCF.
    /// </summary>
    public class WcfSection : ConfigurationSection
    {
        public static WcfSection Current
        {
            get { return (WcfSection)ConfigurationManager.GetSection("wcf") ?? new WcfSection(); }
        }

        [ConfigurationProperty("server")]
        public ServerElement Server
        {
            get { return (ServerElement)this["server"]; }
        }

        public class ServerElement : ConfigurationElement
        {
            [ConfigurationProperty("address", DefaultValue = "127.0.0.1")]
            public string Address
            {
                get { return (string)this["address"]; }
            }

            [ConfigurationProperty("port", DefaultValue = 0)]
            public int Port
            {
                get { return (int)this["port"]; }
            }
        }
    }
}
