/*
 * Binds four settings in the General section and hooks each one to the reset that it needs. A
 * Window change closes the panel when the window is off, Stations and ChestStations reset the
 * known stations, and Chests resets the list of chests. Bind must run before anything reads these
 * entries.
 */
using System;
using BepInEx.Configuration;

namespace JALVATOR.SmelterChests
{
    /// <summary>
    /// The configuration: the window switch, the stations with chests on three sides, the chests that count, and the stations with a chest in front of each opening.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<bool> Window;
        internal static ConfigEntry<string> Stations;
        internal static ConfigEntry<string> Chests;
        internal static ConfigEntry<string> ChestStations;

        /// <summary>
        /// The current default of ChestStations, also written over stored values that match an
        /// earlier default.
        /// </summary>
        private const string DefaultChestStations = "charcoal_kiln,windmill,piece_spinningwheel,eitrrefinery,piece_FrostKiln,piece_FrostFoundry";

        internal static void Bind(ConfigFile config)
        {
            Window = config.Bind("General", "Window", false, "Use on a station that takes chests opens its window (a cell per load, fuel, Autostart, Keep bars inside). Off: Use adds ore and fuel as in vanilla, the station smelts on its own and drops its bars (or puts them into the front chest), and the attached chests, the snapping and the mirroring work as before.");
            Window.SettingChanged += delegate { UI.SmelterPanel.CloseIfDisabled(); };

            Stations = config.Bind("General", "Stations", "smelter,blastfurnace", "Prefab names of the stations with chests on three sides - left ore, right fuel, front bars (the blast furnace: one or two chests at its inputs) - comma-separated; they and the ChestStations get the cells and (with Window on) the window. With the window, Alt + Use keeps the vanilla add. A station's hold (Autostart off) is honoured by the player who owns it, so keep this the same for everyone.");
            Stations.SettingChanged += delegate { SmelterState.ResetStations(); };

            Chests = config.Bind("General", "Chests", "piece_chest_wood,piece_chest,piece_chest_blackmetal", "Prefab names of the chests that work when attached to a station: standing in front of it (where the bars come out), the chest on the left gives ore, the one on the right fuel, the one in front takes the bars. Comma-separated. Worked by the station's owner, so keep this the same for everyone.");
            Chests.SettingChanged += delegate { StationChests.ResetChests(); };

            ChestStations = config.Bind("General", "ChestStations", DefaultChestStations, "Prefab names of the stations that take a chest in front of each opening - where the station takes its input, its fuel, where its product comes out; openings on one side share one chest (the charcoal kiln: wood in, coal back into the same chest; the windmill: grain in at the back, flour out at the front; the frost foundry: castings in, fuel, the finished gear out). Comma-separated. Worked by the station's owner, so keep this the same for everyone.");
            // Only an exact match with an earlier default is replaced: "charcoal_kiln" becomes the
            // full list, while an edited value is kept. The change is made before its handler is
            // hooked, so it does not reset the stations.
            if (Array.IndexOf(OldDefaults, ChestStations.Value) >= 0)
            {
                ChestStations.Value = DefaultChestStations; // An earlier default left unchanged gets the current one.
            }

            ChestStations.SettingChanged += delegate { SmelterState.ResetStations(); };
        }

        private static readonly string[] OldDefaults = { "charcoal_kiln", "charcoal_kiln,windmill,piece_spinningwheel,eitrrefinery" }; // Earlier defaults of ChestStations.
    }
}
