// Stand-in for Godot 3's Godot.Collections (Array, Dictionary and their generic forms): plain
// .NET collections under Godot's names, as the game and JSON use them.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections
{
    public class Array : IList, IEnumerable<object>
    {
        private readonly List<object> items = new List<object>();
        public Array() { }
        public Array(IEnumerable collection) { foreach (var o in collection) items.Add(o); }
        public object this[int index] { get => items[index]; set => items[index] = value; }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public int Add(object value) { items.Add(value); return items.Count - 1; }
        public void Clear() => items.Clear();
        public bool Contains(object value) => items.Contains(value);
        public int IndexOf(object value) => items.IndexOf(value);
        public void Insert(int index, object value) => items.Insert(index, value);
        public void Remove(object value) => items.Remove(value);
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void CopyTo(System.Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public IEnumerator<object> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Array<T> : IList<T>, IList
    {
        private readonly List<T> items = new List<T>();
        public Array() { }
        public Array(IEnumerable<T> collection) { items.AddRange(collection); }
        public T this[int index] { get => items[index]; set => items[index] = value; }
        object IList.this[int index] { get => items[index]; set => items[index] = (T)value; }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void Add(T item) => items.Add(item);
        int IList.Add(object value) { items.Add((T)value); return items.Count - 1; }
        public void Clear() => items.Clear();
        public bool Contains(T item) => items.Contains(item);
        bool IList.Contains(object value) => value is T t && items.Contains(t);
        public int IndexOf(T item) => items.IndexOf(item);
        int IList.IndexOf(object value) => value is T t ? items.IndexOf(t) : -1;
        public void Insert(int index, T item) => items.Insert(index, item);
        void IList.Insert(int index, object value) => items.Insert(index, (T)value);
        public bool Remove(T item) => items.Remove(item);
        void IList.Remove(object value) { if (value is T t) items.Remove(t); }
        public void RemoveAt(int index) => items.RemoveAt(index);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        void ICollection.CopyTo(System.Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Dictionary : IDictionary, IEnumerable<KeyValuePair<object, object>>
    {
        private readonly System.Collections.Generic.Dictionary<object, object> items =
            new System.Collections.Generic.Dictionary<object, object>();
        private readonly List<object> order = new List<object>();

        public object this[object key]
        {
            // A missing key gives null in this stub, unlike Godot 3's Dictionary, which throws
            // KeyNotFoundException.
            get => items.TryGetValue(key, out var v) ? v : null;
            set { if (!items.ContainsKey(key)) order.Add(key); items[key] = value; }
        }
        public ICollection Keys => order.ToArray();
        public ICollection Values { get { var l = new List<object>(); foreach (var k in order) l.Add(items[k]); return l; } }
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void Add(object key, object value) { items.Add(key, value); order.Add(key); }
        public void Clear() { items.Clear(); order.Clear(); }
        public bool Contains(object key) => items.ContainsKey(key);
        public bool ContainsKey(object key) => items.ContainsKey(key);
        public void Remove(object key) { if (items.Remove(key)) order.Remove(key); }
        public void CopyTo(System.Array array, int index) => throw new System.NotSupportedException();
        public IDictionaryEnumerator GetEnumerator()
        {
            var h = new System.Collections.Specialized.OrderedDictionary();
            foreach (var k in order) h.Add(k, items[k]);
            return h.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        IEnumerator<KeyValuePair<object, object>> IEnumerable<KeyValuePair<object, object>>.GetEnumerator()
        {
            foreach (var k in order) yield return new KeyValuePair<object, object>(k, items[k]);
        }
    }

    public class Dictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items =
            new System.Collections.Generic.Dictionary<TKey, TValue>();
        private readonly List<TKey> order = new List<TKey>();

        public TValue this[TKey key]
        {
            get => items[key];
            set { if (!items.ContainsKey(key)) order.Add(key); items[key] = value; }
        }
        object IDictionary.this[object key] { get => items.TryGetValue((TKey)key, out var v) ? v : null; set => this[(TKey)key] = (TValue)value; }
        public ICollection<TKey> Keys => order.ToArray();
        ICollection IDictionary.Keys => order.ToArray();
        public ICollection<TValue> Values { get { var l = new List<TValue>(); foreach (var k in order) l.Add(items[k]); return l; } }
        ICollection IDictionary.Values => (ICollection)Values;
        public int Count => items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void Add(TKey key, TValue value) { items.Add(key, value); order.Add(key); }
        void IDictionary.Add(object key, object value) => Add((TKey)key, (TValue)value);
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public void Clear() { items.Clear(); order.Clear(); }
        /// <summary>
        /// Only the key is compared and the value of item is ignored here, unlike Godot's
        /// Dictionary&lt;TKey, TValue&gt;, which needs both to match.
        /// </summary>
        public bool Contains(KeyValuePair<TKey, TValue> item) => items.ContainsKey(item.Key);
        bool IDictionary.Contains(object key) => key is TKey k && items.ContainsKey(k);
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool Remove(TKey key) { order.Remove(key); return items.Remove(key); }
        void IDictionary.Remove(object key) => Remove((TKey)key);
        /// <summary>
        /// As with Contains, the value of item is ignored, so the entry is removed whatever its
        /// value; Godot's removes it only when the value matches too.
        /// </summary>
        public bool Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);
        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { foreach (var kv in this) array[arrayIndex++] = kv; }
        void ICollection.CopyTo(System.Array array, int index) => throw new System.NotSupportedException();
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (var k in order) yield return new KeyValuePair<TKey, TValue>(k, items[k]);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            var h = new System.Collections.Specialized.OrderedDictionary();
            foreach (var k in order) h.Add(k, items[k]);
            return h.GetEnumerator();
        }
    }
}
