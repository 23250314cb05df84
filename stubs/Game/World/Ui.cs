/* Stand-in for the game's on-screen parts: Console, Chat, MessageHud, Hud, Menu and the windows the
   mod asks about, Localization and ZInput. What a player would see is written to standard output
   (not the game's code; written from the mod's calls). */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The game's console: typed lines run registered commands.</summary>
public partial class Console : MonoBehaviour
{
    public static Console instance;

    /// <summary>Commands by name; they outlive any one world.</summary>
    private static readonly Dictionary<string, Action<string[]>> s_commands =
        new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Adds (or replaces) a command.</summary>
    public static void RegisterCommand(string name, Action<string[]> run) => s_commands[name] = run;

    /// <summary>Whether the console window is open; the host types without opening it.</summary>
    public static bool IsVisible() => false;

    /// <summary>Echoes the line, then runs its first word as a command with the other words.</summary>
    public void TryRunCommand(string line)
    {
        Print("> " + line);
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (s_commands.TryGetValue(words[0], out Action<string[]> run)) run(words[1..]);
        else Print($"Unknown command: {words[0]}");
    }

    /// <summary>A line in the console.</summary>
    public void Print(string text) => System.Console.Out.WriteLine(text);
}

/// <summary>The chat window.</summary>
public partial class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Whether the chat's input field has the keyboard; the host never types into it.</summary>
    public bool HasFocus() => false;
}

/// <summary>Messages shown over the game.</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
        // The game's own message RPC, on every machine, so a host can show a message on anyone's screen.
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) => ShowMessage((MessageType)type, text));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text) =>
        System.Console.Out.WriteLine("[message] " + Localization.instance.Localize(text));
}

/// <summary>The in-game HUD: the root the mod builds its UI under, and the black screen.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance;

    /// <summary>Everything the HUD shows hangs under this.</summary>
    public GameObject m_rootObject;

    /// <summary>The black screen shown while dead or travelling.</summary>
    public CanvasGroup m_loadingScreen;

    /// <summary>When the stamina bar last flashed empty.</summary>
    [NonSerialized] public float m_staminaFlashTime = float.NegativeInfinity;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
        GameObject black = new GameObject("LoadingBlack", typeof(RectTransform));
        black.transform.SetParent(transform, false);
        m_loadingScreen = black.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        black.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    /// <summary>Fades the black screen in while the player is dead, gone or teleporting, and out again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        bool black = !player || player.IsDead() || player.IsTeleporting();
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, dt * 2f);
        m_loadingScreen.gameObject.SetActive(m_loadingScreen.alpha > 0f);
    }

    /// <summary>Flashes the stamina bar to show it is empty.</summary>
    public void StaminaBarEmptyFlash() => m_staminaFlashTime = Time.time;
}

/// <summary>The game menu, opened and closed with Escape.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, false)) m_visible = !m_visible;
    }
}

// The windows below are not part of the stand-in, so none of them is ever open.

/// <summary>The inventory window.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The map.</summary>
public partial class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
}

/// <summary>The trader's store.</summary>
public partial class StoreGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The text entry box.</summary>
public partial class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The popup dialogue.</summary>
public partial class UnifiedPopup : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>Turns $tokens into text.</summary>
public partial class Localization
{
    private static Localization s_instance;

    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    /// <summary>Words by token (without the $); the key names are the default key bindings.</summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
        ["KEY_AltPlace"] = "Left Shift",
    };

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>Adds or replaces the text for a token.</summary>
    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>The text with each known $token replaced; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

/// <summary>The game's input, answered from what the host presses (stand-in: PressKey, SetMouseDelta).</summary>
public static partial class ZInput
{
    private static readonly Dictionary<KeyCode, int> s_pressed = new Dictionary<KeyCode, int>();
    private static Vector2 s_mouseDelta;
    private static int s_mouseFrame = -1;

    /// <summary>Presses the key for the next frame only (stand-in only).</summary>
    public static void PressKey(KeyCode key) => s_pressed[key] = Time.frameCount + 1;

    /// <summary>Moves the mouse by delta during the next frame only (stand-in only).</summary>
    public static void SetMouseDelta(Vector2 delta)
    {
        s_mouseDelta = delta;
        s_mouseFrame = Time.frameCount + 1;
    }

    /// <summary>Whether the key went down this frame.</summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;

    /// <summary>Whether the key is held this frame.</summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => GetKeyDown(key, logWarning);

    public static Vector2 GetMouseDelta() => s_mouseFrame == Time.frameCount ? s_mouseDelta : Vector2.zero;
}
