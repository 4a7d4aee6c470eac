/*
 * Mirrors crafting stations that accept chests when they are placed with the alternate-place
 * button held. While the player is placing one, Ghost flips the preview's scale each time it is
 * called. BeforePlace records the choice in the shared static Pending flag. Apply then has the
 * owning instance write that flag once into the station's synced data, and every instance sets its
 * scale from the stored bool. StationChests.MirrorAlongZ decides whether the x or the z axis is
 * flipped.
 */
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.SmelterChests
{
    // Stations that take chests can be placed mirrored by holding the alternate-place button. The flag is
    // part of the smelter's synced data, so the placed station keeps its mirrored model.
    internal static class StationMirror
    {
        /// <summary>
        /// Set by BeforePlace and cleared by the next Apply that runs on an owned station with
        /// synced data, so that call is the one that receives the mirror flag.
        /// </summary>
        internal static bool Pending;

        /// <summary>
        /// True while either the keyboard binding or the gamepad binding for alternate place is
        /// held.
        /// </summary>
        internal static bool AltHeld() => ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");

        /// <summary>
        /// A prefab qualifies only if it has a Smelter component and its name hash is one that
        /// SmelterState either handles or treats as chest-only.
        /// </summary>
        private static bool Mirrorable(GameObject prefab) =>
            prefab != null && prefab.GetComponent<Smelter>() != null &&
            (SmelterState.IsHandledPrefab(prefab.name.GetStableHashCode()) ||
             SmelterState.IsChestOnlyPrefab(prefab.name.GetStableHashCode()));

        // The build ghost is mirrored while the alternate-place button is held.
        internal static void Ghost(Player player)
        {
            var ghost = player.m_placementGhost;
            var piece = player.GetSelectedPiece();
            // Leaves the ghost untouched when there is no ghost, no selected piece, or the piece
            // cannot be mirrored.
            if (ghost == null || piece == null || !Mirrorable(piece.gameObject)) return;

            // Passing the live button state on every call means that releasing the button brings
            // the ghost back to positive scale.
            SetMirrored(ghost.transform, AltHeld(),
                StationChests.MirrorAlongZ(piece.GetComponent<global::Smelter>(), piece.gameObject.name.GetStableHashCode()));
        }

        // Remembers, as a piece is placed, whether it should come out mirrored.
        internal static void BeforePlace(Piece piece)
        {
            // Always overwrites the flag, so a non-mirrorable piece or a released button clears
            // any stale true left from earlier.
            Pending = piece != null && Mirrorable(piece.gameObject) && AltHeld();
        }

        // The owner stores a pending mirror in the synced data; every client then poses the model from it.
        internal static void Apply(global::Smelter smelter)
        {
            var zdo = SmelterState.Zdo(smelter);
            if (zdo == null) return;

            // Only the owner writes the key, so the synced flag is set once; Pending is cleared so
            // it cannot carry over to another station.
            if (Pending && smelter.m_nview.IsOwner()) { Pending = false; zdo.Set(MirrorKey, true); }

            // Runs on every instance, owner or not; a station that was never flagged reads false
            // and keeps positive scale.
            SetMirrored(smelter.transform, zdo.GetBool(MirrorKey), StationChests.MirrorAlongZ(smelter, zdo.GetPrefab()));
        }

        // Flips the local scale along x or z while mirrored and restores it otherwise, touching the
        // transform only when the scale actually changes.
        private static void SetMirrored(Transform t, bool mirrored, bool alongZ)
        {
            var s = t.localScale;
            // Example: with scale (1,1,1), mirrored and not along z, x becomes -1 and z stays 1;
            // unmirrored, both take their absolute values, so repeated calls give the same result.
            var x = Mathf.Abs(s.x) * (mirrored && !alongZ ? -1f : 1f);
            var z = Mathf.Abs(s.z) * (mirrored && alongZ ? -1f : 1f);
            if (Mathf.Approximately(s.x, x) && Mathf.Approximately(s.z, z)) return;
            t.localScale = new Vector3(x, s.y, z);
        }

        /// <summary>
        /// Hashed key of the synced bool that marks a station as mirrored.
        /// </summary>
        private static readonly int MirrorKey = "jalvator.smelterwindow.mirror".GetStableHashCode();
    }
}
