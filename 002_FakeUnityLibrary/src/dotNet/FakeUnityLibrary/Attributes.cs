using System;

namespace RalraDor.Metaverse.FakeUnity
{
    /// <summary>
    /// Marks a private field that Unity's editor shows and saves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeFieldAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a script that Unity's editor also runs in edit mode.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditModeAttribute : Attribute
    {
    }
}
