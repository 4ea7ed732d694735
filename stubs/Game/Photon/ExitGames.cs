// Stand-in for Photon's ExitGames.Client.Photon types: the event data handed to event handlers and send options.
namespace ExitGames.Client.Photon;

public class EventData
{
    public byte Code;
    public int Sender;
    public object CustomData;
}

public struct SendOptions
{
    public bool Reliability;
    public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
}
