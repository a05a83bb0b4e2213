// Stand-in for Godot's GodotObject and RefCounted (GodotSharp): signals, calls and properties by name, metadata, notifications.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Godot
{
    /// <summary>
    /// Base of every Godot object. Methods, properties and signals are reached by name: a C# member of that name
    /// (private ones included, as Godot's script binding does), else the object's own signal list and property store.
    /// </summary>
    public class GodotObject
    {
        /// <summary>Sent when the object is created.</summary>
        public const long NotificationPostinitialize = 0;
        /// <summary>Sent just before the object is freed.</summary>
        public const long NotificationPredelete = 1;

        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static long _lastInstanceId;

        private readonly ulong _instanceId = (ulong)Interlocked.Increment(ref _lastInstanceId);
        private readonly Dictionary<string, List<SignalConnection>> _connections = new Dictionary<string, List<SignalConnection>>();
        private readonly Dictionary<string, Variant> _properties = new Dictionary<string, Variant>();
        private readonly Dictionary<string, Variant> _meta = new Dictionary<string, Variant>();
        private bool _freed;

        /// <summary>
        /// Flags of Connect.
        /// </summary>
        [Flags]
        public enum ConnectFlags : long
        {
            /// <summary>The callable runs at the start of the next frame instead of during the emission.</summary>
            Deferred = 1,
            /// <summary>Kept when the scene is saved (no effect here).</summary>
            Persist = 2,
            /// <summary>Disconnected after its first emission.</summary>
            OneShot = 4,
            /// <summary>Counted connection (no effect here).</summary>
            ReferenceCounted = 8
        }

        private sealed class SignalConnection
        {
            public Callable Callable;
            public uint Flags;
        }

        /// <summary>
        /// True when the object exists and has not been freed.
        /// </summary>
        public static bool IsInstanceValid(GodotObject instance)
        {
            return instance != null && !instance._freed;
        }

        /// <summary>
        /// The object's unique id.
        /// </summary>
        public ulong GetInstanceId()
        {
            return _instanceId;
        }

        /// <summary>
        /// The engine class of the object: the nearest class of the engine in its ancestry (e.g. "Node3D" for a script deriving it).
        /// </summary>
        public string GetClass()
        {
            Type type = GetType();
            while (type.Assembly != typeof(GodotObject).Assembly)
            {
                type = type.BaseType;
            }
            return type.Name;
        }

        /// <summary>
        /// Frees the object at once; IsInstanceValid is false afterwards.
        /// </summary>
        public void Free()
        {
            if (_freed)
            {
                GD.PrintError("Object is already freed.");
                return;
            }
            OnFreeing();
            Notification((int)NotificationPredelete);
            _freed = true;
            _connections.Clear();
        }

        /// <summary>
        /// Work done by derived classes before the object is freed (a node leaves its parent and frees its children).
        /// </summary>
        internal virtual void OnFreeing()
        {
        }

        /// <summary>
        /// Called for every notification the object receives; scripts override it.
        /// </summary>
        public virtual void _Notification(int what)
        {
        }

        /// <summary>
        /// Sends a notification to the object. An exception thrown by the script is printed and swallowed, as Godot does.
        /// </summary>
        public void Notification(int what, bool reversed = false)
        {
            GD.RunGuarded(() => _Notification(what));
        }

        /// <summary>
        /// Connects a signal of this object to a callable. The signal does not need to be declared.
        /// </summary>
        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            if (!_connections.TryGetValue(signal, out List<SignalConnection> list))
            {
                list = new List<SignalConnection>();
                _connections[signal] = list;
            }
            foreach (SignalConnection existing in list)
            {
                if (existing.Callable.Equals(callable))
                {
                    GD.PrintError(string.Format("Signal '{0}' is already connected to given callable in {1}.", signal, this));
                    return Error.InvalidParameter;
                }
            }
            list.Add(new SignalConnection { Callable = callable, Flags = flags });
            return Error.Ok;
        }

        /// <summary>
        /// Removes a connection made by Connect.
        /// </summary>
        public void Disconnect(StringName signal, Callable callable)
        {
            if (_connections.TryGetValue(signal, out List<SignalConnection> list))
            {
                int index = list.FindIndex(c => c.Callable.Equals(callable));
                if (index >= 0)
                {
                    list.RemoveAt(index);
                    return;
                }
            }
            GD.PrintError(string.Format("Attempt to disconnect a nonexistent connection from '{0}'. Signal: '{1}'.", this, signal));
        }

        /// <summary>
        /// Emits a signal: every connected callable runs in connection order, with the arguments converted to its
        /// parameter types. An exception thrown by a handler is printed and the others still run.
        /// </summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            if (_freed)
            {
                return Error.Failed;
            }
            args ??= System.Array.Empty<Variant>();
            if (!_connections.TryGetValue(signal, out List<SignalConnection> list))
            {
                return Error.Ok;
            }
            foreach (SignalConnection connection in list.ToArray())
            {
                if ((connection.Flags & (uint)ConnectFlags.OneShot) != 0)
                {
                    list.Remove(connection);
                }
                GodotObject target = connection.Callable.Target;
                if (target != null && target._freed)
                {
                    continue;
                }
                Callable callable = connection.Callable;
                if ((connection.Flags & (uint)ConnectFlags.Deferred) != 0)
                {
                    callable.CallDeferred(args);
                }
                else
                {
                    GD.RunGuarded(() => callable.Call(args));
                }
            }
            return Error.Ok;
        }

        /// <summary>
        /// An awaitable that completes when the source emits the signal; the continuation runs on the main loop thread.
        /// </summary>
        public SignalAwaiter ToSignal(GodotObject source, StringName signal)
        {
            return new SignalAwaiter(source, signal);
        }

        /// <summary>
        /// Calls a method by name (private methods included) with the arguments converted to its parameter types.
        /// A method that does not exist prints an error, as Godot does, and gives a nil Variant.
        /// </summary>
        public Variant Call(StringName method, params Variant[] args)
        {
            if (!TryCallMethod(method, args ?? System.Array.Empty<Variant>(), out Variant result))
            {
                GD.PrintError(string.Format("Invalid call. Nonexistent function '{0}' in base '{1}'.", method, GetClass()));
            }
            return result;
        }

        /// <summary>
        /// Finds a method of that name and argument count in the object's class hierarchy and calls it.
        /// Returns false when there is no method of that name; a wrong argument count prints an error, as Godot does.
        /// </summary>
        internal bool TryCallMethod(string method, Variant[] args, out Variant result)
        {
            result = default;
            int expectedCount = -1;
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                foreach (MethodInfo candidate in type.GetMethods(InstanceMembers))
                {
                    if (candidate.Name != method || candidate.IsGenericMethodDefinition)
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = candidate.GetParameters();
                    if (parameters.Length != args.Length)
                    {
                        expectedCount = parameters.Length;
                        continue;
                    }
                    try
                    {
                        result = Variant.FromObject(candidate.Invoke(this, Callable.ConvertArguments(parameters, args)));
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return true;
                }
            }
            if (expectedCount >= 0)
            {
                GD.PrintError(string.Format("Error calling method '{0}::{1}': Method expected {2} argument(s), but called with {3}.",
                    GetClass(), method, expectedCount, args.Length));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets a property by name: a C# property or field of that name (private included) if there is one,
        /// otherwise a value kept by the object.
        /// </summary>
        public void Set(StringName property, Variant value)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo propertyInfo = type.GetProperty(property, InstanceMembers);
                if (propertyInfo != null && propertyInfo.CanWrite && propertyInfo.GetIndexParameters().Length == 0)
                {
                    propertyInfo.SetValue(this, value.ConvertTo(propertyInfo.PropertyType));
                    return;
                }
                FieldInfo fieldInfo = type.GetField(property, InstanceMembers);
                if (fieldInfo != null)
                {
                    fieldInfo.SetValue(this, value.ConvertTo(fieldInfo.FieldType));
                    return;
                }
            }
            _properties[property] = value;
        }

        /// <summary>
        /// Reads a property by name: a C# property or field of that name, otherwise a value set with Set (nil if none).
        /// </summary>
        public Variant Get(StringName property)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                PropertyInfo propertyInfo = type.GetProperty(property, InstanceMembers);
                if (propertyInfo != null && propertyInfo.CanRead && propertyInfo.GetIndexParameters().Length == 0)
                {
                    return Variant.FromObject(propertyInfo.GetValue(this));
                }
                FieldInfo fieldInfo = type.GetField(property, InstanceMembers);
                if (fieldInfo != null)
                {
                    return Variant.FromObject(fieldInfo.GetValue(this));
                }
            }
            return _properties.TryGetValue(property, out Variant value) ? value : default;
        }

        /// <summary>
        /// Stores a metadata entry.
        /// </summary>
        public void SetMeta(StringName name, Variant value)
        {
            _meta[name] = value;
        }

        /// <summary>
        /// Reads a metadata entry, or the default when it is missing.
        /// </summary>
        public Variant GetMeta(StringName name, Variant @default = default)
        {
            return _meta.TryGetValue(name, out Variant value) ? value : @default;
        }

        /// <summary>
        /// True when the metadata entry exists.
        /// </summary>
        public bool HasMeta(StringName name)
        {
            return _meta.ContainsKey(name);
        }

        /// <summary>
        /// The names of the metadata entries.
        /// </summary>
        public Collections.Array<StringName> GetMetaList()
        {
            Collections.Array<StringName> names = new Collections.Array<StringName>();
            foreach (string name in _meta.Keys)
            {
                names.Add(name);
            }
            return names;
        }

        /// <summary>
        /// Godot's text form of an object: &lt;Class#id&gt;.
        /// </summary>
        public override string ToString()
        {
            return string.Format("<{0}#{1}>", GetClass(), _instanceId);
        }
    }

    /// <summary>
    /// Base of reference-counted objects (resources, timers).
    /// </summary>
    public class RefCounted : GodotObject
    {
    }

    /// <summary>
    /// Awaitable returned by ToSignal: completes with the signal's arguments when the source emits it. The
    /// continuation runs on the main loop thread (at once when the signal is emitted there, else at the next frame).
    /// </summary>
    public class SignalAwaiter : INotifyCompletion
    {
        private readonly object _lock = new object();
        private Variant[] _result;
        private bool _completed;
        private Action _continuation;

        internal SignalAwaiter(GodotObject source, StringName signal)
        {
            source.Connect(signal, Callable.FromRawArgs(OnSignal), (uint)GodotObject.ConnectFlags.OneShot);
        }

        /// <summary>
        /// True once the signal has been emitted.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                lock (_lock)
                {
                    return _completed;
                }
            }
        }

        /// <summary>
        /// The awaiter itself.
        /// </summary>
        public SignalAwaiter GetAwaiter()
        {
            return this;
        }

        /// <summary>
        /// The signal's arguments.
        /// </summary>
        public Variant[] GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Registers the code to run once the signal has been emitted.
        /// </summary>
        public void OnCompleted(Action continuation)
        {
            bool runNow;
            lock (_lock)
            {
                runNow = _completed;
                if (!runNow)
                {
                    _continuation = continuation;
                }
            }
            if (runNow)
            {
                SceneTree.RunOnLoopThread(continuation);
            }
        }

        private void OnSignal(Variant[] args)
        {
            Action continuation;
            lock (_lock)
            {
                _result = args;
                _completed = true;
                continuation = _continuation;
                _continuation = null;
            }
            if (continuation != null)
            {
                SceneTree.RunOnLoopThread(continuation);
            }
        }
    }
}
