/*
 * Keeps one avatar per remote user, keyed by the numeric user id, and applies movement and gun
 * actions that arrive as routed messages. Payload fields are joined by "[[**]]". A MoveInfo
 * message is the only one that creates an avatar, so gun actions from a user not yet seen are
 * dropped. Messages carrying the local user's own id are skipped.
 */
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Network.CommonLibrary;
using RalraDor.Network.ClientLibrary;
using System;
using System.Collections.Generic;
using Logger = RalraDor.Network.CommonLibrary.Logger;

public class PlayerDiscoveredEventArgs : EventArgs
{
    public UInt64 OculusId { get; }
    public PlayerDiscoveredEventArgs(UInt64 oculusId)
    {
        OculusId = oculusId;
    }
}

public class RemotePlayersController : IMessageConsumer
{
    public event EventHandler<PlayerDiscoveredEventArgs> PlayerDiscovered;

    private GameObject _remotePlayersContainerGO = null;
    /// <summary>
    /// Avatars by user id; filled only by CreateRemotePlayerAvatarIfNotExists.
    /// </summary>
    private Dictionary<UInt64, RemotePlayer> _remotePlayers;
    GameContext _gameContextInstance;

    public RemotePlayersController(GameContext gameContextInstance, GameObject remotePlayersContainerGO)
    {
        _gameContextInstance = gameContextInstance;
        _remotePlayers = new Dictionary<UInt64, RemotePlayer>();

        _remotePlayersContainerGO = remotePlayersContainerGO;
    }

    /// <summary>
    /// Does nothing for a known id, so PlayerDiscovered fires once per user; the avatar is
    /// instantiated from the "RemotePlayer" prefab under the container.
    /// </summary>
    public void CreateRemotePlayerAvatarIfNotExists(string userNickname, UInt64 oculusUserId)
    {
        if (_remotePlayers.ContainsKey(oculusUserId))
            return;

        Logger.Info("CreateRemotePlayer {0}", userNickname);

        var remotePlayerCharacterGameObject = _gameContextInstance.InstanciateFromPrefab("RemotePlayer" , _remotePlayersContainerGO.transform);
        remotePlayerCharacterGameObject.hideFlags = HideFlags.None;

        var remotePlayerCharacterInstance = remotePlayerCharacterGameObject.GetComponent<RemotePlayer>();

        remotePlayerCharacterInstance.Initialize(_gameContextInstance, oculusUserId, userNickname, _remotePlayersContainerGO);

        // Stored before the event is raised, so handlers can already find the new avatar.
        _remotePlayers[oculusUserId] = remotePlayerCharacterInstance;

        PlayerDiscovered?.Invoke(this, new PlayerDiscoveredEventArgs(oculusUserId));
    }

    public void ProcessMessage(InGameMessage message)
    {
        if (message.Route == "@/UserAction/MoveInfo")
        {
            // None keeps empty fields, so positions stay fixed; MoveInfo is name, id, move data,
            // e.g. "Nick[[**]]42[[**]]xyz" gives id 42.
            var values = message.Message.Split(new[] { "[[**]]" }, StringSplitOptions.None);

            // Too few fields or a non-numeric id drops the message.
            if (values.Length < 3 || !UInt64.TryParse(values[1], out var oculusId))
                return;

            var userName = values[0];
            var moveInfo = values[2];

            // The local user's own movement comes back and is ignored, so no avatar is made for
            // the local user.
            if (oculusId == _gameContextInstance.UserInfo.GetOculusUserId().Value)
                return;

            this.CreateRemotePlayerAvatarIfNotExists(userName, oculusId);
            _remotePlayers[oculusId].UpdateMoveInfo(moveInfo);
        }
        else if (message.Route == "@/UserAction/GrabGun")
        {
            var values = message.Message.Split(new[] { "[[**]]" }, StringSplitOptions.None);
            // Gun messages put the id first: id, gun name, then payload for GrabGun; ReleaseGun
            // and ShotOnce carry only id and gun name.
            if (values.Length < 3 || !UInt64.TryParse(values[0], out var oculusId))
                return;
            var gunName = values[1];
            var gunMessage = values[2];

            if (oculusId == _gameContextInstance.UserInfo.GetOculusUserId().Value)
                return;

            // Unknown ids are ignored here rather than creating an avatar.
            if (_remotePlayers.ContainsKey(oculusId))
                _remotePlayers[oculusId].GrabGun(gunName, gunMessage);
        }
        else if(message.Route == "@/UserAction/ReleaseGun")
        {
            var values = message.Message.Split(new[] { "[[**]]" }, StringSplitOptions.None);

            if (values.Length < 2 || !UInt64.TryParse(values[0], out var oculusId))
                return;
            var gunName = values[1];

            if (oculusId == _gameContextInstance.UserInfo.GetOculusUserId().Value)
                return;

            if (_remotePlayers.ContainsKey(oculusId))
                _remotePlayers[oculusId].ReleaseGun(gunName);
        }
        else if (message.Route == "@/UserAction/ShotOnce")
        {
            var values = message.Message.Split(new[] { "[[**]]" }, StringSplitOptions.None);

            if (values.Length < 2 || !UInt64.TryParse(values[0], out var oculusId))
                return;
            var gunName = values[1];

            if (oculusId == _gameContextInstance.UserInfo.GetOculusUserId().Value)
                return;

            if (_remotePlayers.ContainsKey(oculusId))
                _remotePlayers[oculusId].ShotOnce(gunName);
        }


    }

    public void UpdateRemotePlayerLocation(string message, UInt64 localUserOculusUserId)
    {

    }


}
