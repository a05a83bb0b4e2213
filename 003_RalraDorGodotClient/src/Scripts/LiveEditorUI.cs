using RalraDor.Metaverse.CommonLibrary;
using Godot;
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using RalraDor.Network.CommonLibrary;
using System.Threading;

using Newtonsoft.Json;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.CommonLibrary.EditorUtility;

using Directory = System.IO.Directory;
using Vector3 = Godot.Vector3;
using Quaternion = RalraDor.Metaverse.FakeUnity.Quaternion;
using Logger = RalraDor.Network.CommonLibrary.Logger;

public partial class LiveEditorUI : Node, ILiveEditorUI
{
    private bool _physicsGizmoVisible = true;
    private bool _physicsEngineActive = false;
    //stockage de la version en clair de Chromos ou au moins le nom de son repertoire incluant cette version
    private string _chromosBinaryVersion;
    private bool _isReady = false;
    //liens vers les éléments de la scène
    private SubViewportContainer _subViewportContainer;
    private VSplitContainer _bottomPanelHeightVSplitContainer;
    private SubViewportContainer _viewportControls;
    private Button _transformTabButton;
    private Button _nodeTabButton;
    private VBoxContainer _transformInfoContainer;
    private VBoxContainer _nodeInfoContainer;
    private OptionButton _nodeTypeOptionButton;
    private VBoxContainer _nodeType3DObjectVBoxContainer;
    private TextEdit _meshTextEdit;
    private Button _meshSelectButton;
    private TextEdit _textureColorTextEdit;
    private Button _textureColorSelectButton;
    private TextEdit _textureNormalTextEdit;
    private Button _textureNormalSelectButton;
    private VBoxContainer _nodeTypeInheritedVBoxContainer;
    private TextEdit _inheritsTemplateTextEdit;
    private Button _inheritsTemplateSelectButton;
    private VBoxContainer _debugConsoleNodeContainer;
    private TextEdit _debugConsoleLogTextEdit;
    private LineEdit _debugConsoleCommandLineEdit;
    private ConcurrentQueue<Tuple<DateTime, int, RalraDor.Network.CommonLibrary.Logger.LoggerLevels, string>> _logsBuffer;
    //addresses des pages web qui serviront d'interface de changement
    private string _loginPageName;
    private string _panneauBasPageName;
    private string _panneauDroitePageName;
    private string _chromosBaseUrl;
    private TopBarWebView _topBarWebView;
    private string _topBarPageName;
    //liens vers les composants WebView
    private PanneauBasWebView _panneauBasWebView;
    private PanneauDroiteWebView _panneauDroiteWebView;
    private FullScreenWebView _chromosView;

    private GameObject _selectedGameObject;

    //addresses des ressources distantes
    private string _chaosBaseUrl;
    private int _selectedFileId = -1;
    private string _selectedFileUrl = "";

    Camera3D _camera3D = null;
    private Node3D _gizmo3D;

    private CyrilorSceneXmlFile _cyrilorSceneXmlFile;
    private PrefabFactoryCache _cache;
    private PrefabFactoryXML _prefabFactoryXML;

    /// <summary>
    /// Event triggered when a UI action is required from the WorldBuilder
    /// </summary>
    public event EventHandler<LiveEditorUIEventArgs> UIActionTriggered;
    /// <summary>
    /// Synchronization field to prevent event self-reception
    /// </summary>
    public bool EventIsBound { get; set; }

    /// <summary>
    /// Editor UI startup method
    /// <remarks>
    /// See : https://docs.godotengine.org/en/stable/getting_started/step_by_step/scripting_continued.html#doc-scripting-continued
    /// </remarks>
    /// </summary>
    public override void _Ready()
    {
        try
        {
            _logsBuffer = new ConcurrentQueue<Tuple<DateTime, int, RalraDor.Network.CommonLibrary.Logger.LoggerLevels, string>>();
            // Every Logger call from now on goes into this queue instead of being written
            // directly. The queue is concurrent because the logging action carries a thread id and
            // can run off the main thread. _Process drains it into the bottom console.
            RalraDor.Network.CommonLibrary.Logger.SetCustomLoggingAction((DateTime loggingDate,  int threadId, RalraDor.Network.CommonLibrary.Logger.LoggerLevels level,  string message) => _logsBuffer.Enqueue(new Tuple<DateTime, int, RalraDor.Network.CommonLibrary.Logger.LoggerLevels, string>(loggingDate, threadId, level, message)));

            _subViewportContainer = GetNode<SubViewportContainer>("/root/Node3D/SubViewportContainer");
            // The signal hands over the clicked ids joined in one string, plus the picking ray's
            // origin and direction.
            _subViewportContainer.Connect("objects_clicked", new Callable(this, nameof(SubViewportContainer_onObjectsClicked)));
            _camera3D = _subViewportContainer.GetNode<Camera3D>("./SubViewport/CameraPole/Camera3D");

            // On each window resize the content scale and all webview sizes are recomputed.
            GetTree().Root.SizeChanged += Window_SizeChanged;

            Node liveEditorGuiNode = GetNode("/root/Node3D/LiveEditorGuiNode");

            HSplitContainer rightPanelWidthHSplitContainer = liveEditorGuiNode.GetNode<HSplitContainer>("./EditorHBoxContainer/RightPanelWidthHSplitContainer");
            rightPanelWidthHSplitContainer.Dragged += (offset) => { RightPanelWidthHSplitContainer_Dragged(offset); };

            _bottomPanelHeightVSplitContainer = liveEditorGuiNode.GetNode<VSplitContainer>("./EditorHBoxContainer/RightPanelWidthHSplitContainer/BottomPanelHeightVSplitContainer");
            _bottomPanelHeightVSplitContainer.Dragged += (offset) => { BottomPanelHeightVSplitContainer_Dragged(offset); };

            //wire webviews and editor
            Node bottomPanelContainer = liveEditorGuiNode.GetNode<Node>("./EditorHBoxContainer/RightPanelWidthHSplitContainer/BottomPanelHeightVSplitContainer/BottomPanelContainer");
            _panneauBasWebView = bottomPanelContainer.GetNode<PanneauBasWebView>("./MarginContainer/PanelContainer/PanneauBasVBoxContainer");
            _panneauBasWebView.WebViewParsedMessageReceived += PanneauBasView_onWebViewParsedMessageReceived;

            Node objectsPanelContainer = liveEditorGuiNode.GetNode<Node>("./EditorHBoxContainer/RightPanelWidthHSplitContainer/RightPanelVSplitContainer/ObjectsPanelContainer");
            _panneauDroiteWebView = objectsPanelContainer.GetNode<PanneauDroiteWebView>("./MarginContainer/PanelContainer/PanneauDroiteHBoxContainer");
            _panneauDroiteWebView.WebViewParsedMessageReceived += PanneauDroiteView_onWebViewParsedMessageReceived;

            _chromosView = liveEditorGuiNode.GetNode<FullScreenWebView>("./FullScreenWebViewHBoxContainer");
            _chromosView.WebViewParsedMessageReceived += ChromosView_onWebViewParsedMessageReceived;

            _topBarWebView = liveEditorGuiNode.GetNode<TopBarWebView>("./TopHBoxContainer/PanelContainer/MarginContainer/TopBarHBoxContainer");
            _topBarWebView.WebViewParsedMessageReceived += TopBar_onWebViewParsedMessageReceived;

            //wire 3D viewport
            _viewportControls = GetNode<SubViewportContainer>("/root/Node3D/SubViewportContainer");

            // The gizmo is created here but stays out of the tree until a selection adds it as a
            // child of the selected node.
            InstanciateGizmo3D();

            //essaie de dimensionner la fenetre de maniere à avoir la meme taille
            //actuelle en "logical pixels" quelque soit le réglage d'echelle de l'ecran
            TryFixWindowInitialSize();
            //affiche le chromos view
            SetChromosViewVisibility(true);
            //resize toutes les webviews (notamment à cause d'un edge case sur macOS avec echelle 3)
            ResizeWebViews();
            // ShowLoginPage does nothing while _isReady is false, so the flag must be set first.
            _isReady = true;
            ShowLoginPage();
        }
        catch (Exception ex)
        {
            RalraDor.Network.CommonLibrary.Logger.Error("A fatal exception happened in LiveEditorUI._ready: {0}\n{1}", ex.Message, ex.StackTrace);
        }
    }

    /// <summary>
    /// Workaround pour un bug (coté Godot?) d'affichage des WebViews sur macOS
    /// qui semble principalement lié au rendu des pages ... mais aussi au démarrage de l'IHM
    /// ici on attend un Timer pour laisser l'IHM se stabiliser, puis on modifie brièvement la taille de la fenetre
    /// car le bug semble etre déclenché (aussi?) par des changements de dimension
    /// dans le viewport ou parmi les webviews
    /// </summary>
    public async void FixMacOSInvisibleWebViewAtStartup()
    {
        // Waits half a second so the interface can settle before the size is changed.
        await ToSignal(GetTree().CreateTimer(0.50), SceneTreeTimer.SignalName.Timeout);
        //pour la logique de ce fix see https://developer.apple.com/documentation/appkit/nswindow/2425704-invalidateshadow?language=objc
        var windowSize = GetViewport().GetWindow().Size;
        // Shrinking by one pixel and then restoring the size forces a resize pass without changing
        // the final window size.
        GetViewport().GetWindow().Size = new Vector2I(windowSize.X - 1, windowSize.Y - 1);
        GetViewport().GetWindow().Size = new Vector2I(windowSize.X, windowSize.Y);
    }

    public void SetPrefabFactoryAndPrefabFactoryCache(PrefabFactoryXML prefabFactory, PrefabFactoryCache cache)
    {
        _cache = cache;
        _prefabFactoryXML = prefabFactory;
    }

    #region Public Controller interface

    /// <summary>
    /// Sets the chromos binary version sent to the web pages
    /// Call this method before triggering the 'ready' state of the UI
    /// </summary>
    /// <param name="chromosBinaryVersion"></param>
    public void SetChromosBinaryVersion(string chromosBinaryVersion)
    {
        _chromosBinaryVersion = chromosBinaryVersion;
    }

