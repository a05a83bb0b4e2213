// Talks with the host (V8Engine): sends messages through host.messageToHost and dispatches
// the host's messages, received through host.messageFromHost, by category and action.
var BridgeClient = {
    handlers: {},

    /** Sends {category, action, parameters, id, responseFor} to the host as JSON text; parameters are sent as strings. */
    send: function (category, action, parameters, id = '-', responseFor = '-') {
        host.messageToHost(JSON.stringify({
            category: category,
            action: action,
            parameters: (parameters || []).map(String),
            id: id,
            responseFor: responseFor
        }));
    },

    /** Sends a request whose answer (response-for-async) calls callback(parameters); returns a promise of the same parameters. */
    request: function (category, action, parameters, callback) {
        return new Promise(resolve => {
            this.send(category, action, parameters, BridgeResponsesManager.register(callback, resolve));
        });
    },

    /** Makes handler(message) receive the host's messages of this category and action. */
    on: function (category, action, handler) {
        this.handlers[category + '/' + action] = handler;
    },

    /** Parses a message of the host {category, action, id, responseFor, parameters} and hands it to its handler. */
    receive: function (json) {
        const message = JSON.parse(json);
        const handler = this.handlers[message.category + '/' + message.action];
        if (handler) handler(message);
    }
};

BridgeClient.on('js-bridge', 'watched-go-updates', message => StatesCache.applyWatchedUpdates(message.parameters[0]));
BridgeClient.on('js-bridge', 'collision-events', message => StatesCache.applyCollisionEvents(message.parameters[0]));
BridgeClient.on('js-bridge', 'clear-caches', () => StatesCache.clear());
BridgeClient.on('js-bridge', 'response-for-async', message => BridgeResponsesManager.resolve(message.responseFor, message.parameters));

host.messageFromHost.connect((sender, e) => BridgeClient.receive(e.Message));
