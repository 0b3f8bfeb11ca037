// Stand-in for the host's generic collections: a hash map, a hash set that clones, and a map from a
// key to a collection of values.
using System.Collections.Generic;

namespace Autodesk.Map.IM.Collections.Generic
{
    public class HashMap<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    public class HashSet<T> : System.Collections.Generic.HashSet<T>
    {
        public HashSet()
        {
        }

        private HashSet(IEnumerable<T> items)
            : base(items)
        {
        }

        public HashSet<T> Clone()
        {
            return new HashSet<T>(this);
        }
    }

    /// <summary>
    /// Creates the value collections of a MultiHashMap.
    /// </summary>
    public interface IContainerManipulator<TValue, TCollection> where TCollection : ICollection<TValue>
    {
        TCollection Create();
    }

    public static class ContainerManipulators
    {
        public sealed class ListManipulator<T> : IContainerManipulator<T, List<T>>
        {
            public static readonly ListManipulator<T> Instance = new ListManipulator<T>();

            public List<T> Create()
            {
                return new List<T>();
            }
        }
    }

    /// <summary>
    /// Maps each key to a collection of values; a key whose last value is removed is dropped.
    /// </summary>
    public class MultiHashMap<TKey, TValue, TCollection> where TCollection : ICollection<TValue>
    {
        private readonly Dictionary<TKey, TCollection> map = new Dictionary<TKey, TCollection>();
        private readonly IContainerManipulator<TValue, TCollection> manipulator;

        public MultiHashMap(IContainerManipulator<TValue, TCollection> manipulator)
        {
            this.manipulator = manipulator;
        }

        public void AddValue(TKey key, TValue value)
        {
            TCollection values;
            if (!map.TryGetValue(key, out values))
            {
                values = manipulator.Create();
                map.Add(key, values);
            }
            values.Add(value);
        }

        public void RemoveValue(TKey key, TValue value)
        {
            TCollection values;
            if (map.TryGetValue(key, out values) && values.Remove(value) && values.Count == 0)
            {
                map.Remove(key);
            }
        }

        public bool TryGetValue(TKey key, out ICollection<TValue> values)
        {
            TCollection found;
            var result = map.TryGetValue(key, out found);
            values = found;
            return result;
        }

        public bool Remove(TKey key)
        {
            return map.Remove(key);
        }

        public void Clear()
        {
            map.Clear();
        }
    }
}
