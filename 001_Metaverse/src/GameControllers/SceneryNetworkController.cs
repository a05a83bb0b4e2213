/*
 * Connects a scenery to a server room through the shared network client and relays what arrives.
 * ConnectToPublicLandingRoom and ConnectToRoomCreateOrJoin each install OnNetworkMessageEvent as
 * the client's handler and send a request. OnNetworkMessageEvent then handles the server's
 * replies: a welcome marks the controller connected, a room-exists reply is followed by a join,
 * and events are raised for a retry or for any other message. SendMessage drops messages until
 * that welcome has arrived.
 */
using RalraDor.Network.CommonLibrary;
using System;
using System.Collections.Generic;

public class SceneryNetworkControllerMessageReceivedEventArgs : EventArgs
{
    public String Message { get; }

    public SceneryNetworkControllerMessageReceivedEventArgs(String message)
    {
        Message = message;
    }

}

public class SceneryNetworkController
{
    /// <summary>
    /// Zone id taken from the last welcome reply, as text; empty until then.
    /// </summary>
    public string CurrentZoneId = "";
    public bool IsConnected = false;

    public event EventHandler<EventArgs> SceneryNetworkControllerRoomConnected;
    public event EventHandler<EventArgs> RetryConnectToPublicRoomLaterRequired;
    public event EventHandler<SceneryNetworkControllerMessageReceivedEventArgs> SceneryNetworkControllerMessageReceived;

    /// <summary>
    /// Used only to tag log lines.
    /// </summary>
    private string _gameControllerClassName;
    private GameContext _gameContextInstance;

    public SceneryNetworkController(GameContext gameContextInstance, string gameControllerClassName)
    {
        _gameContextInstance = gameContextInstance;
        _gameControllerClassName = gameControllerClassName;
    }

    public void ConnectToPublicLandingRoom()
    {
        Logger.Debug("SceneryNetworkController [{0}] ConnectToPublicLandingRoom called.", _gameControllerClassName);

        IsConnected = false;

        // Assignment, not +=, replaces whatever handler the client had, so replies reach this
        // controller.
        _gameContextInstance.NetworkClient.IncomingNetworkMessageEvent = OnNetworkMessageEvent;
        _gameContextInstance.NetworkClient.SendMessage("JOIN_PUBLIC_LANDING_ROOM", true, destinationsIds: new List<Int32> { });
    }

    public void ConnectToRoomCreateOrJoin(string roomName)
    {
        Logger.Debug($"SceneryNetworkController [{_gameControllerClassName}] enter ConnectToRoomCreateOrJoin {roomName}");

        _gameContextInstance.NetworkClient.IncomingNetworkMessageEvent = OnNetworkMessageEvent;

        // Skips the request when already in the zone the client reports, so a repeat call on a
        // connected scenery sends nothing.
        if (String.IsNullOrEmpty(this.CurrentZoneId) || _gameContextInstance.NetworkClient.CurrentZoneId != this.CurrentZoneId)
        {
            IsConnected = false;

            Logger.Debug($"SceneryNetworkController [{_gameControllerClassName}] Try to create room {roomName} (with auto-join)");

            // A send failure is logged as a warning and not rethrown; IsConnected stays false.
            try
            {
                // join or create
                _gameContextInstance.NetworkClient.SendMessage("CREATE_ROOM=I-" + roomName, true, destinationsIds: new List<Int32> { });
            }
            catch (Exception e)
            {
                Logger.Warning("Error while trying to create a server room {0}: {1}\n{2}", roomName, e.Message, e.StackTrace);
            }
        }
    }

    /// <summary>
    /// Drops the message while not connected; reinstalls this handler if the client's was cleared,
    /// and a null destination list becomes an empty one.
    /// </summary>
    public void SendMessage(string message, bool requireReliableConnection = true, List<Int32> destinations = null)
    {
        if (IsConnected == false)
            return;

        if (_gameContextInstance.NetworkClient.IncomingNetworkMessageEvent == null)
            _gameContextInstance.NetworkClient.IncomingNetworkMessageEvent = OnNetworkMessageEvent;
        _gameContextInstance.NetworkClient.SendMessage(message, requireReliableConnection, destinationsIds: destinations == null ? new List<Int32> { } : destinations);
    }

    public void OnNetworkMessageEvent(Object sender, NetworkMessageEventArgs e)
    {
        if (e.Message.MessageValue.StartsWith("WelcomeInZone_"))
        {
            var splitResult = e.Message.MessageValue.Split('_');
            // E.g. "WelcomeInZone_7" splits into ["WelcomeInZone", "7"] and connects to zone 7; a
            // zero, negative or non-numeric id leaves the controller disconnected.
            if (splitResult.Length > 1 && Int32.TryParse(splitResult[1], out var zoneId) && zoneId > 0)
            {
                CurrentZoneId = splitResult[1];

                // Sent straight through the client to the welcome's sender, since the gated
                // SendMessage would still refuse while IsConnected is false.
                _gameContextInstance.NetworkClient.SendMessage("MY_INFO=" + _gameContextInstance.UserInfo.GetNickName(), true, destinationsIds: new List<Int32> { e.Message.SenderId });

                Logger.Debug($"SceneryNetworkController [{_gameControllerClassName}] connected to zoneId: {CurrentZoneId}");
                IsConnected = true;
                SceneryNetworkControllerRoomConnected?.Invoke(this, new EventArgs());
            }

        }
        else if (e.Message.MessageValue.StartsWith("RoomAlreadyExists"))
        {
            // The part after the first '=' is the room to join, e.g. "RoomAlreadyExists=I-hall"
            // leads to sending "JOIN_ROOM=I-hall".
            var splitResult = e.Message.MessageValue.Split('=');
            if (splitResult.Length < 2)
                return;
            Logger.Debug("SceneryNetworkController [{0}] The room {1} already exists... joining it.", _gameControllerClassName, splitResult[1]);

            // A room already exist, lets try to join it
            _gameContextInstance.NetworkClient.SendMessage("JOIN_ROOM=" + splitResult[1], true, destinationsIds: new List<Int32> { });

        }
        else if (e.Message.MessageValue.StartsWith("NoAvailablePublicRoomFound"))
        {
            Logger.Warning("SceneryNetworkController [{0}]: the server said that no public landing rooms are available. We must retry later.", _gameControllerClassName);
            RetryConnectToPublicRoomLaterRequired.Invoke(this, new EventArgs());
        }
        else
        {
            // Any other server text goes to listeners unchanged as the raw message value.
            SceneryNetworkControllerMessageReceived?.Invoke(this, new SceneryNetworkControllerMessageReceivedEventArgs(e.Message.MessageValue));
        }
    }
}
