/*
 * Checks which vehicles get pins and when those pins change: the first search, a loaded ship,
 * moves and removals every UpdateSeconds, a steered ship, each category setting and Enabled, a
 * failing update, and a new map or world. Each test builds a World, adds vehicles, runs frames and
 * compares the pins. World.Pins lists them as "name (x, z)" in pin order, and Setting reaches the
 * plug-in's own entries through a repeated Bind.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ShipPins;
using UnityEngine;
using Xunit;

public class PinTests
{
    /// <summary>
    /// Seven vehicles from AddEveryPrefab, 200 apart in x from -700 to 500, all at 100 in z.
    /// </summary>
    internal const string EveryKind = "Raft (-700, 100), Karve (-500, 100), Longship (-300, 100), Cart (-100, 100), " +
                                     "Catapult (100, 100), Trader's Cog (300, 100), HayWagon (500, 100)";

    // The plug-in's own entry of a setting: binding it again returns that.
    internal static ConfigEntry<bool> Setting(string section, string key) =>
        Chainloader.PluginInfos[Plugin.ModGuid].Instance.Config.Bind(section, key, false, "");

    [Fact]
    public void SearchPinsEveryShipAndCartByItsName()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        world.AddEveryPrefab();
        world.Frames(1);

        // The Beehive is no vehicle; the Cog has its piece's translated name and icon, the HayWagon no piece.
        Assert.Equal(EveryKind, world.Pins);
        // Pin 5 is the Trader's Cog and pin 6 the HayWagon, in the same order as EveryKind.
        Assert.Equal("$ship_cog", world.Map.m_pins[5].m_icon.name);
        Assert.Null(world.Map.m_pins[6].m_icon);
    }

    [Fact]
    public void ShipThatLoadsIsPinnedOnTheNextFrameBeforeAnySearch()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        world.Frames(1);
        ZDO karve = world.Add("Karve", 0, 0);
        world.Add("Raft", 300, 0);
        // Only the Karve is loaded as an object; the Raft stays a ZDO and has to wait for a
        // search.
        ZNetScene.instance.CreateObject(karve);
        world.Frames(1);
        Assert.Equal("Karve (0, 0)", world.Pins);

        // The next search starts 30 seconds after the first and walks 2000 sectors a frame.
        world.Frames(60);
        Assert.Equal("Karve (0, 0)", world.Pins);
        world.Frames(1);
        Assert.Equal("Karve (0, 0), Raft (300, 0)", world.Pins);
    }

    [Fact]
    public void PinsFollowTheirShipsEveryUpdateSecondsAndGoWithThem()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        ZDO[] zdos = world.AddEveryPrefab();
        world.Frames(1);
        zdos[0].SetPosition(new Vector3(-700, 0, 300));
        ZDOMan.instance.DestroyZDO(zdos[1]);
        // Three changes: the Raft moves to z 300, the Karve's ZDO is destroyed, and the Cart
        // becomes a Beehive, which is no vehicle.
        zdos[3].SetPrefab("Beehive".GetStableHashCode());

        world.Frames(3);
        // With UpdateSeconds at 2, three frames leave every pin as it was.
        Assert.Equal(EveryKind, world.Pins);
        world.Frames(1);
        // The fourth frame moves the Raft's pin and drops the Karve and the Cart.
        Assert.Equal("Raft (-700, 300), Longship (-300, 100), Catapult (100, 100), Trader's Cog (300, 100), HayWagon (500, 100)",
            world.Pins);
    }

    [Fact]
    public void SteeredShipHasNoPinUntilThePlayerLetsGo()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        ZDO karve = world.Add("Karve", 0, 0);
        world.Add("Raft", 300, 0);
        world.Frames(1);
        world.Player.m_controlledShip = ZNetScene.instance.CreateObject(karve).GetComponent<Ship>();
        world.Frames(4);
        // The steered Karve has no pin, while the Raft keeps its own.
        Assert.Equal("Raft (300, 0)", world.Pins);
        // The steered ship sails ahead of its synced position, and still has no pin.
        world.Player.m_controlledShip.transform.position = new Vector3(2, 0, 0);
        world.Frames(4);
        Assert.Equal("Raft (300, 0)", world.Pins);

        world.Player.m_controlledShip = null;
        world.Frames(4);
        // Once released, the Karve's pin comes back after the Raft's, at its synced (0, 0) and not
        // at the transform's (2, 0).
        Assert.Equal("Raft (300, 0), Karve (0, 0)", world.Pins);
    }

    [Fact]
    public void EachCategorySwitchesItsOwnPinsAndEnabledAll()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        world.AddEveryPrefab();
        world.Frames(1);
        // The pin names sorted, so that the comparisons below do not depend on pin order.
        string[] every = world.Map.m_pins.Select(pin => pin.m_name).OrderBy(name => name).ToArray();
        foreach ((string key, string[] pins) in new[]
                 {
                     ("ShowVanillaShips", new[] { "Raft", "Karve", "Longship" }), ("ShowModdedShips", new[] { "Trader's Cog" }),
                     ("ShowVanillaCarts", new[] { "Cart" }), ("ShowModdedCarts", new[] { "HayWagon" }),
                     ("ShowSiegeCarts", new[] { "Catapult" }),
                 })
        {
            Setting("Map", key).Value = false;
            world.Frames(4);
            // Turning one key off removes exactly the names listed for it, and the pins of every
            // other category stay.
            Assert.Equal(every.Except(pins), world.Map.m_pins.Select(pin => pin.m_name).OrderBy(name => name));
            Setting("Map", key).Value = true;
            world.Frames(4);
            Assert.Equal(every, world.Map.m_pins.Select(pin => pin.m_name).OrderBy(name => name));
        }

        Setting("General", "Enabled").Value = false;
        world.Frames(1);
        // Enabled off clears every pin within one frame, without waiting out UpdateSeconds.
        Assert.Empty(world.Map.m_pins);
        Setting("General", "Enabled").Value = true;
        world.Frames(1);
        // Turned back on, it brings all seven pins back within a single frame.
        Assert.Equal(7, world.Map.m_pins.Count);
    }

    [Fact]
    public void FailureInAnUpdateStopsThePluginRemovesItsPinsAndLogsOnce()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        world.AddEveryPrefab();
        world.Frames(1);
        // The sector array goes, so the next search, 30 seconds on, fails.
        typeof(ZDOMan).GetField("m_objectsBySector", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(ZDOMan.instance, null);
        // 70 frames run past the failing search and on beyond it, so that a second failure would
        // show up as a second log line.
        world.Frames(70);

        Assert.Empty(world.Map.m_pins);
        // Only one Error line is logged, however many frames follow the failure.
        Assert.Single(Isolated.Console.ToString().Split('\n'), line => line.StartsWith("[Error"));
        Assert.Contains("pin update failed, ShipPins stops", Isolated.Console.ToString());
    }

    [Fact]
    public void NewMapSearchesAfreshAndNewWorldForgetsTheOld()
    {
        if (Isolated.Elsewhere(this)) return;
        World world = new World(typeof(Plugin));
        world.Add("Karve", 0, 0);
        world.Frames(1);
        world.Add("Raft", 300, 0);

        // Only a search finds the Raft, which did not load.
        Minimap map = new GameObject("_Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        map.Update(0.5f);
        // The new map finds both vehicles at its first update, listing the Raft before the Karve.
        Assert.Equal(new[] { "Raft", "Karve" }, map.m_pins.Select(pin => pin.m_name));

        // A new world comes with a new map.
        new ZDOMan().CreateNewZDO(new Vector3(0, 0, 0), "Cog".GetStableHashCode());
        map = new GameObject("_Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        map.Update(0.5f);
        // Only the new world's Cog is pinned; the Karve and the Raft of the old world are gone.
        Assert.Equal(new[] { "Trader's Cog" }, map.m_pins.Select(pin => pin.m_name));
    }
}
