using System;

/// <summary>
/// A routed in-game message: a route ("@/Part/Action") and its payload, sent over the network as one raw string
/// "route§payload" (a bare route carries no payload).
/// </summary>
public class InGameMessage
{
    /// <summary>
    /// Separator between the route and the payload, a character that no payload holds.
    /// </summary>
    private const string Separator = "§";

    /// <summary>
    /// The route, e.g. "@/WallClock/SetDisplay".
    /// </summary>
    public string Route { get; private set; }

    /// <summary>
    /// The payload, empty when the message is a bare route.
    /// </summary>
    public string Message { get; private set; }

    /// <summary>
    /// The message as sent over the network.
    /// </summary>
    public string RawMessage { get; private set; }

    /// <summary>
    /// Builds a message from its route and payload.
    /// </summary>
    public InGameMessage(string route, string message)
    {
        Route = route;
        Message = message;
        RawMessage = route + Separator + message;
    }

    /// <summary>
    /// Parses a raw message, or takes a bare route with an empty payload.
    /// </summary>
    public InGameMessage(string rawMessage)
    {
        RawMessage = rawMessage;
        int separatorIndex = rawMessage.IndexOf(Separator, StringComparison.Ordinal);
        Route = separatorIndex < 0 ? rawMessage : rawMessage.Substring(0, separatorIndex);
        Message = separatorIndex < 0 ? string.Empty : rawMessage.Substring(separatorIndex + Separator.Length);
    }
}
