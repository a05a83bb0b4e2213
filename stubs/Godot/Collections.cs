// Stand-in for Godot's C# collections (GodotSharp): Godot.Collections.Array, Array<T> and Dictionary.
using System.Collections.Generic;

namespace Godot.Collections
{
    /// <summary>
    /// Godot's array of Variants.
    /// </summary>
    public sealed class Array : IEnumerable<Variant>
    {
        private readonly List<Variant> _items = new List<Variant>();

        /// <summary>Number of elements.</summary>
        public int Count => _items.Count;

        /// <summary>The element at an index.</summary>
        public Variant this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        /// <summary>
        /// Appends an element.
        /// </summary>
        public void Add(Variant item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// Resizes the array, new elements being nil.
        /// </summary>
        public Error Resize(int newSize)
        {
            while (_items.Count > newSize)
            {
                _items.RemoveAt(_items.Count - 1);
            }
            while (_items.Count < newSize)
            {
                _items.Add(default);
            }
            return Error.Ok;
        }

        /// <inheritdoc/>
        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Godot's typed array.
    /// </summary>
    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        /// <summary>Number of elements.</summary>
        public int Count => _items.Count;

        /// <summary>The element at an index.</summary>
        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        /// <summary>
        /// Appends an element.
        /// </summary>
        public void Add(T item)
        {
            _items.Add(item);
        }

        /// <summary>
        /// True when the array holds an element equal to item.
        /// </summary>
        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        /// <summary>
        /// Index of the first element equal to item, or -1.
        /// </summary>
        public int IndexOf(T item)
        {
            return _items.IndexOf(item);
        }

        /// <inheritdoc/>
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Godot's dictionary of Variant keys and values.
    /// </summary>
    public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        /// <summary>
        /// Godot's dictionary keeps its entries in insertion order, while
        /// System.Collections.Generic.Dictionary does not promise any enumeration order, so a loop
        /// over this stub may not match the engine's order.
        /// </summary>
        private readonly Dictionary<Variant, Variant> _items = new Dictionary<Variant, Variant>();

        /// <summary>Number of entries.</summary>
        public int Count => _items.Count;

        /// <summary>The value of a key (a missing key throws KeyNotFoundException).</summary>
        public Variant this[Variant key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        /// <summary>
        /// Adds an entry.
        /// </summary>
        public void Add(Variant key, Variant value)
        {
            _items.Add(key, value);
        }

        /// <summary>
        /// True when the key is present.
        /// </summary>
        public bool ContainsKey(Variant key)
        {
            return _items.ContainsKey(key);
        }

        /// <inheritdoc/>
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
