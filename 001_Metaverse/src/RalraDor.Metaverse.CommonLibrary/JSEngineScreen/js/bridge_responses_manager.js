// Pairs the host's js-bridge/response-for-async answers with the ids of the requests that asked for them.
var BridgeResponsesManager = {
    nextId: 1,
    pending: {},

    /** Returns a new request id; its answer will call callback(parameters) and resolve the given promise functions. */
    register: function (callback, resolve) {
        const id = 'js-' + this.nextId++;
        this.pending[id] = { callback: callback, resolve: resolve };
        return id;
    },

    /** Hands the parameters of the answer to the request whose id is responseFor. */
    resolve: function (responseFor, parameters) {
        const request = this.pending[responseFor];
        if (request === undefined) return;
        delete this.pending[responseFor];
        if (request.callback) request.callback(parameters);
        if (request.resolve) request.resolve(parameters);
    }
};
