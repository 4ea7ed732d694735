// Stand-in for the game's SemiFunc helpers and input (the enemy and level-point helpers are in Enemies/).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;

public enum InputKey { Interact, Grab, Use }

public static partial class SemiFunc
{
    public enum itemType { gun, melee, healthPack, tool }

    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // Offline a direct call is accepted; online only an RPC sent by the master client.
    public static bool MasterOnlyRPC(PhotonMessageInfo info) =>
        !IsMultiplayer() || info.Sender != null && info.Sender == PhotonNetwork.MasterClient;

    public static bool RunIsLevel() =>
        RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);

    public static bool RunIsShop() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;

    public static bool MenuLevel() => RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelMainMenu;

    public static bool InputDown(InputKey key) => HostInput.Down(key);

    public static bool InputHold(InputKey key) => HostInput.Held(key);

    /// <summary>
    /// The [tag] replacements here are fixed key names whatever the bindings are, whereas the
    /// game's version shows the keys the player has currently bound.
    /// </summary>
    static readonly Dictionary<string, string> KeyNames = new Dictionary<string, string>
    {
        ["interact"] = "E", ["grab"] = "LMB", ["use"] = "RMB",
    };

    public static string InputDisplayReplaceTags(string text, string prefix = "", string suffix = "") =>
        Regex.Replace(text, @"\[(\w+)\]", m => KeyNames.TryGetValue(m.Groups[1].Value.ToLowerInvariant(), out var key) ? prefix + key + suffix : m.Value);

    public static void UIItemInfoText(ItemAttributes itemAttributes, string message)
    {
        if (ItemInfoUI.instance != null)
        {
            ItemInfoUI.instance.ItemInfoText(message);
        }
    }

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        var view = PhotonView.Find(photonID);
        return view != null ? view.GetComponent<PlayerAvatar>() : null;
    }

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance != null ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static void CameraShakeImpactDistance(Vector3 position, float strength, float time, float distanceMin, float distanceMax)
    {
        if (GameDirector.instance != null && GameDirector.instance.CameraImpact != null)
        {
            GameDirector.instance.CameraImpact.ShakeDistance(strength, distanceMin, distanceMax, position, time);
        }
    }

    public static void CameraShakeDistance(Vector3 position, float strength, float time, float distanceMin, float distanceMax)
    {
        if (GameDirector.instance != null && GameDirector.instance.CameraShake != null)
        {
            GameDirector.instance.CameraShake.ShakeDistance(strength, distanceMin, distanceMax, position, time);
        }
    }
}

// Stand-in only: the player's input as the host's commands give it (press, walk).
public static class HostInput
{
    static readonly Dictionary<InputKey, int> DownFrame = new Dictionary<InputKey, int>();
    static readonly HashSet<InputKey> Holding = new HashSet<InputKey>();
    public static Vector3 Walk;
    public static bool Sprint;

    // The press lands in the next frame the engine runs.
    public static void Press(InputKey key) => DownFrame[key] = Time.frameCount + 1;

    public static void Hold(InputKey key, bool held)
    {
        if (held)
        {
            Holding.Add(key);
        }
        else
        {
            Holding.Remove(key);
        }
    }

    public static bool Down(InputKey key) => DownFrame.TryGetValue(key, out var frame) && frame == Time.frameCount;

    public static bool Held(InputKey key) => Holding.Contains(key) || Down(key);
}

// Stand-in for the HUD's item info line: shows what SemiFunc.UIItemInfoText set this frame, printed as [ui] when it changes.
public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public TMPro.TextMeshProUGUI Text;
    public string messagePrev = "";
    int _setFrame = -1;

    void Awake() => instance = this;

    public void ItemInfoText(string message)
    {
        _setFrame = Time.frameCount;
        if (message == messagePrev)
        {
            return;
        }
        messagePrev = message;
        if (Text != null)
        {
            Text.text = message;
        }
        EngineHost.Output("[ui] " + Regex.Replace(message, "<[^>]*>", ""));
    }

    void LateUpdate()
    {
        if (_setFrame != Time.frameCount && messagePrev != "")
        {
            messagePrev = "";
            if (Text != null)
            {
                Text.text = "";
            }
        }
    }
}
