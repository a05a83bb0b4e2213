/*
 * Drives a pair of sliding airlock doors between their closed positions and positions shifted
 * along z, triggered by a switch collision or by routed in-game messages. Awake finds the child
 * objects by name and records both door endpoints. Open and Close only change the state, hold-open
 * timer and sounds. Update advances one shared progress value each frame and moves both doors by
 * interpolation, and once the doors are open it counts down the hold-open delay and closes them.
 * The engine reactor runs Awake and Update through its hook methods.
 */
using System;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using Logger = RalraDor.Network.CommonLibrary.Logger;

public class BigAirlockController : MonoBehaviour, IEngineReactorBehaviour, IMessageConsumer
{
    public enum DoorsOpenState
    {
        Closed = 0,
        Opening,
        Open,
        Closing
    }

    // Change this value to control the speed.
    private float _openCloseSpeedFactor = 0.2f;

    /// <summary>
    /// The doors move this far in opposite directions: the left one by +3.5 on z and the right one
    /// by -3.5.
    /// </summary>
    private float _distanceToMove = 3.5f;

    private GameContext _gameContextInstance = null;

    private GameObject _doorLeftGO = null;
    private GameObject _doorRightGO = null;

    private Vector3 _doorLeftPositionWhenClosed;
    private Vector3 _doorRightPositionWhenClosed;

    private Vector3 _doorLeftPositionWhenOpen;
    private Vector3 _doorRightPositionWhenOpen;

    /// <summary>
    /// Runs from 0 to 1 over the current movement and is reset to 0 when the movement ends. At 0.2
    /// per second, a full movement takes about 1 / 0.2 = 5 seconds.
    /// </summary>
    private float _openOrClosingProgress = 0.0f;

    private GameObject _doorOpenSwitch = null;

    private AudioSource _openCloseAudioSource = null;
    private AudioSource _openDoorAlarmAudioSource = null;

    private float _closeCountdown = 0.0f;
    private bool _autoClosePending = false;

    public DoorsOpenState OpenState { get; private set; }

    public void Initialize(GameContext gameContextInstance)
    {
        _gameContextInstance = gameContextInstance;
        OpenState = DoorsOpenState.Closed;
    }

    private void Awake()
    {
        try
        {
            _doorLeftGO = this.transform.Find("porte-gauche").gameObject;
            _doorLeftPositionWhenClosed = _doorLeftGO.transform.position;
            // The open positions are offsets from wherever the doors stand when Awake runs, so the
            // doors must be closed at that moment.
            _doorLeftPositionWhenOpen = _doorLeftGO.transform.position + new Vector3(0, 0, _distanceToMove);

            _doorRightGO = this.transform.Find("porte-droite").gameObject;
            _doorRightPositionWhenClosed = _doorRightGO.transform.position;
            _doorRightPositionWhenOpen = _doorRightGO.transform.position + new Vector3(0, 0, -_distanceToMove);

            _doorOpenSwitch = this.transform.Find("DoorOpenSwitch").gameObject;
            // Each collision with the switch opens the doors and holds them open for 5 seconds.
            _doorOpenSwitch.GetComponent<DoorOpenSwitchScript>().CollisionEnters += OnDoorSwitch_CollisionEnters;

            _openCloseAudioSource = this.transform.Find("OpenCloseAudioSource").GetComponent<AudioSource>();
            _openDoorAlarmAudioSource = this.transform.Find("OpenDoorAlarmAudioSource").GetComponent<AudioSource>();
        }
        catch (Exception e)
        {
            // The lookups stop at the first child that can't be found, and every field after it
            // keeps its null value.
            Logger.Error("Exception in BigAirlockController: {0}\n{1}", e.Message, e.StackTrace);
        }
    }

    public void Open(float keepOpenForDelay)
    {
        // turned back while closing, the doors open from where they are
        if (OpenState == DoorsOpenState.Closing)
            _openOrClosingProgress = 1.0f - _openOrClosingProgress;
        // For example, closing at progress 0.3 leaves the doors 70% open. Flipping to 1 - 0.3 =
        // 0.7 on the opening lerp gives the same spot, so the doors don't jump.
        OpenState = DoorsOpenState.Opening;
        // Calling Open while the doors are already open resets this delay. The next Update finds
        // the left door at its target, so the state returns to Open and the alarm starts again.
        _closeCountdown = keepOpenForDelay;
        _autoClosePending = true;
        _openCloseAudioSource.Play();
    }

