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
    // The radial piece menu is never open here.
    public static bool InRadial() => false;

    public static void HidePieceSelection()
    {
    }
}

// The chat, the console, the text input, the store and the map are never open here.
public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() => false;
}

public class Console
{
    public static bool IsVisible() => false;
}

public class TextInput
{
    public static bool IsVisible() => false;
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
    public static bool IsVisible() => false;
}

public class Minimap
{
    public static bool IsOpen() => false;
}
