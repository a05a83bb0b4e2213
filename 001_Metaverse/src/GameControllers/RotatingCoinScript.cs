using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;

/// <summary>
/// Coin placed through Initialize. Its Start runs only through the reactor hook below.
/// </summary>
public class RotatingCoinScript : MonoBehaviour, IEngineReactorBehaviour
{
    bool _isInitialized = false;
    Vector3 _initialPosition;
    GameObject _cylinderGO;
    private void Start()
    {

        // The prefab needs a child named "Cylinder".
        _cylinderGO = transform.Find("Cylinder").gameObject;

        // Initialize may run before Start, so the stored position is applied again here. Without
        // Initialize the transform is left as it is.
        if (_isInitialized)
        {
            this.transform.position = _initialPosition;
        }

    }


    public void Initialize(Vector3 initialPosition)
    {
        _initialPosition = initialPosition;
        this.transform.position = _initialPosition;
        _isInitialized = true;
    }

    private void Update()
    {
    }

    #region IEngineReactorBehaviour methods

    /// <summary>
    /// This property is used to ensure that awake and start are called once only
    /// </summary>
    public bool IsStartedAndAwoken { get; set; }


    /// <summary>
    /// This method is automatically called by Godot after the gameobject has been added to the scene tree
    /// </summary>
    public void OnStartByReactor()
    {
        this.Start();
    }

    /// <summary>
    /// This method is automatically called by Godot
    /// </summary>
    public void OnAwakeByReactor()
    {
    }

    /// <summary>
    /// This method is automatically called by Godot every frame (default is 60 times per second)
    /// </summary>
    public void OnUpdateByReactor()
    {
        this.Update();
    }

    /// <summary>
    /// Fixed update that is used only for calcultations for game engine physics <br></br>
    /// it is called every 1/60th of second, even if FPS is set to 30
    /// </summary>
    public void OnFixedUpdateByReactor()
    {

    }

    /// <summary>
    /// This method is automatically called by Godot after the gameobject has been deleted
    /// </summary>
    public void OnDestroyByReactor()
    {
    }

    #endregion
}
