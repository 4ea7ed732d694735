using System;
using System.Linq;
using BuckshotRoulette.Core;
using BuckshotRoulette.Logic;
using Photon.Pun;
using REPOLib.Modules;

namespace BuckshotRoulette.Shells;

/// <summary>
/// Общий магазин патронов на хосте: сбрасывается со сменой уровня и
/// рассылается игрокам сетевым событием.
/// </summary>
internal static class ShellPool
{
    /// <summary>
    /// Only the host draws new magazines from this generator.
    /// </summary>
    private static readonly Random Rng = new();
    private static NetworkedEvent _loadEvent;
    private static ShellMagazine _magazine;
    private static LevelGenerator _level;

    /// <summary>Ёмкость магазина, показываемая у дробовиков</summary>
    public static int Size { get; private set; } = 5;

    public static void Register()
    {
        _loadEvent = new NetworkedEvent("BuckshotRoulette.ShellPool", OnLoadEvent);
    }

    /// <summary>Хост загружает магазин до первого выстрела (для иконок патронов в баре).</summary>
    public static void EnsureLoaded()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        SyncLevel();
        if (_magazine == null) Load(showAnimation: true);
    }

    /// <summary>
    /// Извлекает патрон из магазина и, если магазин опустел, загружает новый,
    /// показывая игрокам анимацию.
    /// </summary>
    public static bool Take() => Take(reloadAfter: true);

    /// <summary>
    /// Патрон из магазина без немедленной перезагрузки опустевшего магазина.
    /// </summary>
    internal static bool TakeForShotgun() => Take(reloadAfter: false);

    private static bool Take(bool reloadAfter)
    {
        // Clients and runs that are not a level get a live shell, and the magazine is not touched.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return true;

        // After this call the magazine is non-null, because a new level clears it and it is then
        // loaded.
        EnsureLoaded();

        if (_magazine.IsEmpty)
        {
            // Без дилера новый магазин не нужен: дальше все выстрелы боевые.
            if (!DealerIsActive()) return true;
            Load(showAnimation: true);
        }

        var live = _magazine.Fire() == Shell.Live;
        Plugin.Log.LogInfo($"Пул: {(live ? "БОЕВОЙ" : "холостой")}, осталось {_magazine.Live} боевых, {_magazine.Blank} холостых");

        // The shotgun path passes false, so an empty magazine is refilled by a later Take, charge
        // or ShowCurrent instead.
        if (reloadAfter) ReloadIfEmpty();
        return live;
    }

    /// <summary>
    /// Новый магазин после выстрела последнего патрона, если на уровне есть дилер.
    /// </summary>
    public static void ReloadIfEmpty()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _magazine == null || !_magazine.IsEmpty) return;
        if (DealerIsActive()) Load(showAnimation: true);
    }

    /// <summary>
    /// Показывает всем текущий состав магазина; отсутствующий или пустой магазин
    /// загружается заново.
    /// </summary>
    public static void ShowCurrent()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        SyncLevel();
        if (_magazine == null || _magazine.IsEmpty) Load(showAnimation: true);
        else Raise(_magazine, showAnimation: true);
    }

    /// <summary>При взведении дробовика загружает магазин, если его нет или он пуст.</summary>
    public static void OnShotgunCharged()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        SyncLevel();
        if (_magazine == null || _magazine.IsEmpty) Load(showAnimation: true);
    }

    public static void SyncToPlayer(int actorNumber)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        SyncLevel();
        // A joining player is sent the current state addressed only to them. An empty magazine is
        // sent without animation, which lets it pass validation.
        if (_magazine != null) Raise(_magazine, showAnimation: !_magazine.IsEmpty, actorNumber);
    }

    private static void SyncLevel()
    {
        // Comparing level instances resets the magazine on each new level. It is loaded again
        // lazily.
        if (_level == LevelGenerator.Instance) return;

        _level = LevelGenerator.Instance;
        _magazine = null;
    }

    private static void Load(bool showAnimation)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

        _magazine = ShellMagazine.Random(Rng, Settings.MagazineMin.Value, Settings.MagazineMax.Value);

        // Size is the shell count at the moment of loading. It does not shrink as shells are
        // fired.
        Size = _magazine.Remaining;

        Plugin.Log.LogInfo($"Пул: новый — {_magazine.Serialize()} ({_magazine.Live} боевых, {_magazine.Blank} холостых)");

        // A load without animation is not broadcast at all.
        if (showAnimation) Raise(_magazine, showAnimation: true);
    }

    /// <summary>Есть ли на локации вообще дилер: только он подсаживает патроны после опустошения.</summary>
    private static bool DealerIsActive()
    {
        return UnityEngine.Object.FindObjectsByType<Dealer.EnemyDealer>(UnityEngine.FindObjectsSortMode.None)
            .Any(dealer => dealer != null
                           && dealer.GetComponent<Enemy>() != null
                           && dealer.GetComponent<Enemy>().EnemyParent != null
                           && dealer.GetComponent<Enemy>().EnemyParent.Spawned);
    }

    /// <summary>
    /// Рассылает состав магазина всем; анимацию показывает только адресат
    /// (0 — все игроки).
    /// </summary>
    private static void Raise(ShellMagazine magazine, bool showAnimation, int targetActorNumber = 0)
    {
        // Wire format is size|live|blank|show|target, e.g. "6|2|4|True|0". bool.TryParse accepts
        // the "True" that bool formatting produces.
        _loadEvent.RaiseEvent(
            $"{Size}|{magazine.Live}|{magazine.Blank}|{showAnimation}|{targetActorNumber}",
            NetworkingEvents.RaiseAll,
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    private static void OnLoadEvent(ExitGames.Client.Photon.EventData data)
    {
        var parts = ((string)data.CustomData).Split('|');
        // Events that do not parse are rejected, as are events where size < 2, the shell counts
        // exceed size, or an animation is requested for an empty magazine.
        if (parts.Length != 5 || !int.TryParse(parts[0], out var size)
            || !int.TryParse(parts[1], out var live) || !int.TryParse(parts[2], out var blank)
            || !bool.TryParse(parts[3], out var showAnimation)
            || !int.TryParse(parts[4], out var targetActorNumber)
            || targetActorNumber < 0 || size < 2 || live < 0 || blank < 0
            || live + blank > size || showAnimation && live + blank == 0)
        {
            Plugin.Log.LogWarning("Получено некорректное состояние пула патронов");
            return;
        }

        Size = size;
        // && binds tighter than ||, so the event is addressed here when target is 0 or when it
        // matches the local actor.
        var addressedToMe = targetActorNumber == 0
                          || PhotonNetwork.LocalPlayer != null
                          && PhotonNetwork.LocalPlayer.ActorNumber == targetActorNumber;
        // Size is applied on every receiver. Only the animation is limited to the target.
        if (showAnimation && addressedToMe)
            Dealer.ShellOverlay.Show(new ShellMagazine(Enumerable.Repeat(Shell.Live, live).Concat(Enumerable.Repeat(Shell.Blank, blank))));

        // Дробовиков может быть в инвентаре несколько, у всех один пул
        Items.BuckshotShells.ResizeAll(Size);
    }
}
