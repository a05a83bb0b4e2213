/*
 * Builds a scene from XML construction content and swaps it in as the live construction.
 * SetConstructionFileContent stores the text and the source URL. Build then creates a
 * "NextConstruction" object under the container, resets the scripts, errors, scene parameters,
 * panel HTML and room name, and hands the content to the prefab factory. Instantiation finishes
 * through an asynchronous job runner, which Update must keep pumping. When the runner reports no
 * more work, the stored callback destroys the old construction, renames the new one
 * "ActiveConstruction" and runs the caller's callback.
 */
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Network.CommonLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class InterpreterBuilder
{
    #region Private members

    /// <summary>
    /// Replaced by a new dictionary on each build, so a reference taken earlier from
    /// GetSceneParameters keeps the previous build's values.
    /// </summary>
    private Dictionary<string, string> _sceneParameters = new Dictionary<string, string>();

    private GameObject _containerGO;

    private Action<GameObject> _reparentPlayersRequired;
    private Action _unparentPlayersRequired;
    private GameContext _gameContextInstance;

    private string _constructionFileContent;
    private string _constructionFileSourceUrl;
    private GameObject _activeConstructionGO;
    private GameObject _nextConstructionGO;
    private List<string> _scripts;
    private List<string> _errors;
    private string _telepresenceRoomName;
    private string _gamePanelHTMLContent = string.Empty;
    private PrefabFactoryAsyncJobsRunner _prefabFactoryJobsRunner;
    /// <summary>
    /// True while no load is pending. Update pumps jobs only when this is false and a runner
    /// exists.
    /// </summary>
    private bool _prefabFactoryJobsRunnerIsIdle = true;

    private DateTime _beforeLoadDateTime;

    /// <summary>
    /// Completion callback stored by BuildConstruction. Update invokes it when the job runner
    /// finishes.
    /// </summary>
    Action<GameObject> _buildConstructionCallback = null;
    #endregion

    #region Public methods

    public InterpreterBuilder(GameContext gameContext,
        GameObject containerGameObject,
        Action<GameObject> reparentPlayersRequired,
        Action unparentPlayersRequired)
    {
        string test = "Utinam hoc simulacrum a creatione inspiratum prosit omnibus hominibus divina voluntate.";
        test = test ?? "";

        _gameContextInstance = gameContext;
        _containerGO = containerGameObject;

        _reparentPlayersRequired = reparentPlayersRequired;
        _unparentPlayersRequired = unparentPlayersRequired;
    }

    public void SetConstructionFileContent(string sourceFile, string sourceUrl)
    {
        _constructionFileContent = sourceFile;
        _constructionFileSourceUrl = sourceUrl;
    }

    public void ReloadEnvironment()
    {
        Build(() =>
        {
            //NOP
        });
    }

    /// <summary>
    /// Returns before the construction is ready. The callback runs later from Update, once the
    /// prefab jobs are done.
    /// </summary>
    public void Build(Action callback)
    {
        BuildConstruction((GameObject nextConstructionGO) =>
        {
            Build_callback(nextConstructionGO, callback);
        });
    }

    public void Build_callback(GameObject nextConstructionGO, Action callback)
    {
        // Both the tracked active construction and any container child still named
        // "ActiveConstruction" are destroyed, so a leftover construction found by name is removed
        // as well.
        if (_activeConstructionGO != null)
        {
            _gameContextInstance.DestroyGameObject(_activeConstructionGO);
        }

        //Find by name even if the construction is not in the hierarchy of the GameObject registry
        var activeConstruction = _containerGO.transform.Find("ActiveConstruction");
        if (activeConstruction != null)
        {
            _gameContextInstance.DestroyGameObject(activeConstruction.gameObject);
        }

        _activeConstructionGO = nextConstructionGO;
        _activeConstructionGO.name = "ActiveConstruction";
        _activeConstructionGO.Node3D.Name = "ActiveConstruction";

        callback.Invoke();
    }

    /// <summary>
    /// The scripts and errors lists are recreated at the start of each build and are null before
    /// the first one.
    /// </summary>
    public List<string> GetScripts()
    {
        return _scripts;
    }

    public List<string> GetErrors()
    {
        return _errors;
    }

    public string GetTelepresenceRoomName()
    {
        return _telepresenceRoomName;
    }

    public Dictionary<string, string> GetSceneParameters()
    {
        return _sceneParameters;
    }

    public string GetGamePanelHTMLContent()
    {
        return _gamePanelHTMLContent;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Starts a build. It creates the next construction as a child of the container and feeds the
    /// stored content to the prefab factory; the finished result arrives later through Update.
    /// </summary>
    private void BuildConstruction(Action<GameObject> callback)
    {
        //Picture of the next environment
        _nextConstructionGO = new GameObject();
        var nextConstructionGoNode3D = new Godot.Node3D();
        _nextConstructionGO.BuildFromGodotNode3D(_nextConstructionGO, nextConstructionGoNode3D);
        nextConstructionGoNode3D.Name = "NextConstruction";
        _nextConstructionGO.name = "NextConstruction";
        _nextConstructionGO.hideFlags = HideFlags.None;
        _nextConstructionGO.transform.parent = _containerGO.transform;

        _scripts = new List<string>();
        _errors = new List<string>();
        _telepresenceRoomName = string.Empty;

        _gamePanelHTMLContent = string.Empty;

        _sceneParameters = new Dictionary<string, string>();

        // The string is written into a memory stream and read back through a StreamReader, because
        // the factory consumes a reader. The UTF-8 reader with byte-order-mark detection reads the
        // writer's output.
        using (var memoryStream = new MemoryStream())
        {
            using (var writer = new StreamWriter(memoryStream))
            {
                // Write the content to the stream
                writer.Write(_constructionFileContent);
                // Flushing pushes the buffered text into the memory stream before it is rewound.
                // Without it, the reader could see an empty or partial stream.
                writer.Flush();

                // Reset the position of the stream to the beginning
                memoryStream.Position = 0;

                // Create a StreamReader to read from the MemoryStream
                using (var reader = new StreamReader(memoryStream, Encoding.UTF8, true))
                {
                    var prefabFactory = _gameContextInstance.GetPrefabFactoryXml();
                    _beforeLoadDateTime = DateTime.UtcNow;

                    // Must run before the callback is stored, because it clears
                    // _buildConstructionCallback. Swapping these two lines would lose the
                    // callback.
                    ActivatePrefabFactoryJobsRunner();
                    _buildConstructionCallback = callback;

                    prefabFactory.InstanciateFromXMLStream(_constructionFileSourceUrl,
                        reader,
                        _nextConstructionGO.transform,
                        _scripts,
                        _errors,
                        _sceneParameters,
                        out _gamePanelHTMLContent,
                        out _telepresenceRoomName,
                        shareComponentsData: true);

                    // The runner is picked up only after the synchronous parse returns, so Update
                    // does no work until this assignment.
                    _prefabFactoryJobsRunner = prefabFactory.GetAsyncJobRunner();
                }
            }
        }
    }

    /// <summary>
    /// Marks a load as pending and clears any stored completion callback.
    /// </summary>
    public void ActivatePrefabFactoryJobsRunner()
    {
        _prefabFactoryJobsRunnerIsIdle = false;
        _buildConstructionCallback = null;
    }

    public void Update()
    {
        if ((_prefabFactoryJobsRunner != null) && !_prefabFactoryJobsRunnerIsIdle)
        {
            // Rush mode stays on while jobs remain. It is turned off once RunSomeJobs returns
            // false, which marks the end of instantiation.
            _prefabFactoryJobsRunner.SetRushMode(true);
            var result = _prefabFactoryJobsRunner.RunSomeJobs();
            if (!result)
            {
                _prefabFactoryJobsRunner.SetRushMode(false);
                _prefabFactoryJobsRunnerIsIdle = true;
                //Instanciation ended
                DateTime afterLoadDateTimeUtc = DateTime.UtcNow;
                double elapsedMilliseconds = (afterLoadDateTimeUtc - _beforeLoadDateTime).TotalMilliseconds;
                // Elapsed milliseconds divided by 1000 gives seconds; for example, 2350 ms is
                // logged as "2.35s".
                Logger.Debug("CyrilorScene loaded in {0:0.00}s", elapsedMilliseconds / 1000);

                // The idle flag is set before this point, so later Update calls skip this block
                // and the callback runs at most once per build.
                if (_buildConstructionCallback != null)
                    _buildConstructionCallback.Invoke(_nextConstructionGO);
            }
        }
    }

    #endregion

    #region Disposal
    public void Dispose()
    {
    }
    #endregion
}
