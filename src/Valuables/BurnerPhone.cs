/*
 * Rings a phone valuable once the first time anyone grabs it, then speaks the name of the nearest
 * living spawned enemy. Only the master client or a singleplayer game picks the enemy. It sends
 * the enemy index to every client by RPC, or calls the RPC method directly offline, and each
 * client then plays the ring, waits and speaks locally.
 */
using Photon.Pun;
using UnityEngine;

namespace BuckshotRoulette.Valuables;

/// <summary>
/// Телефон: после первого взятия в руки — гудок и имя ближайшего монстра,
/// роботом, через колонку телефона. Звонок в коопе один.
/// </summary>
internal sealed class BurnerPhone : MonoBehaviour
{
    const float RingSeconds = 2.4f;
    static Sound? _ring;

    PhotonView? _view;
    PhysGrabObject? _grab;
    bool _rung;

    void Awake() { _view = GetComponent<PhotonView>(); _grab = GetComponent<PhysGrabObject>(); }

    void Update()
    {
        // _rung makes this a one-time event per phone object.
        if (_rung || _grab == null || !_grab.grabbed) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        _rung = true;
        var enemyIndex = NearestEnemyIndex();
        // RpcTarget.All includes the sender, so the master also rings through the same RPC path.
        if (SemiFunc.IsMultiplayer()) _view!.RPC("RingRPC", RpcTarget.All, enemyIndex);
        else RingRPC(enemyIndex);
    }

    int NearestEnemyIndex()
    {
        var director = EnemyDirector.instance;
        if (director == null) return -1;
        EnemyParent? nearest = null;
        var best = float.MaxValue;
        foreach (var parent in director.enemiesSpawned)
        {
            // Null, unspawned and dead enemies, and enemies without a center transform, are
            // skipped. With none left the method returns -1.
            if (parent == null || !parent.Spawned || parent.Enemy == null || parent.Enemy.CenterTransform == null) continue;
            if (parent.Enemy.Health != null && parent.Enemy.Health.dead) continue;
            var dist = Vector3.Distance(transform.position, parent.Enemy.CenterTransform.position);
            if (dist < best) { best = dist; nearest = parent; }
        }
        Plugin.Log.LogInfo(nearest == null
            ? $"Телефон: живых заспавненных монстров нет (всего в списке {director.enemiesSpawned.Count})"
            : $"Телефон: ближайший монстр — {nearest.enemyName}, {best:F1} м");
        return nearest == null ? -1 : SemiFunc.EnemyGetIndex(nearest.Enemy);
    }

    [PunRPC]
    void RingRPC(int enemyIndex)
    {
        // Setting the flag here as well stops a client that later becomes master from ringing the
        // phone a second time.
        _rung = true;
        StartCoroutine(RingAndSpeak(enemyIndex));
    }

    System.Collections.IEnumerator RingAndSpeak(int enemyIndex)
    {
        RingSound().Play(transform, 1f, 1f, 1f, 1f);
        // The wait uses real time, so it is unaffected by the time scale. The extra 0.2 s lets the
        // ring finish before the speech starts.
        yield return new WaitForSecondsRealtime(RingSeconds + 0.2f);
        // Unity's overloaded null check catches a phone destroyed during the wait.
        if (this == null) yield break;
        RobotVoice.Speak(transform, PhraseFor(enemyIndex));
    }

    /// <summary>
    /// An index that resolves to no enemy, including -1, produces the "no monsters nearby" phrase
    /// directly, without the prefix.
    /// </summary>
    static string PhraseFor(int enemyIndex)
    {
        var enemy = SemiFunc.EnemyGetFromIndex(enemyIndex);
        var parent = enemy?.EnemyParent;
        if (parent == null) return Core.Texts.T("Монстров рядом нет", "No monsters nearby");
        // Any enemy with an EnemyDealer component anywhere in its children, inactive ones
        // included, is announced as the dealer. Otherwise the localized name is used, falling back
        // to the raw name.
        var spoken = parent.GetComponentInChildren<BuckshotRoulette.Dealer.EnemyDealer>(true) != null
            ? Core.Texts.T("Дилер", "Dealer")
            : parent.enemyNameLocalized != null ? parent.enemyNameLocalized.GetLocalizedString() : parent.enemyName;
        return Logic.PhoneSpeech.ForName(spoken);
    }

    static Sound RingSound() => _ring ??= new Sound
    {
        Sounds = new[] { RingTone.Create() }, Volume = .8f, VolumeRandom = 0f, PitchRandom = 0f,
    };
}
