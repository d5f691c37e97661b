// Replacement of the maker's WcfLib library, written for this project.
//
// Under Mono two ServiceHosts can't listen on one net.tcp port, and one host with two endpoints on
// one port does not serve the duplex one. So each contract listens on its own port: the given port
// plus the contract's offset below, worked out the same way by WcfHost and WcfClient.
using System.Collections.Generic;
using System.ServiceModel;

namespace WcfLib
{
    internal static class WcfPorts
    {
        private static readonly Dictionary<string, int> offsets = new Dictionary<string, int>
        {
            { "ILogManager", 0 },
            { "ILogTransferDirect", 1 }
        };

        public static string Address<T>(string host, int port)
        {
            int offset;
            offsets.TryGetValue(typeof(T).Name, out offset);
            return string.Format("net.tcp://{0}:{1}/{2}", host, port + offset, typeof(T).Name);
        }

        public static NetTcpBinding Binding(bool secure)
        {
            return new NetTcpBinding(secure ? SecurityMode.Transport : SecurityMode.None) { MaxReceivedMessageSize = 64 * 1024 * 1024 };
        }
    }
}
