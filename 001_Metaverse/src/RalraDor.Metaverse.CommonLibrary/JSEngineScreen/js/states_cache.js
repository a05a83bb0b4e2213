// Keeps what the host reports about the scene: the positions of the watched objects
// (js-bridge/watched-go-updates) and the listeners of positions and collisions (js-bridge/collision-events).
var StatesCache = {
    positions: {},
    positionListeners: {},
    collisionListeners: {},

    /** Returns the last reported position {x, y, z} of the watched object at goPath, or undefined. */
    getPosition: function (goPath) {
        return this.positions[goPath];
    },

    /** Calls listener(position, goPath) each time the host reports the position of goPath. */
    addPositionListener: function (goPath, listener) {
        (this.positionListeners[goPath] = this.positionListeners[goPath] || []).push(listener);
    },

    /** Calls listener(otherName, goPath) each time the object at goPath collides with the object named otherName. */
    addCollisionListener: function (goPath, listener) {
        (this.collisionListeners[goPath] = this.collisionListeners[goPath] || []).push(listener);
    },

    /** Stores the positions of "path=x;y;z--path=x;y;z--" and calls their listeners. */
    applyWatchedUpdates: function (serializedUpdates) {
        for (const entry of serializedUpdates.split('--').filter(e => e !== '')) {
            const separator = entry.lastIndexOf('=');
            const goPath = entry.substring(0, separator);
            const coords = entry.substring(separator + 1).split(';').map(Number);
            const position = { x: coords[0], y: coords[1], z: coords[2] };
            this.positions[goPath] = position;
            (this.positionListeners[goPath] || []).forEach(listener => listener(position, goPath));
        }
    },

    /** Hands each "listenedPath=otherName--" collision to the listeners of listenedPath. */
    applyCollisionEvents: function (serializedEvents) {
        for (const entry of serializedEvents.split('--').filter(e => e !== '')) {
            const separator = entry.indexOf('=');
            const goPath = entry.substring(0, separator);
            const otherName = entry.substring(separator + 1);
            (this.collisionListeners[goPath] || []).forEach(listener => listener(otherName, goPath));
        }
    },

    /** Empties the positions and the listeners (the host has forgotten its watched objects). */
    clear: function () {
        this.positions = {};
        this.positionListeners = {};
        this.collisionListeners = {};
    }
};
