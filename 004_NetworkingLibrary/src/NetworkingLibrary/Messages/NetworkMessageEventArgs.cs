/*
 * Carries a NetworkMessage to event handlers through the standard EventArgs pattern.
 */
namespace RalraDor.Network.CommonLibrary
{
using System;

public class NetworkMessageEventArgs : EventArgs
{
    public NetworkMessage Message {get; set;}

}


}
