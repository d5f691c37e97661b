// Replacement of the maker's Solrovia.Management library, written for this project.
using System.Collections.Generic;

namespace Solrovia.Management
{
    /// <summary>
    /// One named value of a component's state, with its child items.
    /// </summary>
    public class StateItem
    {
        public StateItem(string name, string value)
        {
            Name = name;
            Value = value;
            Children = new List<StateItem>();
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
        public List<StateItem> Children { get; private set; }

        /// <summary>
        /// Adds "Name: Value" for the item, then its children two spaces further in.
        /// </summary>
        public static void ToPlainStrings(StateItem item, List<string> strings, int indent)
        {
            if (item == null)
                return;
            strings.Add(new string(' ', indent) + item.Name + ": " + item.Value);
            foreach (StateItem child in item.Children)
                ToPlainStrings(child, strings, indent + 2);
        }
    }

    /// <summary>
    /// The root item of a component's state.
    /// </summary>
    public class ComponentStateItem : StateItem
    {
        public enum Mode
        {
            Summary,
            Detailed
        }

        public ComponentStateItem(string name, string value) : base(name, value)
        {
        }
    }
}
