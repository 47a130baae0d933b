/*
 * Starts a fresh World with only the plug-in and checks three results of its load: its settings
 * are bound with the plug-in's defaults, it owns patches on the four game methods, and it logs one
 * Info line.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ShipPins;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadBindsEverySettingPatchesTheGameAndLogsItsLine()
    {
        if (Isolated.Elsewhere(this)) return;
        new World(typeof(Plugin));

        // Binding a setting again returns the plug-in's entry, still at the plug-in's default.
        ConfigFile config = Chainloader.PluginInfos[Plugin.ModGuid].Instance.Config;
        // Each Bind passes a default the plug-in would not use (false or 0), so a passing value
        // proves the plug-in bound that key first.
        Assert.True(config.Bind("General", "Enabled", false, "").Value);
        Assert.Equal(2f, config.Bind("General", "UpdateSeconds", 0f, "").Value);
        Assert.Equal(1.5f, config.Bind("General", "IconSize", 0f, "").Value);
        foreach (string key in new[] { "ShowMapToggles", "HideOverlappingLabels", "ShowVanillaShips", "ShowModdedShips",
                     "ShowVanillaCarts", "ShowModdedCarts", "ShowSiegeCarts" })
            Assert.True(config.Bind("Map", key, false, "").Value, key);
        foreach ((Type type, string method) in new[]
                 { (typeof(Minimap), "UpdateMap"), (typeof(Minimap), "UpdatePins"), (typeof(Ship), "Awake"), (typeof(Vagon), "Awake") })
            Assert.Contains(Plugin.ModGuid, Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners);
        // The level is padded to seven characters and the eight-letter source is right-aligned in
        // ten, which gives "Info   " and "  ShipPins".
        Assert.Contains("[Info   :  ShipPins] ShipPins 1.2.0 loaded, pinning every ship and cart" + Environment.NewLine,
            Isolated.Console.ToString());
    }
}
