// Stand-in for the game's HUD and menus: the message HUD, the HUD flags, chat, console and the menus' open state.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// Shows messages: top-left in its message label, centre as a notice. Keeps every one shown.
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    // Host-readable: every message shown, localized, with its type.
    public List<(MessageType type, string text)> m_messages = new List<(MessageType type, string text)>();

    private void Awake()
    {
        instance = this;
        if (m_messageText == null)
        {
            GameObject label = new GameObject("MessageText");
            label.transform.SetParent(transform, false);
            m_messageText = label.AddComponent<TMP_Text>();
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_messages.Add((type, shown));
        if (type == MessageType.TopLeft && m_messageText != null)
        {
            m_messageText.text = shown;
        }
    }
}

// The HUD's state flags, set by the host through World.SetUi.
public class Hud : MonoBehaviour
{
    public static Hud instance;
    internal static bool s_userHidden;
    internal static bool s_inRadial;
    // Host-readable: how often the piece selection was closed.
    public static int s_pieceSelectionHidden;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsUserHidden() => s_userHidden;
    public static bool InRadial() => s_inRadial;

    public static void HidePieceSelection()
    {
        s_pieceSelectionHidden++;
        s_inRadial = false;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    internal bool m_focus;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus() => m_focus;
}

public class Console
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class TextInput
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Menu
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class InventoryGui
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class StoreGui
{
    internal static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Minimap
{
    internal static bool s_open;
    public static bool IsOpen() => s_open;
}
