/*
 * Binds the configuration before applying the patches, so patched code finds the entries set. It
 * then ticks the feeder, the panel and the markers every frame, and on unload tears down the
 * windows, bodies, feeder, station state and chests before taking the patches off.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using JALVATOR.SmelterChests.UI;
using HarmonyLib;

namespace JALVATOR.SmelterChests
{
    /// <summary>
    /// The plugin: binds the configuration, applies the patches, drives the per-frame work and cleans up on unload.
    /// </summary>
    [BepInPlugin("jalvator.smelterchests", "JALVATOR.SmelterChests", "0.1.4")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake, for logging from the static classes.
        /// </summary>
        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);

            _harmony = new Harmony("jalvator.smelterchests");
            // Applies every Harmony patch class in this assembly.
            _harmony.PatchAll(Assembly.GetExecutingAssembly());
        }

        private void Update()
        {
            Feeder.Tick();
            SmelterPanel.Tick();
            SlotMarkers.Tick();
        }

        private void OnDestroy()
        {
            SmelterPanel.DestroyAll();
            StationBody.DestroyAll();
            Feeder.Clear();
            SmelterState.UnregisterAll();
            StationChests.Clear();
            _harmony?.UnpatchSelf();
        }
    }
}
