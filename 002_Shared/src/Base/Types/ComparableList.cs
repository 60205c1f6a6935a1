using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    /// <summary>
    /// List of strings compared by its contents rather than by reference.
    /// </summary>
    public class ComparableList : List<string>
    {
        public ComparableList()
        {
        }

        public ComparableList(IEnumerable<string> list) : base(list)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            return obj is ComparableList list && Equals(list);
        }

        protected bool Equals(ComparableList other)
        {
            return other.ContentEquals(this);
        }

        /// <summary>
        /// The hash stays the reference hash, so equal lists can hash differently in hashed
        /// collections.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
