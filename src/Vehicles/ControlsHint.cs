using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace YabbaDabbaDoo.Vehicles;

/// <summary>
/// The controls line shown when boarding, faded out once its time is up or the
/// player leaves the car.
/// </summary>
internal static class ControlsHint
{
    private const float FadeOut = 2f;
    private const float WaitForTurn = 5f;

    private static float s_until = -1f;
    private static string? s_text;
    private static float s_queuedAt;
    private static bool s_showing;

    internal static void Show(Player player, string text)
    {
        if (!MainConfig.showControls.Value || player == null)
        {
            return;
        }
        s_text = Localization.instance.Localize(text);
        s_queuedAt = Time.time;
        s_until = -1f;
        s_showing = false;
        // Queued behind whatever the message hud is showing.
        player.Message(MessageHud.MessageType.TopLeft, s_text);
    }

    internal static void Tick()
    {
        if (s_text == null || MessageHud.instance == null)
        {
            return;
        }
        TMP_Text label = MessageHud.instance.m_messageText;
        // The hud has no queue of its own to ask, so seeing our text in its label is the only sign
        // that the hint is up.
        bool onScreen = label != null && label.text == s_text;

        if (!s_showing)
        {
            if (onScreen)
            {
                // It reached the message hud; its time starts now.
                s_showing = true;
                // Its time counts from when it appears, not from when it was queued.
                s_until = Time.time + MainConfig.controlsTime.Value;
                return;
            }
            // Given up if it never comes up.
            if (Time.time - s_queuedAt > WaitForTurn)
            {
                s_text = null;
            }
            return;
        }

        Player player = Player.m_localPlayer;
        bool driving = player != null && player.GetDoodadController() is FlintstoneCar;
        // Another message took the label, so the fade is left to that one.
        if (!onScreen)
        {
            s_text = null;
            return;
        }
        // The fade starts FadeOut seconds before the end, so the hint is gone when its time runs
        // out.
        if (!driving || Time.time > s_until - FadeOut)
        {
            label.CrossFadeAlpha(0f, FadeOut, true);
            s_text = null;
        }
        else
        {
            // Kept fully visible while it lasts.
            label.CrossFadeAlpha(1f, 0f, true);
        }
    }
}
