// Starts the talk with the host: answers its ping, says "ready" and checks the messaging both ways.
BridgeClient.on('system-check', 'ping', message => {
    if (message.parameters[0] === 'to JS') BridgeClient.send('system-check', 'pong', ['from JS']);
});
BridgeClient.on('system-check', 'pong', () => console.log('JS: Received a pong from C#'));

BridgeClient.send('ready', 'ready', []);
BridgeClient.send('system-check', 'ping', ['to C#']);
