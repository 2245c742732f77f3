// Stand-in for Valheim's MessageHud, Hud, KeyHints, InventoryGui, Menu, HotkeyBar, MaterialMan, ShaderProps and ZInput
// (the game is not available here): messages are kept for the host to read, the build HUD fills requirement rows,
// menus are shown when the host says so, renderer property overrides are recorded, and buttons map to keys.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Every message shown, localized, in order.</summary>
    public List<(MessageType Type, string Text)> m_shown = new();

    void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        m_shown.Add((type, Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "")));
}

/// <summary>While the local player builds, fills one requirement row per cost of the selected piece.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    /// <summary>Requirement rows, each with "res_name" and "res_amount" text children.</summary>
    public GameObject[] m_requirementItems = new GameObject[0];

    void Awake() => instance = this;

    void Update()
    {
        Player player = Player.m_localPlayer;
        Piece piece = player ? player.GetSelectedPiece() : null;
        if (piece) SetupPieceInfo(piece);
    }

    void SetupPieceInfo(Piece piece)
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (i < piece.m_resources.Length) InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], Player.m_localPlayer, false, 0);
            else m_requirementItems[i].SetActive(false);
        }
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;

    void Awake() => instance = this;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Shows one cost of a piece or recipe in a requirement row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        bool shown = req.m_resItem;
        elementRoot.gameObject.SetActive(shown);
        if (!shown) return false;
        if (elementRoot.Find("res_name")?.GetComponent<TMP_Text>() is { } name && name)
            name.text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
        if (elementRoot.Find("res_amount")?.GetComponent<TMP_Text>() is { } amount && amount)
            amount.text = (req.GetAmount(quality) * craftMultiplier).ToString();
        return true;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.m_visible;
}

/// <summary>The item hotbar; its icons are not drawn here. The gamepad's d-pad left and right move its selection.</summary>
public class HotkeyBar : MonoBehaviour
{
    public int m_selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => m_selected += (ZInput.GetButtonDown("JoyDPadRight") ? 1 : 0) - (ZInput.GetButtonDown("JoyDPadLeft") ? 1 : 0);
}

/// <summary>Per-object renderer property overrides (colour tints of ghosts), recorded rather than drawn.</summary>
public class MaterialMan
{
    public static MaterialMan instance { get; } = new();
    public Dictionary<(int Object, int Property), object> m_values = new();

    public void SetValue<T>(GameObject go, int nameID, T value) => m_values[(go.GetInstanceID(), nameID)] = value;
    public void ResetValue(GameObject go, int nameID) => m_values.Remove((go.GetInstanceID(), nameID));
}

public static class ShaderProps
{
    public static readonly int _Color = Shader.PropertyToID("_Color"), _EmissionColor = Shader.PropertyToID("_EmissionColor");
}

/// <summary>
/// The game's named buttons: pressed by name on Unity's Input ("JoyDPadUp", ...) or, for the keyboard ones, by their
/// default key. The gamepad is never the active device here.
/// </summary>
public static class ZInput
{
    static readonly Dictionary<string, KeyCode> s_keys = new()
    {
        ["Attack"] = KeyCode.Mouse0, ["Remove"] = KeyCode.Mouse2, ["Use"] = KeyCode.E, ["AltPlace"] = KeyCode.LeftShift
    };

    public static bool GetButton(string name) => Input.GetButton(name) || (s_keys.TryGetValue(name, out KeyCode key) && Input.GetKey(key));
    public static bool GetButtonDown(string name) => Input.GetButtonDown(name) || (s_keys.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key));
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool IsGamepadActive() => false;
}
