// Stand-in for Godot 4 (see Godot.cs): Variant, Json and the Godot.Collections the client uses.

using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Godot
{
    public partial struct Variant : IDisposable
    {
        /// <summary>
        /// Only a subset of Godot's variant types is kept here, with the same numbers Godot gives
        /// them; Godot's enum has the rest too, such as Vector2I at 6, NodePath and Callable.
        /// </summary>
        public enum Type : long
        {
            Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Rect2 = 7, Color = 20, StringName = 21,
            Object = 24, Dictionary = 27, Array = 28, PackedByteArray = 29, PackedStringArray = 34,
        }

        private readonly object? _obj;
        private readonly Type _type;

        private Variant(Type type, object? obj)
        {
            _type = obj is null ? Type.Nil : type;
            _obj = obj;
        }

        public readonly Type VariantType => _type;

        public readonly object? Obj => _obj;

        public readonly bool AsBool() => _obj switch
        {
            bool b => b,
            long l => l != 0,
            double d => d != 0,
            string s => s.Length > 0,
            null => false,
            _ => true,
        };

        public readonly long AsInt64() => _obj switch
        {
            long l => l,
            double d => (long)d,
            bool b => b ? 1 : 0,
            string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
                : double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)d : 0,
            _ => 0,
        };

        public readonly int AsInt32() => (int)AsInt64();

        public readonly double AsDouble() => _obj switch
        {
            double d => d,
            long l => l,
            bool b => b ? 1 : 0,
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
            _ => 0,
        };

        public readonly float AsSingle() => (float)AsDouble();

        /// <summary>As in GodotSharp: Nil gives "", other values their Godot text form.</summary>
        public readonly string AsString() => _obj switch
        {
            null => "",
            string s => s,
            bool b => b ? "true" : "false",
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => Json.FormatFloat(d),
            _ => _obj.ToString() ?? "",
        };

        public readonly Vector2 AsVector2() => _obj is Vector2 v ? v : default;

        public readonly GodotObject AsGodotObject() => (_obj as GodotObject)!;

        public readonly Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();

        public readonly Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();

        public override readonly string ToString() => AsString();

        /// <summary>
        /// Empty in this stub, which holds only a managed object; in GodotSharp, Dispose releases
        /// the native variant the struct wraps.
        /// </summary>
        public readonly void Dispose() { }

        public static implicit operator Variant(bool from) => new(Type.Bool, from);
        public static implicit operator Variant(int from) => new(Type.Int, (long)from);
        public static implicit operator Variant(long from) => new(Type.Int, from);
        public static implicit operator Variant(float from) => new(Type.Float, (double)from);
        public static implicit operator Variant(double from) => new(Type.Float, from);
        public static implicit operator Variant(string from) => new(Type.String, from);
        public static implicit operator Variant(StringName from) => new(Type.StringName, from);
        public static implicit operator Variant(Vector2 from) => new(Type.Vector2, from);
        public static implicit operator Variant(Rect2 from) => new(Type.Rect2, from);
        public static implicit operator Variant(Color from) => new(Type.Color, from);
        public static implicit operator Variant(byte[] from) => new(Type.PackedByteArray, from);
        public static implicit operator Variant(string[] from) => new(Type.PackedStringArray, from);
        public static implicit operator Variant(GodotObject from) => new(Type.Object, from);
        public static implicit operator Variant(Collections.Dictionary from) => new(Type.Dictionary, from);
        public static implicit operator Variant(Collections.Array from) => new(Type.Array, from);

        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator int(Variant from) => from.AsInt32();
        public static explicit operator long(Variant from) => from.AsInt64();
        public static explicit operator float(Variant from) => from.AsSingle();
        public static explicit operator double(Variant from) => from.AsDouble();
        public static explicit operator string(Variant from) => from.AsString();
        public static explicit operator Vector2(Variant from) => from.AsVector2();
        public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
        public static explicit operator Collections.Dictionary(Variant from) => from.AsGodotDictionary();
        public static explicit operator Collections.Array(Variant from) => from.AsGodotArray();

        /// <summary>Key equality for Godot dictionaries: same type and same value.</summary>
        internal sealed class KeyComparer : IEqualityComparer<Variant>
        {
            public static readonly KeyComparer Instance = new();

            public bool Equals(Variant x, Variant y) => x._type == y._type && Equals(x._obj, y._obj);

            public int GetHashCode(Variant v) => HashCode.Combine(v._type, v._obj);
        }
    }

    public partial class Json : Resource
    {
        /// <summary>Parses JSON text; numbers become floats (as in Godot), objects Dictionaries, arrays Arrays. Nil on error.</summary>
        public static Variant ParseString(string jsonString)
        {
            try
            {
                using var document = JsonDocument.Parse(jsonString ?? "");
                return FromElement(document.RootElement);
            }
            catch (JsonException error)
            {
                GD.PushError("Parse JSON failed. Error: " + error.Message);
                return default;
            }
        }

        /// <summary>Godot's JSON text: compact unless an indent is given, keys sorted by default, whole floats as "1.0".</summary>
        public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
        {
            // fullPrecision is never read here, so floats are always written in the round-trip
            // form that FormatFloat gives; in Godot, the default false writes them with fewer
            // digits and only true gives full precision.
            var text = new StringBuilder();
            Write(text, data, indent, sortKeys, "");
            return text.ToString();
        }

        internal static string FormatFloat(double d)
        {
            if (double.IsNaN(d)) return "nan";
            if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return d.ToString("0", CultureInfo.InvariantCulture) + ".0";
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string Quote(string s)
        {
            var text = new StringBuilder("\"");
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    case '\b': text.Append("\\b"); break;
                    case '\f': text.Append("\\f"); break;
                    default:
                        if (c < ' ') text.Append("\\u").Append(((int)c).ToString("x4"));
                        else text.Append(c);
                        break;
                }
            }
            return text.Append('"').ToString();
        }

        private static Variant FromElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var dictionary = new Collections.Dictionary();
                    foreach (var property in element.EnumerateObject()) dictionary[property.Name] = FromElement(property.Value);
                    return dictionary;
                case JsonValueKind.Array:
                    var array = new Collections.Array();
                    foreach (var item in element.EnumerateArray()) array.Add(FromElement(item));
                    return array;
                case JsonValueKind.String: return element.GetString()!;
                case JsonValueKind.Number: return element.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return default;
            }
        }

        private static void Write(StringBuilder text, Variant value, string indent, bool sortKeys, string current)
        {
            var inner = current + indent;
            var newline = indent.Length > 0 ? "\n" : "";
            switch (value.Obj)
            {
                case null: text.Append("null"); break;
                case bool b: text.Append(b ? "true" : "false"); break;
                case long l: text.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                case double d: text.Append(FormatFloat(d)); break;
                case Collections.Dictionary dictionary:
                    var keys = dictionary.Keys.ToList();
                    if (sortKeys) keys.Sort((a, b) => string.CompareOrdinal(a.AsString(), b.AsString()));
                    text.Append('{').Append(newline);
                    for (var i = 0; i < keys.Count; i++)
                    {
                        text.Append(inner).Append(Quote(keys[i].AsString())).Append(indent.Length > 0 ? ": " : ":");
                        Write(text, dictionary[keys[i]], indent, sortKeys, inner);
                        if (i < keys.Count - 1) text.Append(',');
                        text.Append(newline);
                    }
                    text.Append(current).Append('}');
                    break;
                case Collections.Array array:
                    text.Append('[').Append(newline);
                    for (var i = 0; i < array.Count; i++)
                    {
                        text.Append(inner);
                        Write(text, array[i], indent, sortKeys, inner);
                        if (i < array.Count - 1) text.Append(',');
                        text.Append(newline);
                    }
                    text.Append(current).Append(']');
                    break;
                case string[] strings:
                    var packed = new Collections.Array();
                    foreach (var s in strings) packed.Add(s);
                    Write(text, packed, indent, sortKeys, current);
                    break;
                default: text.Append(Quote(value.AsString())); break;
            }
        }
    }
}

