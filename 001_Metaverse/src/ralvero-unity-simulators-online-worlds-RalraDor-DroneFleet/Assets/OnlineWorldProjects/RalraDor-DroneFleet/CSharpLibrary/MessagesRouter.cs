/*
 * Delivers each in-game message to every consumer registered under the message's route string, in
 * registration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalraDor.Network.CommonLibrary;
using Logger = RalraDor.Network.CommonLibrary.Logger;

public class MessagesRouter
{
    private Dictionary<string, List<IMessageConsumer>> _routesToObject = null;

    public MessagesRouter()
    {
        _routesToObject = new Dictionary<string, List<IMessageConsumer>>();
    }

    public void RegisterConsumer(string route, IMessageConsumer consumer)
    {
        // The first registration for a route creates its list. Registering the same consumer twice
        // adds it twice, so it then processes each message twice.
        if (!_routesToObject.Keys.Contains(route))
            _routesToObject[route] = new List<IMessageConsumer>();
        _routesToObject[route].Add(consumer);
    }

    public void RouteMessage(InGameMessage message)
    {
        if (_routesToObject.Keys.Contains(message.Route))
        {
            foreach (IMessageConsumer consumer in _routesToObject[message.Route])
            {
                consumer.ProcessMessage(message);
            }
        }
        else
        {
            // A message whose route has no consumers is only logged at debug level and goes no
            // further.
            Logger.Debug("MessagesRouter: No consumer found for the message with route '{0}'",
                message.Route);
        }
    }
}
