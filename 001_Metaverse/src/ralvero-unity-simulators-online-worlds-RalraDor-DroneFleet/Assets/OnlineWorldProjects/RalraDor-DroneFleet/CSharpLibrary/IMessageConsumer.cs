/// <summary>
/// An object that the MessagesRouter hands the in-game messages of the routes it is registered for.
/// </summary>
public interface IMessageConsumer
{
    /// <summary>
    /// Processes one routed in-game message.
    /// </summary>
    void ProcessMessage(InGameMessage message);
}
