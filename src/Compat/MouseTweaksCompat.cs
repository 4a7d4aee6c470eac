/*
 * Input checks for working alongside the MouseTweaks plug-in: whether it is loaded, and the keys and
 * button that its quick moves and sweeps use.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace JALVATOR.SmelterChests.Compat
{
    internal static class MouseTweaksCompat
    {
        internal static bool Installed() =>
            Chainloader.PluginInfos.Keys.Any(id => id.IndexOf("mousetweaks", StringComparison.OrdinalIgnoreCase) >= 0);

        internal static bool LeftButtonHeld() => Input.GetMouseButton(0);

        internal static bool CtrlHeld() => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        // The quick-move key MouseTweaks adds; only counts while it is loaded.
        internal static bool KeyHeld() => Installed() && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

        // A sweep: the left button dragged over cells with a quick-move key held.
        internal static bool SweepHeld() => LeftButtonHeld() && (CtrlHeld() || KeyHeld());
    }
}