    /// <summary>
    /// Sets the MainAdministrationWindowWebPage url
    /// Call this method before triggering the 'ready' state of the UI
    /// </summary>
    /// <param name="panneauBasPageName"></param>
    public void SetPanneauBasPageName(string panneauBasPageName)
    {
        _panneauBasPageName = panneauBasPageName;
    }
    
    /// <summary>
    /// Sets the MainAdministrationWindowWebPage url
    /// Call this method before triggering the 'ready' state of the UI
    /// </summary>
    /// <param name="panneauDroitePageName"></param>
    public void SetPanneauDroitePageName(string panneauDroitePageName)
    {
        _panneauDroitePageName = panneauDroitePageName;
    }

    /// <summary>
    /// Sets the MainAdministrationWindowWebPage url
    /// Call this method before triggering the 'ready' state of the UI
    /// </summary>
    /// <param name="loginPageName"></param>
    public void SetLoginPageName(string loginPageName)
    {
        _loginPageName = loginPageName;
    }

    /// <summary>
    /// Sets the base url of the chromos server
    /// </summary>
    /// <param name="chromosBaseUrl"></param>
    public void SetChromosBaseUrl(string chromosBaseUrl)
    {
        _chromosBaseUrl = chromosBaseUrl;
    }

    /// <summary>
    /// Sets the base url of the chaos server (used to resolve partial urls ex. of cyrilor scene)
    /// </summary>
    /// <param name="chaosBaseUrl"></param>
    public void SetChaosBaseUrl(string chaosBaseUrl)
    {
        _chaosBaseUrl = chaosBaseUrl;
    }

    /// <summary>
    /// Sets the MainAdministrationWindowWebPage url
    /// Call this method before triggering the 'ready' state of the UI
    /// </summary>
    /// <param name="topBarPageName"></param>
    public void SetTopBarPageName(string topBarPageName)
    {
        _topBarPageName = topBarPageName;
    }

    /// <summary>
    /// Shows the login page on the full screen web view using the url previously passed via SetLoginPageName
    /// </summary>
    public void ShowLoginPage()
    {
        // Does nothing before _Ready has finished or while either URL part is unset. The URL is a
        // plain concatenation, so the base URL must end with whatever separator the page name
        // expects.
        if (_isReady && _chromosBaseUrl != null && _loginPageName != null)
            _chromosView.SetUrl($"{_chromosBaseUrl}{_loginPageName}");
    }
    #endregion

    #region InternalMethods

    /// <summary>
    /// Depth-first pre-order search that includes localRootGo itself. When several objects share a
    /// name, the first one met wins.
    /// </summary>
    private GameObject GetGameObjectByNameRecursive(string name, GameObject localRootGo)
    {
        if(localRootGo.name == name)
            return localRootGo;

        foreach(var childTransform in localRootGo.transform.ChildrenTransforms)
        {
            var foundGameObject = GetGameObjectByNameRecursive(name, childTransform.gameObject);
            if (foundGameObject != null)
                return foundGameObject;
        }

        return null;
    }

    private void SubViewportContainer_onObjectsClicked(string objectsIdsJoined, Vector3 rayFrom, Vector3 rayDirection)
    {
        Logger.Debug("User have clicked some scene objects: {0}", objectsIdsJoined);
        //a '[!$!]' is appended for each collider encountered
        var clickedGameObjectsList = objectsIdsJoined.Split("[!$!]");
        if (clickedGameObjectsList.Length == 0)
            return;

        //we can have possible more than one object id detected, one in each objects resulting from the current intersection in the viewport (with or without physic collisios)
        //with triangle mesh collisions it detect only the nearest object of each intersection, but with an object concealing another, 
        //both can result in intersection in the viewport (beware, the last id in the string is an empty element)
        //----
        //intersection is pixel based, it depends of the screen resolution so we must refine the scene gameobject selection using a Raycast
        //this should be done for each object intersected
        //then we select the nearest to the camera
        float nearestDistToCam = float.MaxValue;
        GameObject nearestClickedGo = null;

        foreach (var clickGoId in clickedGameObjectsList)
        {
            var clickGo = GetGameObjectByNameRecursive(clickGoId, _treeParentGameObject);
            if (clickGo != null)
            {
                var meshFilters = clickGo.GetComponentsInChildren<MeshFilter>();
                foreach (var meshFilter in meshFilters)
                {
                    //cast the ray in the local space of the mesh instance
                    Transform3D globalTransform = meshFilter.gameObject.Node3D.GlobalTransform;

                    // The ray is brought into the mesh's local space, so the mesh triangles can be
                    // tested without transforming them.
                    Transform3D inverseGlobalTransform = globalTransform.AffineInverse();
                    var meshSpaceRayFrom = XForm(inverseGlobalTransform, rayFrom);
                    // Directions take the basis only, with no translation, and are renormalized
                    // because scaling changes their length.
                    var meshSpaceRayDirection = BasisXForm(inverseGlobalTransform.Basis, rayDirection).Normalized();

                    CyrilorTriangleMesh optimizedMesh = new CyrilorTriangleMesh(meshFilter.sharedMesh.triangleFaces);
                    bool intersectionWasDone = optimizedMesh.IntersectRay(meshSpaceRayFrom, meshSpaceRayDirection, out Vector3 intersectionPoint, out float intersectionDist);
                    if (intersectionWasDone)
                    {
                        // The distance is measured again in world space because a local distance
                        // is affected by the mesh's scale. For example, a mesh scaled by 2 would
                        // report half the world distance.
                        intersectionPoint = XForm(globalTransform, intersectionPoint); //transofrm the intersection point back to global space (which is world space here)
                        intersectionDist = intersectionPoint.DistanceTo(rayFrom);
                        // Only a strictly nearer hit replaces the current one, so on a tie the
                        // first mesh met is kept.
                        if(nearestDistToCam > intersectionDist)
                        {
                            nearestDistToCam = intersectionDist;
                            nearestClickedGo = clickGo;
                        }                        
                    }
                }
            }

        } //for
        if (nearestClickedGo != null)
        {
            GameObjectClicked(nearestClickedGo);
        }
    }
    /// <summary>
    /// Same as basis times v plus origin, with each basis row dotted with v.
    /// </summary>
    Vector3 XForm(Transform3D t, Vector3 v)
    {
        return new Vector3
        (
            t.Basis.Row0.Dot(v) + t.Origin.X, 
            t.Basis.Row1.Dot(v) + t.Origin.Y, 
            t.Basis.Row2.Dot(v) + t.Origin.Z
        );
    }
    /// <summary>
    /// Basis only, with no origin added, as used for direction vectors.
    /// </summary>
    Vector3 BasisXForm(Basis b, Vector3 v)
    {
        return new Vector3(b.Row0.Dot(v), b.Row1.Dot(v), b.Row2.Dot(v));
    }

    private void GameObjectClicked(GameObject clickedGO)
    {
        var gameObjectPath = GetPathToGameObject(clickedGO);
        // The web tree receives object paths percent-encoded, so '/' travels as %2F.
        _panneauDroiteWebView.SetSelectedItem(Uri.EscapeDataString(gameObjectPath));
    }

    #region PanneauDroite WebView
    private void PanneauDroiteView_onWebViewParsedMessageReceived(object sender, WebViewOverlayContainer.WebViewParsedMessageEventArgs args)
    {
        Logger.Debug($"Editor has received a message from PanneauDroiteWebView: category {args.Category} action {args.Action}");
        if (args.Category == "arbre_scene")
        {
            TraiteMessageArbreScene(args);
        }
        else if (args.Category == "parametres_objet")
        {
            TraiteMessageParametreObjet(args);
        }
    }
    #endregion

    #region TopBarWebView
    private void TopBar_onWebViewParsedMessageReceived(object sender, WebViewOverlayContainer.WebViewParsedMessageEventArgs args)
    {
        Logger.Debug($"Editor has received a message from TopBarWebView: category {args.Category} action {args.Action}");
        if (args.Category == "pont_objets")
        {
            TraiteMessagePontObjet(args);
        }
    }
    #endregion

    #region PanneauBas WebView
    private void PanneauBasView_onWebViewParsedMessageReceived(object sender, WebViewOverlayContainer.WebViewParsedMessageEventArgs args)
    {
        Logger.Debug($"Editor has received a message from PanneauBasWebView: category {args.Category} action {args.Action}");
        if (args.Category == "console_hote" && args.Action == "execute_commande")
        {
            // Parameters[0] holds the raw command text typed in the console.
            RunInstructionFromPanneauBasConsole(args.Parameters[0]);
        }
        else if (args.Category == "pont_objets")
        {
            TraiteMessagePontObjet(args);
        }
    }
    #endregion

    #region PontObjets Management

    private void TraiteMessagePontObjet(WebViewOverlayContainer.WebViewParsedMessageEventArgs args)
    {
        if (args.Action == "ouvre_scene")
        {           
            // Parameters are the file id, then the file URL relative to the chaos base URL.
            Logger.Debug("Ouvre scene : {0}, {1}", args.Parameters[0], args.Parameters[1]);
            //nettoyage des éléments de la scène précédente
            UnloadScene();
            SetChromosViewVisibility(false);
            // int.Parse throws on a non-numeric id after the previous scene has already been
            // unloaded.
            _selectedFileId = int.Parse(args.Parameters[0]);
            _selectedFileUrl = _chaosBaseUrl + args.Parameters[1];
            LoadSelectedFile();
        }
        else if (args.Action == "importe_objet")
        {
            // The import URL is made relative to the open scene's URL, so the scene file
            // references it relatively.
            ImporteObjet(int.Parse(args.Parameters[0]), RelativeFromAbsolute(_chaosBaseUrl + args.Parameters[1], _selectedFileUrl));
        }
        else if (args.Action == "capture_objet")
        {
            TakePhotoForObjectId(int.Parse(args.Parameters[0]));
        }
        else if (args.Action == "sauve_scene")
        {
            //capture de l'apercu
            TakePhotoForObjectId(_selectedFileId);
            //sauve
            SaveSelectedFile();
        }
        else if (args.Action == "ouvrir_fullscreen_web")
        {
            SetChromosViewVisibility(true);
            _chromosView.SetUrl(_chromosBaseUrl + args.Parameters[0]);                        
        }
        else if (args.Action == "fermer_fullscreen_web")
        {
            SetChromosViewVisibility(false);
            _panneauBasWebView.SendFullscreenWebviewClosedConfirmationToPontObjet();
        }
    }

