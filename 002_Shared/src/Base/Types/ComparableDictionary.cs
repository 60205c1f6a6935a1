using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Base.Types
{
    /// <summary>
    /// Dictionary compared by its contents rather than by reference.
    /// </summary>
    public class ComparableDictionary : Dictionary<string, object>
    {
        public ComparableDictionary(Dictionary<string, object> dictionary) : base(dictionary)
        {
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            return obj is ComparableDictionary hashSet && Equals(hashSet);
        }

        protected bool Equals(ComparableDictionary other)
        {
            return other.ContentEquals(this);
        }

        /// <summary>
        /// The hash stays the reference hash, so two equal instances can hash differently and may
        /// not match as keys in hashed collections.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
