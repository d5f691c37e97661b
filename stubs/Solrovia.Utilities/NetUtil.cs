// Replacement of the maker's Solrovia.Utilities library, written for this project.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Solrovia.Utilities
{
    public static class NetUtil
    {
        /// <summary>
        /// True when host names this machine: its name, a loopback address or one of its own
        /// addresses.
        /// </summary>
        public static bool IsThisMachine(string host)
        {
            if (string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
                return true;

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (Exception)
            {
                return false;
            }

            var own = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(ua => ua.Address);
            return addresses.Any(a => IPAddress.IsLoopback(a) || own.Contains(a));
        }
    }
}