    private void RunInstructionFromPanneauBasConsole(string instruction)
    {
        if(instruction == "info")
        {
            Logger.Info("Screen info: Scale={0} ; MaxScale={1} ; DPI={2} ; Size={3}x{4}",
                DisplayServer.ScreenGetScale(),
                DisplayServer.ScreenGetMaxScale(),
                DisplayServer.ScreenGetDpi(),
                DisplayServer.ScreenGetSize().X,
                DisplayServer.ScreenGetSize().Y
                );
        }
        else if (instruction == "play" || instruction == "stop")
        {
            // Only "play" and "stop" toggle physics. Any other text is forwarded unchanged to the
            // world builder.
            _physicsEngineActive = instruction == "play";
            Logger.Debug("User changed the physics engine activation state to: {0}", _physicsEngineActive ? "on" : "off");
            UIActionTriggered?.Invoke(this, new LiveEditorUIEventArgs("SetPhysicEngineState", new List<string> { _physicsEngineActive ? "on" : "off" }));
            return;
        }
        else
        {
            UIActionTriggered?.Invoke(this, new LiveEditorUIEventArgs("InstructionFromDebugConsole", new List<string> { instruction }));
            return;
        }
    }

    #endregion
    #region ChromosView WebView
    private void ChromosView_onWebViewParsedMessageReceived(object sender, WebViewOverlayContainer.WebViewParsedMessageEventArgs args)
    {
        Logger.Debug($"Editor has received a message from ChromosWebView: category {args.Category} action {args.Action}");
        if (args.Category == "utilisateur" && args.Action == "login_confirmed")
        {           
            // Once login is confirmed, the three editor panels load their pages from the chromos
            // base URL.
            _panneauBasWebView.SetUrl($"{_chromosBaseUrl}{_panneauBasPageName}");
            _panneauDroiteWebView.SetUrl($"{_chromosBaseUrl}{_panneauDroitePageName}");
            _topBarWebView.SetUrl($"{_chromosBaseUrl}{_topBarPageName}");
        }
        else if (args.Category == "message_system" && args.Action == "retourne_version_chromos")
        {            
            // Every webview receives the same version string. It is null if
            // SetChromosBinaryVersion was never called.
            _chromosView.SendMessageToJSSide("message_system", "version_chromos", new List<string> { _chromosBinaryVersion });
            _panneauBasWebView.SendMessageToJSSide("message_system", "version_chromos", new List<string> { _chromosBinaryVersion });
            _panneauDroiteWebView.SendMessageToJSSide("message_system", "version_chromos", new List<string> { _chromosBinaryVersion });
            _topBarWebView.SendMessageToJSSide("message_system", "version_chromos", new List<string> { _chromosBinaryVersion });
        }
        else if (args.Category == "pont_objets")
        {
            TraiteMessagePontObjet(args);
        }
    }

    /// <summary>
    /// Imports a (CHAOS?) object by its id and url into the currently selected object of the scene
    /// </summary>
    /// <param name="id_objet">the id of the object</param>
    /// <param name="url">the url or partial url that will be resolved according to the currently laoded cyrilorScene URL</param>
    private void ImporteObjet(int id_objet, string url)
    {
        Logger.Debug("Import objet {0} {1}", id_objet, url);

        if (_selectedGameObject == null)
        {
            Logger.Debug("Cannot import object, you must select a parent object");
            return;
        }

        EditorGameObjectInfo goInfo = _selectedGameObject.GetComponent<EditorGameObjectInfo>();
        // An object with a template, an import source or a prefab name counts as imported. Imports
        // go only into groups, so the selection moves once to the parent. A second imported level
        // is refused.
        if (goInfo != null && (!string.IsNullOrEmpty(goInfo.FromTemplate) || !string.IsNullOrEmpty(goInfo.ImportSource) || !string.IsNullOrEmpty(goInfo.PrefabName) ) )
        {
            //Must select the parent if the selected gameObject is an imported a template/assemblage/photosphere-Chaos3D/..
            var goImportPath = GetPathToGameObject(_selectedGameObject.transform.parent.gameObject);
            // This replaces _selectedGameObject and moves the gizmo.
            SelectGameObjectByPath(goImportPath);

            goInfo = _selectedGameObject.GetComponent<EditorGameObjectInfo>();
            if (goInfo != null && (!string.IsNullOrEmpty(goInfo.FromTemplate) || !string.IsNullOrEmpty(goInfo.ImportSource) || !string.IsNullOrEmpty(goInfo.PrefabName)))
            {
                Logger.Debug("Cannot import object inside other objects, you must select a group/folder (the parent of the selected object was not a group)");
                return;
            }
        }

        var selectedGameObjectPath = GetPathToGameObject(_selectedGameObject);
        // For example, object 42 imported at 14:30:15.123 gets the name "obj_42_143015123".
        var name = GetUniqueObjectName("obj_" + id_objet);
        _panneauDroiteWebView.AjouteItem(selectedGameObjectPath, name, name, "import");


        //Update scene's node tree data
        GameObjectNodeInfo nodeInfo = _cyrilorSceneXmlFile.GetGameObjectNodeInfo(selectedGameObjectPath);

        //delete open/close tag as we want a single node
        _cyrilorSceneXmlFile.AddChildrenAndComponentsNodeOrConvertToOpenClosingTags(nodeInfo);
        //Add a new child node
        _cyrilorSceneXmlFile.AddGameObjectNode($"<object name=\"{name}\" />", selectedGameObjectPath, null);

        GameObject newGO = new GameObject();
        newGO.BuildFromGodotNode3D(newGO, new Node3D());
        newGO.name = name;
        newGO.Node3D.Name = newGO.name;
        //object ID is determined by node New.name
        newGO.Node3D.SetMeta("cyrilor_id", newGO.name);
        //insert the new game object inside the parent
        newGO.transform.parent = _selectedGameObject.transform;
        //add an 'info' component to the node (to store the url of a template or an imported scene, and the chaos3DTemplateSrc and tag)
        newGO.AddComponent<EditorGameObjectInfo>();

        //Sets the templateId property according to the cyrilor xml file (creates the tempalte declaration into the project)
        SetTemplateIdByTemplateSrc(newGO, GetPathToGameObject(newGO), id_objet, url);
        var newGameObjectPath = GetPathToGameObject(newGO);
        _panneauDroiteWebView.SetSelectedItem(Uri.EscapeDataString(newGameObjectPath));
    }

    /// <summary>
    /// Generates an unique name from base name with a time suffix ("_HHmmssfff")
    /// </summary>
    private string GetUniqueObjectName(string basename)
    {
        // The suffix is hours, minutes, seconds and milliseconds only, so two calls in the same
        // millisecond return the same name.
        return basename + DateTime.Now.ToString("_HHmmssfff");
    }

    /// <summary>
    /// go must lie under an object named "ActiveConstruction". That object is left out of the path,
    /// e.g. "Group/obj_42_143015123".
    /// </summary>
    private string GetPathToGameObject(GameObject go)
    {
        string path = "";
        List<string> goGodotsNamesChain = new List<string>();

        bool reachRootPMS = false;
        GameObject currentGo = go;
        while (!reachRootPMS)
        {
            if (currentGo.name == "ActiveConstruction")
            {
                reachRootPMS = true;
                continue;
            }
            goGodotsNamesChain.Add(currentGo.name);
            currentGo = currentGo.transform.parent.gameObject;
        }
        goGodotsNamesChain.Reverse();
        path = string.Join("/", goGodotsNamesChain);

        return path;
    }
    #endregion

    #endregion

    #region Base UI Events
    /// <summary>
    /// Handles menu button pressed signal to test the trigger UI Action feature
    /// </summary>
    /// <param name="menuButtonUIPath">The UIPath of the clicked menu button</param>
    /// <param name="menuItemId">The menu item id</param>
    private void MenuBar_MenuButtonItem_Pressed(string menuButtonUIPath, long menuItemId)
    {
        switch (menuButtonUIPath)
        {
            case "ParamètreButtonPopupMenu":
                break;
            default:
                break;
        }
    }
    #endregion

    #region physics gizmo visibility

    private void SetAllGizmosVisibility(bool visible)
    {
        _physicsGizmoVisible = visible;
        UpdateGizmoVisibility();
    }

    private void UpdateGizmoVisibility()
    {
        // Gizmos are searched under the tree parent set by UpdateGameObjectsTree, which must have
        // run first.
        var shapeGizmos = _treeParentGameObject.GetComponentsInChildren<PhysicsShapeGizmo>();
        foreach(var shapeGizmo in shapeGizmos)
        {
            if (_physicsGizmoVisible)
                shapeGizmo.ShowGizmo();
            else
                shapeGizmo.HideGizmo();
        }
    }

    #endregion
    #region Gizmo3D

    /// <summary>
    /// Creates the gizmo3D node and connects signals for manually added Gizmo3D
    /// </summary>
    private void InstanciateGizmo3D()
    {
        PackedScene gizmoScene = (PackedScene)ResourceLoader.Load("res://Includes/RalraDor/EditorTools/Scenes/3DGizmo.tscn");
        _gizmo3D = (Node3D)gizmoScene.Instantiate();
        // A scale_override of 1 means no compensation. Selecting an object sets it to the inverse
        // of that object's X scale.
        _gizmo3D.Set("scale_override", 1f);
        _gizmo3D.Connect("translation_ended", new Callable(this, nameof(Gizmo3D_onTranslationEnded)));
        _gizmo3D.Connect("rotation_ended", new Callable(this, nameof(Gizmo3D_onRotationEnded)));
    }

    /// <summary>
    /// Handles gizmo3D event signal
    /// </summary>
    private void Gizmo3D_onRotationEnded()
    {
    }
    /// <summary>
    /// Handles gizmo3D event signal
    /// </summary>
    private void Gizmo3D_onTranslationEnded()
    {
    }
    #endregion

