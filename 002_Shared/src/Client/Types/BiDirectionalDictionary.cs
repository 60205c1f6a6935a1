using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Types
{
    /// <summary>
    /// Keeps a one-to-one map between string ids and objects in both directions, so each side must
    /// hold the same pairs. Disposing only clears both maps.
    /// </summary>
    public class BiDirectionalDictionary<TObject> : IDisposable
    {
        private readonly Dictionary<string, TObject> _idToTObject;
        private readonly Dictionary<TObject, string> _tObjectToId;

        public BiDirectionalDictionary()
        {
            _idToTObject = new Dictionary<string, TObject>();
            _tObjectToId = new Dictionary<TObject, string>();
        }

        public void Dispose()
        {
            Clear();
        }

        public void Clear()
        {
            _idToTObject.Clear();
            _tObjectToId.Clear();
        }

        public bool GetObjectFromId(string id, out TObject tobject)
        {
            tobject = default(TObject);
            if (_idToTObject.ContainsKey(id))
            {
                tobject = _idToTObject[id];
                return true;
            }

            return false;
        }

        public bool GetIdFromObject(TObject tobject, out string id)
        {
            id = null;
            if (_tObjectToId.ContainsKey(tobject))
            {
                id = _tObjectToId[tobject];
                return true;
            }

            return false;
        }

        /// <summary>
        /// A duplicate id is ignored silently and the first object stays. An object already mapped
        /// under another id makes the second Add throw after the id side was written, leaving the
        /// maps out of step.
        /// </summary>
        public void AddObject(TObject tobject, string id)
        {
            // Only this method takes the lock, so the other members give no protection against
            // concurrent callers.
            lock (_idToTObject)
            {
                if (IdExists(id))
                {
                    return;  
                }
                
                _idToTObject.Add(id, tobject);
                _tObjectToId.Add(tobject, id);
            }
        }

        public void DeleteObject(TObject tobject)
        {
            if (_tObjectToId.ContainsKey(tobject))
            {
                var id = _tObjectToId[tobject];
                _idToTObject.Remove(id);
                _tObjectToId.Remove(tobject);
            }
        }

        /// <summary>
        /// An unknown id is a no-op, as is an unknown object in the other overload.
        /// </summary>
        public void DeleteObject(string id)
        {
            if (_idToTObject.ContainsKey(id))
            {
                var tobject = _idToTObject[id];
                _idToTObject.Remove(id);
                _tObjectToId.Remove(tobject);
            }
        }

        /// <summary>
        /// The id must already exist, or the indexer throws KeyNotFoundException before anything
        /// changes.
        /// </summary>
        public void ReplaceObject(TObject tobject, string id)
        {
            var oldObject = _idToTObject[id];
            _idToTObject.Remove(id);
            _tObjectToId.Remove(oldObject);
            _idToTObject.Add(id,tobject);
            _tObjectToId.Add(tobject, id);
        }

        public bool IdExists(string id)
        {
            return _idToTObject.ContainsKey(id);
        }

        public bool ObjectExists(TObject tobject)
        {
            return _tObjectToId.ContainsKey(tobject);
        }

        /// <summary>
        /// Order follows the dictionary's enumeration, not insertion order as a rule.
        /// </summary>
        public List<TObject> ToList()
        {
            return _tObjectToId.Keys.ToList();
        }
    }
}