namespace Godot.Collections
{
    /// <summary>Godot's Dictionary: Variant keys and values, in insertion order.</summary>
    public sealed partial class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
    {
        private readonly List<Variant> _order = new();
        private readonly System.Collections.Generic.Dictionary<Variant, Variant> _map = new(Variant.KeyComparer.Instance);

        public Dictionary() { }

        public Variant this[Variant key]
        {
            get => _map.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException("Invalid get index '" + key + "'.");
            set
            {
                if (!_map.ContainsKey(key)) _order.Add(key);
                _map[key] = value;
            }
        }

        public ICollection<Variant> Keys => _order.ToList();

        public ICollection<Variant> Values => _order.Select(k => _map[k]).ToList();

        public int Count => _order.Count;

        public bool IsReadOnly => false;

        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;

        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;

        public void Add(Variant key, Variant value)
        {
            if (_map.ContainsKey(key)) throw new ArgumentException("An element with the same key already exists.", nameof(key));
            this[key] = value;
        }

        public bool ContainsKey(Variant key) => _map.ContainsKey(key);

        public bool Remove(Variant key)
        {
            if (!_map.Remove(key)) return false;
            _order.RemoveAll(k => Variant.KeyComparer.Instance.Equals(k, key));
            return true;
        }

        public bool TryGetValue(Variant key, out Variant value) => _map.TryGetValue(key, out value);

