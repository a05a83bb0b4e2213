/// <summary>
/// The Godot node that draws the wireframe box of a physics shape (root of PhysicsShapeGizmoNodeScene.tscn).
/// </summary>
public interface IPhysicsShapeGizmoNode
{
    /// <summary>
    /// The node's name.
    /// </summary>
    Godot.StringName Name { get; set; }

    /// <summary>
    /// The node's owner.
    /// </summary>
    Godot.Node Owner { get; set; }

    /// <summary>
    /// Sets the box to draw: its center, width (x), height (y), depth (z) and color.
    /// </summary>
    void DrawBox(Godot.Vector3 center, float width, float height, float depth, Godot.Color color);
}
