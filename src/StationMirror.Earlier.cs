using UnityEngine;

// An earlier copy of StationMirror.cs; its own namespace lets both files build side by side.
namespace JALVATOR.SmelterChests.Earlier
{
    // Holding alt while placing a handled station mirrors it; once built the flag is stored
    // per station so it stays mirrored.
    internal static class StationMirror
    {
        /// <summary>
        /// Stored on the station's ZDO, so the mirrored state survives reloads.
        /// </summary>
        static readonly int MirrorKey = "jalvator.smelterwindow.mirror".GetStableHashCode();

        // Set when a station is placed with alt held, taken up by the new station.
        internal static bool Pending;

        internal static bool AltHeld()
        {
            // Both the keyboard and the gamepad alt-place buttons count.
            return ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
        }

        static bool Mirrorable(GameObject prefab)
        {
            return prefab != null && prefab.GetComponent<Smelter>() != null
                && SmelterState.IsHandledPrefab(prefab.name.GetStableHashCode());
        }

        internal static void Ghost(Player player)
        {
            GameObject ghost = player.m_placementGhost;
            Piece piece = player.GetSelectedPiece();
            if (ghost == null || piece == null || !Mirrorable(piece.gameObject)) return;
            // The preview follows alt every frame, so releasing alt unmirrors it.
            SetMirrored(ghost.transform, AltHeld(), StationChests.MirrorAlongZ(piece.GetComponent<Smelter>(),
                piece.gameObject.name.GetStableHashCode()));
        }

        internal static void BeforePlace(Piece piece)
        {
            // Set before the station spawns, so Apply on the new station can pick it up.
            Pending = piece != null && Mirrorable(piece.gameObject) && AltHeld();
        }

        internal static void Apply(Smelter smelter)
        {
            ZDO zdo = SmelterState.Zdo(smelter);
            if (zdo == null) return;
            // Only the owner writes the flag. Clearing Pending here keeps one placement from
            // mirroring more than one station.
            if (Pending && smelter.m_nview.IsOwner())
            {
                Pending = false;
                zdo.Set(MirrorKey, true);
            }
            SetMirrored(smelter.transform, zdo.GetBool(MirrorKey, false),
                StationChests.MirrorAlongZ(smelter, zdo.GetPrefab()));
        }

        static void SetMirrored(Transform t, bool mirrored, bool alongZ)
        {
            Vector3 s = t.localScale;
            // Only the sign changes; the scale's magnitude is kept. An unmirrored station is set
            // back to positive scale.
            float x = Mathf.Abs(s.x) * (mirrored && !alongZ ? -1f : 1f);
            float z = Mathf.Abs(s.z) * (mirrored && alongZ ? -1f : 1f);
            // The transform is written only when a sign actually changes.
            if (!Mathf.Approximately(s.x, x) || !Mathf.Approximately(s.z, z))
                t.localScale = new Vector3(x, s.y, z);
        }
    }
}
