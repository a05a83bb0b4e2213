/*
 * Job that fetches a texture and applies it to an already built object. RunEffective resolves the
 * texture URL and asks PrefabFactoryXML.GetTextureTryAsync for it. When the texture is already
 * cached, the callback runs at once; otherwise the job stays unfinished until GetTexture_callback
 * is called. The callback either overrides the material of a "Sphere360Mesh" child for 360 images,
 * or sets the base or bump texture on every MeshRenderer. Then it marks the job finished.
 */
using System;
using static RalraDor.Metaverse.FakeUnity.Godot.EntityCommonGodot.Extensions;
using static RalraDor.Metaverse.FakeUnity.Extensions.VectorExtensions;
using RalraDor.Metaverse.FakeUnity.EntityComponent3D;
using RalraDor.Metaverse.FakeUnity;
using Godot;
using Dummiesman;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using BulletSharp;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PrefabFactoryAsyncJobLoadTexture : IPrefabFactoryAsyncJob
    {
        private bool _isFinished;
        private string _textureSource;
        private string _sourceUrl;
        private GameObject _objHolderGO;
        private string _textureASTCAvailable;
        private string _textureDXT1Available;
        private string _textureETC2Available;
        private bool _isNormalTexture;
        private bool _is360Texture;

        public PrefabFactoryAsyncJobLoadTexture(string textureSource, string sourceUrl, GameObject objHolderGO,
            string textureASTCAvailable, string textureDXT1Available, string textureETC2Available, 
            bool isNormalTexture, bool is360Texture)
        {
            _textureSource = textureSource;
            _sourceUrl = sourceUrl;
            _objHolderGO = objHolderGO;
            _textureASTCAvailable = textureASTCAvailable;
            _textureDXT1Available = textureDXT1Available;
            _textureETC2Available = textureETC2Available;
            _isNormalTexture = isNormalTexture;
            _is360Texture = is360Texture;
        }

        public void Run(PrefabFactoryDownloader downloader, PrefabFactoryCache cache)
        {
            try
            {
                RunEffective(downloader, cache);
            }            
            catch (Exception e)
            {
                Logger.Error("Exception while async loading of texture: {0}\n{1}", e.Message, e.StackTrace);
                _isFinished = true;
            }   
        }

        public bool IsFinished()
        {
            return _isFinished;
        }

        private void RunEffective(PrefabFactoryDownloader downloader, PrefabFactoryCache cache)
        {
            string absoluteUrl = PathBuilder.GetAbsoluteUrl(_textureSource, _sourceUrl);

            // A true result means the texture came back through the out parameter, and the
            // callback is invoked directly here.
            bool isCached = PrefabFactoryXML.GetTextureTryAsync(cache, downloader, absoluteUrl, out RalraDor.Metaverse.FakeUnity.Texture2D texture, GetTexture_callback);
            if (isCached)
                GetTexture_callback(texture);
        }

        /// <summary>
        /// A null texture applies nothing, but the job is still marked finished.
        /// </summary>
        private void GetTexture_callback(RalraDor.Metaverse.FakeUnity.Texture2D tex)
        {
            try
            {
                if (tex != null)
                {
                    // For a 360 texture, the child node "./Sphere360Mesh" of the holder's Node3D
                    // gets a new unshaded material carrying the texture. The other renderers of
                    // the object are left unchanged.
                    if (_is360Texture)
                    {
                        // Sphere mesh for 360
                        var sphereMesh = _objHolderGO.Node3D.GetNode<MeshInstance3D>("./Sphere360Mesh");
                        // shininess causes weird shadows and reduce lightning on it
                        StandardMaterial3D material = new StandardMaterial3D();
                        material.AlbedoTexture = tex.GetGodotTexture2D();
                        material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                        sphereMesh.MaterialOverride = material;
                    }
                    else
                    {
                        // skinned mesh renderer compatibility
                        var meshRenderers = _objHolderGO.GetComponentsInChildren<MeshRenderer>();
                        foreach (var meshRenderer in meshRenderers )
                        {
                            if (!_isNormalTexture)
                            {
                                meshRenderer.SetBaseTexture(tex);
                            }
                            else
                            {
                                meshRenderer.SetBumpTexture(tex);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception catched in GetTexture_callback {0}\n{1}", e.Message, e.StackTrace);
            }

            // This line runs after success, a null texture or a caught exception. That releases
            // the runner, which holds this job as pending until it reports finished.
            _isFinished = true;
        }

    }
}
