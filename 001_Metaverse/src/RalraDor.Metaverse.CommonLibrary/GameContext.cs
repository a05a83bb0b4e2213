/*
 * Per-session context tying together configuration, user data, the network client, the Bullet
 * physics world and the prefab factory. Construction with autoLoad loads the configuration and
 * user profile, then connects. SetBPhysicsWorldAndInstanciatePrefabFactory must be called before
 * the physics, cache and prefab members and before Dispose, since they use the world and factory
 * it sets. Update pumps network I/O, and InstanciateFromPrefab is handed to the prefab factory as
 * its way to turn Godot scenes into GameObjects.
 */
using System;
using System.Threading;

using RalraDor.Network.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary.Serializable;
using BulletSharp;
using Godot;
using System.IO;
using System.Collections.Generic;


namespace RalraDor.Metaverse.CommonLibrary
{
    public sealed class GameContext
    {
        
        public Configuration Configuration;
        
        public UserInfo UserInfo;
        
        private PrefabFactoryXML _prefabFactory; 
        
        private PrefabFactoryCache _prefabFactoryCache;
        
        
        public NetworkClient NetworkClient;
        
        public int AuthoritativeUserId = 0;

        
        public Random RandomGenerator;
        
        /// <summary>
        /// With autoLoad false, Configuration, UserInfo and NetworkClient stay null until Reset is
        /// called.
        /// </summary>
        public GameContext(bool autoLoad = true)
        {
            RandomGenerator = new Random();

            
            if (autoLoad)
                LoadUserProfileAndConnectToServer();
        }

        public void ClearTransientCaches()
        {
            _prefabFactoryCache.ClearTransientCaches();
        }

        private BPhysicsWorld _BPhysicsWorld;

        
        public CollisionWorld CollisionWorld { get { return _BPhysicsWorld.world; } }
        public BPhysicsWorld BPhysicsWorld { get { return _BPhysicsWorld; } }

        
        /// <summary>
        /// Each call replaces the physics world and creates a fresh cache. A supplied factory is
        /// used as given and is not handed the new cache, though GetPrefabFactoryCache still
        /// returns the new one.
        /// </summary>
        public void SetBPhysicsWorldAndInstanciatePrefabFactory(BPhysicsWorld bPhysicsWorld, PrefabFactoryXML prefabFactoryInstance = null)
        {
            _BPhysicsWorld = bPhysicsWorld;
            _prefabFactoryCache = new PrefabFactoryCache();

            _prefabFactory = prefabFactoryInstance ?? new PrefabFactoryXML(InstanciateFromPrefab, bPhysicsWorld, _prefabFactoryCache);
        }

        public void PausePhysics()
        {
            _BPhysicsWorld.lateUpdateHelper.SetPaused(true);
        }

        public void UnPausePhysics()
        {
            _BPhysicsWorld.lateUpdateHelper.SetPaused(false);
        }

        
        public PrefabFactoryXML GetPrefabFactoryXml()
        {
            return _prefabFactory;
        }

        
        public PrefabFactoryCache GetPrefabFactoryCache()
        {
            return _prefabFactoryCache;
        }

        
        /// <summary>
        /// Disposes the current client, then reloads configuration and user data from scratch and
        /// reconnects, so edits to the custom config file take effect.
        /// </summary>
        public void Reset()
        {
            this.NetworkClient?.Dispose();
            LoadUserProfileAndConnectToServer();
        }

        /// <summary>
        /// Order matters: the configuration and the user ID must exist before ConnectToServer
        /// passes them to the new client.
        /// </summary>
        private void LoadUserProfileAndConnectToServer()
        {
            this.Configuration = new Configuration();
            this.Configuration.TryLoadCustomConfig();
            this.UserInfo = new UserInfo();
            this.UserInfo.LoadUserData();
            this.UserInfo.LoadUserSettings();
            ConnectToServer();
        }

        
        public void Dispose()
        {
            this.NetworkClient?.Dispose();
            GetPrefabFactoryXml().StopDownloaderThread();
            Thread.Sleep(350);
            Logger.FlushAndStop();
        }

        private void ConnectToServer()
        {
            // If creating the client throws, the error is logged and NetworkClient keeps its
            // previous value, which is null on first load. Update's null-conditional call then
            // does nothing.
            try
            {
                this.NetworkClient = new NetworkClientEnhanced(this.UserInfo.GetUserId(), this.Configuration);
            } catch (Exception e)
            {
                Logger.Error("Exception reading tcp message: {0}\n{1}", e.Message, e.StackTrace);
            }
        }

        
        public void Update()
        {
            this.NetworkClient?.ProcessQueuedIO();
        }
        
        
        public GameObject InstanciateFromPrefab(string prefabPath, Transform parent)
        {
            Node3D prefabInstance;
            try
            {
                PackedScene scene = (PackedScene)GD.Load($"res://Resources/{prefabPath}.tscn");
                prefabInstance = (Node3D)scene.Instantiate();
            }
            catch
            {
                Logger.Error("The resource '{0}' was not found, an empty object is generated instead of it", prefabPath);
                prefabInstance = new Node3D();
            }
            GameObject gameObject = new GameObject();
            gameObject.BuildFromGodotNode3D(gameObject, prefabInstance);
            // parent must not be null, since its transform is read here.
            gameObject.transform.parent = parent.transform;

            return gameObject;
        }

        public GameObject InstanciateFromXmlStreamReader(string sourceUrl, StreamReader sr, Transform parent, List<string> scripts,
            List<string> errors, Dictionary<string, string> sceneParameters, out string gamePanelHTMLContent, out string telepresenceRoomName, bool instanciatePrefabUsingNativeMethod = false)
        {
            return _prefabFactory.InstanciateFromXMLStream(sourceUrl, sr, parent, scripts, errors, sceneParameters, out gamePanelHTMLContent, out telepresenceRoomName, instanciatePrefabUsingNativeMethod);
        }

        
        public void DestroyGameObject(GameObject gameObject)
        {
            // Reactor behaviours receive OnDestroyByReactor before the object is detached from its
            // parent.
            List<IEngineReactorBehaviour> reactors = gameObject.GetComponentsInChildren<IEngineReactorBehaviour>();
            foreach (IEngineReactorBehaviour r in reactors)
                r.OnDestroyByReactor();

            // Detaches in both directions: clears the child's parent and removes it from the
            // parent's children list.
            if (gameObject.transform.parent != null)
            {
                Transform parent = gameObject.transform.parent;
                gameObject.transform.parent = null;
                parent.ChildrenTransforms.Remove(gameObject.transform);
            }

            // QueueFree defers freeing the Godot node. The IsInstanceValid check skips nodes that
            // were already freed.
            if (gameObject.Node3D != null && GodotObject.IsInstanceValid(gameObject.Node3D))
                gameObject.Node3D.QueueFree();
        }
    }
}
