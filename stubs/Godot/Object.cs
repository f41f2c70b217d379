// Stand-in for Godot's C# API (GodotSharp 4.4.1): GodotObject (signals, calls by name), RefCounted, SignalAwaiter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot
{
    /// <summary>
    /// Imitates Godot's object core: every object gets an instance id from a shared counter and
    /// keeps its signal connections in one list per signal, which EmitSignal walks from a snapshot.
    /// Call and the property paths are resolved by reflection and accept either snake_case or
    /// PascalCase names. Deferred work goes through GodotStandIn.Host.Defer, and SignalAwaiter
    /// resumes its caller through a one-shot connection.
    /// </summary>
    public enum Error : long { Ok = 0, Failed = 1, Unavailable = 2, InvalidParameter = 31 }

    /// <summary>Marks a property or field that Duplicate copies (as in Godot, only engine and exported values are copied).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ExportAttribute : Attribute
    {
        /// <summary>
        /// The hint and hint string are discarded in this stub, unlike Godot's attribute, which
        /// keeps them as its Hint and HintString properties.
        /// </summary>
        public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
    }

    public enum PropertyHint : long { None = 0 }

    public class GodotObject : IDisposable
    {
        private sealed class Connection
        {
            public required Callable Callable;
            public uint Flags;
        }

        private static ulong _lastId;
        [NonSerialized] private readonly ulong _instanceId = System.Threading.Interlocked.Increment(ref _lastId);
        [NonSerialized] private Dictionary<StringName, List<Connection>>? _connections;
        [NonSerialized] private bool _freed;
        [NonSerialized] internal bool QueuedForDeletion;

        public GodotObject() { }

        public enum ConnectFlags : long { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

        public class MethodName { }

        public class SignalName { }

        public class PropertyName { }

        public ulong GetInstanceId() => _instanceId;

        public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;

        /// <summary>Frees the object at once (nodes: use QueueFree).</summary>
        public void Free()
        {
            if (_freed) { GD.PushError("Object was already freed."); return; }
            Predelete();
            _freed = true;
            _connections = null;
        }

        /// <summary>Runs before the object is freed (nodes leave the tree and free their children here).</summary>
        internal virtual void Predelete() { }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        /// <summary>
        /// Disposing does nothing in this stub, whereas in Godot it releases the object's native
        /// handle.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }

        public bool IsQueuedForDeletion() => QueuedForDeletion;

        public override string ToString() => ToGodotString();
        internal virtual string ToGodotString() => $"<{GetType().Name}#{_instanceId}>";

        // ---- signals ----

        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            if (_freed) return Error.InvalidParameter;
            _connections ??= new();
            if (!_connections.TryGetValue(signal, out var list)) _connections[signal] = list = new();
            if (list.Any(c => c.Callable.Same(callable)))
            {
                if ((flags & (uint)ConnectFlags.ReferenceCounted) != 0) { list.Add(new Connection { Callable = callable, Flags = flags }); return Error.Ok; }
                GD.PushError($"Signal '{signal}' is already connected to given callable '{callable.Method}' in that object.");
                return Error.InvalidParameter;
            }
            list.Add(new Connection { Callable = callable, Flags = flags });
            return Error.Ok;
        }

        public void Disconnect(StringName signal, Callable callable)
        {
            if (_connections != null && _connections.TryGetValue(signal, out var list))
            {
                int i = list.FindIndex(c => c.Callable.Same(callable));
                if (i >= 0) { list.RemoveAt(i); return; }
            }
            GD.PushError($"Attempt to disconnect a nonexistent connection from '{this}'. Signal: '{signal}', callable: '{callable.Method}'.");
        }

        public bool IsConnected(StringName signal, Callable callable)
            => _connections != null && _connections.TryGetValue(signal, out var list) && list.Any(c => c.Callable.Same(callable));

        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            // Any signal name, declared or not, answers Ok here; Godot reports an error and
            // returns Unavailable for a signal the object does not have.
            if (_freed || _connections == null || !_connections.TryGetValue(signal, out var list) || list.Count == 0) return Error.Ok;
            // Snapshot first: connections made while emitting fire on the next emission, as in the engine.
            foreach (var c in list.ToArray())
            {
                if (!list.Contains(c)) continue;
                if (c.Callable.Target is { } t && !IsInstanceValid(t)) { list.Remove(c); continue; }
                if ((c.Flags & (uint)ConnectFlags.OneShot) != 0) list.Remove(c);
                if ((c.Flags & (uint)ConnectFlags.Deferred) != 0) { var cc = c.Callable; GodotStandIn.Host.Defer(() => InvokeLogged(cc, args, signal)); }
                else InvokeLogged(c.Callable, args, signal);
                if (_freed) break;
            }
            return Error.Ok;
        }

        private static void InvokeLogged(Callable callable, Variant[] args, StringName signal)
        {
            try { callable.Call(args); }
            catch (Exception e) { GD.PushError($"Error emitting signal '{signal}': {e}"); }
        }

        /// <summary>For Duplicate with the Signals flag: as in Godot, only Persist connections (the ones a scene file
        /// holds) to a node's method are copied, re-targeted into the copy when the target was inside the duplicated branch.</summary>
        internal void CopyPersistentConnectionsTo(GodotObject other, Func<GodotObject, GodotObject> mapTarget)
        {
            if (_connections == null) return;
            foreach (var (signal, list) in _connections)
                foreach (var c in list.ToArray())
                    if ((c.Flags & (uint)ConnectFlags.Persist) != 0 && c.Callable.Delegate == null && c.Callable.Target is Node t && c.Callable.Method != null)
                    {
                        var copy = new Callable(mapTarget(t), c.Callable.Method);
                        if (!other.IsConnected(signal, copy)) other.Connect(signal, copy, c.Flags);
                    }
        }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal, this);

        // ---- calls by name ----

        public Variant Call(StringName method, params Variant[] args)
        {
            var mi = FindMethod(GetType(), method, args.Length);
            if (mi == null)
            {
                GD.PushError($"Invalid call. Nonexistent function '{method}' in base '{GetType().Name}'.");
                return default;
            }
            var ps = mi.GetParameters();
            var conv = new object?[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                conv[i] = i < args.Length ? Variant.ConvertTo(args[i].Obj, ps[i].ParameterType) : ps[i].HasDefaultValue ? ps[i].DefaultValue : Type.Missing;
            // As in the engine, an exception in the called method is logged and the call answers nil.
            try { return Variant.FromObject(mi.Invoke(this, conv)); }
            catch (TargetInvocationException e) { GD.PushError($"{GetType().Name}.{mi.Name}: {e.InnerException ?? e}"); return default; }
        }

        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            GodotStandIn.Host.Defer(() => { if (IsInstanceValid(this)) Call(method, args); });
            return default;
        }

        /// <summary>Engine names are snake_case (add_child); C# names are PascalCase (AddChild). Both are accepted.</summary>
        internal static string ToPascal(string name)
        {
            if (!name.Contains('_') && name.Length > 0 && char.IsUpper(name[0])) return name;
            var lead = name.StartsWith('_') ? "_" : "";
            return lead + string.Concat(name.TrimStart('_').Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
        }

        private static MethodInfo? FindMethod(Type type, string name, int argCount)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var n in new[] { name, ToPascal(name) })
                for (var t = type; t != null; t = t.BaseType)
                    foreach (var m in t.GetMethods(flags))
                    {
                        if (m.Name != n || m.IsGenericMethodDefinition) continue;
                        var ps = m.GetParameters();
                        if (argCount <= ps.Length && argCount >= ps.Count(p => !p.IsOptional)) return m;
                    }
            return null;
        }

        // ---- properties by name (for tweens and Set/Get) ----

        internal void SetIndexed(NodePath property, Variant value)
        {
            var parts = ((string)property).Split(':');
            if (parts.Length == 1) { SetMember(this, parts[0], value.Obj); return; }
            var outer = GetMember(this, parts[0]);
            if (outer == null) return;
            SetMember(outer, parts[1], value.Obj);   // boxed struct: set the component, then write it back
            SetMember(this, parts[0], outer);
        }

        internal Variant GetIndexed(NodePath property)
        {
            object? cur = this;
            foreach (var p in ((string)property).Split(':')) cur = cur == null ? null : GetMember(cur, p);
            return Variant.FromObject(cur);
        }

        private static MemberInfo? FindMember(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase;
            var pascal = ToPascal(name);
            return (MemberInfo?)type.GetProperty(pascal, flags) ?? type.GetField(pascal, flags);
        }

        private static object? GetMember(object target, string name) => FindMember(target.GetType(), name) switch
        {
            PropertyInfo p => p.GetValue(target),
            FieldInfo f => f.GetValue(target),
            _ => null,
        };

        private static void SetMember(object target, string name, object? value)
        {
            switch (FindMember(target.GetType(), name))
            {
                case PropertyInfo p when p.CanWrite: p.SetValue(target, Variant.ConvertTo(value, p.PropertyType)); break;
                case FieldInfo f: f.SetValue(target, Variant.ConvertTo(value, f.FieldType)); break;
                default: GD.PushError($"Property '{name}' not found on {target.GetType().Name}."); break;
            }
        }
    }

    /// <summary>
    /// No reference count is kept in this stub, unlike Godot's RefCounted, which frees itself once
    /// its count drops to zero.
    /// </summary>
    public class RefCounted : GodotObject
    {
        public RefCounted() { }
        public new class MethodName : GodotObject.MethodName { }
        public new class SignalName : GodotObject.SignalName { }
        public new class PropertyName : GodotObject.PropertyName { }
    }

    public interface IAwaiter<out TResult> : INotifyCompletion
    {
        bool IsCompleted { get; }
        TResult GetResult();
    }

    public interface IAwaitable<out TResult>
    {
        IAwaiter<TResult> GetAwaiter();
    }

    /// <summary>A one-shot connection that resumes the awaiting code inside the emission.</summary>
    public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
    {
        private bool _completed;
        private Variant[] _result = System.Array.Empty<Variant>();
        private Action? _continuation;

        public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
        {
            // The target argument is ignored and the one-shot connection goes straight to the
            // source, so the awaiter resumes even after the awaiting object is freed; in Godot the
            // connection belongs to the target.
            source.Connect(signal, Callable.FromDelegate(new Action<Variant[]>(OnSignal)), (uint)GodotObject.ConnectFlags.OneShot);
        }

        private void OnSignal(Variant[] args)
        {
            _completed = true;
            _result = args;
            var c = _continuation;
            _continuation = null;
            c?.Invoke();
        }

        public bool IsCompleted => _completed;
        public void OnCompleted(Action continuation)
        {
            if (_completed) continuation();
            else _continuation = continuation;
        }
        public Variant[] GetResult() => _result;
        public IAwaiter<Variant[]> GetAwaiter() => this;
    }
}
