using RalraDor.Metaverse.FakeUnity.EntityComponent3D;

namespace RalraDor.Metaverse.FakeUnity.Godot.EntityCommonGodot
{
    /// <summary>
    /// The Godot side of FakeUnity's textures and renderers.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// The Godot texture of a texture.
        /// </summary>
        public static global::Godot.Texture2D GetGodotTexture2D(this Texture2D texture)
        {
            return texture.GodotTexture;
        }

        /// <summary>
        /// Sets the albedo color of the renderer's material; an alpha below 1 makes it transparent.
        /// </summary>
        public static void SetAlbedoColor(this MeshRenderer meshRenderer, global::Godot.Color color)
        {
            meshRenderer.Material.AlbedoColor = color;
            SetTransparency(meshRenderer.Material, color.A);
        }

        /// <summary>
        /// Sets the opacity (0..1) of the renderer's material.
        /// </summary>
        public static void SetOpacity(this MeshRenderer meshRenderer, float opacity)
        {
            global::Godot.Color color = meshRenderer.Material.AlbedoColor;
            color.A = opacity;
            meshRenderer.Material.AlbedoColor = color;
            SetTransparency(meshRenderer.Material, opacity);
        }

        /// <summary>
        /// Sets the albedo texture of the renderer's material.
        /// </summary>
        public static void SetBaseTexture(this MeshRenderer meshRenderer, Texture2D texture)
        {
            meshRenderer.Material.AlbedoTexture = texture.GetGodotTexture2D();
        }

        /// <summary>
        /// Sets the normal map of the renderer's material.
        /// </summary>
        public static void SetBumpTexture(this MeshRenderer meshRenderer, Texture2D texture)
        {
            meshRenderer.Material.NormalEnabled = true;
            meshRenderer.Material.NormalTexture = texture.GetGodotTexture2D();
        }

        private static void SetTransparency(global::Godot.StandardMaterial3D material, float alpha)
        {
            material.Transparency = alpha < 1f ? global::Godot.BaseMaterial3D.TransparencyEnum.Alpha : global::Godot.BaseMaterial3D.TransparencyEnum.Disabled;
        }
    }
}
