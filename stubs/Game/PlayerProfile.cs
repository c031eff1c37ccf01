// Stand-in for the game's player profile: where the player is put back after logging out.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerProfile
{
    // Host-readable.
    public Vector3 m_logoutPoint;

    // The local player's position, taken on logout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveLogoutPoint()
    {
        Player player = Player.m_localPlayer;
        if (player != null && !player.IsDead() && !player.InIntro())
        {
            SetLogoutPoint(player.transform.position);
        }
    }

    public void SetLogoutPoint(Vector3 point)
    {
        m_logoutPoint = point;
    }
}
