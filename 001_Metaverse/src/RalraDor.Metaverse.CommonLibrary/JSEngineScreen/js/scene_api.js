// The API of the scene scripts: one function per js-bridge action of JSBridge.ProcessMessage.
// goPath is the ':'-separated path of an object under ActiveConstruction; vectors are {x, y, z},
// quaternions {w, x, y, z}.

/** Serializes the numbers of v in the given order, separated by ';'. */
function serializeNumbers(v, keys) {
    return keys.map(key => String(v[key])).join(';');
}

/** Sends a js-bridge action to the host. */
function sendToBridge(action, parameters) {
    BridgeClient.send('js-bridge', action, parameters);
}

var scene = {
    /** Asks the host for the position of goPath at each frame; onPosition(position, goPath) is called with it. */
    watchGo: function (goPath, onPosition) {
        if (onPosition) StatesCache.addPositionListener(goPath, onPosition);
        sendToBridge('watch-go', [goPath]);
    },

    /** Returns the last reported position {x, y, z} of a watched object. */
    getPosition: function (goPath) {
        return StatesCache.getPosition(goPath);
    },

    /** Listens to the collisions of goPath; onCollision(otherName, goPath) is called for each. */
    listenCollision: function (goPath, onCollision) {
        StatesCache.addCollisionListener(goPath, onCollision);
        sendToBridge('listen-collision', [goPath]);
    },

    /** Creates an instance of prefabName named childName under parentGoPath, at the world position given. */
    instanciateGo: function (prefabName, parentGoPath, childName, position) {
        sendToBridge('instanciate-go', [prefabName, parentGoPath, childName, serializeNumbers(position, ['x', 'y', 'z'])]);
    },

    /** Destroys the object at goPath. */
    destroyGo: function (goPath) {
        sendToBridge('destroy-go', [goPath]);
    },

    /** Moves the body of goPath to the position given. */
    setBodyPosition: function (goPath, position) {
        sendToBridge('set-body-position', [goPath, serializeNumbers(position, ['x', 'y', 'z'])]);
    },

    /** Turns the body of goPath to the quaternion {w, x, y, z} given. */
    setBodyRotationQuat: function (goPath, rotation) {
        sendToBridge('set-body-rotation-quat', [goPath, serializeNumbers(rotation, ['w', 'x', 'y', 'z'])]);
    },

    /** Turns the body of goPath to the Euler angles {x, y, z} given in degrees. */
    setBodyRotationDegres: function (goPath, angles) {
        sendToBridge('set-body-rotation-degres', [goPath, serializeNumbers(angles, ['x', 'y', 'z'])]);
    },

    /** Applies a torque impulse {x, y, z} to the body of goPath. */
    addBodyTorqueImpulse: function (goPath, torque) {
        sendToBridge('add-body-torque-impulse', [goPath, serializeNumbers(torque, ['x', 'y', 'z'])]);
    },

    /** Applies an impulse {x, y, z} to the body of goPath. */
    addBodyImpulse: function (goPath, impulse) {
        sendToBridge('add-body-impulse', [goPath, serializeNumbers(impulse, ['x', 'y', 'z'])]);
    },

    /** Loads url in the theatre screen of goPath. */
    loadUrl: function (goPath, url) {
        sendToBridge('load-url', [goPath, url]);
    },

    /** Sends action and its parameters to the theatre screens under targetPath. */
    sendJsMessage: function (targetPath, action, parameters) {
        sendToBridge('send-js-message', [targetPath, action].concat(parameters || []));
    },

    /** Sends value to the host, which answers value + "__BACK"; callback(answer) is called with it and the promise resolves to it. */
    testAsyncCall: function (value, callback) {
        return BridgeClient.request('js-bridge', 'test-async-call', [value], parameters => {
            if (callback) callback(parameters[0]);
        }).then(parameters => parameters[0]);
    }
};

BridgeClient.on('debug-console', 'execute-instruction', message => {
    try {
        console.log(String((0, eval)(message.parameters[0])));
    } catch (e) {
        console.log(String(e));
    }
});