    #region Right and Bottom Panel drag bar resizing

    /// <summary>
    /// Handles Dragged event signal of a HSplitContainer (eg. "RightPanelVSplitContainer")
    /// </summary>
    /// <param name="offset">The last known x offset</param>
    private void RightPanelWidthHSplitContainer_Dragged(long offset)
    {
        // A 10 pixel gap is kept between the viewport and the split bar. The same gap is used for
        // the bottom bar.
        _subViewportContainer.OffsetRight = offset - 10;
        ResizeWebViews();
    }
    /// <summary>
    /// Handles Dragged event signal of a Panel inside a VSplitContainer (eg. "BottomPanelHeightVSplitContainer")
    /// </summary>
    /// <param name="offset">The last known y offset</param>
    private void BottomPanelHeightVSplitContainer_Dragged(long offset)
    {
        _subViewportContainer.OffsetBottom = offset - 10;
        ResizeWebViews();
    }
    #endregion

    #region WebViews visibility

    /// <summary>
    /// Handles main window resizing
    /// </summary>
    private void Window_SizeChanged()
    {
        //keep native application font size even if window resized
        TryFixWindowZoomFactor();
        ResizeWebViews();
    }

    /// <summary>
    /// Sets the visibility of the chromosView vs Right and bottom panels
    /// </summary>
    /// <param name="setVisible"></param>
    private void SetChromosViewVisibility(bool setVisible)
    {
        // Acts only on an actual change of visibility. Hiding the chromos view shows the editor
        // and its panels again, and showing it hides them.
        if (_chromosView.Visible && !setVisible)
        {
            _chromosView.Hide();
            GetNode<CanvasItem>("/root/Node3D/LiveEditorGuiNode/EditorHBoxContainer").Show();
            // The resize happens once the editor container is shown, so the panels are measured at
            // their visible size.
            ResizeWebViews();
            _panneauBasWebView.Show();
            _panneauDroiteWebView.Show();
            _topBarWebView.Show();
            _chromosView.ViewPortResizeAuto(true);
        }
        else if (!_chromosView.Visible && setVisible)
        {
            _topBarWebView.Hide();
            GetNode<CanvasItem>("/root/Node3D/LiveEditorGuiNode/EditorHBoxContainer").Hide();
            _chromosView.Show();
        }

        // This runs on every call, even when the visibility did not change.
        if (OS.GetName() == "macOS")        
            FixMacOSInvisibleWebViewAtStartup();        
    }

    /// <summary>
    /// Resize WebViews with a viewport size update (warning: can't be called in _ready function)
    /// </summary>
    private void ResizeWebViews()
    {
        int screenDpi = DisplayServer.ScreenGetDpi();
        float screenCoefficientPourTextI = 1; //a multiplier a apporter vus qu'on ne peut pas modifier les dpis de l'ecran courant avec DisplayServer
        // The ratio never goes below 1. For example, 144 dpi gives 1.5, while 96 dpi and less give
        // 1.
        if (screenDpi > 96)
        {
            screenCoefficientPourTextI = (screenDpi / 96f);
        }

        _panneauBasWebView.SetDpiRatio(screenCoefficientPourTextI);
        _panneauBasWebView.ViewPortResizeAuto(true);

        _panneauDroiteWebView.SetDpiRatio(screenCoefficientPourTextI);
        _panneauDroiteWebView.ViewPortResizeAuto(true);

        _topBarWebView.SetDpiRatio(screenCoefficientPourTextI);
        _topBarWebView.ViewPortResizeAuto(true);

        _chromosView.SetDpiRatio(screenCoefficientPourTextI);
        _chromosView.ViewPortResizeAuto(true);
    }
    #endregion

    #region Load and Save Scene Xml

    private void LoadSelectedFile()
    {
        // Cleared first, so if the download fails no data from the previous scene remains.
        _cyrilorSceneXmlFile = null;
        _physicsEngineActive = false;
        // Physics is switched off before the new scene is requested.
        UIActionTriggered?.Invoke(this, new LiveEditorUIEventArgs("SetPhysicEngineState", new List<string> { _physicsEngineActive ? "on" : "off" }));
        UIActionTriggered?.Invoke(this, new LiveEditorUIEventArgs("LoadCyrilorURL", new List<string> { _selectedFileUrl }));
        GetRemoteFileAndPassItToXmlLib(_selectedFileUrl);
    }

    private void SaveSelectedFile()
    {
        var cyrilorSceneTextData = _cyrilorSceneXmlFile.GetXmlSourceText();
        _topBarWebView.SaveCyrilorXMLFile(_selectedFileId, cyrilorSceneTextData);
    }

