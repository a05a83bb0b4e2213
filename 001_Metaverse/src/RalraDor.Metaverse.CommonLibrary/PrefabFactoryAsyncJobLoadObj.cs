/*
 * Job that fetches an OBJ file, builds its meshes under a holder game object, and configures that
 * object. RunEffective downloads the text synchronously through the downloader and parses it with
 * OBJLoader into _objHolderGO. It then parents the holder under _ownerGO and applies name,
 * position and scale. Next it sets the albedo colour or opacity on every MeshRenderer, and, when
 * AutoPhysicsBuilder produces boxes, adds a compound shape and a rigid body. The rotation is
 * applied last. Run either finishes the work or fails, and both outcomes set _isFinished, so the
 * runner never has to wait on this job after Run returns.
 */
using System;
using System.Text;
using static RalraDor.Metaverse.FakeUnity.Godot.EntityCommonGodot.Extensions;
using static RalraDor.Metaverse.FakeUnity.Extensions.VectorExtensions;
using RalraDor.Metaverse.FakeUnity.EntityComponent3D;
using RalraDor.Metaverse.FakeUnity;
using Dummiesman;
using System.IO;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using BulletSharp;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PrefabFactoryAsyncJobLoadObj : IPrefabFactoryAsyncJob
    {
        /// <summary>
        /// Set to true at the end of RunEffective, or in Run's catch block after a failure.
        /// </summary>
        private bool _isFinished;

        private AutoPhysicsBuilder _autoPhysicsBuilder;
        private string _importSource;
        private string _sourceUrl;
        private string _albedoColor;
        private bool _willReceiveTexture;
        private string _opacity;
        private bool _affectedByLight;
        private string _gameObjectName;
        private GameObject _objHolderGO;
        private GameObject _ownerGO;
        private Vector3 _scale;
        private Vector3 _position;
        private Vector3 _rotation;
        private Quaternion _rotationQ;
        private string _rigidBodyTypeString;
        private string _rigidBodyMassString;
        private string _collisionTriggerString;
        private BPhysicsWorld _physicWorld;
        private bool _isSceneRoot;

        public PrefabFactoryAsyncJobLoadObj(AutoPhysicsBuilder autoPhysicsBuilder, string importSource, string sourceUrl, string albedoColor,
            bool willReceiveTexture, string opacity, bool affectedByLight, string gameObjectName, GameObject objHolderGO, GameObject ownerGO, Vector3 position,
            Vector3 scale, Vector3 rotation, Quaternion rotationQ, string rigidBodyTypeString, string rigidBodyMassString, string collisionTriggerString,
            BPhysicsWorld physicWorld, bool isSceneRoot)
        {
            _autoPhysicsBuilder = autoPhysicsBuilder;
            _importSource = importSource;
            _sourceUrl = sourceUrl;
            _albedoColor = albedoColor;
            _willReceiveTexture = willReceiveTexture;
            _opacity = opacity;
            _affectedByLight = affectedByLight;
            _gameObjectName = gameObjectName;
            _objHolderGO = objHolderGO;
            _ownerGO = ownerGO;
            _position = position;
            _scale = scale;
            _rotation = rotation;
            _rotationQ = rotationQ;
            _rigidBodyTypeString = rigidBodyTypeString;
            _rigidBodyMassString = rigidBodyMassString;
            _collisionTriggerString = collisionTriggerString;
            _physicWorld = physicWorld;
            _isSceneRoot = isSceneRoot;

            _isFinished = false;
        }

        /// <summary>
        /// Marking the job finished on failure matters to PrefabFactoryAsyncJobsRunner. It holds an
        /// unfinished job as pending and processes nothing else until that job reports finished.
        /// </summary>
        public void Run(PrefabFactoryDownloader downloader, PrefabFactoryCache cache)
        {
            try
            {
                RunEffective(downloader, cache);
            }
            catch (Exception e)
            {
                Logger.Error("Exception while async loading of an OBJ file: {0}\n{1}", e.Message, e.StackTrace);
                _isFinished = true;
            }    
        }

        public bool IsFinished()
        {
            return _isFinished;
        }

        private void RunEffective(PrefabFactoryDownloader downloader, PrefabFactoryCache cache)
        {
            byte[] fileData = null;
            string absoluteUrl = PathBuilder.GetAbsoluteUrl(_importSource, _sourceUrl);

            string strFileContent = null;
            strFileContent = downloader.SyncLoadResourceFromURL(absoluteUrl);
            // The downloaded text is turned into UTF-8 bytes and then fed to OBJLoader through a
            // MemoryStream.
            fileData = System.Text.Encoding.UTF8.GetBytes(strFileContent);
            strFileContent = null;

            if (fileData != null)
            {
                string content = System.Text.Encoding.UTF8.GetString(fileData);

                using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)))
                {
                    // For a scene root, the holder's current world transform is captured into the
                    // fields, and the holder is then reset to zero position and identity rotation
                    // before loading. After parenting, those values are reapplied as the local
                    // transform. If the captured Euler angles are all zero, the rotation applied
                    // later falls back to _rotationQ.
                    if (_isSceneRoot)
                    {
                        // That is because we set 0.0.0 as original position and we want the objects position to be relative to
                        // that position, not the absolute world in DET project scene.
                        // Also objects coud be defined from editor relative to root, not world.
                        _gameObjectName = _objHolderGO.name;
                        _position = _objHolderGO.transform.position;
                        _rotation = _objHolderGO.transform.rotation.eulerAngles;
                        _scale = _objHolderGO.transform.localScale;
                        _objHolderGO.transform.rotation = Quaternion.identity;
                        _objHolderGO.transform.position = Vector3.zero;
                    }

                    OBJLoader loader = new OBJLoader();
                    
                    loader.Load(stream, _objHolderGO, _affectedByLight);
                    // Position and scale are set after parenting, so they are local to _ownerGO,
                    // not world values.
                    _objHolderGO.transform.parent = _ownerGO.transform;
                    _objHolderGO.name = _gameObjectName;
                    _objHolderGO.transform.localPosition = _position;
                    _objHolderGO.transform.localScale = _scale;

                    // Before we setup the texture, we need to change all materials to the correct color
                    // when textured = false
                    float newAlbedoRed = 1.0f;
                    float newAlbedoGreen = 1.0f;
                    float newAlbedoBlue = 1.0f;
                    float currentOpacity = 1.0f;

                    // The colour string is split on whitespace and parsed with the invariant
                    // culture, so "0.5 0.2 1" gives red 0.5, green 0.2 and blue 1 in any locale.
                    // Fewer than three tokens throws, which Run logs. Without a colour or opacity
                    // string, each channel and the alpha stay at 1.
                    if (!string.IsNullOrEmpty(_albedoColor))
                    {
                        var split = _albedoColor.Split();
                        newAlbedoRed = float.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture);
                        newAlbedoGreen = float.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture);
                        newAlbedoBlue = float.Parse(split[2], System.Globalization.CultureInfo.InvariantCulture);
                    }
                    if (!string.IsNullOrEmpty(_opacity))
                        currentOpacity = float.Parse(_opacity, System.Globalization.CultureInfo.InvariantCulture);
                        
                    // Untextured objects get the full RGBA colour on every renderer. Textured
                    // objects only get their opacity changed, and only when it is below 0.99, so a
                    // value of 0.995 leaves their materials untouched.
                    if (!_willReceiveTexture)
                    {
                        var meshRenderers = _objHolderGO.GetComponentsInChildren<MeshRenderer>();
                        foreach (var meshRenderer in meshRenderers)
                        {
                            Godot.Color color = new Godot.Color(newAlbedoRed, newAlbedoGreen, newAlbedoBlue, currentOpacity);
                            meshRenderer.SetAlbedoColor(color);
                        }
                    }
                    else if (currentOpacity < 0.99)
                    {
                        var meshRenderers = _objHolderGO.GetComponentsInChildren<MeshRenderer>();
                        foreach (var meshRenderer in meshRenderers)
                        {
                            meshRenderer.SetOpacity(currentOpacity);
                        }
                    }

                    // Physics is added only when GenerateBoxesFromImportedObj reports true for the
                    // loaded object.
                    if (_autoPhysicsBuilder.GenerateBoxesFromImportedObj(_objHolderGO))
                    {
                        // Add a compound Shape, and then add "super" Box Shapes as children
                        BCompoundShape compoundShape = _objHolderGO.AddComponent<BCompoundShape>();
                        compoundShape.PostBuildCompoundShape();

                        BRigidBody rigidbody = _objHolderGO.AddComponent<BRigidBody>();
                        rigidbody.collisionFlags = BulletSharp.CollisionFlags.StaticObject;
                        // The object starts as static, so any type string other than "kinematic"
                        // or "dynamic" stays static. "dynamic" clears the flags.
                        if (_rigidBodyTypeString == "kinematic")
                            rigidbody.collisionFlags = BulletSharp.CollisionFlags.KinematicObject;
                        else if (_rigidBodyTypeString == "static")
                            rigidbody.collisionFlags = BulletSharp.CollisionFlags.StaticObject;
                        else if (_rigidBodyTypeString == "dynamic")
                            rigidbody.collisionFlags = BulletSharp.CollisionFlags.None;
                        PrefabFactoryXML.SetRigidBodyDefault(rigidbody);
                            
                        // Rigidbody mass
                        if (!string.IsNullOrEmpty(_rigidBodyMassString))
                            rigidbody.mass = float.Parse(_rigidBodyMassString, System.Globalization.CultureInfo.InvariantCulture);
                        else
                            rigidbody.mass = 0f;

                        // The trigger enabler is added only for the exact, case-sensitive string
                        // "true". Without a mass string, the mass is set to 0.
                        if (!string.IsNullOrEmpty(_collisionTriggerString) && _collisionTriggerString == "true")
                        {
                            _objHolderGO.AddComponent<CollisionsEventsEnabler>();
                        }

                        // The physics world is assigned only after flags, mass and the optional
                        // trigger component are in place.
                        rigidbody.world = _physicWorld;
                    }

                    // Non-zero Euler angles take precedence. The quaternion is used only when all
                    // three angles are exactly zero.
                    if (_rotation != Vector3.zero)
                        _objHolderGO.transform.localRotation = Quaternion.Euler(_rotation);
                    else
                        _objHolderGO.transform.localRotation = _rotationQ;
                }
            }
            else
            {
                throw new Exception(string.Format("Cannot create an object based on the import suorce {0}. See errors above.", absoluteUrl));
            }

            _isFinished = true;
        }

    }
}
