// Replacement of the maker's WcfLib library, written for this project.
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace WcfLib
{
    public interface IWcfHost : IDisposable
    {
    }

    /// <summary>
    /// Serves one instance as the T service on net.tcp at host and port (see WcfPorts), opened at
    /// once. secure turns on transport security; countCalls has WcfStat count the calls served.
    /// </summary>
    public class WcfHost<T> : IWcfHost
    {
        private readonly ServiceHost host;

        public WcfHost(string host, int port, T instance, bool secure, bool countCalls)
        {
            this.host = new ServiceHost(instance);
            ServiceEndpoint endpoint = this.host.AddServiceEndpoint(typeof(T), WcfPorts.Binding(secure), WcfPorts.Address<T>(host, port));
            if (countCalls)
                this.host.Description.Behaviors.Add(new CallCounter(endpoint.Contract));
            this.host.Open();
        }

        public void Dispose()
        {
            try
            {
                host.Close();
            }
            catch (Exception)
            {
                host.Abort();
            }
        }

        private class CallCounter : IServiceBehavior, IDispatchMessageInspector
        {
            private readonly ContractDescription contract;

            public CallCounter(ContractDescription contract)
            {
                this.contract = contract;
            }

            public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
                foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                    foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                        endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                WcfStat.Count(contract);
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
            }

            public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
            {
            }

            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
            }
        }
    }
}