    private void GetRemoteFileAndPassItToXmlLib(string url)
    {
        // The download is synchronous and blocks the calling frame until the whole file is read.
        System.Net.WebRequest request = System.Net.WebRequest.Create(url);
        request.Credentials = System.Net.CredentialCache.DefaultCredentials;

        try
        {
            System.Net.WebResponse response = request.GetResponse();
            string scene;
            using (Stream stream = response.GetResponseStream())
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                scene = sr.ReadToEnd();
            }
            response.Close();

            _cyrilorSceneXmlFile = new CyrilorSceneXmlFile(scene);
        }
        catch (Exception ex)
        {
            // Failure is only logged, and _cyrilorSceneXmlFile then stays null.
            Logger.Error("LiveEditorUI: Error while loading an CyrilorScene at {0}: {1}\n{2}", url, ex.Message, ex.StackTrace);
        }
    }
    #endregion

    #region Photo Capture

    /// <summary>
    /// Captures and save the current frame SubViewPort as a png aperçu of the associated CHAOS file
    /// </summary>
    /// <param name="objectId"></param>
    private async void TakePhotoForObjectId(int objectId)
    {
        //Masque le gizmo3D
        _gizmo3D.Hide();
        //masque la machinerie d'affichage d'information de scaling de la caméra
        _viewportControls.Call("hide_grid");
        
        // The current physics gizmo visibility is saved here, so the screenshot can hide the
        // gizmos and the user's choice is restored afterwards.
        bool prevValueForPhysicsGizmoVisible = _physicsGizmoVisible;
        SetAllGizmosVisibility(false);

        //pour laisser le temps au Hide du gizmo de s'appliquer avant de faire la captures (sinon il reste visible et vient polluer les apercu)
        await ToSignal(GetTree().CreateTimer(0.10), SceneTreeTimer.SignalName.Timeout);
        // Captures the subviewport's own texture, so the editor panels around it are not included.
        Image img = _subViewportContainer.GetNode<SubViewport>("./SubViewport").GetTexture().GetImage();
        byte[] pngBytes = img.SavePngToBuffer();
        _panneauBasWebView.SaveObjectScreenshot(objectId, pngBytes);
        
        //active à nouveau la visibilité des dif collider gizmo
        SetAllGizmosVisibility(prevValueForPhysicsGizmoVisible);

        //réaffiche la machinerie d'affichage d'inforamtion de scaling de la caméra
        _viewportControls.Call("show_grid");
        _gizmo3D.Show();

        Logger.Error("LiveEditorUI: Photo done.");
    }
    #endregion

    #region Loading and unloading scene files

    /// <summary>
    /// Force unloading the scene and resets the selection
    /// </summary>
    private void UnloadScene()
    {
        //suppression du gizmo éventuel de la précédente scene
        if (_gizmo3D.GetParent() != null)
            _gizmo3D.GetParent().RemoveChild(_gizmo3D);
        //Réinit du gizmo
        _gizmo3D.Set("scale_override", 1.0f);
        // With no selection, UpdateObjectInfo(false) below resets the form.
        _selectedGameObject = null;
        _selectedFileId = -1;
        _selectedFileUrl = "";

        UpdateObjectInfo(false);
        UIActionTriggered?.Invoke(this, new LiveEditorUIEventArgs("Unload", new List<string> { }));
    }
    #endregion

    #region Window ContentScaleMode fix
    /// <summary>
    /// Tries to resize the windows so its actual size correspond to its size in the middle of the screen (setup when scale mode was desabled)
    /// </summary>
    private void TryFixWindowInitialSize()
    {
        int screenDpi = DisplayServer.ScreenGetDpi();
        float screenCoefficientPourTextI = 1; //a multiplier a apporter vus qu'on ne peut pas modifier les dpis de l'ecran courant avec DisplayServer                                  
        if (screenDpi > 96)
        {
            screenCoefficientPourTextI = (screenDpi / 96f);
        }

        // Resizing happens only on screens above 96 dpi.
        if (screenCoefficientPourTextI != 1)
        {
            //code bourrin pour resizer la fenetre à la taille native au lancement
            Vector2I originWindowsSize = DisplayServer.WindowGetSize();
            Logger.Info("Detected an unusual screen zoom; dpi is {0}, window size is {1} x {2}", screenCoefficientPourTextI, originWindowsSize.X, originWindowsSize.Y);

            //below need several frame of work to be taken into account
            Vector2I wantedWindowSize = new Vector2I((int)(originWindowsSize.X * screenCoefficientPourTextI), (int)(originWindowsSize.Y * screenCoefficientPourTextI));            
            DisplayServer.WindowSetSize(wantedWindowSize);
        }

        TryFixWindowZoomFactor();
    }

    /// <summary>
    /// Alter Godot Window content scale to load zoomed web pages as desired (because content scaling is deactivated when we use NativePluginsApi)
    /// </summary>
    private void TryFixWindowZoomFactor()
    {
        int screenDpi = DisplayServer.ScreenGetDpi();
        float screenCoefficientPourTextI = 1; //a multiplier a apporter vus qu'on ne peut pas modifier les dpis de l'ecran courant avec DisplayServer                                  
        if (screenDpi > 96)
        {
            screenCoefficientPourTextI = (screenDpi / 96f);
        }

        if (screenCoefficientPourTextI != 1)
        {
            Vector2I windowSize = DisplayServer.WindowGetSize();
            GetViewport().GetWindow().ContentScaleMode = Godot.Window.ContentScaleModeEnum.CanvasItems;
            // For example, a 1920x1080 window with a ratio of 1.5 gets a content size of 1280x720,
            // so canvas items are drawn 1.5 times larger.
            GetViewport().GetWindow().ContentScaleSize = new Vector2I((int)(windowSize.X / screenCoefficientPourTextI), (int)(windowSize.Y / screenCoefficientPourTextI));
        }
    }
    #endregion

    #region CommandLine Management
    private void DebugConsoleCommandLineEdit_TextSubmitted(string newText)
    {
        string textAsAnInstruction = _debugConsoleCommandLineEdit.Text;
        UIActionTriggered?.Invoke(this, new LiveEditorUIEventArgs("InstructionFromDebugConsole", new List<string> { textAsAnInstruction }));
    }

    #endregion

    #region ObjectInfo Panel Update

    private string _UIPositionX;
    private string _UIPositionY;
    private string _UIPositionZ;
    private string _UIRotationX;
    private string _UIRotationY;
    private string _UIRotationZ;
    private string _UIScaleX;
    private string _UIScaleY;
    private string _UIScaleZ;

    /// <summary>
    /// Gauge and displays the translation, rotation and scale objects properties values
    /// </summary>
    private void UpdateObjectInfo(bool fastMode)
    {
        if (_selectedGameObject != null)
        {
            Node3D goNode3D = _selectedGameObject.Node3D;
            // Godot global values are copied into the engine transform with Z negated for
            // position, and with X and Y negated for rotation. The local values read below come
            // from this transform.
            _selectedGameObject.transform.position = new RalraDor.Metaverse.FakeUnity.Vector3(goNode3D.GlobalPosition.X, goNode3D.GlobalPosition.Y, goNode3D.GlobalPosition.Z * (-1));
            _selectedGameObject.transform.rotation = Quaternion.EulerRotation(goNode3D.GlobalRotation.X * (-1), goNode3D.GlobalRotation.Y * (-1), goNode3D.GlobalRotation.Z);

            bool fieldValueChangeDetected = false;

            // Values are rounded to 4 decimals and use the invariant culture, so the separator is
            // always '.'. Because they are compared as text, changes under 0.00005 are not
            // detected.
            var fieldValueTestPositionX = Math.Round(_selectedGameObject.transform.localPosition.x, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestPositionX != _UIPositionX)
            {
                _UIPositionX = fieldValueTestPositionX;
                fieldValueChangeDetected = true;
            }

            var fieldValueTestPositionY = Math.Round(_selectedGameObject.transform.localPosition.y, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestPositionY != _UIPositionY)
            {
                _UIPositionY = fieldValueTestPositionY;
                fieldValueChangeDetected = true;
            }

            var fieldValueTestPositionZ = Math.Round(_selectedGameObject.transform.localPosition.z, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestPositionZ != _UIPositionZ)
            {
                _UIPositionZ = fieldValueTestPositionZ;
                fieldValueChangeDetected = true;
            }

            var fieldValueTestRotationX = Math.Round(_selectedGameObject.transform.localRotation.eulerAngles.x, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestRotationX != _UIRotationX)
            {
                _UIRotationX = fieldValueTestRotationX;
                fieldValueChangeDetected = true;
            }

            var fieldValueTestRotationY = Math.Round(_selectedGameObject.transform.localRotation.eulerAngles.y, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestRotationY != _UIRotationY)
            {
                _UIRotationY = fieldValueTestRotationY;
                fieldValueChangeDetected = true;
            }

            var fieldValueTestRotationZ = Math.Round(_selectedGameObject.transform.localRotation.eulerAngles.z, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestRotationZ != _UIRotationZ)
            {
                _UIRotationZ = fieldValueTestRotationZ;
                fieldValueChangeDetected = true;
            }
            

            var fieldValueTestScaleX = Math.Round(_selectedGameObject.transform.localScale.x, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestScaleX != _UIScaleX)
            {
                _UIScaleX = fieldValueTestScaleX;
                fieldValueChangeDetected = true;
            }

            var fieldValueTestScaleY = Math.Round(_selectedGameObject.transform.localScale.y, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestScaleY != _UIScaleY)
            {
                _UIScaleY = fieldValueTestScaleY;
                fieldValueChangeDetected = true;
            }

            var fieldValueTestScaleZ = Math.Round(_selectedGameObject.transform.localScale.z, 4).ToString(CultureInfo.InvariantCulture);
            if (fieldValueTestScaleZ != _UIScaleZ)
            {
                _UIScaleZ = fieldValueTestScaleZ;
                fieldValueChangeDetected = true;
            }

            // When fastMode is false, the form is always refreshed. When it is true (each frame),
            // it is refreshed only when a displayed value changed.
            if (!fastMode | fieldValueChangeDetected)
            {
                //do this when needed only (not each frames)
                string selectedGameObjectPath = GetPathToGameObject(_selectedGameObject);

                Dictionary<string, string> dictFormParametres = new Dictionary<string, string>();
                dictFormParametres["chemin_arbo"] = Uri.EscapeDataString(selectedGameObjectPath);
                dictFormParametres["identifiant"] = Uri.EscapeDataString(_selectedGameObject.name);
                dictFormParametres["position_x"] = _UIPositionX;
                dictFormParametres["position_y"] = _UIPositionY;
                dictFormParametres["position_z"] = _UIPositionZ;
                dictFormParametres["rotation_x"] = _UIRotationX;
                dictFormParametres["rotation_y"] = _UIRotationY;
                dictFormParametres["rotation_z"] = _UIRotationZ;
                dictFormParametres["scale_x"] = _UIScaleX;
                dictFormParametres["scale_y"] = _UIScaleY;
                dictFormParametres["scale_z"] = _UIScaleZ;

                string newPos = $"{_UIPositionX};{_UIPositionY};{_UIPositionZ}";
                // Each refresh also writes the transform into the scene XML, with the three values
                // joined by ';'.
                if (!_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "position"))
                    _cyrilorSceneXmlFile.AddAttribute(selectedGameObjectPath, null, "position", newPos);
                else
                    _cyrilorSceneXmlFile.UpdateXmlAttributeValue(selectedGameObjectPath, null, "position", newPos);
                string newRot = $"{_UIRotationX};{_UIRotationY};{_UIRotationZ}";
                if (!_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "rotation"))
                    _cyrilorSceneXmlFile.AddAttribute(selectedGameObjectPath, null, "rotation", newRot);
                else
                    _cyrilorSceneXmlFile.UpdateXmlAttributeValue(selectedGameObjectPath, null, "rotation", newRot);
                string newScale = $"{_UIScaleX};{_UIScaleY};{_UIScaleZ}";
                if (!_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "scale"))
                    _cyrilorSceneXmlFile.AddAttribute(selectedGameObjectPath, null, "scale", newScale);
                else
                    _cyrilorSceneXmlFile.UpdateXmlAttributeValue(selectedGameObjectPath, null, "scale", newScale);

                //**more properties**
                //hidden_at_startup
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "visible"))
                    dictFormParametres["hidden_at_startup"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "visible") == "false" ? "true" : "false";
                else
                    dictFormParametres["hidden_at_startup"] = "false";

                //rigidbody_active
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "rigidbody_type"))
                {
                    var CyrilorRigidbodyType = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "rigidbody_type");
                    // Only "static" and "dynamic" count as an active rigidbody.
                    dictFormParametres["rigidbody_active"] = CyrilorRigidbodyType == "static" || CyrilorRigidbodyType == "dynamic" ? "true" : "false";
                } else
                    dictFormParametres["rigidbody_active"] = "false";

                //rigidbody_mass
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "rigidbody_mass"))                                    
                    dictFormParametres["rigidbody_mass"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "rigidbody_mass");                
                else
                    dictFormParametres["rigidbody_mass"] = "";

                //web_page_url
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "page_url"))
                    dictFormParametres["web_page_url"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "page_url");
                else
                    dictFormParametres["web_page_url"] = "";

                //label_hidden_at_startup
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "label_visible"))
                    dictFormParametres["label_hidden_at_startup"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "label_visible") == "false" ? "true" : "false";
                else
                    dictFormParametres["label_hidden_at_startup"] = "false";


                //label_text_size
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "label_text_size"))
                    dictFormParametres["label_text_size"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "label_text_size");
                else
                    dictFormParametres["label_text_size"] = "";
                
                //label_text
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "label_text"))
                    dictFormParametres["label_text"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "label_text");
                else
                    dictFormParametres["label_text"] = "";

                //label_elevation
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "label_elevation"))
                    dictFormParametres["label_elevation"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "label_elevation");
                else
                    dictFormParametres["label_elevation"] = "";

                //on_pointer_click
                if (_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectPath, null, "on_pointer_click"))
                    dictFormParametres["on_pointer_click"] = _cyrilorSceneXmlFile.GetAttributeValueAsString(selectedGameObjectPath, null, "on_pointer_click");
                else
                    dictFormParametres["on_pointer_click"] = "";

                _panneauDroiteWebView.UpdateFormParametersObjet(dictFormParametres);
            }
        }
        else
        {
            if (!fastMode)
            {
                _panneauDroiteWebView.ResetFormParametresObjet();
            }
        }
    }

    #endregion

    #region TraiteMessage PanneauDroiteWebView

    private void TraiteMessageParametreObjet(WebViewOverlayContainer.WebViewParsedMessageEventArgs args)
    {
        if (args.Action == "update")
        {
            string selectedGameObjectCyrilorPath = GetPathToGameObject(_selectedGameObject);
            //Newtonsoft.Json deserializer
            Dictionary<string, string> cyrilorFormProperties = JsonConvert.DeserializeObject<Dictionary<string, string>>(args.Parameters[0]);

            //check for object name refactoring
            string newGameObjectName = Uri.UnescapeDataString(cyrilorFormProperties["identifiant"]);
            if (newGameObjectName != _selectedGameObject.name)
            {
                Logger.Debug("Renaming object '{0}' to '{1}", _selectedGameObject.name, newGameObjectName);

                //change xml scene file object path
                _cyrilorSceneXmlFile.UpdateXmlAttributeValue(selectedGameObjectCyrilorPath, null, "name", newGameObjectName);
                
                //change the label in the web tree for the renamed game object
                _panneauDroiteWebView.RenommeItem(selectedGameObjectCyrilorPath, newGameObjectName, newGameObjectName);

                //change the game object name
                _selectedGameObject.name = newGameObjectName;
                //change node name
                _selectedGameObject.Node3D.Name = _selectedGameObject.name;
                //change the cyrilor_id meta
                if (_selectedGameObject.Node3D.GetMetaList().Contains("cyrilor_id"))
                    _selectedGameObject.Node3D.SetMeta("cyrilor_id", _selectedGameObject.name);

                // Components carry the object's name too, so they are renamed with it.
                foreach (var monoBehaviourInstance in _selectedGameObject.GetComponents<MonoBehaviour>())
                    monoBehaviourInstance.name = _selectedGameObject.name;

                selectedGameObjectCyrilorPath = GetPathToGameObject(_selectedGameObject);
            }

            _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "visible", cyrilorFormProperties["hidden_at_startup"] == "true" ? "false" : "true");

            //rigidbody transformations
            if(cyrilorFormProperties["rigidbody_active"] == "true")
            {
                string CyrilorRigidbodyMass = cyrilorFormProperties["rigidbody_mass"];
                _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "rigidbody_mass", CyrilorRigidbodyMass);
                // A mass of exactly "0" gives a static body. Any other text, including "0.0" or an
                // empty string, gives a dynamic one.
                _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "rigidbody_type", CyrilorRigidbodyMass == "0" ? "static" : "dynamic");
            } else
            {
                // An inactive rigidbody keeps both attributes, set to empty strings.
                _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "rigidbody_type", "");
                _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "rigidbody_mass", "");
            }

            _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "page_url", cyrilorFormProperties["web_page_url"]);
            _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "label_visible", cyrilorFormProperties["label_hidden_at_startup"] == "true" ? "false" : "true");
            _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "label_elevation", cyrilorFormProperties["label_elevation"]);
            _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "label_text_size", cyrilorFormProperties["label_text_size"]);
            _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "label_text", cyrilorFormProperties["label_text"]);

            if (String.IsNullOrEmpty(cyrilorFormProperties["label_text"]))
            {
                EtiquetteInformationScript etiquetteScript = _selectedGameObject.GetComponentInChildren<EtiquetteInformationScript>();
                if (etiquetteScript != null)
                    etiquetteScript.Text = "";
            } else
            {
                //create the label if it dont exists in the gameobject tree
                EtiquetteInformationScript etiquetteScript = _selectedGameObject.GetComponentInChildren<EtiquetteInformationScript>();
                if (etiquetteScript == null)
                {
                    // A throwaway context is used only to instantiate the label prefab under the
                    // selected object.
                    GameContext tempContext = new GameContext(false);
                    var newEtiquetteInformationNode = tempContext.InstanciateFromPrefab("Interpreter/EtiquetteInformation", _selectedGameObject.transform);
                    newEtiquetteInformationNode.AddComponent<EtiquetteInformationScript>();
                    // The label is looked up again, so it is taken from the object's children the
                    // same way as when it already existed.
                    etiquetteScript = _selectedGameObject.GetComponentInChildren<EtiquetteInformationScript>();
                }

                etiquetteScript.Text = Uri.UnescapeDataString(cyrilorFormProperties["label_text"]);
                etiquetteScript.TailleText = cyrilorFormProperties["label_text_size"];
                // When the elevation is not a number, the label keeps its previous height.
                if (float.TryParse(cyrilorFormProperties["label_elevation"], NumberStyles.Float, CultureInfo.InvariantCulture, out float label_elevation))
                    etiquetteScript.Hauteur = label_elevation;
            }

            _cyrilorSceneXmlFile.AddOrUpdateAttribute(selectedGameObjectCyrilorPath, null, "on_pointer_click", cyrilorFormProperties["on_pointer_click"]);

            // Only paths containing '/' get transform edits, so the top-level object directly
            // under ActiveConstruction keeps its transform.
            if (selectedGameObjectCyrilorPath.IndexOf('/') > -1)
            {
                // Unparsable fields fall back to 0 for position and rotation, and to 1 for scale.
                if (!float.TryParse(cyrilorFormProperties["position_x"], NumberStyles.Float, CultureInfo.InvariantCulture, out float position_x))
                    position_x = 0;
                if (!float.TryParse(cyrilorFormProperties["position_y"], NumberStyles.Float, CultureInfo.InvariantCulture, out float position_y))
                    position_y = 0;
                if (!float.TryParse(cyrilorFormProperties["position_z"], NumberStyles.Float, CultureInfo.InvariantCulture, out float position_z))
                    position_z = 0;

                if (!float.TryParse(cyrilorFormProperties["rotation_x"], NumberStyles.Float, CultureInfo.InvariantCulture, out float rotation_x))
                    rotation_x = 0;
                if (!float.TryParse(cyrilorFormProperties["rotation_y"], NumberStyles.Float, CultureInfo.InvariantCulture, out float rotation_y))
                    rotation_y = 0;
                if (!float.TryParse(cyrilorFormProperties["rotation_z"], NumberStyles.Float, CultureInfo.InvariantCulture, out float rotation_z))
                    rotation_z = 0;

                if (!float.TryParse(cyrilorFormProperties["scale_x"], NumberStyles.Float, CultureInfo.InvariantCulture, out float scale_x))
                    scale_x = 1;
                if (!float.TryParse(cyrilorFormProperties["scale_y"], NumberStyles.Float, CultureInfo.InvariantCulture, out float scale_y))
                    scale_y = 1;
                if (!float.TryParse(cyrilorFormProperties["scale_z"], NumberStyles.Float, CultureInfo.InvariantCulture, out float scale_z))
                    scale_z = 1;


                // The cached display strings are updated too, so the next per-frame
                // UpdateObjectInfo does not see a change that came from the form itself.
                _UIPositionX = Math.Round(position_x, 4).ToString(CultureInfo.InvariantCulture);
                _UIPositionY = Math.Round(position_y, 4).ToString(CultureInfo.InvariantCulture);
                _UIPositionZ = Math.Round(position_z, 4).ToString(CultureInfo.InvariantCulture);
                string newPos = $"{_UIPositionX};{_UIPositionY};{_UIPositionZ}";
                if (!_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectCyrilorPath, null, "position"))
                    _cyrilorSceneXmlFile.AddAttribute(selectedGameObjectCyrilorPath, null, "position", newPos);
                else
                    _cyrilorSceneXmlFile.UpdateXmlAttributeValue(selectedGameObjectCyrilorPath, null, "position", newPos);
                _selectedGameObject.transform.localPosition = new RalraDor.Metaverse.FakeUnity.Vector3(position_x, position_y, position_z);


                _UIRotationX = Math.Round(rotation_x, 4).ToString(CultureInfo.InvariantCulture);
                _UIRotationY = Math.Round(rotation_y, 4).ToString(CultureInfo.InvariantCulture);
                _UIRotationZ = Math.Round(rotation_z, 4).ToString(CultureInfo.InvariantCulture);
                string newRot = $"{_UIRotationX};{_UIRotationY};{_UIRotationZ}";
                if (!_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectCyrilorPath, null, "rotation"))
                    _cyrilorSceneXmlFile.AddAttribute(selectedGameObjectCyrilorPath, null, "rotation", newRot);
                else
                    _cyrilorSceneXmlFile.UpdateXmlAttributeValue(selectedGameObjectCyrilorPath, null, "rotation", newRot);
                _selectedGameObject.transform.localRotation = Quaternion.Euler(rotation_x, rotation_y, rotation_z);


                _UIScaleX = Math.Round(scale_x, 4).ToString(CultureInfo.InvariantCulture);
                _UIScaleY = Math.Round(scale_y, 4).ToString(CultureInfo.InvariantCulture);
                _UIScaleZ = Math.Round(scale_z, 4).ToString(CultureInfo.InvariantCulture);
                string newScale = $"{_UIScaleX};{_UIScaleY};{_UIScaleZ}";
                if (!_cyrilorSceneXmlFile.HasAttribute(selectedGameObjectCyrilorPath, null, "scale"))
                    _cyrilorSceneXmlFile.AddAttribute(selectedGameObjectCyrilorPath, null, "scale", newScale);
                else
                    _cyrilorSceneXmlFile.UpdateXmlAttributeValue(selectedGameObjectCyrilorPath, null, "scale", newScale);
                _selectedGameObject.transform.localScale = new RalraDor.Metaverse.FakeUnity.Vector3(scale_x, scale_y, scale_z);
            }

            // After a transform change, the gizmo is realigned with the world axes.
            _gizmo3D.GlobalRotationDegrees = new Vector3(0f, 0f, 0f);
        }
    }
    #endregion

    #region TraiteMessage PanneauDroiteWebView

    private void TraiteMessageArbreScene(WebViewOverlayContainer.WebViewParsedMessageEventArgs args)
    {
        if (args.Action == "selection_dans_arbre")
        {
            // Selects the target GameObject Node in the scene
            string cheminVersNoeudSelectionne = JsonConvert.DeserializeObject<string>(args.Parameters[0]);
            SelectGameObjectByPath(cheminVersNoeudSelectionne);
        }
        else if (args.Action == "demande-ajout-groupe")
        {
            Logger.Debug("Must Add group to: {0}", _selectedGameObject.name);

            EditorGameObjectInfo goInfo = _selectedGameObject.GetComponent<EditorGameObjectInfo>();
            if (goInfo != null && (!string.IsNullOrEmpty(goInfo.FromTemplate) || !string.IsNullOrEmpty(goInfo.ImportSource) || !string.IsNullOrEmpty(goInfo.PrefabName)))
            {
                Logger.Debug("Cannot add group inside imported objects, you must select a group/folder");
                return;
            }

            Logger.Debug("with CyrilorFile path like '{0}'", GetPathToGameObject(_selectedGameObject));

            var selectedGameObjectPath = GetPathToGameObject(_selectedGameObject);
            // For example, this gives "Nouveau groupe_143015123".
            var groupName = GetUniqueObjectName("Nouveau groupe");
            _panneauDroiteWebView.AjouteItem(selectedGameObjectPath, groupName, groupName, "groupe");

            //Update scene node tree
            GameObjectNodeInfo nodeInfo = _cyrilorSceneXmlFile.GetGameObjectNodeInfo(selectedGameObjectPath);

            //delete open/close tag as we want a single node
            _cyrilorSceneXmlFile.AddChildrenAndComponentsNodeOrConvertToOpenClosingTags(nodeInfo);
            //Add a new child node
            _cyrilorSceneXmlFile.AddGameObjectNode($"<object name=\"{groupName}\" type=\"group\" />", selectedGameObjectPath, null);

            // Unlike an import, a new group gets no cyrilor_id meta.
            GameObject newGO = new GameObject();
            newGO.BuildFromGodotNode3D(newGO, new Node3D());
            newGO.name = groupName;
            newGO.Node3D.Name = newGO.name;
            //insert the new game object inside the parent
            newGO.transform.parent = _selectedGameObject.transform;
            //add an 'info' component
            newGO.AddComponent<EditorGameObjectInfo>();
        }
        else if (args.Action == "demande-suppresion-item")
        {
            var selectedGameObjectPath = GetPathToGameObject(_selectedGameObject);
            _cyrilorSceneXmlFile.DeleteNode(selectedGameObjectPath, null);
            _panneauDroiteWebView.SupprimeItem(selectedGameObjectPath);

            //remove the gameobject, without the gizmo, and its components (its rigidbody leaves the physics world)
            if (_gizmo3D.GetParent() != null)
                _gizmo3D.GetParent().RemoveChild(_gizmo3D);
            new GameContext(false).DestroyGameObject(_selectedGameObject);
            _selectedGameObject = null;

        } else if(args.Action == "demande-centrer-vue-item")
        {
            // Objects directly under ActiveConstruction get a top view instead of being centered.
            bool parentIsRoot = _selectedGameObject.transform.parent.gameObject.name == "ActiveConstruction";
            if (!parentIsRoot)
            {
                //si l'object est une sphere (photosphere), le centrer tel quel rend la photosphere impossible à visualiser,
                //on indique donc au viewport s'il s'agit d'une sphere pour qu'il calcule un centrage adapté
                bool isTargetASphere = _selectedGameObject.Node3D.SceneFilePath.ToLower().Contains("/sphere");
                if (!isTargetASphere)
                {
                    //look up on direct children only
                    if (_selectedGameObject.transform.ChildrenTransforms.Count == 1)
                    {
                        if(_selectedGameObject.transform.ChildrenTransforms[0].Node3D.SceneFilePath.ToLower().Contains("/sphere"))
                            isTargetASphere = true;
                    }
                    
                }
                _viewportControls.Call("center_view", _selectedGameObject.Node3D, isTargetASphere);
            } else
                _viewportControls.Call("set_view_top");
        }
    }

    /// <summary>
    /// Selects an object by its path within the editor's window, and update gizmos, panels, etc.
    /// </summary>
    /// <param name="path"></param>
    private void SelectGameObjectByPath(string path)
    {
        // Path segments are resolved one by one, starting from the tree parent, in the form
        // produced by GetPathToGameObject.
        var pathSplitted = path.Split('/');
        //Load target object from scene
        GameObject targetGameObject = _treeParentGameObject;

        foreach (var pathPart in pathSplitted)
        {
            targetGameObject = targetGameObject.transform.Find(pathPart).gameObject;
        }
        
        Logger.Debug("Selected gameObject name is : '{0}'", targetGameObject.name);

        //unload old gizmo if any
        if (_gizmo3D.GetParent() != null)
            _gizmo3D.GetParent().RemoveChild(_gizmo3D);

        // No gizmo is shown for top-level objects, nor for objects whose grandparent is
        // DynamicObjectsContainer.
        if (targetGameObject.transform.parent.gameObject.name != "ActiveConstruction" 
            && targetGameObject.transform.parent.transform.parent.gameObject.name != "DynamicObjectsContainer")
        {
            //place the gizmo in the current selected gameobject by adding it as a child
            //it will follow the game object when the viewport camera is moved
            _gizmo3D.Set("scale_override", 1f / targetGameObject.Node3D.Scale.X);
            targetGameObject.Node3D.AddChild(_gizmo3D);
            _gizmo3D.GlobalRotationDegrees = new Vector3(0f, 0f, 0f);
        }

        _selectedGameObject = targetGameObject;

        //update the contextual right UI panel
        UpdateObjectInfo(false);
    }
    #endregion

    #region PostReadyInit

    /// <summary>
    /// Logs the errors reported by the world builder
    /// </summary>
    public void DisplayWorldBuilderErrors(List<string> errors)
    {
        foreach (var error in errors)
            Logger.Debug(error);
    }

    private GameObject _treeParentGameObject;

    /// <summary>
    /// Setups the initial data about the scene objects tree
    /// Call this method after Displaying the login page!
    /// Call this method before triggering the 'ready' state of the UI
    /// </summary>
    public void UpdateGameObjectsTree(GameObject parentGameObject)
    {
        Logger.Debug("Enter UpdateGameObjectsTree");

        _treeParentGameObject = parentGameObject;
        // parentGameObject needs at least one child. First() is outside the try and throws
        // otherwise.
        GameObject firstObjectNode = parentGameObject.transform.ChildrenTransforms.First().gameObject;
        // This is what the web tree receives if the serialization below throws.
        string result = "[]";
        using (StringWriter stringWriter = new StringWriter())
        {
            try
            {
                using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("noeud_id");
                    writer.WriteValue(Uri.EscapeDataString(firstObjectNode.name));
                    writer.WritePropertyName("noeud_nom");
                    writer.WriteValue(Uri.EscapeDataString(firstObjectNode.name));

                    writer.WritePropertyName("type");
                    writer.WriteValue("groupe");
                    WriteChildrenNodes(firstObjectNode, 0, writer);

                    writer.WriteEndObject();
                }

                result = stringWriter.ToString();

            }
            catch (Exception ex)
            {
                Logger.Warning("Error while serializing the objects tree {0}\n{1}", ex.Message, ex.StackTrace);
            }
        }

        _panneauDroiteWebView.SetArbreData(result);
        _panneauDroiteWebView.SelectionneRacine();
        UpdateGizmoVisibility();
    }

    //parcours récursif de l'arbre de scene Godot pour affichage dans l'UI de l'editeur
    internal static void WriteChildrenNodes(GameObject parentGO, int depth, JsonTextWriter writer)
    {
        writer.WritePropertyName("enfants");
        writer.WriteStartArray();

        for (int i = 0; i < parentGO.transform.ChildrenTransforms.Count; ++i)
        {
            GameObject childObject = parentGO.transform.ChildrenTransforms[i].gameObject;

            try
            {
                EditorGameObjectInfo goInfo = childObject.GetComponent<EditorGameObjectInfo>();
                writer.WriteStartObject();

                // A group has an info component and no template, import source or prefab name.
                // Only groups have their children listed.
                if (goInfo != null && string.IsNullOrEmpty(goInfo.FromTemplate) && string.IsNullOrEmpty(goInfo.ImportSource) && string.IsNullOrEmpty(goInfo.PrefabName))
                {
                    //groups/folders
                    writer.WritePropertyName("type");
                    writer.WriteValue("groupe");

                    //read chilrden only for groups folders
                    if (childObject.transform.ChildrenTransforms.Count > 0)
                        WriteChildrenNodes(childObject, depth + 1, writer);
                }
                else if (goInfo != null)
                {
                    //return an empty children list (this is expected also by client javascript code)
                    writer.WritePropertyName("enfants");
                    writer.WriteStartArray();
                    writer.WriteEndArray();

                    //determine node's icon
                    writer.WritePropertyName("type");
                    if (!string.IsNullOrEmpty(goInfo.ImportSource))
                        writer.WriteValue("import");
                    else if (!string.IsNullOrEmpty(goInfo.FromTemplate))
                    {
                        //special case for photosphere 'type'
                        bool isSphere = childObject.Node3D.SceneFilePath.ToLower().Contains("/sphere");
                        if (!isSphere)
                        {
                            //look up on direct children only
                            if (childObject.transform.ChildrenTransforms.Count == 1)
                            {
                                if(childObject.transform.ChildrenTransforms[0].Node3D.SceneFilePath.ToLower().Contains("/sphere"))
                                    isSphere = true;
                            }

                        }
                        if (isSphere)
                            writer.WriteValue("photo_360");
                        else
                            writer.WriteValue("assemblage");
                    }
                    else
                    {
                        // Reached when only PrefabName is set. Objects with no info component get
                        // neither type nor children, only id and name.
                        writer.WriteValue("group");
                    }               
                }

                writer.WritePropertyName("noeud_id");
                writer.WriteValue(Uri.EscapeDataString(childObject.name));
                writer.WritePropertyName("noeud_nom");
                writer.WriteValue(Uri.EscapeDataString(childObject.name));

                writer.WriteEndObject();
            } catch (Exception ex)
            {
                Logger.Warning("Error while serializing the objects tree for gameobject named '{0}' {1}\n{2}",childObject.name, ex.Message, ex.StackTrace);
            }
        }

        writer.WriteEndArray();
    }
    #endregion
    #region PanneauDroite TabButton events handling

    /// <summary>
    /// Handles the Properties Panel tab buttons with prexisting actions created in the editor UI editor
    /// </summary>
    private void PropertiesPanelTabButton_Pressed(string buttonId)
    {
        _nodeInfoContainer.Visible = false;
        _transformInfoContainer.Visible = false;
        _transformTabButton.SetPressedNoSignal(false);
        _nodeTabButton.SetPressedNoSignal(false);

        if (buttonId == "Transform")
        {
            _transformInfoContainer.Visible = true;
            _transformTabButton.SetPressedNoSignal(true);
        }
        else if (buttonId == "Node")
        {
            _nodeInfoContainer.Visible = true;
            _nodeTabButton.SetPressedNoSignal(true);
        }
    }
    #endregion

    #region methodes utilitaires (couper une URL, générer un template_id, etc.)

    /// <summary>
    /// Binds the GameObject to a template imported from a file
    /// tplId is created only if its not declared in the current scene file
    /// </summary>
    /// <param name="targetGo">the game object to bind</param>
    /// <param name="targetGoPath">the path of the game object in the scene file</param>
    /// <param name="object_id">the id of the imported object</param>
    /// <param name="url">the relative url of the template file</param>
    private void SetTemplateIdByTemplateSrc(GameObject targetGo, string targetGoPath, int object_id, string url)
    {
        EditorGameObjectInfo goInfo = targetGo.GetComponent<EditorGameObjectInfo>();

        string newTpl = GetOrCreateTemplateId(object_id, url);
        string assemblageText = default, assemblageUrl = default;

        // Nothing is rebuilt when the object already uses this template. The jobs runner is still
        // activated below.
        if (newTpl != goInfo.FromTemplate)
        {
            //clear gameObject
            if (!string.IsNullOrEmpty(goInfo.FromTemplate))
            {
                // The children are copied into a list first, because unparenting them while
                // enumerating would change the collection being read.
                var childrenTransforms = new List<Transform>();
                foreach (var childTransform in targetGo.transform.ChildrenTransforms)
                    childrenTransforms.Add(childTransform);

                foreach (var childTransform in childrenTransforms)
                    childTransform.parent = null;

                Logger.Error("Removing the components of an object is not yet supported, you must reload the scene for accurate simulation");
            }

            var templateSrc = GetTemplateSrc(newTpl);

            // The cache is keyed by template id, so a template is downloaded once and then reused
            // by later imports.
            bool resourceIsAlreadyInCache = _cache.TryGetTransientTemplate(newTpl, out assemblageText, out assemblageUrl);

            if (!resourceIsAlreadyInCache)
            {
                //download the resource and store it in the cache
                assemblageText = SyncLoadResourceFromURL(GetAbsoluteUrl(url, _selectedFileUrl));
                _cache.AddTransientTemplate(newTpl, assemblageText, url);
            }

            List<string>templatesIdsDependencies = new List<string>();
            List<string> prefabsUrlDependencies = new List<string>();
            string assemblageCachedResXmlText = string.Empty;
            string assemblageAbsoluteUrl = string.Empty;
            Dictionary<string, string> nodesTemplatesIds = new Dictionary<string, string>();

            // The text goes through a UTF-8 stream because the factory only reads from a
            // StreamReader. Position is reset to 0 so reading starts at the beginning.
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(assemblageText);
                    writer.Flush();

                    stream.Position = 0;
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true))
                    {
                        _prefabFactoryXML.InstanciateFromXMLStream(GetAbsoluteUrl(url, _selectedFileUrl), reader, targetGo.transform, templatesIdsDependencies, prefabsUrlDependencies, nodesTemplatesIds, out assemblageCachedResXmlText, out assemblageAbsoluteUrl, true);
                    }
                }
            }

            goInfo.FromTemplate = newTpl;
            if (_cyrilorSceneXmlFile.HasAttribute(targetGoPath, null, "from_template"))
                _cyrilorSceneXmlFile.UpdateXmlAttributeValue(targetGoPath, null, "from_template", goInfo.FromTemplate);
            else
                _cyrilorSceneXmlFile.AddAttribute(targetGoPath, null, "from_template", goInfo.FromTemplate);
        }

        UIActionTriggered?.Invoke(this, new LiveEditorUIEventArgs("ActivatePrefabFactoryJobsRunner", new List<string>()));
    }

    private string GetTemplateSrc(string templateId)
    {
        var xmlTplDeclarations = _cyrilorSceneXmlFile.GetTemplatesDeclarations();
        foreach(var declaration in xmlTplDeclarations)
        {
            if (templateId == declaration.Key)
                return declaration.Value;
        }
        return string.Empty;
    }

    /// <summary>
    /// Gets an existing template id for the given object id or generates and register a new one
    /// tplId is created only if its not declared in the current scene file
    /// </summary>
    /// <param name="object_id">the id of the object</param>
    /// <param name="url">the template src registered with a new declaration</param>
    /// <returns>A unique id (string)</returns>
    private string GetOrCreateTemplateId(int object_id, string url)
    {
        // The template id comes from the object id only, e.g. 42 gives "tpl_42". The URL is
        // declared only on first use, and later imports of the same object keep that first URL.
        string templateId = $"tpl_{object_id}";
        Dictionary<string, string> xmlTplDeclarations = _cyrilorSceneXmlFile.GetTemplatesDeclarations();
        if (xmlTplDeclarations.Keys.Contains(templateId))
            return templateId;
        else
        {
            _cyrilorSceneXmlFile.AddTemplateDeclaration(templateId, url);
            return templateId; //newly created and registered
        }
    }

    private string RelativeFromAbsolute(string absolutePath, string referencePath)
    {
        return PathBuilder.GetRelativeUrlFromAbsoluteWithReference(absolutePath, referencePath);
    }
    /// <summary>
    /// Generates a template id from a relative template src, unique among the declared templates
    /// (path parts joined with '_', '.xml' extension removed, numeric suffix on conflict)
    /// </summary>
    /// <param name="relativeTemplateSrc"></param>
    /// <returns></returns>
    private string GenerateTemplateId(string relativeTemplateSrc)
    {
        // For example, "../models/chair.XML" gives "models_chair". If that id is already declared,
        // the result is "models_chair_1", then "models_chair_2", and so on. The input needs at
        // least one segment other than '.' or '..'.
        List<string> groups = relativeTemplateSrc.Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).ToList();
        groups.RemoveAll(s => s == ".." || s == ".");
        if (groups[groups.Count - 1].ToLower().EndsWith(".xml"))
            groups[groups.Count - 1] = groups[groups.Count - 1].Substring(0, groups[groups.Count - 1].Length - 4);

        var prefix = string.Join('_', groups);
        //---
        string attempt = prefix;
        int id = 0;

        Dictionary<string, string> xmlTplDeclarations = _cyrilorSceneXmlFile.GetTemplatesDeclarations();

        bool bUnique = false;
        while (bUnique == false)
        {
            attempt = prefix;
            if (id > 0)
                attempt = prefix + "_" + id;
            if (!xmlTplDeclarations.ContainsKey(attempt))
                bUnique = true;

            ++id;
        }

        return attempt;
    }

    private void WriteLogMessagesToPanneauBasConsole()
    {
        // At most 20 messages are written per frame, so a burst of logs is spread over several
        // frames.
        int iter = 20;
        while(_logsBuffer.Count > 0 && iter > 0)
        {
            --iter;
            if (_logsBuffer.TryDequeue(out Tuple<DateTime, int, RalraDor.Network.CommonLibrary.Logger.LoggerLevels, string> capturedLog))
            {
                // Each line holds the date, the thread id padded to 3 characters, the level padded
                // to 8, then the message.
                _panneauBasWebView.WriteToConsole(string.Format("\n{0} T:{1} [{2}]: {3}", capturedLog.Item1, capturedLog.Item2.ToString().PadRight(3), capturedLog.Item3.ToString().PadRight(8), capturedLog.Item4));
            }
        }
    }
    #endregion

    /// <summary>
    /// Updates the object info panel and writes the buffered log messages to the console each frame
    /// </summary>
    /// <param name="delta"></param>
    public override void _Process(double delta)
    {            
            // This is the fast mode, so the form is pushed only when a displayed value changed.
            UpdateObjectInfo(true);
            WriteLogMessagesToPanneauBasConsole();            
    }


    private string SyncLoadResourceFromURL(string absoluteUrl)
    {
        try
        {

            string resContent;

            System.Net.WebRequest request = System.Net.WebRequest.Create(absoluteUrl);
            request.Credentials = System.Net.CredentialCache.DefaultCredentials;

            System.Net.WebResponse response = request.GetResponse();

            // Only http and https responses are checked for an OK status.
            if (absoluteUrl.ToLower().StartsWith("http://") || absoluteUrl.ToLower().StartsWith("https://"))
            {
                if (((System.Net.HttpWebResponse)response).StatusCode != System.Net.HttpStatusCode.OK)
                {
                    response.Close();
                    throw new Exception(string.Format("LiveEditorUI: Error downloading a dependency '{0}' : {1}", absoluteUrl, ((System.Net.HttpWebResponse)response).StatusDescription));
                }
            }

            using (Stream stream = response.GetResponseStream())
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                resContent = sr.ReadToEnd();
            }
            response.Close();

            return resContent;
        }
        catch
        {
            // The error is logged, then rethrown for the caller to handle.
            String errMsg = string.Format("An exception was triggered while trying to download the file '{0}'", absoluteUrl);
            RalraDor.Metaverse.FakeUnity.Debug.Log(errMsg);
            throw;
        }
    }

    //with bytearray response for images
    private byte[] SyncLoadResourceBytesFromURL(string absoluteUrl)
    {
        try
        {
            byte[] resContent;

            System.Net.WebRequest request = System.Net.WebRequest.Create(absoluteUrl);
            request.Credentials = System.Net.CredentialCache.DefaultCredentials;

            System.Net.WebResponse response = request.GetResponse();

            if (absoluteUrl.ToLower().StartsWith("http://") || absoluteUrl.ToLower().StartsWith("https://"))
            {
                if (((System.Net.HttpWebResponse)response).StatusCode != System.Net.HttpStatusCode.OK)
                {
                    response.Close();
                    throw new Exception(string.Format("LiveEditorUI: Error downloading a dependency '{0}' : {1}", absoluteUrl, ((System.Net.HttpWebResponse)response).StatusDescription));
                }
            }

            using (Stream stream = response.GetResponseStream())
            {
                System.IO.MemoryStream ms = new MemoryStream();
                // The copy uses a 1 MiB buffer.
                stream.CopyTo(ms, 1048576); //buffer size 1MB
                resContent = ms.ToArray();
            }
            response.Close();

            return resContent;
        }
        catch
        {
            String errMsg = string.Format("An exception was triggered while trying to download the file '{0}'", absoluteUrl);
            RalraDor.Metaverse.FakeUnity.Debug.Log(errMsg);
            throw;
        }
    }

    private string GetAbsoluteUrl(string url, string sourceUrl)
    {
        return PathBuilder.GetAbsoluteUrl(url, sourceUrl);
    }
}
