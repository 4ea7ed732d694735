// Stand-in for Photon PUN's Photon.Pun API: one machine hosts the room; RPCs for this player run here, remote ones are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun;

[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}

public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

public struct PhotonMessageInfo
{
    public Player Sender;
    public PhotonView photonView;
    public double SentServerTime;
    public PhotonMessageInfo(Player player, double serverTime, PhotonView view)
    {
        Sender = player;
        SentServerTime = serverTime;
        photonView = view;
    }
}

public interface IPunPrefabPool
{
    GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
    void Destroy(GameObject gameObject);
}

public class DefaultPool : IPunPrefabPool
{
    public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out var prefab) || prefab == null)
        {
            prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                throw new ArgumentException("DefaultPool failed to load \"" + prefabId + "\": no such prefab in Resources or the pool.");
            }
            ResourceCache[prefabId] = prefab;
        }
        return Object.Instantiate(prefab, position, rotation);
    }
    public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
}

public static class PhotonNetwork
{
    static readonly List<object> CallbackTargets = new List<object>();
    static int _nextRoomView = 1;
    static readonly Dictionary<int, int> NextPlayerView = new Dictionary<int, int>();
    public static Player LocalPlayer { get; } = new Player(1, true, "Player");
    public static Room CurrentRoom { get; private set; }
    public static bool InRoom => CurrentRoom != null;
    /// <summary>
    /// In this stub, offline mode just means that no room has been hosted, and it cannot be set. In
    /// PUN, OfflineMode is a property the game assigns.
    /// </summary>
    public static bool OfflineMode => CurrentRoom == null;
    /// <summary>
    /// This is true only while in a room. PUN reports connected whenever the client is connected to
    /// the server, even outside a room.
    /// </summary>
    public static bool IsConnected => CurrentRoom != null;
    /// <summary>
    /// The local client is always master here. In PUN, only one client in a room is master.
    /// </summary>
    public static bool IsMasterClient => true;
    public static Player MasterClient => LocalPlayer;
    public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.ToArray() : new[] { LocalPlayer };
    public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
    /// <summary>
    /// This reads the local real-time clock, unlike PUN, whose Time is the server-synchronized
    /// time.
    /// </summary>
    public static double Time => UnityEngine.Time.realtimeSinceStartupAsDouble;
    public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

    // Stand-in only: whether anything sent to others reaches another machine.
    public static bool HasRemotePlayers => InRoom && CurrentRoom.PlayerCount > 1;

    // Stand-in only: the local player hosts a room of the given size (the others are remote).
    public static void HostRoom(int players)
    {
        CurrentRoom ??= new Room();
        CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
        while (CurrentRoom.PlayerCount < players)
        {
            AddRemotePlayer(false);
        }
    }

    // Stand-in only: one more remote player enters the room.
    public static Player AddRemotePlayer(bool announce = true)
    {
        var actor = CurrentRoom.Players.Keys.Max() + 1;
        var player = new Player(actor, false, "Player " + actor);
        CurrentRoom.Players[actor] = player;
        if (announce)
        {
            Dispatch(t => t.OnPlayerEnteredRoom(player));
        }
        return player;
    }

    /// <summary>
    /// The group and data arguments are ignored. In PUN, the data reaches the spawned object as its
    /// instantiation data.
    /// </summary>
    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        => Spawn(prefabName, position, rotation, LocalPlayer.ActorNumber);

    public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        => Spawn(prefabName, position, rotation, 0);

    static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int owner)
    {
        var go = PrefabPool.Instantiate(prefabName, position, rotation);
        foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
        {
            view.OwnerActorNr = owner;
            AllocateViewID(view, owner);
        }
        return go;
    }

    public static bool AllocateViewID(PhotonView view) => AllocateViewID(view, LocalPlayer.ActorNumber);

    public static bool AllocateRoomViewID(PhotonView view) => AllocateViewID(view, 0);

    static bool AllocateViewID(PhotonView view, int owner)
    {
        if (owner == 0)
        {
            view.ViewID = _nextRoomView++;
            return true;
        }
        NextPlayerView.TryGetValue(owner, out var n);
        NextPlayerView[owner] = ++n;
        view.OwnerActorNr = owner;
        view.ViewID = owner * 1000 + n;
        return true;
    }

    public static void Destroy(GameObject targetGo) => PrefabPool.Destroy(targetGo);

    public static void AddCallbackTarget(object target)
    {
        if (!CallbackTargets.Contains(target))
        {
            CallbackTargets.Add(target);
        }
    }

    public static void RemoveCallbackTarget(object target) => CallbackTargets.Remove(target);

    /// <summary>
    /// Only MonoBehaviourPunCallbacks targets receive calls here. PUN also calls any registered
    /// object that implements its callback interfaces.
    /// </summary>
    static void Dispatch(Action<MonoBehaviourPunCallbacks> call)
    {
        foreach (var target in CallbackTargets.ToArray())
        {
            if (target is MonoBehaviourPunCallbacks callbacks && callbacks != null)
            {
                call(callbacks);
            }
        }
    }

    // Stand-in only: how a payload is printed in the [rpc] and [event] lines.
    public static string Describe(object value) => value switch
    {
        null => "null",
        string s => s,
        System.Collections.IEnumerable list => "[" + string.Join(", ", list.Cast<object>().Select(Describe)) + "]",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString(),
    };
}

