/*
 * Defines a message record and its text wire format. Serialize joins eight fields with a
 * two-character separator and appends a terminator. The string constructor splits such text back
 * into the same fields in the same order, and the other constructor builds outgoing messages with
 * an empty destination list by default.
 */
namespace RalraDor.Network.CommonLibrary
{
using System;
using System.Collections.Generic;
using System.Linq;

public enum NetworkMessageType
{
    Misc = 0,
    ZoneDefinition = 1,
    ZoneUpdate = 2,
    UserInteraction = 3,
    ClientSideLog = 4, 
    Authentication = 5
};

public class NetworkMessage 
{
    public string RawMessage;

    public int SenderId = -1;

    public List<int> DestinationsIds = new List<int>();
    
    public string MessageId = "-";
    public bool IsResponse=false;
    public string ResponseFor = "-";

    public bool RequireReliableConnection = true;
    
    public NetworkMessageType MessageType = NetworkMessageType.Misc;
    public string MessageValue = "-";





    public NetworkMessage(string raw)
    {
        // Keeps the text up to the first terminator, so anything after one serialized message is
        // left out of RawMessage.
        RawMessage = raw.Split(new string[] { "¨¨" }, StringSplitOptions.None)[0];

        string[] parts = raw.Split(new string[] { "••" }, StringSplitOptions.None);
        // Field order must match Serialize; too few fields throws IndexOutOfRangeException and a
        // non-numeric id throws FormatException.
        SenderId = int.Parse(parts[0]);
        MessageId = parts[1];
        // Serialize writes the type as its number, which Enum.Parse also accepts, e.g. "2" gives
        // ZoneUpdate.
        MessageType = (NetworkMessageType)Enum.Parse(typeof(NetworkMessageType), parts[2], true);
        // A dash means no destinations; otherwise ids are comma-separated, e.g. "3,7" gives [3,
        // 7].
        DestinationsIds = parts[3] == "-" ? new List<int>() : parts[3].Split(',').Select(int.Parse).ToList();
        IsResponse =  parts[4] == "1";
        ResponseFor = parts[5];
        RequireReliableConnection = parts[6] == "1";

        // The value is the last field, read up to the terminator.
        MessageValue = parts[7].Split(new string[] { "¨¨" }, StringSplitOptions.None)[0];

    }



    public NetworkMessage(
        int senderId, 
        bool requireReliableConnection, 
        NetworkMessageType messageType, 
        string messageValue,
        string messageId = "-",
        List<int> destinationsIds = null,
        bool isResponse = false,
        string responseFor = "-")

    {
        SenderId = senderId;
        RequireReliableConnection = requireReliableConnection;
        MessageValue = messageValue;
        MessageType = messageType;
        
        MessageId = messageId;
        DestinationsIds = destinationsIds == null ? new List<int>() : destinationsIds;
        IsResponse = isResponse;
        ResponseFor = responseFor;
    }


    public string Serialize()
    {
        // Example: sender 1, id "-", ZoneUpdate, destinations [3, 7], not a response, reliable,
        // value "x" gives 1, -, 2, 3,7, 0, -, 1, x joined by the separator, then the terminator.
        return $"{SenderId}••{MessageId}••{(int)MessageType}••{(DestinationsIds.Count > 0 ? string.Join(",", DestinationsIds.Select(n => n.ToString()).ToArray()) : "-")}••{(IsResponse ? "1" : "0")}••{ResponseFor}••{(RequireReliableConnection ? "1" : "0")}••{MessageValue}¨¨";
    }

    public string Dump()
    {
        return $"---MessageDump----\n SenderId:{SenderId}\n MessageId:{MessageId}\n MessageType:{MessageType}\n Destinations:{(DestinationsIds.Count > 0 ? string.Join(",", DestinationsIds.Select(n => n.ToString()).ToArray()) : "-")}\n IsResponse:{(IsResponse ? "1" : "0")}\n ResponseFor:{ResponseFor}\n TCP:{(RequireReliableConnection ? "1" : "0")}\n Value:{MessageValue}\n---------";
    }

}

}
