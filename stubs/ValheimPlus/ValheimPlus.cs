// Stand-in for the ValheimPlus plug-in: its GUID, its map settings, and its postfix on the map's UpdateMap
// that keeps one pin of its own on each Raft, Karve, VikingShip and Cart of the world while both settings
// are on. Plain work; nothing in it knows about ShipPins.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimPlus.Configurations;

namespace ValheimPlus
{
    [BepInPlugin(Guid, "Valheim Plus", "0.9.9")]
    public class ValheimPlusPlugin : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.valheim_plus";

        private void Awake() => new Harmony(Guid).Patch(AccessTools.Method(typeof(Minimap), "UpdateMap"),
            postfix: new HarmonyMethod(typeof(GameClasses.displayCartsAndBoatsOnMap.Minimap_UpdateMap_Patch), "Postfix"));
    }
}

namespace ValheimPlus.Configurations
{
    public class Configuration
    {
        /// <summary>
        /// In this stub the settings are never read from a file: both start on and change only when
        /// code sets them, unlike V+, which loads them from its own config file.
        /// </summary>
        public static Configuration Current { get; } = new Configuration();
        public MapConfiguration Map { get; } = new MapConfiguration();
    }

    public class MapConfiguration
    {
        public bool IsEnabled { get; set; } = true;
        public bool displayCartsAndBoats { get; set; } = true;
    }
}

namespace ValheimPlus.GameClasses
{
    public static class displayCartsAndBoatsOnMap
    {
        private static readonly string[] Vehicles = { "Raft", "Karve", "VikingShip", "Cart" };
        private static readonly Dictionary<ZDO, Minimap.PinData> Pins = new Dictionary<ZDO, Minimap.PinData>();

        public static class Minimap_UpdateMap_Patch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Minimap __instance)
            {
                MapConfiguration map = Configuration.Current.Map;
                List<ZDO> shown = new List<ZDO>();
                if (map.IsEnabled && map.displayCartsAndBoats)
                    shown = Traverse.Create(ZDOMan.instance).Field<List<ZDO>[]>("m_objectsBySector").Value
                        .Where(sector => sector != null).SelectMany(sector => sector)
                        .Where(zdo => Vehicles.Any(name => name.GetStableHashCode() == zdo.GetPrefab())).ToList();
                foreach (ZDO gone in Pins.Keys.Except(shown).ToList())
                {
                    __instance.RemovePin(Pins[gone]);
                    Pins.Remove(gone);
                }
                foreach (ZDO zdo in shown)
                {
                    if (!Pins.TryGetValue(zdo, out Minimap.PinData pin))
                        Pins[zdo] = pin = __instance.AddPin(zdo.GetPosition(), Minimap.PinType.Death,
                            ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name, false, false);
                    pin.m_pos = zdo.GetPosition();
                }
            }
        }
    }
}
