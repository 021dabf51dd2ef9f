// Stand-in for Godot 3's Object, Reference and Resource: lifetime (Free, IsInstanceValid), signals
// (Connect, EmitSignal, the editor's _on_<Node>_<signal> names for the unwritten scenes' wiring),
// and Call, CallDeferred, Set, Get and HasMethod by Godot's names through reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot
{
    [AttributeUsage(AttributeTargets.Delegate)]
    public class SignalAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ExportAttribute : Attribute { }

    public class Object : IDisposable
    {
        private class Connection
        {
            public Object target;
            public string method;
            public Collections.Array binds;
        }

        private Dictionary<string, List<Connection>> connections = new Dictionary<string, List<Connection>>();
        internal bool freed;

        public static bool IsInstanceValid(Object instance) => instance != null && !instance.freed;

        /// <summary>
        /// This Free only sets the flag that IsInstanceValid reads, and the object stays usable;
        /// Godot 3 deletes the object at once.
        /// </summary>
        public virtual void Free() { freed = true; }

        /// <summary>
        /// Dispose does nothing here; in Godot it releases the C# wrapper's hold on the engine
        /// object.
        /// </summary>
        public void Dispose() { }

        public virtual void _Notification(int what) { }

        /// <summary>
        /// reversed is ignored and only _Notification runs; Godot also notifies each engine class
        /// of the object, in reverse order when reversed is true.
        /// </summary>
        public void Notification(int what, bool reversed = false) => _Notification(what);

        /// <summary>
        /// Any signal name is accepted and a repeat gives Error.Failed; Godot 3 rejects an
        /// undeclared signal and answers a repeat with ERR_INVALID_PARAMETER.
        /// </summary>
        public Error Connect(string signal, Object target, string method, Collections.Array binds = null)
        {
            if (!connections.TryGetValue(signal, out var list))
                connections[signal] = list = new List<Connection>();
            if (list.Any(c => c.target == target && c.method == method))
            {
                GD.PrintErr("Signal '" + signal + "' is already connected to " + method + ".");
                return Error.Failed;
            }
            list.Add(new Connection { target = target, method = method, binds = binds });
            return Error.Ok;
        }

        /// <summary>
        /// Entries hold only signal, target and method; Godot's also carry source, binds and flags.
        /// </summary>
        public Collections.Array GetSignalConnectionList(string signal)
        {
            var result = new Collections.Array();
            if (connections.TryGetValue(signal, out var list))
                foreach (var c in list)
                    result.Add(new Collections.Dictionary { { "signal", signal }, { "target", c.target }, { "method", c.method } });
            return result;
        }

        public bool IsConnected(string signal, Object target, string method) =>
            connections.TryGetValue(signal, out var list) && list.Any(c => c.target == target && c.method == method);

        public void EmitSignal(string signal, params object[] args)
        {
            args = args ?? new object[0];
            if (connections.TryGetValue(signal, out var list) && list.Count > 0)
            {
                foreach (var c in list.ToArray())
                {
                    if (!IsInstanceValid(c.target)) continue;
                    var all = new List<object>(args);
                    if (c.binds != null) all.AddRange(c.binds);
                    c.target.Call(c.method, all.ToArray());
                }
                return;
            }
            // The scenes' own connections are not written: the editor would have connected this
            // signal to _on_<NodeName>_<signal> on an ancestor, which stands in for them.
            if (this is Node node)
            {
                string editorMethod = "_on_" + node.Name + "_" + signal;
                for (Node n = node.GetParent(); n != null; n = n.GetParent())
                {
                    if (n.HasMethod(editorMethod))
                    {
                        n.Call(editorMethod, args);
                        return;
                    }
                }
            }
        }

        // ---- Calls and properties by name ----

        internal static string Pascal(string snake)
        {
            if (snake.IndexOf('_') < 0) return snake.Length > 0 ? char.ToUpperInvariant(snake[0]) + snake.Substring(1) : snake;
            return string.Concat(snake.Split('_').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        }

        private static readonly HashSet<string> reported = new HashSet<string>();

        internal static void ReportOnce(string message)
        {
            if (reported.Add(message)) GD.PrintErr(message);
        }

        private IEnumerable<MethodInfo> Methods(string name)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            var all = GetType().GetMethods(flags);
            var exact = all.Where(m => m.Name == name).ToList();
            if (exact.Count > 0) return exact;
            string pascal = Pascal(name);
            return all.Where(m => m.Name == pascal);
        }

        public bool HasMethod(string method) => Methods(method).Any();

        public object Call(string method, params object[] args)
        {
            args = args ?? new object[0];
            if (method == "set" && args.Length == 2) { Set((string)args[0], args[1]); return null; }
            foreach (var m in Methods(method).OrderBy(m => m.GetParameters().Length))
            {
                var converted = Variant.ConvertArgs(m.GetParameters(), args);
                if (converted == null) continue;
                try
                {
                    return m.Invoke(m.IsStatic ? null : this, converted);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            ReportOnce("Method not found: " + GetType().Name + "." + method + " with " + args.Length + " argument(s).");
            return null;
        }

        /// <summary>
        /// With no current SceneTree the call is dropped; Godot queues it on its message queue
        /// regardless.
        /// </summary>
        public void CallDeferred(string method, params object[] args) => SceneTree.Current?.Defer(this, method, args);

        private MemberInfo Member(string property)
        {
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            var t = GetType();
            return (MemberInfo)t.GetProperty(property, flags) ?? (MemberInfo)t.GetField(property, flags)
                ?? (MemberInfo)t.GetProperty(Pascal(property), flags) ?? t.GetField(Pascal(property), flags);
        }

        public void Set(string property, object value)
        {
            switch (Member(property))
            {
                case PropertyInfo p when p.CanWrite: p.SetValue(this, Variant.Convert(value, p.PropertyType)); break;
                case FieldInfo f: f.SetValue(this, Variant.Convert(value, f.FieldType)); break;
                default: ReportOnce("Property not found: " + GetType().Name + "." + property + "."); break;
            }
        }

        public object Get(string property)
        {
            switch (Member(property))
            {
                case PropertyInfo p: return p.GetValue(this);
                case FieldInfo f: return f.GetValue(this);
                default: ReportOnce("Property not found: " + GetType().Name + "." + property + "."); return null;
            }
        }
    }

    /// <summary>Converts values as Godot's Variant does between the numeric types.</summary>
    internal static class Variant
    {
        internal static object Convert(object value, Type to)
        {
            if (value == null) return to.IsValueType ? Activator.CreateInstance(to) : null;
            if (to.IsInstanceOfType(value)) return value;
            if (to.IsEnum) return Enum.ToObject(to, System.Convert.ToInt64(value));
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(to) && to != typeof(string))
                return System.Convert.ChangeType(value is float f && IsInteger(to) ? Math.Truncate(f) : value is double d && IsInteger(to) ? Math.Truncate(d) : value, to);
            return value;
        }

        private static bool IsInteger(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(uint) || t == typeof(ulong) || t == typeof(short) || t == typeof(byte);

        private static bool Fits(object value, Type to)
        {
            if (value == null) return !to.IsValueType;
            if (to.IsInstanceOfType(value)) return true;
            bool numeric = value is int || value is long || value is float || value is double || value is uint || value is ulong || value is Enum;
            return numeric && (to.IsPrimitive && to != typeof(bool) && to != typeof(char) || to.IsEnum);
        }

        /// <summary>The arguments converted for these parameters, or null when they don't fit.</summary>
        internal static object[] ConvertArgs(ParameterInfo[] ps, object[] args)
        {
            if (args.Length > ps.Length) return null;
            var result = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (i >= args.Length)
                {
                    if (!ps[i].HasDefaultValue) return null;
                    result[i] = ps[i].DefaultValue;
                    continue;
                }
                if (!Fits(args[i], ps[i].ParameterType)) return null;
                result[i] = Convert(args[i], ps[i].ParameterType);
            }
            return result;
        }
    }

    public class Reference : Object { }

    public class Resource : Reference
    {
        public string ResourcePath { get; set; } = "";

        /// <summary>
        /// subresources is ignored and the shallow copy shares every reference field, signal
        /// connections included; Godot builds a new resource from the stored properties.
        /// </summary>
        public virtual Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
    }
}
