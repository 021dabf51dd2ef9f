// Stand-in for Godot 3's node tree and main loop: Node, SceneTree, Viewport, MainLoop. Nodes of
// the unwritten scenes are created when GetNode asks for them (with the class the host binds to
// that name), and one frame runs input, _Process, tweens, deferred calls and queued frees.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public class NodePath
    {
        private readonly string path;
        public NodePath(string path) { this.path = path; }
        public static implicit operator NodePath(string path) => new NodePath(path);
        public static implicit operator string(NodePath path) => path?.path;
        public override string ToString() => path;
    }

    /// <summary>
    /// What the unwritten scenes would give: the class of a node by its name, and of a scene by its
    /// path. The host fills these; a node or scene with no entry gets the type asked for.
    /// </summary>
    public static class SceneBindings
    {
        public static readonly Dictionary<string, Type> Nodes = new Dictionary<string, Type>();
        public static readonly Dictionary<string, Type> Scenes = new Dictionary<string, Type>();
    }

    public abstract class MainLoop : Object
    {
        public const int NotificationWmQuitRequest = 1006;
        public const int NotificationWmGoBackRequest = 1007;
    }

    public class Node : Object
    {
        private string name = "";
        private Node parent;
        private readonly List<Node> children = new List<Node>();
        internal SceneTree tree;
        private bool readyDone;
        /// <summary>Created by GetNode for an unwritten scene's node.</summary>
        internal bool standIn;
        /// <summary>The root of an instanced scene: the scope of its %UniqueName nodes.</summary>
        internal bool sceneRoot;
        /// <summary>Has a scene-unique name: found by %Name.</summary>
        internal bool unique;

        public string Name
        {
            get => name;
            set { name = value; if (parent != null) name = parent.UniqueChildName(this, value); }
        }

        public string Filename { get; set; } = "";

        public virtual void _Ready() { }
        public virtual void _Process(float delta) { }
        public virtual void _PhysicsProcess(float delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }
        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }

        /// <summary>Work the engine does for a node each frame besides _Process.</summary>
        internal virtual void InternalProcess(float delta) { }

        public SceneTree GetTree() => tree;
        public Viewport GetViewport() => tree?.Root;
        public bool IsInsideTree() => tree != null;
        public Node GetParent() => parent;
        public int GetChildCount() => children.Count;
        public Node GetChild(int idx) => idx >= 0 && idx < children.Count ? children[idx] : null;
        /// <summary>A created node asked for its next child of a type gets one, as its scene had.</summary>
        public T GetChild<T>(int idx) where T : class
        {
            if (standIn && idx == children.Count && typeof(Node).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract)
                Create(typeof(T).Name, typeof(T));
            return (T)(object)GetChild(idx);
        }
        public Collections.Array GetChildren() => new Collections.Array(children.ToArray());
        internal IReadOnlyList<Node> Children => children;

        public bool IsAParentOf(Node node)
        {
            for (Node n = node?.parent; n != null; n = n.parent)
                if (n == this) return true;
            return false;
        }

        private string UniqueChildName(Node child, string wanted)
        {
            if (string.IsNullOrEmpty(wanted)) wanted = child.GetType().Name;
            string result = wanted;
            for (int i = 2; children.Any(c => c != child && c.name == result); i++) result = "@" + wanted + "@" + i;
            return result;
        }

        public void AddChild(Node node, bool legibleUniqueName = false)
        {
            // A node that already has a parent throws here; Godot prints this error and returns
            // without adding it.
            if (node.parent != null) throw new InvalidOperationException("Can't add child '" + node.Name + "' to '" + Name + "', already has a parent '" + node.parent.Name + "'.");
            node.parent = this;
            node.name = UniqueChildName(node, node.name);
            children.Add(node);
            if (tree != null) node.Enter(tree);
        }

        public void RemoveChild(Node node)
        {
            // A node that is not a child is ignored silently, whereas Godot reports an error.
            if (!children.Remove(node)) return;
            node.parent = null;
            if (node.tree != null) node.Exit();
        }

        private void Enter(SceneTree t)
        {
            tree = t;
            _EnterTree();
            // Each child finishes its own _EnterTree and _Ready before the next sibling enters, so
            // a _Ready can run while a sibling is still outside the tree; Godot runs every
            // _EnterTree of the subtree before any _Ready.
            foreach (var c in children.ToArray()) c.Enter(t);
            if (!readyDone)
            {
                readyDone = true;
                _Ready();
            }
        }

        private void Exit()
        {
            foreach (var c in children.ToArray()) c.Exit();
            _ExitTree();
            tree = null;
        }

        internal void EnterAsRoot(SceneTree t) => Enter(t);

        public override void Free()
        {
            if (freed) return;
            foreach (var c in children.ToArray()) c.Free();
            parent?.RemoveChild(this);
            base.Free();
        }

        public void QueueFree()
        {
            if (tree != null) tree.QueueDelete(this);
            else SceneTree.Current?.QueueDelete(this);
        }

        /// <summary>
        /// flags is ignored, and MemberwiseClone copies every field shallowly, private ones
        /// included; Godot builds a fresh instance and copies stored properties, with signals,
        /// groups and scripts as flags choose.
        /// </summary>
        public Node Duplicate(int flags = 15)
        {
            var copy = (Node)MemberwiseClone();
            copy.ResetForCopy();
            foreach (var c in children) copy.AddChild(c.Duplicate(flags));
            return copy;
        }

        private void ResetForCopy()
        {
            typeof(Node).GetField(nameof(children), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(this, new List<Node>());
            parent = null;
            tree = null;
            readyDone = false;
            freed = false;
        }

        public void PropagateCall(string method, Collections.Array args = null, bool parentFirst = false)
        {
            var a = args == null ? new object[0] : args.ToArray();
            if (parentFirst && HasMethod(method)) Call(method, a);
            foreach (var c in children.ToArray()) c.PropagateCall(method, args, parentFirst);
            if (!parentFirst && HasMethod(method)) Call(method, a);
        }

        public void PropagateNotification(int what)
        {
            Notification(what);
            foreach (var c in children.ToArray()) c.PropagateNotification(what);
        }

        /// <summary>Nothing tracks orphaned nodes here, so there is nothing to report.</summary>
        public static void PrintStrayNodes() { }

        internal IEnumerable<Node> Subtree()
        {
            yield return this;
            foreach (var c in children.ToArray())
                foreach (var n in c.Subtree())
                    yield return n;
        }

        public string GetPathString()
        {
            if (parent == null) return "/" + name;
            return parent.GetPathString() + "/" + name;
        }

        // ---- GetNode: finds a node, or creates the unwritten scene's node ----

        public Node GetNodeOrNull(NodePath path) => Find(path);
        public T GetNodeOrNull<T>(NodePath path) where T : class => Find(path) as T;
        public Node GetNode(NodePath path) => Resolve(path, typeof(Node));
        public T GetNode<T>(NodePath path) where T : class => (T)(object)Resolve(path, typeof(T));

        private Node SceneRoot()
        {
            Node n = this;
            while (!n.sceneRoot && n.parent != null) n = n.parent;
            return n;
        }

        private Node FindUnique(string unique)
        {
            var root = SceneRoot();
            var queue = new Queue<Node>(root.children);
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                if (n.unique && n.name == unique) return n;
                if (!n.sceneRoot) foreach (var c in n.children) queue.Enqueue(c);
            }
            return null;
        }

        private Node Find(string path)
        {
            Node current = this;
            foreach (var part in Parts(path))
            {
                if (part.StartsWith("%")) current = current.FindUnique(part.Substring(1));
                else if (part == "..") current = current.parent;
                else if (part != ".") current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        private static string[] Parts(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        private Node Resolve(string path, Type asked)
        {
            if (path.StartsWith("/root/")) return tree.Root.Resolve(path.Substring(6), asked);
            var parts = Parts(path);
            Node current = this;
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                bool last = i == parts.Length - 1;
                Node next;
                if (part == "..") next = current.parent;
                else if (part == ".") next = current;
                else if (part.StartsWith("%"))
                {
                    next = current.FindUnique(part.Substring(1));
                    if (next == null)
                    {
                        next = current.Create(part.Substring(1), last ? asked : null);
                        next.unique = true;
                    }
                }
                else next = current.children.FirstOrDefault(c => c.name == part) ?? current.Create(part, last ? asked : null);
                if (next == null) throw new InvalidOperationException("Node not found: " + path);
                current = next;
            }
            if (!asked.IsInstanceOfType(current) && current.standIn && current.GetType().IsAssignableFrom(asked))
                current = current.ReplaceWith(asked);
            return current;
        }

        private Node Create(string childName, Type asked)
        {
            Type type;
            if (SceneBindings.Nodes.TryGetValue(childName, out var bound) && (asked == null || asked.IsAssignableFrom(bound)))
                type = bound;
            else if (asked != null && !asked.IsAbstract && typeof(Node).IsAssignableFrom(asked))
                type = asked;
            else
                type = this is Node2D ? typeof(Node2D) : this is Control ? typeof(Control) : typeof(Node);
            var node = (Node)Activator.CreateInstance(type);
            node.name = childName;
            node.standIn = true;
            AddChild(node);
            return node;
        }

        /// <summary>A created node asked for as a more derived class becomes one, in place.</summary>
        private Node ReplaceWith(Type type)
        {
            var node = (Node)Activator.CreateInstance(type);
            node.name = name;
            node.standIn = true;
            node.unique = unique;
            // What the game set on the created node carries over, as one node of the scene.
            foreach (var prop in GetType().GetProperties())
                if (prop.CanRead && prop.CanWrite && prop.DeclaringType.Assembly == typeof(Node).Assembly && prop.Name != nameof(Name))
                    prop.SetValue(node, prop.GetValue(this));
            var p = parent;
            int index = p.children.IndexOf(this);
            foreach (var c in children.ToArray())
            {
                RemoveChild(c);
                node.AddChild(c);
            }
            p.children.RemoveAt(index);
            parent = null;
            node.parent = p;
            p.children.Insert(index, node);
            if (tree != null)
            {
                Exit();
                node.Enter(p.tree);
            }
            freed = true;
            return node;
        }
    }

    public class Viewport : Node
    {
        /// <summary>
        /// A fixed size in this stub; Godot reports the viewport's real size, which follows the
        /// window.
        /// </summary>
        public Vector2 Size { get; set; } = new Vector2(1080, 1920);
        internal Control focused;
    }

    public class SceneTree : MainLoop
    {
        /// <summary>The running tree: where deferred calls and frees go.</summary>
        public static SceneTree Current { get; private set; }

        public Viewport Root { get; }
        public bool QuitOnGoBack { get; set; } = true;
        public bool Quitting { get; private set; }
        public int FrameCount { get; private set; }

        private readonly List<(Object target, string method, object[] args)> deferred = new List<(Object, string, object[])>();
        private readonly List<Node> deleteQueue = new List<Node>();
        private readonly List<InputEvent> inputQueue = new List<InputEvent>();

        public SceneTree()
        {
            Current = this;
            Root = new Viewport();
            Root.Name = "root";
            Root.EnterAsRoot(this);
        }

        /// <summary>
        /// Only sets Quitting, and exitCode is ignored; Godot ends the main loop with that code at
        /// the end of the current iteration.
        /// </summary>
        public void Quit(int exitCode = -1) { Quitting = true; }

        internal void Defer(Object target, string method, object[] args) => deferred.Add((target, method, args));

        internal void QueueDelete(Node node) { if (!deleteQueue.Contains(node)) deleteQueue.Add(node); }

        /// <summary>Queues an input event for the next frame, as the window would.</summary>
        public void PushInput(InputEvent ev) => inputQueue.Add(ev);

        /// <summary>One frame: input, _Process, internal processing and tweens, deferred calls, frees.</summary>
        public void Iteration(float delta)
        {
            Current = this;
            foreach (var ev in inputQueue.ToArray())
            {
                inputQueue.Remove(ev);
                // Every live node gets each event, last in tree order first, through _Input and
                // then _UnhandledInput; nothing stops it, whereas Godot lets a node mark the event
                // handled so later nodes skip it.
                var nodes = Root.Subtree().Reverse().ToList();
                foreach (var n in nodes)
                    if (IsInstanceValid(n) && n.tree == this) n._Input(ev);
                foreach (var n in nodes)
                    if (IsInstanceValid(n) && n.tree == this) n._UnhandledInput(ev);
            }
            // This frame never calls _PhysicsProcess, unlike Godot, which runs it on fixed physics
            // steps before _Process.
            var all = Root.Subtree().ToList();
            foreach (var n in all)
                if (IsInstanceValid(n) && n.tree == this) n._Process(delta);
            foreach (var n in Root.Subtree().ToList())
                if (IsInstanceValid(n) && n.tree == this) n.InternalProcess(delta);
            while (deferred.Count > 0)
            {
                var calls = deferred.ToArray();
                deferred.Clear();
                foreach (var (target, method, args) in calls)
                    if (IsInstanceValid(target)) target.Call(method, args);
            }
            foreach (var n in deleteQueue.ToArray()) n.Free();
            deleteQueue.Clear();
            FrameCount++;
        }
    }
}
