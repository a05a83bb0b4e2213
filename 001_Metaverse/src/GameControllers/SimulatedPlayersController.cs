using RalraDor.Metaverse.FakeUnity;
using System;
using Logger = RalraDor.Network.CommonLibrary.Logger;

/// <summary>
/// Handles the simulated players of a scenery: each one is a SimulatedPlayer prefab named SimulatedPlayer[id] under
/// the container, created the first time a message names it. The messages that name a player are handed to its
/// SimulatedPlayerIA; as authority, the move info of the players that changed is sent to the network.
/// </summary>
public class SimulatedPlayersController : IMessageConsumer
{
    private GameObject _simulatedPlayersContainerGO = null;
    private GameContext _gameContextInstance;
    private SceneryNetworkController _networkController;
    private bool _isAuthority = false;

    /// <summary>
    /// A controller for the simulated players under simulatedPlayersContainerGO, sending through networkController.
    /// </summary>
    public SimulatedPlayersController(GameContext gameContextInstance, GameObject simulatedPlayersContainerGO, SceneryNetworkController networkController)
    {
        _gameContextInstance = gameContextInstance;
        _simulatedPlayersContainerGO = simulatedPlayersContainerGO;
        _networkController = networkController;
    }

    /// <summary>
    /// Makes this client the one that sends the simulated players' move info.
    /// </summary>
    public void EnableAuthorityMode()
    {
        _isAuthority = true;
    }

    /// <summary>
    /// As authority, sends the move info of each simulated player that changed ("@/SimUserAction/MoveInfo", playerId[[**]]moveInfo).
    /// </summary>
    public void SendUpdatesToNetwork()
    {
        if (!_isAuthority)
            return;

        // Every SimulatedPlayerIA under the container is checked on each call. One unreliable
        // message is sent per changed player.
        foreach (SimulatedPlayerIA simulatedPlayer in _simulatedPlayersContainerGO.GetComponentsInChildren<SimulatedPlayerIA>())
        {
            if (simulatedPlayer.HasChanged())
            {
                var msgToSend = new InGameMessage("@/SimUserAction/MoveInfo", simulatedPlayer.PlayerId + "[[**]]" + simulatedPlayer.GetMoveInfo());
                _networkController.SendMessage(msgToSend.RawMessage, requireReliableConnection: false);
            }
        }
    }

    /// <summary>
    /// The simulated player SimulatedPlayer[playerId] under the container; created from its prefab and initialised in
    /// the given mode when it does not exist yet.
    /// </summary>
    private SimulatedPlayerIA GetOrCreateSimulatedPlayer(int playerId, SimulatedPlayerIA.SimulatedPlayerIAMode mode)
    {
        // The child's name is the only index. A player is found again only while its name stays
        // SimulatedPlayer[id].
        Transform simulatedPlayerTransform = _simulatedPlayersContainerGO.transform.Find("SimulatedPlayer" + playerId);
        if (simulatedPlayerTransform != null)
            return simulatedPlayerTransform.gameObject.GetComponent<SimulatedPlayerIA>();

        Logger.Info("CreateSimulatedPlayer {0} ({1})", playerId, mode);

        var simulatedPlayerGameObject = _gameContextInstance.InstanciateFromPrefab("SimulatedPlayer", _simulatedPlayersContainerGO.transform);
        simulatedPlayerGameObject.hideFlags = HideFlags.None;
        // Must match the Find above, or a second player would be created for the same id.
        simulatedPlayerGameObject.name = "SimulatedPlayer" + playerId;

        var simulatedPlayerInstance = simulatedPlayerGameObject.GetComponent<SimulatedPlayerIA>();
        simulatedPlayerInstance.Initialize(_gameContextInstance, playerId, mode);

        return simulatedPlayerInstance;
    }

    /// <summary>
    /// Hands a message to the simulated player it names, creating that player first if needed. Payloads:
    /// MoveInfo playerId[[**]]moveInfo ("@/UserAction/MoveInfo": userName[[**]]playerId[[**]]moveInfo),
    /// MoveToLocation playerId[[**]]x;y;z, GrabGun playerId[[**]]handSide[[**]]gunName, ReleaseGun and ShotOnce playerId[[**]]gunName.
    /// </summary>
    public void ProcessMessage(InGameMessage message)
    {
        // "7[[**]]abc" splits into ["7","abc"]. The action is the last route segment, so
        // "@/SimUserAction/MoveInfo" gives "MoveInfo".
        var values = message.Message.Split(new[] { "[[**]]" }, StringSplitOptions.None);
        var action = message.Route.Substring(message.Route.LastIndexOf('/') + 1);

        // The local user's own move info (local player simulator mode) starts with the user's name.
        if (message.Route == "@/UserAction/MoveInfo")
            values = values[1..];

        // After the user name is dropped, "bob[[**]]7[[**]]m" becomes ["7","m"]. Fewer than two
        // fields or a non-numeric id ends processing before any player is created.
        if (values.Length < 2 || !Int32.TryParse(values[0], out var playerId))
            return;

        // The mode applies only when the player is created. An existing player keeps the mode of
        // the message that created it.
        var simulatedPlayer = GetOrCreateSimulatedPlayer(playerId, action == "MoveToLocation"
            ? SimulatedPlayerIA.SimulatedPlayerIAMode.DatabaseControlled
            : SimulatedPlayerIA.SimulatedPlayerIAMode.ControlledByExternalAuthority);

        // Unknown actions and a GrabGun with fewer than three fields do nothing, but the player
        // has already been created above.
        if (action == "MoveInfo")
            simulatedPlayer.UpdateMoveInfo(values[1]);
        else if (action == "MoveToLocation")
            simulatedPlayer.MoveToLocation(OutdoorFlyingDronesChoregraphyMaestro.UnserializeVector(values[1]));
        else if (action == "GrabGun" && values.Length > 2)
            simulatedPlayer.GrabGun(values[1], values[2]);
        else if (action == "ReleaseGun")
            simulatedPlayer.ReleaseGun(values[1]);
        else if (action == "ShotOnce")
            simulatedPlayer.ShotOnce(values[1]);
    }
}