    public void Close()
    {
        // turned back while opening, the doors close from where they are
        if (OpenState == DoorsOpenState.Opening)
            _openOrClosingProgress = 1.0f - _openOrClosingProgress;
        OpenState = DoorsOpenState.Closing;
        // Cancelling the pending auto-close stops Update's countdown from calling Close a second
        // time.
        _autoClosePending = false;
        _openDoorAlarmAudioSource.Stop();
        _openCloseAudioSource.Play();
    }

    private void OnDoorSwitch_CollisionEnters(object sender, EventArgs args)
    {
        Logger.Debug("DoorOpenSwitch hit");
        Open(5);
    }

    private void Update()
    {
        // the doors are kept open for the delay once they are open
        if (_autoClosePending && OpenState == DoorsOpenState.Open)
        {
            _closeCountdown -= Time.deltaTime;
            // With a delay of 5, the doors close on the first frame where more than 5 seconds have
            // passed since they became Open.
            if (_closeCountdown < 0)
            {
                Close();
            }
        }

        if (OpenState == DoorsOpenState.Opening)
        {
            // Only the left door's distance is checked. The right door follows because both doors
            // use the same progress value.
            if (Vector3.Distance(_doorLeftGO.transform.position, _doorLeftPositionWhenOpen) > 0.001)
            {
                // Once progress reaches 1, the lerp puts the doors on their target, and on the
                // next frame the distance check ends the movement.
                if (_openOrClosingProgress < 1.0f)
                    _openOrClosingProgress += Time.deltaTime * _openCloseSpeedFactor;

                // Distance between the current position and the start position is less than the distance to reach the
                // target position. So it should find the corresponding alpha value.
                // lerped value is between 0 and 1.0f, it's a percentage of the distance to cover.
                _doorLeftGO.transform.position = Vector3.Lerp(_doorLeftPositionWhenClosed,
                    _doorLeftPositionWhenOpen, _openOrClosingProgress);

                _doorRightGO.transform.position = Vector3.Lerp(_doorRightPositionWhenClosed,
                    _doorRightPositionWhenOpen, _openOrClosingProgress);
            }
            else
            {
                // Resetting here lets the next movement start from progress 0. The alarm starts
                // only once the doors are fully open.
                _openOrClosingProgress = 0.0f;
                OpenState = DoorsOpenState.Open;
                _openDoorAlarmAudioSource.Play();
            }
        }
        else if (OpenState == DoorsOpenState.Closing)
        {
            if (Vector3.Distance(_doorLeftGO.transform.position, _doorLeftPositionWhenClosed) > 0.001)
            {
                if (_openOrClosingProgress < 1.0f)
                    _openOrClosingProgress += Time.deltaTime * _openCloseSpeedFactor;

                // inverting Start and End Destinations
                _doorLeftGO.transform.position = Vector3.Lerp(_doorLeftPositionWhenOpen,
                    _doorLeftPositionWhenClosed, _openOrClosingProgress);

                _doorRightGO.transform.position = Vector3.Lerp(_doorRightPositionWhenOpen,
                    _doorRightPositionWhenClosed, _openOrClosingProgress);
            }
            else
            {
                _openOrClosingProgress = 0.0f;
                // No alarm is needed here because Close already stopped it.
                OpenState = DoorsOpenState.Closed;
            }
        }
    }

    public void ProcessMessage(InGameMessage message)
    {
        if (message.Route == "@/BigAirlock/OpenDoors")
        {
            // The message body is read as whole seconds to hold the doors open, and int.Parse
            // throws if the text isn't an integer.
            Open(int.Parse(message.Message));
        }
        else if (message.Route == "@/BigAirlock/CloseDoors")
        {
            Close();
        }
    }

    public bool IsStartedAndAwoken { get; set; }

    public void OnStartByReactor()
    {
    }

    public void OnAwakeByReactor()
    {
        // The setup runs through the reactor's awake hook, and the start hook does nothing.
        Awake();
    }

    public void OnUpdateByReactor()
    {
        // Each reactor tick moves the doors by one frame's worth of progress.
        Update();
    }

    public void OnFixedUpdateByReactor()
    {
    }

    public void OnDestroyByReactor()
    {
    }
}
