using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;

/// <summary>
/// A disc that grows from zero to full width when opening and shrinks back when closing. When
/// autonomous, it opens and closes at random intervals and announces each change.
/// </summary>
public class VortexController : MonoBehaviour, IEngineReactorBehaviour
{
    public enum VortexOpenState
    {
        Closed,
        Opening,
        Open,
        Closing
    }

    /// <summary>
    /// Progress per second. Opening takes about 5 s at 0.2 and closing about 2 s at 0.5.
    /// </summary>
    private float _openSpeedFactor = 0.2f;
    private float _closeSpeedFactor = 0.5f;

    /// <summary>
    /// Only x and z change. The disc keeps its 0.1 thickness in both states.
    /// </summary>
    private Vector3 _scaleWhenOpen = new Vector3(7.5f, 0.1f, 7.5f);
    private Vector3 _scaleWhenClosed = new Vector3(0, 0.1f, 0);
    private float _openOrClosingProgress = 0;

    public VortexOpenState OpenState { get; private set; }

    GameContext _gameContextInstance;
    int _vortexId;
    SceneryNetworkController _networkController;

    /// <summary>
    /// Awake must have run first, because Open and Close play the audio sources found there.
    /// </summary>
    public void Initialize(GameContext gameContextInstance, int vortexId, SceneryNetworkController networkController)
    {
        _gameContextInstance = gameContextInstance;
        _vortexId = vortexId;
        _networkController = networkController;

        transform.localScale = _scaleWhenClosed;
        OpenState = VortexOpenState.Closed;
        transform.localScale = _scaleWhenClosed;
    }

    float _countDownToNextDecision = 4;
    bool _isAutonomous = false;

    AudioSource _openAudioSource;
    AudioSource _closeAudioSource;

    public void SetAutonomous(bool autonomous)
    {
        _isAutonomous = autonomous;
    }


    public Vector3 GetDirectionVector()
    {
        return this.transform.up;

    }

    public Vector3 GetPosition()
    {
        return this.transform.position;
    }

    public void Open()
    {
        OpenState = VortexOpenState.Opening;

        _openAudioSource.Play();

        // Only an autonomous vortex sends @/Vortex/Open. The send is unreliable and is dropped
        // while the network controller is not connected.
        if (_isAutonomous)
        {
            var msgToSend = new InGameMessage("@/Vortex/Open", _vortexId.ToString());
            _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
        }
    }
    public void Close()
    {
        OpenState = VortexOpenState.Closing;
        _closeAudioSource.Play();

        // Same rule as Open, with @/Vortex/Close.
        if (_isAutonomous)
        {
            var msgToSend = new InGameMessage("@/Vortex/Close", _vortexId.ToString());
            _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
        }
    }

    private void Awake()
    {
        _openAudioSource = transform.Find("OpenAudioSource").GetComponent<AudioSource>();
        _closeAudioSource = transform.Find("CloseAudioSource").GetComponent<AudioSource>();
    }
    private void FixedUpdate()
    {
        if (_isAutonomous)
        {
            _countDownToNextDecision -= Time.deltaTime;

            if (_countDownToNextDecision < 0)
            {
                // Next(4, 24) waits 4 to 23 seconds. The countdown is reset even when the vortex
                // is mid-transition and the turn is skipped.
                _countDownToNextDecision = _gameContextInstance.RandomGenerator.Next(4, 24);

                if ((OpenState == VortexOpenState.Closed) || (OpenState == VortexOpenState.Open))
                {
                    // Next(0, 2) returns 0 or 1, so each decision has an even chance of changing
                    // the state.
                    var doUpdate = _gameContextInstance.RandomGenerator.Next(0, 2) == 0;

                    if (doUpdate)
                    {
                        if (OpenState == VortexOpenState.Closed)
                            Open();
                        else if (OpenState == VortexOpenState.Open)
                            Close();
                    }
                }
            }
        }


    }

    private void Update()
    {
        if (OpenState == VortexOpenState.Opening)
        {
            // The phase ends once the scale is within 0.01 of the open size.
            if (Vector3.Distance(_scaleWhenOpen, transform.localScale) > 0.01)
            {
                if (_openOrClosingProgress < 1.0)
                    _openOrClosingProgress += Time.deltaTime * _openSpeedFactor;

                transform.localScale = Vector3.Lerp(_scaleWhenClosed, _scaleWhenOpen, _openOrClosingProgress);
            }
            else
            {
                // Reset so the next transition starts its lerp from its own start value.
                _openOrClosingProgress = 0;
                OpenState = VortexOpenState.Open;
            }
        }
        else if (OpenState == VortexOpenState.Closing)
        {
            if (Vector3.Distance(_scaleWhenClosed, transform.localScale) > 0.01)
            {
                if (_openOrClosingProgress < 1.0)
                    _openOrClosingProgress += Time.deltaTime * _closeSpeedFactor;

                // Closing always lerps from the full open size, not from the current scale.
                transform.localScale = Vector3.Lerp(_scaleWhenOpen, _scaleWhenClosed, _openOrClosingProgress);
            }
            else
            {
                _openOrClosingProgress = 0;
                OpenState = VortexOpenState.Closed;
            }
        }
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
    }

    /// <summary>
    /// This method is automatically called by Godot
    /// </summary>
    public void OnAwakeByReactor()
    {
        this.Awake();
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
        this.FixedUpdate();
    }

    /// <summary>
    /// This method is automatically called by Godot after the gameobject has been deleted
    /// </summary>
    public void OnDestroyByReactor()
    {
    }

    #endregion
}