        public void Clear()
        {
            _order.Clear();
            _map.Clear();
        }

        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() =>
            _order.Select(k => new KeyValuePair<Variant, Variant>(k, _map[k])).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => Add(item.Key, item.Value);

        bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) =>
            _map.TryGetValue(item.Key, out var value) && Variant.KeyComparer.Instance.Equals(value, item.Value);

        void ICollection<KeyValuePair<Variant, Variant>>.CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) =>
            this.ToList().CopyTo(array, arrayIndex);

        bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) =>
            ((ICollection<KeyValuePair<Variant, Variant>>)this).Contains(item) && Remove(item.Key);

        public override string ToString() =>
            "{ " + string.Join(", ", this.Select(kv => kv.Key.AsString() + ": " + kv.Value.AsString())) + " }";

        /// <summary>
        /// Empty in this stub, whose entries are managed lists; in GodotSharp, Dispose releases the
        /// native dictionary behind the wrapper.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Godot's untyped Array of Variants.</summary>
    public sealed partial class Array : IList<Variant>, IReadOnlyList<Variant>, ICollection, IDisposable
    {
        private readonly List<Variant> _items = new();

        public Array() { }

        public Array(IEnumerable<Variant> collection) => _items.AddRange(collection);

        public Variant this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => _items;

        public void Add(Variant item) => _items.Add(item);

        public void Clear() => _items.Clear();

        public bool Contains(Variant item) => _items.Any(v => Variant.KeyComparer.Instance.Equals(v, item));

        public int IndexOf(Variant item) => _items.FindIndex(v => Variant.KeyComparer.Instance.Equals(v, item));

        public void Insert(int index, Variant item) => _items.Insert(index, item);

        public bool Remove(Variant item)
        {
            var index = IndexOf(item);
            if (index < 0) return false;
            _items.RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        void ICollection.CopyTo(System.Array array, int index) => ((ICollection)_items).CopyTo(array, index);

        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "[" + string.Join(", ", _items.Select(v => v.AsString())) + "]";

        /// <summary>
        /// Empty in this stub, whose items are a managed list; in GodotSharp, Dispose releases the
        /// native array behind the wrapper.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Godot's typed Array (Node.GetChildren returns one). A snapshot: changing it does not change the node.</summary>
    public sealed class Array<T> : IList<T>, IReadOnlyList<T>, ICollection<T>, IEnumerable<T>
    {
        private readonly List<T> _items = new();

        public Array() { }

        public Array(IEnumerable<T> collection) => _items.AddRange(collection);

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public int Count => _items.Count;

        public bool IsReadOnly => false;

        public void Add(T item) => _items.Add(item);

        public void Clear() => _items.Clear();

        public bool Contains(T item) => _items.Contains(item);

        public int IndexOf(T item) => _items.IndexOf(item);

        public void Insert(int index, T item) => _items.Insert(index, item);

        public bool Remove(T item) => _items.Remove(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "[" + string.Join(", ", _items) + "]";
    }
}

namespace Godot.Bridge
{
    // GodotSharp's namespace of the engine bridge; the client only names it in a using directive (TraceBar.cs).
    internal static class BridgeNamespace
    {
    }
}
