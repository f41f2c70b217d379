// Stand-in for Godot's C# API (GodotSharp 4.4.1): StringName, NodePath, Variant, Callable, Godot.Collections.Array<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Godot
{
    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _name;
        public StringName() { _name = ""; }
        public StringName(string name) { _name = name ?? ""; }
        public bool IsEmpty => _name.Length == 0;
        public static implicit operator StringName(string from) => from == null ? null! : new StringName(from);
        public static implicit operator string(StringName from) => from?._name!;
        public override string ToString() => _name;
        public bool Equals(StringName? other) => other is not null && other._name == _name;
        public override bool Equals(object? obj) => obj is StringName s ? Equals(s) : obj is string str && str == _name;
        public override int GetHashCode() => _name.GetHashCode();
        public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(StringName? left, StringName? right) => !(left == right);
    }

    public sealed class NodePath : IEquatable<NodePath>
    {
        private readonly string _path;
        public NodePath() { _path = ""; }
        public NodePath(string path) { _path = path ?? ""; }
        public bool IsEmpty => _path.Length == 0;
        public static implicit operator NodePath(string from) => from == null ? null! : new NodePath(from);
        public static implicit operator string(NodePath from) => from?._path!;
        public override string ToString() => _path;
        public bool Equals(NodePath? other) => other is not null && other._path == _path;
        public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
        public override int GetHashCode() => _path.GetHashCode();
    }

    [AttributeUsage(AttributeTargets.GenericParameter)]
    public sealed class MustBeVariantAttribute : Attribute { }

    /// <summary>A boxed value; holds the managed object as is.</summary>
    public struct Variant : IDisposable
    {
        private readonly object? _obj;
        private Variant(object? obj) { _obj = obj; }
        public object? Obj => _obj;
        /// <summary>
        /// This does nothing in the stub because it holds only a managed object. Godot's Variant
        /// uses Dispose to free its native copy of the value.
        /// </summary>
        public void Dispose() { }
        public override string ToString() => _obj?.ToString() ?? "<null>";

        public static Variant From<[MustBeVariant] T>(in T from) => new(from);
        internal static Variant FromObject(object? obj) => obj is Variant v ? v : new(obj);
        public T As<[MustBeVariant] T>() => (T)ConvertTo(_obj, typeof(T))!;

        /// <summary>Converts a boxed value to a parameter type the way marshalling would.</summary>
        internal static object? ConvertTo(object? value, Type type)
        {
            if (type == typeof(Variant)) return new Variant(value);
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return value.ToString();
            if (type == typeof(StringName)) return new StringName(value.ToString()!);
            if (type == typeof(NodePath)) return new NodePath(value.ToString()!);
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum) return Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target)) return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            throw new InvalidCastException($"Cannot convert {value.GetType().Name} to {type.Name}");
        }

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new(from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(uint from) => new(from);
        public static implicit operator Variant(float from) => new(from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(StringName from) => new(from);
        public static implicit operator Variant(NodePath from) => new(from);
        public static implicit operator Variant(GodotObject from) => new(from);
        public static implicit operator Variant(Vector2 from) => new(from);
        public static implicit operator Variant(Color from) => new(from);
        public static implicit operator Variant(Callable from) => new(from);
    }

    /// <summary>A delegate, or an object plus a method name.</summary>
    public readonly struct Callable
    {
        private readonly Delegate? _delegate;
        private readonly GodotObject? _target;
        private readonly StringName? _method;

        public Callable(GodotObject target, StringName method) { _target = target; _method = method; _delegate = null; }
        private Callable(Delegate d) { _delegate = d; _target = d.Target as GodotObject; _method = d.Method.Name; }

        public Delegate? Delegate => _delegate;
        public GodotObject? Target => _target;
        public StringName? Method => _method;

        public static Callable From(Action action) => new(action);
        public static Callable From<T0>(Action<T0> action) => new(action);
        public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
        internal static Callable FromDelegate(Delegate d) => new(d);

        /// <summary>Calls the delegate with the arguments converted to its parameter types; the count must match, as in Godot.</summary>
        public Variant Call(params Variant[] args)
        {
            if (_delegate == null) return _target != null && _method != null ? _target.Call(_method, args) : throw new InvalidOperationException("Callable is null");
            var ps = _delegate.GetType().GetMethod("Invoke")!.GetParameters();
            object?[] conv;
            if (ps.Length == 1 && ps[0].ParameterType == typeof(Variant[])) conv = new object[] { args };
            else if (ps.Length != args.Length) throw new ArgumentException($"Invalid argument count for invoking callable. Expected {ps.Length} arguments, received {args.Length}.");
            else conv = ps.Select((p, i) => Variant.ConvertTo(args[i].Obj, p.ParameterType)).ToArray();
            try { return Variant.FromObject(_delegate.DynamicInvoke(conv)); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        public void CallDeferred(params Variant[] args)
        {
            var self = this;
            GodotStandIn.Host.Defer(() => self.Call(args));
        }

        /// <summary>Same delegate, or same object and method (how connections are told apart).</summary>
        internal bool Same(Callable other) => _delegate != null ? Equals(_delegate, other._delegate)
            : other._delegate == null && ReferenceEquals(_target, other._target) && _method == other._method;
    }
}

namespace Godot.Collections
{
    /// <summary>A typed array; engine calls hand out fresh copies.</summary>
    public sealed class Array<[MustBeVariant] T> : IList<T>, IReadOnlyList<T>
    {
        private readonly List<T> _items;
        public Array() { _items = new(); }
        public Array(IEnumerable<T> collection) { _items = new(collection); }
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        bool ICollection<T>.IsReadOnly => false;
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
    }
}
