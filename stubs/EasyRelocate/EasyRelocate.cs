// Stand-in for the optional Easy Relocate add-on: it picks up a placed piece the player looks at to move it.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace EasyRelocate;

/// <summary>The add-on's plug-in: it adds its controller to itself.</summary>
[BepInPlugin("ModdedWolf.EasyRelocate", "EasyRelocate", "1.2.0")]
public class EasyRelocatePlugin : BaseUnityPlugin
{
    private void Awake()
    {
        gameObject.AddComponent<RelocateController>();
    }
}

/// <summary>Which pieces the add-on may move.</summary>
public static class RelocateUtils
{
    /// <summary>A placed piece (live, networked) that the hammer could remove.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsRelocatablePiece(Piece piece)
    {
        return piece != null
            && piece.gameObject.activeInHierarchy
            && piece.GetComponent<ZNetView>() != null
            && piece.CanBeRemoved();
    }
}

/// <summary>
/// Starts relocating the hovered piece on its key (G); while one is held, attack puts it down and block
/// or the key again lets it go. Combat input is to be kept quiet meanwhile.
/// </summary>
public class RelocateController : MonoBehaviour
{
    private const KeyCode RelocateKey = KeyCode.G;

    private static Piece s_relocating;

    /// <summary>True while a piece is being relocated.</summary>
    public static bool ShouldSuppressCombatInput => s_relocating != null;

    /// <summary>Starts relocating the local player's hovered piece; false when there is none that may move.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryBeginRelocate()
    {
        Player player = Player.m_localPlayer;
        if (s_relocating != null || player == null)
        {
            return false;
        }
        GameObject hover = player.GetHoverObject();
        Piece piece = hover != null ? hover.GetComponentInParent<Piece>() : null;
        if (!RelocateUtils.IsRelocatablePiece(piece))
        {
            return false;
        }
        s_relocating = piece;
        return true;
    }

    private void Update()
    {
        if (s_relocating == null)
        {
            if (Engine.GetKeyDown(RelocateKey))
            {
                TryBeginRelocate();
            }
            return;
        }
        if (Engine.GetKeyDown(KeyCode.Mouse0) || Engine.GetKeyDown(KeyCode.Mouse1) || Engine.GetKeyDown(RelocateKey))
        {
            s_relocating = null;
        }
    }

    private void OnDestroy()
    {
        s_relocating = null;
    }
}
