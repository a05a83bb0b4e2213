// Stand-in for Godot's C# Variant, StringName, NodePath, Callable and Error types (GodotSharp).
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Godot
{
    /// <summary>
    /// Godot's error codes, as far as the stand-in returns them.
    /// </summary>
    public enum Error : long
    {
        /// <summary>No error.</summary>
        Ok = 0,
        /// <summary>Generic failure.</summary>
        Failed = 1,
        /// <summary>An argument was not valid.</summary>
        InvalidParameter = 31
    }

    /// <summary>
    /// A value of any Godot type. Integers are kept as long and reals as double, as Godot does; nil holds null.
    /// </summary>
    public readonly struct Variant : IEquatable<Variant>
    {
        private readonly object _obj;

        private Variant(object obj)
        {
            _obj = obj;
        }

        /// <summary>
        /// The boxed value, or null for nil.
        /// </summary>
        public object Obj => _obj;

        /// <summary>
        /// Wraps any value the way Godot stores it (integers as long, reals as double).
        /// </summary>
        internal static Variant FromObject(object value)
        {
            switch (value)
            {
                case null:
                    return default;
                case Variant variant:
                    return variant;
                case int or short or sbyte or byte or ushort or uint:
                    return new Variant(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case float f:
                    return new Variant((double)f);
                default:
                    return new Variant(value);
            }
        }

        /// <summary>
        /// Converts the value to a CLR type, as Godot does when it hands a Variant to a C# method or property.
        /// </summary>
        internal object ConvertTo(Type target)
        {
            if (target == typeof(Variant))
            {
                return this;
            }
            if (_obj == null)
            {
                return target.IsValueType ? Activator.CreateInstance(target) : null;
            }
            if (target.IsInstanceOfType(_obj))
            {
                return _obj;
            }
            if (target == typeof(string))
            {
                return ToString();
            }
            if (target == typeof(StringName))
            {
                return new StringName(ToString());
            }
            if (target == typeof(NodePath))
            {
                return new NodePath(ToString());
            }
            if (target.IsEnum)
            {
                return Enum.ToObject(target, Convert.ToInt64(_obj, CultureInfo.InvariantCulture));
            }
            if (target.IsPrimitive && _obj is IConvertible)
            {
                return Convert.ChangeType(_obj, target, CultureInfo.InvariantCulture);
            }
            throw new InvalidCastException(string.Format("Cannot convert a Variant holding {0} to {1}.", _obj.GetType().Name, target.Name));
        }

        /// <summary>Wraps a bool.</summary>
        public static implicit operator Variant(bool from) => new Variant(from);
        /// <summary>Wraps an int (kept as long).</summary>
        public static implicit operator Variant(int from) => new Variant((long)from);
        /// <summary>Wraps a long.</summary>
        public static implicit operator Variant(long from) => new Variant(from);
        /// <summary>Wraps a float (kept as double).</summary>
        public static implicit operator Variant(float from) => new Variant((double)from);
        /// <summary>Wraps a double.</summary>
        public static implicit operator Variant(double from) => new Variant(from);
        /// <summary>Wraps a string (null gives nil).</summary>
        public static implicit operator Variant(string from) => new Variant(from);
        /// <summary>Wraps a StringName (null gives nil).</summary>
        public static implicit operator Variant(StringName from) => new Variant(from);
        /// <summary>Wraps a NodePath (null gives nil).</summary>
        public static implicit operator Variant(NodePath from) => new Variant(from);
        /// <summary>Wraps a Vector2.</summary>
        public static implicit operator Variant(Vector2 from) => new Variant(from);
        /// <summary>Wraps a Vector2I.</summary>
        public static implicit operator Variant(Vector2I from) => new Variant(from);
        /// <summary>Wraps a Vector3.</summary>
        public static implicit operator Variant(Vector3 from) => new Variant(from);
        /// <summary>Wraps a Quaternion.</summary>
        public static implicit operator Variant(Quaternion from) => new Variant(from);
        /// <summary>Wraps a Basis.</summary>
        public static implicit operator Variant(Basis from) => new Variant(from);
        /// <summary>Wraps a Transform3D.</summary>
        public static implicit operator Variant(Transform3D from) => new Variant(from);
        /// <summary>Wraps a Color.</summary>
        public static implicit operator Variant(Color from) => new Variant(from);
        /// <summary>Wraps an object (null gives nil).</summary>
        public static implicit operator Variant(GodotObject from) => new Variant(from);
        /// <summary>Wraps a packed array of Vector3.</summary>
        public static implicit operator Variant(Vector3[] from) => new Variant(from);
        /// <summary>Wraps a packed array of Color.</summary>
        public static implicit operator Variant(Color[] from) => new Variant(from);
        /// <summary>Wraps an array.</summary>
        public static implicit operator Variant(Collections.Array from) => new Variant(from);
        /// <summary>Wraps a dictionary.</summary>
        public static implicit operator Variant(Collections.Dictionary from) => new Variant(from);

        /// <summary>Reads a bool.</summary>
        public static explicit operator bool(Variant from) => (bool)from.ConvertTo(typeof(bool));
        /// <summary>Reads an int.</summary>
        public static explicit operator int(Variant from) => (int)from.ConvertTo(typeof(int));
        /// <summary>Reads a long.</summary>
        public static explicit operator long(Variant from) => (long)from.ConvertTo(typeof(long));
        /// <summary>Reads a float.</summary>
        public static explicit operator float(Variant from) => (float)from.ConvertTo(typeof(float));
        /// <summary>Reads a double.</summary>
        public static explicit operator double(Variant from) => (double)from.ConvertTo(typeof(double));
        /// <summary>Reads a string (any value in its text form).</summary>
        public static explicit operator string(Variant from) => (string)from.ConvertTo(typeof(string));
        /// <summary>Reads a StringName.</summary>
        public static explicit operator StringName(Variant from) => (StringName)from.ConvertTo(typeof(StringName));
        /// <summary>Reads a NodePath.</summary>
        public static explicit operator NodePath(Variant from) => (NodePath)from.ConvertTo(typeof(NodePath));
        /// <summary>Reads a Vector2.</summary>
        public static explicit operator Vector2(Variant from) => (Vector2)from.ConvertTo(typeof(Vector2));
        /// <summary>Reads a Vector2I.</summary>
        public static explicit operator Vector2I(Variant from) => (Vector2I)from.ConvertTo(typeof(Vector2I));
        /// <summary>Reads a Vector3.</summary>
        public static explicit operator Vector3(Variant from) => (Vector3)from.ConvertTo(typeof(Vector3));
        /// <summary>Reads a Quaternion.</summary>
        public static explicit operator Quaternion(Variant from) => (Quaternion)from.ConvertTo(typeof(Quaternion));
        /// <summary>Reads a Basis.</summary>
        public static explicit operator Basis(Variant from) => (Basis)from.ConvertTo(typeof(Basis));
        /// <summary>Reads a Transform3D.</summary>
        public static explicit operator Transform3D(Variant from) => (Transform3D)from.ConvertTo(typeof(Transform3D));
        /// <summary>Reads a Color.</summary>
        public static explicit operator Color(Variant from) => (Color)from.ConvertTo(typeof(Color));
        /// <summary>Reads an object.</summary>
        public static explicit operator GodotObject(Variant from) => (GodotObject)from.ConvertTo(typeof(GodotObject));
        /// <summary>Reads a packed array of Vector3.</summary>
        public static explicit operator Vector3[](Variant from) => (Vector3[])from.ConvertTo(typeof(Vector3[]));
        /// <summary>Reads a packed array of Color.</summary>
        public static explicit operator Color[](Variant from) => (Color[])from.ConvertTo(typeof(Color[]));
        /// <summary>Reads an array.</summary>
        public static explicit operator Collections.Array(Variant from) => (Collections.Array)from.ConvertTo(typeof(Collections.Array));
        /// <summary>Reads a dictionary.</summary>
        public static explicit operator Collections.Dictionary(Variant from) => (Collections.Dictionary)from.ConvertTo(typeof(Collections.Dictionary));

        /// <inheritdoc/>
        public bool Equals(Variant other) => Equals(_obj, other._obj);
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Variant other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => _obj == null ? 0 : _obj.GetHashCode();

        /// <summary>
        /// The value in Godot's text form ("&lt;null&gt;" for nil, "true"/"false" for bools).
        /// </summary>
        public override string ToString()
        {
            switch (_obj)
            {
                case null:
                    return "<null>";
                case bool b:
                    return b ? "true" : "false";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return _obj.ToString();
            }
        }
    }

    /// <summary>
    /// An interned name (node names, signal, method and property names).
    /// </summary>
    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _value;

        /// <summary>
        /// The empty name.
        /// </summary>
        public StringName()
        {
            _value = string.Empty;
        }

        /// <summary>
        /// A name from a string.
        /// </summary>
        public StringName(string name)
        {
            _value = name ?? string.Empty;
        }

        /// <summary>
        /// True when the name is empty.
        /// </summary>
        public bool IsEmpty => _value.Length == 0;

        /// <summary>Converts a string to a name (null stays null).</summary>
        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
        /// <summary>Converts a name to its string (null stays null).</summary>
        public static implicit operator string(StringName from) => from?._value;

        /// <summary>Equality of the names' text.</summary>
        public static bool operator ==(StringName left, StringName right) => Equals(left, right);
        /// <summary>Inequality of the names' text.</summary>
        public static bool operator !=(StringName left, StringName right) => !Equals(left, right);

        /// <inheritdoc/>
        public bool Equals(StringName other) => other is not null && other._value == _value;
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is StringName other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => _value.GetHashCode();
        /// <summary>The name's text.</summary>
        public override string ToString() => _value;
    }

    /// <summary>
    /// A path to a node: absolute ("/root/a/b") or relative ("a/b", "./a", "../a").
    /// </summary>
    public sealed class NodePath : IEquatable<NodePath>
    {
        private readonly string _path;
        private readonly string[] _names;

        /// <summary>
        /// The empty path.
        /// </summary>
        public NodePath() : this(string.Empty)
        {
        }

        /// <summary>
        /// A path from its text.
        /// </summary>
        public NodePath(string path)
        {
            _path = path ?? string.Empty;
            _names = _path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// True when the path is empty.
        /// </summary>
        public bool IsEmpty => _path.Length == 0;

        /// <summary>
        /// True when the path starts at the root ("/").
        /// </summary>
        public bool IsAbsolute()
        {
            return _path.StartsWith("/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Number of node names in the path.
        /// </summary>
        public int GetNameCount()
        {
            return _names.Length;
        }

        /// <summary>
        /// The node name at an index of the path.
        /// </summary>
        public StringName GetName(int idx)
        {
            return new StringName(_names[idx]);
        }

        /// <summary>Converts a string to a path (null stays null).</summary>
        public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
        /// <summary>Converts a path to its text (null stays null).</summary>
        public static implicit operator string(NodePath from) => from?._path;

        /// <inheritdoc/>
        public bool Equals(NodePath other) => other is not null && other._path == _path;
        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is NodePath other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => _path.GetHashCode();
        /// <summary>The path's text.</summary>
        public override string ToString() => _path;
    }

    /// <summary>
    /// A reference to a method: an object and a method name reached by reflection (private methods included),
    /// or a C# delegate.
    /// </summary>
    public readonly struct Callable : IEquatable<Callable>
    {
        private readonly Action<Variant[]> _rawArgsAction;

        /// <summary>
        /// A callable for the method of that name on the target object.
        /// </summary>
        public Callable(GodotObject target, StringName method)
        {
            Target = target;
            Method = method;
            Delegate = null;
            _rawArgsAction = null;
        }

        private Callable(Delegate @delegate, Action<Variant[]> rawArgsAction)
        {
            Target = @delegate?.Target as GodotObject;
            Method = null;
            Delegate = @delegate;
            _rawArgsAction = rawArgsAction;
        }

        /// <summary>The object whose method is called (null for a delegate that is not an object's method).</summary>
        public GodotObject Target { get; }

        /// <summary>The method name (null for a delegate).</summary>
        public StringName Method { get; }

        /// <summary>The C# delegate (null for an object method).</summary>
        public Delegate Delegate { get; }

        /// <summary>
        /// A callable running a C# action.
        /// </summary>
        public static Callable From(Action action)
        {
            return new Callable(action, null);
        }

        /// <summary>
        /// A callable running a C# action with one argument, converted from the Variant it is called with.
        /// </summary>
        public static Callable From<T0>(Action<T0> action)
        {
            return new Callable(action, null);
        }

        /// <summary>
        /// A callable that receives the raw argument array (used by signal awaiters).
        /// </summary>
        internal static Callable FromRawArgs(Action<Variant[]> action)
        {
            return new Callable(action, action);
        }

        /// <summary>
        /// Calls the method with the arguments converted to its parameter types. A method that does not exist
        /// prints an error, as Godot does, and gives a nil Variant.
        /// </summary>
        public Variant Call(params Variant[] args)
        {
            args ??= System.Array.Empty<Variant>();
            if (_rawArgsAction != null)
            {
                _rawArgsAction(args);
                return default;
            }
            if (Delegate != null)
            {
                ParameterInfo[] parameters = Delegate.Method.GetParameters();
                if (parameters.Length != args.Length)
                {
                    GD.PrintError(string.Format("Error calling method from callable: '{0}': Method expected {1} argument(s), but called with {2}.",
                        Delegate.Method.Name, parameters.Length, args.Length));
                    return default;
                }
                try
                {
                    return Variant.FromObject(Delegate.DynamicInvoke(ConvertArguments(parameters, args)));
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }
            if (Target == null || Method == null)
            {
                GD.PrintError("Error calling method from callable: the callable is null.");
                return default;
            }
            if (!Target.TryCallMethod(Method, args, out Variant result))
            {
                GD.PrintError(string.Format("Error calling method from callable: '{0}::{1}': Method not found.", Target.GetClass(), Method));
            }
            return result;
        }

        /// <summary>
        /// Calls the method at the start of the next frame of the main loop (safe from any thread).
        /// </summary>
        public void CallDeferred(params Variant[] args)
        {
            Callable self = this;
            SceneTree.PostToCurrent(() => self.Call(args));
        }

        /// <summary>
        /// Converts Variant arguments to the types of the parameters they are handed to.
        /// </summary>
        internal static object[] ConvertArguments(ParameterInfo[] parameters, Variant[] args)
        {
            object[] converted = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                converted[i] = args[i].ConvertTo(parameters[i].ParameterType);
            }
            return converted;
        }

        /// <inheritdoc/>
        public bool Equals(Callable other)
        {
            if (Delegate != null || other.Delegate != null)
            {
                return Equals(Delegate, other.Delegate);
            }
            return ReferenceEquals(Target, other.Target) && Method == other.Method;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is Callable other && Equals(other);
        /// <inheritdoc/>
        public override int GetHashCode() => Delegate != null ? Delegate.GetHashCode() : HashCode.Combine(Target, Method);
    }
}
