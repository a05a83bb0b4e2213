/*
 * Runs a looping outdoor attack cycle (waiting, starting, in progress, finishing) and keeps peers
 * in step with it. Only the authority advances states, on its own countdown in Update. Each
 * transition calls the matching EnterState method, which broadcasts the state name over the
 * network. Other peers receive that name in ProcessMessage and run the same EnterState method, so
 * local airlock and drone messages fire everywhere while only the authority sends.
 */
using RalraDor.Network.CommonLibrary;

public class OutdoorGameOrchestrator : IMessageConsumer
{
    /// <summary>
    /// Only when true does Update advance states and do the EnterState methods broadcast; set from
    /// outside through SetAuthority.
    /// </summary>
    private bool _isAuthority = false;    
    /// <summary>
    /// Per-state durations in the units of Update's deltaTime; one full cycle back to
    /// WaitingForAttack takes 10 + 10 + 60 + 15 = 95.
    /// </summary>
    private float _waitForAttackDuration = 10;
    private float _attackStartingDuration = 10;
    private float _attackInProgressDuration = 60;
    private float _attackFinishingDuration = 15;
    /// <summary>
    /// Decremented on every Update, authority or not, and refilled with the next state's full
    /// duration at each transition.
    /// </summary>
    private float _currentStateRemainingDuration = 0;
    private GameContext _gameContextInstance;
    private MessagesRouter _messagesRouter;
    private SceneryNetworkController _networkController;

    /// <summary>
    /// Whole-number countdown last sent to the wall clock; starting at -1 makes the first
    /// AttackInProgress frame (about 59) always send.
    /// </summary>
    private int _lastSentCountdownToWallClock = -1;

    private OutdoorGameState _gameState;

    public enum OutdoorGameState
    {
        NotInitialized = 0,
        WaitingForAttack = 10,
        AttackStarting = 20,
        AttackInProgress = 30,
        AttackFinishing = 40,
    }

    /// <summary>
    /// Leaves the state at NotInitialized so the next authority Update starts the cycle; authority
    /// and the countdown are left as they are.
    /// </summary>
    public void Initialize(GameContext gameContextInstance, MessagesRouter messagesRouter, SceneryNetworkController networkController)
    {
        _gameContextInstance = gameContextInstance;
        _messagesRouter = messagesRouter;
        _networkController = networkController;
        _gameState = OutdoorGameState.NotInitialized;
    }

