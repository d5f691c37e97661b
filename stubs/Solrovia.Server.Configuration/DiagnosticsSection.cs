// Replacement of the maker's Solrovia.Server.Configuration library, written for this project.
using System.Configuration;

namespace Solrovia.Server.Configuration
{
    /// <summary>
    /// The &lt;diagnostics&gt; section of the application's .config file. Each value is 0 (off)
    /// when the section or the attribute is missing.
    /// </summary>
    public class DiagnosticsSection : ConfigurationSection
    {
        public static DiagnosticsSection Current
        {
            get { return (DiagnosticsSection)ConfigurationManager.GetSection("diagnostics") ?? new DiagnosticsSection(); }
        }

        /// <summary>Minutes between state snapshots.</summary>
        [ConfigurationProperty("collectFrequency", DefaultValue = 0)]
        public int CollectFrequency
        {
            get { return (int)this["collectFrequency"]; }
        }

        /// <summary>Days after which log files are deleted.</summary>
        [ConfigurationProperty("logExpiry", DefaultValue = 0)]
        public int LogExpiry
        {
            get { return (int)this["logExpiry"]; }
        }

        /// <summary>Calls per second that the WCF hosts may serve before log transfers slow down.</summary>
        [ConfigurationProperty("wcfOperationsThreshold", DefaultValue = 0)]
        public int WcfOperationsThreshold
        {
            get { return (int)this["wcfOperationsThreshold"]; }
        }
    }
}
