using Photon.Pun;

namespace BuckshotRoulette.Shells;

/// <summary>Досылает состав магазина игроку, вошедшему в комнату.</summary>
internal sealed class ShellPoolCallbacks : MonoBehaviourPunCallbacks
{
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        // SyncToPlayer returns at once when not the host, so only the host's callback sends
        // anything.
        ShellPool.SyncToPlayer(newPlayer.ActorNumber);
    }
}