    public void Update(float deltaTime)
    {
        _currentStateRemainingDuration -= deltaTime;

        if (_isAuthority)
        {
            if (_gameState == OutdoorGameState.NotInitialized)
            {
                // On the first authority tick, enter WaitingForAttack and blank the wall clock
                // both locally and on peers.
                _gameState = OutdoorGameState.WaitingForAttack;
                _currentStateRemainingDuration = _waitForAttackDuration;
                EnterStateWaitingForAttack();

                var msgToSend = new InGameMessage("@/WallClock/Reset");
                _messagesRouter.RouteMessage(msgToSend);
                _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);

            }
            else if (_gameState == OutdoorGameState.WaitingForAttack)
            {
                // The strict < 0 fires on the first frame past zero; any overshoot is dropped
                // because the duration is refilled, e.g. -0.02 becomes 10.
                if (_currentStateRemainingDuration < 0)
                {
                    _gameState = OutdoorGameState.AttackStarting;
                    _currentStateRemainingDuration = _attackStartingDuration;
                    EnterStateAttackStarting();
                }
            }
            else if (_gameState == OutdoorGameState.AttackStarting)
            {
                if (_currentStateRemainingDuration < 0)
                {
                    _gameState = OutdoorGameState.AttackInProgress;
                    _currentStateRemainingDuration = _attackInProgressDuration;
                    EnterStateAttackInProgress();
                }
            }
            else if (_gameState == OutdoorGameState.AttackInProgress)
            {
                // The cast truncates, so with 60 loaded a frame at 59.98 sends "59", and later
                // frames send only when the whole second changes; this runs before the exit check,
                // so the last value sent is normally 0.
                if (_lastSentCountdownToWallClock != (int)_currentStateRemainingDuration)
                {
                    _lastSentCountdownToWallClock = (int)_currentStateRemainingDuration;

                    var msgToSend = new InGameMessage("@/WallClock/SetDisplay", ((int)_currentStateRemainingDuration).ToString());
                    _messagesRouter.RouteMessage(msgToSend);
                    _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
                }

                if (_currentStateRemainingDuration < 0)
                {
                    _gameState = OutdoorGameState.AttackFinishing;
                    _currentStateRemainingDuration = _attackFinishingDuration;
                    EnterStateAttackFinishing();
                }
            }
            else if (_gameState == OutdoorGameState.AttackFinishing)
            {
                if (_currentStateRemainingDuration < 0)
                {
                    // Loops back to the start of the cycle and blanks the wall clock again, as on
                    // the first tick.
                    _gameState = OutdoorGameState.WaitingForAttack;
                    _currentStateRemainingDuration = _waitForAttackDuration;
                    EnterStateWaitingForAttack();
                    var msgToSend = new InGameMessage("@/WallClock/Reset");
                    _messagesRouter.RouteMessage(msgToSend);
                    _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
                }
            }
        }
    }

    public void SetAuthority(bool isAuthority)
    {
        _isAuthority = isAuthority;
    }

    /// <summary>
    /// Only non-authority peers react; the payload is compared with the enum names, e.g.
    /// "AttackStarting", and unknown names are ignored. _gameState is not changed here.
    /// </summary>
    public void ProcessMessage(InGameMessage message)
    {
        if (!_isAuthority)
        {
            if (message.Route == "@/Orchestrator/EnterState")
            {
                if (message.Message == OutdoorGameState.WaitingForAttack.ToString())
                    EnterStateWaitingForAttack();
                else if (message.Message == OutdoorGameState.AttackStarting.ToString())
                    EnterStateAttackStarting();
                else if (message.Message == OutdoorGameState.AttackInProgress.ToString())
                    EnterStateAttackInProgress();
                else if (message.Message == OutdoorGameState.AttackFinishing.ToString())
                    EnterStateAttackFinishing();
            }
        }
    }


    /// <summary>
    /// Runs on the authority at each transition and on other peers from ProcessMessage; only the
    /// authority broadcasts, so a received state is not sent back out.
    /// </summary>
    public void EnterStateWaitingForAttack()
    {
        Logger.Info("OudoorGameOrchestrator: enter state WaitingForAttack");

        if (_isAuthority)
        {
            var msgToSend = new InGameMessage("@/Orchestrator/EnterState", OutdoorGameState.WaitingForAttack.ToString());
            _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
        }

        _messagesRouter.RouteMessage(new InGameMessage("@/BigAirlock/OpenDoors", 65536.ToString()));


    }

    public void EnterStateAttackStarting()
    {


        Logger.Info("OudoorGameOrchestrator: enter state AttackStarting");

        if (_isAuthority)
        {
            var msgToSend = new InGameMessage("@/Orchestrator/EnterState", OutdoorGameState.AttackStarting.ToString());
            _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
        }

    }

    public void EnterStateAttackInProgress()
    {
        Logger.Info("OudoorGameOrchestrator: enter state AttackInProgress");

        if (_isAuthority)
        {
            var msgToSend = new InGameMessage("@/Orchestrator/EnterState", OutdoorGameState.AttackInProgress.ToString());
            _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);

        }

        // Entering the attack closes the airlock and starts the drone invasion through the local
        // router.
        _messagesRouter.RouteMessage(new InGameMessage("@/BigAirlock/CloseDoors"));
        _messagesRouter.RouteMessage(new InGameMessage("@/FlyingDrones/StartInvasion"));
    }

    public void EnterStateAttackFinishing()
    {
        Logger.Info("OudoorGameOrchestrator: enter state AttackFinishing");

        if (_isAuthority)
        {
            var msgToSend = new InGameMessage("@/Orchestrator/EnterState", OutdoorGameState.AttackFinishing.ToString());
            _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
        }

        // Ends the invasion; the airlock stays closed until WaitingForAttack opens it again.
        _messagesRouter.RouteMessage(new InGameMessage("@/FlyingDrones/StopInvasion"));

    }
}
