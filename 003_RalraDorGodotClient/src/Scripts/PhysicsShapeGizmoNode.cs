/*
 * Draws a wireframe box as line segments in 3D, in one color. DrawBox only records the center,
 * size and color. _Ready builds the material and the mesh from these values, so DrawBox must be
 * called before the node becomes ready; a later call does not redraw anything. The box edges are
 * drawn on top of other geometry, unlit, in the given color.
 */
using Godot;

public partial class PhysicsShapeGizmoNode : MeshInstance3D, IPhysicsShapeGizmoNode
{
    private ImmediateMesh _mesh;
    private StandardMaterial3D _material;
    private Vector3 _center;
    private float _width;
    private float _height;
    private float _depth;
    private Color _color;

    /// <summary>
    /// Explicit interface members forward to the node's own Name and Owner.
    /// </summary>
    StringName IPhysicsShapeGizmoNode.Name {
        get => base.Name;
        set => base.Name = value;
    }
    
    Node IPhysicsShapeGizmoNode.Owner {
        get => base.Owner;
        set => base.Owner = value;
    }

    /// <summary>
    /// Stores the box parameters only; the lines are drawn later, in _Ready.
    /// </summary>
    public void DrawBox(Vector3 center, float width, float height, float depth, Color color)
    {
        _center = center;
        _width = width;
        _height = height;
        _depth = depth;
        _color = color;
    }

    /// <summary>
    /// Each call adds a separate two-vertex Lines surface, so a box ends up with twelve surfaces.
    /// It needs Mesh to be an ImmediateMesh already, which _Ready sets up first.
    /// </summary>
    private void DrawLine(Vector3 begin_pos, Vector3 end_pos, Color color)
    {
        var mesh = (ImmediateMesh)Mesh;
        
        mesh.SurfaceBegin(Godot.Mesh.PrimitiveType.Lines);
        mesh.SurfaceSetColor(color);
        mesh.SurfaceAddVertex(begin_pos);
        mesh.SurfaceAddVertex(end_pos);
        mesh.SurfaceEnd();
    }

    public override void _Ready()
    {
        _material = new StandardMaterial3D();
        // Skipping the depth test keeps the outline visible even when other geometry is in front
        // of it.
        _material.NoDepthTest = true;
        _material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        // Vertex color as albedo makes the color set in DrawLine show up; alpha transparency
        // honors that color's alpha.
        _material.VertexColorUseAsAlbedo = true;
        _material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        MaterialOverride = _material;

        Mesh = new ImmediateMesh();

        // For example, center (0,0,0) with width 2, height 4 and depth 6 gives halves 1, 2 and 3,
        // so topLeftFront is (-1,2,3); front is +Z and top is +Y.
        float half_width = _width / 2f;
        float half_height = _height / 2f;
        float half_depth = _depth / 2f;

        Godot.Vector3 topLeftFront = new Godot.Vector3(_center.X - half_width, _center.Y + half_height, _center.Z + half_depth);
        Godot.Vector3 topRightFront = new Godot.Vector3(_center.X + half_width, _center.Y + half_height, _center.Z + half_depth);
        Godot.Vector3 topLeftBack = new Godot.Vector3(_center.X - half_width, _center.Y + half_height, _center.Z - half_depth);
        Godot.Vector3 topRightBack = new Godot.Vector3(_center.X + half_width, _center.Y + half_height, _center.Z - half_depth);
        
        Godot.Vector3 bottomLeftFront = new Godot.Vector3(_center.X - half_width, _center.Y - half_height, _center.Z + half_depth);
        Godot.Vector3 bottomRightFront = new Godot.Vector3(_center.X + half_width, _center.Y - half_height, _center.Z + half_depth);
        Godot.Vector3 bottomLeftBack = new Godot.Vector3(_center.X - half_width, _center.Y - half_height, _center.Z - half_depth);
        Godot.Vector3 bottomRightBack = new Godot.Vector3(_center.X + half_width, _center.Y - half_height, _center.Z - half_depth);
        
        // Four edges for the top face, four for the bottom face, then four vertical edges joining
        // matching corners.
        DrawLine(topLeftFront, topLeftBack, _color);
        DrawLine(topLeftBack, topRightBack, _color);
        DrawLine(topRightBack, topRightFront, _color);
        DrawLine(topRightFront, topLeftFront, _color);

        DrawLine(bottomLeftFront, bottomLeftBack, _color);
        DrawLine(bottomLeftBack, bottomRightBack, _color);
        DrawLine(bottomRightBack, bottomRightFront, _color);
        DrawLine(bottomRightFront, bottomLeftFront, _color);

        DrawLine(topLeftFront, bottomLeftFront, _color);
        DrawLine(topRightFront, bottomRightFront, _color);
        DrawLine(topRightBack, bottomRightBack, _color);
        DrawLine(topLeftBack, bottomLeftBack, _color);
    }
}
