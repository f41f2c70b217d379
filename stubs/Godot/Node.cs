// Stand-in for Godot's C# API (GodotSharp 4.4.1): Node (children, paths, tree entry/exit, duplicate, groups, processing).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot
{
    public class Node : GodotObject
    {
        public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }
        public enum ProcessModeEnum : long { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
        public enum DuplicateFlags : long { Signals = 1, Groups = 2, Scripts = 4, UseInstantiation = 8 }

        public new class MethodName : GodotObject.MethodName
        {
            public static readonly StringName AddChild = "add_child";
            public static readonly StringName RemoveChild = "remove_child";
            public static readonly StringName QueueFree = "queue_free";
        }

        public new class SignalName : GodotObject.SignalName
        {
            public static readonly StringName Ready = "ready";
            public static readonly StringName TreeExiting = "tree_exiting";
        }

        [NonSerialized] private Node? _parent;
        [NonSerialized] private readonly List<Node> _children = new();
        [NonSerialized] internal SceneTree? TreeRef;
        [NonSerialized] private bool _readyFirst = true;
        [NonSerialized] private bool _readyNotified;
        [NonSerialized] private Node? _owner;
        [NonSerialized] internal int BlockedChildren;
        private StringName _name = "";
        private HashSet<StringName> _groups = new();
        private ProcessModeEnum _processMode;
        private bool _uniqueNameInOwner;

        public Node() { }

        public event Action Ready { add => Connect(SignalName.Ready, Callable.From(value)); remove => Disconnect(SignalName.Ready, Callable.From(value)); }
        public event Action TreeExiting { add => Connect(SignalName.TreeExiting, Callable.From(value)); remove => Disconnect(SignalName.TreeExiting, Callable.From(value)); }

        // ---- virtuals ----
        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }
        public virtual void _UnhandledKeyInput(InputEvent @event) { }

        // ---- name ----
        public StringName Name
        {
            get => _name;
            set
            {
                var n = ValidateName(value ?? "");
                if (n.Length == 0) { GD.PushError("Can't set an empty name."); return; }
                if (_parent != null) n = _parent.UniqueChildName(n, this, false);
                _name = n;
            }
        }

        private static string ValidateName(string name)
        {
            foreach (var c in new[] { '.', ':', '@', '/', '"', '%' }) name = name.Replace(c, '_');
            return name;
        }

        private string UniqueChildName(string name, Node? except, bool readable)
        {
            bool Taken(string n) => _children.Any(c => c != except && (string)c._name == n);
            if (!Taken(name)) return name;
            if (!readable) { int i = 2; while (Taken($"@{name}@{i}")) i++; return $"@{name}@{i}"; }
            var m = Regex.Match(name, @"^(.*?)(\d+)$");
            string stem = m.Success ? m.Groups[1].Value : name;
            int k = m.Success ? int.Parse(m.Groups[2].Value) + 1 : 2;
            while (Taken(stem + k)) k++;
            return stem + k;
        }

        private string NativeClassName()
        {
            var t = GetType();
            while (t!.Assembly != typeof(Node).Assembly) t = t.BaseType;
            return t.Name;
        }

        public bool UniqueNameInOwner { get => _uniqueNameInOwner; set => _uniqueNameInOwner = value; }

        public Node Owner
        {
            get => _owner!;
            set
            {
                if (value != null && !value.IsAncestorOf(this)) { GD.PushError("Invalid owner. Owner must be an ancestor in the tree."); return; }
                _owner = value;
            }
        }

        public ProcessModeEnum ProcessMode { get => _processMode; set => _processMode = value; }

        // ---- children ----
        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null) { GD.PushError("Parameter \"node\" is null."); return; }
            if (!IsInstanceValid(node)) { GD.PushError("Can't add a freed node."); return; }
            if (node == this) { GD.PushError($"Can't add child '{node.Name}' to itself."); return; }
            if (node._parent != null) { GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
            if (BlockedChildren > 0) { GD.PushError($"Parent node is busy setting up children, AddChild() failed. Consider using AddChild.CallDeferred(child) instead."); return; }
            string baseName = (string)node._name;
            if (baseName.Length == 0) baseName = forceReadableName ? node.NativeClassName() : $"@{node.NativeClassName()}@{node.GetInstanceId()}";
            node._name = UniqueChildName(baseName, null, forceReadableName);
            _children.Add(node);   // (no internal children here: InternalMode is accepted and ignored)
            node._parent = this;
            if (TreeRef != null)
            {
                node.PropagateEnterTree(TreeRef);
                if (_readyNotified) node.PropagateReady();
            }
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) { GD.PushError($"Cannot remove child node '{node?.Name}' as it is not a child of this node."); return; }
            if (BlockedChildren > 0) { GD.PushError("Parent node is busy adding/removing children, RemoveChild() can't be called at this time. Consider using RemoveChild.CallDeferred(child) instead."); return; }
            if (node.TreeRef != null)
            {
                node.PropagateExitTree();
                node.PropagateAfterExitTree();
            }
            _children.Remove(node);
            node._parent = null;
            if (node._owner != null && !node._owner.IsAncestorOf(node)) node.ClearOwnerBelow(node._owner);
        }

        private void ClearOwnerBelow(Node owner)
        {
            if (_owner == owner) _owner = null;
            foreach (var c in _children) c.ClearOwnerBelow(owner);
        }

        /// <summary>A new array each call, so the caller may add and remove children while going through it.</summary>
        public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
        public Node GetParent() => _parent!;

        public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

        /// <summary>Negative counts from the end; the child count means last.</summary>
        public void MoveChild(Node childNode, int toIndex)
        {
            if (childNode == null || childNode._parent != this) { GD.PushError("Child is not a child of this node."); return; }
            if (toIndex < 0) toIndex += _children.Count;
            if (toIndex < 0 || toIndex > _children.Count) { GD.PushError($"Invalid new child index: {toIndex}."); return; }
            _children.Remove(childNode);
            _children.Insert(Math.Min(toIndex, _children.Count), childNode);
        }

        internal bool IsAncestorOf(Node node)
        {
            for (var p = node?._parent; p != null; p = p._parent) if (p == this) return true;
            return false;
        }

        public bool IsInsideTree() => TreeRef != null;
        public SceneTree GetTree()
        {
            if (TreeRef == null) GD.PushError("Parameter \"data.tree\" is null.");
            return TreeRef!;
        }

        public Viewport GetViewport()
        {
            // Walks up the parents whether or not the node is in a tree, so a detached subtree
            // under a Viewport still finds it, unlike Godot, which gives the viewport only while
            // the node is inside the tree.
            for (Node? n = _parent; n != null; n = n._parent) if (n is Viewport v) return v;
            return (this as Viewport)!;
        }

        public NodePath GetPath()
        {
            if (TreeRef == null) { GD.PushError("Cannot get path of node as it is not in a scene tree."); return new NodePath(""); }
            var names = new List<string>();
            for (Node? n = this; n != null; n = n._parent) names.Add(n._name);
            names.Reverse();
            return "/" + string.Join("/", names);
        }

        // ---- lookup ----
        public Node GetNode(NodePath path)
        {
            var n = GetNodeOrNull(path);
            if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{(TreeRef != null ? GetPath() : Name)}\").");
            return n!;
        }

        public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
        public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

        public Node GetNodeOrNull(NodePath path)
        {
            string p = path ?? "";
            if (p.Length == 0) return null!;
            Node? cur = this;
            if (p.StartsWith('/'))
            {
                if (TreeRef == null) return null!;
                cur = TreeRef.RootNodeAbove;
                p = p.TrimStart('/');
                var first = p.Split('/')[0];
                if (first != (string)cur._name) return null!;
                p = p.Length > first.Length ? p[(first.Length + 1)..] : "";
            }
            foreach (var seg in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (cur == null) return null!;
                if (seg == ".") continue;
                if (seg == "..") { cur = cur._parent; continue; }
                cur = seg.StartsWith('%') ? cur.FindUnique(seg[1..]) : cur._children.FirstOrDefault(c => (string)c._name == seg);
            }
            return cur!;
        }

        /// <summary>Scene-unique names: nodes marked UniqueNameInOwner, owned by this node (or owned by this node's owner).</summary>
        private Node? FindUnique(string name)
        {
            Node? Search(Node scope)
            {
                var queue = new Queue<Node>(scope._children);
                Node? loose = null;
                while (queue.Count > 0)
                {
                    var n = queue.Dequeue();
                    if (n._uniqueNameInOwner && (string)n._name == name)
                    {
                        if (n._owner == scope) return n;
                        // A marked node with no owner still counts here, as a fallback after one
                        // owned by the scope, unlike Godot, where a scene-unique name only
                        // resolves through the node's owner.
                        if (n._owner == null) loose ??= n;
                    }
                    foreach (var c in n._children) queue.Enqueue(c);
                }
                return loose;
            }
            return Search(this) ?? (_owner != null ? Search(_owner) : null);
        }

        public Node FindChild(string pattern, bool recursive = true, bool owned = true)
            => FindAll(pattern, "", recursive, owned).FirstOrDefault()!;

        public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
            => new(FindAll(pattern, type, recursive, owned));

        private IEnumerable<Node> FindAll(string pattern, string type, bool recursive, bool owned)
        {
            var rx = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
            foreach (var c in _children)
            {
                if ((!owned || c._owner != null) && rx.IsMatch(c._name) && (type.Length == 0 || IsOfClass(c, type))) yield return c;
                if (recursive) foreach (var d in c.FindAll(pattern, type, true, owned)) yield return d;
            }
        }

        private static bool IsOfClass(Node n, string cls)
        {
            for (var t = n.GetType(); t != null; t = t.BaseType) if (t.Name == cls) return true;
            return false;
        }

        // ---- groups ----
        public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
        public void RemoveFromGroup(StringName group) => _groups.Remove(group);
        public bool IsInGroup(StringName group) => _groups.Contains(group);

        // ---- lifecycle ----
        private void PropagateEnterTree(SceneTree tree)
        {
            if (TreeRef != null) return;
            TreeRef = tree;
            try { _EnterTree(); }
            catch (Exception e) { GD.PushError($"{GetType().Name}._EnterTree: {e}"); }
            tree.OnNodeAdded(this);
            OnEnteredTree();
            BlockedChildren++;
            try { foreach (var c in _children.ToArray()) if (c._parent == this && TreeRef != null) c.PropagateEnterTree(tree); }
            finally { BlockedChildren--; }
        }

        internal virtual void OnEnteredTree() { }
        internal virtual void OnExitingTree() { }

        private void PropagateReady()
        {
            if (TreeRef == null) return;
            _readyNotified = true;
            BlockedChildren++;
            try { for (int i = 0; i < _children.Count; i++) _children[i].PropagateReady(); }
            finally { BlockedChildren--; }
            if (_readyFirst && TreeRef != null)
            {
                _readyFirst = false;
                try { _Ready(); }
                catch (Exception e) { GD.PushError($"{GetType().Name}._Ready: {e}"); }
                EmitSignal(SignalName.Ready);
            }
        }

        private void PropagateExitTree()
        {
            BlockedChildren++;
            try { for (int i = _children.Count - 1; i >= 0; i--) if (i < _children.Count) _children[i].PropagateExitTree(); }
            finally { BlockedChildren--; }
            try { _ExitTree(); }
            catch (Exception e) { GD.PushError($"{GetType().Name}._ExitTree: {e}"); }
            EmitSignal(SignalName.TreeExiting);
            OnExitingTree();
            _readyNotified = false;
        }

        private void PropagateAfterExitTree()
        {
            foreach (var c in _children.ToArray()) c.PropagateAfterExitTree();
            TreeRef = null;
        }

        /// <summary>Starts the tree at the root window (called by SceneTree).</summary>
        internal void EnterAsRoot(SceneTree tree)
        {
            PropagateEnterTree(tree);
            PropagateReady();
        }

        public bool IsNodeReady() => !_readyFirst;

        public void QueueFree()
        {
            if (QueuedForDeletion || !IsInstanceValid(this)) return;
            QueuedForDeletion = true;
            GodotStandIn.Host.QueueDelete(this);
        }

        internal override void Predelete()
        {
            base.Predelete();
            _parent?.RemoveChild(this);
            while (_children.Count > 0)
            {
                var c = _children[^1];
                _children.RemoveAt(_children.Count - 1);
                c._parent = null;
                if (IsInstanceValid(c)) c.Free();
            }
        }

        // ---- processing ----
        internal bool IsProcessing() => Overrides(GetType(), nameof(_Process), typeof(double));

        public double GetProcessDeltaTime() => TreeRef?.ProcessDelta ?? 0;

        private static readonly ConcurrentDictionary<(Type, string), bool> OverrideCache = new();
        internal static bool Overrides(Type type, string method, Type arg) => OverrideCache.GetOrAdd((type, method), k =>
            k.Item1.GetMethod(k.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { arg })?.DeclaringType?.Assembly != typeof(Node).Assembly);

        /// <summary>Whether the node runs now, by its (inherited) process mode and the tree's pause state.</summary>
        public bool CanProcess()
        {
            if (TreeRef == null) return false;
            var mode = _processMode;
            for (var p = _parent; mode == ProcessModeEnum.Inherit && p != null; p = p._parent) mode = p._processMode;
            if (mode == ProcessModeEnum.Inherit) mode = ProcessModeEnum.Pausable;
            return mode switch
            {
                ProcessModeEnum.Always => true,
                ProcessModeEnum.Disabled => false,
                ProcessModeEnum.WhenPaused => TreeRef.Paused,
                _ => !TreeRef.Paused,
            };
        }

        internal void CollectTreeOrder(List<Node> into)
        {
            into.Add(this);
            foreach (var c in _children) c.CollectTreeOrder(into);
        }

        // ---- tweens ----
        public Tween CreateTween()
        {
            var t = (TreeRef ?? GodotStandIn.Host.Tree).CreateTween();
            t.Bound = this;
            return t;
        }

        // ---- duplicate ----
        public Node Duplicate(int flags = 15)
        {
            var map = new Dictionary<Node, Node>();
            var copy = DuplicateInto(flags, map);
            if (copy == null) return null!;
            foreach (var (o, c) in map) c._owner = o._owner != null && map.TryGetValue(o._owner, out var m) ? m : null;
            if ((flags & (int)DuplicateFlags.Signals) != 0)
                foreach (var (o, c) in map) o.CopyPersistentConnectionsTo(c, t => t is Node n && map.TryGetValue(n, out var tc) ? tc : t);
            return copy;
        }

        private Node? DuplicateInto(int flags, Dictionary<Node, Node> map)
        {
            var type = GetType();
            if ((flags & (int)DuplicateFlags.Scripts) == 0) while (type.Assembly != typeof(Node).Assembly) type = type.BaseType!;
            Node copy;
            try { copy = (Node)Activator.CreateInstance(type, nonPublic: true)!; }
            catch (MissingMethodException) { GD.PushError($"Node.Duplicate: cannot instantiate {type.Name} (no parameterless constructor)."); return null; }
            map[this] = copy;
            CopyValues(this, copy, type);
            if ((flags & (int)DuplicateFlags.Groups) != 0) copy._groups = new HashSet<StringName>(_groups);
            else copy._groups = new();
            foreach (var c in _children)
            {
                var cc = c.DuplicateInto(flags, map);
                if (cc == null) continue;
                copy.AddChild(cc);
                cc._name = c._name;
            }
            return copy;
        }

        /// <summary>Copies the engine-side values (the fields declared in this assembly) and [Export] members of script classes.</summary>
        private static void CopyValues(Node from, Node to, Type upTo)
        {
            // Copies raw field values by reflection: in engine types every field not marked
            // NonSerialized, in script types only [Export] fields and properties, unlike Godot,
            // which copies the object's stored properties through set.
            const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = upTo; t != null && t != typeof(GodotObject); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Node).Assembly;
                foreach (var f in t.GetFields(bf))
                {
                    if ((f.Attributes & System.Reflection.FieldAttributes.NotSerialized) != 0 || f.IsInitOnly && !engine || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine && !f.IsDefined(typeof(ExportAttribute))) continue;
                    var v = f.GetValue(from);
                    if (v is System.Collections.IDictionary d && f.GetValue(to) is System.Collections.IDictionary td)
                    {
                        td.Clear();
                        foreach (System.Collections.DictionaryEntry e in d) td[e.Key] = e.Value;
                        continue;
                    }
                    if (!f.IsInitOnly) f.SetValue(to, v);
                }
                if (!engine)
                    foreach (var p in t.GetProperties(bf))
                        if (p.IsDefined(typeof(ExportAttribute)) && p.CanRead && p.CanWrite) p.SetValue(to, p.GetValue(from));
            }
        }

        internal override string ToGodotString() => $"{_name}:<{GetType().Name}#{GetInstanceId()}>";
    }
}
