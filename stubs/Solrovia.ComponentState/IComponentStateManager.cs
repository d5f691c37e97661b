// Replacement of the maker's Solrovia.ComponentState library, written for this project.
using Solrovia.Emcs.MessageBus;
using Solrovia.Management;

namespace Solrovia.ComponentState
{
    /// <summary>
    /// Reports a component's state as a tree of items; handed in by the application.
    /// </summary>
    public interface IComponentStateManager
    {
        /// <param name="mode">Summary or detailed view.</param>
        /// <param name="address">The component asked about; default(BaseLogicalAddress) for this one.</param>
        /// <param name="itemPath">The item to start from; null for the whole state.</param>
        ComponentStateItem GetState(ComponentStateItem.Mode mode, BaseLogicalAddress address, string itemPath);
    }
}
