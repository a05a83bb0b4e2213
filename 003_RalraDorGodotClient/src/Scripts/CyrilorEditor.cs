/*
 * Starts a Godot 3D scene that runs the RalraDor interpreter scenery and the live editor UI. In
 * _Ready, CyrilorEditor picks an INI file from the executable name and reads app settings through
 * ConfigExtenstions. It then wraps fixed scene-tree nodes as GameObjects parented under a
 * CyrilorRootGameObject, attaches physics, scenery and screen components, configures LiveEditorUI
 * and starts an EngineReactor over the root. Each frame, _Process forwards to the scenery, and a
 * window close request stops the reactor and flushes the logger; both use fields that _Ready
 * assigns. CyrilorTriangleMesh separately offers nearest-hit ray casting over a flat vertex list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using System.IO;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.CommonLibrary.CyrilorGames.Interpreter;
using RalraDor.Network.CommonLibrary;
using Microsoft.Extensions.Configuration;
using WebViewOverlayContainer = Godot.WebViewOverlayContainer;
using Vector3 = Godot.Vector3;

/// <summary>
/// Typed configuration lookups that never throw: any failure is logged and turned into default(T).
/// </summary>
public static class ConfigExtenstions
{
    /// <summary>
    /// Get a configuration value
    /// </summary>
    /// <typeparam name="T">Type the value should be cast to</typeparam>
    /// <param name="Configuration">Configuration</param>
    /// <param name="configSection">Section in configuration file</param>
    /// <param name="keyName">Key to get value from</param>
    /// <returns>Value</returns>
    public static T GetValue<T>(this IConfiguration Configuration, string configSection, string keyName)
    {
        // The catch covers a missing key and a failed conversion alike, so a present but
        // unconvertible value such as "abc" read as int also logs "Cannot find" and returns 0.
        try
        {
            // With the INI provider, sections become colon-prefixed keys, so ("appSettings",
            // "ChromosBaseUrl") reads key ChromosBaseUrl under section [appSettings].
            var val = Configuration[$"{configSection}:{keyName}"];
            if (val == null) throw new Exception("A configuration key returned a null value, maybe it was missing or its value was intentionnaly left empty");
            // Convert.ChangeType parses the stored string into T; for T = string the value comes
            // back unchanged.
            return (T)Convert.ChangeType(val, typeof(T));
        }
        catch
        {
            Console.WriteLine($"Cannot find the configuration item {configSection}:{keyName}, falling back to a null or default value");  
            // For string and other reference types this is null, for numeric types zero, so
            // callers must handle an absent setting themselves.
            return default(T);
        }
    }
    /// <summary>
    /// Get a configuration value
    /// </summary>
    /// <typeparam name="T">Type the value should be cast to</typeparam>
    /// <param name="Configuration">Configuration</param>
    /// <param name="configSection">Section in configuration file</param>
    /// <param name="configSubSection">Section in configuration file</param>
    /// <param name="keyName">Key to get value from</param>
    /// <returns>Value</returns>
    private static T GetValue<T>(this IConfiguration Configuration, string configSection, string configSubSection, string keyName)
    {
        // Same behaviour as the two-part overload, but with one more key level, e.g.
        // "section:sub:key".
        try
        {
            var val = Configuration[$"{configSection}:{configSubSection}:{keyName}"];
            if (val == null) throw new Exception("A configuration key returned a null value, maybe it was missing or its value was intentionnaly left empty");
            return (T)Convert.ChangeType(val, typeof(T));
        }
        catch
        {
            Console.WriteLine($"Cannot find the configuration item {configSection}:{configSubSection}:{keyName}, falling back to a null or default value");
            return default(T);
        }
    }
}

/// <summary>
/// Root GameObject handed to EngineReactor; it implements the reactor's root interface on top of
/// the GameObject hierarchy.
/// </summary>
public class CyrilorRootGameObject : GameObject, IEngineReactorRootGameObject
{
    public CyrilorRootGameObject() : base()
    {

    }

    public void InjectCommand(string command)
    {
        try
        {
            Logger.Warning("CyrilorRootGameObject should inject command: {0}", command);
        }
        catch (Exception e)
        {
            Logger.Warning("The message {0} was not injected ! {1}\n{2}", command, e.Message, e.StackTrace);
        }
    }

    /// <summary>
    /// Explicit interface implementation that delegates straight to the inherited GameObject
    /// search.
    /// </summary>
    List<T> IEngineReactorRootGameObject.GetComponentsInChildren<T>()
    {
        return base.GetComponentsInChildren<T>();
    }
}

/// <summary>
/// Triangle soup for ray picking: each consecutive triple of vertices in TriangleFaces is one face.
/// </summary>
internal class CyrilorTriangleMesh
{
    /// <summary>
    /// Length must be a multiple of three; otherwise the i + 1 or i + 2 read in IntersectRay goes
    /// past the end of the array.
    /// </summary>
    private Vector3[] _triangleFaces;

    public Vector3[] TriangleFaces => _triangleFaces;

    public CyrilorTriangleMesh(Vector3[] triangleFaces)
    {
        _triangleFaces = triangleFaces;
    }

    /// <summary>
    /// Tests every face and keeps the closest hit. The result is true if any face is hit, with
    /// collisionPoint and collisionDistance describing the nearest one. Example: hits at distances
    /// 7 and 3 leave distance 3 and its point.
    /// </summary>
    public bool IntersectRay(Vector3 rayFrom, Vector3 rayDir, out Vector3 collisionPoint, out float collisionDistance)
    {
        collisionPoint = new Vector3();
        // Starting at float.MaxValue makes the first hit always win the comparison. With no hit,
        // the outputs stay at the zero vector and MaxValue.
        collisionDistance = float.MaxValue;
        bool hitInATriangleFace = false;

        for (int i = 0; i < _triangleFaces.Length; i = i + 3)
        {
            Vector3 curCollisionPoint;
            float curCollisionDistance;

            bool res = FaceIntersectRay(_triangleFaces[i], _triangleFaces[i + 1], _triangleFaces[i + 2],
                                        rayFrom, rayDir,
                                        out curCollisionPoint, out curCollisionDistance
                                        );

            if (res)
            {
                hitInATriangleFace = true;
                if (res && curCollisionDistance < collisionDistance)
                {
                    collisionPoint = curCollisionPoint;
                    collisionDistance = curCollisionDistance;
                }
            }
        }
        return hitInATriangleFace;
    }

    private bool FaceIntersectRay(Vector3 vert0, Vector3 vert1, Vector3 vert2,
                                 Vector3 rayFrom, Vector3 rayDir,
                                 out Vector3 collisionPoint, out float collisionDistance)
    {
        collisionPoint = new Vector3();
        // Godot returns a Variant holding the Vector3 intersection point, or a null Variant when
        // the ray misses the triangle.
        Variant hit = Geometry3D.RayIntersectsTriangle(rayFrom, rayDir, vert0, vert1, vert2);
        if (hit.Obj != null)
        {
            collisionPoint = (Vector3)hit.Obj;
            // Distance is measured to the actual hit point, so it does not depend on the length of
            // rayDir. Example: from (0,0,0) to a hit at (0,0,-5) gives 5.
            collisionDistance = collisionPoint.DistanceTo(rayFrom);
            return true;
        }
        collisionDistance = float.MaxValue;
        return false;
    }
}

[global::Godot.ScriptPathAttribute("res://Scripts/CyrilorEditor.cs")]
public partial class CyrilorEditor : Node3D
{
    /// <summary>
    /// Static, so it is shared by all instances and replaced each time an instance runs _Ready.
    /// </summary>
    private static global::Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private GameContext _gameContextInstance;
    private LocalPlayerController _localPlayerController;
    private CyrilorRootGameObject _cyrilorRootGameObject;
    private GameObject _interpreterSceneryGO;
    private InterpreterScenery _interpreterScenery;
    private GameObject _dynamicObjectsContainerGO;
    public EngineReactorPhysicsWorld PhysicsWorld;
    public EngineReactor _engineReactor;
    /// <summary>
    /// Builds everything in dependency order: configuration, the GameObject tree, physics, the
    /// prefab factory, UI, scenery and finally the reactor.
    /// </summary>
    public override void _Ready()
    {
        try
        {
            // Engine.GetVersionInfo returns a dictionary whose "string" entry is the
            // human-readable Godot version.
            string versionString = (string)Engine.GetVersionInfo()["string"];
            Logger.Info("RalraDor libraries in Godot version {0}", versionString);
            string defaultConfigFilename = Path.Join(GetCurrentRunningPath(), "appsettings.ini");
            string executableSuffix = string.Empty;
            // Keeps only the final '/'-separated segment of the path as the executable name.
            string[] splittedExecName = OS.GetExecutablePath().Split('/');
            string executableName = splittedExecName[splittedExecName.Length - 1];

            // Matching ignores case and each later check overwrites the earlier result.
            // "Client_Local-8092.exe" does not end with "_local.exe", so only the last check
            // matches and appsettings_local-8092.ini is used. Any other name keeps
            // appsettings.ini.
            if (executableName.ToLower().EndsWith("_beta.exe")) executableSuffix = "beta";
            else if (executableName.ToLower().EndsWith("_beta-int.exe")) executableSuffix = "beta-int";
            if (executableName.ToLower().EndsWith("_local.exe")) executableSuffix = "local";
            if (executableName.ToLower().EndsWith("_local-8092.exe")) executableSuffix = "local-8092";
            if (executableSuffix != string.Empty)
            {
                Logger.Info("Found the suffix '{0}' in the executable name will load the config file accordingly", executableSuffix);
                defaultConfigFilename = Path.Join(GetCurrentRunningPath(), $"appsettings_{executableSuffix}.ini");
            }

            Logger.Info("Loading config file from {0}", defaultConfigFilename);

            // Because optional is true, a missing file gives an empty configuration, and every
            // setting below then reads as null.
            _configuration = new global::Microsoft.Extensions.Configuration.ConfigurationBuilder()
                             .AddIniFile(defaultConfigFilename, optional: true, reloadOnChange: true)
                             .Build();

            string JSEngineScreenLibrariesBasePath = _configuration.GetValue<string>("appSettings", "JSEngineScreenLibrariesBasePath");
            string ChromosBaseUrl = _configuration.GetValue<string>("appSettings", "ChromosBaseUrl");
            string ChaosBaseUrl = _configuration.GetValue<string>("appSettings", "ChaosBaseUrl");
            string ChromosBinaryVersion = _configuration.GetValue<string>("appSettings", "ChromosBinaryVersion");
            string PanneauBasPageName = _configuration.GetValue<string>("appSettings", "PanneauBasPageName");
            string PanneauDroitePageName = _configuration.GetValue<string>("appSettings", "PanneauDroitePageName");
            string TopBarPageName = _configuration.GetValue<string>("appSettings", "TopBarPageName");
            string LoginPageName = _configuration.GetValue<string>("appSettings", "LoginPageName");

            // Caps rendering at 24 frames per second, which also limits how often _Process drives
            // the scenery.
            Engine.MaxFps = 24;
            _gameContextInstance = new GameContext(false);
            _gameContextInstance.Configuration = new RalraDor.Metaverse.CommonLibrary.Configuration();
            _gameContextInstance.Configuration.JSEngineLibrariesBasePath = JSEngineScreenLibrariesBasePath;

            _cyrilorRootGameObject = new CyrilorRootGameObject();
            Node3D realWorldNode = GetNode<Node3D>("/root/Node3D/SubViewportContainer/SubViewport/MasterSceneryNode");
            // Each wrapper below is built from a fixed node path and then parented to mirror the
            // Godot tree: root, then InterpreterSceneryView, then the containers and
            // JSEngineScreen, then its collider.
            _cyrilorRootGameObject.BuildFromGodotNode3D(_cyrilorRootGameObject, realWorldNode);

            _interpreterSceneryGO = new GameObject();
            Node3D interpreterSceneryView = GetNode<Node3D>("/root/Node3D/SubViewportContainer/SubViewport/MasterSceneryNode/InterpreterSceneryView");
            _interpreterSceneryGO.BuildFromGodotNode3D(_interpreterSceneryGO, interpreterSceneryView);
            _interpreterSceneryGO.transform.parent = _cyrilorRootGameObject.transform;

            _dynamicObjectsContainerGO = new GameObject();
            Node3D dynamicObjectsContainer = GetNode<Node3D>("/root/Node3D/SubViewportContainer/SubViewport/MasterSceneryNode/InterpreterSceneryView/DynamicObjectsContainer");
            _dynamicObjectsContainerGO.BuildFromGodotNode3D(_dynamicObjectsContainerGO, dynamicObjectsContainer);
            _dynamicObjectsContainerGO.name = "DynamicObjectsContainer";
            _dynamicObjectsContainerGO.transform.parent = _interpreterSceneryGO.transform;

            var remotePlayersContainerGO = new GameObject();
            Node3D remotePlayersContainer = GetNode<Node3D>("/root/Node3D/SubViewportContainer/SubViewport/MasterSceneryNode/InterpreterSceneryView/_remotePlayersContainer");
            remotePlayersContainerGO.BuildFromGodotNode3D(remotePlayersContainerGO, remotePlayersContainer);
            remotePlayersContainerGO.name = "_remotePlayersContainer";
            remotePlayersContainerGO.transform.parent = _interpreterSceneryGO.transform;

            var simulatedPlayersContainerGO = new GameObject();
            Node3D simulatedPlayersContainer = GetNode<Node3D>("/root/Node3D/SubViewportContainer/SubViewport/MasterSceneryNode/InterpreterSceneryView/_simulatedPlayersContainer");
            simulatedPlayersContainerGO.BuildFromGodotNode3D(simulatedPlayersContainerGO, simulatedPlayersContainer);
            simulatedPlayersContainerGO.name = "_simulatedPlayersContainer";
            simulatedPlayersContainerGO.transform.parent = _interpreterSceneryGO.transform;

            var jsEngineScreenGO = new GameObject();
            Node3D jsEngineScreen = GetNode<Node3D>("/root/Node3D/SubViewportContainer/SubViewport/MasterSceneryNode/InterpreterSceneryView/JSEngineScreen");
            jsEngineScreenGO.BuildFromGodotNode3D(jsEngineScreenGO, jsEngineScreen);

            jsEngineScreenGO.name = "JSEngineScreen";
            jsEngineScreenGO.AddComponent<JSEngineScreen>();
            jsEngineScreenGO.transform.parent = _interpreterSceneryGO.transform;

            var jsEngineScreenColliderGO = new GameObject();
            Node3D jsEngineScreenCollider = GetNode<Node3D>("/root/Node3D/SubViewportContainer/SubViewport/MasterSceneryNode/InterpreterSceneryView/JSEngineScreen/JSEngineScreenCollider");
            jsEngineScreenColliderGO.BuildFromGodotNode3D(jsEngineScreenColliderGO, jsEngineScreenCollider);
            jsEngineScreenColliderGO.name = "JSEngineScreenCollider";
            jsEngineScreenColliderGO.AddComponent<TouchableCanvasWebViewController>();
            jsEngineScreenColliderGO.transform.parent = jsEngineScreenGO.transform;

            PhysicsWorld = _interpreterSceneryGO.AddComponent<EngineReactorPhysicsWorld>();
            PhysicsWorld.Initialize(_interpreterSceneryGO);
            PhysicsWorld.enabled = true;
            PhysicsWorld.PhysicWorld.enabled = true;

            // A default factory is passed in, and the prefab factory and its cache are read back
            // from the context right after.
            _gameContextInstance.SetBPhysicsWorldAndInstanciatePrefabFactory(PhysicsWorld.PhysicWorld, default(PrefabFactoryXML));
            PrefabFactoryXML prefabFactoryXml = _gameContextInstance.GetPrefabFactoryXml();
            PrefabFactoryCache prefabFactoryCache = _gameContextInstance.GetPrefabFactoryCache();

            // The UI gets the factories and the settings before ShowLoginPage. Any setting missing
            // from the INI arrives here as null.
            LiveEditorUI liveEditorUI = GetNode<LiveEditorUI>("/root/Node3D/LiveEditorGuiNode");

            liveEditorUI.SetPrefabFactoryAndPrefabFactoryCache(prefabFactoryXml, prefabFactoryCache);
            liveEditorUI.SetChromosBinaryVersion(ChromosBinaryVersion);
            liveEditorUI.SetChromosBaseUrl(ChromosBaseUrl);
            liveEditorUI.SetChaosBaseUrl(ChaosBaseUrl);
            liveEditorUI.SetTopBarPageName(TopBarPageName);
            liveEditorUI.SetLoginPageName(LoginPageName);
            liveEditorUI.SetPanneauBasPageName(PanneauBasPageName);
            liveEditorUI.SetPanneauDroitePageName(PanneauDroitePageName);
            liveEditorUI.ShowLoginPage();

            // Standalone mode is set before InitializeAll, which receives the context and player
            // controller built above.
            _interpreterScenery = _interpreterSceneryGO.AddComponent<InterpreterScenery>();
            _interpreterScenery.SetIsOperationStandalone(true);

            _localPlayerController = new LocalPlayerController(_gameContextInstance, null, true);

            _interpreterScenery.InitializeAll(_gameContextInstance, _localPlayerController, _interpreterSceneryGO);

            // The reactor's messages go to Logger as format strings, so braces are doubled.
            // Example: "a{b}" becomes "a{{b}}" and is logged as "a{b}".
            _engineReactor = new EngineReactor(_cyrilorRootGameObject, (message) => { Logger.Warning(message.Replace("{", "{{").Replace("}", "}}")); }, false);
            _engineReactor.ShowTimingWarning = false;
            _engineReactor.ShowTimingDebug = false;
            _engineReactor.KillAfter1Seconds = false;
            _engineReactor.DisableSkipFrame = false;

            // The reactor is unpaused before Start so it runs from its first cycle.
            _engineReactor.IsPaused = false;
            _engineReactor.Start();
        }
        catch (Exception e)
        {
            // Logs the failure and rethrows, so the error still reaches Godot; fields after the
            // failing step keep their previous values.
            Logger.Error("A fatal exception happened: {0}\n{1}", e.Message, e.StackTrace);
            throw;
        }
    }

    private String GetCurrentRunningPath()
    {
        var path = "";
        if (OS.HasFeature("editor"))
        {
            // The path is the one when using the godot editor
            path = ProjectSettings.GlobalizePath("res://");
        }
        else
        {
            // Fallback to the directory of the executable
            path = OS.GetExecutablePath().GetBaseDir();
        }
        return path;
    }


    public override void _Process(double delta)
    {
        // Per-frame driving of the interpreter scenery comes only from this call.
        _interpreterScenery.OnUpdateByGodot();
    }

    public override void _Notification(int what)
    {
        // Base handling runs first, then shutdown reacts only to a window close request.
        base._Notification(what);
        if (what == NotificationWmCloseRequest)
        {
            Logger.Info("Application is closing");
            // The reactor is stopped before the logger is flushed, so messages logged while
            // stopping are still written.
            _engineReactor.Stop();
            Logger.FlushAndStop();
        }
    }
}

[global::Godot.ScriptPathAttribute("res://Scripts/FullScreenWebView.cs")]
public partial class FullScreenWebView : WebViewOverlayContainer
{
}
