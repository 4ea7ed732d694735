// Stand-in for Photon's Photon.Realtime types: players, the room and event options.
using System.Collections.Generic;

namespace Photon.Realtime;

public class Player
{
    public int ActorNumber { get; }
    public bool IsLocal { get; }
    public string NickName { get; set; }
    public bool IsMasterClient => Photon.Pun.PhotonNetwork.MasterClient == this;
    public Player(int actorNumber, bool isLocal, string nickName)
    {
        ActorNumber = actorNumber;
        IsLocal = isLocal;
        NickName = nickName;
    }
    public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
}

public class Room
{
    public string Name { get; set; } = "Room";
    /// <summary>
    /// Setting this only stores the value. In Photon's Room, the setter ignores negative values
    /// and, when the client is not offline, also sends the new limit to the server.
    /// </summary>
    public int MaxPlayers { get; set; } = 6;
    public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
    public int PlayerCount => Players.Count;
}

public enum ReceiverGroup { Others, All, MasterClient }

public class RaiseEventOptions
{
    public ReceiverGroup Receivers;
    public int[] TargetActors;
    public static readonly RaiseEventOptions Default = new RaiseEventOptions();
}
