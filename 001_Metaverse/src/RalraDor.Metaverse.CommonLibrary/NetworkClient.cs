/*
 * Abstract network client contract. Callers send messages with a reliability flag and optional
 * destination IDs, pump queued I/O through ProcessQueuedIO, and receive incoming messages through
 * IncomingNetworkMessageEvent.
 */
using System;
using System.Collections.Generic;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    
    public abstract class NetworkClient
    {
        
        public string CurrentZoneId { get; set; }

        
        public EventHandler<NetworkMessageEventArgs> IncomingNetworkMessageEvent; 
        public abstract void ProcessQueuedIO();
        public abstract void SendMessage(string messageValue, bool requireReliableConnection, NetworkMessageType messageType = default, List<int> destinationsIds = null);
        public abstract void Dispose();
    }
}
