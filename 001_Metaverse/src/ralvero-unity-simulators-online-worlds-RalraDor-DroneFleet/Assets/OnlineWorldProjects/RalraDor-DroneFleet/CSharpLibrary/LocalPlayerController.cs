/*
 * Defines an event-args type that carries an interaction type and value, and a controller that
 * owns one player avatar. The controller forwards reset, joystick, hand-mode and teleport requests
 * to that avatar. It takes the game context and rig object at construction and initializes the
 * avatar with that context right away. It implements the message-consumer interface, so a router
 * can deliver in-game messages to it.
 */
using System;
using RalraDor.Metaverse.FakeUnity;
using Newtonsoft.Json;

public class LocalPlayerInteractionTriggeredEventArgs : EventArgs
{
    /// <summary>
    /// Both values are set only by the constructor, and the private setters keep them read-only to
    /// subscribers.
    /// </summary>
    public string InteractionType { get; private set; }
    public string InteractionValue { get; private set; }

    public LocalPlayerInteractionTriggeredEventArgs(string type, string value)
    {
        this.InteractionType = type;
        this.InteractionValue = value;
    }
};

public class LocalPlayerController : IMessageConsumer
{
    public EventHandler<LocalPlayerInteractionTriggeredEventArgs> InteractionTriggered;

    private GameContext _gameContextInstance = null;

    private GameObject _XRRig = null;
    private PlayerAvatar _playerAvatar = null;

    public LocalPlayerController(GameContext gameContextInstance, GameObject XRRig_, bool initializeCompanionScreen = true)
    {
        _gameContextInstance = gameContextInstance;
        _XRRig = XRRig_;

        // The avatar is created here and never reassigned, so the forwarding methods can rely on
        // it once construction completes.
        _playerAvatar = new PlayerAvatar();
        _playerAvatar.Initialize(gameContextInstance);
    }

    public void SetNetworkController(SceneryNetworkController networkController)
    {
    }

    public void SetCompanionScreenGamePanelHTMLContent(string htmlContent)
    {
    }

    public void Reset()
    {
        _playerAvatar.Reset();
    }

    public void DisableWalkJoystick()
    {
        _playerAvatar.DisableWalkJoystick();
    }

    public void SetAvatarModeWhiteHands()
    {
        _playerAvatar.SetAvatarModeWhiteHands();
    }

    public void Update(float deltaTime)
    {
    }


    public void MoveAtPositionImmediate(Vector3 position)
    {
        _playerAvatar.MoveAtPositionImmediate(position);
    }

    public void ProcessMessage(InGameMessage message)
    {
    }

    public void SendMessageToGamePanelPlugin(WebScreenMessage msg)
    {
    }
}
