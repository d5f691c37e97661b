// Replacement of the maker's Solrovia.Utilities library, written for this project.
namespace Solrovia.Utilities
{
    public static class Utilities
    {
        /// <summary>
        /// Combines the hash codes of the values (null counts as 0) in order.
        /// </summary>
        public static int AggregateHashCodeFor(params object[] values)
        {
            unchecked
            {
                int hash = 17;
                foreach (object value in values)
                    hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
                return hash;
            }
        }
    }
}
