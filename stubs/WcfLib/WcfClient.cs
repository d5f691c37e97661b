// Replacement of the maker's WcfLib library, written for this project.
using System;
using System.ServiceModel;

namespace WcfLib
{
    public interface IWcfClient<T> : IDisposable
    {
        T ServerProxy { get; }
    }

    /// <summary>
    /// A net.tcp channel, security off, to the T service at host and port (see WcfPorts).
    /// </summary>
    public class WcfClient<T> : IWcfClient<T>
    {
        private readonly ChannelFactory<T> factory;
        private readonly bool abortOnDispose;

        public WcfClient(string host, int port) : this(new ChannelFactory<T>(WcfPorts.Binding(false), WcfPorts.Address<T>(host, port)), false)
        {
        }

        /// <param name="abortOnDispose">Drop the channel instead of closing it.</param>
        protected WcfClient(ChannelFactory<T> factory, bool abortOnDispose)
        {
            this.factory = factory;
            this.abortOnDispose = abortOnDispose;
            ServerProxy = factory.CreateChannel();
        }

        public T ServerProxy { get; private set; }

        public void Dispose()
        {
            var channel = (ICommunicationObject)ServerProxy;
            try
            {
                if (abortOnDispose || channel.State == CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
                factory.Close();
            }
            catch (Exception)
            {
                channel.Abort();
                factory.Abort();
            }
        }
    }

    /// <summary>
    /// A WcfClient whose service calls the callback object back on the same channel. Under Mono,
    /// closing a duplex channel waits out the whole close timeout (a minute), so it is aborted.
    /// </summary>
    public class WcfDuplexClient<T, TCallback> : WcfClient<T>
    {
        public WcfDuplexClient(string host, int port, TCallback callback)
            : base(new DuplexChannelFactory<T>(new InstanceContext(callback), WcfPorts.Binding(false), WcfPorts.Address<T>(host, port)), true)
        {
        }
    }
}
