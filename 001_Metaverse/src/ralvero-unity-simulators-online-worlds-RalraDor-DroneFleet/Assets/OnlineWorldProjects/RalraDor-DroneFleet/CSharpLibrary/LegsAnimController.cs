/*
 * Stores the legs' 2D animator value and enables input tracking for the local player once both
 * Initialize and Awake have run, whichever comes first.
 */
using RalraDor.Metaverse.FakeUnity;
using Logger = RalraDor.Network.CommonLibrary.Logger;
using Vector2 = RalraDor.Metaverse.FakeUnity.Vector2;

public class LegsAnimController : MonoBehaviour
{
    private Vector2 _animatorValues = Vector2.zero;

    private bool _isAwoken = false;
    private bool _isInitialized = false;

    private bool _isLocalPlayer = false;

    public void Initialize(bool isLocalPlayer)
    {
        _isLocalPlayer = isLocalPlayer;

        // If Awake already ran, enable tracking now; otherwise Awake does it once it sees
        // _isInitialized set.
        if (_isAwoken && _isLocalPlayer)
            EnableUserInputEventsTracking();

        _isInitialized = true;
    }

    private void EnableUserInputEventsTracking()
    {
    }

    private void Awake()
    {
        if (_isInitialized && _isLocalPlayer)
            EnableUserInputEventsTracking();

        _isAwoken = true;
    }

    private void Start()
    {
    }

    public Vector2 GetAnimatorValues()
    {
        return _animatorValues;
    }

    public void SetAnimatorValues(Vector2 newValue)
    {
        // The stored vector is replaced only when a component differs, so an equal value leaves it
        // untouched.
        if (_animatorValues.x != newValue.x || _animatorValues.y != newValue.y)
        {
            _animatorValues = newValue;
        }
    }
}