public class PhotonView : MonoBehaviour
{
    static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
    int _viewId;
    public int OwnerActorNr;
    public int ViewID
    {
        get => _viewId;
        set
        {
            if (_viewId != 0 && Views.TryGetValue(_viewId, out var old) && old == this)
            {
                Views.Remove(_viewId);
            }
            _viewId = value;
            if (value != 0)
            {
                Views[value] = this;
            }
        }
    }
    public Player Owner => OwnerActorNr == 0 ? PhotonNetwork.MasterClient
        : PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == OwnerActorNr);
    public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
    public bool IsRoomView => OwnerActorNr == 0;

    public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

    void OnDestroy()
    {
        if (_viewId != 0 && Views.TryGetValue(_viewId, out var view) && view == this)
        {
            Views.Remove(_viewId);
        }
    }

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
    {
        var method = FindRpc(methodName, parameters);
        if (PhotonNetwork.HasRemotePlayers && target != RpcTarget.MasterClient)
        {
            Print(methodName, target.ToString(), parameters);
        }
        // ViaServer targets run at once here, while PUN runs them locally only when the server
        // sends them back. Buffered targets are not kept for players who join later.
        if (target != RpcTarget.Others && target != RpcTarget.OthersBuffered)
        {
            Call(method, parameters);
        }
    }

    public void RPC(string methodName, Player targetPlayer, params object[] parameters)
    {
        var method = FindRpc(methodName, parameters);
        if (targetPlayer.IsLocal)
        {
            Call(method, parameters);
        }
        else
        {
            Print(methodName, "Player " + targetPlayer.ActorNumber, parameters);
        }
    }

    static void Print(string methodName, string target, object[] parameters) =>
        EngineHost.Output($"[rpc] {methodName} → {target}" + (parameters.Length > 0 ? ": " + string.Join(", ", parameters.Select(PhotonNetwork.Describe)) : ""));

    (Component, MethodInfo) FindRpc(string methodName, object[] parameters)
    {
        if (ViewID == 0)
        {
            throw new InvalidOperationException($"RPC {methodName} on {name}: the PhotonView has no ViewID.");
        }
        foreach (var component in GetComponents<MonoBehaviour>())
        {
            for (var type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == methodName && method.IsDefined(typeof(PunRPC), true) && Matches(method, parameters))
                    {
                        return (component, method);
                    }
                }
            }
        }
        throw new MissingMethodException($"PhotonView {ViewID} ({name}) has no [PunRPC] method {methodName}({string.Join(", ", parameters.Select(p => p?.GetType().Name ?? "null"))}).");
    }

    static bool Matches(MethodInfo method, object[] parameters)
    {
        var ps = method.GetParameters();
        var count = ps.Length > 0 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) ? ps.Length - 1 : ps.Length;
        if (count != parameters.Length)
        {
            return false;
        }
        for (var i = 0; i < count; i++)
        {
            var type = ps[i].ParameterType;
            if (parameters[i] == null ? type.IsValueType : !type.IsInstanceOfType(parameters[i]))
            {
                return false;
            }
        }
        return true;
    }

    void Call((Component component, MethodInfo method) rpc, object[] parameters)
    {
        var args = parameters;
        if (rpc.method.GetParameters().Length > parameters.Length)
        {
            // The sender is always the local player here. In PUN, it is whichever client sent the
            // RPC.
            args = parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.Time, this)).ToArray();
        }
        try
        {
            rpc.method.Invoke(rpc.component, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

public class MonoBehaviourPun : MonoBehaviour
{
    PhotonView _view;
    public PhotonView photonView => _view != null ? _view : _view = GetComponent<PhotonView>();
}

public class MonoBehaviourPunCallbacks : MonoBehaviourPun
{
    public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
    public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
    public virtual void OnJoinedRoom()
    {
    }
    public virtual void OnLeftRoom()
    {
    }
    public virtual void OnPlayerEnteredRoom(Player newPlayer)
    {
    }
    public virtual void OnPlayerLeftRoom(Player otherPlayer)
    {
    }
    public virtual void OnMasterClientSwitched(Player newMasterClient)
    {
    }
}
