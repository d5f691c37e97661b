// Replacement of the maker's Solrovia.Emcs.MessageBus library, written for this project.
namespace Solrovia.Emcs.MessageBus.Interfaces
{
    /// <summary>
    /// A component on the message bus and the host and port where its services listen.
    /// </summary>
    public interface IEmcsComponent
    {
        BaseLogicalAddress Identification { get; }
        string Host { get; }
        int Port { get; }
    }
}
